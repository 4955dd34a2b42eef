/*
 * Checks the effects that creatures put on the local host player: hug slowdowns, drowsiness,
 * kicks, fear and cancel, and how each one ends. Each test builds a fresh World from a settings
 * text and spawns creatures. It delivers effects through a creature's SendFx or directly through
 * PlayerEffects.Receive, then moves simulated time forward with World.Run or World.Until. It then
 * reads the host's movement fields, the round's fear level and the log. End reasons are matched in
 * the log through the Ended helper, and most tests finish by requiring Engine.Errors to be empty.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace DaltaNex.Tests;

/// <summary>Job 9: effects on the local player (PlayerEffects).</summary>
public class EffectTests
{
    /// <summary>
    /// Settings text placed in front of each test's own sections, so a test can add more sections
    /// after it.
    /// </summary>
    const string Profile = "[Debug]\nProfileAI = true\n[Timide]\nObservationMin = 2\nObservationMax = 2\n";

    /// <summary>
    /// Builds the end line for an effect kind and reason, such as "effet=calin fin raison=sprint",
    /// and reports whether World.Logged has seen it.
    /// </summary>
    static bool Ended(string kind, string reason) => World.Logged($"effet={kind} fin raison={reason}");

    [Fact]
    public void BobbysHugSlowsWithAFadeInAndSprintHeldASecondEndsOnlyTheHug()
    {
        var world = World.Start(Profile + "[Bobby]\nCalinRalentissement = 2\nCalinDuree = 5\n");
        var bobby = world.Spawn<RuinedBrain>("BobbyRuinedEnemyType", new Vector3(0, 0, 12));
        var catnap = world.Spawn<RuinedBrain>("CatnapRuinedEnemyType", new Vector3(-25, 0, -25));
        // Waits up to 30 s for Bobby to reach and hurt the host, so the hug is in place before the
        // drowsiness is added on top of it.
        Assert.True(World.Until(() => world.Host.health < 100, 30f));
        // Sends a second, separate effect, so the test can show that ending the hug leaves it
        // running.
        catnap.SendFx(world.Host, PlayerEffects.Drowsy, 5f, 1f, 0.6f);
        World.Run(0.06f);
        Assert.InRange(world.Host.hinderedMultiplier, 1.05f, 1.9f); // fading in over 0.15 s
        World.Run(0.2f);
        // About 0.26 s after the damage, the fade-in is over and the multiplier sits at
        // CalinRalentissement, 2.
        Assert.Equal(2f, world.Host.hinderedMultiplier, 3);
        var sprint = InputSystem.actions.FindAction("Sprint");
        sprint.Set(1f);
        // 0.8 s of sprint is not yet enough, so the hug must still hold.
        World.Run(0.8f);
        Assert.Equal(2f, world.Host.hinderedMultiplier, 3);
        // The sprint has now been held for 1.1 s, past the one-second threshold, so the hug must
        // have ended by the time the key is released.
        World.Run(0.3f);
        sprint.Set(0f);
        // Both the effect end line and the ability end line must carry the reason "sprint".
        Assert.True(Ended("calin", "sprint"));
        Assert.True(World.Logged("capacite=calin-fin raison=sprint"));
        Assert.Equal(1f, world.Host.hinderedMultiplier);
        Assert.Equal(0, world.Host.isMovementHindered);
        // Only the hug is ended: the drowsiness has no "annule" end line.
        Assert.False(Ended("souffle", "annule"));
        World.Run(0.2f);
        // Inertia still above 0.3 shows the drowsiness outlived the hug; the message text is what
        // the assertion shows when it fails.
        Assert.True(world.Host.drunknessInertia > 0.3f, "the drowsiness ended with the hug");
        Assert.Equal(3, bobby.currentBehaviourStateIndex); // it lets go and withdraws
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void DrowsinessFadesInThenEndsWithItsTimeAndIsCapped()
    {
        var world = World.Start(Profile);
        world.Place(world.Host, -6, -20, -6, -30);
        var catnap = world.Spawn<RuinedBrain>("CatnapRuinedEnemyType", new Vector3(0, 0, 10));
        // A 3 s drowsiness toward 0.6 inertia, sent while the host stands behind the south wall
        // away from the catnap.
        catnap.SendFx(world.Host, PlayerEffects.Drowsy, 3f, 1f, 0.6f);
        World.Run(0.5f);
        // After 0.5 s the inertia is about 0.3, half of 0.6, which fits a ramp of roughly one
        // second.
        Assert.InRange(world.Host.drunknessInertia, 0.25f, 0.35f);
        World.Run(1f);
        // At 1.5 s the ramp has reached the full 0.6.
        Assert.Equal(0.6f, world.Host.drunknessInertia, 2);
        World.Run(1.1f);
        // At 2.6 s the effect is still short of its 3 s duration, so no "duree" end line may exist
        // yet.
        Assert.False(Ended("souffle", "duree"));
        World.Run(0.5f);
        // At 3.1 s the duration has passed, so the end line must now be logged.
        Assert.True(Ended("souffle", "duree"));
        World.Run(1f);
        // Once the effect has ended, the inertia starts falling back below its peak.
        Assert.True(world.Host.drunknessInertia < 0.6f);
        // A longer or stronger breath is capped: 6 s at most, dizziness 1.5.
        catnap.SendFx(world.Host, PlayerEffects.Drowsy, 60f, 1f, 9f);
        World.Run(2f);
        // A requested strength of 9 gives 1.5, and the 60 s duration is logged as 6.00.
        Assert.Equal(1.5f, world.Host.drunknessInertia, 2);
        Assert.True(World.Logged("effet=souffle recu duree=6.00"));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void AKickPushesAwayFromTheCreatureAndItsImpulseIsCapped()
    {
        var world = World.Start(Profile);
        var critter = world.Spawn<RuinedBrain>("KickinRuinedEnemyType", new Vector3(0, 0, 3));
        // Kick from a creature 3 m ahead of the host, with very large requested values, so the
        // result shows the impulse cap.
        PlayerEffects.Receive(critter, PlayerEffects.Kick, 0, 0.25f, 50f, 50f);
        var push = world.Host.externalForceAutoFade;
        // Even with 50 and 50 requested, the auto-fading push comes out at magnitude 8.
        Assert.Equal(8f, push.magnitude, 2);
        Assert.True(push.z < -1f && push.y > 0f, $"push {push}"); // away from the critter ahead, and up
        // Forces already at the cap: nothing new.
        world.Host.externalForceAutoFade = Vector3.zero;
        world.Host.externalForces = new Vector3(0, 0, -9);
        // With the existing force at magnitude 9, a small new kick must leave the auto-fading push
        // at zero.
        PlayerEffects.Receive(critter, PlayerEffects.Kick, 0, 0.25f, 3f, 1f);
        Assert.Equal(Vector3.zero, world.Host.externalForceAutoFade);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void EffectsForOthersOrMalformedAreDroppedFearIsFeltAndCancelUndoes()
    {
        var world = World.Start(Profile);
        var critter = world.Spawn<RuinedBrain>("BubbaRuinedEnemyType", new Vector3(-25, 0, -25));
        PlayerEffects.Receive(critter, PlayerEffects.Hug, 1, 3f, 2f, 0f);         // for the mate
        PlayerEffects.Receive(critter, 5, 0, 3f, 2f, 0f);                         // unknown kind
        PlayerEffects.Receive(critter, PlayerEffects.Hug, 0, float.NaN, 2f, 0f);  // not a number
        World.Run(0.5f);
        // All three dropped messages leave the host unhindered at the default multiplier of 1.
        Assert.Equal(0, world.Host.isMovementHindered);
        Assert.Equal(1f, world.Host.hinderedMultiplier);
        // A fear effect sets the round's fear level straight to its value, 0.4, with no time run.
        PlayerEffects.Receive(critter, PlayerEffects.Fear, 0, 0.1f, 0.4f, 0f);
        Assert.Equal(0.4f, world.Facility.Round.fearLevel, 3);
        PlayerEffects.Receive(critter, PlayerEffects.Hug, 0, 3f, 9f, 0f); // divisor capped at 3
        World.Run(0.5f);
        // After 0.5 s the hug asked for 9 holds at the cap of 3.
        Assert.Equal(3f, world.Host.hinderedMultiplier, 3);
        // A cancel needs no duration or values; it ends the active hug with reason "annule".
        PlayerEffects.Receive(critter, PlayerEffects.Cancel, 0, 0f, 0f, 0f);
        Assert.True(Ended("calin", "annule"));
        Assert.Equal(1f, world.Host.hinderedMultiplier);
        Assert.Equal(0, world.Host.isMovementHindered);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void EveryEffectEndsAndIsUndoneWhenItsCreatureDiesOrGoesOrTheRoundEnds()
    {
        var world = World.Start(Profile);
        // Three spots close together, so each creature can hug in turn without moving far.
        var spots = new[] { new Vector3(-25, 0, -25), new Vector3(-22, 0, -25), new Vector3(-25, 0, -22) };
        var critters = spots.Select(s => world.Spawn<RuinedBrain>("BubbaRuinedEnemyType", s)).ToArray();
        // Starts a 5 s hug of 2 from the given creature and checks, after 0.3 s, that it is fully
        // in place.
        void Hug(RuinedBrain c) { PlayerEffects.Receive(c, PlayerEffects.Hug, 0, 5f, 2f, 0f); World.Run(0.3f); Assert.Equal(2f, world.Host.hinderedMultiplier, 3); }
        // Gives the end 0.1 s to be handled, then checks the reason in the log and that the
        // movement fields are back at 1 and 0.
        void Undone(string reason) { World.Run(0.1f); Assert.True(Ended("calin", reason), reason); Assert.Equal(1f, world.Host.hinderedMultiplier); Assert.Equal(0, world.Host.isMovementHindered); }

        Hug(critters[0]);
        // A hit of 20 from the mate kills the first creature, which must end its hug with
        // "mort-creature".
        critters[0].HitEnemy(20, world.Mate);
        Undone("mort-creature");
        Hug(critters[1]);
        // Despawning a live creature ends its hug with a different reason from its death.
        critters[1].NetworkObject.Despawn();
        Undone("creature-retiree");
        Hug(critters[2]);
        // The ship leaving ends the round, which must end the hug of the last creature still
        // alive.
        world.Facility.Round.ShipLeave();
        Undone("fin-manche");
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void AHugEndsWithItsTimeOrWithThePlayersDeath()
    {
        var world = World.Start(Profile);
        var critter = world.Spawn<RuinedBrain>("BubbaRuinedEnemyType", new Vector3(-25, 0, -25));
        // A 1 s hug of 2, checked just before and just after its duration runs out.
        PlayerEffects.Receive(critter, PlayerEffects.Hug, 0, 1f, 2f, 0f);
        World.Run(0.9f);
        Assert.Equal(2f, world.Host.hinderedMultiplier, 3);
        // At 1.1 s the one-second hug has ended by its time.
        World.Run(0.2f);
        Assert.True(Ended("calin", "duree"));
        Assert.Equal(1f, world.Host.hinderedMultiplier);
        // A 5 s drowsiness, far longer than the test, so only the player's death can end it here.
        PlayerEffects.Receive(critter, PlayerEffects.Drowsy, 0, 5f, 1f, 0.6f);
        World.Run(0.2f);
        // 100 damage kills the host at full health.
        world.Host.DamagePlayer(100);
        World.Run(0.1f);
        Assert.True(Ended("souffle", "mort-joueur"));
        Assert.Empty(Engine.Errors);
    }
}
