/*
 * Projection Sorcery's reel: 0 to 24 frames that build while Naoya moves and drain while he stands,
 * each one a little attack speed and movement. The owner of the body runs the reel; NaoyaFilmSync
 * carries the count to the server and the other peers, which only read it. The static half holds the
 * frame rules every skill shares: who is frozen, how hard a sealed body is hit, and how the seal ends.
 */
using System.Collections.Generic;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    internal sealed class NaoyaFilm : MonoBehaviour
    {
        internal const int MaxFrames = 24;
        private const float GainSeconds = 0.22f;
        private const float DecaySeconds = 0.8f;
        private const int HitLoss = 4;
        private const float HitGap = 0.5f;
        private const float AttackSpeedPerFrame = 0.009f;
        private const float MoveSpeedPerFrame = 0.006f;
        private const float FreezeSeconds = 1f;
        private const float FullFreezeSeconds = 1.5f;
        private const float ComboReset = 1.1f;
        // A landed blow adds one frame: the text says blows fill the reel but gives no figure.
        private const int LandedGain = 1;
        // Horizontal speed, in m/s, above which he counts as moving; below it he is standing.
        private const float MovingSpeed = 1f;
        // A sealed body takes +0.4 from every blow; his own swings carry it through Weigh.
        internal const float SealedWeight = 1.4f;

        private static bool installed;
        private static readonly List<CharacterBody> scratch = new List<CharacterBody>(8);

        private CharacterBody body;
        private int frames;
        private bool wasMoving;
        private float clock;
        private Vector3 lastPosition;
        private float nextHitLossAt = -1000f;
        private int comboStep;
        private float lastSwingAt = -1000f;
        private EntityStateMachine weapon;

        internal int Frames { get { return frames; } }
        internal float Fraction { get { return frames / (float)MaxFrames; } }
        internal bool Full { get { return frames >= MaxFrames; } }

        // A step, not a blend: the text quotes 1s and 1.5s at a full film and nothing between.
        internal float FreezeLength { get { return Full ? FullFreezeSeconds : FreezeSeconds; } }

        internal static void Initialize()
        {
            if (installed) return;
            installed = true;
            RecalculateStatsAPI.GetStatCoefficients += AddFilm;
            GlobalEventManager.onClientDamageNotified += HitTaken;
            // A client's botched Trace asks the server for its own seal through this.
            NetworkingAPI.RegisterMessageType<NaoyaSelfFrameMessage>();
        }

        internal static NaoyaFilm Of(CharacterBody body)
        {
            NaoyaFilm film = body ? body.GetComponent<NaoyaFilm>() : null;
            return film ? film : null;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            lastPosition = transform.position;
        }

        // Only the owner runs the reel; every other copy takes the count NaoyaFilmSync hands it.
        private void FixedUpdate()
        {
            // The pause that restarts the kick string counts from the end of the last swing.
            if (!weapon) weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            if (weapon && weapon.state is NaoyaKickState) lastSwingAt = Time.time;
            if (!body || !Util.HasEffectiveAuthority(gameObject)) return;

            bool moving = Moving();
            if (moving != wasMoving)
            {
                // Each way starts its own count, so a stop mid-frame neither gains nor spends it.
                wasMoving = moving;
                clock = 0f;
            }

            clock += Time.fixedDeltaTime;
            float every = moving ? GainSeconds : DecaySeconds;
            while (clock >= every)
            {
                clock -= every;
                Set(frames + (moving ? 1 : -1));
            }
        }

        private bool Moving()
        {
            Vector3 velocity;
            CharacterMotor motor = body.characterMotor;
            if (motor)
            {
                velocity = motor.velocity;
            }
            else
            {
                // A body without a motor is judged by how far it went this step.
                velocity = (transform.position - lastPosition) / Time.fixedDeltaTime;
                lastPosition = transform.position;
            }

            velocity.y = 0f;
            return velocity.sqrMagnitude > MovingSpeed * MovingSpeed;
        }

        private void Set(int value)
        {
            value = Mathf.Clamp(value, 0, MaxFrames);
            if (value == frames) return;
            frames = value;
            // The bonus lives in the recalculated stats, so each change asks for a recalculation.
            if (body) body.MarkAllStatsDirty();
        }

        // A count from the owner, on a copy that does not run the reel itself.
        internal void Report(int value)
        {
            Set(value);
        }

        internal void Trace(int gained)
        {
            Set(frames + gained);
        }

        internal void Burn(int spent)
        {
            Set(frames - spent);
        }

        // A share of the whole reel: 1 empties it.
        internal void Spend(float share)
        {
            Set(frames - Mathf.RoundToInt(Mathf.Clamp01(share) * MaxFrames));
        }

        // The kick to play next: 0, 1, 2 and round again, from the top after a pause. A plain
        // per-peer counter: off the owner only the look of the kick depends on it.
        internal int ConsumeComboStep()
        {
            float now = Time.time;
            if (now - lastSwingAt > ComboReset) comboStep = 0;
            lastSwingAt = now;
            int step = comboStep;
            comboStep = (comboStep + 1) % Mathf.Max(1, NaoyaKickState.Steps);
            return step;
        }

        private void LoseToHit()
        {
            if (Time.time < nextHitLossAt) return;
            nextHitLossAt = Time.time + HitGap;
            Set(frames - HitLoss);
        }

        // Every peer hears of each blow; only the owner's copy pays for it.
        private static void HitTaken(DamageDealtMessage message)
        {
            if (message == null || message.damage <= 0f || !message.victim) return;
            NaoyaFilm film = message.victim.GetComponent<NaoyaFilm>();
            if (film && Util.HasEffectiveAuthority(film.gameObject)) film.LoseToHit();
        }

        private static void AddFilm(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            NaoyaFilm film = sender ? sender.GetComponent<NaoyaFilm>() : null;
            if (!film || film.frames <= 0) return;
            args.attackSpeedMultAdd += AttackSpeedPerFrame * film.frames;
            args.moveSpeedMultAdd += MoveSpeedPerFrame * film.frames;
        }

        // Called by the owner once per swing that hit something.
        internal static void ReportHit(CharacterBody body)
        {
            NaoyaFilm film = Of(body);
            if (film) film.Trace(LandedGain);
        }

        // The swinger's half of the +0.4: read on the owner from the buffs it sees.
        internal static float Weigh(TeamIndex team, Vector3 centre, float radius)
        {
            NaoyaSeal.Sealed(team, centre, radius, scratch);
            float weight = 1f;
            for (int i = 0; i < scratch.Count; i++)
            {
                if (Marked(scratch[i]))
                {
                    weight = SealedWeight;
                    break;
                }
            }

            scratch.Clear();
            return weight;
        }

        private static bool Marked(CharacterBody body)
        {
            return NaoyaBuffs.Framed && body.HasBuff(NaoyaBuffs.Framed)
                || NaoyaBuffs.Cracked && body.HasBuff(NaoyaBuffs.Cracked);
        }

        // Freezes every hostile body within reach of the point: the seal and the hold, as the
        // corridor lays them by hand. Every peer counts; only the server applies. A body on the
        // other side of a domain wall from the sealer is out of reach, as it is for the corridor.
        internal static int Freeze(TeamIndex team, Vector3 centre, float radius, float seconds, CharacterBody sealer)
        {
            var found = new List<CharacterBody>(8);
            NaoyaSeal.Sealed(team, centre, radius, found);
            int frozen = 0;
            for (int i = 0; i < found.Count; i++)
            {
                CharacterBody victim = found[i];
                if (sealer && DomainBarrier.Divides(sealer, victim) != null) continue;
                frozen++;
                if (!NetworkServer.active) continue;
                Catch(victim, seconds);
                NaoyaHold.Pin(victim, seconds, sealer);
            }

            return frozen;
        }

        // The seal itself: Framed for the given time; a repeat refreshes it.
        internal static void Catch(CharacterBody victim, float seconds)
        {
            if (!NetworkServer.active || !victim || !NaoyaBuffs.Framed || seconds <= 0f) return;
            victim.AddTimedBuff(NaoyaBuffs.Framed, seconds);
        }

        // Ends the seal, and the +0.4 with it; Cracked is the lash's and stays.
        internal static void ShatterFrame(CharacterBody body)
        {
            if (!NetworkServer.active || !body || !NaoyaBuffs.Framed) return;
            body.ClearTimedBuffs(NaoyaBuffs.Framed);
            if (body.HasBuff(NaoyaBuffs.Framed)) body.RemoveBuff(NaoyaBuffs.Framed);
        }

        // A botched Trace seals him in his own glass. The owner may be a client, so the server is
        // asked; no hold, the sealed state keeps him still.
        internal static void AskSelfFrame(CharacterBody body, float seconds)
        {
            if (!body) return;
            if (NetworkServer.active)
            {
                Catch(body, seconds);
                return;
            }

            new NaoyaSelfFrameMessage(body.netId, seconds).Send(NetworkDestination.Server);
        }
    }

    /// <summary>
    /// A client's request for its own body's seal, sent to the server.
    /// </summary>
    internal sealed class NaoyaSelfFrameMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId bodyId;
        private float seconds;

        public NaoyaSelfFrameMessage() { }
        public NaoyaSelfFrameMessage(NetworkInstanceId bodyId, float seconds)
        {
            this.bodyId = bodyId;
            this.seconds = seconds;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(bodyId);
            writer.Write(seconds);
        }

        public void Deserialize(NetworkReader reader)
        {
            bodyId = reader.ReadNetworkId();
            seconds = reader.ReadSingle();
        }

        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            GameObject found = Util.FindNetworkObject(bodyId);
            NaoyaFilm.Catch(found ? found.GetComponent<CharacterBody>() : null, seconds);
        }
    }
}
