/*
 * Exercises the RuinedBrain critters through whole behaviour cycles in the simulated world. Each
 * test starts the world with a settings text built on Profile, spawns one or two critters, then
 * moves players, hits, noises or loot to provoke a reaction. It waits on state indexes, health,
 * log lines and played clips, using World.Until with a time limit. Place takes a player, a spot
 * (x, z) and a point it faces. Every test ends by requiring an empty Engine.Errors.
 */
using System.Linq;
using UnityEngine;
using Unity.Netcode;
using Xunit;

namespace DaltaNex.Tests;

/// <summary>Jobs 7 and 8: the Smiling Critters (RuinedBrain) and their abilities.</summary>
public class CritterTests
{
    /// <summary>
    /// Sets ObservationMin and ObservationMax under [Timide] to the same value, so the watch value
    /// is 2 either way; lines appended by a test also fall under [Timide], the last section.
    /// </summary>
    const string Profile = "[Debug]\nProfileAI = true\n[Timide]\nObservationMin = 2\nObservationMax = 2\n";

    /// <summary>
    /// Prefix match on any recorded play; plays with a null clip are skipped.
    /// </summary>
    static bool Played(string clip) => AudioSource.Plays.Any(p => p.Clip != null && p.Clip.StartsWith(clip));

    /// <summary>
    /// The critter name and the reaction must appear in the same log line, with the reaction at its
    /// end.
    /// </summary>
    static bool Heard(string who, string reaction) =>
        BepInEx.Logging.ManualLogSource.Lines.Any(l => l.Contains(who) && l.EndsWith(reaction));

    /// <summary>Both players out of every critter's sight, behind the south wall, looking away.</summary>
    static void Hide(World world)
    {
        world.Place(world.Host, -6, -20, -6, -30);
        world.Place(world.Mate, -8, -20, -8, -30);
    }

    [Fact]
    public void ACritterWatchesWithItsHeadTurnedThenChasesRedEyedBitesAndFlees()
    {
        // The watch, chase and bite cycle runs against the host; both the server object and its
        // client replica are checked.
        var world = World.Start(Profile);
        var critter = world.Spawn<RuinedBrain>("BubbaRuinedEnemyType", new Vector3(0, 0, 12));
        // The head is read from client 1's replica, so the check covers what a client sees, not
        // only the server.
        var replica = NetworkManager.Singleton.SpawnReplica(critter.NetworkObject, 1);
        var head = replica.GetComponentsInChildren<Transform>(true).First(t => t.name == "Head");
        Assert.Equal(RuinedBrain.Shy, critter.Personality);

        Assert.True(World.Until(() => critter.currentBehaviourStateIndex == RuinedBrain.StObserve, 15f));
        World.Run(0.5f);
        // The client's head looks up at the watcher's camera, 1.6 m high, from 4-5 m away.
        Assert.True(head.forward.y > 0.1f, $"head forward {head.forward}");
        var eyes = critter.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "BubbaEyes");
        Assert.DoesNotContain(eyes.sharedMaterials, m => m.name == "RedEyesCritters");

        // The eyes switch to the red material only once the chase starts; before that the watch
        // check found none.
        Assert.True(World.Until(() => critter.currentBehaviourStateIndex == RuinedBrain.StAttack, 10f));
        Assert.Contains(eyes.sharedMaterials, m => m.name == "RedEyesCritters");
        // One bite takes the host from 100 to 85, a 15-point bite.
        Assert.True(World.Until(() => world.Host.health < 100, 3f));
        Assert.Equal(85, world.Host.health);
        Assert.True(World.Recorded("player 0 fear 0.75"));
        Assert.True(World.Logged("bond:"));
        // Shy: one bite, then it runs.
        Assert.True(World.Until(() => critter.currentBehaviourStateIndex == 3, 3f));
        Assert.Equal(85, world.Host.health);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void HitsChaseItUntilItsFleeThresholdThenItFleesAndAKillingHitKillsIt()
    {
        var world = World.Start(Profile);
        var critter = world.Spawn<RuinedBrain>("BubbaRuinedEnemyType", new Vector3(0, 0, 12));
        Assert.True(World.Until(() => critter.currentBehaviourStateIndex == RuinedBrain.StObserve, 15f));
        critter.HitEnemy(2, world.Host); // 8 -> 6 HP, above the shy threshold of 5: straight to the chase
        World.Run(0.1f);
        Assert.Equal(RuinedBrain.StChase, critter.currentBehaviourStateIndex);
        // A chase started by a hit is expected not to count as an approach, unlike an alerted
        // ally's chase.
        Assert.False(critter.IsApproaching);
        critter.HitEnemy(1, world.Host); // 5 HP: flees
        World.Run(0.1f);
        // One more point brings it to 5 HP, the shy threshold, so it flees and Retreats counts 1.
        Assert.Equal(3, critter.currentBehaviourStateIndex);
        Assert.Equal(1, critter.Retreats);
        // 5 damage on 5 HP leaves none; index 6 is the death state, as for the Dogday Monster.
        critter.HitEnemy(5, world.Host);
        World.Run(0.1f);
        Assert.True(critter.isEnemyDead);
        Assert.Equal(6, critter.currentBehaviourStateIndex);
        Assert.True(Played("SmilingCritterDeath1"));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void AfterThreeFlightsItLeavesOnceNobodySeesItButNotBefore()
    {
        // FuiteAPV = 100 lands under [Timide] with the Profile lines.
        var world = World.Start(Profile + "FuiteAPV = 100\n");
        var critter = world.Spawn<RuinedBrain>("BubbaRuinedEnemyType", new Vector3(0, 0, 12));
        // Each pass waits for one of the states 0 to 2, hits once, and expects Retreats to equal
        // the pass number.
        for (var flight = 1; flight <= 3; flight++)
        {
            // Before the third hit both players are hidden and 8 s pass, to show it stays after
            // only two flights.
            if (flight == 3)
            {
                Hide(world);
                World.Run(8f);
                Assert.True(critter.Alive, "left after two flights");
            }
            Assert.True(World.Until(() => critter.currentBehaviourStateIndex is 0 or 1 or 2, 10f));
            critter.HitEnemy(1, world.Host);
            World.Run(0.1f);
            Assert.Equal(flight, critter.Retreats);
        }
        // Unity's overloaded null check also covers a destroyed object, so either destruction or
        // despawn passes.
        Assert.True(World.Until(() => critter == null || !critter.IsSpawned, 15f));
        Assert.True(World.Logged("s'en va : 3 fuites"));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void AShyCritterRunsFromANoiseWhileABolderOneInvestigatesIt()
    {
        var world = World.Start(Profile);
        // Hidden first, so no player is in sight and the noise is the only thing to react to.
        Hide(world);
        var shy = world.Spawn<RuinedBrain>("BubbaRuinedEnemyType", new Vector3(0, 0, 10));
        var bold = world.Spawn<RuinedBrain>("HoppyRuinedEnemyType", new Vector3(6, 0, 10));
        Assert.Equal(RuinedBrain.Shy, shy.Personality);
        Assert.NotEqual(RuinedBrain.Shy, bold.Personality);
        World.Run(1.5f); // out of the vent
        // The noise at (3, 7) is about 4.24 m from both spawns, (0, 10) and (6, 10), so only
        // personality separates their reactions.
        world.Facility.Rounds.PlayAudibleNoise(new Vector3(3, 0, 7), 20f, 1f);
        World.Run(0.5f);
        Assert.True(Heard($"Bubba #{shy.NetworkObjectId} entend", "reaction=fuite"));
        Assert.True(Heard($"Hoppy #{bold.NetworkObjectId} entend", "reaction=enquete"));
        var start = shy.transform.position;
        World.Run(2f);
        // Runs away from the noise, north-west.
        Assert.True(Vector3.Distance(shy.transform.position, new Vector3(3, 0, 7)) > Vector3.Distance(start, new Vector3(3, 0, 7)) + 1f);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void ItGrowlsWhileWatchingAndSideStepsWhenItTurnsFast()
    {
        var world = World.Start(Profile + "[Grognement]\nIntervalleMin = 0.5\nIntervalleMax = 0.5\n[Bobby]\nDelai = 10\n");
        var critter = world.Spawn<RuinedBrain>("BobbyRuinedEnemyType", new Vector3(0, 0, 12));
        Assert.True(World.Until(() => critter.currentBehaviourStateIndex == RuinedBrain.StObserve, 15f));
        // Clears earlier plays so the growl check only sees sounds from the watch phase.
        AudioSource.Plays.Clear();
        World.Run(1.2f);
        // The growl is expected to use a CritterBite clip.
        Assert.True(Played("CritterBite"), "no growl while watching");
        Assert.Equal(RuinedBrain.StObserve, critter.currentBehaviourStateIndex);
        // Moving the host to the side makes the watching critter turn fast, which should log the
        // side-step line.
        world.Place(world.Host, 4.5f, 4f, 0, 4);
        World.Run(0.5f);
        Assert.True(World.Logged("pas de cote"));
        Assert.Empty(Engine.Errors);
    }

    // --- Job 8: abilities ---

    [Fact]
    public void BobbyHoldsTheBittenPlayerSlowedAndHurtEachSecondUntilTheHoldEnds()
    {
        // CalinRalentissement = 2 is the value the hinderedMultiplier check reads back.
        var world = World.Start(Profile + "[Bobby]\nCalinRalentissement = 2\nCalinDuree = 3\n");
        var bobby = world.Spawn<RuinedBrain>("BobbyRuinedEnemyType", new Vector3(0, 0, 12));
        Assert.True(World.Until(() => world.Host.health < 100, 30f));
        Assert.Equal(85, world.Host.health);
        World.Run(0.5f);
        // Half a second after the bite the hold is on: one hindrance at a multiplier of 2.
        Assert.Equal(1, world.Host.isMovementHindered);
        Assert.Equal(2f, world.Host.hinderedMultiplier, 2);
        Assert.True(World.Until(() => World.Logged("calin-fin raison=duree"), 4f));
        Assert.Equal(75, world.Host.health); // 15 + 5 + 5
        // Ending the hold must clear the hindrance and put the multiplier back to 1.
        Assert.Equal(0, world.Host.isMovementHindered);
        Assert.Equal(1f, world.Host.hinderedMultiplier);
        World.Run(0.2f);
        // After the hold Bobby is in index 3, the flee state.
        Assert.Equal(3, bobby.currentBehaviourStateIndex);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void BubbaAlertsAnIdleAllyOutOfSightAndRoars()
    {
        var world = World.Start(Profile);
        var bubba = world.Spawn<RuinedBrain>("BubbaRuinedEnemyType", new Vector3(0, 0, 12));
        // The ally faces east from behind the east wall, where it cannot see Bubba's target.
        var ally = world.Spawn<RuinedBrain>("KickinRuinedEnemyType", new Vector3(16, 0, 3), 90f); // behind the east wall
        // Bubba's ability log must report exactly one alerted ally.
        Assert.True(World.Until(() => World.Logged("capacite=barrissement alertes=1 cible=0"), 15f));
        // The alerted ally chases as an approach, unlike the hit-started chase.
        Assert.Equal(RuinedBrain.StChase, ally.currentBehaviourStateIndex);
        Assert.True(ally.IsApproaching);
        // The roar is the CritterInjured1 sound.
        Assert.True(World.Logged($"Bubba #{bubba.NetworkObjectId} sound=CritterInjured1"));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void HoppyZigzagsTowardAFarPlayerThenLeaps()
    {
        var world = World.Start(Profile + "[Joueur]\nObservationMin = 1\nObservationMax = 1\n");
        var hoppy = world.Spawn<RuinedBrain>("HoppyRuinedEnemyType", new Vector3(0, 0, 12));
        Assert.True(World.Until(() => hoppy.currentBehaviourStateIndex == RuinedBrain.StObserve, 15f));
        // The host moves to (0, -6), facing back toward (0, 10), well away from Hoppy.
        world.Place(world.Host, 0, -6, 0, 10);
        Assert.True(World.Until(() => World.Logged("capacite=zigzag cote="), 4f));
        World.Run(1f);
        // Hoppy spawned at x = 0 and the host stands at x = 0, so a straight path keeps x near 0;
        // more than 0.3 m off shows the zigzag.
        Assert.True(Mathf.Abs(hoppy.transform.position.x) > 0.3f, $"straight line at {hoppy.transform.position}");
        Assert.True(World.Until(() => World.Logged("capacite=bond-hoppy"), 8f));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void KickinStrikesBackWhenHitAndKicksItsVictimAway()
    {
        var world = World.Start(Profile + "[Joueur]\nObservationMin = 20\nObservationMax = 20\n");
        var kickin = world.Spawn<RuinedBrain>("KickinRuinedEnemyType", new Vector3(0, 0, 12));
        Assert.True(World.Until(() => kickin.currentBehaviourStateIndex == RuinedBrain.StObserve, 15f));
        // Kickin drops from 8 to 7 HP, and the riposte log is checked with no Run between, so it
        // is written during HitEnemy itself.
        kickin.HitEnemy(1, world.Host);
        Assert.True(World.Logged("capacite=riposte cible=0 pv=7"));
        Assert.True(World.Until(() => world.Host.health < 100, 5f));
        Assert.True(World.Logged("capacite=coup-de-pied cible=0"));
        World.Run(0.3f);
        // The host was never placed; the kick must push it past z = -0.3 within 0.3 s.
        Assert.True(world.Host.transform.position.z < -0.3f, $"host at {world.Host.transform.position}");
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void CatnapBreathesDrowsinessOnTheNearestPlayer()
    {
        var world = World.Start(Profile);
        world.Spawn<RuinedBrain>("CatnapRuinedEnemyType", new Vector3(0, 0, 12));
        // The breath is expected to raise drunknessInertia above 0.3 without touching health.
        Assert.True(World.Until(() => world.Host.drunknessInertia > 0.3f, 20f));
        Assert.True(World.Logged("capacite=souffle cible=0"));
        Assert.Equal(100, world.Host.health);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void PickySniffsLootAndTurnsAngryAtWhoeverTakesIt()
    {
        var world = World.Start(Profile);
        Hide(world);
        var picky = world.Spawn<RuinedBrain>("PickyRuinedEnemyType", new Vector3(-5, 0, -2));
        Assert.True(World.Until(() => World.Logged("capacite=gourmand-renifle objet=Loot"), 10f));
        // The host stands at (-2, -7) facing Picky's spawn at (-5, -2).
        world.Place(world.Host, -2, -7, -5, -4);
        world.Facility.Loot.PickUp(world.Host);
        // Taking the sniffed loot must log the anger line for player 0 and start a chase.
        Assert.True(World.Until(() => World.Logged("capacite=gourmand-colere joueur=0"), 2f));
        Assert.Equal(RuinedBrain.StChase, picky.currentBehaviourStateIndex);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void PickySearchesForLootAtTheSetPeriod()
    {
        var world = World.Start(Profile + "[Picky]\nRechercheToutes = 6\n");
        Hide(world);
        var picky = world.Spawn<RuinedBrain>("PickyRuinedEnemyType", new Vector3(25, 0, 25), 0f);
        World.Run(2f); // first search, nothing within reach
        // The loot moves to about 1.4 m from Picky's spawn, after the first search already found
        // nothing.
        world.Facility.Loot.transform.position = new Vector3(24, 0.2f, 24);
        World.Run(2.5f);
        // 4.5 s after spawn nothing is found yet; the find must come within the next 4 s, which
        // fits a second search about 6 s after the first.
        Assert.False(World.Logged("gourmand-repere"));
        Assert.True(World.Until(() => World.Logged("capacite=gourmand-repere objet=Loot"), 4f));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void CraftyWaitsAtANodeHiddenInFrontOfThePlayerAndPouncesOnlyOnATurnedBack()
    {
        var world = World.Start(Profile);
        world.Place(world.Mate, -6, -20, -6, -30);
        world.Place(world.Host, 8, 0, 16, 6); // WallEast hides the nodes (16,6) and (20,0) from this eye
        // Crafty faces south at (8, 8), between the host and the eastern nodes.
        var crafty = world.Spawn<RuinedBrain>("CraftyRuinedEnemyType", new Vector3(8, 0, 8), 180f);
        Assert.True(World.Until(() => World.Logged("embuscade-depart"), 5f));
        Assert.True(World.Until(() => crafty.currentBehaviourStateIndex == RuinedBrain.StObserve, 12f));
        var node = crafty.transform.position;
        // x above 13 means it chose one of the eastern nodes, (16, 6) or (20, 0).
        Assert.True(node.x > 13f, $"waits at {node}, in the player's sight");
        // Within 4 m, facing the critter: no pounce.
        world.Place(world.Host, node.x, node.z - 3.5f, node.x, node.z);
        World.Run(1f);
        Assert.False(World.Logged("embuscade-bond"));
        Assert.Equal(RuinedBrain.StObserve, crafty.currentBehaviourStateIndex);
        // Turns away: it pounces.
        world.Place(world.Host, node.x, node.z - 3.5f, node.x, node.z - 10f);
        // The pounce must come within 1 s and also log the same bite line as the first test.
        Assert.True(World.Until(() => World.Logged("embuscade-bond joueur=0"), 1f));
        Assert.True(World.Logged("bond:"));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void DogdayHalvesTheWatchOfAnAllyWhileItChasesOncePerCooldown()
    {
        const string watch = "ObservationMin = 12\nObservationMax = 12\n";
        // The three named sections all get a watch of 12, so neither critter stops watching on its
        // own during the test.
        var world = World.Start("[Debug]\nProfileAI = true\n[Timide]\n" + watch + "[Joueur]\n" + watch + "[Agressif]\n" + watch);
        world.Place(world.Mate, -6, -20, -6, -30);
        var dogday = world.Spawn<RuinedBrain>("DogdayRuinedEnemyType", new Vector3(-3, 0, 12));
        var ally = world.Spawn<RuinedBrain>("BubbaRuinedEnemyType", new Vector3(3, 0, 12));
        Assert.True(World.Until(() => dogday.currentBehaviourStateIndex == RuinedBrain.StObserve
            && ally.currentBehaviourStateIndex == RuinedBrain.StObserve, 15f));
        // Two seconds of plain watching must not trigger the leader ability.
        World.Run(2f);
        Assert.False(World.Logged("meneur"));
        dogday.HitEnemy(1, world.Host); // straight to the chase, no approach
        // The hit's chase should shorten one ally's watch at a factor of 0.50 within half a
        // second.
        Assert.True(World.Until(() => World.Logged("meneur affectes=1 facteur=0.50"), 0.5f));
        world.Place(world.Host, 0, -10, 0, 12); // a longer chase: it leads again every 3 s
        // About 2 + 10 x 0.5 = 7 s of watch instead of 12, shortened once.
        Assert.True(World.Until(() => ally.currentBehaviourStateIndex == RuinedBrain.StChase, 6f));
        // Despite the longer chase, exactly one leader line is allowed, so the ally's watch is cut
        // only once.
        Assert.Single(BepInEx.Logging.ManualLogSource.Lines, l => l.Contains("meneur"));
        Assert.Empty(Engine.Errors);
    }
}
