/*
 * The cursed-energy pool of a jujutsu body. Skills pay from it (CursedEnergySkillDef through TrySpend,
 * the Trace letters through TrySpendPriced), landed blows pay back into it (RestoreFromMelee), and it
 * refills slowly on its own. The owner spends and restores; the server reads it on death and drains it.
 * Each side applies its own changes and sends the new value across in CursedEnergyMessage, so both
 * hold the same number; regeneration runs on every peer and needs no traffic.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    internal sealed class CursedEnergyController : MonoBehaviour
    {
        // The bar's size: the skill prices (14 to 33) are read against a pool of a hundred.
        internal const float StandardMaximum = 100f;

        // Energy back per second without landing anything: an empty bar is full again in 50 s.
        internal const float RegenPerSecond = 2f;

        private CharacterBody body;
        private float current = StandardMaximum;

        internal float Maximum => StandardMaximum;
        internal float Current => current;
        internal float Fraction => current / Maximum;

        internal static void Install()
        {
            // Registered on every peer at startup, before any body can report its pool.
            NetworkingAPI.RegisterMessageType<CursedEnergyMessage>();
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void FixedUpdate()
        {
            // Every copy refills at the same rate, so only the jumps (spends, restores, drains) travel.
            current = Mathf.Min(Maximum, current + RegenPerSecond * Time.fixedDeltaTime);
        }

        // Pays the whole amount or nothing; a short bar leaves the pool untouched.
        internal bool TrySpend(float amount)
        {
            if (amount <= 0f) return true;
            if (current < amount) return false;
            Set(current - amount);
            return true;
        }

        // The Trace letters pay through here. No price rule changes a cost today, so the asked amount
        // is the price.
        internal bool TrySpendPriced(float amount)
        {
            return TrySpend(amount);
        }

        // A cast that never happened gives back what it took.
        internal void Refund(float amount)
        {
            Add(amount);
        }

        // A landed blow pays back; the bar never fills past its maximum.
        internal void RestoreFromMelee(float amount)
        {
            Add(amount);
        }

        // Takes energy off without asking; the server empties the bar this way when the curse rises.
        internal void Drain(float amount)
        {
            if (amount <= 0f) return;
            Set(Mathf.Max(0f, current - amount));
        }

        private void Add(float amount)
        {
            if (amount <= 0f || current >= Maximum) return;
            Set(Mathf.Min(Maximum, current + amount));
        }

        private void Set(float value)
        {
            current = value;
            Publish();
        }

        // The owner tells the server, the server tells the owner; on a host that owns the body both
        // are here already and nothing is sent.
        private void Publish()
        {
            if (!body || !body.networkIdentity) return;
            bool owner = body.hasEffectiveAuthority;
            if (owner && !NetworkServer.active)
                new CursedEnergyMessage(body.networkIdentity.netId, current).Send(NetworkDestination.Server);
            else if (!owner && NetworkServer.active)
                new CursedEnergyMessage(body.networkIdentity.netId, current).Send(NetworkDestination.Clients);
        }

        // A value from the other side replaces this copy's without being sent back.
        internal void Accept(float value)
        {
            current = Mathf.Clamp(value, 0f, Maximum);
        }
    }

    /// <summary>
    /// The new value of one body's pool, sent between its owner and the server.
    /// </summary>
    internal sealed class CursedEnergyMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId bodyId;
        private float current;

        public CursedEnergyMessage() { }
        public CursedEnergyMessage(NetworkInstanceId bodyId, float current)
        {
            this.bodyId = bodyId;
            this.current = current;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(bodyId);
            writer.Write(current);
        }

        public void Deserialize(NetworkReader reader)
        {
            bodyId = reader.ReadNetworkId();
            current = reader.ReadSingle();
        }

        public void OnReceived()
        {
            GameObject found = Util.FindNetworkObject(bodyId);
            CursedEnergyController energy = found ? found.GetComponent<CursedEnergyController>() : null;
            if (energy) energy.Accept(current);
        }
    }
}
