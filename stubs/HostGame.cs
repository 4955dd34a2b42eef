// Stand-in for the host game's classes that the plug-in uses: EnemyAI and its types, the players,
// the round, the network and HUD managers, doors, items and handles. Plain behaviour the plug-in
// relies on: AI interval, patrol search over AI nodes, targetable and line-of-sight checks, damage
// and death, stun timer, doors, round phases, spawning from the level's enemy list, noises heard by
// enemies. What a player feels is recorded in HostRecord so the host's part can print it.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Object = UnityEngine.Object;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking }

public enum ScreenShakeType { Small, Big, Long, VeryStrong }

/// <summary>What the players feel and the round's events, in order, for the host's part to print.</summary>
public static class HostRecord
{
    public static readonly List<string> Lines = new();
    public static event Action<string> Added;

    public static void Note(string line)
    {
        line = $"[{Time.time,7:F2}s] {line}";
        Lines.Add(line);
        Added?.Invoke(line);
    }
}

[Serializable]
public class EnemyBehaviourState
{
    public string name;
}

public sealed class EnemyType : Object
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool canDie = true;
    public bool canBeDestroyed = true;
    public float doorSpeedMultiplier = 1f;
}

[Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public sealed class SelectableLevel : Object
{
    public string PlanetName;
    public List<SpawnableEnemyWithRarity> Enemies = new();
}

public sealed class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
}

/// <summary>A patrol over the AI nodes: the nearest node not yet visited, round after round.</summary>
public class AISearchRoutine
{
    public bool inProgress;
    internal readonly List<GameObject> unsearched = new();
    internal GameObject target;
}

public abstract class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Transform eye;
    public Animator creatureAnimator;
    public AudioSource creatureVoice;
    public AudioSource creatureSFX;
    public int enemyHP = 3;
    public float AIIntervalTime = 0.2f;
    public float exitVentAnimationTime = 1f;
    public bool ventAnimationFinished;
    public float syncMovementSpeed = 0.1f;
    public float updatePositionThreshold = 1f;
    public EnemyBehaviourState[] enemyBehaviourStates = Array.Empty<EnemyBehaviourState>();
    public EnemyBehaviourState currentBehaviourState;
    public int currentBehaviourStateIndex;
    public float openDoorSpeedMultiplier = 1f;
    public bool isEnemyDead;
    public float stunNormalizedTimer = -1f;
    public int stunnedIndefinitely;
    public PlayerControllerB stunnedByPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination;
    public Vector3 destination;
    public GameObject[] allAINodes;
    public bool isOutside;
    public int currentOwnershipOnThisClient = -1;
    public bool useSecondaryAudiosOnAnimatedObjects;
    public PlayerControllerB inSpecialAnimationWithPlayer;
    public Vector3 serverPosition;

    float spawnedAt;
    float nextInterval;
    AISearchRoutine currentSearch;

    public virtual void Start()
    {
        spawnedAt = Time.time;
        allAINodes = GameObject.FindGameObjectsWithTag(isOutside ? "OutsideAINode" : "AINode");
        openDoorSpeedMultiplier = enemyType.doorSpeedMultiplier;
        serverPosition = transform.position;
        if (IsServer && RoundManager.Instance) RoundManager.Instance.SpawnedEnemies.Add(this);
    }

    public virtual void Update()
    {
        if (!ventAnimationFinished && Time.time - spawnedAt >= exitVentAnimationTime) ventAnimationFinished = true;
        if (stunNormalizedTimer >= 0f)
        {
            stunNormalizedTimer -= Time.deltaTime;
            if (stunNormalizedTimer < 0f) stunNormalizedTimer = -1f;
        }
        if (isEnemyDead || !IsSpawned) return;
        if (!IsOwner)
        {
            transform.position = Vector3.Lerp(transform.position, serverPosition, Time.deltaTime / Mathf.Max(0.01f, syncMovementSpeed));
            return;
        }
        if (ventAnimationFinished && Time.time >= nextInterval)
        {
            nextInterval = Time.time + AIIntervalTime;
            DoAIInterval();
        }
        UpdateSearch();
    }

    void UpdateSearch()
    {
        var search = currentSearch;
        if (search == null || !search.inProgress || !agent.enabled || !agent.isOnNavMesh) return;
        var reached = search.target && Vector3.Distance(transform.position, search.target.transform.position) < 1.5f;
        if (search.target && !reached) return;
        if (search.unsearched.Count == 0) search.unsearched.AddRange(allAINodes.Where(n => n));
        search.target = search.unsearched.OrderBy(n => Vector3.Distance(n.transform.position, transform.position))
            .FirstOrDefault(n => Vector3.Distance(n.transform.position, transform.position) >= 1.5f) ?? search.unsearched.FirstOrDefault();
        search.unsearched.Remove(search.target);
        if (!search.target) return;
        destination = search.target.transform.position;
        moveTowardsDestination = true;
    }

    public virtual void DoAIInterval()
    {
        if (moveTowardsDestination && agent.enabled && agent.isOnNavMesh) agent.SetDestination(destination);
        SyncPositionToClients();
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.inProgress = true;
        currentSearch.target = null;
        currentSearch.unsearched.Clear();
        currentSearch.unsearched.AddRange((allAINodes ?? Array.Empty<GameObject>()).Where(n => n));
        UpdateSearch();
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null) return;
        search.inProgress = false;
        search.target = null;
        if (clear) search.unsearched.Clear();
        if (currentSearch == search) currentSearch = null;
    }

    /// <summary>The plug-in passes allowInAnimation true: a player held by an enemy stays targetable.</summary>
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool allowInAnimation = false)
    {
        if (!playerScript || !playerScript.isPlayerControlled || playerScript.isPlayerDead) return false;
        if (!allowInAnimation && playerScript.inAnimationWithEnemy != null) return false;
        return overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside;
    }

    /// <summary>Sends the position to the clients once the creature has moved past the threshold.</summary>
    public void SyncPositionToClients()
    {
        if (!IsOwner || Vector3.Distance(serverPosition, transform.position) <= updatePositionThreshold) return;
        serverPosition = transform.position;
        var position = serverPosition;
        SendToClients(replica => ((EnemyAI)replica).serverPosition = position);
    }

    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        stunNormalizedTimer = setToStunned ? setToStunTime : -1f;
        stunnedByPlayer = setToStunned ? setStunnedByPlayer : null;
        HostRecord.Note($"{enemyType.enemyName} #{NetworkObjectId} stunned={setToStunned}");
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }

    public virtual void KillEnemy(bool destroy = false)
    {
        CancelSpecialAnimationWithPlayer();
        if (destroy && enemyType.canBeDestroyed)
        {
            HostRecord.Note($"{enemyType.enemyName} #{NetworkObjectId} removed");
            if (IsServer && IsSpawned) NetworkObject.Despawn();
            return;
        }
        isEnemyDead = true;
        if (agent) agent.enabled = false;
        HostRecord.Note($"{enemyType.enemyName} #{NetworkObjectId} died");
    }

    /// <summary>The owner kills the enemy, and so does every client.</summary>
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (!IsOwner) return;
        KillEnemy(overrideDestroy);
        SendToClients(replica => ((EnemyAI)replica).KillEnemy(overrideDestroy));
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }

    public virtual void ReceiveLoudNoiseBlast(Vector3 position, float angle) { }

    public virtual void CancelSpecialAnimationWithPlayer()
    {
        if (!inSpecialAnimationWithPlayer) return;
        inSpecialAnimationWithPlayer.inAnimationWithEnemy = null;
        inSpecialAnimationWithPlayer.inSpecialInteractAnimation = false;
        inSpecialAnimationWithPlayer = null;
    }

    public void ChangeEnemyOwnerClientRpc(int playerVal)
    {
        currentOwnershipOnThisClient = playerVal;
        SendToClients(replica => ((EnemyAI)replica).currentOwnershipOnThisClient = playerVal);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (RoundManager.Instance) RoundManager.Instance.SpawnedEnemies.Remove(this);
        CancelSpecialAnimationWithPlayer();
    }
}

public sealed class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    public readonly List<ScreenShakeType> Shakes = new();

    void Awake() => Instance = this;

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        // Here the shake type is only recorded, whereas the game's ShakeCamera plays the matching
        // shake animation on the player's screen.
        Shakes.Add(shakeType);
        HostRecord.Note("camera shake " + shakeType);
    }
}

public sealed class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;
}

public sealed class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
    public Dictionary<ulong, int> ClientPlayerList = new();
    public int collidersAndRoomMaskAndDefault = 2305;
    public bool inShipPhase = true;
    public bool shipIsLeaving;
    public SelectableLevel[] levels = Array.Empty<SelectableLevel>();
    public SelectableLevel currentLevel;
    public float fearLevel;
    float leftAt;

    void Awake() => Instance = this;

    /// <summary>The ship lands: the round starts and creatures spawn from the level's enemy list.</summary>
    public void LandShip(int creatures)
    {
        if (!inShipPhase) return;
        inShipPhase = false;
        shipIsLeaving = false;
        HostRecord.Note($"ship landed on {currentLevel.PlanetName}");
        RoundManager.Instance.SpawnEnemiesFromLevel(creatures);
    }

    /// <summary>The ship leaves; three seconds later the round is over and its creatures are gone.</summary>
    public void ShipLeave()
    {
        if (inShipPhase || shipIsLeaving) return;
        shipIsLeaving = true;
        leftAt = Time.time;
        HostRecord.Note("ship leaving");
    }

    void Update()
    {
        if (!shipIsLeaving || Time.time - leftAt < 3f) return;
        shipIsLeaving = false;
        inShipPhase = true;
        foreach (var enemy in RoundManager.Instance.SpawnedEnemies.ToArray())
            if (enemy && enemy.IsSpawned) enemy.NetworkObject.Despawn();
        HostRecord.Note("round over");
    }
}

public sealed class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public readonly List<EnemyAI> SpawnedEnemies = new();
    public int Flickers;

    void Awake() => Instance = this;

    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        enemyType ??= StartOfRound.Instance.currentLevel.Enemies[enemyNumber].enemyType;
        var creature = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var networkObject = creature.GetComponent<NetworkObject>();
        networkObject.Spawn(true);
        if (!networkObject.IsSpawned) { Destroy(creature); return default; }
        HostRecord.Note($"{enemyType.enemyName} #{networkObject.NetworkObjectId} spawned at {spawnPosition}");
        return networkObject;
    }

    /// <summary>Creatures drawn from the level's list by rarity, each at a random inside AI node.</summary>
    public void SpawnEnemiesFromLevel(int count)
    {
        var list = StartOfRound.Instance.currentLevel.Enemies.Where(e => e.enemyType && e.rarity > 0).ToList();
        var nodes = GameObject.FindGameObjectsWithTag("AINode");
        for (var i = 0; i < count && list.Count > 0 && nodes.Length > 0; i++)
        {
            // Here all of the count spawns at once at landing, whereas the game spawns enemies
            // over the course of the round, within the level's power limits.
            var roll = UnityEngine.Random.Range(0, list.Sum(e => e.rarity));
            var pick = list.First(e => (roll -= e.rarity) < 0);
            var node = nodes[UnityEngine.Random.Range(0, nodes.Length)];
            SpawnEnemyGameObject(node.transform.position, UnityEngine.Random.Range(0f, 360f), -1, pick.enemyType);
        }
    }

    /// <summary>
    /// Both flags are ignored here and the call only counts and records, whereas the game's
    /// FlickerLights flickers the facility's lights, and flashlights when asked.
    /// </summary>
    public void FlickerLights(bool flickerFlashlights = false, bool disableFlashlights = false)
    {
        Flickers++;
        HostRecord.Note("lights flicker");
    }

    /// <summary>A noise: every enemy within its range hears it.</summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, int noiseID = 0)
    {
        foreach (var enemy in SpawnedEnemies.ToArray())
            if (enemy && Vector3.Distance(enemy.transform.position, noisePosition) <= noiseRange)
                enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }

    /// <summary>A blast: every enemy within 50 m receives it.</summary>
    public void LoudNoiseBlast(Vector3 position)
    {
        foreach (var enemy in SpawnedEnemies.ToArray())
            if (enemy && Vector3.Distance(enemy.transform.position, position) <= 50f)
                enemy.ReceiveLoudNoiseBlast(position, 0f);
    }
}

public sealed class AnimatedObjectTrigger : MonoBehaviour
{
    public bool boolValue;

    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false) =>
        boolValue = overrideBool ? !setBoolFalse : !boolValue;
}

/// <summary>A door: an enemy pushing against its trigger opens it after a time its door speed shortens, unless it is locked.</summary>
public sealed class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    public bool isDoorOpened;
    float enemyDoorMeter;

    void OnTriggerStay(Collider other)
    {
        if (isLocked || isDoorOpened) return;
        var enemy = other.GetComponentInParent<EnemyAI>();
        if (!enemy || enemy.isEnemyDead || !enemy.IsOwner) return;
        enemyDoorMeter += Time.deltaTime * enemy.openDoorSpeedMultiplier;
        if (enemyDoorMeter <= 1f) return;
        enemyDoorMeter = 0f;
        GetComponent<AnimatedObjectTrigger>().TriggerAnimationNonPlayer(enemy.useSecondaryAudiosOnAnimatedObjects, true);
        OpenDoorAsEnemyServerRpc();
    }

    public void OpenDoorAsEnemyServerRpc()
    {
        if (isDoorOpened) return;
        isDoorOpened = true;
        var obstacle = GetComponent<NavMeshObstacle>();
        if (obstacle) obstacle.enabled = false;
        HostRecord.Note("door opened by an enemy");
    }

    public void LockDoor()
    {
        isLocked = true;
        isDoorOpened = false;
        GetComponent<AnimatedObjectTrigger>().boolValue = false;
        GetComponent<NavMeshObstacle>().enabled = true;
    }

    public void UnlockDoor() => isLocked = false;
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isHeld;
    public bool isPocketed;
    public bool isInFactory = true;
    public bool isInShipRoom;
    public bool deactivated;
    public PlayerControllerB playerHeldBy;

    public void PickUp(PlayerControllerB player)
    {
        isHeld = true;
        playerHeldBy = player;
        transform.SetParent(player.transform, false);
        transform.localPosition = new Vector3(0.3f, 1f, 0.4f);
        HostRecord.Note($"player {player.actualClientId} took {name}");
    }
}

[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB> { }

public sealed class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public InteractEvent onInteract;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
    public float timeToHoldSpeedMultiplier = 1f;
    public bool interactCooldown = true;
    public float cooldownTime = 1f;
    public string disabledHoverTip;
    public Sprite disabledHoverIcon;
    float usableAt;

    /// <summary>A player uses the handle (a hold counts once complete); it runs on that player's machine.</summary>
    public bool Interact(PlayerControllerB player)
    {
        if (!interactable || Time.time < usableAt) return false;
        if (interactCooldown) usableAt = Time.time + cooldownTime;
        if (player.IsOwner) onInteract?.Invoke(player);
        else NetworkManager.Singleton.ActAsClient(player.OwnerClientId, () => onInteract?.Invoke(player));
        return true;
    }
}

namespace GameNetcodeStuff
{
    public sealed class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public string playerUsername;
        public int health = 100;
        public bool isPlayerDead;
        public bool isPlayerControlled;
        public bool isInsideFactory;
        public CauseOfDeath causeOfDeath;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelLOD1;
        public SkinnedMeshRenderer thisPlayerModelLOD2;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public Transform localVisor;
        public EnemyAI inAnimationWithEnemy;
        public bool inSpecialInteractAnimation;
        public bool isClimbingLadder;
        public bool disableMoveInput;
        public bool disableLookInput;
        public int isMovementHindered;
        public float hinderedMultiplier = 1f;
        public float drunkness;
        public float drunknessInertia;
        public bool increasingDrunknessThisFrame;
        public Vector3 externalForces;
        public Vector3 externalForceAutoFade;

        /// <summary>
        /// Here force, deathAnimation, fallDamage and the sound and RPC flags are ignored, and
        /// death only sets fields, whereas the game's DamagePlayer kills the player through
        /// KillPlayer, with those values, once health reaches zero.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Max(0, health - damageNumber);
            HostRecord.Note($"player {actualClientId} damaged {damageNumber} ({causeOfDeath}), health {health}");
            if (health > 0) return;
            isPlayerDead = true;
            this.causeOfDeath = causeOfDeath;
            isMovementHindered = 0;
            hinderedMultiplier = 1f;
            HostRecord.Note($"player {actualClientId} died ({causeOfDeath})");
        }

        /// <summary>Within range and the view's half width, or within the proximity, with no wall between.</summary>
        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f, int layerMask = -1)
        {
            var eye = gameplayCamera.transform;
            var gap = pos - eye.position;
            var distance = gap.magnitude;
            if (distance >= range) return false;
            if (Vector3.Angle(eye.forward, gap) > width && distance >= proximityAwareness) return false;
            var mask = layerMask == -1 ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : layerMask;
            return !Physics.Linecast(eye.position, pos, mask, QueryTriggerInteraction.Ignore);
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }

        /// <summary>
        /// Empty here, whereas the game's ResetFallGravity clears the player's fall speed and
        /// fall-damage state.
        /// </summary>
        public void ResetFallGravity() { }

        /// <summary>Fear only rises here; the local player's level is the round's.</summary>
        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
        {
            var round = StartOfRound.Instance;
            if (!round || this != GameNetworkManager.Instance.localPlayerController || onlyGoUp && round.fearLevel >= targetFearLevel) return;
            round.fearLevel = targetFearLevel;
            HostRecord.Note($"player {actualClientId} fear {targetFearLevel:F2}");
        }

        float feltSlowdown = 1f, feltDrowsiness, feltPush;

        /// <summary>Notes the slowdown, drowsiness and pushes the player starts or stops feeling.</summary>
        void Feel()
        {
            if (Mathf.Abs(hinderedMultiplier - feltSlowdown) >= 0.1f || hinderedMultiplier == 1f && feltSlowdown != 1f)
                HostRecord.Note($"player {actualClientId} slowdown x{feltSlowdown = hinderedMultiplier:F2}");
            if (Mathf.Abs(drunknessInertia - feltDrowsiness) >= 0.2f || drunknessInertia == 0f && feltDrowsiness != 0f)
                HostRecord.Note($"player {actualClientId} drowsiness {feltDrowsiness = drunknessInertia:F2}");
            var push = externalForceAutoFade.magnitude;
            if (push > feltPush + 0.5f) HostRecord.Note($"player {actualClientId} pushed {externalForceAutoFade}");
            feltPush = push;
        }

        void Update()
        {
            Feel();
            if (externalForceAutoFade.sqrMagnitude > 0.0001f)
            {
                var push = externalForceAutoFade * Time.deltaTime;
                if (NavMesh.SamplePosition(transform.position + push, out var hit, 2f, NavMesh.AllAreas))
                    transform.position = new Vector3(hit.position.x, transform.position.y + push.y, hit.position.z);
                externalForceAutoFade = Vector3.Lerp(externalForceAutoFade, Vector3.zero, 5f * Time.deltaTime);
            }
            else externalForceAutoFade = Vector3.zero;
            transform.position = new Vector3(transform.position.x, Mathf.Max(0f, transform.position.y - 4f * Time.deltaTime), transform.position.z);
            drunkness = increasingDrunknessThisFrame
                ? Mathf.Min(1f, drunkness + Time.deltaTime * drunknessInertia)
                : Mathf.Max(0f, drunkness - Time.deltaTime * 0.5f);
            if (!increasingDrunknessThisFrame) drunknessInertia = Mathf.Max(0f, drunknessInertia - Time.deltaTime);
        }

        void LateUpdate() => increasingDrunknessThisFrame = false;
    }
}
