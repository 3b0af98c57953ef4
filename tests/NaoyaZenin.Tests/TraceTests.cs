/*
 * Tests for the trace skill, cast from slot 3. A cast sets a current key and a queue of letters to
 * come. Each right directional tap steps along his aim, costs energy, adds four film frames and
 * seals the monsters it crosses. A wrong key or a step blocked at its start botches the run and
 * seals Naoya in his own glass. Jumping, pressing the utility again, running dry or a partly
 * blocked step end the run without that penalty. The HUD shows the bound key names and flashes a
 * miss. All taps go through Tap, because input read in one frame acts only in the next.
 */
using System.Linq;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using HostStandIn;
using Rewired;
using RoR2;
using TMPro;
using UnityEngine;
using Xunit;

namespace NaoyaZenin.Tests
{
    /// <summary>
    /// Shares the serial "World" collection, because the host, its log and its input bindings are
    /// static.
    /// </summary>
    [Collection("World")]
    public sealed class TraceTests
    {
        /// <summary>
        /// Slot 3 is pressed for a single 60 Hz frame.
        /// </summary>
        private static void Cast(CharacterBody naoya) => World.Press(naoya, 3, 1f / 60f);

        // Read in one frame's Update, answered in the next frame's fixed step.
        private static void Tap(ref InputBankTest.ButtonState key)
        {
            // The key is released on the second frame, so each Tap is one press and leaves the key
            // up for the caller.
            key.down = true;
            Host.Frame();
            key.down = false;
            Host.Frame();
        }

        /// <summary>
        /// Only lines logged since the mark are searched, so earlier runs in a loop do not satisfy
        /// the check.
        /// </summary>
        private static bool Logged(int mark, string start) => World.LinesSince(mark).Any(line => line.StartsWith(start));

        [Fact]
        public void ThreeLetterRunStepsAlongHisAimAndSealsWhatItCrosses()
        {
            // With seed 10 the letters come out as Left, then Down, Right, Left.
            Random.InitState(10);
            int mark = Host.Lines.Count;
            var naoya = World.Naoya();
            var monsters = new[] { World.Monster(0f, 4f), World.Monster(0f, 8f), World.Monster(0f, 12f) };
            var energy = naoya.GetComponent<CursedEnergyController>();
            var check = naoya.GetComponent<NaoyaTraceCheck>();
            var film = NaoyaFilm.Of(naoya);
            Cast(naoya);
            Assert.Equal(92f, energy.Current, 0.1f);
            Assert.Equal(NaoyaTraceCheck.Way.Left, check.Key);
            Assert.Equal(new[] { NaoyaTraceCheck.Way.Down, NaoyaTraceCheck.Way.Right, NaoyaTraceCheck.Way.Left },
                Enumerable.Range(0, 3).Select(check.Ahead));

            // Each step is speed × 5/60 s × wind-up: quick (0.3 s) 40 → 54 m/s, wind-up 0.39 at 0.3 s;
            // slow (1.5 s) 54 → 52.6 m/s, wind-up 0.99 at 1.8 s. Each costs 1.5 (less two frames' refill).
            float[] waits = { 0.3f, 1.5f, 0.3f }, steps = { 1.77f, 4.31f };
            var bank = naoya.inputBank;
            for (int i = 0; i < 3; i++)
            {
                // Two frames are held back because Tap uses two, so each press lands at the listed
                // wait.
                Host.Run(waits[i] - 2f / 60f);
                if (i == 0) Assert.Equal(Vector3.zero, naoya.transform.position);   // he plants
                float before = energy.Current, z = naoya.transform.position.z;
                int frames = film.Frames;
                // The ref conditional picks the bank field for this letter: Left, Down, then
                // Right, matching Key and the queue.
                Tap(ref i == 0 ? ref bank.rawMoveLeft : ref i == 1 ? ref bank.rawMoveDown : ref bank.rawMoveRight);
                // Two frames of refill make up 4/60, that is 2 energy per second, against the 1.5
                // step cost.
                Assert.Equal(-1.5f + 4f / 60f, energy.Current - before, 0.01f);
                Assert.Equal(frames + 4, film.Frames);
                // Only the first two step lengths are checked; the third step is taken but its
                // length is not asserted.
                if (i < 2) Assert.Equal(steps[i], naoya.transform.position.z - z, 0.05f);
            }
            Host.Run(0.1f);
            // Three letters at four frames each make 12.
            Assert.Equal(12, check.Frames);
            // Each took a blow of at least 10 × his damage (12) and stands frozen, held and in glass.
            foreach (var monster in monsters)
            {
                Assert.True(monster.healthComponent.health < 1000f - 120f);
                Assert.True(monster.HasBuff(NaoyaBuffs.Framed));
                Assert.True(monster.GetComponent<NaoyaHold>());
                Assert.True(NaoyaGlassCase.Of(monster));
            }

            // The fourth letter goes unanswered: the run lapses after 2.5 s, and costs nothing.
            Host.Run(2.5f);
            // The unanswered fourth letter lapses after 2.5 s; the log reports charged=none and he
            // is not Framed.
            Assert.True(Logged(mark, "trace: letter lapsed line=4 frames=12 charged=none"));
            Assert.True(film.Frames > 0);
            Assert.False(naoya.HasBuff(NaoyaBuffs.Framed));
        }

        [Fact]
        public void AWrongKeyOrADeadStopSealsHimInHisOwnGlass()
        {
            // Both kinds of botch run on a fresh body, each with its own log mark.
            foreach (var stall in new[] { false, true })
            {
                int mark = Host.Lines.Count;
                var naoya = World.Naoya();
                var film = NaoyaFilm.Of(naoya);
                // The film is filled first so the botch can be seen to empty it, back to 0 frames.
                film.Trace(12);
                // Left is held as he casts, so the first letter asked is Down.
                naoya.inputBank.rawMoveLeft.down = true;
                // Holding Left while casting moves the first letter asked on to Down.
                Cast(naoya);
                Assert.Equal(NaoyaTraceCheck.Way.Down, naoya.GetComponent<NaoyaTraceCheck>().Key);
                naoya.inputBank.rawMoveLeft.down = false;
                Host.Run(0.3f);
                if (stall)
                {
                    // A wall right in front: the step covers none of its length.
                    Tap(ref naoya.inputBank.rawMoveDown);
                    // Down is the right key, but the position is pinned at the start for four
                    // frames, so the step covers 0 m and counts as a stall.
                    for (int i = 0; i < 4; i++, Host.Frame()) naoya.transform.position = Vector3.zero;
                }
                else Tap(ref naoya.inputBank.rawMoveRight);
                Host.Frame();

                Assert.True(Logged(mark, stall ? "trace: botch stalled step=2 moved=0m" : "trace: botch wrong key line=1 sealed=0.75s"));
                Assert.Equal(0, film.Frames);
                var legs = EntityStateMachine.FindByCustomName(naoya.gameObject, "Body");
                Assert.IsType<NaoyaSealedState>(legs.state);
                Assert.True(NaoyaGlassCase.Of(naoya));
                // 0.65 s in he is still sealed; by 0.8 s the 0.75 s seal has run out and the body
                // state machine has left the sealed state.
                Host.Run(0.65f);
                Assert.True(naoya.HasBuff(NaoyaBuffs.Framed));
                Assert.IsType<NaoyaSealedState>(legs.state);
                Host.Run(0.15f);
                Assert.False(naoya.HasBuff(NaoyaBuffs.Framed));
                Assert.IsNotType<NaoyaSealedState>(legs.state);
            }
        }

        [Fact]
        public void StepsOffRunsDryOrCrashesWithoutPenalty()
        {
            // Four ways to end a run, each on a fresh body; none may log a botch or leave him
            // Framed.
            foreach (var end in new[] { "jump", "utility", "energy", "crash" })
            {
                int mark = Host.Lines.Count;
                var naoya = World.Naoya();
                Cast(naoya);
                var bank = naoya.inputBank;
                Host.Run(0.3f);
                if (end == "jump") Tap(ref bank.jump);
                if (end == "utility") Tap(ref World.Button(naoya, 3));
                if (end == "energy")
                {
                    var energy = naoya.GetComponent<CursedEnergyController>();
                    // One energy is left, which is below the 1.5 a step costs, so the next letter
                    // ends the run.
                    energy.Drain(energy.Current - 1f);
                    Tap(ref bank.rawMoveLeft);
                }
                if (end == "crash")
                {
                    // The second line turns 90° with the camera, and is held to 70° off the first.
                    Tap(ref bank.rawMoveLeft);
                    Host.Run(0.3f);
                    // The aim turns 90° from the first line, but the step is held to 70° off it.
                    bank.aimDirection = Vector3.right;
                    var from = naoya.transform.position;
                    Tap(ref bank.rawMoveDown);
                    var step = naoya.transform.position - from;
                    Assert.Equal(70f, Vector3.Angle(Vector3.forward, step), 0.5f);
                    // A wall a third of the way along: more than a quarter, less than half.
                    for (int i = 0; i < 4; i++, Host.Frame()) naoya.transform.position = from + step / 3f;
                }
                Host.Frame();

                var line = end == "energy" ? "trace: out of energy" : end == "crash" ? "trace: crashed steps=3" : "trace: stepped off";
                Assert.True(Logged(mark, line), end);
                Assert.False(Logged(mark, "trace: botch"), end);
                Assert.False(naoya.HasBuff(NaoyaBuffs.Framed), end);
            }
        }

        [Fact]
        public void HudShowsTheBoundKeysAndFlashesAMiss()
        {
            var naoya = World.Naoya();
            // Exactly one HUD may exist; Single fails if spawning made none or several.
            var root = Object.FindObjectsOfType<NaoyaTraceCheckHud>().Single().transform;
            var group = root.GetComponent<CanvasGroup>();
            TextMeshProUGUI Text(string path) => root.Find(path).GetComponent<TextMeshProUGUI>();
            // Shown joins the letters of the key caption and the next three, skipping any that are
            // hidden.
            string Shown() => string.Join(" ", new[] { "Key", "Next1", "Next2", "Next3" }
                .Where(cap => root.Find(cap).gameObject.activeSelf).Select(cap => Text(cap + "/Letter").text));

            // The HUD is transparent until a cast.
            Assert.Equal(0f, group.alpha);
            Cast(naoya);
            Host.Frame();
            Assert.Equal(1f, group.alpha);
            // With the default bindings Left shows as A, Down as S and Right as D.
            Assert.Equal("A S D A", Shown());
            Assert.Equal("×1   ·   1.2 M   ·   FILM 0 / 24", Text("Caption").text);
            try
            {
                Host.Bind("MoveHorizontal", AxisRange.Negative, "");
                Host.Bind("MoveVertical", AxisRange.Negative, "Down Arrow");
                Host.Bind("MoveHorizontal", AxisRange.Positive, "Keypad 6");
                Host.Run(0.3f);
                Tap(ref naoya.inputBank.rawMoveLeft);
                Host.Frame();
                // The queue is now Down, Right, Left, Down. "Down Arrow" shows as Down and "Keypad
                // 6" as Num 6, while the Left binding was set to "" and shows A.
                Assert.Equal("Down Num 6 A Down", Shown());
                // After one right letter the multiplier is ×2 and the film holds 4 frames.
                Assert.Matches("^×2 .* FILM 4 / 24$", Text("Caption").text);
            }
            finally
            {
                // The default bindings are restored even if an assert fails, so later tests see A,
                // S and D.
                Host.Bind("MoveHorizontal", AxisRange.Negative, "A");
                Host.Bind("MoveVertical", AxisRange.Negative, "S");
                Host.Bind("MoveHorizontal", AxisRange.Positive, "D");
            }

            // A wrong key: the missed letter alone, in red, for 0.22 s; then the letters are gone.
            Tap(ref naoya.inputBank.rawMoveLeft);
            Host.Run(0.15f);
            Assert.Equal(1f, group.alpha);
            // The binding is back to S, so the missed letter shows as S, alone.
            Assert.Equal("S", Shown());
            Assert.Equal(new Color(1f, 0.35f, 0.3f, 1f), Text("Key/Letter").color);
            Host.Run(0.1f);
            // 0.25 s in total is past the 0.22 s flash, so the HUD is transparent again.
            Assert.Equal(0f, group.alpha);
        }
    }
}
