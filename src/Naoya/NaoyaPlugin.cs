/*
 * BepInEx runs this entry point at game start to set up Naoya on top of the core plugin it depends
 * on. Awake checks the core contract first and stops if the contract is refused. It then takes a
 * failure mark, adds this plugin's folder to the asset search paths, and runs each setup step
 * through JujutsuStartup in a fixed order, so text, icons, buffs and sounds come before the steps
 * after them. Loaded reports the outcome using that mark.
 */
using BepInEx;
using GojoSatoruMod;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;

namespace GojoSatoruMod.Naoya
{
    /// <summary>
    /// Everyone in a session must have the same version of this mod, and the core plugin must be at
    /// least the listed version.
    /// </summary>
    [BepInDependency("com.bepis.r2api")]
    [BepInDependency("dev.draralix.satorugojo", "1.4.3")]
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [R2API.Utils.NetworkCompatibility(R2API.Utils.CompatibilityLevel.EveryoneMustHaveMod,
        R2API.Utils.VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class NaoyaPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "dev.draralix.naoyazenin";
        public const string PluginVersion = "1.4.4";
        public const string PluginName = "Naoya Zenin";

        private void Awake()
        {
            if (!JujutsuCoreContract.Accepts(1,
                PluginVersion, PluginName, GeneratedVersion.Value, Logger))
                return;
            int failureMark = JujutsuStartup.FailureMark();
            JujutsuStartup.UseHost(this);
            JujutsuAssetPaths.AddPlugin(System.IO.Path.GetDirectoryName(Info.Location));
            JujutsuStartup.Step("Naoya's text", NaoyaLanguage.Register);
            JujutsuStartup.Step("Naoya's assets", NaoyaAssets.Initialize);
            JujutsuStartup.Step("Naoya's buffs", NaoyaBuffs.Register);
            JujutsuStartup.Step("Naoya's sounds", NaoyaAssets.LoadSounds);
            JujutsuStartup.Step("Naoya's film", NaoyaFilm.Initialize);
            JujutsuStartup.Step("Naoya's frame mark", NaoyaFrameMark.Initialize);
            JujutsuStartup.Step("Naoya's hold", NaoyaHold.Initialize);
            JujutsuStartup.Step("Naoya's trace segments", NaoyaTraceCheck.Initialize);
            JujutsuStartup.Step("Naoya's trace letter", NaoyaTraceCheckHud.Initialize);
            JujutsuStartup.Step("Naoya's guide targets", () =>
            {
                NaoyaTraceCheckHud.RegisterGuide();
                NaoyaFilmHud.RegisterGuide();
            });
            JujutsuStartup.Step("Naoya's film report", NaoyaFilmSync.Initialize);
            JujutsuStartup.Step("Naoya's frame step", NaoyaFrameStep.Initialize);
            JujutsuStartup.Step("Naoya's blade", NaoyaBleedoutState.Initialize);
            JujutsuStartup.Step("Naoya's glass", Visuals.NaoyaGlass.Initialize);
            // The survivor is registered through Survivor rather than Step, after its supporting
            // systems and before the curse form.
            JujutsuStartup.Survivor("Naoya", NaoyaSurvivor.Initialize);
            JujutsuStartup.Step("Naoya's curse", NaoyaCurseForm.Initialize);
            JujutsuStartup.Loaded(PluginName, PluginVersion, failureMark, Logger);
        }
    }
}
