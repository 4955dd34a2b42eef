/*
 * Runs the Dogday Monster's DogdayBrain through strikes, patrol, noise and rage. Begin parks the
 * mate far off and spawns him where and facing how each test needs. Each test then waits on a
 * state index (0 patrol, 1 investigate, 2 chase, 5 strike, 6 dead) and checks health, recorded
 * events, played clips, animator layer weights and agent speed, the speeds telling the patrol,
 * chase and enraged modes apart.
 */
using UnityEngine;
using Xunit;

namespace DaltaNex.Tests;

/// <summary>Job 6: the Dogday Monster (DogdayBrain).</summary>
public class DogdayTests
{
    /// <summary>
    /// Yaw defaults to 180, facing south toward the host.
    /// </summary>
    static World Begin(out DogdayBrain dogday, Vector3 at, float yaw = 180f)
    {
        var world = World.Start();
        world.Place(world.Mate, 25, -25, 30, -30);
        dogday = world.Spawn<DogdayBrain>("DogdayMonsterEnemyType", at, yaw);
        return world;
    }

    [Fact]
    public void HeChasesStrikesForFortyWithFearAndDiesWithHisDeathSound()
    {
        var world = Begin(out var dogday, new Vector3(0, 0, 12));
        Assert.True(World.Until(() => world.Host.health < 100, 10f));
        // One strike takes the host from 100 to 60: 40 damage, with fear at 0.80.
        Assert.Equal(60, world.Host.health);
        Assert.True(World.Recorded("player 0 damaged 40"));
        Assert.True(World.Recorded("player 0 fear 0.80"));

        // Twelve damage at once kills him: index 6 and the DogdayDie1 clip.
        dogday.HitEnemy(12, world.Mate);
        World.Run(0.1f);
        Assert.True(dogday.isEnemyDead);
        Assert.Equal(6, dogday.currentBehaviourStateIndex);
        Assert.True(World.Recorded($"Dogday Monster #{dogday.NetworkObjectId} died"));
        Assert.Contains(AudioSource.Plays, p => p.Clip == "DogdayDie1");
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void HisStrikeMissesAVictimInReachButOutsideTheAttackArea()
    {
        var world = Begin(out var dogday, new Vector3(0, 0, 12));
        Assert.True(World.Until(() => dogday.currentBehaviourStateIndex == 5, 10f));
        var at = dogday.transform.position;
        world.Place(world.Host, at.x, at.z + 2f, at.x, at.z + 10f); // 2 m behind him: within his 2.9 m reach
        // Once the strike state ends, the host 2 m behind him must still be at full health.
        Assert.True(World.Until(() => dogday.currentBehaviourStateIndex != 5, 3f));
        Assert.Equal(100, world.Host.health);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void HePatrolsAndInvestigatesANoiseAtHisHurriedPace()
    {
        // He starts in the far corner at (20, 20), and both players are near (-28, -28), well out
        // of his way.
        var world = Begin(out var dogday, new Vector3(20, 0, 20));
        world.Place(world.Host, -28, -28, -30, -30);
        world.Place(world.Mate, -25, -28, -30, -30);
        var start = dogday.transform.position;
        World.Run(4f);
        Assert.Equal(0, dogday.currentBehaviourStateIndex);
        // After 4 s still in state 0 he must have moved over 3 m, so the patrol actually walks.
        Assert.True(Vector3.Distance(start, dogday.transform.position) > 3f);

        // The noise is 8 m west of wherever the patrol left him.
        var noise = dogday.transform.position + new Vector3(-8, 0, 0);
        world.Facility.Rounds.PlayAudibleNoise(noise, 25f, 0.8f);
        Assert.True(World.Until(() => dogday.currentBehaviourStateIndex == 1, 1f));
        World.Run(0.3f);
        // Investigating runs at 4.2, then he must get within 2.5 m of the noise in 4 s.
        Assert.Equal(4.2f, dogday.agent.speed, 2);
        Assert.True(World.Until(() => Vector3.Distance(dogday.transform.position, noise) < 2.5f, 4f));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void OnlyABlastWithinFortyMetresEnragesHisRun()
    {
        // He faces east from (-28, 2) toward the host at (0, 0), who faces east as well.
        var world = Begin(out var dogday, new Vector3(-28, 0, 2), 90f);
        world.Place(world.Host, 0, 0, 10, 0);
        Assert.True(World.Until(() => dogday.currentBehaviourStateIndex == 2, 3f));
        World.Run(0.5f);
        // 6.1 is his normal chase speed.
        Assert.Equal(6.1f, dogday.agent.speed, 2);
        world.Facility.Rounds.LoudNoiseBlast(dogday.transform.position + new Vector3(0, 0, 46)); // reaches him, but too far
        World.Run(0.4f);
        Assert.Equal(6.1f, dogday.agent.speed, 2);

        world.Facility.Rounds.LoudNoiseBlast(dogday.transform.position + new Vector3(0, 0, 39));
        World.Run(0.4f);
        // A blast 39 m away is inside the 40 m limit: still chasing, now at 7.
        Assert.Equal(2, dogday.currentBehaviourStateIndex);
        Assert.Equal(7f, dogday.agent.speed, 2);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void ASurvivingHitEnragesHimAndPlaysTheFlinchLayer()
    {
        var world = Begin(out var dogday, new Vector3(-28, 0, 2), 90f);
        world.Place(world.Host, 0, 0, 10, 0);
        Assert.True(World.Until(() => dogday.currentBehaviourStateIndex == 2, 3f));
        World.Run(0.5f);
        Assert.Equal(6.1f, dogday.agent.speed, 2);

        // One point of damage he survives.
        dogday.HitEnemy(1, world.Mate);
        World.Run(0.1f);
        // The flinch plays on layer 1 at full weight while the base layer drops to 0.
        Assert.Equal(1f, dogday.creatureAnimator.GetLayerWeight(1));
        Assert.Equal(0f, dogday.creatureAnimator.GetLayerWeight(0));
        Assert.Contains(AudioSource.Plays, p => p.Clip.StartsWith("DogdayHit"));
        World.Run(0.3f);
        Assert.False(dogday.isEnemyDead);
        // Still alive at 0.4 s and at 7, the same enraged speed a near blast gives.
        Assert.Equal(7f, dogday.agent.speed, 2);
        World.Run(1.2f); // the flinch is over: the base layer is back
        Assert.Equal(0f, dogday.creatureAnimator.GetLayerWeight(1));
        Assert.Equal(1f, dogday.creatureAnimator.GetLayerWeight(0));
        Assert.Empty(Engine.Errors);
    }
}
