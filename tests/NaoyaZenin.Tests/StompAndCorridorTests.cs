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
    // Issues 9 and 11: the stomp (special) and the Frame Corridor (the utility's second variant).
    [Collection("World")]
    public sealed class StompAndCorridorTests
    {
        private static NaoyaPane[] Panes() => Object.FindObjectsOfType<NaoyaPane>();

        private static bool Framed(CharacterBody body) => body.HasBuff(NaoyaBuffs.Framed);

        [Fact]
        public void StompSealsEveryoneWithin14MetresAndOpensTheShatter()
        {
            Random.InitState(9);
            var naoya = World.Naoya();
            var near = new[] { World.Monster(0f, 5f), World.Monster(0f, 10f), World.Monster(0f, 13f) };
            var far = World.Monster(0f, 20f);
            var energy = naoya.GetComponent<CursedEnergyController>();
            var before = Panes();
            int mark = Host.Lines.Count;

            World.Press(naoya, 4, 0.1f);
            Assert.InRange(energy.Current, 67f, 67.5f);
            Assert.True(RootedArmorController.Find(naoya).Rooted);
            Host.Run(0.25f);
            Assert.DoesNotContain(near, Framed);
            var left = energy.Current;
            Host.Run(0.1f);

            // The heel: 12 × damage to all three, violet glass and a hold; the one at 20 m is left alone.
            foreach (var body in near)
            {
                Assert.True(Framed(body) && body.healthComponent.isInFrozenState);
                Assert.InRange(1000f - body.healthComponent.health, 143f, 144.1f);
                Assert.Equal(NaoyaLanguage.RoomColour, NaoyaGlassCase.Of(body).Colour);
            }
            Assert.False(Framed(far));
            Assert.Equal(1000f, far.healthComponent.health);
            Assert.InRange(energy.Current - left, 4f, 4.3f);
            var lines = World.LinesSince(mark).ToList();
            Assert.Contains("stomp: sealed count=3 radius=14m seconds=3.5", lines);
            Assert.Contains("stomp: mirrors=3 radius=14m beat=0.14s", lines);

            // A ring 14 m out: three mirrors (18° apart, as the bodies share a spoke) and the nine fence
            // panes clear of them; the mirrors break in after 0.14 s, the fence stands.
            var panes = Panes().Except(before).ToList();
            Assert.Equal(12, panes.Count);
            Assert.All(panes, pane => Assert.InRange(new Vector2(pane.transform.position.x, pane.transform.position.z).magnitude, 13.9f, 14.1f));
            var mirrors = panes.Where(pane => pane.Fill == 1f).ToList();
            Assert.Equal(3, mirrors.Count);
            Assert.DoesNotContain(mirrors, pane => pane.Spent);
            Host.Run(0.15f);
            Assert.All(mirrors, pane => Assert.True(pane.Spent));
            Assert.DoesNotContain(panes.Except(mirrors), pane => pane.Spent);

            // The secondary is Shatter now: 15 × damage, ×1.4 on a body still Framed.
            Host.Run(0.3f);
            Assert.False(RootedArmorController.Find(naoya).Rooted);
            Assert.Equal("CODEX_NAOYA_SHATTER_NAME", naoya.skillLocator.secondary.skillDef.skillNameToken);
            var health = near[0].healthComponent.health;
            World.Press(naoya, 2, 0.2f);
            Assert.Contains(World.LinesSince(mark), line => line.StartsWith("shatter: reach=15.4m hits=3 payload=1500% framed=x1.40"));
            Assert.InRange(health - near[0].healthComponent.health, 250f, 260f);
            Assert.DoesNotContain(near, Framed);
        }

        [Fact]
        public void StompHoldsLongerOnAFullFilmAndWithNothingCaughtOpensNoWindow()
        {
            Random.InitState(9);
            // The film fills as he runs: 24 frames in about 5.3 s.
            var naoya = World.Naoya();
            naoya.inputBank.moveVector = Vector3.forward;
            Host.Run(6f);
            naoya.inputBank.moveVector = Vector3.zero;
            Assert.True(NaoyaFilm.Of(naoya).Full);
            var at = naoya.transform.position;
            var caught = World.Monster(at.x, at.z + 5f);
            int mark = Host.Lines.Count;
            World.Press(naoya, 4, 0.5f);
            Assert.Contains("stomp: sealed count=1 radius=14m seconds=4.5", World.LinesSince(mark));
            Host.Run(3.9f);
            Assert.True(Framed(caught));
            Host.Run(0.6f);
            Assert.False(Framed(caught));

            // Nobody within 14 m: the heel and the ring of twelve, no seal, no mirrors, no Shatter.
            naoya = World.Naoya();
            var far = World.Monster(0f, 20f);
            var before = Panes();
            mark = Host.Lines.Count;
            World.Press(naoya, 4, 0.8f);
            Assert.Equal(12, Panes().Except(before).Count(pane => pane.Fill == 0.5f));
            Assert.DoesNotContain(World.LinesSince(mark), line => line.StartsWith("stomp:"));
            Assert.Equal(1000f, far.healthComponent.health);
            Assert.Equal("CODEX_NAOYA_SECONDARY_NAME", naoya.skillLocator.secondary.skillDef.skillNameToken);
        }

        // The bodies stand 2 m off the line: inside the 3 m corridor, clear of his path, so the runner is
        // not stopped by the first one he throws ahead of him.
        [Fact]
        public void CorridorLaysNinePanesSealsWhatIsInsideAndRunsItOut()
        {
            Random.InitState(11);
            var naoya = World.Naoya(utility: 1);
            var first = World.Monster(2f, 5f);
            var second = World.Monster(-2f, 15f);
            var side = World.Monster(6f, 5f);
            var energy = naoya.GetComponent<CursedEnergyController>();
            var before = Panes();
            int mark = Host.Lines.Count;

            World.Press(naoya, 3, 0.25f);
            Assert.InRange(energy.Current, 80f, 80.5f);
            Assert.True(Framed(first) && first.healthComponent.isInFrozenState && NaoyaGlassCase.Of(second));
            Assert.False(Framed(side));
            Assert.Equal(8, NaoyaFilm.Of(naoya).Frames);
            Assert.Contains("corridor: laid length=30m width=3m rise=0m sealed=2 walled=0 seconds=2 traced=8", World.LinesSince(mark));
            var panes = Panes().Except(before).ToList();
            Assert.Equal(9, panes.Count);

            // The run: gravity held; each body breaks as he reaches it, at 8 × 1.4 × damage and three bleeds.
            while (first.healthComponent.health == 1000f) Host.Frame();
            Assert.False(naoya.characterMotor.useGravity);
            Assert.InRange(1000f - first.healthComponent.health, 134f, 134.5f);
            Assert.Equal(3, first.GetBuffCount(RoR2Content.Buffs.Bleeding));
            Host.Run(1f);
            Assert.Contains("corridor: ran out progress=30m span=30m broke=2/2 each=800%", World.LinesSince(mark));
            Assert.All(panes, pane => Assert.True(pane.Spent));
            foreach (var body in new[] { first, second })
            {
                Assert.False(Framed(body) || body.healthComponent.isInFrozenState || NaoyaGlassCase.Of(body));
                Assert.True(body.transform.position.z > (body == first ? 6f : 16f));
            }
            Assert.Equal(1000f, side.healthComponent.health);
            Assert.True(naoya.characterMotor.useGravity);
        }

        [Fact]
        public void CorridorStopsAtAWallAndLeavesOutWhatADomainWallDivides()
        {
            Random.InitState(11);
            var naoya = World.Naoya(utility: 1);
            var first = World.Monster(2f, 5f);
            var left = World.Monster(-2f, 15f);
            var walled = World.Monster(2f, 25f);
            // A palace stood 8 m behind him reaches 20 m ahead: the body at 25 m is outside its wall.
            naoya.GetComponent<NaoyaDomainField>().Activate(new Vector3(0f, 0f, -8f), naoya.damage);
            var before = Panes();
            int mark = Host.Lines.Count;
            World.Press(naoya, 3, 0.25f);
            var panes = Panes().Except(before).ToList();

            // A wall 10 m ahead: he is held there each frame, as a collider would hold him.
            for (int i = 0; i < 75; i++)
            {
                Host.Frame();
                if (naoya.transform.position.z > 10f) naoya.transform.position = new Vector3(0f, 0f, 10f);
                // Only the panes he passed broke and are gone; the rest still fade, for 0.25 s after the run.
                if (i == 30) Assert.Equal((3, 9), (panes.Count(pane => !pane), panes.Count(pane => pane.Spent)));
            }

            var lines = World.LinesSince(mark).ToList();
            Assert.Contains("corridor: laid length=30m width=3m rise=0m sealed=2 walled=1 seconds=2 traced=8", lines);
            Assert.Contains("corridor: stopped progress=10m span=30m broke=1/2 rest=standing", lines);
            Assert.False(Framed(walled));
            Assert.Equal(1000f, walled.healthComponent.health);
            // What he did not reach stays sealed, held and in glass.
            Assert.True(Framed(left) && left.healthComponent.isInFrozenState && NaoyaGlassCase.Of(left));
            Assert.True(naoya.characterMotor.useGravity);
        }
    }
}