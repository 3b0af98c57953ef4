using System.Collections.Generic;
using System.Linq;
using GojoSatoruMod.Naoya;
using HostStandIn;
using RoR2;
using UnityEngine;
using Xunit;

namespace NaoyaZenin.Tests
{
    // The world is static, as the game's is: the plug-in is loaded once, as BepInEx would load it, and
    // every test starts a run of its own.
    public sealed class World
    {
        public World()
        {
            Host.LoadPlugin(typeof(NaoyaPlugin));
            Host.Run(1f);
        }

        // A run as Naoya, aiming down +z; utility 1 picks the Frame Corridor.
        internal static CharacterBody Naoya(int utility = 0)
        {
            var body = Host.StartRun("NaoyaZenin", 0, 0, utility);
            body.inputBank.aimDirection = Vector3.forward;
            Host.Run(0.2f);
            return body;
        }

        internal static CharacterBody Monster(float x, float z, float health = 1000f) =>
            Host.SpawnMonster(new Vector3(x, 0f, z), health);

        // Holds a skill key (1-4: primary..special) for the given time, then lets go.
        internal static void Press(CharacterBody body, int skill, float seconds)
        {
            Button(body, skill).down = true;
            Host.Run(seconds);
            Button(body, skill).down = false;
        }

        internal static ref InputBankTest.ButtonState Button(CharacterBody body, int skill)
        {
            var bank = body.inputBank;
            if (skill == 1) return ref bank.skill1;
            if (skill == 2) return ref bank.skill2;
            if (skill == 3) return ref bank.skill3;
            return ref bank.skill4;
        }

        // The log lines written from now on.
        internal static IEnumerable<string> LinesSince(int mark) => Host.Lines.Skip(mark);
    }

    [CollectionDefinition("World", DisableParallelization = true)]
    public sealed class WorldCollection : ICollectionFixture<World>
    {
    }
}
