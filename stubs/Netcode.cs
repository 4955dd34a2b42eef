// Stand-in for Netcode for GameObjects in one process: the host is client 0 and decides; other
// players may be connected as remote clients, whose messages are counted and dropped (or handed to
// a replica that stands for what such a client sees). RPC messages are written to a byte buffer and
// read back by the registered handler for local targets. Only registered network prefabs spawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Imitates a Netcode host inside one process: the host spawns registered prefabs, and remote
    /// clients exist only as entries in ConnectedClients, plus optional replica objects that mirror
    /// a spawned object for one client. A server-to-client message runs locally for the host; for
    /// any other client it raises that client's counter and runs on that client's replicas.
    /// Variable writes made on the server are copied into the replicas. ActAsClient makes the
    /// process answer as a client for the length of an action, queues the messages that client
    /// sends to the server, and replays them once the host state is restored. RPC payloads pass
    /// through a MemoryStream and are read back as raw unmanaged bytes.
    /// </summary>
    public enum RpcDelivery { Reliable, Unreliable }
    public enum SendTo { Owner, NotOwner, Server, NotServer, Me, NotMe, Everyone, ClientsAndHost, SpecifiedInParams }
    public enum RpcTargetUse { Temp, Persistent }
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public struct NetworkTime
    {
        public double Time;
    }

    public sealed class NetworkClient
    {
        public ulong ClientId;
        /// <summary>Messages sent to this remote client; they go nowhere, since no other process exists.</summary>
        public int MessagesReceived;
    }

    public sealed class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public const ulong ServerClientId = 0;

        readonly HashSet<GameObject> prefabs = new();
        readonly Dictionary<ulong, NetworkObject> spawned = new();
        readonly List<NetworkObject> replicas = new();
        /// <summary>Messages a client sent to the server while this process acted as that client.</summary>
        internal readonly List<Action> toServer = new();
        ulong nextId = 1;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new();
        /// <summary>
        /// ServerTime here is the local Time.time, whereas Netcode derives it from its synchronised
        /// tick system.
        /// </summary>
        public NetworkTime ServerTime => new() { Time = UnityEngine.Time.time };
        public IReadOnlyDictionary<ulong, NetworkObject> SpawnedObjects => spawned;

        void Awake() => Singleton = this;

        void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }

        /// <summary>
        /// Returns nothing and starts no transport, unlike Netcode's StartHost, which returns
        /// whether the host started.
        /// </summary>
        public void StartHost()
        {
            IsServer = IsClient = IsListening = true;
            LocalClientId = ServerClientId;
            ConnectedClients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
        }

        /// <summary>A remote player joins; its own process is not simulated.</summary>
        public void ConnectRemoteClient(ulong clientId) => ConnectedClients[clientId] = new NetworkClient { ClientId = clientId };

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (!prefab.GetComponent<NetworkObject>()) throw new Exception($"{prefab.name} has no NetworkObject");
            prefabs.Add(prefab);
        }

        internal bool Spawns(NetworkObject networkObject) =>
            networkObject.gameObject.prefab == null || prefabs.Contains(networkObject.gameObject.prefab);

        internal ulong Register(NetworkObject networkObject)
        {
            var id = nextId++;
            spawned[id] = networkObject;
            return id;
        }

        internal void Unregister(NetworkObject networkObject) => spawned.Remove(networkObject.NetworkObjectId);

        /// <summary>
        /// Runs code as a remote client would on its own machine: while it runs, this process answers
        /// as that client (not the server), and a message it sends to the server arrives with its id.
        /// </summary>
        public void ActAsClient(ulong clientId, Action action)
        {
            var (server, local) = (IsServer, LocalClientId);
            IsServer = false;
            LocalClientId = clientId;
            try { action(); }
            finally { IsServer = server; LocalClientId = local; }
            var arrived = toServer.ToArray();
            toServer.Clear();
            foreach (var message in arrived) message();
        }

        /// <summary>
        /// What a client that joins now sees of a spawned object: a copy that is not the server,
        /// initialised from the host's variables and synchronisation data, then kept up to date by the
        /// variables and the messages sent to that client.
        /// </summary>
        public NetworkObject SpawnReplica(NetworkObject source, ulong clientId)
        {
            var copy = Instantiate(source.gameObject.prefab ?? source.gameObject, source.transform.position, source.transform.rotation)
                .GetComponent<NetworkObject>();
            copy.ReplicaFor = clientId;
            copy.Replicates = source;
            copy.NetworkObjectId = source.NetworkObjectId;
            copy.OwnerClientId = source.OwnerClientId;
            var from = source.Behaviours();
            var to = copy.Behaviours();
            for (var i = 0; i < from.Length; i++)
            {
                to[i].Initialize();
                for (var v = 0; v < from[i].NetworkVariableFields.Count; v++)
                    to[i].NetworkVariableFields[v].CopyFrom(from[i].NetworkVariableFields[v]);
                var writer = new FastBufferWriter();
                from[i].Synchronize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(writer)));
                to[i].Synchronize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(new FastBufferReader(writer))));
            }
            copy.IsSpawned = true;
            replicas.Add(copy);
            foreach (var behaviour in to) behaviour.OnNetworkSpawn();
            return copy;
        }

        /// <summary>The replicas of an object that one client, or every client, has.</summary>
        internal IEnumerable<NetworkObject> ReplicasOf(NetworkObject source, ulong? clientId = null) =>
            replicas.Where(r => r && r.Replicates == source && (clientId == null || r.ReplicaFor == clientId));
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        internal ulong? ReplicaFor;
        internal NetworkObject Replicates;

        internal NetworkBehaviour[] Behaviours() => GetComponentsInChildren<NetworkBehaviour>(true);

        public void Spawn(bool destroyWithScene = false)
        {
            var manager = NetworkManager.Singleton;
            if (!manager || !manager.IsServer) throw new InvalidOperationException("Only the server can spawn.");
            if (!manager.Spawns(this))
            {
                Debug.LogError($"{name}: not a registered network prefab, not spawned.");
                return;
            }
            NetworkObjectId = manager.Register(this);
            OwnerClientId = NetworkManager.ServerClientId;
            foreach (var behaviour in Behaviours()) behaviour.Initialize();
            IsSpawned = true;
            foreach (var behaviour in Behaviours()) behaviour.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            foreach (var behaviour in Behaviours()) behaviour.OnNetworkDespawn();
            IsSpawned = false;
            NetworkManager.Singleton?.Unregister(this);
            foreach (var replica in NetworkManager.Singleton?.ReplicasOf(this).ToArray() ?? Array.Empty<NetworkObject>()) replica.Despawn();
            if (destroy) Destroy(gameObject);
        }

        /// <summary>
        /// Any caller may change ownership here and no ownership callbacks run; in Netcode only the
        /// server may do this, and OnGainedOwnership and OnLostOwnership are invoked.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            OwnerClientId = newOwnerClientId;
            foreach (var replica in NetworkManager.Singleton.ReplicasOf(this)) replica.OwnerClientId = newOwnerClientId;
        }
    }

    public struct NetworkObjectReference
    {
        ulong id;

        /// <summary>
        /// Takes the id even from an unspawned object, where Netcode throws because a reference can
        /// only be made to a spawned object.
        /// </summary>
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new() { id = networkObject.NetworkObjectId };

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            var manager = networkManager ?? NetworkManager.Singleton;
            networkObject = null;
            return manager && manager.SpawnedObjects.TryGetValue(id, out networkObject) && networkObject;
        }
    }

    public delegate void RpcReceiveHandler(NetworkBehaviour behaviour, FastBufferReader reader, __RpcParams rpcParams);

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        readonly Dictionary<uint, RpcReceiveHandler> handlers = new();
        NetworkObject networkObjectValue;
        bool initialized;

        public List<NetworkVariableBase> NetworkVariableFields { get; } = new();

        public NetworkObject NetworkObject => networkObjectValue ??= GetComponentInParent<NetworkObject>();
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        bool Replica => NetworkObject && NetworkObject.ReplicaFor.HasValue;
        public bool IsServer => NetworkManager && NetworkManager.IsServer && !Replica;
        public bool IsClient => NetworkManager && NetworkManager.IsClient;
        public bool IsHost => IsServer && IsClient;
        public bool IsSpawned => NetworkObject && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject ? NetworkObject.OwnerClientId : 0;
        public bool IsOwner => NetworkManager && OwnerClientId == (Replica ? NetworkObject.ReplicaFor.Value : NetworkManager.LocalClientId);

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
        protected virtual void OnSynchronize<T>(ref BufferSerializer<T> serializer) where T : IReaderWriter { }

        internal void Synchronize<T>(BufferSerializer<T> serializer) where T : IReaderWriter => OnSynchronize(ref serializer);

        internal void Initialize()
        {
            if (initialized) return;
            initialized = true;
            __initializeVariables();
            __initializeRpcs();
        }

        protected virtual void __initializeVariables() { }
        protected virtual void __initializeRpcs() { }

        protected void __registerRpc(uint id, RpcReceiveHandler handler, string rpcMethodName) => handlers[id] = handler;
        protected void __nameNetworkVariable(NetworkVariableBase variable, string variableName) => variable.Name = variableName;

        protected FastBufferWriter __beginSendRpc(uint rpcMethodId, RpcParams rpcParams, RpcAttribute.RpcAttributeParams attributeParams, SendTo defaultTarget, RpcDelivery rpcDelivery) => new();

        protected void __endSendRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, RpcParams rpcParams, RpcAttribute.RpcAttributeParams attributeParams, SendTo defaultTarget, RpcDelivery rpcDelivery)
        {
            // Every default target other than SpecifiedInParams, including Server, Owner and
            // NotMe, goes to all connected clients here, and the delivery mode is ignored; Netcode
            // routes each SendTo value to its own set of clients.
            IEnumerable<ulong> targets = defaultTarget == SendTo.SpecifiedInParams
                ? rpcParams.Send.Target.Clients
                : NetworkManager.ConnectedClients.Keys.ToArray();
            foreach (var client in targets) Deliver(rpcMethodId, bufferWriter, client);
        }

        protected FastBufferWriter __beginSendServerRpc(uint rpcMethodId, ServerRpcParams serverRpcParams, RpcDelivery rpcDelivery) => new();

        protected void __endSendServerRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ServerRpcParams serverRpcParams, RpcDelivery rpcDelivery)
        {
            var sender = Replica ? NetworkObject.ReplicaFor.Value : NetworkManager.LocalClientId;
            var source = Replica ? TwinOn(NetworkObject.Replicates) : this;
            var data = bufferWriter;
            if (NetworkManager.IsServer) source.Receive(rpcMethodId, data, sender);
            else NetworkManager.toServer.Add(() => source.Receive(rpcMethodId, data, sender));
        }

        /// <summary>A message from the server to one client: run here for the host, else counted and handed to that client's replicas.</summary>
        void Deliver(uint rpcMethodId, FastBufferWriter data, ulong client)
        {
            var manager = NetworkManager;
            if (client == manager.LocalClientId) { Receive(rpcMethodId, data, NetworkManager.ServerClientId); return; }
            if (!manager.ConnectedClients.TryGetValue(client, out var remote)) return;
            remote.MessagesReceived++;
            foreach (var twin in Twins(client)) twin.Receive(rpcMethodId, data, NetworkManager.ServerClientId);
        }

        /// <summary>This behaviour's counterpart on another copy of its object.</summary>
        NetworkBehaviour TwinOn(NetworkObject copy) => copy.Behaviours()[Array.IndexOf(NetworkObject.Behaviours(), this)];

        /// <summary>This behaviour on the replicas of one client, or of every client.</summary>
        IEnumerable<NetworkBehaviour> Twins(ulong? clientId = null) => NetworkManager.ReplicasOf(NetworkObject, clientId).Select(TwinOn).ToArray();

        /// <summary>Runs the handler registered for the message, as the network layer does on arrival.</summary>
        public void Receive(uint rpcMethodId, FastBufferWriter data, ulong senderClientId)
        {
            if (!handlers.TryGetValue(rpcMethodId, out var handler)) { Debug.LogError($"{name}: no handler for message {rpcMethodId}"); return; }
            var args = new __RpcParams();
            args.Server.Receive.SenderClientId = senderClientId;
            args.Ext.Receive.SenderClientId = senderClientId;
            handler(this, new FastBufferReader(data), args);
        }

        /// <summary>A message from the server to every remote client, applied to their replicas.</summary>
        internal void SendToClients(Action<NetworkBehaviour> onReplica)
        {
            if (!IsSpawned || !IsServer) return;
            foreach (var client in NetworkManager.ConnectedClients.Values.Where(c => c.ClientId != NetworkManager.LocalClientId))
            {
                client.MessagesReceived++;
                foreach (var twin in Twins(client.ClientId)) onReplica(twin);
            }
        }

        internal void VariableChanged(NetworkVariableBase variable)
        {
            if (!IsSpawned || !IsServer) return;
            var slot = NetworkVariableFields.IndexOf(variable);
            foreach (var twin in Twins()) twin.NetworkVariableFields[slot].CopyFrom(variable);
        }
    }

    public abstract class NetworkVariableBase
    {
        internal NetworkBehaviour Behaviour;
        public string Name { get; internal set; }

        public void Initialize(NetworkBehaviour networkBehaviour) => Behaviour = networkBehaviour;
        internal abstract void CopyFrom(NetworkVariableBase other);
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        T value;
        bool warned;
        readonly NetworkVariableWritePermission write;

        /// <summary>
        /// readPerm is ignored, so an owner-only variable still reaches every replica, unlike in
        /// Netcode.
        /// </summary>
        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            this.value = value;
            write = writePerm;
        }

        /// <summary>
        /// Like Netcode, a write is sent only once the variable knows its behaviour; one written
        /// without it stays local, with a warning.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                if (Behaviour == null)
                {
                    if (!warned) Debug.LogWarning($"NetworkVariable is written to, but doesn't know its NetworkBehaviour yet. Are you modifying a NetworkVariable before the NetworkObject is spawned? ({typeof(T).Name})");
                    warned = true;
                    this.value = value;
                    return;
                }
                // With Owner permission any writer passes this check, and a value written anywhere
                // but on the server is not passed on; Netcode lets only the owner write such a
                // variable and sends its change.
                if (write == NetworkVariableWritePermission.Server && Behaviour.IsSpawned && !Behaviour.IsServer)
                    throw new InvalidOperationException("Client is not allowed to write to this NetworkVariable");
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                Behaviour.VariableChanged(this);
            }
        }

        internal override void CopyFrom(NetworkVariableBase other)
        {
            if (Behaviour != null && other.Behaviour != null) value = ((NetworkVariable<T>)other).value;
        }
    }

    /// <summary>A class here, so every copy writes to the one buffer.</summary>
    public sealed class FastBufferWriter
    {
        public struct ForPrimitives { }

        readonly MemoryStream stream = new();
        MemoryStream Stream => stream;

        internal byte[] ToArray() => Stream.ToArray();

        public void WriteValueSafe<T>(in T value, ForPrimitives unused = default) where T : unmanaged
        {
            var copy = value;
            Stream.Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)));
        }

        public void WriteValueSafe(in Vector3 value) => WriteValueSafe(in value, default(ForPrimitives));
    }

    public struct FastBufferReader
    {
        readonly byte[] data;
        int position;

        public FastBufferReader(FastBufferWriter writer)
        {
            data = writer.ToArray();
            position = 0;
        }

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged
        {
            var size = Marshal.SizeOf<T>();
            if (position + size > data.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(data.AsSpan(position, size));
            position += size;
        }

        public void ReadValueSafe(out Vector3 value) => ReadValueSafe(out value, default(FastBufferWriter.ForPrimitives));
    }

    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
        void SerializeValue(ref float value);
    }

    public readonly struct BufferSerializerWriter : IReaderWriter
    {
        readonly FastBufferWriter writer;
        public BufferSerializerWriter(FastBufferWriter writer) => this.writer = writer;
        public bool IsReader => false;
        public bool IsWriter => true;
        public void SerializeValue(ref float value) => writer.WriteValueSafe(in value);
    }

    public struct BufferSerializerReader : IReaderWriter
    {
        FastBufferReader reader;
        public BufferSerializerReader(FastBufferReader reader) => this.reader = reader;
        public bool IsReader => true;
        public bool IsWriter => false;
        public void SerializeValue(ref float value) => reader.ReadValueSafe(out value);
    }

    public struct BufferSerializer<T> where T : IReaderWriter
    {
        T implementation;
        public BufferSerializer(T implementation) => this.implementation = implementation;
        public bool IsReader => implementation.IsReader;
        public bool IsWriter => implementation.IsWriter;
        public void SerializeValue(ref float value) => implementation.SerializeValue(ref value);
    }

    public class BaseRpcTarget
    {
        internal ulong[] Clients = Array.Empty<ulong>();
    }

    public static class RpcTarget
    {
        /// <summary>
        /// The use argument is ignored; in Netcode it decides whether the returned target may be
        /// kept and reused.
        /// </summary>
        public static BaseRpcTarget Single(ulong clientId, RpcTargetUse use) => new() { Clients = new[] { clientId } };
    }

    public struct RpcSendParams
    {
        public BaseRpcTarget Target;
    }

    public struct RpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct RpcParams
    {
        public RpcSendParams Send;
        public RpcReceiveParams Receive;

        public static implicit operator RpcParams(BaseRpcTarget target) => new() { Send = new RpcSendParams { Target = target } };
    }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct __RpcParams
    {
        public ServerRpcParams Server;
        public RpcParams Ext;
    }

    public class RpcAttribute : Attribute
    {
        public struct RpcAttributeParams { }
    }
}
