// The start: does the host's part as the game and BepInEx would - loads the plug-in, starts a run as
// Naoya beside one monster, holds the primary for a moment - and prints what happened.
using System;
using GojoSatoruMod.Naoya;
using HostStandIn;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        Host.LoadPlugin(typeof(NaoyaPlugin));
        // The sound step is a coroutine; a second of frames lets the startup end.
        Host.Run(1f);

        var naoya = Host.StartRun("NaoyaZenin");
        var monster = Host.SpawnMonster(new Vector3(0f, 0f, 2f));
        Host.Run(0.5f);
        float before = monster.healthComponent.health;

        naoya.inputBank.aimDirection = Vector3.forward;
        naoya.inputBank.skill1.down = true;
        Host.Run(1.2f);
        naoya.inputBank.skill1.down = false;
        Host.Run(0.5f);

        Console.WriteLine();
        Console.WriteLine($"run: survivor={naoya.name} skills={naoya.GetComponents<RoR2.GenericSkill>().Length}");
        Console.WriteLine($"monster: health before={before:0.#} after={monster.healthComponent.health:0.#} " +
                          $"alive={monster.healthComponent.alive}");
    }
}
