/*
 * Drives Huggy Wuggy through its behaviour states and checks that it stalks, charges, roars,
 * grabs, hides and tires as it should. Most tests start from Unwatched, which places the host with
 * his back to a Huggy 12 m away. They then steer the players with World.Place and poll with
 * World.Until on currentBehaviourStateIndex. Outcomes are read from the log, from recorded shakes
 * and damage, from audio plays and from positions compared with the flat distance helper. The
 * state indexes 0, 1, 2 and 10 are expected in that order of patrol, stalk, charge and grab, as
 * the tests' sequences show.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace DaltaNex.Tests;

/// <summary>Job 3: Huggy Wuggy, spawned by the round in a landed facility.</summary>
public class HuggyTests
{
    /// <summary>
    /// Turns on the ProfileAI setting; every test builds its settings text from this one.
    /// </summary>
    const string Profile = "[Debug]\nProfileAI = true\n";

    /// <summary>Host at the origin with his back to a Huggy 12 m ahead; the mate far away looking off.</summary>
    static (World, HuggyBrain) Unwatched(string settings = Profile)
    {
        var world = World.Start(settings);
        // Place is called with a position x and z, then an x and z to face; the mate is sent far
        // off to the south-east, facing further away.
        world.Place(world.Mate, 25, -25, 30, -30);
        world.Place(world.Host, 0, 0, 0, -10);
        // The rotation of 180 turns Huggy to face the host at the origin.
        return (world, world.Spawn<HuggyBrain>("HuggyWuggyEnemyType", new Vector3(0, 0, 12), 180));
    }

    /// <summary>
    /// Horizontal distance only; a and b are copies of the caller's vectors, so zeroing their y
    /// changes nothing outside.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }

    [Fact]
    public void StalksUnwatchedThenChargesWithARoarGrabsTheHostAndKillsHimAfterTheGrabDelay()
    {
        var (world, huggy) = Unwatched();
        // Each wait only starts once the previous state is reached, so the time limits add up one
        // after another.
        Assert.True(World.Until(() => huggy.currentBehaviourStateIndex == 1, 3f));
        Assert.True(World.Until(() => huggy.currentBehaviourStateIndex == 2, 6f));
        Assert.True(World.Logged("raison=proche"));
        Assert.True(World.Until(() => huggy.currentBehaviourStateIndex == 10, 8f));
        // The roar: fear and a big shake at about 6 m, with the roar sounds.
        Assert.True(World.Recorded("camera shake Big"));
        // Both the near roar clip and its "Far" variant must have played.
        Assert.Contains(AudioSource.Plays, p => p.Clip.StartsWith("HuggyRoar") && !p.Clip.EndsWith("Far"));
        Assert.Contains(AudioSource.Plays, p => p.Clip.StartsWith("HuggyRoar") && p.Clip.EndsWith("Far"));
        Assert.True(world.Facility.Round.fearLevel >= 0.7f);
        // Held by Huggy, camera placed, still alive just before the grab delay.
        Assert.Same(huggy, world.Host.inAnimationWithEnemy);
        Assert.True(world.Host.inSpecialInteractAnimation);
        // 1.8 s into the grab the host is still alive and still held.
        World.Run(1.8f);
        Assert.False(world.Host.isPlayerDead);
        Assert.Same(huggy, world.Host.inAnimationWithEnemy);
        // Death must come within the next 0.5 s, so the grab delay lies between 1.8 and 2.3 s.
        Assert.True(World.Until(() => world.Host.isPlayerDead, 0.5f));
        Assert.True(World.Recorded("player 0 died"));
        // The death releases the host from the enemy animation.
        Assert.Null(world.Host.inAnimationWithEnemy);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void WithMildShakesTheRoarShakesOnlyLightly()
    {
        // The same approach, with only the shake setting turned on.
        var (_, huggy) = Unwatched(Profile + "[Secousses]\nAttenuees = true\n");
        // Waits for the roar to reach the local player before the shakes are inspected.
        Assert.True(World.Until(() => World.Logged("cri : effet sur le joueur local"), 12f));
        Assert.True(World.Recorded("camera shake Small"));
        // Every recorded shake, with none left out, must be Small.
        Assert.All(HUDManager.Instance.Shakes, shake => Assert.Equal(ScreenShakeType.Small, shake));
    }

    [Fact]
    public void AStalkFreezesWhileTheHostWatchesAndCreepsOnWhenHeLooksAway()
    {
        var (world, huggy) = Unwatched();
        // Waits until the stalk has covered more than a metre, so the creeping has clearly
        // started.
        Assert.True(World.Until(() => huggy.currentBehaviourStateIndex == 1 && huggy.transform.position.z < 11f, 4f));
        // The host turns round to face Huggy.
        world.Place(world.Host, 0, 0, 0, 10);
        // Gives the stalk 0.8 s to notice the gaze before the frozen position is sampled.
        World.Run(0.8f);
        var frozen = huggy.transform.position;
        World.Run(2f);
        Assert.Equal(1, huggy.currentBehaviourStateIndex);
        // Over 2 s of being watched it moves less than 5 cm; TestStatus is shown if the check
        // fails.
        Assert.True(Flat(frozen, huggy.transform.position) < 0.05f, huggy.TestStatus);
        Assert.True(World.Logged("traque fige regarde"));
        world.Place(world.Host, 0, 0, 0, -10);
        World.Run(1f);
        // After a second unwatched it must have gained more than a metre on its frozen spot.
        Assert.True(huggy.transform.position.z < frozen.z - 1f, huggy.TestStatus);
        Assert.True(World.Logged("traque avance hors-regard"));
    }

    [Fact]
    public void ItPatrolsAFarNoiseIsInvestigatedAndANearOneStartsAStalkTowardIt()
    {
        var world = World.Start(Profile);
        // Both players stand behind the south wall, out of its sight.
        world.Place(world.Host, -6, -20, -6, -30);
        world.Place(world.Mate, -10, -25, -10, -30);
        // Spawned in the open at rotation 0, with no player in sight, so only noise can change its
        // plan.
        var huggy = world.Spawn<HuggyBrain>("HuggyWuggyEnemyType", new Vector3(-6, 0, 5), 0);
        var start = huggy.transform.position;
        World.Run(2f);
        Assert.Equal(0, huggy.currentBehaviourStateIndex);
        // More than 2 m covered in 2 s shows it is patrolling rather than standing still.
        Assert.True(Flat(start, huggy.transform.position) > 2f, "patrols");

        // A noise 18 m to the side counts as far: Huggy investigates and stays in patrol state 0.
        var far = huggy.transform.position + new Vector3(18, 0, 0);
        world.Facility.Rounds.PlayAudibleNoise(far, 40f, 1f);
        Assert.True(World.Logged("reaction=enquete"));
        var before = Flat(huggy.transform.position, far);
        World.Run(2f);
        Assert.Equal(0, huggy.currentBehaviourStateIndex);
        // It must get at least 3 m closer to the noise within 2 s.
        Assert.True(Flat(huggy.transform.position, far) < before - 3f, "walks to the far noise");

        // A noise 10 m to the side counts as near, and it starts a stalk toward the noise at once.
        var near = huggy.transform.position + new Vector3(10, 0, 0);
        world.Facility.Rounds.PlayAudibleNoise(near, 40f, 1f);
        Assert.True(World.Logged("reaction=traque"));
        Assert.Equal(1, huggy.currentBehaviourStateIndex);
        before = Flat(huggy.transform.position, near);
        World.Run(2f);
        Assert.True(Flat(huggy.transform.position, near) < before - 3f, "stalks to the near noise");
        // A stalk started by a noise must not write the "traque debut n=" line.
        Assert.False(World.Logged("traque debut n="));
    }

    [Fact]
    public void AHitFromAnotherPlayerFreesTheCaptiveButNotOneFromTheCaptiveThenTheChargeResumesWithASwipe()
    {
        var (world, huggy) = Unwatched();
        Assert.True(World.Until(() => huggy.currentBehaviourStateIndex == 10, 10f));
        // Lets the grab settle for 0.5 s before the first hit.
        World.Run(0.5f);
        // A hit from the captive himself must leave the grab in place.
        huggy.HitEnemy(1, world.Host);
        World.Run(0.1f);
        Assert.Equal(10, huggy.currentBehaviourStateIndex);
        Assert.False(World.Logged("saisie liberee"));

        // The mate is placed about 4 m away at (3, 3), facing the origin, so the knockback has a
        // known direction.
        world.Place(world.Mate, 3, 3, 0, 0);
        var hitAt = huggy.transform.position;
        huggy.HitEnemy(1, world.Mate);
        // The release line names the mate as the hitter (1) and the host as the victim (0).
        Assert.True(World.Logged("saisie liberee par=1 victime=0"));
        Assert.True(World.Recorded("stunned=True"));
        Assert.NotEqual(10, huggy.currentBehaviourStateIndex);
        World.Run(0.4f);
        Assert.Null(world.Host.inAnimationWithEnemy);
        Assert.False(world.Host.inSpecialInteractAnimation);
        // Knocked back away from the mate.
        Assert.True(Flat(huggy.transform.position, world.Mate.transform.position) > Flat(hitAt, world.Mate.transform.position) + 1f);
        Assert.True(World.Until(() => huggy.currentBehaviourStateIndex == 2, 3f), huggy.TestStatus);
        // The grab is spent: the renewed charge swipes for 35.
        Assert.True(World.Until(() => world.Host.health < 100, 6f), huggy.TestStatus);
        // 100 minus the 35 swipe leaves 65, and the host survives.
        Assert.Equal(65, world.Host.health);
        Assert.False(world.Host.isPlayerDead);
        Assert.True(World.Recorded("player 0 damaged 35"));
    }

    [Fact]
    public void AfterAnUnseenLossItWaitsAtANodeHiddenFromThePlayersLastSpotAndChargesWhenHeComesClose()
    {
        // The host and the mate both watch it: it freezes with its back turned, then loses them.
        var world = World.Start(Profile);
        // No Place calls here, so the players stay at the places World.Start gives them.
        var huggy = world.Spawn<HuggyBrain>("HuggyWuggyEnemyType", new Vector3(0, 0, 12), 180);
        Assert.True(World.Until(() => World.Logged("cachette arrivee"), 15f));
        Assert.True(World.Logged("cachette choisie"));
        Assert.Equal(1, huggy.currentBehaviourStateIndex);
        World.Run(1f);
        var spot = huggy.transform.position;
        // The line from eye height at the origin to 1.4 m above the spot must hit something, so
        // the hiding spot cannot be seen from there.
        Assert.True(Physics.Linecast(new Vector3(0, 1.6f, 0), spot + Vector3.up * 1.4f,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore), $"seen from the last spot: {spot}");
        World.Run(2f);
        // During 2 s more it must not move more than 5 cm from the spot.
        Assert.True(Flat(spot, huggy.transform.position) < 0.05f, "waits");
        // It faces the player's last spot; the host comes into view 5 m away, on a side the wall leaves open.
        var ahead = Enumerable.Range(-6, 13).Select(i => spot + Quaternion.AngleAxis(i * 10f, Vector3.up) * huggy.transform.forward * 5f)
            .First(p => !Physics.Linecast(huggy.eye.position, p + Vector3.up * 1.6f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore));
        // The host is placed there facing the hiding spot, so he comes close and in view.
        world.Place(world.Host, ahead.x, ahead.z, spot.x, spot.z);
        Assert.True(World.Until(() => huggy.currentBehaviourStateIndex == 2, 2f), huggy.TestStatus);
        Assert.True(World.Logged("cachette embuscade"));
    }

    [Fact]
    public void ALongChaseTiresItAtChargeMaxItWalksSlowlyThenChargesAgain()
    {
        // A charge distance of 30 lets it charge from far off; ChargeMax of 4 is the charge time
        // before it tires.
        var world = World.Start(Profile + "[Huggy]\nTraque.DistanceCharge = 30\nEndurance.ChargeMax = 4\n");
        world.Place(world.Mate, 25, -25, 30, -30);
        world.Place(world.Host, -20, 13, -20, 0);
        var huggy = world.Spawn<HuggyBrain>("HuggyWuggyEnemyType", new Vector3(-20, 0, 25), 180);
        // The host keeps 12 m ahead of it, in sight.
        void Flee() { var z = huggy.transform.position.z - 12f; world.Place(world.Host, -20, z, -20, z - 5); }
        Assert.True(World.Until(() => { Flee(); return huggy.currentBehaviourStateIndex == 2; }, 4f));
        var charged = Time.time;
        // Flee runs on every poll, so the distance holds while the charge lasts.
        Assert.True(World.Until(() => { Flee(); return huggy.currentBehaviourStateIndex != 2; }, 6f));
        Assert.Equal(1, huggy.currentBehaviourStateIndex);
        // The charge lasts ChargeMax, 4 s, within a small margin for polling.
        Assert.InRange(Time.time - charged, 3.9f, 4.6f);
        Assert.True(World.Logged("epuise apres"));
        var top = 0f;
        // Skips the first second of tiredness before any speed is measured.
        World.Until(() => { Flee(); return false; }, 1f);
        // Keeps the highest agent speed seen over 2 s of tiredness.
        World.Until(() => { Flee(); top = Mathf.Max(top, huggy.agent.velocity.magnitude); return false; }, 2f);
        // The top speed stays between 0.5 and 2.05: slow, yet still moving.
        Assert.InRange(top, 0.5f, 2.05f);
        Assert.True(World.Until(() => { Flee(); return huggy.currentBehaviourStateIndex == 2; }, 2f));
        Assert.True(World.Logged("epuisement fini, reprise"));
    }

    [Fact]
    public void AFastChargeSmashesTheUnlockedDoorAndAFarRoarOnlyShakesLightly()
    {
        // The charge distance of 30 lets the charge start far enough away to reach full speed
        // before the door.
        var world = World.Start(Profile + "[Huggy]\nTraque.DistanceCharge = 30\n");
        world.Place(world.Mate, 25, -25, 30, -30);
        world.Place(world.Host, 0, 3, 0, -10);
        var huggy = world.Spawn<HuggyBrain>("HuggyWuggyEnemyType", new Vector3(0, 0, 25), 180);
        // Getting within 14 m on z, against a start of 25, means it has gone through the door's
        // position.
        Assert.True(World.Until(() => huggy.transform.position.z < 14f, 8f), huggy.TestStatus);
        Assert.True(World.Logged("porte enfoncee"));
        Assert.True(world.Facility.Door.isDoorOpened);
        // Far roar: a small shake only.
        Assert.True(World.Recorded("camera shake Small"));
        Assert.False(World.Recorded("camera shake Big"));
    }
}
