/*
 * The shared core's own two anchors: the log every core class writes to, and the contract number a
 * character plug-in must name before the core runs anything for it.
 */
using BepInEx.Logging;

namespace GojoSatoruMod
{
    internal static class Plugin
    {
        // Set from the loading plug-in's logger by JujutsuStartup.UseHost; null before that, which is
        // why early hooks write Plugin.Log?.
        internal static ManualLogSource Log;
    }

    internal static class JujutsuCoreContract
    {
        // The surface a character plug-in is written against: the startup steps, the survivor
        // builder and the content lists. Raised only when one of those changes its meaning.
        internal const int Contract = 1;

        // version is the plug-in's own release, which says nothing about the core it was built
        // against, so only the contract number decides.
        internal static bool Accepts(int contract, string version, string name, string builtVersion, ManualLogSource log)
        {
            if (contract == Contract) return true;
            log?.LogError($"core: refused plugin={name} version={builtVersion} contract={contract} " +
                $"core_contract={Contract} reason=unknown_contract");
            return false;
        }
    }
}
