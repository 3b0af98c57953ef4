/*
 * Hits the owner of a body sees land and only the server may apply (bleeds, hemorrhage). A skill
 * registers a handler under a key at startup; the owner asks for it with Request after his own hit
 * test, and the handler runs once, on the server: at once on a host, through JujutsuHitMessage from
 * a client.
 */
using System;
using System.Collections.Generic;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    internal static class JujutsuHitSync
    {
        private sealed class Entry
        {
            internal float Range;
            internal Action<CharacterBody, Vector3, Vector3, float, bool> Handler;
        }

        private static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

        internal static void Install()
        {
            NetworkingAPI.RegisterMessageType<JujutsuHitMessage>();
        }

        // range: how far from the attacker, as the server sees him, the far end of a request may lie.
        // It bounds what a client can claim to reach.
        internal static void Register(string key, float range, Action<CharacterBody, Vector3, Vector3, float, bool> handler)
        {
            entries[key] = new Entry { Range = range, Handler = handler };
        }

        internal static void Request(CharacterBody attacker, string key, Vector3 from, Vector3 to, float radius, bool flash = false)
        {
            if (!attacker) return;
            if (NetworkServer.active)
            {
                Apply(attacker, key, from, to, radius, flash);
                return;
            }

            if (attacker.networkIdentity)
                new JujutsuHitMessage(attacker.networkIdentity.netId, key, from, to, radius, flash).Send(NetworkDestination.Server);
        }

        internal static void Apply(CharacterBody attacker, string key, Vector3 from, Vector3 to, float radius, bool flash)
        {
            // The attacker may have died on the way over; then there is nobody to credit the hit to.
            if (!attacker) return;
            if (key == null || !entries.TryGetValue(key, out Entry entry))
            {
                Plugin.Log?.LogWarning($"hitsync: dropped key={key} reason=unregistered");
                return;
            }

            float reach = Vector3.Distance(attacker.corePosition, to);
            if (reach > entry.Range)
            {
                Plugin.Log?.LogWarning($"hitsync: dropped key={key} reach={reach:0.0}m range={entry.Range:0.0}m");
                return;
            }

            entry.Handler(attacker, from, to, radius, flash);
        }
    }

    /// <summary>
    /// One hit request, client to server: who struck, the registered key, the struck segment and its
    /// radius.
    /// </summary>
    internal sealed class JujutsuHitMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId attackerId;
        private string key;
        private Vector3 from;
        private Vector3 to;
        private float radius;
        private bool flash;

        public JujutsuHitMessage() { }
        public JujutsuHitMessage(NetworkInstanceId attackerId, string key, Vector3 from, Vector3 to, float radius, bool flash)
        {
            this.attackerId = attackerId;
            this.key = key;
            this.from = from;
            this.to = to;
            this.radius = radius;
            this.flash = flash;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(attackerId);
            writer.Write(key);
            writer.Write(from);
            writer.Write(to);
            writer.Write(radius);
            writer.Write(flash);
        }

        public void Deserialize(NetworkReader reader)
        {
            attackerId = reader.ReadNetworkId();
            key = reader.ReadString();
            from = reader.ReadVector3();
            to = reader.ReadVector3();
            radius = reader.ReadSingle();
            flash = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            // Only the server applies hits; a copy that reaches a client is ignored.
            if (!NetworkServer.active) return;
            GameObject found = Util.FindNetworkObject(attackerId);
            JujutsuHitSync.Apply(found ? found.GetComponent<CharacterBody>() : null, key, from, to, radius, flash);
        }
    }
}
