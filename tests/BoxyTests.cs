/*
 * Drives the Boxy Boo brain through scripted scenes in a simulated world and checks how it reacts.
 * Each test starts a World from an ini-style config string, spawns the enemy or boxes it out of
 * sight, and moves the host with Place. It then advances simulated time with Run and Until. The
 * asserts check the state index, the gauge read through Energy, the host's health, death and
 * capture link, and lines in the debug log. Each test's expected numbers follow from the gauge,
 * handle and retreat keys in its own config.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace DaltaNex.Tests;

/// <summary>Job 4: Boxy Boo (BoxyBrain over CapturingBrain).</summary>
public class BoxyTests
{
    /// <summary>
    /// These are compared against currentBehaviourStateIndex; no test here checks indexes 1, 4, 6
    /// or 8.
    /// </summary>
    const int Patrol = 0, Chase = 2, Boxed = 3, Swing = 5, Leap = 7, Grab = 9, Captured = 10;

    // Behind WallEast, hidden from both players: with a start gauge of 0.3 it empties on patrol
    // and, unseen, goes back into its box within a few seconds.
    static BoxyBrain BoxedOutOfSight(World world)
    {
        var boxy = world.Spawn<BoxyBrain>("BoxyBooEnemyType", new Vector3(20, 0, 0), 90);
        // Until returning false means Boxed was not reached within 8 simulated seconds, and the
        // assert then fails whichever test called this helper.
        Assert.True(World.Until(() => boxy.currentBehaviourStateIndex == Boxed, 8f));
        return boxy;
    }

    static InteractTrigger Handle(BoxyBrain boxy) =>
        boxy.GetComponentsInChildren<InteractTrigger>(true).Single(t => t.name == "Handle_Trigger");

    static void Beside(World world, BoxyBrain boxy, float dx)
    {
        var at = boxy.transform.position;
        // Only x is offset, so dx is the host's distance from the enemy; the last pair is the
        // enemy's own x and z.
        world.Place(world.Host, at.x + dx, at.z, at.x, at.z);
    }

    [Fact]
    public void BoxedTheGaugeRisesTheHandleDrainsItAndKeepsItInAndAFullGaugeLetsItOutPartlyOpen()
    {
        var world = World.Start("[Debug]\nProfileAI = true\n[Boxy]\nJauge.Depart = 0.3\nJauge.MonteeBoite = 4\nJauge.Max = 8\n");
        var boxy = BoxedOutOfSight(world);
        Assert.True(World.Logged("retour-boite raison=hors-de-vue"));
        World.Run(1f);
        // This is checked after one simulated second with Jauge.MonteeBoite set to 4 in this
        // test's config.
        Assert.InRange(boxy.Energy, 3f, 5f);

        // The host turns the handle every second for 5 s: the gauge drains and it stays in,
        // even though 5 s of rise would have filled it.
        Beside(world, boxy, -3f);
        for (var i = 0; i < 5; i++)
        {
            Assert.True(Handle(boxy).Interact(world.Host));
            World.Run(1f);
            // The state is checked after every second, so even a short exit between turns fails
            // the test.
            Assert.Equal(Boxed, boxy.currentBehaviourStateIndex);
        }
        Assert.True(World.Logged("manivelle tenue"));
        Assert.True(boxy.Energy < 1f, "gauge " + boxy.Energy);

        // Left alone (the host back out of sight), the gauge fills and it comes out patrolling.
        world.Place(world.Host, 0, 0, 0, 10);
        Assert.True(World.Until(() => boxy.currentBehaviourStateIndex != Boxed, 6f));
        Assert.Equal(Patrol, boxy.currentBehaviourStateIndex);
        // The logged 8.0 matches this config's Jauge.Max = 8, so the exit came when the gauge was
        // at its cap.
        Assert.True(World.Logged("sortie raison=jauge-pleine jauge=8.0"));
        Assert.False(Handle(boxy).interactable);
        // This also fails the test if the engine recorded any error during the whole run.
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void ItChasesFullyOpenLeapsForThirtyTwoThenGrabsThroughTheArmWindowAndTheJumpscareKillsAtTheClipsEnd()
    {
        // Apart from profiling, default settings apply here, so 68 health below means the leap
        // cost 100 - 68 = 32.
        var world = World.Start("[Debug]\nProfileAI = true\n");
        var boxy = world.Spawn<BoxyBrain>("BoxyBooEnemyType", new Vector3(0, 0, 12), 180);
        Assert.True(World.Until(() => boxy.currentBehaviourStateIndex == Chase, 3f));
        Assert.True(World.Until(() => boxy.currentBehaviourStateIndex == Leap, 6f));
        Assert.True(World.Until(() => world.Host.health < 100, 2f));
        Assert.Equal(68, world.Host.health);

        Assert.True(World.Until(() => boxy.currentBehaviourStateIndex == Grab, 3f));
        var grabAt = Time.time;
        Assert.True(World.Until(() => boxy.currentBehaviourStateIndex == Captured, 2.2f));
        // The capture waits for the window the grab clip opens (0.7 s in).
        Assert.True(World.Logged("arm window=True"));
        Assert.InRange(Time.time - grabAt, 0.65f, 0.8f);
        // The capture links the host to this very enemy, and the link is cleared again after the
        // kill.
        Assert.Same(boxy, world.Host.inAnimationWithEnemy);

        // The jumpscare clip's end (1.9 s of 2) kills the held player, then it backs away.
        var heldAt = Time.time;
        World.Run(1.7f);
        Assert.False(world.Host.isPlayerDead);
        // Together with the assert above, this puts the death between 1.7 and 2.2 s after capture;
        // the range check then narrows it to around 1.9 s.
        Assert.True(World.Until(() => world.Host.isPlayerDead, 0.5f));
        Assert.InRange(Time.time - heldAt, 1.85f, 1.95f);
        Assert.True(World.Recorded("player 0 died"));
        Assert.True(World.Logged("retraite apres saisie strike=True"));
        Assert.Null(world.Host.inAnimationWithEnemy);
    }

    [Fact]
    public void ADodgedGrabCapturesNobodyAndTheNextCloseAttackIsASwingForTwentyFive()
    {
        var world = World.Start("[Debug]\nProfileAI = true\n");
        var boxy = world.Spawn<BoxyBrain>("BoxyBooEnemyType", new Vector3(0, 0, 2.5f), 180);
        Assert.True(World.Until(() => boxy.currentBehaviourStateIndex == Grab, 3f));
        // The host steps out of reach before the arm window opens: the grab ends empty.
        world.Place(world.Host, -20, -20, -30, -30);
        Assert.True(World.Until(() => boxy.currentBehaviourStateIndex != Grab, 2.5f));
        Assert.True(World.Logged("arm window=True"));
        // The window still opened, but with the host out of reach no capture was logged.
        Assert.False(World.Logged("captured client="));

        // Back within 2.8 m while the grab recharges: a swing.
        var at = boxy.transform.position;
        // This puts the host 2 m from the enemy along z, inside the 2.8 m reach given above; 75
        // health means 100 - 25.
        world.Place(world.Host, at.x, at.z - 2f, at.x, at.z);
        Assert.True(World.Until(() => boxy.currentBehaviourStateIndex == Swing, 1f));
        Assert.True(World.Until(() => world.Host.health < 100, 1.5f));
        Assert.Equal(75, world.Host.health);
        Assert.True(World.Logged("strike: player=0, damage=25"));
    }

    [Fact]
    public void NearPlayerLetsItOutOnlyPastTheExitLevelAndItComesOutChasing()
    {
        var world = World.Start("[Debug]\nProfileAI = true\n[Boxy]\nJauge.Depart = 0.3\nJauge.MonteeBoite = 1\nJauge.SortieJoueur = 5\n");
        var boxy = BoxedOutOfSight(world);
        World.Run(0.2f);
        Beside(world, boxy, -5f);
        Assert.True(World.Until(() => boxy.currentBehaviourStateIndex != Boxed, 7f));
        // The exit comes near 5, the Jauge.SortieJoueur value, well before any cap, since the near
        // host triggers it.
        Assert.InRange(boxy.Energy, 4.9f, 5.3f);
        Assert.True(World.Logged("sortie raison=joueur-proche"));
        // Unlike a full-gauge exit, which comes out patrolling, this exit comes out chasing.
        Assert.Equal(Chase, boxy.currentBehaviourStateIndex);
    }

    [Fact]
    public void WhileTheHandleIsHeldEvenAFullGaugeKeepsItInAndLettingGoLetsItOut()
    {
        // This config sets Manivelle.Baisse to 0, and the gauge still reaches the Jauge.Max of 6
        // while the handle is being turned.
        var world = World.Start("[Debug]\nProfileAI = true\n[Boxy]\nJauge.Depart = 0.3\nJauge.MonteeBoite = 4\nJauge.Max = 6\nManivelle.Baisse = 0\n");
        var boxy = BoxedOutOfSight(world);
        Beside(world, boxy, -3f);
        for (var i = 0; i < 4; i++)
        {
            Handle(boxy).Interact(world.Host);
            World.Run(0.5f);
            // Each pass lasts 1.1 simulated seconds, longer than the once-a-second limit the last
            // test checks, so each of these noises can add to the gauge.
            world.Facility.Rounds.PlayAudibleNoise(boxy.transform.position, 10f, 1f);
            World.Run(0.6f);
        }
        Assert.Equal(6f, boxy.Energy);
        Assert.Equal(Boxed, boxy.currentBehaviourStateIndex);
        // After the loop nobody turns the handle, and the release and full-gauge exit must follow
        // within 3 s.
        Assert.True(World.Until(() => boxy.currentBehaviourStateIndex != Boxed, 3f));
        Assert.True(World.Logged("manivelle lachee"));
        Assert.True(World.Logged("sortie raison=jauge-pleine"));
    }

    [Fact]
    public void DamagePastTheThresholdSendsItAwayAndTheEmptiedGaugeSendsItBackToTheBox()
    {
        var world = World.Start("[Debug]\nProfileAI = true\n[Boxy]\nRetraite.ApresDegats = 3\nRetraite.Min = 1\nRetraite.Max = 1\n");
        var boxy = world.Spawn<BoxyBrain>("BoxyBooEnemyType", new Vector3(20, 0, 0), 90);
        World.Run(1.5f);
        // Exactly the threshold is not enough.
        for (var i = 0; i < 3; i++) boxy.HitEnemy(1, world.Host);
        World.Run(0.5f);
        Assert.True(World.Logged("cumul=3/3 retraite=non"));
        Assert.False(World.Logged("retraite apres degats"));
        // A fourth hit of 1 brings the total to 4, past the threshold of 3.
        boxy.HitEnemy(1, world.Host);
        Assert.True(World.Until(() => World.Logged("retraite apres degats"), 0.5f));
        Assert.True(World.Until(() => World.Logged("retraite finie, retour a la boite jauge=0"), 2f));
        Assert.True(World.Until(() => boxy.currentBehaviourStateIndex == Boxed, 10f));
    }

    [Fact]
    public void BoxedOnlyALoudNearNoiseAddsAtMostOnceASecondAndTheHandleOnlyWorksWithinReach()
    {
        var world = World.Start("[Debug]\nProfileAI = true\n[Boxy]\nJauge.Depart = 0.3\nJauge.MonteeBoite = 0\n");
        var boxy = BoxedOutOfSight(world);
        var rounds = world.Facility.Rounds;
        var at = boxy.transform.position;
        // With Jauge.MonteeBoite at 0 the gauge stays empty while boxed, so only noises can change
        // it below.
        Assert.Equal(0f, boxy.Energy);
        rounds.PlayAudibleNoise(at + Vector3.forward, 30f, 1f);
        Assert.Equal(3f, boxy.Energy);
        rounds.PlayAudibleNoise(at + Vector3.forward, 30f, 1f);  // within the second
        World.Run(1.1f);
        rounds.PlayAudibleNoise(at + Vector3.forward, 30f, 0.3f); // too quiet
        rounds.PlayAudibleNoise(at + Vector3.left * 16f, 30f, 1f); // too far
        // The three ignored noises leave the gauge at 3: one came within the second, one was too
        // quiet and one was too far.
        Assert.Equal(3f, boxy.Energy);
        rounds.PlayAudibleNoise(at + Vector3.forward, 30f, 1f);
        // More than a second has passed since the first noise, so this one adds another 3.
        Assert.Equal(6f, boxy.Energy);

        // The handle from 6 m does not hold the crank; from 3 m it does.
        Beside(world, boxy, -6f);
        // From 6 m the interaction does not hold the crank, since no "manivelle tenue" line is
        // logged.
        Handle(boxy).Interact(world.Host);
        World.Run(1f);
        Assert.False(World.Logged("manivelle tenue"));
        Beside(world, boxy, -3f);
        Handle(boxy).Interact(world.Host);
        World.Run(1f);
        Assert.True(World.Logged("manivelle tenue"));
        Assert.True(boxy.Energy < 1f);
    }
}
