using System;
using System.Collections.Generic;
using System.Linq;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Naoya;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using HostStandIn;
using RoR2;
using UnityEngine;
using Xunit;
using Random = UnityEngine.Random;

namespace NaoyaZenin.Tests
{
    // The palm, its seal, hold and Shatter; the frame mark and the frame step.
    [Collection("World")]
    public sealed class SealTests : IDisposable
    {
        // Every blow the server deals while a test runs, as the game reports it.
        private readonly List<DamageReport> blows = new List<DamageReport>();

        public SealTests() { GlobalEventManager.onServerDamageDealt += blows.Add; }
        public void Dispose() { GlobalEventManager.onServerDamageDealt -= blows.Add; }

        // The direct blows on a body, DoT ticks left out.
        private float[] BlowsOn(CharacterBody victim) => blows
            .Where(r => r.victimBody == victim && r.dotType == DotController.DotIndex.None)
            .Select(r => (float)Math.Round(r.damageDealt, 1)).ToArray();

        // What one blow took off the victim's health.
        private static float Hit(CharacterBody victim, CharacterBody by, float damage,
            DotController.DotIndex dot = DotController.DotIndex.None)
        {
            var health = victim.healthComponent;
            float before = health.health;
            health.TakeDamage(new DamageInfo { damage = damage, attacker = by ? by.gameObject : null,
                position = by ? by.corePosition : victim.corePosition, dotIndex = dot });
            return (float)Math.Round(before - health.health, 2);
        }

        // Another player on his team, beside him.
        private static CharacterBody Ally() => Host.AddPlayer("Commando", new Vector3(-2f, 0f, 0f));

        // Framed, frozen for the execute, held and stood in glass.
        private static bool Sealed(CharacterBody body) =>
            body.HasBuff(NaoyaBuffs.Framed) && body.healthComponent.isInFrozenState
            && body.GetComponent<NaoyaHold>().enabled && NaoyaGlassCase.Of(body) != null;

        // Let go after the seal ends: no mark, no hold, no glass, and the three bleeds.
        private static bool Freed(CharacterBody body) =>
            !body.HasBuff(NaoyaBuffs.Framed) && !body.GetComponent<NaoyaHold>().enabled
            && NaoyaGlassCase.Of(body) == null && body.GetBuffCount(RoR2Content.Buffs.Bleeding) == 3;

        [Fact]
        public void PalmSealsWhatIsAheadAndShatterBreaksIt()
        {
            var naoya = World.Naoya();
            var a = World.Monster(0f, 3f);
            var b = World.Monster(0.8f, 3f);
            var aside = World.Monster(10f, 0f);
            var slot = naoya.skillLocator.secondary;
            Random.InitState(0);

            World.Press(naoya, 2, 0.1f);
            Host.Run(0.2f);
            Assert.InRange(naoya.GetComponent<CursedEnergyController>().Current, 90f, 91f);   // -14, +4 on a hit
            Assert.True(Sealed(a) && Sealed(b));
            Assert.Equal(new[] { 36f }, BlowsOn(a));   // 3 x 12
            Assert.Same(NaoyaSurvivor.ShatterSkill, slot.skillDef);

            // The hold stills what it holds and sets it back on its anchor.
            b.transform.position += Vector3.right;
            b.characterMotor.velocity = Vector3.right * 5f;
            Host.Run(0.1f);
            Assert.Equal(new Vector3(0.8f, 0f, 3f), b.transform.position);

            World.Press(naoya, 2, 0.1f);
            Host.Run(0.4f);
            Assert.Equal(new[] { 36f, 151.2f }, BlowsOn(a));   // 9 x 12 x 1.4: still framed
            Assert.True(Freed(a) && Freed(b));
            Assert.True(b.characterMotor.velocity.x > 0f);   // thrown out of the centre
            Assert.Empty(BlowsOn(aside));
            // The palm is back, still recharging, with the time spent in the window counted.
            Assert.Same(slot.baseSkill, slot.skillDef);
            Assert.Equal(0, slot.stock);
            Assert.InRange(slot.rechargeStopwatch, 0.6f, 0.8f);
        }

        [Fact]
        public void AHoldBreaksOnlyOnADirectBlowFromHisSideAfterItsGrace()
        {
            var naoya = World.Naoya();
            var a = World.Monster(0f, 3f);
            var ally = Ally();
            Random.InitState(0);
            World.Press(naoya, 2, 0.1f);
            Host.Run(0.2f);

            Hit(a, ally, 10f);   // under 0.2 s into the hold
            Host.Run(0.2f);
            Hit(a, ally, 10f, DotController.DotIndex.Bleed);
            Hit(a, World.Monster(5f, 5f), 10f);   // not on his side
            Assert.True(Sealed(a));

            Hit(a, ally, 10f);
            Assert.Contains(151.2f, BlowsOn(a));              // 9 x 1.4 x his 12
            Assert.True(Freed(a));
            Assert.True(Vector3.Dot(a.characterMotor.velocity, new Vector3(2f, 0f, 3f)) > 0f);
        }

        [Fact]
        public void AnUnbrokenHoldLashesAndAFrozenBodyUnder30PercentDies()
        {
            var naoya = World.Naoya();
            var a = World.Monster(0f, 3f);
            Random.InitState(0);
            World.Press(naoya, 2, 0.1f);
            Host.Run(0.9f);
            Assert.True(Sealed(a));
            Host.Run(0.3f);
            Assert.True(Freed(a) && a.HasBuff(NaoyaBuffs.Cracked));
            Assert.Equal(new[] { 36f, 60f }, BlowsOn(a));   // the lash: 5 x 12

            naoya = World.Naoya();
            var slot = naoya.skillLocator.secondary;
            var weak = World.Monster(0f, 3f);
            var boss = World.Monster(0.8f, 3f);
            var late = World.Monster(-0.8f, 3f);
            boss.master.isBoss = true;
            weak.healthComponent.health = boss.healthComponent.health = 250f;
            late.healthComponent.health = 400f;
            World.Press(naoya, 2, 0.1f);
            Host.Run(0.2f);
            Assert.False(weak);
            // A blow with no attacker that leaves it under 30 %: the execute is his kill.
            Hit(late, null, 100f);
            Assert.False(late.healthComponent.alive);
            Assert.Same(naoya, blows.Last(r => r.victimBody == late).attackerBody);
            Assert.True(boss.HasBuff(NaoyaBuffs.Framed));
            Assert.False(boss.healthComponent.isInFrozenState);
            // The window stays while something sealed stands, and closes when nothing is left.
            Assert.Same(NaoyaSurvivor.ShatterSkill, slot.skillDef);
            boss.healthComponent.Suicide();
            Host.Run(0.05f);
            Assert.Same(slot.baseSkill, slot.skillDef);
        }

        [Fact]
        public void AnEmptyPalmDrawsAPaneAndAHollowShatterDoesNothing()
        {
            var naoya = World.Naoya();
            var slot = naoya.skillLocator.secondary;
            int mark = Host.Lines.Count;
            World.Press(naoya, 2, 0.1f);
            Host.Run(0.3f);
            Assert.Contains(World.LinesSince(mark), line => line.StartsWith("palm: caught nothing"));
            Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<NaoyaPane>());
            Assert.Same(slot.baseSkill, slot.skillDef);   // no window
            Assert.InRange(naoya.GetComponent<CursedEnergyController>().Current, 86f, 87f);   // no refund

            var weapon = EntityStateMachine.FindByCustomName(naoya.gameObject, "Weapon");
            weapon.SetNextState(new NaoyaShatterState());
            Host.Run(0.05f);
            Assert.IsNotType<NaoyaShatterState>(weapon.state);
            Assert.DoesNotContain(World.LinesSince(mark), line => line.StartsWith("shatter:"));
        }

        [Fact]
        public void AFramedOrCrackedBodyTakesAnotherBodysBlow1Point4TimesHarder()
        {
            World.Naoya();
            var framed = World.Monster(0f, 3f);
            var cracked = World.Monster(3f, 3f);
            var ally = Ally();
            NaoyaFilm.Catch(framed, 5f);
            cracked.AddTimedBuff(NaoyaBuffs.Cracked, 5f);
            Assert.Equal(14f, Hit(framed, ally, 10f));
            Assert.Equal(14f, Hit(cracked, ally, 10f));
        }

        [Fact]
        public void AFrameStepRefusesABlowByChanceAndSlipsHimSideways()
        {
            var naoya = World.Naoya();
            var monster = World.Monster(0f, 3f);
            var film = NaoyaFilm.Of(naoya);

            Random.InitState(1);   // rolls 24.9: over an empty film's 12, under a full one's 38
            Assert.True(Hit(naoya, monster, 10f) > 0f);

            film.Trace(NaoyaFilm.MaxFrames);
            Random.InitState(1);
            Assert.Equal(0f, Hit(naoya, monster, 10f));
            Assert.Equal(NaoyaFilm.MaxFrames - 5, film.Frames);
            // 6.5 m/s across the blow's line from z 3, to the side its position picks.
            Assert.Equal(new Vector3(6.5f, 0f, 0f), naoya.characterMotor.velocity);
        }

        [Fact]
        public void HisOwnBlowsDotTicksAndTheCooldownAreExempt()
        {
            var naoya = World.Naoya();
            var monster = World.Monster(0f, 3f);
            var ally = Ally();
            NaoyaFilm.Catch(monster, 5f);
            Assert.Equal(10f, Hit(monster, naoya, 10f));   // his swings weigh it themselves
            var refused = new DamageInfo { damage = 10f, attacker = ally.gameObject, rejected = true };
            monster.healthComponent.TakeDamage(refused);
            Assert.Equal(10f, refused.damage);

            // Seed 14 rolls 4.0, under an empty film's 12: only an exemption lets these land.
            Random.InitState(14);
            Assert.True(Hit(naoya, monster, 10f, DotController.DotIndex.Bleed) > 0f);
            Assert.True(Hit(naoya, null, 10f) > 0f);
            Assert.Equal(0f, Hit(naoya, monster, 10f));
            Random.InitState(14);
            Assert.True(Hit(naoya, monster, 10f) > 0f);   // within 2.1 s of the last step
            Host.Run(2.1f);
            Random.InitState(14);
            Assert.Equal(0f, Hit(naoya, monster, 10f));
        }
    }
}
