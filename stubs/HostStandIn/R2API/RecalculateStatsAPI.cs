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

        // Only the stats the plug-in's handlers add to.
        public class StatHookEventArgs
        {
            public float moveSpeedMultAdd;
            public float attackSpeedMultAdd;
            public float armorAdd;
        }
    }
}
