/*
 * Holds the mod's version string as a compile-time constant.
 */
namespace GojoSatoruMod.Naoya
{
    internal static class GeneratedVersion
    {
        internal const string Value = "1.4.4";
    }
}
