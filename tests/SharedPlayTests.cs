/*
 * Checks the host-authority rules of networked play. The host runs the creature and sends its
 * state, sounds, damage and effects out as messages. Clients follow through replicas made with
 * SpawnReplica, including replicas that join late. Incoming messages, given by id to a creature's
 * Receive, act only when the sender is the server, and damage acts only for the local player it
 * names. Ownership handed to a client is taken back by the host.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace DaltaNex.Tests;

/// <summary>Job 11: the host decides and the clients follow.</summary>
public class SharedPlayTests
{
    /// <summary>
    /// Ids passed to Receive to pick the kind of incoming message.
    /// </summary>
    const uint StateMessage = 3011142657, DamageMessage = 3011142658, SoundMessage = 3011142661, EffectMessage = 3011142662;

    /// <summary>
    /// Writes a damage message for a client id and amount, followed by the constant 6 and a zero
    /// vector, in the order these tests send them.
    /// </summary>
    static FastBufferWriter Damage(ulong clientId, int amount)
    {
        var writer = new FastBufferWriter();
        writer.WriteValueSafe(in clientId);
        writer.WriteValueSafe(in amount);
        writer.WriteValueSafe(6);
        writer.WriteValueSafe(Vector3.zero);
        return writer;
    }

    [Fact]
    public void ALateJoinerSeesTheHostsPoseDeadIncludedAndMessagesGoToTheClients()
    {
        var world = World.Start();
        var dogday = world.Spawn<DogdayBrain>("DogdayMonsterEnemyType", new Vector3(0, 0, 8));
        Assert.True(World.Until(() => dogday.currentBehaviourStateIndex == 5, 15f));
        // Replica for client 1, built once the host creature has reached state 5.
        var replica = NetworkManager.Singleton.SpawnReplica(dogday.NetworkObject, 1).GetComponent<DogdayBrain>();
        World.Run(0.1f);
        Assert.Equal(5, replica.currentBehaviourStateIndex);
        // Client 1 must have got at least one message from the host creature.
        Assert.True(NetworkManager.Singleton.ConnectedClients[1].MessagesReceived > 0);

        while (!dogday.isEnemyDead) dogday.HitEnemy(4, world.Host);
        // A second replica, made after the death, must start out dead as well.
        var late = NetworkManager.Singleton.SpawnReplica(dogday.NetworkObject, 1).GetComponent<DogdayBrain>();
        World.Run(0.1f);
        Assert.True(late.isEnemyDead);
        Assert.True(replica.isEnemyDead);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void MessagesAreAcceptedOnlyFromTheHostAndDamageOnlyForTheNamedLocalPlayer()
    {
        var world = World.Start();
        var critter = world.Spawn<RuinedBrain>("BubbaRuinedEnemyType", new Vector3(-20, 0, 20));
        var played = AudioSource.Plays.Count;
        var state = new FastBufferWriter();
        // A state message asking for state 5, which must not be applied.
        state.WriteValueSafe(5);
        var sound = new FastBufferWriter();
        sound.WriteValueSafe((byte)1);
        var effect = new FastBufferWriter();
        // A fear effect for player 0 that must not change the round's fear level.
        effect.WriteValueSafe(PlayerEffects.Fear);
        effect.WriteValueSafe(0ul);
        effect.WriteValueSafe(1f);
        effect.WriteValueSafe(1f);
        effect.WriteValueSafe(0f);

        // Each message arrives from client 1 rather than the server, so all four must be ignored.
        foreach (var (id, data) in new[] { (StateMessage, state), (DamageMessage, Damage(0, 50)), (SoundMessage, sound), (EffectMessage, effect) })
            critter.Receive(id, data, 1);
        // From the server, but naming client 1, so the host's health must not change.
        critter.Receive(DamageMessage, Damage(1, 50), NetworkManager.ServerClientId);
        Assert.Equal(100, world.Host.health);
        Assert.Equal(0f, world.Facility.Round.fearLevel);
        Assert.Equal(played, AudioSource.Plays.Count);
        Assert.NotEqual(5, critter.currentBehaviourStateIndex);

        // From the server and naming the host's client 0: the 50 damage applies.
        critter.Receive(DamageMessage, Damage(0, 50), NetworkManager.ServerClientId);
        Assert.Equal(50, world.Host.health);

        // A strike on the second player goes to that player's client and is not applied here.
        var sent = NetworkManager.Singleton.ConnectedClients[1].MessagesReceived;
        critter.Hurt(world.Mate, 15);
        // Hurting the mate sends exactly one message to client 1.
        Assert.Equal(sent + 1, NetworkManager.Singleton.ConnectedClients[1].MessagesReceived);
        Assert.Equal(100, world.Mate.health);
    }

    [Fact]
    public void AClientsInteractionReachesTheHostAndTheHostTakesBackOwnership()
    {
        // Jauge.Depart of 0 and Jauge.SortieJoueur of 100 are set for this interaction test.
        var world = World.Start("[Debug]\nProfileAI = true\n[Boxy]\nJauge.Depart = 0\nJauge.SortieJoueur = 100\n");
        var boxy = world.Spawn<BoxyBrain>("BoxyBooEnemyType", new Vector3(20, 0, 20), 0f);
        Assert.True(World.Until(() => boxy.currentBehaviourStateIndex == 3, 15f));
        // The mate is placed 2 m beside Boxy, facing the spawn point.
        world.Place(world.Mate, boxy.transform.position.x + 2, boxy.transform.position.z, 20, 20);
        // Single fails unless Boxy has exactly one InteractTrigger, and Interact must report
        // success.
        Assert.True(boxy.GetComponentsInChildren<InteractTrigger>().Single().Interact(world.Mate));
        World.Run(0.2f);
        Assert.True(World.Logged("manivelle tenue"));

        // Hands ownership to client 1; within 0.6 s the host must hold it again and log the
        // previous owner.
        boxy.NetworkObject.ChangeOwnership(1);
        World.Run(0.6f);
        Assert.Equal(NetworkManager.ServerClientId, boxy.OwnerClientId);
        Assert.True(World.Logged("propriete reprise par l hote (etait client 1)"));
    }

    [Fact]
    public void ALateJoinerCatchesTheCapturePhase()
    {
        var world = World.Start("[Debug]\nProfileAI = true\n");
        var boxy = world.Spawn<BoxyBrain>("BoxyBooEnemyType", new Vector3(0, 0, 10));
        // State 10 is the capture phase this test waits for.
        Assert.True(World.Until(() => boxy.currentBehaviourStateIndex == 10, 20f));
        // Runs 0.5 s into the capture, so a late joiner has to catch up to a point past the start.
        World.Run(0.5f);
        var replica = NetworkManager.Singleton.SpawnReplica(boxy.NetworkObject, 1).GetComponent<BoxyBrain>();
        // 0.04 s is enough for the catch-up line to be logged.
        World.Run(0.04f);
        Assert.True(World.Logged($"Boxy #{boxy.NetworkObjectId} pose de capture rattrapee phase="));
        var host = boxy.creatureAnimator.GetCurrentAnimatorStateInfo(0);
        var seen = replica.creatureAnimator.GetCurrentAnimatorStateInfo(0);
        Assert.Equal(host.fullPathHash, seen.fullPathHash);
        // The replica's animation matches the host's within 0.05 of normalized time.
        Assert.InRange(seen.normalizedTime, host.normalizedTime - 0.05f, host.normalizedTime + 0.05f);
    }
}
