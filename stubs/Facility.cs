// Host game content kept with the stand-in: a plain facility as the host game would load it — a
// walkable floor, AI nodes, walls that hide some nodes from some spots, a door with its trigger,
// obstacle and animated trigger, loot on the Props layer — and the session: the network manager
// started as host with a second player connected, the two players, the round and the HUD.
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

/// <summary>
/// Builds the level and session in one call: the floor, walls and door frame get box colliders on
/// the Room layer, every networked piece gets a NetworkObject, and all of them are spawned together
/// only once the players, door, loot, round and HUD exist, after which the mate's ownership passes
/// to client 1. Run steps the engine in fixed 0.02 s frames, and its 1e-4 margin keeps float drift
/// from adding a frame, so Run(1) gives 50. Nearest picks the closest live creature from the round
/// manager's spawned list, giving null and an infinite distance when there is none.
/// </summary>
public sealed class Facility
{
    public const float Step = 0.02f;
    public const int PlayerLayer = 3, PropsLayer = 6, RoomLayer = 8, EnemiesLayer = 19;

    public NetworkManager Network { get; private set; }
    public StartOfRound Round { get; private set; }
    public RoundManager Rounds { get; private set; }
    public HUDManager Hud { get; private set; }
    public PlayerControllerB Host { get; private set; }
    public PlayerControllerB Mate { get; private set; }
    public DoorLock Door { get; private set; }
    public GrabbableObject Loot { get; private set; }

    /// <summary>Node spots; the walls at x = 12 and z = -12 hide some of them from the middle.</summary>
    public static readonly Vector3[] Nodes =
    {
        new(-20, 0, -20), new(0, 0, -20), new(20, 0, -20), new(-20, 0, 0), new(20, 0, 0),
        new(-20, 0, 20), new(0, 0, 20), new(20, 0, 20), new(-10, 0, 10), new(10, 0, -10), new(16, 0, 6), new(-6, 0, -16),
    };

    /// <summary>Builds the level, then starts the session as the game does: network, players, round.</summary>
    public static Facility Build()
    {
        var facility = new Facility();
        NavMesh.AddFloor(new Vector3(-30, 0, -30), new Vector3(30, 0, 30));
        Solid("Floor", new Vector3(0, -0.5f, 0), new Vector3(60, 1, 60), RoomLayer);
        Solid("WallEast", new Vector3(12, 2, 3), new Vector3(1, 4, 14), RoomLayer);
        Solid("WallSouth", new Vector3(-6, 2, -12), new Vector3(14, 4, 1), RoomLayer);
        Solid("DoorFrameLeft", new Vector3(-5, 2, 15), new Vector3(8, 4, 0.5f), RoomLayer);
        Solid("DoorFrameRight", new Vector3(5, 2, 15), new Vector3(8, 4, 0.5f), RoomLayer);
        foreach (var spot in Nodes) new GameObject("AINode") { tag = "AINode" }.transform.position = spot;

        var network = new GameObject("NetworkManager");
        facility.Network = network.AddComponent<NetworkManager>();
        var game = network.AddComponent<GameNetworkManager>();
        facility.Network.StartHost();
        facility.Network.ConnectRemoteClient(1);

        facility.Host = Player("Host", 0, new Vector3(0, 0, 0));
        facility.Mate = Player("Mate", 1, new Vector3(5, 0, -5));
        game.localPlayerController = facility.Host;

        var door = Networked("Door", new Vector3(0, 1, 15), 9);
        door.AddComponent<AnimatedObjectTrigger>();
        var obstacle = door.AddComponent<NavMeshObstacle>();
        obstacle.size = new Vector3(2, 2, 0.3f);
        var trigger = door.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = new Vector3(2, 2, 1.5f);
        facility.Door = door.AddComponent<DoorLock>();

        var loot = Networked("Loot", new Vector3(-5, 0.2f, -8), PropsLayer);
        loot.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.4f, 0.5f);
        facility.Loot = loot.AddComponent<GrabbableObject>();

        var round = Networked("StartOfRound", Vector3.zero, 0);
        facility.Round = round.AddComponent<StartOfRound>();
        facility.Round.allPlayerScripts = new[] { facility.Host, facility.Mate };
        facility.Round.ClientPlayerList = new() { [0] = 0, [1] = 1 };
        var level = new SelectableLevel { name = "FacilityLevel", PlanetName = "Facility" };
        facility.Round.levels = new[] { level };
        facility.Round.currentLevel = level;
        facility.Rounds = round.AddComponent<RoundManager>();
        facility.Hud = new GameObject("HUDManager").AddComponent<HUDManager>();

        foreach (var networkObject in Object.FindObjectsOfType<NetworkObject>()) networkObject.Spawn();
        facility.Mate.NetworkObject.ChangeOwnership(1);
        return facility;
    }

    static GameObject Solid(string name, Vector3 position, Vector3 size, int layer)
    {
        var solid = new GameObject(name) { layer = layer };
        solid.transform.position = position;
        solid.AddComponent<BoxCollider>().size = size;
        return solid;
    }

    static GameObject Networked(string name, Vector3 position, int layer)
    {
        var made = new GameObject(name) { layer = layer };
        made.transform.position = position;
        made.AddComponent<NetworkObject>();
        return made;
    }

    static PlayerControllerB Player(string name, ulong clientId, Vector3 position)
    {
        var body = Networked(name, position, PlayerLayer);
        body.AddComponent<BoxCollider>().center = new Vector3(0, 1, 0);
        body.GetComponent<BoxCollider>().size = new Vector3(0.8f, 2f, 0.8f);
        var controller = body.AddComponent<CharacterController>();
        controller.center = new Vector3(0, 1, 0);
        controller.radius = 0.4f;
        var camera = new GameObject("Camera");
        camera.transform.SetParent(body.transform, false);
        camera.transform.localPosition = new Vector3(0, 1.6f, 0);
        var visor = new GameObject("Visor");
        visor.transform.SetParent(camera.transform, false);
        visor.AddComponent<MeshRenderer>();
        var player = body.AddComponent<PlayerControllerB>();
        player.actualClientId = clientId;
        player.playerUsername = name;
        player.isPlayerControlled = true;
        player.isInsideFactory = true;
        player.gameplayCamera = camera.AddComponent<Camera>();
        player.thisController = controller;
        player.localVisor = visor.transform;
        player.thisPlayerModel = Part(body, "Model");
        player.thisPlayerModelLOD1 = Part(body, "ModelLOD1");
        player.thisPlayerModelLOD2 = Part(body, "ModelLOD2");
        player.thisPlayerModelArms = Part(camera, "Arms");
        return player;
    }

    static SkinnedMeshRenderer Part(GameObject parent, string name)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent.transform, false);
        return part.AddComponent<SkinnedMeshRenderer>();
    }

    /// <summary>Runs frames at the fixed step for the given simulated time.</summary>
    public static void Run(float seconds)
    {
        for (var t = 0f; t < seconds - 1e-4f; t += Step) Engine.Step(Step);
    }

    /// <summary>Turns the player's body and view toward a point on the floor.</summary>
    public static void Look(PlayerControllerB player, Vector3 point)
    {
        var gap = point - player.transform.position;
        gap.y = 0f;
        if (gap.sqrMagnitude > 1e-6f) player.transform.rotation = Quaternion.LookRotation(gap);
        player.gameplayCamera.transform.localRotation = Quaternion.identity;
    }

    /// <summary>The nearest live creature to the player, and its distance.</summary>
    public EnemyAI Nearest(PlayerControllerB player, out float distance)
    {
        var found = Rounds.SpawnedEnemies.Where(e => e && !e.isEnemyDead)
            .OrderBy(e => Vector3.Distance(e.transform.position, player.transform.position)).FirstOrDefault();
        distance = found ? Vector3.Distance(found.transform.position, player.transform.position) : float.PositiveInfinity;
        return found;
    }
}
