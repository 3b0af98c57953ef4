// A stand-in for R2API's RecalculateStatsAPI, not R2API itself.
using RoR2;

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        // Raised by CharacterBody.RecalculateStats; each handler adds to the args.
        public static event StatHookEventHandler GetStatCoefficients;

        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }

        public class StatHookEventArgs
        {
            public float baseHealthAdd;
            public float healthMultAdd;
            public float baseRegenAdd;
            public float regenMultAdd;
            public float baseMoveSpeedAdd;
            public float moveSpeedMultAdd;
            public float moveSpeedReductionMultAdd;
            public float baseDamageAdd;
            public float damageMultAdd;
            public float baseAttackSpeedAdd;
            public float attackSpeedMultAdd;
            public float armorAdd;
            public float critAdd;
            public float cooldownMultAdd;
        }
    }
}
