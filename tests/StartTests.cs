/*
 * Checks the plug-in's start. The first test starts the world without landing to check the
 * settings file it writes, the readiness log of the twelve creatures and how their prefabs are
 * wired. It then lands the round and counts the spawned creatures. The second test edits that file
 * and starts again on the same root, to show the new values are read.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace DaltaNex.Tests;

/// <summary>Job 1: the plug-in's start.</summary>
public class StartTests
{
    [Fact]
    public void StartWritesTheSettingsPreparesTheCreaturesAndALandedRoundSpawnsThem()
    {
        // land: false keeps the round from landing, so nothing spawns before the checks.
        var world = World.Start(land: false);
        var config = File.ReadAllText(world.ConfigFile);
        foreach (var line in new[] { "[Debug]", "ProfileAI = false", "[Son]", "Volume = 1", "AudioOriginal = true", "[Secousses]",
                     "Attenuees = false", "[Allures]", "Plafonner = true", "[Boxy]", "Jauge.Max = 26", "[Huggy]", "## Le cri de Huggy" })
            Assert.Contains(line, config);
        // One readiness line per creature, twelve in all, matching the level's enemy list.
        Assert.Equal(12, ManualLogSource().Count(l => l.Contains("Créature prête")));
        Assert.DoesNotContain(ManualLogSource(), l => l.Contains("Warning") || l.Contains("Error"));
        var level = world.Facility.Round.currentLevel.Enemies;
        Assert.Equal(12, level.Count);
        foreach (var prefab in level.Select(e => e.enemyType.enemyPrefab))
        {
            var brain = prefab.GetComponent<CreatureBrain>();
            Assert.NotNull(brain);
            // Each prefab's animation events must point back to that prefab's own brain.
            Assert.Same(brain, prefab.GetComponentInChildren<CreatureAnimationEvents>(true).Brain);
        }

        // Landing with 3 must spawn exactly three creatures.
        world.Facility.Round.LandShip(3);
        World.Run(0.1f);
        Assert.Equal(3, world.Facility.Rounds.SpawnedEnemies.Count);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void AChangedSettingTakesEffectAtTheNextStart()
    {
        var first = World.Start();
        // Edits two values in the file the first start wrote.
        var text = File.ReadAllText(first.ConfigFile).Replace("ProfileAI = false", "ProfileAI = true").Replace("Jauge.Max = 26", "Jauge.Max = 30");
        // Passing first.Root starts on the same root, so the edited text is what this start reads.
        var world = World.Start(text, first.Root);
        Assert.True(Plugin.ProfileAI);
        var boxy = world.Spawn<BoxyBrain>("BoxyBooEnemyType", new Vector3(0, 0, 10));
        Assert.Equal(30f, boxy.EnergyMax);
        Assert.True(World.Logged("spawned (server=True, owner=True)"));
    }

    /// <summary>
    /// Every line written to BepInEx's ManualLogSource during the run.
    /// </summary>
    static System.Collections.Generic.List<string> ManualLogSource() => BepInEx.Logging.ManualLogSource.Lines;
}
