/*
 * The domain key while a palace stands. A press then casts nothing: held, it lets the palace fall
 * early for a refund; tapped, it switches energy-paid overtime on or off. Only the press edge
 * reaches Request, so the key is watched on the owner until it is let go or held long enough. The
 * palace is the server's to run, so what the press decided is asked of the server.
 */
using GojoSatoruMod.Content;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // What a press of the domain key means.
    internal enum DomainPress
    {
        // The key went down: a cast, unless a standing palace takes it.
        Cast,
        // Held: let the palace fall early.
        Fall,
        // Tapped: switch overtime.
        Overtime,
    }

    internal static class DomainDisengage
    {
        // A press held this long is a hold; let go sooner it is a tap (the text gives no figure).
        internal const float HoldSeconds = 0.4f;

        internal static void Install()
        {
            NetworkingAPI.RegisterMessageType<DomainPressMessage>();
        }

        // True when a standing palace took the press, so the caller casts nothing.
        internal static bool Request(GameObject owner, DomainPress press)
        {
            NaoyaDomainField field = owner ? owner.GetComponent<NaoyaDomainField>() : null;
            if (!field || !field.IsActive) return false;

            if (press == DomainPress.Cast)
            {
                Watch watch = owner.GetComponent<Watch>();
                if (!watch) watch = owner.AddComponent<Watch>();
                watch.Begin();
                return true;
            }

            Ask(field, press);
            return true;
        }

        private static void Ask(NaoyaDomainField field, DomainPress press)
        {
            if (NetworkServer.active)
            {
                Apply(field, press);
                return;
            }

            CharacterBody body = field.GetComponent<CharacterBody>();
            if (body) new DomainPressMessage(body.netId, press).Send(NetworkDestination.Server);
        }

        // The field itself ignores a press once its palace is down.
        internal static void Apply(NaoyaDomainField field, DomainPress press)
        {
            if (!field) return;
            if (press == DomainPress.Fall) field.FallEarly();
            else if (press == DomainPress.Overtime) field.ToggleOvertime();
        }

        // Follows one press of the domain key on the owner until it is a hold or a tap.
        internal sealed class Watch : MonoBehaviour
        {
            private bool watching;
            private float pressedAt;

            internal void Begin()
            {
                watching = true;
                pressedAt = Time.time;
            }

            private void Update()
            {
                if (!watching) return;
                NaoyaDomainField field = GetComponent<NaoyaDomainField>();
                // A palace that fell meanwhile, or a keyboard taken by a menu, ends the press unread.
                if (!field || !field.IsActive || JujutsuInput.IsBlocked)
                {
                    watching = false;
                    return;
                }

                bool held = JujutsuInput.GetKey(JujutsuConfig.DomainKey);
                if (held && Time.time - pressedAt < HoldSeconds) return;

                watching = false;
                Ask(field, held ? DomainPress.Fall : DomainPress.Overtime);
            }
        }
    }

    /// <summary>
    /// A client owner's hold or tap, sent to the server that runs the palace.
    /// </summary>
    internal sealed class DomainPressMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId bodyId;
        private DomainPress press;

        public DomainPressMessage() { }
        public DomainPressMessage(NetworkInstanceId bodyId, DomainPress press)
        {
            this.bodyId = bodyId;
            this.press = press;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(bodyId);
            writer.Write((int)press);
        }

        public void Deserialize(NetworkReader reader)
        {
            bodyId = reader.ReadNetworkId();
            press = (DomainPress)reader.ReadInt32();
        }

        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            GameObject found = Util.FindNetworkObject(bodyId);
            DomainDisengage.Apply(found ? found.GetComponent<NaoyaDomainField>() : null, press);
        }
    }
}
