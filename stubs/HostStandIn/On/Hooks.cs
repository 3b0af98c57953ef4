// A stand-in for the game's generated hook assembly (MonoMod HookGen's On.*), not that assembly.
// `+=` wraps the method: the handler added last runs first and gets the earlier chain as `orig`.
using System;
using System.Collections.Generic;
using GameObject = UnityEngine.GameObject;

namespace On.RoR2
{
    internal static class HookChain
    {
        // Folds the handlers around the original, oldest innermost.
        internal static TOrig Build<THook, TOrig>(List<THook> hooks, TOrig original, Func<THook, TOrig, TOrig> wrap)
        {
            var chain = original;
            foreach (var hook in hooks.ToArray()) chain = wrap(hook, chain);
            return chain;
        }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate float orig_Heal(global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        public delegate float hook_Heal(orig_Heal orig, global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);

        private static readonly List<hook_TakeDamage> takeDamage = new List<hook_TakeDamage>();
        private static readonly List<hook_Heal> heal = new List<hook_Heal>();

        public static event hook_TakeDamage TakeDamage { add => takeDamage.Add(value); remove => takeDamage.Remove(value); }
        public static event hook_Heal Heal { add => heal.Add(value); remove => heal.Remove(value); }

        internal static void CallTakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo info, orig_TakeDamage original) =>
            HookChain.Build(takeDamage, original, (hook, inner) => (s, d) => hook(inner, s, d))(self, info);

        internal static float CallHeal(global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask mask,
                                       bool nonRegen, orig_Heal original) =>
            HookChain.Build(heal, original, (hook, inner) => (s, a, m, n) => hook(inner, s, a, m, n))(self, amount, mask, nonRegen);
    }

    public static class CharacterMaster
    {
        public delegate void orig_TrueKill_GameObject_GameObject_DamageTypeCombo(global::RoR2.CharacterMaster self,
            GameObject killerOverride, GameObject inflictorOverride, global::RoR2.DamageTypeCombo damageTypeOverride);
        public delegate void hook_TrueKill_GameObject_GameObject_DamageTypeCombo(orig_TrueKill_GameObject_GameObject_DamageTypeCombo orig,
            global::RoR2.CharacterMaster self, GameObject killerOverride, GameObject inflictorOverride,
            global::RoR2.DamageTypeCombo damageTypeOverride);
        public delegate bool orig_TryReviveOnBodyDeath(global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public delegate bool hook_TryReviveOnBodyDeath(orig_TryReviveOnBodyDeath orig, global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);

        private static readonly List<hook_TrueKill_GameObject_GameObject_DamageTypeCombo> trueKill =
            new List<hook_TrueKill_GameObject_GameObject_DamageTypeCombo>();
        private static readonly List<hook_TryReviveOnBodyDeath> tryRevive = new List<hook_TryReviveOnBodyDeath>();

        public static event hook_TrueKill_GameObject_GameObject_DamageTypeCombo TrueKill_GameObject_GameObject_DamageTypeCombo
        {
            add => trueKill.Add(value);
            remove => trueKill.Remove(value);
        }

        public static event hook_TryReviveOnBodyDeath TryReviveOnBodyDeath { add => tryRevive.Add(value); remove => tryRevive.Remove(value); }

        internal static void CallTrueKill(global::RoR2.CharacterMaster self, GameObject killer, GameObject inflictor,
                                          global::RoR2.DamageTypeCombo damageType, orig_TrueKill_GameObject_GameObject_DamageTypeCombo original) =>
            HookChain.Build(trueKill, original, (hook, inner) => (s, k, i, d) => hook(inner, s, k, i, d))(self, killer, inflictor, damageType);

        internal static bool CallTryRevive(global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body, orig_TryReviveOnBodyDeath original) =>
            HookChain.Build(tryRevive, original, (hook, inner) => (s, b) => hook(inner, s, b))(self, body);
    }
}

namespace On.RoR2.UI
{
    public static class HUD
    {
        public delegate void orig_Awake(global::RoR2.UI.HUD self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.HUD self);

        private static readonly List<hook_Awake> awake = new List<hook_Awake>();

        public static event hook_Awake Awake { add => awake.Add(value); remove => awake.Remove(value); }

        internal static void CallAwake(global::RoR2.UI.HUD self, orig_Awake original) =>
            HookChain.Build(awake, original, (hook, inner) => s => hook(inner, s))(self);
    }
}
