/*
 * These tests check two features of the Naoya character, each on a fresh body from World.Naoya, by
 * driving the host forward with Host.Run, Host.Frame and Host.SetKey. The first feature is that a
 * death with a full cursed-energy bar brings him back as a flying curse body. The second is the
 * guide that GuideReader builds, which chooses which pages apply and which one is shown. Some
 * state outlives a single test: GuideReader's Read and Ticked sets, the one Random generator, and
 * any handler added to GlobalEventManager. That is why ReadOnly resets the guide sets, Kill
 * reseeds Random just before the blow, and the damage handler is removed again after use. The
 * Collection attribute keeps xUnit from running these tests at the same time as other "World"
 * tests.
 */
using System.Collections.Generic;
using System.Linq;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Guide;
using GojoSatoruMod.States;
using HostStandIn;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace NaoyaZenin.Tests
{
    [Collection("World")]
    public sealed class CurseAndGuideTests
    {
        /// <summary>
        /// These are the page ids the guide applies for the default loadout, in order. The first,
        /// third and fourth tests compare against this list, and the last one marks its first five
        /// as read.
        /// </summary>
        private static readonly string[] Man =
        {
            "welcome", "naoya.different", "naoya.kicks", "energy@2", "naoya.seal", "naoya.run", "naoya.run.traps@2",
            "naoya.frames", "naoya.blade", "naoya.palace", "domain", "naoya.curse",
        };

        // His bar, then a monster's killing blow; the seed keeps his 12 % sidestep roll off it.
        private static void Kill(CharacterBody naoya, float bar, DamageType type = DamageType.Generic)
        {
            // Drain takes away the difference, which leaves exactly bar in the meter: with 100 in
            // it, Kill(naoya, 80) drains 20.
            var energy = naoya.GetComponent<CursedEnergyController>();
            energy.Drain(energy.Current - bar);
            var monster = World.Monster(0f, 60f);
            // The generator is reseeded after World.Monster and right before the hit, because any
            // draw made in between would shift the number the sidestep roll gets.
            Random.InitState(1);
            naoya.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f, attacker = monster.gameObject, damageType = type });
        }

        // The guide's read state outlives runs: start from these pages read and no task ticked.
        private static void ReadOnly(params string[] ids)
        {
            // Both sets are cleared, not just added to. A page marked read by an earlier test
            // would otherwise change which page is Current.
            GuideReader.Read.Clear();
            GuideReader.Ticked.Clear();
            foreach (var id in ids) GuideReader.Read.Add(id);
        }

        [Fact]
        public void DeathAtAFullBarRisesAsAFlyingCurseThatRams()
        {
            var naoya = World.Naoya();
            var master = naoya.master;
            var foot = naoya.footPosition;
            // A bar of 80 counts as full here. The next assert shows that dying spends all of it.
            Kill(naoya, 80f);
            Assert.Equal(0f, naoya.GetComponent<CursedEnergyController>().Current);
            // The rise lands between 1.9 s and 2.1 s after the death: there is no body at the
            // first check and a curse body after the second.
            Host.Run(1.9f);
            Assert.False(master.GetBody());
            Host.Run(0.2f);

            var curse = master.GetBody();
            Assert.StartsWith(NaoyaCurseForm.BodyName, curse.name);
            Assert.Equal(foot + Vector3.up * 1.5f, curse.transform.position);
            Assert.Equal(30, master.inventory.GetItemCount(RoR2Content.Items.HealthDecay));
            Assert.True(curse.HasBuff(RoR2Content.Buffs.Immune));
            // The curse starts at about half of its 110 maximum.
            Assert.InRange(curse.healthComponent.health, 54f, 55f);
            Assert.Equal((110f, 12f, 100f), (curse.maxHealth, curse.damage, curse.moveSpeed));
            Assert.Single(curse.GetComponents<GenericSkill>());
            Assert.IsType<NaoyaCurseFlightState>(EntityStateMachine.FindByCustomName(curse.gameObject, "Body").state);

            // Gravity off; jump with a heading climbs; no heading holds the height; jump alone brakes
            // 30 m/s to rest within three steps (letting go alone takes six).
            void Fly(Vector3 move, bool jump, float seconds)
            {
                // Inputs stay set after each Fly call, so every call has to state both the move
                // and the jump.
                curse.inputBank.moveVector = move;
                curse.inputBank.jump.down = jump;
                Host.Run(seconds);
            }
            // A full second with no input leaves the height at exactly 1.5, so nothing pulls the
            // curse down.
            Host.Run(1f);
            Assert.Equal(1.5f, curse.transform.position.y);
            Fly(Vector3.forward, true, 0.3f);
            float height = curse.transform.position.y;
            Assert.True(height > 5f);
            Fly(Vector3.zero, false, 0.3f);
            Assert.Equal(height, curse.transform.position.y);
            Fly(Vector3.forward * 0.3f, false, 0.5f);
            Fly(Vector3.zero, true, 0.05f);
            Assert.Equal(Vector3.zero, curse.characterMotor.velocity);

            // At 30 m/s a blast every 6 m: 0.1 x 30 x 12 to what lies ahead, thrown.
            curse.transform.position = new Vector3(0f, 1.5f, 0f);
            // The damage expected is 0.1 × 30 × 12 = 36, where 12 is curse.damage. The speed of 30
            // m/s comes from moveSpeed 100 × the 0.3 move vector.
            var monster = World.Monster(0f, 40f, 5000f);
            var blasts = new List<(float damage, float z)>();
            // The handler records the curse's z at the moment each hit is dealt, so the gap
            // between hits shows the 6 m spacing.
            System.Action<DamageReport> heard = hit => blasts.Add((hit.damageDealt, curse.transform.position.z));
            GlobalEventManager.onServerDamageDealt += heard;
            Fly(Vector3.forward * 0.3f, false, 2f);
            // The event is static, so the handler is removed here; otherwise later tests in the
            // collection would keep adding to this list.
            GlobalEventManager.onServerDamageDealt -= heard;
            Assert.Equal(2, blasts.Count);
            Assert.All(blasts, blast => Assert.Equal(36f, blast.damage, 3));
            Assert.Equal(6f, blasts[1].z - blasts[0].z, 0.5f);
            // The monster was placed at z 40, so a z past 42 shows the blasts pushed it away.
            Assert.True(monster.transform.position.z > 42f);
            Assert.False(curse.HasBuff(RoR2Content.Buffs.Immune));
        }

        [Fact]
        public void DeathsBelowTheBarByTrueKillOrTheVoidStayFinal()
        {
            CharacterMaster master = null;
            // Final stores the new master before calling die, which lets the TrueKill lambda below
            // act on the body that was just built.
            bool Final(System.Action<CharacterBody> die)
            {
                var naoya = World.Naoya();
                master = naoya.master;
                die(naoya);
                // 2.1 s is past the window in which the first test saw the curse rise, so a
                // missing body here means no rise happened.
                Host.Run(2.1f);
                return master.lostBodyToDeath && !master.GetBody();
            }
            // The three cases are a bar of 50, below the full 80; a TrueKill after draining 20;
            // and a void death at 80.
            Assert.True(Final(naoya => Kill(naoya, 50f)));
            Assert.True(Final(naoya => { naoya.GetComponent<CursedEnergyController>().Drain(20f); master.TrueKill(); }));
            Assert.True(Final(naoya => Kill(naoya, 80f, DamageType.VoidDeath)));

            // A Naoya body that starts again leaves the curse's decay behind.
            master.inventory.GiveItemPermanent(RoR2Content.Items.HealthDecay, 30);
            // This reuses the master from the void-death case, which now holds 30 decay items
            // before it respawns.
            master.Respawn(Vector3.zero, Quaternion.identity);
            Host.Frame();
            Assert.Equal(0, master.inventory.GetItemCount(RoR2Content.Items.HealthDecay));
        }

        [Fact]
        public void TheCurseHealsOnlyByKillsAndItsPalaceAndItsDeathIsFinal()
        {
            var naoya = World.Naoya();
            var master = naoya.master;
            Kill(naoya, 80f);
            Host.Run(2.1f);
            var curse = master.GetBody();
            var health = curse.healthComponent;
            // Heal returns 0, so ordinary healing gives the curse nothing.
            Assert.Equal(0f, health.Heal(50f, default));

            // A kill: 4 % of 110 back, less one tick of decay.
            var prey = World.Monster(0f, 20f, 10f);
            curse.inputBank.moveVector = Vector3.forward * 0.3f;
            float before = 0f;
            // The loop stops on the frame after the prey's death: a destroyed Object tests false.
            // before then holds the health from the start of the killing frame, and 120 frames is
            // 2 s at the 1/60 s step.
            for (int step = 0; prey && step < 120; step++)
            {
                before = health.health;
                Host.Frame();
            }
            // Decay costs 110 / 30 per second, so one frame takes 110 / 30 / 60 ≈ 0.061. That
            // makes the expected gain 4.4 − 0.061 ≈ 4.339.
            Assert.Equal(4.4f - 110f / 30f / 60f, health.health - before, 3);
            curse.inputBank.moveVector = Vector3.zero;

            // The palace from the domain key: the decay is paid back while it unfolds and stands.
            Host.SetKey(KeyCode.H, true);
            // Holding H for 0.1 s puts the Weapon machine in the domain state, rather than the
            // Body machine.
            Host.Run(0.1f);
            Host.SetKey(KeyCode.H, false);
            Assert.IsType<NaoyaDomainState>(EntityStateMachine.FindByCustomName(curse.gameObject, "Weapon").state);
            float held = health.health;
            Host.Run(4f);
            Assert.True(curse.GetComponent<NaoyaDomainField>().IsActive);
            // Four seconds of decay with no net change, to three decimals, shows the palace pays
            // the decay back.
            Assert.Equal(held, health.health, 3);

            // A blow with no attacker still kills the curse. The two asserts after it check the
            // death is final and the decay is cleared.
            health.TakeDamage(new DamageInfo { damage = 1e6f });
            Host.Run(2.1f);
            Assert.True(master.lostBodyToDeath);
            Assert.Equal(0, master.inventory.GetItemCount(RoR2Content.Items.HealthDecay));
        }

        [Fact]
        public void GuideShowsNaoyasPagesWithHisKeysAndSkills()
        {
            // Nothing is read, so the first page applies as Current.
            ReadOnly();
            World.Naoya();
            // Host.Lines is the host's log; building the guide must log exactly one line for this
            // character.
            Assert.Single(Host.Lines, line => line.StartsWith("guide: built character=Naoya"));
            Assert.Equal(Man, GuideReader.Applying.Select(page => page.Id));
            Assert.Equal("welcome", GuideReader.Current.Id);

            // After welcome is read and one frame passes, Current is the next page,
            // naoya.different. Its text and film target are checked below.
            GuideReader.Read.Add("welcome");
            Host.Frame();
            var shown = GuideReader.Current;
            Assert.Contains("Your Left Shift   [Left Shift]\nLeft Shift is Trace, a run", shown.Text);
            Assert.Contains("Your extra keys are G and H.", shown.Text);
            Assert.Equal("NaoyaFilmCells", shown.Targets.Single(aim => aim.Id == "naoya.film").Rect.name);

            // The game HUD's own parts: the kicks page points at the primary's icon.
            GuideReader.Read.Add("naoya.different");
            Host.Frame();
            Assert.Equal("naoya.kicks", GuideReader.Current.Id);
            // The single target is the game HUD's own skill icon, recognised by its slot.
            Assert.Equal(SkillSlot.Primary, GuideReader.Current.Targets.Single().Rect.GetComponent<SkillIcon>().targetSkillSlot);
        }

        [Fact]
        public void GuideFitsTheUtilityVariantAndTheCurse()
        {
            ReadOnly("welcome");
            var naoya = World.Naoya(utility: 1);
            // The utility variant changes the list in three ways. energy@2 becomes
            // naoya.energy.lane@2, the naoya.run pages go, and naoya.corridor is inserted at index
            // 5. The result is welcome, naoya.different, naoya.kicks, naoya.energy.lane@2,
            // naoya.seal, naoya.corridor, naoya.frames and onward.
            var lane = Man.Select(id => id == "energy@2" ? "naoya.energy.lane@2" : id)
                .Where(id => !id.StartsWith("naoya.run")).ToList();
            lane.Insert(5, "naoya.corridor");
            Assert.Equal(lane, GuideReader.Applying.Select(page => page.Id));
            Assert.Contains("Left Shift is Frame Corridor: a lane of glass", GuideReader.Current.Text);

            Kill(naoya, 80f);
            Host.Run(2.1f);
            // As the curse, only one page applies. Current, however, is naoya.risen, a Moment page
            // that is not in that list.
            Assert.Equal(new[] { "naoya.curse" }, GuideReader.Applying.Select(page => page.Id));
            Assert.Equal(("naoya.risen", true), (GuideReader.Current.Id, GuideReader.Current.Moment));
            Assert.True(GuideReader.Current.Targets.Single().Rect.GetComponent<HealthBar>());
            // Once the Moment page is read, Current falls back to the applying page, whose title
            // is "The curse".
            GuideReader.Read.Add("naoya.risen");
            Host.Frame();
            Assert.Equal("The curse", GuideReader.Current.Title);
            Assert.Contains("As the curse, H opens the same palace", GuideReader.Current.Text);
            Assert.Equal("SlotDOMAIN", GuideReader.Current.Targets.Single(aim => aim.Id == "strip.domain").Rect.name);
        }

        [Fact]
        public void GuideTicksTheFilmTaskAndCutsInOnABotchedTrace()
        {
            // With the first five of Man read, the next unread page is naoya.run, which is
            // asserted below.
            ReadOnly(Man.Take(5).ToArray());
            var naoya = World.Naoya();
            naoya.inputBank.moveVector = Vector3.forward;
            // Three seconds of running ticks no task; the film task is only ticked after three
            // more.
            Host.Run(3f);
            Assert.Empty(GuideReader.Ticked);
            Host.Run(3f);
            Assert.Equal(new[] { "Fill your film" }, GuideReader.Ticked);
            naoya.inputBank.moveVector = Vector3.zero;

            // The run page points at the letters: their ghost until a Trace shows them.
            Assert.Equal("naoya.run", GuideReader.Current.Id);
            // Before any Trace, the target has a Ghost standing in for the letters.
            Assert.NotNull(GuideReader.Current.Targets.Single().Ghost);
            World.Press(naoya, 3, 0.05f);
            Host.Run(0.3f);
            // After the press, the target's Rect tests true, which means it exists and is not
            // destroyed.
            Assert.True(GuideReader.Current.Targets.Single().Rect);

            // Tapping right for 0.1 s and waiting 0.2 s brings up the naoya.sealedself Moment
            // page. Its target is the Framed buff's icon.
            naoya.inputBank.rawMoveRight.down = true;
            Host.Run(0.1f);
            naoya.inputBank.rawMoveRight.down = false;
            Host.Run(0.2f);
            Assert.Equal(("naoya.sealedself", true), (GuideReader.Current.Id, GuideReader.Current.Moment));
            Assert.EndsWith("More: Running on", GuideReader.Current.Text);
            Assert.Same(NaoyaBuffs.Framed, GuideReader.Current.Targets.Single().Rect.GetComponent<BuffIcon>().buffDef);
        }
    }
}
