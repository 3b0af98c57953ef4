/*
 * Two server-side damage hooks and a network message for one fighter. The first hook weighs each
 * incoming blow and hands a multiplier to JujutsuDamageScale.Run. The multiplier rises to 1.4 when
 * the victim wears Framed or Cracked and the attacker carries no NaoyaFilm. The second hook runs
 * only while at least one NaoyaFrameStep is enabled: it may reject a blow on a body that has the
 * component, then sends the chosen sideways direction to clients in NaoyaFrameStepMessage. Each
 * receiver runs Land, which plays the effects everywhere, while only the body's authority pays
 * film and gets the sideways kick.
 */
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // Damage amplification on marks: a Framed or Cracked body takes every blow 1.4 times
    // harder, except blows from Naoya himself.
    internal static class NaoyaFrameMark
    {
        /// <summary>
        /// Makes Initialize safe to call more than once; without it the hook would be added again
        /// and each blow weighed twice.
        /// </summary>
        private static bool hooked;

        internal static void Initialize()
        {
            if (hooked) return;
            hooked = true;
            On.RoR2.HealthComponent.TakeDamage += Amplify;
        }

        private static void Amplify(On.RoR2.HealthComponent.orig_TakeDamage original, HealthComponent self, DamageInfo damageInfo)
        {
            // Starts at 1, so a client, a failed check or a thrown exception passes the blow on
            // unchanged.
            float multiplier = 1f;
            try
            {
                // Only the server amplifies, and rejected or zero-damage blows keep multiplier 1.
                if (NetworkServer.active && self && self.body
                    && damageInfo != null && !damageInfo.rejected && damageInfo.damage > 0f
                    && Marked(self.body) && !His(damageInfo.attacker))
                    multiplier = NaoyaFilm.SealedWeight;
            }
            catch (System.Exception e)
            {
                // A throw while weighing is only logged, and the blow still goes on at multiplier
                // 1.
                Plugin.Log?.LogWarning($"frame: weigh failed blow=unaffected ex={e}");
            }

            // Reached on every path, so the blow is always handed on with whatever multiplier was
            // settled.
            JujutsuDamageScale.Run(original, self, damageInfo, multiplier);
        }

        private static bool Marked(CharacterBody victim)
        {
            // Each buff is tested only when its definition exists, so a missing definition counts
            // as unmarked.
            return NaoyaBuffs.Framed && victim.HasBuff(NaoyaBuffs.Framed)
                || NaoyaBuffs.Cracked && victim.HasBuff(NaoyaBuffs.Cracked);
        }

        private static bool His(GameObject candidate)
        {
            // Ownership is judged by a NaoyaFilm on the attacker object itself, so a blow with no
            // attacker is never exempt.
            return candidate && candidate.GetComponent<NaoyaFilm>();
        }
    }

    // Defensive displacement: a chance, from 12% up to 38% the fuller the film is, to reject a
    // direct blow and step off its line, at most once every Interval seconds.
    internal sealed class NaoyaFrameStep : MonoBehaviour
    {
        internal const float BaseChance = 0.12f;
        internal const float FullChance = 0.38f;
        internal const float Interval = 2.1f;
        internal const int FilmCost = 5;
        private const float StepSpeed = 6.5f;

        /// <summary>
        /// Count of enabled components across all bodies, which lets the hook skip the per-body
        /// lookup when none exist.
        /// </summary>
        private static int active;
        private static bool hooked;
        private CharacterBody body;
        /// <summary>
        /// Starts far in the past so the first blow after enabling may step.
        /// </summary>
        private float nextStepAt = -1000f;

        internal static void Initialize()
        {
            if (hooked) return;
            hooked = true;
            // The message type is registered before any step can be sent.
            NetworkingAPI.RegisterMessageType<NaoyaFrameStepMessage>();
            On.RoR2.HealthComponent.TakeDamage += StepAside;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void OnEnable() { active++; }
        private void OnDisable()
        {
            active--;
            // Clearing the cooldown lets a re-enabled component step on its very first blow.
            nextStepAt = -1000f;
        }

        private bool TryStep(DamageInfo damageInfo)
        {
            // Blows during cooldown, blows on a dead body, blows with no attacker and
            // damage-over-time ticks never trigger a step.
            if (Time.time < nextStepAt || !body || !body.healthComponent || !body.healthComponent.alive
                || damageInfo == null || !damageInfo.attacker || damageInfo.dotIndex != DotController.DotIndex.None)
                return false;

            NaoyaFilm film = NaoyaFilm.Of(body);
            // Example: a half-full film gives 0.12 + (0.38 − 0.12) × 0.5 = 0.25, rolled as 25 by
            // CheckRoll; with no film the 12% base applies.
            float chance = Mathf.Lerp(BaseChance, FullChance, film ? film.Fraction : 0f);
            if (!Util.CheckRoll(chance * 100f, body.master ? body.master : null))
                return false;

            // The cooldown starts only on a successful roll, so failed rolls do not lock out the
            // next blow.
            nextStepAt = Time.time + Interval;
            return true;
        }

        // Which way off the hit line the step goes, picked from the blow's position so the
        // same blow always gives the same side.
        private Vector3 Across(DamageInfo damageInfo)
        {
            // The offset is flattened to the ground plane; when the blow lands almost on the body,
            // the body's facing stands in.
            Vector3 away = body.corePosition - damageInfo.position;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = body.transform.forward;
            away.Normalize();
            // Up crossed with the away direction gives the horizontal line at right angles to the
            // hit line.
            Vector3 side = Vector3.Cross(Vector3.up, away).normalized;
            if (side.sqrMagnitude < 0.01f) side = body.transform.right;
            // The parity of the truncated sum picks the side: a blow at x 1, z 1 gives 20, which
            // is even, so side; at x 1, z 0 it gives 7, which is odd, so the opposite side.
            return (int)Mathf.Abs(damageInfo.position.x * 7f + damageInfo.position.z * 13f) % 2 != 0
                ? -side : side;
        }

        private static void StepAside(On.RoR2.HealthComponent.orig_TakeDamage original, HealthComponent self, DamageInfo damageInfo)
        {
            DomainBarrierDamage.Judge(self, damageInfo, "NaoyaFrameStep.StepAside");

            // Only unrejected blows seen on the server are candidates, so a blow already rejected
            // elsewhere never uses up a step.
            if (active > 0 && NetworkServer.active && self && damageInfo != null
                && !damageInfo.rejected && self.body)
            {
                NaoyaFrameStep step = self.body.GetComponent<NaoyaFrameStep>();
                if (step && step.TryStep(damageInfo))
                {
                    // The blow is flagged rather than dropped; the call below still passes it on.
                    damageInfo.rejected = true;
                    if (self.body.networkIdentity)
                        new NaoyaFrameStepMessage(self.body.networkIdentity.netId, step.Across(damageInfo))
                            .Send(NetworkDestination.Clients);
                }
            }

            // Reached on every path, so the rest of the TakeDamage chain always sees the blow.
            original(self, damageInfo);
        }

        internal static void Land(CharacterBody body, Vector3 across)
        {
            if (!body) return;
            // The afterimage, motes and sound play on every receiver; the film cost and the kick
            // below happen only where the body has effective authority.
            NaoyaFx.Afterimage(body, across);
            JujutsuMotes.Burst(body.corePosition, across, NaoyaLanguage.Colour,
                NaoyaFx.Reach(body, 1.1f), JujutsuMoteKind.Spark, 7);
            JujutsuSfxAssets.PlayLightWhoosh(body.corePosition, 0.65f);

            if (!Util.HasEffectiveAuthority(body.gameObject)) return;

            // The cost lands here, not in the roll above, so a refused step costs nothing.
            NaoyaFilm.Of(body)?.Burn(FilmCost);

            CharacterMotor motor = body.characterMotor;
            if (motor && across.sqrMagnitude > 0.01f)
            {
                Vector3 velocity = motor.velocity;
                Vector3 kick = across.normalized * StepSpeed;
                // Only the horizontal velocity gains the kick of StepSpeed, 6.5 along the chosen
                // side; vertical speed is kept.
                motor.velocity = new Vector3(velocity.x + kick.x, velocity.y, velocity.z + kick.z);
            }
        }
    }

    /// <summary>
    /// Carries the body's network id and the sideways direction from server to clients; the empty
    /// constructor lets the receiver build one before Deserialize fills it.
    /// </summary>
    public sealed class NaoyaFrameStepMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId bodyId;
        private Vector3 across;

        public NaoyaFrameStepMessage() { }
        public NaoyaFrameStepMessage(NetworkInstanceId bodyId, Vector3 across)
        {
            this.bodyId = bodyId;
            this.across = across;
        }

        public void Serialize(NetworkWriter writer)
        {
            // The write order must match the read order in Deserialize, or the id and the vector
            // are misread.
            writer.Write(bodyId);
            writer.Write(across);
        }

        public void Deserialize(NetworkReader reader)
        {
            bodyId = reader.ReadNetworkId();
            across = reader.ReadVector3();
        }

        public void OnReceived()
        {
            GameObject gameObject = Util.FindNetworkObject(bodyId);
            // When the body cannot be found, null goes to Land, which then returns at once.
            NaoyaFrameStep.Land(gameObject ? gameObject.GetComponent<CharacterBody>() : null, across);
        }
    }
}
