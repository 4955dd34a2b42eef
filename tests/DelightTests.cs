/*
 * Checks Miss Delight's DelightBrain through freezes, swings, door kicks and hits. Begin sets up
 * every test the same way: the mate is parked far off facing away, so only the host's gaze and
 * position drive her. The tests then move or turn the host and wait on state indexes: 4 for
 * frozen, 5 for a swing, 8 for a kick. Logs, recorded events, clips and health confirm the timing.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace DaltaNex.Tests;

/// <summary>Job 5: Miss Delight (DelightBrain).</summary>
public class DelightTests
{
    /// <summary>
    /// Settings may be null; yaw 180 faces her south toward the host's side.
    /// </summary>
    static World Begin(out DelightBrain delight, Vector3 at, float yaw = 180f, string settings = null)
    {
        var world = World.Start(settings);
        world.Place(world.Mate, 25, -25, 30, -30); // out of the way, looking off
        delight = world.Spawn<DelightBrain>("MissDelightEnemyType", at, yaw);
        return world;
    }

    [Fact]
    public void WatchedSheFreezesThenStepsLaughingAndUnwatchedHerSwingKillsWithASmallShake()
    {
        var world = Begin(out var delight, new Vector3(0, 0, 10));
        World.Run(5f); // the hidden gauge needs 6 to 10 s of gaze
        // Five seconds in she is still in index 4 at z = 10, frozen and unmoved.
        Assert.Equal(4, delight.currentBehaviourStateIndex);
        Assert.Equal(10f, delight.transform.position.z, 2);
        Assert.False(World.Recorded("lights flicker"));

        Assert.True(World.Until(() => World.Recorded("lights flicker"), 15f));
        // The release time is kept so the laugh can be matched to it within 0.1 s.
        var released = Time.time;
        Assert.True(World.Recorded("player 0 fear 0.30"));
        Assert.Contains(AudioSource.Plays, p => p.Clip.StartsWith("DelightLaugh") && Mathf.Abs(p.Time - released) < 0.1f);
        World.Run(1.5f);
        Assert.InRange(delight.transform.position.z, 8.2f, 8.8f); // one 1.5 m step toward the watcher
        Assert.Equal(4, delight.currentBehaviourStateIndex);      // and frozen again

        world.Place(world.Host, 0, 0, 0, -10); // the host looks away
        Assert.True(World.Until(() => world.Host.isPlayerDead, 10f));
        // 200 damage against 100 health kills in one swing.
        Assert.True(World.Recorded("player 0 damaged 200 (Bludgeoning)"));
        World.Run(0.5f);
        Assert.Contains(ScreenShakeType.Small, HUDManager.Instance.Shakes);
        // At least one shake, and every shake recorded is Small.
        Assert.All(HUDManager.Instance.Shakes, s => Assert.Equal(ScreenShakeType.Small, s));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void HerSwingHurtsOnlyOnceTheAnimationOpensTheWeaponAndOnlyWhereTheWeaponTouches()
    {
        var world = Begin(out var delight, new Vector3(0, 0, 6), settings: "[Debug]\nProfileAI = true\n");
        world.Place(world.Host, 0, 0, 0, -10);
        Assert.True(World.Until(() => delight.currentBehaviourStateIndex == 5, 10f));
        // The host steps back: still inside her 3 m reach, but beyond the hand's sphere.
        world.Place(world.Host, 0, delight.transform.position.z - 2.6f, 0, -30);
        // The swing ends in index 2 with no damage, even though the weapon window opened.
        Assert.True(World.Until(() => delight.currentBehaviourStateIndex == 2, 3f));
        Assert.True(World.Logged("weapon window opened"));
        Assert.Equal(100, world.Host.health);

        // The next swing: nothing before the window opens (0.75 s into the clip), then the hit.
        Assert.True(World.Until(() => delight.currentBehaviourStateIndex == 5, 10f));
        // 0.6 s is before the 0.75 s window, so health is still 100; the hit must land within the
        // next 0.5 s.
        World.Run(0.6f);
        Assert.Equal(100, world.Host.health);
        Assert.True(World.Until(() => world.Host.health < 100, 0.5f));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void ChasingSheKicksTheDoorWhichOpensAtTheKicksImpactAndGoesThroughButALockedDoorStopsHer()
    {
        // Yaw 0 faces her north, toward the door and the host at z = 22.
        var world = Begin(out var delight, new Vector3(0, 0, 9), 0f);
        world.Place(world.Host, 0, 22, 0, 30); // beyond the door, looking away
        var door = world.Facility.Door;
        Assert.True(World.Until(() => delight.currentBehaviourStateIndex == 8, 8f));
        Assert.Contains(AudioSource.Plays, p => p.Clip == "DelightDoorKick 1");
        World.Run(0.2f); // the impact is at 16 % of the 1.5 s kick
        Assert.False(door.isDoorOpened);
        // The impact falls at 0.16 × 1.5 = 0.24 s, so at 0.2 s the door is shut and it opens
        // within the next 0.3 s.
        Assert.True(World.Until(() => door.isDoorOpened, 0.3f));
        Assert.True(World.Recorded("door opened by an enemy"));
        // She must get past z = 16, through the door.
        Assert.True(World.Until(() => delight.transform.position.z > 16f, 5f), $"kept at the door: {delight.transform.position}");

        // A fresh world for the locked-door case, reusing the same variables.
        world = Begin(out delight, new Vector3(0, 0, 9), 0f);
        world.Place(world.Host, 0, 22, 0, 30);
        world.Facility.Door.LockDoor();
        // Until returns false when the time runs out, so no kick ever started.
        Assert.False(World.Until(() => delight.currentBehaviourStateIndex == 8, 8f)); // not kicked
        Assert.Equal(0, delight.currentBehaviourStateIndex); // stopped at the door, a new route asked
        Assert.True(delight.transform.position.z > 13f, $"not at the door: {delight.transform.position}");
        Assert.False(world.Facility.Door.isDoorOpened);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void AHitMakesHerRecoilFlinchAndRunFasterAndTheCappedCountReachesALateJoiner()
    {
        var world = Begin(out var delight, new Vector3(0, 0, 12));
        world.Place(world.Host, 0, 0, 0, -10);
        Assert.True(World.Until(() => delight.currentBehaviourStateIndex == 2, 5f));
        World.Run(1f);
        // Her chase speed is read a second into the chase, as the baseline for the +0.5 check.
        var before = delight.agent.speed;
        var at = delight.transform.position;
        world.Place(world.Mate, at.x + 3f, at.z, at.x + 10f, at.z); // the striker on her right
        delight.HitEnemy(1, world.Mate);
        World.Run(0.02f);
        // The flinch clip must already be playing 0.02 s after the hit.
        Assert.Equal("DelightFlinch", delight.creatureAnimator.GetCurrentAnimatorClipInfo(0)[0].clip.name);
        World.Run(0.26f);
        // The striker is on her +x side, so the recoil pushes her more than 0.3 m toward -x.
        Assert.True(delight.transform.position.x < at.x - 0.3f, $"no recoil: {delight.transform.position}");
        Assert.Equal(before + 0.5f, delight.agent.speed, 2);

        // Six more hits make seven in all.
        for (var i = 0; i < 6; i++) delight.HitEnemy(1, world.Mate);
        // The replica is spawned after the hits, so it reads the synced count as a late-joining
        // client would.
        var replica = NetworkManager.Singleton.SpawnReplica(delight.NetworkObject, 1).GetComponent<DelightBrain>();
        var hits = (NetworkVariable<int>)replica.NetworkVariableFields.Single(v => v.Name == "hitsNet");
        Assert.Equal(5, hits.Value); // seven hits, counted up to five
        Assert.Empty(Engine.Errors);
    }
}
