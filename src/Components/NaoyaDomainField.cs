/*
 * Time Cell Moon Palace, standing: a 28m room fixed where the cast completed. Every peer opens it
 * (its walls are every peer's to ask about); the server runs it. Every 0.3s the server bills each
 * living enemy inside for how far it fell short of his pace and how far it went, and keeps it at a
 * crawl. The room falls after 10s, early on a held key with part of the cast refunded, or later on
 * paid overtime; the server decides and tells the clients. While it stands, the owner's domain slot
 * does not recharge. The curse's copy has no energy bar: no price, no refund, no overtime.
 */
using System.Collections.Generic;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    internal sealed class NaoyaDomainField : MonoBehaviour
    {
        internal const float Radius = 28f;
        internal const float BaseSeconds = 10f;
        private const float Tick = 0.3f;
        private const float Floor = 0.06f;
        private const float ShortRate = 0.3f;
        private const float CoveredRate = 0.13f;
        private const float Cap = 0.85f;
        private const float RefundShare = 0.5f;
        // A little over one tick, so the crawl lapses soon after a body leaves or the room falls.
        private const float SlowSeconds = 0.5f;
        // Overtime is bought a second at a time, paid as each second begins.
        private const float UpkeepStep = 1f;

        private CharacterBody body;
        private NaoyaSideSkillController sideSkills;
        private DomainBarrier barrier;
        private GameObject theme;
        private float damage;
        private float openedAt;
        private float nextTickAt;
        private float paidUntil;
        private float price;
        private bool overtime;
        private int bills;
        private readonly Dictionary<CharacterBody, Vector3> samples = new Dictionary<CharacterBody, Vector3>();
        private readonly List<CharacterBody> stale = new List<CharacterBody>();

        // The victim of the bill being dealt right now, so the hold and the walls know it for the room's.
        internal static HealthComponent Billing { get; private set; }

        // The violet of the sealed room.
        internal static Color Colour { get { return NaoyaLanguage.RoomColour; } }

        internal bool IsActive { get { return barrier != null; } }

        private float BaseEnd { get { return openedAt + BaseSeconds; } }

        internal static void Install()
        {
            // Clients keep their own copy of the room; the server tells them when it falls.
            NetworkingAPI.RegisterMessageType<NaoyaDomainFallMessage>();
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        // Called on every peer as the cast completes; a second call moves the room to the new centre.
        internal void Activate(Vector3 centre, float damageStat)
        {
            if (barrier != null) barrier.Lower();
            barrier = DomainBarrier.Raise(centre, Radius, body);
            damage = damageStat;
            openedAt = Time.fixedTime;
            nextTickAt = openedAt + Tick;
            paidUntil = BaseEnd;
            overtime = false;
            bills = 0;
            price = CastPrice();
            // His theme plays in the room for as long as it stands.
            if (theme) Destroy(theme);
            theme = GojoAssets.PlayClip(NaoyaAssets.DomainTheme?.Clip, "palace theme", centre, 1f, 1f, 0f, true);

            // Everyone's place now, so the first bill measures a tick of real movement.
            samples.Clear();
            if (NetworkServer.active) Sample(false);

            Plugin.Log.LogInfo($"palace: opened body={name} centre=({centre.x:0.#}, {centre.y:0.#}, {centre.z:0.#}) " +
                $"radius={StatText.Metres(Radius)} time={StatText.Seconds(BaseSeconds)}s damage={damage:0.##} paid={price:0.##}");
        }

        private void FixedUpdate()
        {
            if (barrier == null) return;
            HoldCooldown();
            if (!NetworkServer.active) return;

            // Half a step ahead: summed float time can land a hair short of a tick due on this step,
            // and a tick a step late bills a body for 0.317 s of walking against 0.3 s of pace.
            float now = Time.fixedTime + 0.5f * Time.fixedDeltaTime;
            if (now >= BaseEnd && !Sustain(now)) return;

            if (now >= nextTickAt)
            {
                nextTickAt += Tick;
                Sample(true);
            }
        }

        // Past the base time the room stands only on overtime paid ahead; false when it fell.
        private bool Sustain(float now)
        {
            if (!overtime)
            {
                Fall("time", 0f);
                return false;
            }

            CursedEnergyController bar = Bar();
            while (now >= paidUntil)
            {
                float rate = DomainSustain.RateAfter(BaseSeconds, paidUntil - BaseEnd);
                if (!bar || !bar.TrySpend(rate * UpkeepStep))
                {
                    Fall("upkeep", 0f);
                    return false;
                }

                paidUntil += UpkeepStep;
            }

            return true;
        }

        // Records where every living enemy is, billing those inside when asked. Bodies outside are
        // sampled too, so one that walks in is billed for the distance it really covered.
        private void Sample(bool bill)
        {
            TeamIndex team = body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            var all = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < all.Count; i++)
            {
                CharacterBody victim = all[i];
                if (!victim || !victim.teamComponent || victim.teamComponent.teamIndex == team) continue;
                if (!victim.healthComponent || !victim.healthComponent.alive) continue;

                Vector3 at = victim.corePosition;
                // A body seen for the first time is billed as though it had stood still.
                float moved = samples.TryGetValue(victim, out Vector3 before) ? Vector3.Distance(before, at) : 0f;
                samples[victim] = at;
                if (bill && barrier.Contains(at)) Bill(victim, moved);
            }

            Forget();
        }

        private void Bill(CharacterBody victim, float moved)
        {
            // Example: at his pace a body covers 8.6 x 0.3 = 2.58m a tick and pays 0.06 + 0.13 x 2.58
            // = 0.3954; one standing still pays 0.06 + 0.3 x 2.58 = 0.834.
            float shortfall = Mathf.Max(0f, NaoyaSurvivor.BaseMoveSpeed * Tick - moved);
            float coefficient = Mathf.Min(Cap, Floor + ShortRate * shortfall + CoveredRate * moved);

            if (RoR2Content.Buffs.Slow80) victim.AddTimedBuff(RoR2Content.Buffs.Slow80, SlowSeconds);

            Billing = victim.healthComponent;
            try
            {
                GojoDamageUtility.ApplyDamage(gameObject, victim.healthComponent, coefficient * damage, Vector3.zero,
                    false, 0f, DamageTypeCombo.Generic, DamageColorIndex.Default, Colour);
            }
            finally
            {
                Billing = null;
            }

            bills++;
        }

        // Drops the samples of bodies that are gone.
        private void Forget()
        {
            foreach (CharacterBody known in samples.Keys)
                if (!known) stale.Add(known);
            for (int i = 0; i < stale.Count; i++)
                samples.Remove(stale[i]);
            stale.Clear();
        }

        // The 80s cooldown starts only when the room falls: until then the owner's slot is kept
        // from running its recharge.
        private void HoldCooldown()
        {
            if (!Util.HasEffectiveAuthority(gameObject)) return;
            GenericSkill slot = DomainSlot();
            if (slot && slot.stock < slot.maxStock) slot.rechargeStopwatch = 0f;
        }

        // A held key: the room falls now and half the unused share of the cast comes back.
        internal void FallEarly()
        {
            if (barrier == null || !NetworkServer.active) return;
            float unused = Mathf.Clamp01((BaseEnd - Time.fixedTime) / BaseSeconds);
            float refund = RefundShare * unused * price;
            CursedEnergyController bar = Bar();
            if (bar && refund > 0f) bar.Refund(refund);
            Fall("early", refund);
        }

        // A tapped key: overtime on or off. Without a bar there is nothing to pay it with.
        internal void ToggleOvertime()
        {
            if (barrier == null || !NetworkServer.active) return;
            if (!Bar())
            {
                Plugin.Log.LogInfo($"palace: overtime refused body={name} reason=no_energy");
                return;
            }

            overtime = !overtime;
            Plugin.Log.LogInfo($"palace: overtime={(overtime ? "on" : "off")} body={name} " +
                $"upkeep={StatText.Number(DomainSustain.UpkeepFor(BaseSeconds))}/s at={Time.fixedTime - openedAt:0.##}s");
        }

        // The server's fall: the room comes down here and on every client.
        private void Fall(string reason, float refund)
        {
            Plugin.Log.LogInfo($"palace: fell body={name} reason={reason} stood={Time.fixedTime - openedAt:0.##}s " +
                $"bills={bills} refund={refund:0.##}");
            Close();
            if (NetworkServer.active && body)
                new NaoyaDomainFallMessage(body.netId).Send(NetworkDestination.Clients);
        }

        // A client's copy comes down when the server says so.
        internal void FallHere()
        {
            if (barrier == null) return;
            Plugin.Log.LogInfo($"palace: fell body={name} reason=host stood={Time.fixedTime - openedAt:0.##}s");
            Close();
        }

        private void Close()
        {
            if (barrier != null) barrier.Lower();
            barrier = null;
            if (theme) Destroy(theme);
            overtime = false;
            samples.Clear();
        }

        // The owner gone takes the room with it.
        private void OnDisable()
        {
            if (barrier == null) return;
            if (NetworkServer.active) Fall("gone", 0f);
            else Close();
        }

        private CursedEnergyController Bar()
        {
            CursedEnergyController bar = GetComponent<CursedEnergyController>();
            return bar ? bar : null;
        }

        private GenericSkill DomainSlot()
        {
            if (!sideSkills) sideSkills = GetComponent<NaoyaSideSkillController>();
            return sideSkills ? sideSkills.DomainSkill : null;
        }

        // What the cast took from the bar, for the early-fall refund; nothing without a bar or with
        // a plain skill (the curse's).
        private float CastPrice()
        {
            CursedEnergyController bar = Bar();
            GenericSkill slot = DomainSlot();
            CursedEnergySkillDef def = slot ? slot.skillDef as CursedEnergySkillDef : null;
            return bar && def ? def.PriceFor(bar) : 0f;
        }
    }

    /// <summary>
    /// The server's word that a body's palace has fallen, sent to the clients.
    /// </summary>
    internal sealed class NaoyaDomainFallMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId bodyId;

        public NaoyaDomainFallMessage() { }
        public NaoyaDomainFallMessage(NetworkInstanceId bodyId)
        {
            this.bodyId = bodyId;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(bodyId);
        }

        public void Deserialize(NetworkReader reader)
        {
            bodyId = reader.ReadNetworkId();
        }

        public void OnReceived()
        {
            // The server's own room fell before it sent this.
            if (NetworkServer.active) return;
            GameObject found = Util.FindNetworkObject(bodyId);
            NaoyaDomainField field = found ? found.GetComponent<NaoyaDomainField>() : null;
            if (field) field.FallHere();
        }
    }
}
