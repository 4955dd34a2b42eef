/*
 * Checks two shared rules on Huggy Wuggy's HuggyBrain: a locked door stops his charge until it is
 * unlocked, and a stun cancels a pending swipe or ends a capture. Each test parks the mate far
 * off, places the host, spawns Huggy facing south, waits on a state index (2 charge, 5 swipe, 10
 * capture), then checks position, velocity, logs and health. TestStatus is passed as the failure
 * message.
 */
using UnityEngine;
using Xunit;

namespace DaltaNex.Tests;

/// <summary>Job 12 (locked doors) and job 13 (stun), shown on a charging Huggy Wuggy.</summary>
public class DoorAndStunTests
{
    [Fact]
    public void AChargingCreatureNeverStepsThroughALockedDoorAndGoesOnOnceItIsUnlocked()
    {
        // Traque.DistanceCharge = 30 under [Huggy] lets the 22 m gap lead to a charge.
        var world = World.Start("[Debug]\nProfileAI = true\n[Huggy]\nTraque.DistanceCharge = 30\n");
        world.Place(world.Mate, 25, -25, 30, -30);
        world.Place(world.Host, 0, 3, 0, -10);
        // The door is locked before Huggy exists, so his whole charge meets it.
        world.Facility.Door.LockDoor();
        var huggy = world.Spawn<HuggyBrain>("HuggyWuggyEnemyType", new Vector3(0, 0, 25), 180);
        var nearest = 25f;
        // The predicate always returns false, so all 8 s run while it records his lowest z.
        World.Until(() => { nearest = Mathf.Min(nearest, huggy.transform.position.z); return false; }, 8f);
        Assert.Equal(2, huggy.currentBehaviourStateIndex);
        // He must stop between z = 15.2 and 17.5, short of the locked door.
        Assert.InRange(nearest, 15.2f, 17.5f);
        Assert.True(World.Logged("porte verrouillee"));
        Assert.False(world.Facility.Door.isDoorOpened);
        Assert.False(World.Logged("porte enfoncee"));

        world.Facility.Door.UnlockDoor();
        // After unlocking he must get past z = 14 within 15 s.
        Assert.True(World.Until(() => huggy.transform.position.z < 14f, 15f), huggy.TestStatus);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void AStunCancelsThePendingSwipeAndHaltsTheCreature()
    {
        var world = World.Start();
        world.Place(world.Mate, 25, -25, 30, -30);
        world.Place(world.Host, 0, 0, 0, -10);
        // The host is busy with a terminal: Huggy cannot grab him and swipes instead.
        world.Host.inSpecialInteractAnimation = true;
        var huggy = world.Spawn<HuggyBrain>("HuggyWuggyEnemyType", new Vector3(0, 0, 12), 180);
        Assert.True(World.Until(() => huggy.currentBehaviourStateIndex == 5, 12f), huggy.TestStatus);
        // A 0.5 s stun during the swipe state.
        huggy.SetEnemyStunned(true, 0.5f);
        var at = huggy.transform.position;
        World.Run(0.45f);
        // 0.45 s later, still stunned, he has moved under 0.1 m and his agent is nearly still.
        Assert.True(Vector3.Distance(at, huggy.transform.position) < 0.1f, huggy.TestStatus);
        Assert.True(huggy.agent.velocity.magnitude < 0.1f);
        World.Run(1f);
        // A second later the stun is over and no damage was ever recorded, so the swipe was
        // dropped rather than delayed.
        Assert.Equal(100, world.Host.health);
        Assert.False(World.Recorded("player 0 damaged"));
    }

    [Fact]
    public void AStunEndsACaptureAndTheHostLives()
    {
        var world = World.Start("[Debug]\nProfileAI = true\n");
        world.Place(world.Mate, 25, -25, 30, -30);
        world.Place(world.Host, 0, 0, 0, -10);
        var huggy = world.Spawn<HuggyBrain>("HuggyWuggyEnemyType", new Vector3(0, 0, 12), 180);
        // Index 10 is the capture state the test waits for.
        Assert.True(World.Until(() => huggy.currentBehaviourStateIndex == 10, 10f), huggy.TestStatus);
        World.Run(1f);
        huggy.SetEnemyStunned(true, 2f);
        // The stun ends the capture at once, with no Run in between, and the log reports
        // strike=False.
        Assert.NotEqual(10, huggy.currentBehaviourStateIndex);
        Assert.True(World.Logged("capture ended; strike=False"));
        World.Run(0.1f);
        // Within 0.1 s the host is freed from the enemy animation and the special interaction.
        Assert.Null(world.Host.inAnimationWithEnemy);
        Assert.False(world.Host.inSpecialInteractAnimation);
        World.Run(3f);
        // Three seconds on, the host is alive with full health.
        Assert.False(world.Host.isPlayerDead);
        Assert.Equal(100, world.Host.health);
    }
}
