/*
 * The order a character plug-in starts in. Each step runs on its own: one that throws is logged with
 * its label and counted, and the next still runs, so a broken icon never costs the survivor. The host
 * plug-in also lends the core its logger, its config file and its coroutines.
 */
using System;
using System.Collections;
using BepInEx;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;

namespace GojoSatoruMod
{
    internal static class JujutsuStartup
    {
        private static BaseUnityPlugin host;
        private static bool installed;
        private static int failures;

        // Failures so far; a plug-in takes the mark before its first step and hands it to Loaded.
        internal static int FailureMark()
        {
            return failures;
        }

        internal static void UseHost(BaseUnityPlugin plugin)
        {
            host = plugin;
            Plugin.Log = plugin.Logger;
            // The hooks and message types are the game's once per process, whichever plug-in came first.
            if (installed) return;
            installed = true;
            JujutsuConfig.Install(plugin.Config);
            Install("content pack", JujutsuContentPack.Install);
            Install("cursed energy", CursedEnergyController.Install);
            Install("melee hits", GojoMeleeAttackUtility.Install);
            Install("hit sync", JujutsuHitSync.Install);
            Install("kill credit", JujutsuKillCredit.Install);
            Install("black flash", BlackFlash.Install);
            Install("domain walls", DomainBarrierDamage.Install);
            Install("domain key", DomainDisengage.Install);
            Install("domain field", NaoyaDomainField.Install);
            Install("spawn voice", SpawnVoiceController.Install);
            Install("guide", Guide.GuideReader.Install);
        }

        internal static void Step(string label, Action work)
        {
            Run("startup: step failed what=" + label, work);
        }

        // An iterator step runs as a coroutine on the host (UseHost comes before the first step);
        // nothing waits for it, so what it loads arrives a few frames after startup.
        internal static void Step(string label, Func<IEnumerator> work)
        {
            Step(label, () =>
            {
                IEnumerator routine = work();
                if (routine != null) host.StartCoroutine(Guarded(label, routine));
            });
        }

        // A survivor's step: what its build added to the content lists is taken back if it throws,
        // so the game is never handed half a character.
        internal static void Survivor(string key, Action build)
        {
            Step("survivor " + key, () =>
            {
                int mark = JujutsuContentPack.MarkContent();
                try
                {
                    build();
                }
                catch
                {
                    string dropped = JujutsuContentPack.RollBackTo(mark);
                    Plugin.Log?.LogWarning($"startup: survivor rolled back key={key} dropped={dropped ?? "nothing"}");
                    throw;
                }
            });
        }

        internal static void Loaded(string name, string version, int failureMark, BepInEx.Logging.ManualLogSource log)
        {
            log = log ?? Plugin.Log;
            int failed = failures - failureMark;
            if (failed <= 0) log?.LogInfo($"startup: loaded name={name} version={version}");
            else log?.LogWarning($"startup: loaded name={name} version={version} failed_steps={failed}");
        }

        private static void Install(string what, Action install)
        {
            Run("startup: install failed what=" + what, install);
        }

        private static void Run(string failure, Action work)
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                Fail(failure, ex);
            }
        }

        private static void Fail(string line, Exception ex)
        {
            failures++;
            Plugin.Log?.LogError(line + " ex=" + ex);
        }

        // A yield cannot sit inside a try with a catch, so each step of the routine is taken in one.
        private static IEnumerator Guarded(string label, IEnumerator routine)
        {
            while (true)
            {
                object current;
                try
                {
                    if (!routine.MoveNext()) yield break;
                    current = routine.Current;
                }
                catch (Exception ex)
                {
                    Fail("startup: step failed what=" + label, ex);
                    yield break;
                }
                yield return current;
            }
        }
    }
}
