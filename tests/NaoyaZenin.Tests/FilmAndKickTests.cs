/*
 * Tests Naoya's film, which gains frames while he runs and loses them while he stands, and his
 * kick string. Running fills the film; a full film raises his attack and move speed and lengthens
 * his ground snapping, and a blow on him costs frames. Separate tests drive the kick key and
 * record every blow the server deals to a chosen body, then compare damage, force and cursed
 * energy against the expected numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Guide;
using HostStandIn;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NaoyaZenin.Tests
{
    /// <summary>
    /// Every class in the "World" collection shares one host world, so xUnit runs them one at a
    /// time.
    /// </summary>
    [Collection("World")]
    public sealed class FilmAndKickTests
    {
        [Fact]
        public void FilmBuildsWhileHeRunsAndDrainsWhileHeStands()
        {
            var naoya = World.Naoya();
            var film = NaoyaFilm.Of(naoya);
            naoya.inputBank.moveVector = Vector3.forward;
            // About four frames a second: 2.2 s gives 9 or 10, and six seconds reach the cap of
            // 24.
            Host.Run(2.2f);
            Assert.InRange(film.Frames, 9, 10);
            Host.Run(3.8f);
            Assert.Equal(24, film.Frames);

            naoya.inputBank.moveVector = Vector3.zero;
            Host.Run(2f);
            // Standing costs one frame a second: 24 drops to 22 in 2 s.
            Assert.Equal(22, film.Frames);
            // The newest HUD's film strip lights one cell in his colour for each frame.
            Assert.True(JujutsuGuideTargets.Resolve(HUD.readOnlyInstanceList[^1], "naoya.film", out var strip, out _));
            Assert.Equal(22, strip.GetComponentsInChildren<Image>().Count(cell => cell.color == NaoyaLanguage.Colour));
        }

        // Blows with no attacker: the sidestep never refuses those, so each one reaches the film.
        [Fact]
        public void FullFilmSpeedsHimAndAHitCostsFourOncePerHalfSecondAndATeleportReleasesTheGlide()
        {
            var naoya = World.Naoya();
            var film = NaoyaFilm.Of(naoya);
            var kinematic = naoya.characterMotor.Motor;
            naoya.inputBank.moveVector = Vector3.forward;
            Host.Run(6f);
            Assert.True(film.Full);
            Assert.Equal(1.5f, film.FreezeLength);
            // Bonuses scale with the filled fraction: a half film gives 1.108 at the end of this
            // test, half of the full 0.216 attack bonus.
            Assert.Equal(1.216f, naoya.attackSpeed, 3);
            Assert.Equal(8.6f * 1.144f, naoya.moveSpeed, 3);
            Assert.Equal(naoya.moveSpeed * Time.fixedDeltaTime * 6f, kinematic.GroundDetectionExtraDistance, 3);

            // A 20 m jump in one step counts as a teleport, which zeroes the snap distance until
            // it returns within 0.25 s.
            naoya.transform.position += Vector3.forward * 20f;
            Host.Run(0.15f);
            Assert.Equal(0f, kinematic.GroundDetectionExtraDistance);
            Host.Run(0.1f);
            Assert.True(kinematic.GroundDetectionExtraDistance > 0.9f);

            // Off the ground without being made to: the rise is dropped.
            naoya.characterMotor.velocity.y = 5f;
            Host.Run(2f / 60f);
            Assert.True(naoya.characterMotor.velocity.y <= 0f);

            Action hit = () => naoya.healthComponent.TakeDamage(new DamageInfo { damage = 1f, position = naoya.corePosition });
            hit();
            // One blow takes 24 to 20; the film is no longer full, so the freeze length falls back
            // to 1.
            Assert.Equal(20, film.Frames);
            Assert.Equal(1f, film.FreezeLength);
            Host.Run(0.2f);
            int before = film.Frames;
            hit();
            // Only 0.2 s after the last cost, so the blow takes nothing.
            Assert.Equal(before, film.Frames);
            Host.Run(0.35f);
            before = film.Frames;
            hit();
            // 0.55 s after the last cost, the blow takes four frames again.
            Assert.Equal(before - 4, film.Frames);

            // Another player's body: the server's copy holds what its owner reports, read back from bytes.
            var other = Host.AddPlayer("NaoyaZenin", new Vector3(10f, 0f, 0f));
            // Twelve of 24 frames reads back as a fraction of 0.5.
            new NaoyaFilmReportMessage(other.netId, 12, false).Send(NetworkDestination.Server);
            Host.Run(0.1f);
            Assert.Equal(0.5f, NaoyaFilm.Of(other).Fraction);
            Assert.Equal(1.108f, other.attackSpeed, 3);
        }

        /// <summary>
        /// Collects the damage the server deals to one victim while act runs; the finally block
        /// unhooks the handler even when an assertion inside act throws.
        /// </summary>
        private static List<DamageInfo> Blows(CharacterBody victim, Action act)
        {
            var blows = new List<DamageInfo>();
            Action<DamageReport> seen = report => { if (report.victimBody == victim) blows.Add(report.damageInfo); };
            GlobalEventManager.onServerDamageDealt += seen;
            try { act(); }
            finally { GlobalEventManager.onServerDamageDealt -= seen; }
            return blows;
        }

        [Fact]
        public void KickStringLandsThreeKicksPaysEnergyBackAndTheHeelThrows()
        {
            // A fixed seed makes the random rolls repeat on every run.
            UnityEngine.Random.InitState(1);
            var naoya = World.Naoya();
            var film = NaoyaFilm.Of(naoya);
            var monster = World.Monster(0f, 2f, 10000f);
            var energy = naoya.GetComponent<CursedEnergyController>();
            // Draining to 50 leaves room for regeneration and paybacks to show as a rise.
            energy.Drain(50f);

            var blows = Blows(monster, () =>
            {
                World.Button(naoya, 1).down = true;
                Host.Run(0.2f);
                // After 0.2 s of the first kick, the film already holds one frame.
                Assert.Equal(1, film.Frames);
                Host.Run(0.8f);
                World.Button(naoya, 1).down = false;
                Host.Run(0.5f);
            });

            // Kicks one to three deal 13.2, 14.4 and 22.8, and only the third kick, the heel,
            // carries the throwing force.
            Assert.Equal(new[] { 1.1f * 12f, 1.2f * 12f, 1.9f * 12f }, blows.ConvertAll(b => b.damage));
            Assert.All(blows, b => Assert.False(b.crit));
            Assert.Equal(new Vector3(0f, 1000f, 4200f), blows[2].force);
            Assert.True(monster.transform.position.z > 10f);
            // Regen over 1.5 s is 3; the swings are free and pay back 3 + 3 + 5.
            Assert.Equal(50f + 3f + 11f, energy.Current, 2);
        }

        [Fact]
        public void FramedTargetTakesFortyPercentMoreAndTheStringRestartsAfterAPause()
        {
            UnityEngine.Random.InitState(1);
            var naoya = World.Naoya();
            var ahead = World.Monster(0f, 2f, 10000f);
            var behind = World.Monster(0f, -3f, 10000f);
            // A framed target takes every kick 1.4 times harder.
            NaoyaFilm.Catch(ahead, 10f);
            var energy = naoya.GetComponent<CursedEnergyController>();
            energy.Drain(50f);

            var hitBehind = Blows(behind, () =>
            {
                var blows = Blows(ahead, () =>
                {
                    World.Press(naoya, 1, 0.1f);
                    Host.Run(0.4f);
                    World.Press(naoya, 1, 0.1f);
                    // A 1.4 s pause breaks the string, so the next press starts again at the first
                    // kick.
                    Host.Run(1.4f);
                    World.Press(naoya, 1, 0.1f);
                    Host.Run(1.15f);
                    // 1.25 s after the last kick began, under 1.1 s after it ended: the string goes on.
                    World.Press(naoya, 1, 0.1f);
                    Host.Run(0.4f);
                });
                Assert.Equal(new[] { 1.1f * 12f * 1.4f, 1.2f * 12f * 1.4f, 1.1f * 12f * 1.4f, 1.2f * 12f * 1.4f },
                    blows.ConvertAll(b => b.damage));

                // The heel into empty air: its glide, nothing hit, nothing paid back but the bar's own regen.
                float was = energy.Current;
                naoya.inputBank.aimDirection = Vector3.right;
                World.Press(naoya, 1, 0.1f);
                Host.Run(0.4f);
                // The heel glides him 2.2 m along his aim even when it hits nothing.
                Assert.Equal(2.2f, naoya.transform.position.x, 3);
                Assert.Equal(was + 1f, energy.Current, 2);
            });
            // Kicks reach only ahead of him, so the body 3 m behind is never hit.
            Assert.Empty(hitBehind);
        }
    }
}
