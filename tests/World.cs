using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaltaNex.Tests;

/// <summary>The plug-in started in the stand-in facility, joined as the example joins them, in a landed round.</summary>
internal sealed class World
{
    internal Facility Facility { get; private set; }
    internal string Root { get; private set; }
    internal PlayerControllerB Host => Facility.Host;
    internal PlayerControllerB Mate => Facility.Mate;
    internal string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");

    /// <summary>
    /// A new world. settings, when given, is the config file's text before the start (such as
    /// "[Debug]\nProfileAI = true"); the same root keeps the config file of an earlier start.
    /// </summary>
    internal static World Start(string settings = null, string root = null, bool land = true)
    {
        var world = new World { Root = root ?? Path.Combine(Path.GetTempPath(), "daltanex-tests", Guid.NewGuid().ToString("N")) };
        Engine.Reset();
        ManualLogSource.Lines.Clear();
        HostRecord.Lines.Clear();
        Paths.SetRoot(world.Root);
        if (settings != null) File.WriteAllText(world.ConfigFile, settings);
        new GameObject("Plugin").AddComponent<Plugin>();
        world.Facility = Facility.Build();
        Engine.Step(Facility.Step);
        if (land) world.Facility.Round.LandShip(0);
        return world;
    }

    /// <summary>A creature from the level's list, spawned by the round as the game spawns it, facing the yaw.</summary>
    internal T Spawn<T>(string asset, Vector3 at, float yaw = 180f) where T : CreatureBrain
    {
        var type = Facility.Round.currentLevel.Enemies.First(e => e.enemyType.name == asset).enemyType;
        Facility.Rounds.SpawnEnemyGameObject(at, yaw, -1, type).TryGet(out var spawned);
        Engine.Step(Facility.Step);
        return spawned.GetComponent<T>();
    }

    internal static void Run(float seconds) => Facility.Run(seconds);

    /// <summary>Runs frames until the condition holds or the time is out; whether it held.</summary>
    internal static bool Until(Func<bool> condition, float seconds)
    {
        for (var t = 0f; t < seconds; t += Facility.Step)
        {
            if (condition()) return true;
            Engine.Step(Facility.Step);
        }
        return condition();
    }

    internal static bool Logged(string text) => ManualLogSource.Lines.Any(l => l.Contains(text));
    internal static bool Recorded(string text) => HostRecord.Lines.Any(l => l.Contains(text));

    internal void Place(PlayerControllerB player, float x, float z, float lookX, float lookZ)
    {
        player.TeleportPlayer(new Vector3(x, 0f, z));
        Facility.Look(player, new Vector3(lookX, 0f, lookZ));
    }
}
