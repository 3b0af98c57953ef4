/*
 * Tests for the plug-in's startup and assets, run against the shared host world. Startup is
 * checked through its log lines. A spawned body is checked for its skill slots, resolved text,
 * icons and base stats. The step runner is fed failing steps to show that each failure is logged,
 * the remaining steps still run, and the loaded line counts the failures. Icon and voice files are
 * written into temp folders registered with JujutsuAssetPaths, so the tests show that such files
 * win over drawn or missing fallbacks. Most tests note Host.Lines.Count before acting and read
 * only the lines logged after it.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using GojoSatoruMod;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using HostStandIn;
using RoR2;
using UnityEngine;
using Xunit;

namespace NaoyaZenin.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, so these can share the host's static
    /// world and log without interleaving.
    /// </summary>
    [Collection("World")]
    public sealed class StartTests
    {
        /// <summary>
        /// The exact match also proves this startup had no failed steps, since any failure would
        /// add a suffix to the line.
        /// </summary>
        [Fact]
        public void StartupRunsEveryStepAndARunSpawnsNaoyaWithHisSkills()
        {
            // The loaded line names failed steps when there are any.
            Assert.Contains("startup: loaded name=Naoya Zenin version=1.4.4", Host.Lines);

            var naoya = World.Naoya();
            Assert.StartsWith("NaoyaZeninBody", naoya.name);
            var locator = naoya.skillLocator;
            Assert.Equal("CODEX_NAOYA_PRIMARY_NAME", locator.primary.skillDef.skillNameToken);
            Assert.Equal("CODEX_NAOYA_SECONDARY_NAME", locator.secondary.skillDef.skillNameToken);
            Assert.Equal("CODEX_NAOYA_UTILITY_NAME", locator.utility.skillDef.skillNameToken);
            Assert.Equal("CODEX_NAOYA_SPECIAL_NAME", locator.special.skillDef.skillNameToken);
            // The count covers components beyond the four slots the locator names.
            Assert.Equal(7, naoya.GetComponents<GenericSkill>().Length);

            // Loadout index 1 for the utility family picks its second variant, which the token
            // shows is the corridor.
            var corridor = World.Naoya(utility: 1);
            Assert.Equal("CODEX_NAOYA_CORRIDOR_NAME", corridor.skillLocator.utility.skillDef.skillNameToken);
        }

        [Fact]
        public void StartHandsTheGameNaoyasTextBuffsIconsAndBuild()
        {
            // Lines logged at startup come before this mark and are checked in all of Host.Lines;
            // lines logged on spawn are read from the mark on.
            int mark = Host.Lines.Count;
            var naoya = World.Naoya();
            var curse = BodyCatalog.FindBodyPrefab("NaoyaCurseBody").GetComponent<CharacterBody>();

            // Every token the game looks up for his skills, him and his curse form resolves to text.
            var passive = naoya.skillLocator.passiveSkill;
            // Every skill def in every content pack the host received contributes both of its
            // tokens; the prefix filter drops nulls and tokens outside this plug-in.
            var tokens = Host.ContentPacks.SelectMany(p => p.skillDefs).SelectMany(s => new[] { s.skillNameToken, s.skillDescriptionToken })
                .Concat(new[] { naoya.subtitleNameToken, curse.baseNameToken, curse.subtitleNameToken,
                    passive.skillNameToken, passive.skillDescriptionToken, "CODEX_NAOYA_OUTRO_FAILURE" })
                .Where(t => t != null && t.StartsWith(NaoyaLanguage.Prefix));
            // A token whose lookup returns the token itself counts as having no text.
            Assert.All(tokens, t => Assert.NotEqual(t, Language.GetString(t)));
            Assert.Equal("Naoya Zenin", Language.GetString("CODEX_NAOYA_NAME"));
            string kicks = Language.GetString("CODEX_NAOYA_PRIMARY_DESCRIPTION");
            Assert.Contains("3 kicks", kicks);
            Assert.Contains("420% damage", kicks);
            Assert.Contains("text: resolved from live values", Host.Lines);
            // The per-second figure is damage over run time: 420 / 1.04 ≈ 403.85%.
            Assert.Contains("  kicks: steps=3 dmg=420% run=1.04s per_s=403.85%", Host.Lines);
            // The expected upkeep comes from the same formula and number format the log uses, so
            // the test follows any change to them.
            Assert.Contains(Host.Lines, l => l.StartsWith("  palace2: ")
                && l.Contains(" upkeep=" + StatText.Number(DomainSustain.UpkeepFor(10f)) + "/s "));

            // With no files beside the plug-in, each icon is its own drawn plate; the buffs show two of them.
            var icons = new[] { NaoyaAssets.KickIcon, NaoyaAssets.PalmIcon, NaoyaAssets.ShatterIcon, NaoyaAssets.TraceIcon,
                NaoyaAssets.CorridorIcon, NaoyaAssets.FramesIcon, NaoyaAssets.DomainIcon, NaoyaAssets.BleedoutIcon,
                NaoyaAssets.SidestepIcon, NaoyaAssets.FrameIcon };
            // Ten distinct values mean no two icon fields share a sprite.
            Assert.Equal(10, icons.Distinct().Count());
            // The 14-character slice is exactly "spritetexNaoya", the shared name prefix of the
            // drawn plates.
            Assert.All(icons, i => Assert.Equal((128, "spritetexNaoya"), (i.texture.width, i.name[..14])));
            // Assert.Same requires the buff to hold the very sprite instance, not an equal copy.
            Assert.Same(NaoyaAssets.FrameIcon, BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex("bdNaoyaFramed")).iconSprite);
            Assert.Same(NaoyaAssets.ShatterIcon, BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex("bdNaoyaCracked")).iconSprite);

            Assert.Equal((94f, 0f, 1f, 8.6f), (naoya.baseMaxHealth, naoya.baseArmor, naoya.baseRegen, naoya.baseMoveSpeed));
            Assert.Contains("hud: extra skills built body=NaoyaZeninBody(Clone) slots=2", World.LinesSince(mark));
        }

        [Fact]
        public void AFailingStepIsCountedAndTheRestRunAndAnUnknownContractIsRefused()
        {
            int mark = Host.Lines.Count;
            // Loaded later counts only the failures after this mark, so failures from startup or
            // earlier tests do not affect failed_steps.
            int failureMark = JujutsuStartup.FailureMark();
            bool later = false;
            Action broken = () => throw new InvalidOperationException("no icon");
            // The exception comes after the first yield, so it is raised during a later frame;
            // this checks that failures inside a running coroutine are caught too.
            IEnumerator BrokenSounds()
            {
                yield return null;
                throw new IOException("bad file");
            }

            JujutsuStartup.Step("broken icon", broken);
            JujutsuStartup.Step("broken sounds", BrokenSounds);
            // This step comes after both failures, so it setting the flag shows the runner went
            // on.
            JujutsuStartup.Step("later", () => later = true);
            // Running frames lets the coroutine step reach its throw before Loaded tallies.
            Host.Run(0.1f);
            JujutsuStartup.Loaded("Test", "1.0", failureMark, null);

            Assert.True(later);
            var lines = World.LinesSince(mark).ToList();
            // StartsWith is used because the logged exception text goes on past the message.
            Assert.StartsWith("startup: step failed what=broken icon ex=System.InvalidOperationException: no icon", lines[0]);
            Assert.StartsWith("startup: step failed what=broken sounds ex=System.IO.IOException: bad file", lines[1]);
            Assert.Equal("startup: loaded name=Test version=1.0 failed_steps=2", lines[2]);

            // Contract 2 is not the core's contract (1 in the log), so Accepts refuses it and logs
            // the reason as the newest line.
            Assert.False(JujutsuCoreContract.Accepts(2, "1.0", "Test", "1.0", Plugin.Log));
            Assert.Equal("core: refused plugin=Test version=1.0 contract=2 core_contract=1 reason=unknown_contract", Host.Lines[^1]);
        }

        [Fact]
        public void AnIconFileBesideThePluginIsUsedElseTheDrawnOne()
        {
            // This counts the calls to the fallback, so the test can tell whether LoadIcon drew a
            // plate or read a file.
            int drawn = 0;
            Sprite Draw()
            {
                drawn++;
                return null;
            }

            // With no registered folder holding the file, LoadIcon returns whatever the fallback
            // returns, here null.
            Assert.Null(GojoAssets.LoadIcon("naoya-kick", Draw));
            Assert.Equal(1, drawn);

            string folder = Directory.CreateTempSubdirectory("naoya-icon").FullName;
            // A 3x2 red PNG.
            File.WriteAllBytes(Path.Combine(folder, "naoya-kick.png"), Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAYAAACddGYaAAAAEUlEQVR42mP4z8DwH4YZkDkAm34L9Q9fJiIAAAAASUVORK5CYII="));
            // The folder is registered before the load, so "naoya-kick" is looked up as
            // naoya-kick.png inside it.
            JujutsuAssetPaths.AddPlugin(folder);
            var icon = GojoAssets.LoadIcon("naoya-kick", Draw);
            // The folder is gone before the asserts, so the texture must already hold the file's
            // pixels.
            Directory.Delete(folder, true);

            // Still 1: the file was found, so the fallback was not called again.
            Assert.Equal(1, drawn);
            Assert.Equal((3, 2), (icon.texture.width, icon.texture.height));
        }

        [Fact]
        public void VoicesLoadFromThePluginFolderAndTakeTurns()
        {
            // A fixed seed makes any random pick among voice takes repeat from run to run.
            UnityEngine.Random.InitState(4);
            string folder = Directory.CreateTempSubdirectory("naoya-voice").FullName;
            JujutsuAssetPaths.AddPlugin(folder);
            try
            {
                Wav(folder, "naoya-domain1.wav");
                Mp3(folder, "naoya-voice2.mp3");
                Mp3(folder, "naoya-spawn.mp3");
                LoadSounds();
                // Only the domain file matches, so exactly one domain take loads.
                var take = Assert.Single(NaoyaAssets.DomainVoices);
                // 8000 frames at 8000 Hz gives the 1 s duration.
                Assert.Equal((2, 8000, 1f), (take.Channels, take.Frequency, take.Duration));
                // Samples are interleaved, so index 0 is the left channel and index 1 the right.
                Assert.Equal((0.5f, -0.5f), (take.Samples[0], take.Samples[1]));

                // The spawn line: solo with one player, the team line with two, each standing in for the other.
                int mark = Host.Lines.Count;
                var naoya = World.Naoya();
                Assert.Contains("voice: spawn key=Naoya body=NaoyaZeninBody(Clone)", World.LinesSince(mark));
                // The spawn pick follows both the player count and which takes loaded. One player
                // gets the solo take; with two players and no team take, the solo take stands in.
                // Once the team take loads, two players get it. After the next spawn, one player
                // again gets the solo take. With the solo file deleted, the team take stands in
                // for it.
                Assert.Equal("naoya-spawn", NaoyaAssets.PickSpawnVoice().Name);
                Host.AddPlayer("NaoyaZenin", new Vector3(4f, 0f, 0f));
                Assert.Equal("naoya-spawn", NaoyaAssets.PickSpawnVoice().Name);
                Mp3(folder, "naoya-spawn-team.mp3");
                LoadSounds();
                Assert.Equal("naoya-spawn-team", NaoyaAssets.PickSpawnVoice().Name);
                naoya = World.Naoya();
                Assert.Equal("naoya-spawn", NaoyaAssets.PickSpawnVoice().Name);
                File.Delete(Path.Combine(folder, "naoya-spawn.mp3"));
                LoadSounds();
                Assert.Equal("naoya-spawn-team", NaoyaAssets.PickSpawnVoice().Name);

                // The domain take (1 s) holds chatter back half a second past its end; chatter then waits 30 s.
                Vector3 at = naoya.corePosition;
                // This advances time, then asks for chatter at `at` with 1f as the second
                // argument, and returns how many sources are now playing the chatter clip.
                int ChatterAfter(float seconds)
                {
                    Host.Run(seconds);
                    NaoyaAssets.TryPlayVoice(at, 1f);
                    return Playing("naoya-voice2");
                }
                NaoyaAssets.PlayDomainVoice(at);
                Assert.Equal(1, Playing("naoya-domain1"));
                // Domain take 1 s plus 0.5 s hold: at 1.4 s it is refused; at 1.6 s it plays. Ten
                // MP3 frames last about 0.26 s, so 29.5 s later the clip has stopped and 29.5 s is
                // still under the 30 s wait, giving 0; 0.6 s more passes 30 s and it plays.
                Assert.Equal(new[] { 0, 1, 0, 1 }, new[] { ChatterAfter(1.4f), ChatterAfter(0.2f), ChatterAfter(29.5f), ChatterAfter(0.6f) });
            }
            finally
            {
                // Back to a quiet plug-in for the other tests.
                Directory.Delete(folder, true);
                // The folder is already deleted, so this reload leaves no voices loaded.
                LoadSounds();
            }
        }

        /// <summary>
        /// The load coroutine is run on the spot, one step after another, rather than a step per
        /// frame.
        /// </summary>
        private static void LoadSounds()
        {
            var routine = NaoyaAssets.LoadSounds();
            while (routine.MoveNext()) { }
        }

        /// <summary>
        /// Only sources playing right now count, so finished clips drop out.
        /// </summary>
        private static int Playing(string clip) =>
            UnityEngine.Object.FindObjectsOfType<AudioSource>().Count(s => s.isPlaying && s.clip.name == clip);

        // One second of 16-bit stereo PCM at 8 kHz: the left channel at +0.5, the right at -0.5.
        private static void Wav(string folder, string name)
        {
            // Each frame is 4 bytes: two channels of two bytes each.
            var data = new byte[8000 * 4];
            for (int i = 0; i < data.Length; i += 4)
            {
                // Samples are little-endian, so only the high bytes are set: 0x4000 is 16384, half
                // of 32768, and 0xC000 is -16384.
                data[i + 1] = 0x40;
                data[i + 3] = 0xC0;
            }
            using var wav = new BinaryWriter(File.Create(Path.Combine(folder, name)));
            // The RIFF size excludes the first 8 bytes: 4 for "WAVE", 24 for the fmt chunk and 8
            // for the data header make 36, plus the samples.
            wav.Write("RIFF"u8); wav.Write(36 + data.Length); wav.Write("WAVEfmt "u8); wav.Write(16);
            // Format 1 is PCM. Then come 2 channels, 8000 frames/s, 32000 bytes/s, 4-byte blocks
            // and 16 bits per sample.
            wav.Write((short)1); wav.Write((short)2); wav.Write(8000); wav.Write(8000 * 4); wav.Write((short)4); wav.Write((short)16);
            wav.Write("data"u8); wav.Write(data.Length); wav.Write(data);
        }

        // Ten frames of MPEG-1 layer III silence (128 kbit/s, 44.1 kHz, mono): headers and empty side info.
        private static void Mp3(string folder, string name)
        {
            // Without padding, a layer III frame is 144 × 128000 / 44100 ≈ 417 bytes.
            var frame = new byte[417];
            frame[0] = 0xFF;
            frame[1] = 0xFB;
            frame[2] = 0x90;
            frame[3] = 0xC4;
            // The ten frames are identical copies laid end to end.
            File.WriteAllBytes(Path.Combine(folder, name), Enumerable.Repeat(frame, 10).SelectMany(f => f).ToArray());
        }
    }
}
