/*
 * How hard a blow lands. JujutsuDamageScale hands a weighed blow on to the rest of the damage chain;
 * BlackFlash is the rare perfect hit of a character allowed to throw one: rolled by the owner before
 * each swing, a landed flash crits and multiplies the swing, shows on every peer (BlackFlashMessage)
 * and is where the character's effort voice speaks.
 */
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    internal static class JujutsuDamageScale
    {
        // Always hands the blow on, scaled or not: the hook that calls it relies on that.
        internal static void Run(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo, float multiplier)
        {
            if (damageInfo != null && multiplier != 1f) damageInfo.damage *= multiplier;
            orig(self, damageInfo);
        }
    }

    internal static class BlackFlash
    {
        // One swing in twenty at scale 1: rare enough that a landed one is an event.
        internal const float Chance = 0.05f;

        // On top of the crit it forces, so a flash lands at five times the swing.
        internal const float DamageMultiplier = 2.5f;

        // A flash is the effort worth a word; the voice still keeps its own spacing between lines.
        internal const float EffortWeight = 1f;

        private const float Size = 3.2f;
        private const int Sparks = 14;
        private static readonly Color Dark = new Color(0.03f, 0.02f, 0.04f, 1f);
        private static readonly Color Spark = new Color(0.9f, 0.08f, 0.14f, 1f);

        // What one swing carries: the damage factor, whether it flashed, and the proc mask to pass on.
        internal struct Prepared
        {
            internal float Multiplier;
            internal bool Landed;
            // A flash adds no proc of its own, so the mask handed on is the plain one.
            internal ProcChainMask ProcMask;
        }

        internal static void Install()
        {
            NetworkingAPI.RegisterMessageType<BlackFlashMessage>();
        }

        // chanceScale weighs the chance per move; a character not registered as throwing flashes never
        // rolls one.
        internal static Prepared Roll(float chanceScale, CharacterBody body)
        {
            Prepared plain = new Prepared { Multiplier = 1f };
            JujutsuCharacter character = body ? JujutsuCharacters.ForBody(body) : null;
            if (character == null || !character.ThrowsBlackFlash) return plain;
            if (!Util.CheckRoll(Chance * chanceScale * 100f, body.master ? body.master : null)) return plain;
            return new Prepared { Multiplier = DamageMultiplier, Landed = true };
        }

        // The flash at the point where it landed. everywhere: every peer sees it, not only this one;
        // the owner, who alone rolls, asks for that.
        internal static void Land(Vector3 at, string character, bool everywhere)
        {
            if (everywhere)
                new BlackFlashMessage(at, character).Send(NetworkDestination.Clients);
            else
                Show(at, character);
        }

        // The flash, for the body that threw it: recorded in the log, and unless quiet the character's
        // effort voice may speak.
        internal static void Landed(CharacterBody body, Vector3 at, bool quiet)
        {
            if (!body) return;
            Plugin.Log?.LogInfo($"blackflash: landed body={body.name} at={at}");
            if (quiet) return;
            JujutsuCharacter character = JujutsuCharacters.ForBody(body);
            character?.EffortVoice?.Invoke(at, EffortWeight);
        }

        internal static void Show(Vector3 at, string character)
        {
            // Black at the heart, the thrower's own energy colour and red sparks around it.
            JujutsuCharacter thrower = JujutsuCharacters.Get(character);
            Color glow = thrower != null ? thrower.EnergyColour : Spark;
            JujutsuImpact.Strike(at, Vector3.up, Dark, Size, JujutsuFxScale.Weight(DamageMultiplier), true, true);
            JujutsuMotes.Burst(at, Vector3.up, Spark, Size, JujutsuMoteKind.Spark, Sparks);
            JujutsuMotes.Burst(at, Vector3.up, glow, Size * 0.6f, JujutsuMoteKind.Flare, Sparks / 2);
            JujutsuSfxAssets.PlayMeleeHeavy(at);
        }
    }

    /// <summary>
    /// A landed flash, from its owner to every peer: where, and whose.
    /// </summary>
    internal sealed class BlackFlashMessage : INetMessage, ISerializableObject
    {
        private Vector3 at;
        private string character;

        public BlackFlashMessage() { }
        public BlackFlashMessage(Vector3 at, string character)
        {
            this.at = at;
            this.character = character;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(at);
            writer.Write(character ?? string.Empty);
        }

        public void Deserialize(NetworkReader reader)
        {
            at = reader.ReadVector3();
            character = reader.ReadString();
        }

        public void OnReceived()
        {
            BlackFlash.Show(at, character);
        }
    }
}
