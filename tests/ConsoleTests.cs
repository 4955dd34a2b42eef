/*
 * Drives the creature test console end to end: a test writes one command into the plugin's lab
 * file, lets the simulated world run, then checks the log, the spawned enemies and whether the
 * file is still there. The first test goes list, spawn, status, clear in that order, because
 * status and clear act on the creature that spawn made. The second feeds refused inputs one at a
 * time.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace DaltaNex.Tests;

/// <summary>Job 2: the creature test console, driven through its command file.</summary>
public class ConsoleTests
{
    /// <summary>
    /// Overwrites the file with the command, runs 0.6 s of world time so it can be picked up, and
    /// returns the path so the caller can check whether it was consumed.
    /// </summary>
    static string Command(string text)
    {
        var file = Path.Combine(Paths.ConfigPath, Plugin.LabFile);
        File.WriteAllText(file, text);
        World.Run(0.6f);
        return file;
    }

    [Fact]
    public void ListSpawnStatusAndClearWorkFromTheCommandFile()
    {
        var world = World.Start();
        var file = Command("list");
        // A handled command is expected to leave no file behind.
        Assert.False(File.Exists(file));
        Assert.True(World.Logged("HuggyWuggyEnemyType, BoxyBooEnemyType, MissDelightEnemyType"));

        Command("spawn DogdayMonsterEnemyType");
        var dogday = world.Facility.Rounds.SpawnedEnemies.Single();
        Assert.Equal(new Vector3(0, 0, 10), dogday.transform.position);
        Assert.True(World.Logged($"Forced spawn: DogdayMonsterEnemyType #{dogday.NetworkObjectId}"));

        Command("status");
        Assert.True(World.Logged($"Dogday Monster #{dogday.NetworkObjectId} state="));

        Command("clear");
        Assert.False(dogday);
        Assert.Empty(world.Facility.Rounds.SpawnedEnemies);
    }

    [Fact]
    public void BadCommandsAndBadPlacesAreRefusedWithAWarning()
    {
        var world = World.Start(land: false);
        var file = Command("spawn BoxyBooEnemyType");
        Assert.True(File.Exists(file)); // it waits for a landed round
        world.Facility.Round.LandShip(0);

        Command("dance");
        Assert.True(World.Logged("Test command: list, status, clear, or spawn <asset name>."));
        Command("spawn Nobody");
        Assert.True(World.Logged("Creature test command failed: Unknown creature asset: Nobody"));
        // Puts the host at (0, 28) facing toward (0, 40), a spot where no NavMesh is expected
        // ahead of it.
        world.Place(world.Host, 0, 28, 0, 40);
        Command("spawn BoxyBooEnemyType");
        Assert.True(World.Logged("No NavMesh ahead of the host"));
        world.Host.isInsideFactory = false;
        Command("spawn BoxyBooEnemyType");
        Assert.True(World.Logged("The host must be alive inside the facility."));
        Assert.Empty(world.Facility.Rounds.SpawnedEnemies);
    }
}
