using System.Linq;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using HostStandIn;
using RoR2;
using UnityEngine;
using Xunit;

namespace NaoyaZenin.Tests
{
    // G stabs (Bleedout), a double tap of left or right steps (Sidestep), H casts the palace.
    [Collection("World")]
    public sealed class SideKeyAndDomainTests
    {
        [Fact]
        public void BleedoutStabsEveryEnemyOnHisAimLineAndBleedsThem()
        {
            Random.InitState(3);
            var naoya = World.Naoya();
            var near = World.Monster(0f, 16.3f);   // past his 1.1 m glide, where two of the stab's points meet
            var far = World.Monster(0f, 30f);
            var aside = World.Monster(5f, 10f);
            var remote = Host.AddPlayer("NaoyaZenin", Vector3.left);
            int mark = Host.Lines.Count;

            Key(KeyCode.G);
            for (int i = 0; i < 60 && near.healthComponent.health >= 1000f; i++) Host.Frame();

            // 6.5 x his 12 damage on both, and 22 paid with 4 back on the hit (plus regeneration).
            Assert.InRange(1000f - near.healthComponent.health, 77.9f, 78.1f);
            Assert.Equal(near.healthComponent.health, far.healthComponent.health);
            Assert.Equal(1000f, aside.healthComponent.health);
            Assert.InRange(naoya.GetComponent<CursedEnergyController>().Current, 82f, 83f);
            Assert.Equal(100f, remote.GetComponent<CursedEnergyController>().Current);
            Assert.Equal(3, far.GetBuffCount(RoR2Content.Buffs.Bleeding));
            Assert.Contains("bleedout: wounded=2 stacks=3 hemorrhaged=0", World.LinesSince(mark));

            // The ten panes laid along the line break nearest first.
            var panes = Object.FindObjectsOfType<NaoyaPane>().OrderBy(p => p.transform.position.z).ToList();
            Assert.Equal(10, panes.Count);
            for (int f = 0; f < 20; f++, Host.Frame())
                Assert.DoesNotContain(Enumerable.Range(1, 9), i => panes[i].Spent && !panes[i - 1].Spent);
            Assert.All(panes, p => Assert.True(p.Spent));
        }

        [Fact]
        public void SidestepDoubleTapStepsHimTwelveMetresAsideStillFacingHisAim()
        {
            var naoya = World.Naoya();
            var slot = Slot(naoya, "NaoyaSidestep");
            // Turned toward the key, as the move key would turn him; the step keeps him on his aim.
            naoya.characterDirection.moveVector = Vector3.right;

            Tap(naoya, true, 0.1f);
            Host.Frame();
            Assert.True((naoya.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0);
            Host.Run(0.25f);
            Assert.InRange(naoya.transform.position.x, 11.9f, 12.1f);
            Assert.Equal(Vector3.forward, naoya.characterDirection.forward);
            Assert.True((naoya.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) == 0);

            // No charge, no step, until its cooldown gives it back.
            Tap(naoya, false, 0.1f);
            Host.Run(0.3f);
            Assert.InRange(naoya.transform.position.x, 11.9f, 12.1f);
            Host.Run(4f);
            Assert.Equal(1, slot.stock);
        }

        [Fact]
        public void BleedoutHemorrhagesTheBleedingAndSlowOrCancelledTapsDoNotStep()
        {
            Random.InitState(3);
            var naoya = World.Naoya();
            var bleeding = World.Monster(0f, 10f);
            World.Monster(0f, 30f);
            DotController.InflictDot(bleeding.gameObject, null, null, DotController.DotIndex.Bleed, 10f);
            var slot = Slot(naoya, "NaoyaSidestep");

            // Stunned, his "Body" machine cannot be interrupted: neither key fires.
            SetStateOnHurt.SetStunOnObject(naoya.gameObject, 0.5f);
            Host.Frame();
            Key(KeyCode.G);
            Tap(naoya, true, 0.1f);
            Host.Run(0.5f);
            // Taps 0.3 s apart are two single taps; both sides at once cancel a first tap.
            Tap(naoya, true, 0.3f);
            Host.Run(0.3f);
            Press(naoya, false, true);
            Host.Run(0.03f);
            Press(naoya, true, true);
            Host.Run(0.03f);
            Press(naoya, false, true);
            Host.Run(0.3f);
            Assert.Equal(1, slot.stock);
            Assert.Equal(100f, naoya.GetComponent<CursedEnergyController>().Current);

            int mark = Host.Lines.Count;
            Key(KeyCode.G);
            Host.Run(1f);
            Assert.Contains("bleedout: wounded=2 stacks=3 hemorrhaged=1", World.LinesSince(mark));
            Assert.Equal(1, bleeding.GetBuffCount(RoR2Content.Buffs.SuperBleed));

            // The step reaches out of a kick.
            World.Button(naoya, 1).down = true;
            Tap(naoya, true, 0.1f);
            Assert.Equal(0, slot.stock);
        }

        [Fact]
        public void PalaceCastHangsThenOpensARoomThatBillsByPace()
        {
            var naoya = World.Naoya();
            var still = World.Monster(0f, 10f, 10000f);
            var walker = World.Monster(-10f, 5f, 10000f);
            var outside = World.Monster(0f, 40f, 10000f);
            walker.baseMoveSpeed = 8.6f;
            walker.MarkAllStatsDirty();
            walker.inputBank.moveVector = Vector3.right;
            var bar = naoya.GetComponent<CursedEnergyController>();
            bar.Drain(5f);
            naoya.transform.position = new Vector3(0f, 3f, 0f);
            // Held in his glass: the bill must not break it (a break deals 151 more).
            still.AddTimedBuff(NaoyaBuffs.Framed, 5f);
            NaoyaHold.Pin(still, 5f, naoya);

            Key(KeyCode.H);
            // Not out of the palace: a double tap during the hang leaves the cast alone.
            Tap(naoya, true, 0.1f);
            Host.Run(2.25f);
            Assert.InRange(bar.Current, 9.5f, 10.5f);
            Assert.InRange(naoya.transform.position.y, 2.9f, 3f);
            Assert.Equal(100f, naoya.armor);
            var field = naoya.GetComponent<NaoyaDomainField>();
            Assert.False(field.IsActive);

            for (int i = 0; i < 30 && !field.IsActive; i++) Host.Frame();
            Assert.Equal(28f, DomainBarrier.Active.Single().Radius);
            float walked = walker.healthComponent.health;
            Host.Run(0.3f);
            // x 12: still, 0.06 + 0.3 x 2.58 m short = 0.834; at his pace, 0.06 + 0.13 x 2.58 m = 0.3954.
            Assert.InRange(10000f - still.healthComponent.health, 9.96f, 10.06f);
            Assert.InRange(walked - walker.healthComponent.health, 4.7f, 4.8f);
            Assert.Equal(10000f, outside.healthComponent.health);
            Assert.True(walker.HasBuff(RoR2Content.Buffs.Slow80));

            // The wall stands between the room and the body outside, both ways.
            var inward = new DamageInfo { attacker = outside.gameObject, damage = 50f };
            var outward = new DamageInfo { attacker = naoya.gameObject, damage = 50f };
            naoya.healthComponent.TakeDamage(inward);
            outside.healthComponent.TakeDamage(outward);
            Assert.True(inward.rejected && outward.rejected);
        }

        [Fact]
        public void PalaceIsRefusedShortFallsEarlyWithARefundAndRunsOutOfOvertime()
        {
            var naoya = World.Naoya();
            var bar = naoya.GetComponent<CursedEnergyController>();
            var slot = naoya.GetComponent<NaoyaSideSkillController>().DomainSkill;
            bar.Drain(50f);
            Key(KeyCode.H);
            Host.Run(0.5f);
            Assert.Equal(1, slot.stock);
            Assert.InRange(bar.Current, 50f, 51.1f);

            // Held from 4 s, it falls at 4.4 s: 0.5 of the 5.6 s left of 90 comes back, and only
            // now does the 80 s cooldown start.
            bar.Refund(50f);
            Key(KeyCode.H);
            Host.Run(6.5f);
            int mark = Host.Lines.Count;
            Key(KeyCode.H, 0.5f);
            Assert.False(naoya.GetComponent<NaoyaDomainField>().IsActive);
            string fell = World.LinesSince(mark).Single(l => l.Contains("reason=early"));
            Assert.InRange(float.Parse(fell.Split("refund=")[1]), 25f, 25.3f);
            Assert.InRange(slot.cooldownRemaining, 79f, 80f);

            // Tapped at 8 s, with 21 + 2 s of regeneration: 9 a second paid at 10, 11 and 12 s, not 13.
            naoya = World.Naoya();
            Key(KeyCode.H);
            Host.Run(10.5f);
            Key(KeyCode.H, 0.1f);
            bar = naoya.GetComponent<CursedEnergyController>();
            bar.Drain(bar.Current - 21f);
            Host.Run(5.5f);
            Assert.Contains(World.LinesSince(mark), l => l.Contains("reason=upkeep stood=13s"));

            // A cast broken before the palace opens gives back its charge and its 90.
            naoya = World.Naoya();
            slot = naoya.GetComponent<NaoyaSideSkillController>().DomainSkill;
            Key(KeyCode.H);
            Host.Run(1f);
            SetStateOnHurt.SetStunOnObject(naoya.gameObject, 1f);
            Host.Run(0.1f);
            Assert.Equal(1, slot.stock);
            Assert.InRange(naoya.GetComponent<CursedEnergyController>().Current, 99f, 100f);
        }

        private static GenericSkill Slot(CharacterBody body, string name) =>
            body.GetComponents<GenericSkill>().First(s => s.skillDef.skillName == name);

        // Two taps of one side, `gap` seconds apart.
        private static void Tap(CharacterBody body, bool right, float gap)
        {
            Press(body, !right, right);
            Host.Run(gap);
            Press(body, !right, right);
        }

        // His raw side keys down for one frame.
        private static void Press(CharacterBody body, bool left, bool right)
        {
            body.inputBank.rawMoveLeft.down = left;
            body.inputBank.rawMoveRight.down = right;
            Host.Frame();
            body.inputBank.rawMoveLeft.down = body.inputBank.rawMoveRight.down = false;
        }

        private static void Key(KeyCode key, float seconds = 1f / 60f)
        {
            Host.SetKey(key, true);
            Host.Run(seconds);
            Host.SetKey(key, false);
        }
    }
}
