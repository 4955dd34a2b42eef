/*
 * Provides the shared brain for networked creatures, built on Unity Netcode and the game's
 * EnemyAI. The host runs the decision loop: DoAIInterval calls Sense on a timer, then the
 * subclass's Think, which steers the NavMeshAgent through Go, Patrol, Halt and the escape search.
 * SetState writes each behaviour change into the pose network variable and also sends it as a
 * reliable message, so every peer reaches ApplyPose. Each frame, Update reclaims ownership for the
 * host, stops steps into locked doors, measures speed, reads the animator clips and reapplies the
 * capped speed. Sounds, damage, effects and player interactions use hand-registered message
 * handlers that check the sender, and Configure must run before Start, which builds the sound
 * tables from the clips Configure loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using Random = UnityEngine.Random;
using UnityEngine;
using UnityEngine.AI;

namespace DaltaNex;

/// <summary>
/// The host is the only one to decide, then applies the decision everywhere.
/// </summary>
public abstract class CreatureBrain : EnemyAI
{
    /// <summary>
    /// Behaviour state codes held in state, in the pose network variable and in
    /// currentBehaviourStateIndex. Configure sizes enemyBehaviourStates at 11, so each code indexes
    /// a real entry. ReceivePose keeps only the low 8 bits, so codes must stay below 256.
    /// </summary>
    protected const int Search = 0;
    protected const int Observe = 1;
    protected const int Chase = 2;
    protected const int Retreat = 3;
    protected const int Rest = 4;
    protected const int Attack = 5;
    protected const int Dead = 6;
    protected const int Special = 7;
    protected const int Door = 8;
    protected const int Reach = 9;

    /// <summary>
    /// Message ids for the hand-written messages. __initializeRpcs registers each id with its
    /// handler, and senders use the same constant, so every peer must run the same values.
    /// </summary>
    private const uint StateMessage = 3011142657;
    private const uint DamageMessage = 3011142658;
    private const uint InteractMessage = 3011142659;
    private const uint SoundSignalMessage = 3011142661;
    private const uint EffectMessage = 3011142662;
    /// <summary>
    /// Replicated copy of the current state, written only by SetState on the server. A client reads
    /// it in Start, so a client that joins late begins in the creature's current state instead of
    /// state 0.
    /// </summary>
    private readonly NetworkVariable<int> pose = new(0);
    /// <summary>
    /// Set in Start from SoundNames. SignalSound sends an index into this array as one byte, so
    /// every peer must list the names in the same order, and only the first 256 names can be
    /// signalled.
    /// </summary>
    private string[] soundList = Array.Empty<string>();
    private float lastSeen = float.NegativeInfinity;
    private readonly AISearchRoutine patrol = new();
    /// <summary>
    /// Keeps each missing or wrongly typed animator parameter to a single warning.
    /// </summary>
    private readonly HashSet<string> missingAnimationParameters = new(StringComparer.Ordinal);
    private float lastWatchedAt;
    private float nextWatchTest;
    /// <summary>
    /// Time of the last Go call. TrackProgress starts a fresh stall window after a gap of more than
    /// one second, and RouteStalled and RouteProgressing only report while a Go happened within the
    /// last second.
    /// </summary>
    private float lastGo = float.NegativeInfinity;
    /// <summary>
    /// Next times that Sense may run, that Go may request a new path, and that the 8-second
    /// profiling report is due.
    /// </summary>
    private float nextSense;
    private float nextRoute;
    private float nextReport;
    /// <summary>
    /// Destination of the last path request. Go compares against it to see whether a call asks for
    /// the same route again.
    /// </summary>
    private Vector3 lastRoute;
    private Vector3 lastPlayerPosition;
    private bool hasRoute;
    /// <summary>
    /// Scratch path reused by GoodEscape for each CalculatePath trial, created on the first escape
    /// search.
    /// </summary>
    private NavMeshPath retreatPath;
    /// <summary>
    /// Profiling counters, added up only when Plugin.ProfileAI is set and cleared after each
    /// 8-second report.
    /// </summary>
    private int decisions;
    private int sights;
    private int routes;
    private int gazeTests;
    private int strikeTests;
    private long elapsed;
    private int state;
    private float enteredAt;
    /// <summary>
    /// Animator parameter names and types, filled in Start. Bool and Trigger read it without a null
    /// check, so they must not run before Start.
    /// </summary>
    private Dictionary<string, AnimatorControllerParameterType> parameters;
    private Dictionary<string, AudioClip> clips;
    /// <summary>
    /// Index-aligned with SoundNames. Configure fills it from the bundle, and entries for names
    /// starting with "@" stay null, so Start maps those names to no clip.
    /// </summary>
    [SerializeField] private AudioClip[] prefabClips;
    /// <summary>
    /// Parallel arrays: variantClips[i] is an extra numbered take of the sound named variantOf[i],
    /// which always ends in "1".
    /// </summary>
    [SerializeField] private AudioClip[] variantClips;
    [SerializeField] private string[] variantOf;
    /// <summary>
    /// For each sound name with extra takes, the list of clips to choose from. Its first entry is
    /// the original clip from prefabClips.
    /// </summary>
    private Dictionary<string, List<AudioClip>> variants;
    /// <summary>
    /// Index of the take last played for each name, so Sound never picks the same take twice in a
    /// row.
    /// </summary>
    private Dictionary<string, int> lastVariant;
    /// <summary>
    /// Player that the current attack aims at. BeginAttack sets it, and ContinueAttack or
    /// CancelPendingAttack clears it.
    /// </summary>
    protected PlayerControllerB Victim;
    /// <summary>
    /// True once the strike of the current attack has been checked or cancelled. ResolveAttack
    /// tests this flag so it deals damage at most once per attack.
    /// </summary>
    private bool resolvedAttack;
    /// <summary>
    /// Set in Start when a client joins while the creature is already dead. Update then skips
    /// base.Update for this replica.
    /// </summary>
    private bool receivedDeadReplica;
    /// <summary>
    /// Earliest time Go may request the same destination again while the existing path is partial
    /// or invalid.
    /// </summary>
    private float nextRouteRetry;
    /// <summary>
    /// Start point and start time of the current 3-second stall window, used by TrackProgress.
    /// </summary>
    private Vector3 stallOrigin;
    /// <summary>
    /// Position from the previous frame, used by MeasureSpeed.
    /// </summary>
    private Vector3 speedLastPosition;
    /// <summary>
    /// Time until which GivingUp reports true.
    /// </summary>
    private float stallSince;
    private float giveUpUntil;
    private bool stalled;
    private bool speedKnown;
    private float measuredSpeed;
    /// <summary>
    /// Time constant of the exponential smoothing in MeasureSpeed. Each frame the new reading gets
    /// the weight 1 - exp(-dt / 0.12), which is about 0.13 at 60 frames per second.
    /// </summary>
    private const float SpeedSmoothingTime = 0.12f;
    /// <summary>
    /// Tracks whether a partial path still moves the creature toward its target: the best distance
    /// so far, when it last improved, and which target it belongs to.
    /// </summary>
    private float partialAt;
    private float partialBest = float.MaxValue;
    private Vector3 partialTarget;
    /// <summary>
    /// Best remaining distance on a complete path and when it last dropped by more than a metre.
    /// RouteProgressing uses this.
    /// </summary>
    private float progressBest = float.MaxValue;
    private float progressAt = float.NegativeInfinity;

    /// <summary>
    /// Static, so all creatures share one door scan: whichever instance finds the timer expired
    /// rescans the scene for every creature, at most once every 5 seconds.
    /// </summary>
    private static float nextDoorScan;
    /// <summary>
    /// Parallel arrays: doorBoxes[i] is the NavMeshObstacle on doorCache[i], or null when that door
    /// has none.
    /// </summary>
    private static DoorLock[] doorCache = Array.Empty<DoorLock>();
    private static NavMeshObstacle[] doorBoxes = Array.Empty<NavMeshObstacle>();
    /// <summary>
    /// Limits the locked-door log to one line every 2 seconds, and the ownership reclaim to one
    /// attempt every half second.
    /// </summary>
    private float nextDoorLog;
    private float nextReclaim;

    /// <summary>
    /// Pace settings that LoadTuning can override: the cap switch, the held starting speed, how
    /// long that hold may last, and the acceleration time and floor.
    /// </summary>
    public bool governSpeeds = true;
    public float startSpeed = 0.5f;
    public float startGateMax = 1.2f;
    public float accelerationTime = 0.4f;
    public float minAcceleration = 4f;

    /// <summary>
    /// Clips last read from animator layer 0. They are compared by reference so the clip name is
    /// only read again when the clip changes.
    /// </summary>
    private AnimationClip nowRef;
    private AnimationClip nextRef;
    private bool inTransition;
    /// <summary>
    /// Lists reused by the animator clip queries each frame, so the queries do not allocate.
    /// </summary>
    private readonly List<AnimatorClipInfo> clipsNow = new(2);
    private readonly List<AnimatorClipInfo> clipsNext = new(2);
    private string nowName = string.Empty;
    private string nextName = string.Empty;
    /// <summary>
    /// Speed most recently asked for through SetAgentSpeed. -1 means none, and Halt sets it back to
    /// -1 so ApplyWantedSpeed stops pushing a speed.
    /// </summary>
    private float wantedSpeed = -1f;
    /// <summary>
    /// Time the start gate began holding the speed down. -1 means the gate is not running.
    /// </summary>
    private float gateSince = -1f;

    /// <summary>
    /// Lowest speed cap that Governed accepts. A cap computed below this is raised to it, and a
    /// warning is logged once.
    /// </summary>
    private const float MinimumCap = 0.5f;
    private bool capWarned;

    /// <summary>
    /// State of the hearing system: the next time a noise may be accepted, the start of the current
    /// investigation, its speed and target, and the place and time of the last noise accepted.
    /// </summary>
    private float nextHearing;
    private float investigateSince;
    private float investigateSpeedNow;
    private Vector3 heardPosition;
    private Vector3 investigateTarget;
    private bool investigating;
    private float heardTime = float.NegativeInfinity;
    /// <summary>
    /// Label set during DetectNoise and OnHeard, used only in the hearing log line. Overrides of
    /// OnHeard may change it.
    /// </summary>
    protected string HeardReaction = "ignore";

    /// <summary>
    /// Reasons counted during the last TryFindEscape call. EscapeReport prints them.
    /// </summary>
    private int escNoMesh;
    private int escSide;
    private int escPath;
    private int escNear;
    private int escLong;

    /// <summary>
    /// Variant of the attack pose. Only bit 0 is sent with the Attack state, and ReceivePose
    /// restores it on clients.
    /// </summary>
    protected int PoseVariant;
    /// <summary>
    /// Arm chosen by the previous ArmToward call, used to alternate when the victim is straight
    /// ahead.
    /// </summary>
    private int lastArm;
    /// <summary>
    /// Player being chased, kept only while the state is Chase. Sense compares against it to call
    /// OnTargetChanged.
    /// </summary>
    private PlayerControllerB chaseTarget;
    /// <summary>
    /// Force of the last hit taken, which HitEnemy stores before any other check on the hit.
    /// </summary>
    protected int LastHitForce;
    protected const float PitchLow = 0.9285714f;
    /// <summary>
    /// Audio sources in the children of the creature, by game object name, built on the first
    /// ChildSource call.
    /// </summary>
    private Dictionary<string, AudioSource> childSources;
    /// <summary>
    /// Names already logged by PlayRouted, and missing route sources (keys prefixed with "!")
    /// already warned about, so each is reported once.
    /// </summary>
    private HashSet<string> routeLogged;

    /// <summary>Patrouille, observation, retour à la bouche : sourd.</summary>
    public float HearingThreshold = 0.2f;

    /// <summary>Distance d'audition.</summary>
    public float HearingRange = 25f;

    /// <summary>Durée minimale entre deux bruits.</summary>
    public float HearingInterval = 0.5f;

    /// <summary>Au-delà de ce temps d'enquête, retour à la patrouille.</summary>
    public float InvestigateMax = 12f;

    /// <summary>Marche lente vers le lieu entendu.</summary>
    public float HearingSpeed = 1.5f;

    /// <summary>
    /// Subclass decision step. DoAIInterval calls it on the host only, after Sense, when the agent
    /// is on the NavMesh and the creature is not stunned.
    /// </summary>
    protected abstract void Think();
    /// <summary>
    /// Applies the visuals for a state on every peer. Start calls it with initial set to true, and
    /// ReceivePose calls it for each change.
    /// </summary>
    protected abstract void ApplyPose(int value, bool initial);

    protected int State => state;
    protected int PreviousState { get; private set; }
    /// <summary>
    /// Seconds since the last change of state. SetState resets it on the host, and ReceivePose
    /// resets it on clients.
    /// </summary>
    protected float StateAge => Time.time - enteredAt;
    protected PlayerControllerB SeenPlayer { get; private set; }
    protected float SinceSeen => Time.time - lastSeen;
    protected Vector3 LastPlayerPosition => lastPlayerPosition;
    /// <summary>
    /// True only on the spawned host that also owns the creature, once the vent exit animation has
    /// finished and while the creature is alive. Every host-only decision path checks it.
    /// </summary>
    protected bool DecisionsHere => IsSpawned && IsServer && IsOwner && ventAnimationFinished && !isEnemyDead;

    protected virtual float SenseRange => 32f;
    protected virtual float HalfFieldOfView => 80f;
    protected virtual float HitRange => 2.2f;
    protected virtual float AttackWindup => 0.55f;
    protected virtual float AttackLength => 1.2f;
    protected virtual int AttackDamage => 25;
    protected virtual CauseOfDeath DamageCause => CauseOfDeath.Mauling;
    protected virtual Vector3 DamageForce => Vector3.zero;
    protected virtual string[] SoundNames => Array.Empty<string>();

    /// <summary>Vitesse mesurée, lissée.</summary>
    protected float ShownSpeed => measuredSpeed;
    /// <summary>Faux tant que la mesure n'a pas d'intervalle de référence.</summary>
    protected bool SpeedKnown => speedKnown;

    /// <summary>
    /// True during the window set by GiveUp.
    /// </summary>
    protected bool GivingUp => Time.time < giveUpUntil;
    /// <summary>
    /// True when TrackProgress found the route stalled and Go has been called within the last
    /// second.
    /// </summary>
    protected bool RouteStalled => stalled && Time.time - lastGo <= 1f;
    /// <summary>
    /// True when the route is not stalled, Go was called within the last second, and the remaining
    /// distance on a complete path dropped by a metre within the last 2 seconds.
    /// </summary>
    protected bool RouteProgressing => !stalled && Time.time - lastGo <= 1f && Time.time - progressAt < 2f;

    /// <summary>
    /// Stops all movement through Halt and sets GivingUp for the given number of seconds. OnHeard
    /// ignores noises during that time.
    /// </summary>
    protected void GiveUp(float seconds = 4f)
    {
        giveUpUntil = Time.time + seconds;
        Halt();
    }

    /// <summary>
    /// Sets up a creature built in code: assigns the EnemyAI references, fixes the timing settings
    /// and loads the sound clips from the bundle. Start later reads the clip arrays filled here.
    /// </summary>
    internal void Configure(EnemyType type, NavMeshAgent nav, Animator animator, Transform look, AssetBundle bundle, int hp)
    {
        enemyType = type;
        agent = nav;
        eye = look;
        creatureAnimator = animator;
        creatureVoice = GetComponent<AudioSource>();
        creatureSFX = creatureVoice;
        enemyHP = hp;

        // AI tick every 0.17 s, a 1 s vent exit, and position sync to clients after 0.25 m of
        // movement or every 0.15 s of smoothing.
        AIIntervalTime = 0.17f;
        exitVentAnimationTime = 1f;
        syncMovementSpeed = 0.15f;
        updatePositionThreshold = 0.25f;
        // One behaviour state object for each index up to 10, so every state code can be used as
        // currentBehaviourStateIndex.
        enemyBehaviourStates = new EnemyBehaviourState[11];
        for (var i = 0; i < enemyBehaviourStates.Length; i++) enemyBehaviourStates[i] = new EnemyBehaviourState();

        var names = SoundNames;
        prefabClips = new AudioClip[names.Length];
        for (var i = 0; i < names.Length; i++)
        {
            // Names starting with "@" are not bundle assets. Their slot stays null, so Sound stays
            // silent for them, and no warning is logged.
            if (names[i].StartsWith("@", StringComparison.Ordinal)) continue;
            prefabClips[i] = bundle.LoadAsset<AudioClip>(names[i]);
            if (!prefabClips[i]) Plugin.Log.LogWarning($"{type.enemyName}: son « {names[i]} » absent du bundle (muet).");
        }
        // Le nom nu n'est complété par des variantes numérotées que s'il n'existe pas déjà
        // une version « 2 » déclarée.
        var extra = new List<AudioClip>();
        var extraOf = new List<string>();
        foreach (var name in names)
        {
            // Only names ending in a single "1" start a variant set. For example, with "growl1"
            // declared and no "growl2", it loads growl2, growl3 and so on up to growl8, and stops
            // at the first one missing. A name such as "hit11" is skipped.
            if (!name.EndsWith("1") || name.EndsWith("11")) continue;
            var key = name[..^1];
            if (names.Contains(key + "2")) continue;
            for (var n = 2; n <= 8; n++)
            {
                var clip = bundle.LoadAsset<AudioClip>(key + n);
                if (!clip) break;
                extra.Add(clip);
                extraOf.Add(name);
            }
        }
        variantClips = extra.ToArray();
        variantOf = extraOf.ToArray();
        // The count printed per name adds one for the original take.
        if (Plugin.ProfileAI && variantClips.Length > 0)
            Plugin.Log.LogInfo($"{type.enemyName}: {variantClips.Length} variantes de sons ({string.Join(", ", extraOf.Distinct().Select(n => n + " x" + (extraOf.Count(o => o == n) + 1)))})");
    }

    public override void Start()
    {
        base.Start();
        // When the object or this component carries DontSave, clears the hide flags on every child
        // object and component, including inactive ones.
        if ((gameObject.hideFlags & HideFlags.DontSave) != 0 || (hideFlags & HideFlags.DontSave) != 0)
        {
            var flags = gameObject.hideFlags;
            foreach (var child in GetComponentsInChildren<Transform>(true)) child.gameObject.hideFlags = HideFlags.None;
            foreach (var part in GetComponentsInChildren<Component>(true)) if (part) part.hideFlags = HideFlags.None;
            Plugin.Log.LogInfo($"{enemyType.enemyName} #{NetworkObjectId} drapeaux d objet {flags} retires " +
                               "(retrait de fin de manche)");
        }

        // A multiplier of zero or less is replaced by 1.
        if (openDoorSpeedMultiplier <= 0f) openDoorSpeedMultiplier = 1f;
        if (agent)
        {
            var before = agent.obstacleAvoidanceType;
            // A prefab with obstacle avoidance switched off gets medium quality avoidance, so the
            // agent steers around other agents.
            if (before == ObstacleAvoidanceType.NoObstacleAvoidance)
                agent.obstacleAvoidanceType = ObstacleAvoidanceType.MedQualityObstacleAvoidance;
            if (Plugin.ProfileAI)
                Plugin.Log.LogInfo($"{enemyType.enemyName} #{NetworkObjectId} evitement d obstacles prefab={before} -> {agent.obstacleAvoidanceType} rayon={agent.radius:F2} priorite={agent.avoidancePriority}");
        }

        // Maps each sound name to its clip by position. Dictionary.Add throws on a repeated key,
        // so SoundNames must not contain duplicates.
        clips = new Dictionary<string, AudioClip>(StringComparer.Ordinal);
        var list = soundList = SoundNames;
        // Stops at the shorter of the two arrays, so a clip array that is shorter than the name
        // list leaves the extra names unmapped.
        for (var i = 0; prefabClips != null && i < list.Length && i < prefabClips.Length; i++) clips.Add(list[i], prefabClips[i]);
        variants = new Dictionary<string, List<AudioClip>>(StringComparer.Ordinal);
        lastVariant = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; variantClips != null && variantOf != null && i < variantClips.Length && i < variantOf.Length; i++)
        {
            // A variant joins a pool only if its base name maps to a loaded clip. The pool is
            // created on the first variant, holding the original first.
            if (!variantClips[i] || !clips.TryGetValue(variantOf[i], out var original) || !original) continue;
            if (!variants.TryGetValue(variantOf[i], out var pool))
                variants[variantOf[i]] = pool = new List<AudioClip> { original };
            pool.Add(variantClips[i]);
        }

        parameters = new Dictionary<string, AnimatorControllerParameterType>(StringComparer.Ordinal);
        foreach (var p in creatureAnimator.parameters) parameters.Add(p.name, p.type);

        // Delays the first sense until after the vent exit, and staggers creatures by id. For
        // example, id 10 gives 10 % 7 = 3, and 3 × 0.027 adds 0.081 s, so creatures spawned
        // together do not all sense on the same tick.
        nextSense = Time.time + exitVentAnimationTime + (NetworkObjectId % 7) * 0.027f;
        nextReport = Time.time + 8f;
        enteredAt = Time.time;
        currentBehaviourState = enemyBehaviourStates[0];
        // Clients take their state from the replicated pose. The server starts from state 0.
        if (!IsServer)
        {
            state = pose.Value;
            // Le coup de grâce peut être arrivé avant la connexion : la réplique doit entrer
            // dans l'état mort sans attendre un changement de pose qui n'aura jamais lieu.
            if (state == Dead)
            {
                receivedDeadReplica = isEnemyDead = true;
                var scanNode = GetComponentInChildren<ScanNodeProperties>();
                if (scanNode && scanNode.TryGetComponent<Collider>(out var scanCollider)) scanCollider.enabled = false;
            }
        }
        // Keeps the EnemyAI state index in step with the state before the first pose is applied.
        currentBehaviourStateIndex = state;
        ApplyPose(pose.Value, true);
        if (Plugin.ProfileAI) Plugin.Log.LogInfo($"{enemyType.enemyName} #{NetworkObjectId} spawned (server={IsServer}, owner={IsOwner}).");
    }

    /// <summary>
    /// The order matters. MeasureSpeed runs before the speed is used, RefreshClips runs before
    /// ApplyWantedSpeed so the start gate sees this frame's clip, and OnSpeedMeasured runs last
    /// with both values fresh.
    /// </summary>
    public override void Update()
    {
        // A replica that joined already dead skips the base EnemyAI update.
        if (!receivedDeadReplica) base.Update();
        ReclaimOwnership();
        GuardLockedDoors();
        MeasureSpeed();
        RefreshClips();
        ApplyWantedSpeed();
        OnSpeedMeasured();
    }

    /// <summary>
    /// On the host, looks a short step ahead along the agent's intended heading. If that step
    /// crosses a locked door's obstacle box within 4 m, it stops the agent and drops its path so
    /// the next Go plans again.
    /// </summary>
    private void GuardLockedDoors()
    {
        if (!DecisionsHere || Ungoverned || !agent || !agent.enabled || !agent.isOnNavMesh || isEnemyDead) return;
        var now = Time.time;
        if (now >= nextDoorScan)
        {
            // The scan only runs when the shared timer has expired, so all instances together
            // search the scene for doors at most once every 5 seconds.
            nextDoorScan = now + 5f;
            doorCache = UnityEngine.Object.FindObjectsOfType<DoorLock>();
            doorBoxes = new NavMeshObstacle[doorCache.Length];
            for (var i = 0; i < doorCache.Length; i++)
                doorBoxes[i] = doorCache[i] ? doorCache[i].GetComponent<NavMeshObstacle>() : null;
        }
        var feet = transform.position;
        var heading = agent.desiredVelocity;
        heading.y = 0f;
        // No intended horizontal motion means nothing to block.
        if (heading.sqrMagnitude < 0.0001f) return;
        // The probe reaches 0.6 m beyond the agent radius. A radius of 0.5 puts the probe point
        // 1.1 m ahead of the feet.
        var reach = agent.radius + 0.6f;
        var ahead = feet + heading.normalized * reach;
        for (var i = 0; i < doorCache.Length; i++)
        {
            var door = doorCache[i];
            var box = doorBoxes[i];
            if (!door || !door.isLocked || !box || !box.enabled) continue;
            var center = box.transform.TransformPoint(box.center);
            // Doors whose centre is more than 4 m away (squared distance 16) are skipped before
            // the exact crossing test.
            if ((center - feet).sqrMagnitude > 16f || !StepCrossesDoor(box, center.y, feet, ahead, agent.radius)) continue;
            // Zeroing both route timers lets the next Go request a path at once instead of waiting
            // for the throttle.
            agent.velocity = Vector3.zero;
            if (agent.hasPath) agent.ResetPath();
            hasRoute = false;
            nextRoute = 0f;
            nextRouteRetry = 0f;
            if (Plugin.ProfileAI && now >= nextDoorLog)
            {
                nextDoorLog = now + 2f;
                Plugin.Log.LogInfo($"{enemyType.enemyName} #{NetworkObjectId} porte verrouillee #{door.NetworkObjectId} : pas bloque, route recalculee");
            }
            // One blocking door is enough, so the remaining doors are not checked this frame.
            return;
        }
    }

    /// <summary>
    /// Tests whether the segment from a to b passes through the door box. Both points are moved
    /// into the box's local space, the box's thinnest axis is taken as the door's facing, and the
    /// crossing point must fall within the other two half extents plus a margin.
    /// </summary>
    private static bool StepCrossesDoor(NavMeshObstacle box, float height, Vector3 a, Vector3 b, float margin)
    {
        // Both points are moved to the height of the box centre, so the creature's foot height
        // cannot make it miss the box.
        a.y = b.y = height;
        var tf = box.transform;
        var scale = tf.lossyScale;
        var size = new Vector3(Mathf.Abs(box.size.x * scale.x), Mathf.Abs(box.size.y * scale.y), Mathf.Abs(box.size.z * scale.z));
        // Picks the axis with the smallest world size. A box sized (2, 3, 0.2) gives axis 2.
        var axis = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
        var p = tf.InverseTransformPoint(a) - box.center;
        var q = tf.InverseTransformPoint(b) - box.center;
        float u = p[axis], v = q[axis];
        // Points on the same side give u × v > 0, so there is no crossing. Almost equal values
        // mean a step with no length along the facing axis.
        if (u * v > 0f || Mathf.Abs(u - v) < 1e-6f) return false;
        // Fraction of the step where it crosses the door plane. For u = 0.3 and v = -0.1 the
        // fraction is 0.3 / 0.4 = 0.75.
        var hit = Vector3.Lerp(p, q, u / (u - v));
        var half = box.size * 0.5f;
        for (var i = 0; i < 3; i++)
        {
            if (i == axis) continue;
            var len = Mathf.Abs(scale[i]);
            // The extents come from box.size, which is in local units, so the world margin is
            // divided by the axis scale. A margin of 0.5 at scale 2 adds 0.25 local units.
            if (Mathf.Abs(hit[i]) > half[i] + (len > 0.0001f ? margin / len : 0f)) return false;
        }
        return true;
    }

    /// <summary>
    /// Lowers the sync threshold to 0.01 m for a single SyncPositionToClients call, so even a tiny
    /// offset is sent, then restores it.
    /// </summary>
    protected void ForcePositionSync()
    {
        if (!IsSpawned || !IsOwner) return;
        var threshold = updatePositionThreshold;
        updatePositionThreshold = 0.01f;
        SyncPositionToClients();
        updatePositionThreshold = threshold;
    }

    /// <summary>
    /// When the server has lost ownership of a live creature, takes it back at most every half
    /// second. It also tells clients the host's player slot, so EnemyAI agrees on who controls the
    /// creature.
    /// </summary>
    private void ReclaimOwnership()
    {
        if (!IsSpawned || !IsServer || IsOwner || isEnemyDead || Time.time < nextReclaim
            || !NetworkManager || NetworkManager.ShutdownInProgress) return;
        nextReclaim = Time.time + 0.5f;
        var previous = NetworkObject.OwnerClientId;
        NetworkObject.ChangeOwnership(NetworkManager.ServerClientId);
        if (StartOfRound.Instance && StartOfRound.Instance.ClientPlayerList.TryGetValue(NetworkManager.ServerClientId, out var slot))
        {
            currentOwnershipOnThisClient = slot;
            ChangeEnemyOwnerClientRpc(slot);
        }
        Plugin.Log.LogInfo($"{enemyType.enemyName} #{NetworkObjectId} propriete reprise par l hote (etait client {previous})");
    }

    internal void LoadTuningNow() => LoadTuning();

    /// <summary>
    /// Reads the pace settings from the plugin tuning, passing each current value to the lookup.
    /// Overrides can add their own settings.
    /// </summary>
    protected virtual void LoadTuning()
    {
        governSpeeds = Plugin.TuneFlag("Allures.Plafonner", governSpeeds);
        startSpeed = Plugin.Tune("Allures.VitesseDemarrage", startSpeed);
        startGateMax = Plugin.Tune("Allures.DemarrageMax", startGateMax);
        accelerationTime = Plugin.Tune("Allures.TempsAcceleration", accelerationTime);
    }

    /// <summary>Vitesse au-delà de laquelle l'allure ne croît plus.</summary>
    protected virtual float SpeedCap => float.PositiveInfinity;

    /// <summary>
    /// When true, the speed cap, the start gate and the locked-door guard are all bypassed.
    /// </summary>
    protected virtual bool Ungoverned => false;

    /// <summary>
    /// When true, Governed holds the speed at startSpeed while the current clip is not a moving
    /// clip.
    /// </summary>
    protected virtual bool StartGate => false;

    /// <summary>Vrai pour un clip sur lequel l'animation déplace d'elle-même la créature.</summary>
    protected virtual bool IsMovingClip(string clip) => true;

    /// <summary>
    /// Acceleration needed to reach the target speed in accelerationTime, never below
    /// minAcceleration. For example, speed 3 with time 0.4 gives 7.5, while speed 1 gives 2.5,
    /// raised to 4.
    /// </summary>
    protected virtual float AccelerationFor(float speed) =>
        Mathf.Max(minAcceleration, speed / Mathf.Max(0.05f, accelerationTime));

    /// <summary>Clip de l'état courant.</summary>
    protected string ClipNow => nowName;

    /// <summary>Clip du fondu en cours, vide hors transition.</summary>
    protected string ClipNext => inTransition ? nextName : string.Empty;

    /// <summary>
    /// Matches the current clip, or the clip being faded into during a transition.
    /// </summary>
    protected bool ClipIs(string name) => nowName == name || (inTransition && nextName == name);

    /// <summary>
    /// Reads the clips playing on animator layer 0 into the cached names, and clears them when the
    /// animator is not ready. The name of the clip being faded into stays stored after the fade
    /// ends, but ClipNext and ClipIs hide it.
    /// </summary>
    private void RefreshClips()
    {
        if (!creatureAnimator || !creatureAnimator.isInitialized || creatureAnimator.layerCount == 0)
        {
            nowRef = nextRef = null;
            nowName = nextName = string.Empty;
            inTransition = false;
            return;
        }
        creatureAnimator.GetCurrentAnimatorClipInfo(0, clipsNow);
        var now = clipsNow.Count > 0 ? clipsNow[0].clip : null;
        if (now != nowRef)
        {
            nowRef = now;
            nowName = now ? now.name : string.Empty;
        }
        inTransition = creatureAnimator.IsInTransition(0);
        if (!inTransition) return;
        creatureAnimator.GetNextAnimatorClipInfo(0, clipsNext);
        var next = clipsNext.Count > 0 ? clipsNext[0].clip : null;
        if (next == nextRef) return;
        nextRef = next;
        nextName = next ? next.name : string.Empty;
    }

    /// <summary>
    /// Returns the speed to give the agent and, through target, the capped speed without the start
    /// gate, which SetAgentSpeed uses for acceleration. For example, with cap 3, a request of 5 and
    /// the gate active, the agent gets 0.5 while acceleration is sized for 3.
    /// </summary>
    private float Governed(float speed, out float target)
    {
        target = speed;
        if (!governSpeeds || Ungoverned)
        {
            gateSince = -1f;
            return speed;
        }
        var cap = SpeedCap;
        // Caps below 0.5 come from bad stride or cadence data. The warning is logged only once per
        // creature.
        if (cap < MinimumCap)
        {
            if (!capWarned)
            {
                capWarned = true;
                Plugin.Log.LogWarning($"{enemyType.enemyName} #{NetworkObjectId} : plafond d'allure {cap:F2} m/s invalide (foulée ou cadence max <= 0), plancher {MinimumCap:F1} m/s appliqué.");
            }
            cap = MinimumCap;
        }
        if (speed > cap) target = speed = cap;
        if (StartGate && creatureAnimator && creatureAnimator.isInitialized)
        {
            // A moving clip ends the gate, so the hold timer starts again the next time a clip
            // that is not a moving clip plays.
            if (IsMovingClip(nowName)) gateSince = -1f;
            else
            {
                var now = Time.time;
                if (gateSince < 0f) gateSince = now;
                // The hold lasts at most startGateMax seconds, then full speed applies even if the
                // animator never reaches a moving clip.
                if (now - gateSince <= startGateMax && speed > startSpeed) speed = startSpeed;
            }
        }
        return speed;
    }

    /// <summary>
    /// Remembers the request so ApplyWantedSpeed can apply it again each frame.
    /// </summary>
    private void SetAgentSpeed(float speed)
    {
        wantedSpeed = speed;
        agent.speed = Governed(speed, out var comfortable);
        agent.acceleration = AccelerationFor(comfortable);
    }

    /// <summary>
    /// Réapplique l'allure au tout dernier moment de la trame.
    /// </summary>
    private void ApplyWantedSpeed()
    {
        // Applies the cap and start gate every frame, so they follow clip changes between AI
        // ticks. It is skipped after Halt and while the agent is stopped.
        if (wantedSpeed >= 0f && DecisionsHere && agent && agent.enabled && agent.isOnNavMesh
            && !agent.isStopped)
            SetAgentSpeed(wantedSpeed);
    }

    /// <summary>
    /// Cadence de lecture du clip d'allure sur la vitesse mesurée, sans quoi la jambe tourne
    /// dans le vide dès que l'agent freine.
    /// </summary>
    protected void FollowStride(float stride, bool moving, float maxCadence, float minCadence = 1f)
    {
        if (!SpeedKnown || !creatureAnimator || !creatureAnimator.isInitialized) return;
        var wanted = moving && !isEnemyDead
            ? Mathf.Clamp(ShownSpeed / stride, minCadence, maxCadence)
            : 1f;
        // Only writes the playback speed when it changes by more than 0.01.
        if (Mathf.Abs(creatureAnimator.speed - wanted) > 0.01f) creatureAnimator.speed = wanted;
    }

    /// <summary>Point du rappel de <see cref="MeasureSpeed"/>.</summary>
    protected virtual void OnSpeedMeasured() { }

    /// <summary>
    /// Smoothed horizontal speed from frame-to-frame position change. The first frame, and any
    /// frame with no elapsed time, only records the position.
    /// </summary>
    private void MeasureSpeed()
    {
        var dt = Time.deltaTime;
        var here = transform.position;
        if (!speedKnown || dt <= 0f)
        {
            speedLastPosition = here;
            speedKnown = true;
            return;
        }
        var step = here - speedLastPosition;
        speedLastPosition = here;
        step.y = 0f;
        // Exponential smoothing that does not depend on frame rate: the weight grows with dt, so
        // slow and fast frames blend toward the reading at the same real-time pace.
        measuredSpeed = Mathf.Lerp(measuredSpeed, step.magnitude / dt,
            1f - Mathf.Exp(-dt / SpeedSmoothingTime));
    }

    /// <summary>
    /// Netcode setup: the pose variable must be initialized, named and added to the tracked fields
    /// before the base class runs its own setup.
    /// </summary>
    protected override void __initializeVariables()
    {
        pose.Initialize(this);
        __nameNetworkVariable(pose, "pose");
        NetworkVariableFields.Add(pose);
        base.__initializeVariables();
    }

    /// <summary>
    /// Links each message id to its static handler, using the same ids the senders use.
    /// </summary>
    protected override void __initializeRpcs()
    {
        __registerRpc(StateMessage, ReceivePose, "CreaturePose");
        __registerRpc(DamageMessage, ReceiveDamage, "CreatureDamage");
        __registerRpc(InteractMessage, ReceiveInteraction, "CreatureInteraction");
        __registerRpc(SoundSignalMessage, ReceiveSoundSignal, "CreatureSoundSignal");
        __registerRpc(EffectMessage, ReceiveEffect, "CreatureEffect");
        base.__initializeRpcs();
    }

    /// <summary>
    /// Host AI tick. While stunned it only cancels the attack and stops, and otherwise it runs
    /// Sense on its own timer and then Think. The base tick runs either way, followed by optional
    /// profiling.
    /// </summary>
    public override void DoAIInterval()
    {
        if (!DecisionsHere) return;
        var profile = Plugin.ProfileAI ? Stopwatch.GetTimestamp() : 0;
        var now = Time.time;
        if (agent.enabled && agent.isOnNavMesh)
        {
            // While stunned, the pending strike is cancelled and movement stopped on every tick,
            // and Sense and Think do not run.
            if (stunNormalizedTimer >= 0f || stunnedIndefinitely > 0)
            {
                CancelPendingAttack();
                Halt();
                OnStunnedHost();
            }
            else
            {
                // Senses every 0.36 s while searching or resting, and every 0.22 s in other
                // states.
                if (now >= nextSense) { Sense(); nextSense = now + (State is Search or Rest ? 0.36f : 0.22f); }
                Think();
            }
        }
        base.DoAIInterval();

        if (!Plugin.ProfileAI) return;
        elapsed += Stopwatch.GetTimestamp() - profile;
        decisions++;
        if (now >= nextReport)
        {
            // Stopwatch ticks are converted to milliseconds using Stopwatch.Frequency.
            Plugin.Log.LogInfo($"{enemyType.enemyName} #{NetworkObjectId} / 8s: {decisions} ticks, {sights} sight, {gazeTests} gaze, {strikeTests} melee raycasts, {routes} destination requests, {elapsed * 1000.0 / Stopwatch.Frequency:F2} ms in AI ticks. {VisualStatus()}");
            nextReport = now + 8f;
            elapsed = decisions = sights = routes = gazeTests = strikeTests = 0;
        }
    }

    /// <summary>Emplacement du dernier bruit accepté.</summary>
    protected Vector3 HeardPosition => heardPosition;

    protected float SinceHeard => Time.time - heardTime;

    protected bool Investigating => investigating;

    protected virtual float EffectiveHearingThreshold => HearingThreshold;

    /// <summary>
    /// Threshold and speed come from the caller as defaults. Range, interval and investigation time
    /// use the current fields as defaults.
    /// </summary>
    protected void LoadHearing(string section, float threshold, float speed)
    {
        HearingThreshold = Plugin.Gameplay<float>(section, "Ouie.Seuil", threshold);
        HearingRange = Plugin.Gameplay<float>(section, "Ouie.Portee", HearingRange);
        HearingInterval = Plugin.Gameplay<float>(section, "Ouie.Intervalle", HearingInterval);
        InvestigateMax = Plugin.Gameplay<float>(section, "Ouie.EnqueteMax", InvestigateMax);
        HearingSpeed = Plugin.Gameplay<float>(section, "Ouie.VitesseEnquete", speed);
    }

    /// <summary>
    /// Host hearing. It rejects noises during the cooldown, noises with one reserved id, and all
    /// noises when the threshold is 5 or more. It then applies distance falloff, a cheap pre-check,
    /// and halving for a blocking wall before calling OnHeard.
    /// </summary>
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0,
        int noiseID = 0)
    {
        var now = Time.time;
        if (!DecisionsHere || now < nextHearing || noiseID == 941 || HearingThreshold >= 5f) return;
        var self = transform.position;
        var gap = noisePosition - self;
        var distanceSq = gap.sqrMagnitude;
        // Noises closer than 2.5 m or beyond HearingRange are ignored.
        if (distanceSq < 2.5f * 2.5f || distanceSq > HearingRange * HearingRange) return;
        var distance = Mathf.Sqrt(distanceSq);
        // Linear falloff to zero at the edge of the range. For example, loudness 0.8 at 10 m with
        // range 25 gives 0.8 × 0.6 = 0.48.
        var loudness = noiseLoudness * (1f - distance / HearingRange);
        var threshold = EffectiveHearingThreshold;
        // Noises under half the threshold are dropped before the raycast and do not start the
        // cooldown.
        if (loudness < threshold * 0.5f) return;
        nextHearing = now + HearingInterval;
        // Mur interposé : audition assourdie.
        if (Physics.Linecast(eye.position, noisePosition + Vector3.up * 1.2f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            loudness *= 0.5f;
        if (loudness < threshold) return;
        heardPosition = noisePosition;
        heardTime = now;
        // Reset before OnHeard, so the log shows the label that OnHeard or an override sets.
        HeardReaction = "ignore";
        OnHeard(noisePosition, loudness);
        if (Plugin.ProfileAI)
            Plugin.Log.LogInfo($"{enemyType.enemyName} #{NetworkObjectId} entend force={loudness:F2} dist={distance:F1} reaction={HeardReaction}");
    }

    /// <summary>Par défaut une enquête lente.</summary>
    protected virtual void OnHeard(Vector3 position, float loudness)
    {
        if (State != Search || IsStunnedNow || GivingUp)
        {
            HeardReaction = "ignore-etat";
            return;
        }
        BeginInvestigation(position, HearingSpeed);
        HeardReaction = "enquete";
    }

    private bool IsStunnedNow => stunNormalizedTimer >= 0f || stunnedIndefinitely > 0;

    /// <summary>
    /// Starts an investigation or moves its target. investigateSince is only set at the start, so
    /// InvestigateMax counts from the first noise even when later noises retarget the walk.
    /// </summary>
    protected void BeginInvestigation(Vector3 target, float speed)
    {
        if (!investigating)
        {
            investigating = true;
            investigateSince = Time.time;
        }
        investigateTarget = target;
        investigateSpeedNow = speed;
    }

    /// <summary>
    /// Moves toward the investigated spot. It ends the investigation and returns false when the
    /// state is no longer Search, InvestigateMax has passed, a player is seen, the route has
    /// stalled, or the creature is within 1.8 m horizontally.
    /// </summary>
    protected bool TryInvestigate()
    {
        if (!investigating) return false;
        var gap = investigateTarget - transform.position;
        gap.y = 0f;
        if (State != Search || Time.time - investigateSince > InvestigateMax || SeenPlayer || RouteStalled
            || gap.sqrMagnitude < 1.8f * 1.8f)
        {
            investigating = false;
            return false;
        }
        Go(investigateTarget, investigateSpeedNow);
        return true;
    }

    /// <summary>
    /// Reacts to a stun on the host as soon as it is applied, instead of waiting for the next AI
    /// tick.
    /// </summary>
    public override void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        base.SetEnemyStunned(setToStunned, setToStunTime, setStunnedByPlayer);
        if (DecisionsHere && setToStunned && stunNormalizedTimer > 0f)
        {
            CancelPendingAttack();
            if (agent.enabled && agent.isOnNavMesh) Halt();
            OnStunnedHost();
        }
    }

    protected virtual void OnStunnedHost() { }

    /// <summary>
    /// Marks the strike as done so ResolveAttack deals no damage, and clears the victim.
    /// </summary>
    protected void CancelPendingAttack()
    {
        resolvedAttack = true;
        Victim = null;
    }

    /// <summary>
    /// Chooses the closest targetable player within SenseRange who is inside the view cone and has
    /// a clear line from the eye. It keeps the previous target unless another is clearly closer,
    /// and updates the last seen time and position.
    /// </summary>
    private void Sense()
    {
        PlayerControllerB nearest = null;
        PlayerControllerB kept = null;
        var rangeSq = SenseRange * SenseRange;
        var nearestSq = rangeSq;
        var keptSq = 0f;
        var round = StartOfRound.Instance;
        var players = round.allPlayerScripts;
        var eyePosition = eye.position;
        // The cone is compared as a cosine, so the dot product test needs no square root of the
        // angle.
        var cone = Mathf.Cos(HalfFieldOfView * Mathf.Deg2Rad);
        var previous = SeenPlayer;
        foreach (var player in players)
        {
            if (!CanTarget(player)) continue;
            var gap = player.gameplayCamera.transform.position - eyePosition;
            var distanceSq = gap.sqrMagnitude;
            var isPrevious = player == previous;
            // Other players must beat the nearest one found so far. The previous target is tested
            // against the full range, so it can still be kept.
            if (distanceSq >= (isPrevious ? rangeSq : nearestSq)) continue;
            // Players within 2.5 m (squared 6.25) are seen in any direction. Beyond that, the
            // check dot(forward, gap) ≥ cos × |gap| keeps only players inside the cone.
            if (distanceSq > 6.25f && Vector3.Dot(eye.forward, gap) < cone * Mathf.Sqrt(distanceSq)) continue;
            sights++;
            // The linecast runs only on players that passed the cheaper checks. The sights counter
            // records how many.
            if (Physics.Linecast(eyePosition, eyePosition + gap, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
            if (isPrevious)
            {
                kept = player;
                keptSq = distanceSq;
            }
            if (distanceSq < nearestSq)
            {
                nearest = player;
                nearestSq = distanceSq;
            }
        }
        // La cible déjà vue est gardée tant qu'une autre n'est pas nettement plus proche.
        if (kept && nearest != kept && nearestSq >= keptSq * 0.64f && Mathf.Sqrt(keptSq) - Mathf.Sqrt(nearestSq) < 3f)
            nearest = kept;
        SeenPlayer = nearest;
        // The chase target is tracked only in Chase. When Sense switches to a new player during a
        // chase, it calls OnTargetChanged.
        if (State != Chase) chaseTarget = null;
        else if (nearest)
        {
            if (chaseTarget && nearest != chaseTarget)
            {
                if (Plugin.ProfileAI)
                    Plugin.Log.LogInfo($"{enemyType.enemyName} #{NetworkObjectId} cible changee : ancienne {(kept ? $"vue a {Mathf.Sqrt(keptSq):F1} m" : "plus vue")}, nouvelle a {Mathf.Sqrt(nearestSq):F1} m");
                OnTargetChanged(nearest);
            }
            chaseTarget = nearest;
        }
        // When nobody is seen, the last seen time and position are left as they were, so SinceSeen
        // keeps growing.
        if (!nearest) return;
        lastSeen = Time.time;
        lastPlayerPosition = nearest.transform.position;
    }

    protected void NoteSeen(PlayerControllerB player)
    {
        if (!player) return;
        lastSeen = Time.time;
        lastPlayerPosition = player.transform.position;
    }

    protected bool CanTarget(PlayerControllerB player) =>
        player && player.gameplayCamera && PlayerIsTargetable(player, false, false, true);

    protected bool InRange(PlayerControllerB player, float range) =>
        CanTarget(player) && (player.transform.position - transform.position).sqrMagnitude <= range * range;

    /// <summary>
    /// Range check on the body positions, then a clear line from the eye to the player's camera.
    /// </summary>
    protected bool CanStrike(PlayerControllerB player, float range)
    {
        if (!InRange(player, range)) return false;
        strikeTests++;
        return !Physics.Linecast(eye.position, player.gameplayCamera.transform.position,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Within 28 m, uses the player's own line-of-sight check toward this creature's eye.
    /// </summary>
    protected bool IsWatchedBy(PlayerControllerB player)
    {
        if (!InRange(player, 28f)) return false;
        gazeTests++;
        return player.HasLineOfSightToPosition(eye.position, 65f, 29, -1f, -1);
    }

    /// <summary>
    /// Starts the base search routine from the current position, dropping any route set by Go. If a
    /// patrol is already running, only the speed is updated.
    /// </summary>
    protected void Patrol(float speed)
    {
        agent.isStopped = false;
        SetAgentSpeed(speed);
        if (patrol.inProgress) return;
        if (hasRoute) agent.ResetPath();
        hasRoute = false;
        StartSearch(transform.position, patrol);
    }

    /// <summary>
    /// Like Halt, but also zeroes the agent's velocity so it stops at once instead of slowing down.
    /// </summary>
    protected void Brake()
    {
        Halt();
        if (agent.enabled && agent.isOnNavMesh) agent.velocity = Vector3.zero;
    }

    /// <summary>
    /// Stops all movement: ends the patrol, drops the path, resets the route throttle and stall
    /// state, clears the requested speed and the start gate, and stops the agent. The caller must
    /// make sure the agent is on the NavMesh.
    /// </summary>
    protected void Halt()
    {
        StopPatrol();
        if (hasRoute) agent.ResetPath();
        hasRoute = false;
        nextRoute = 0f;
        stalled = false;
        lastGo = float.NegativeInfinity;
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = false;
        wantedSpeed = -1f;
        gateSince = -1f;
        agent.isStopped = true;
    }

    private void StopPatrol()
    {
        if (patrol.inProgress) StopSearch(patrol, false);
    }

    /// <summary>
    /// Moves toward a point at a speed. It asks for a new path at most every 0.36 s and keeps a
    /// working path to the same spot. It tries the NavMesh within 2 m and then 5 m of the point,
    /// and stops the agent if neither gives a route and no usable path remains.
    /// </summary>
    protected void Go(Vector3 position, float speed)
    {
        StopPatrol();
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = false;
        agent.isStopped = false;
        SetAgentSpeed(speed);
        TrackProgress(position);
        // A destination within 0.9 m (squared 0.81) of the last request counts as the same route.
        var sameRoute = hasRoute && (position - lastRoute).sqrMagnitude < 0.81f;
        if (Time.time < nextRoute
            || sameRoute && (agent.pathPending || agent.hasPath && agent.pathStatus == NavMeshPathStatus.PathComplete)) return;
        // The same destination with a partial or failed path is retried only every 1.15 s.
        if (sameRoute && Time.time < nextRouteRetry) return;
        nextRoute = Time.time + 0.36f;
        nextRouteRetry = Time.time + 1.15f;
        lastRoute = position;
        routes++;
        if ((TrySampleRoute(position, 2f, out var point) || TrySampleRoute(position, 5f, out point)) && agent.SetDestination(point))
        {
            hasRoute = true;
            return;
        }
        // If sampling or SetDestination fails but a pending or complete path exists, the agent
        // keeps following it. Otherwise it stops.
        if (agent.pathPending || agent.hasPath && agent.pathStatus == NavMeshPathStatus.PathComplete) return;
        if (agent.hasPath) agent.ResetPath();
        agent.isStopped = true;
    }

    /// <summary>
    /// Tracks movement for each Go call. A gap of more than one second starts a new window.
    /// Partial-path improvement and complete-path remaining distance are both tracked, and every 3
    /// s it decides whether the route has stalled.
    /// </summary>
    private void TrackProgress(Vector3 position)
    {
        var now = Time.time;
        var here = transform.position;
        if (now - lastGo > 1f)
        {
            stallOrigin = here;
            stallSince = now;
            stalled = false;
            partialBest = float.MaxValue;
            partialAt = now;
            partialTarget = position;
            progressAt = float.NegativeInfinity;
            progressBest = float.MaxValue;
        }
        lastGo = now;
        var distance = (position - here).magnitude;
        // The partial-path timer restarts whenever the path is not partial, the distance improved
        // by more than 1 m, or the target moved by more than 3 m (squared 9).
        if (!agent.pathPending
            && (!agent.hasPath || agent.pathStatus != NavMeshPathStatus.PathPartial || distance < partialBest - 1f
                || (position - partialTarget).sqrMagnitude > 9f))
        {
            partialBest = distance;
            partialAt = now;
            partialTarget = position;
        }
        if (!agent.pathPending && agent.hasPath && agent.pathStatus == NavMeshPathStatus.PathComplete)
        {
            var remaining = agent.remainingDistance;
            if (!float.IsInfinity(remaining) && !float.IsNaN(remaining))
            {
                // Progress needs a 1 m gain. A jump of more than 3 m above the best distance means
                // the path changed, so the best distance is raised again.
                if (remaining < progressBest - 1f)
                {
                    progressBest = remaining;
                    progressAt = now;
                }
                else if (remaining > progressBest + 3f) progressBest = remaining;
            }
        }
        if (now - stallSince < 3f) return;
        var moved = here - stallOrigin;
        var left = position - here;
        moved.y = 0f;
        // Stalled means less than 1 m of horizontal movement in 3 s, or more than 4 s on a partial
        // path without gain, while the target is still beyond HitRange. With HitRange 2.2, a
        // target 2 m away never counts as stalled.
        stalled = (moved.sqrMagnitude < 1f || now - partialAt > 4f) && left.sqrMagnitude > HitRange * HitRange;
        stallOrigin = here;
        stallSince = now;
    }

    /// <summary>
    /// Samples only the NavMesh areas this agent can walk. destination is set to the hit position
    /// even when nothing is found, so callers must check the result.
    /// </summary>
    protected bool TrySampleRoute(Vector3 position, float radius, out Vector3 destination)
    {
        var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
        var found = NavMesh.SamplePosition(position, out var hit, radius, filter);
        destination = hit.position;
        return found;
    }

    /// <summary>Cherche un dégagement loin de la menace : la raison de l'échec se lit dans
    /// <see cref="EscapeReport"/>.</summary>
    protected bool TryFindEscape(Vector3 direction, Vector3 threat, out Vector3 destination, float maxLength = 35f)
    {
        retreatPath ??= new NavMeshPath();
        escNoMesh = escSide = escPath = escNear = escLong = 0;
        var here = transform.position;
        var radii = new[] { 13f, 8f };
        foreach (var radius in radii)
        {
            for (var i = 0; i < 5; i++)
            {
                // The turn angles come out as 0, 42, -42, 84 and -84 degrees, because integer
                // division pairs i = 1 and 2, and i = 3 and 4.
                var angle = i == 0 ? 0f : (i + 1) / 2 * (i % 2 == 1 ? 42f : -42f);
                var offset = Quaternion.Euler(0f, angle, 0f) * direction.normalized * radius;
                if (!TrySampleRoute(here + offset, 3f, out destination)) escNoMesh++;
                else if (GoodEscape(destination, threat, maxLength, 2.5f)) return true;
            }
        }
        // Node candidates must be at least 4 m farther from the threat than the creature, within
        // 1.5 m in height and 30 m away. They are ranked by distance from the threat minus half
        // the distance to reach them, and each gets a detour allowance of 4.
        var nodes = allAINodes;
        if (nodes != null)
        {
            var mine = Flat(here - threat);
            var tried = 0;
            foreach (var node in nodes
                         .Where(n => n && Flat(n.transform.position - threat) >= mine + 4f
                                       && Mathf.Abs(n.transform.position.y - here.y) <= 1.5f
                                       && Flat(n.transform.position - here) <= 30f)
                         .OrderByDescending(n => Flat(n.transform.position - threat) - 0.5f * Flat(n.transform.position - here)))
            {
                if (++tried > 10) break;
                if (TrySampleRoute(node.transform.position, 1.5f, out destination) && GoodEscape(destination, threat, maxLength, 4f))
                    return true;
            }
        }
        // On failure, destination is the current position.
        destination = here;
        return false;
    }

    private static float Flat(Vector3 v)
    {
        v.y = 0f;
        return v.magnitude;
    }

    /// <summary>
    /// Point at a given path length along a corner list. For example, corners (0,0,0), (4,0,0) and
    /// (4,0,6) at distance 7 give (4,0,3). A distance past the end returns the last corner, and an
    /// empty list returns zero.
    /// </summary>
    private static Vector3 PointAlong(Vector3[] corners, float distance)
    {
        for (var i = 1; i < corners.Length; i++)
        {
            var leg = Vector3.Distance(corners[i - 1], corners[i]);
            if (distance <= leg) return Vector3.Lerp(corners[i - 1], corners[i], leg > 0.001f ? distance / leg : 1f);
            distance -= leg;
        }
        return corners.Length == 0 ? Vector3.zero : corners[corners.Length - 1];
    }

    /// <summary>
    /// Checks an escape point in order, counting the reason for each rejection: same floor and
    /// gaining 4 m on the threat, a complete path, no sample along the path passing near the
    /// threat, and a path that is not too long.
    /// </summary>
    private bool GoodEscape(Vector3 destination, Vector3 threat, float maxLength, float detour = 2.5f)
    {
        var here = transform.position;
        if (Mathf.Abs(destination.y - here.y) > 1.5f || Flat(destination - threat) < Flat(here - threat) + 4f)
        {
            escSide++;
            return false;
        }
        if (!agent.CalculatePath(destination, retreatPath) || retreatPath.status != NavMeshPathStatus.PathComplete)
        {
            escPath++;
            return false;
        }
        var corners = retreatPath.corners;
        // Required distance from the threat along the path, the current distance minus 0.3,
        // clamped to between 1.5 and 2.5 m. A threat 2 m away gives 1.7.
        var clearance = Mathf.Min(2.5f, Mathf.Max(1.5f, Flat(here - threat) - 0.3f));
        var length = 0f;
        for (var i = 1; i < corners.Length; i++)
        {
            var from = corners[i - 1];
            var leg = corners[i] - from;
            var legLength = leg.magnitude;
            // Samples each leg every 0.5 m. The first 1.2 m of the whole path is skipped, since
            // the creature starts close to the threat.
            for (var along = 0f; along <= legLength; along += 0.5f)
            {
                if (length + along < 1.2f) continue;
                if (Flat(from + leg * (legLength > 0.001f ? along / legLength : 0f) - threat) < clearance)
                {
                    escNear++;
                    return false;
                }
            }
            length += legLength;
        }
        // The path must be at most 35 m and at most detour times the straight distance, which is
        // taken as at least 1. A point 10 m away with detour 2.5 allows 25 m.
        var good = length <= 35f && length <= detour * Mathf.Max(1f, Vector3.Distance(here, destination));
        // A path longer than maxLength is still accepted if the point at maxLength is already 3 m
        // farther from the threat than the creature is now.
        if (good && length > maxLength)
            good = Flat(PointAlong(corners, maxLength) - threat) >= Flat(here - threat) + 3f;
        if (!good) escLong++;
        return good;
    }

    protected string EscapeReport =>
        $"hors-maillage={escNoMesh} trop-pres-ou-etage={escSide} chemin-incomplet={escPath} frole-la-menace={escNear} trop-long={escLong}";

    /// <summary>
    /// Turns horizontally toward the player by at most 42 degrees per call.
    /// </summary>
    protected void Face(PlayerControllerB player)
    {
        if (!player) return;
        var gap = player.transform.position - transform.position;
        gap.y = 0f;
        if (gap.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(gap), 42f);
    }

    /// <summary>
    /// Steps forward to about 0.65 × HitRange from the player, at most maximumStep. With HitRange
    /// 2.2 and the player 3 m away, the step is 3 − 1.43 = 1.57 m. Steps of 0.2 m or less are
    /// skipped.
    /// </summary>
    protected void ShortLunge(PlayerControllerB player, float maximumStep, float speed)
    {
        if (!CanTarget(player)) return;
        var gap = player.transform.position - transform.position;
        gap.y = 0f;
        var step = Mathf.Min(maximumStep, gap.magnitude - HitRange * 0.65f);
        if (step > 0.2f) Go(transform.position + gap.normalized * step, speed);
    }

    protected bool NetLive => IsSpawned && IsServer && NetworkManager && !NetworkManager.ShutdownInProgress;

    /// <summary>
    /// Changes state locally and, when the network is up, writes the pose variable and sends the
    /// new state to clients and host. Leaving Search ends any investigation, and the stall tracking
    /// restarts.
    /// </summary>
    protected void SetState(int next)
    {
        if (state == next) return;
        PreviousState = state;
        state = next;
        currentBehaviourStateIndex = next;
        enteredAt = Time.time;
        if (next != Search) investigating = false;
        stalled = false;
        lastGo = float.NegativeInfinity;
        if (!NetLive) return;
        pose.Value = next;
        var rpcParams = default(RpcParams);
        var attributeParams = default(RpcAttribute.RpcAttributeParams);
        // The host is included as a receiver, so ReceivePose runs ApplyPose there too.
        var writer = __beginSendRpc(StateMessage, rpcParams, attributeParams, SendTo.ClientsAndHost, RpcDelivery.Reliable);
        // Bit 0 of the attack variant rides in bit 8. Attack (5) with variant 1 sends 5 | 256 =
        // 261, which ReceivePose splits back into 261 & 255 = 5 and (261 >> 8) & 1 = 1.
        var value = next | (next == Attack ? (PoseVariant & 1) << 8 : 0);
        writer.WriteValueSafe(in value, default(FastBufferWriter.ForPrimitives));
        __endSendRpc(ref writer, StateMessage, rpcParams, attributeParams, SendTo.ClientsAndHost, RpcDelivery.Reliable);
    }

    /// <summary>
    /// Handles a state change on each peer, ignoring senders other than the server. On the host the
    /// state was already set by SetState, so only pure clients update it. Non-owners sync position
    /// faster during Attack, and the pose is applied only after Start has filled the parameters.
    /// </summary>
    private static void ReceivePose(NetworkBehaviour behaviour, FastBufferReader reader, __RpcParams args)
    {
        var brain = (CreatureBrain)behaviour;
        if (!brain.IsClient || args.Ext.Receive.SenderClientId != NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out int value, default(FastBufferWriter.ForPrimitives));
        var next = value & 255;
        brain.PoseVariant = (value >> 8) & 1;
        if (!brain.IsServer)
        {
            brain.PreviousState = brain.state;
            brain.state = next;
            brain.enteredAt = Time.time;
        }
        brain.currentBehaviourStateIndex = next;
        if (!brain.IsOwner) brain.syncMovementSpeed = next == Attack ? 0.04f : 0.15f;
        if (brain.parameters != null) brain.ApplyPose(next, false);
        if (Plugin.ProfileAI)
            Plugin.Log.LogInfo($"{brain.enemyType.enemyName} #{brain.NetworkObjectId} state={next} server={brain.IsServer}{(next == Attack ? $" variante={brain.PoseVariant}" : "")}");
    }

    protected virtual AudioSource SoundSourceFor(string name) => null;

    protected virtual void OnSignal(string name) { }

    /// <summary>
    /// Host only. Sends the sound's index in soundList to all peers. Names not in the list are
    /// dropped.
    /// </summary>
    protected void SignalSound(string name)
    {
        if (!IsSpawned || !IsServer) return;
        var slot = Array.IndexOf(soundList, name);
        if (slot < 0) return;
        var rpcParams = default(RpcParams);
        var attributeParams = default(RpcAttribute.RpcAttributeParams);
        var writer = __beginSendRpc(SoundSignalMessage, rpcParams, attributeParams, SendTo.ClientsAndHost, RpcDelivery.Reliable);
        var index = (byte)slot;
        writer.WriteValueSafe(in index, default(FastBufferWriter.ForPrimitives));
        __endSendRpc(ref writer, SoundSignalMessage, rpcParams, attributeParams, SendTo.ClientsAndHost, RpcDelivery.Reliable);
    }

    /// <summary>
    /// Plays a signalled sound on each peer. A null clip table means Start has not run yet.
    /// Out-of-range indexes are ignored, and OnSignal runs before the sound plays.
    /// </summary>
    private static void ReceiveSoundSignal(NetworkBehaviour behaviour, FastBufferReader reader, __RpcParams args)
    {
        var brain = (CreatureBrain)behaviour;
        if (!brain.IsClient || args.Ext.Receive.SenderClientId != NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out byte index, default(FastBufferWriter.ForPrimitives));
        if (brain.clips == null || index >= brain.soundList.Length) return;
        var name = brain.soundList[index];
        brain.OnSignal(name);
        brain.Sound(name, brain.SoundSourceFor(name));
        if (Plugin.ProfileAI)
            Plugin.Log.LogInfo($"{brain.enemyType.enemyName} #{brain.NetworkObjectId} sound={name} server={brain.IsServer}");
    }

    /// <summary>
    /// True when no living controlled player has had the creature's eye in view for the given
    /// number of seconds. The players are checked at most every 0.3 s, and between checks the last
    /// result is reused.
    /// </summary>
    protected bool HiddenFromAll(float seconds)
    {
        var now = Time.time;
        if (now >= nextWatchTest)
        {
            nextWatchTest = now + 0.3f;
            foreach (var player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player && player.isPlayerControlled && !player.isPlayerDead && player.gameplayCamera
                    && player.HasLineOfSightToPosition(eye.position, 65f, 60, 3f, -1))
                {
                    lastWatchedAt = now;
                    break;
                }
            }
        }
        return now - lastWatchedAt >= seconds;
    }

    protected void ResetWatched()
    {
        lastWatchedAt = Time.time;
    }

    /// <summary>
    /// Sends an effect to one player from the host. The host's own player gets it directly without
    /// a message, and disconnected clients are skipped.
    /// </summary>
    protected void SendEffect(PlayerControllerB target, byte kind, float duration, float strength, float strength2)
    {
        if (!IsSpawned || !IsServer || !target) return;
        var local = GameNetworkManager.Instance?.localPlayerController;
        if (local && target == local)
        {
            PlayerEffects.Receive(this, kind, target.actualClientId, duration, strength, strength2);
            return;
        }
        if (!NetworkManager.ConnectedClients.ContainsKey(target.actualClientId)) return;
        RpcParams rpcParams = RpcTarget.Single(target.actualClientId, RpcTargetUse.Temp);
        var attributeParams = default(RpcAttribute.RpcAttributeParams);
        var writer = __beginSendRpc(EffectMessage, rpcParams, attributeParams, SendTo.SpecifiedInParams, RpcDelivery.Reliable);
        writer.WriteValueSafe(in kind, default(FastBufferWriter.ForPrimitives));
        writer.WriteValueSafe(in target.actualClientId, default(FastBufferWriter.ForPrimitives));
        writer.WriteValueSafe(in duration, default(FastBufferWriter.ForPrimitives));
        writer.WriteValueSafe(in strength, default(FastBufferWriter.ForPrimitives));
        writer.WriteValueSafe(in strength2, default(FastBufferWriter.ForPrimitives));
        __endSendRpc(ref writer, EffectMessage, rpcParams, attributeParams, SendTo.SpecifiedInParams, RpcDelivery.Reliable);
        if (Plugin.ProfileAI)
            Plugin.Log.LogInfo($"Critter #{NetworkObjectId} effet envoye kind={kind} cible={target.actualClientId} duree={duration:F1}");
    }

    /// <summary>
    /// Reads the fields in the same order SendEffect wrote them, and only from the server.
    /// </summary>
    private static void ReceiveEffect(NetworkBehaviour behaviour, FastBufferReader reader, __RpcParams args)
    {
        if (!behaviour.IsClient || args.Ext.Receive.SenderClientId != NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out byte kind, default(FastBufferWriter.ForPrimitives));
        reader.ReadValueSafe(out ulong clientId, default(FastBufferWriter.ForPrimitives));
        reader.ReadValueSafe(out float duration, default(FastBufferWriter.ForPrimitives));
        reader.ReadValueSafe(out float strength, default(FastBufferWriter.ForPrimitives));
        reader.ReadValueSafe(out float strength2, default(FastBufferWriter.ForPrimitives));
        PlayerEffects.Receive((CreatureBrain)behaviour, kind, clientId, duration, strength, strength2);
    }

    /// <summary>
    /// The order matters: the victim and strike flag are set first, then the creature stops,
    /// clients get its exact position, and the variant is chosen before SetState so it is packed
    /// into the state message.
    /// </summary>
    protected void BeginAttack(PlayerControllerB player, int attackState = Attack)
    {
        Victim = player;
        resolvedAttack = false;
        Brake();
        ForcePositionSync();
        PoseVariant = attackState == Attack ? AttackVariant(player) : 0;
        SetState(attackState);
    }

    protected virtual int AttackVariant(PlayerControllerB victim) => 0;

    /// <summary>
    /// Picks the arm variant from the victim's signed angle off the creature's facing. Within 12
    /// degrees it alternates arms. Otherwise a negative angle picks leftVariant and a positive
    /// angle the other, so -30 degrees with leftVariant 0 gives 0.
    /// </summary>
    protected int ArmToward(PlayerControllerB victim, int leftVariant)
    {
        var side = 0f;
        if (victim)
        {
            var gap = victim.transform.position - transform.position;
            gap.y = 0f;
            if (gap.sqrMagnitude > 0.01f)
                side = Vector3.SignedAngle(Vector3.ProjectOnPlane(transform.forward, Vector3.up), gap, Vector3.up);
        }
        var arm = Mathf.Abs(side) < 12f ? 1 - lastArm : side < 0f ? leftVariant : 1 - leftVariant;
        lastArm = arm;
        if (Plugin.ProfileAI)
            Plugin.Log.LogInfo($"{enemyType.enemyName} #{NetworkObjectId} frappe variante={arm} cote={side:F0}");
        return arm;
    }

    /// <summary>
    /// Called each tick during an attack. It faces the victim, checks the strike once after
    /// AttackWindup, and returns false after AttackLength, clearing the victim. With the defaults,
    /// the strike lands at 0.55 s and the attack ends at 1.2 s.
    /// </summary>
    protected bool ContinueAttack()
    {
        Face(Victim);
        if (!resolvedAttack && StateAge >= AttackWindup) ResolveAttack();
        if (StateAge < AttackLength) return true;
        Victim = null;
        return false;
    }

    /// <summary>
    /// Host only, in Attack or Special, not stunned, at least 0.15 s into the state, and not yet
    /// resolved. The flag is set before the hit test, so a miss still uses up the strike.
    /// </summary>
    internal void ResolveAttack()
    {
        if (!DecisionsHere || State is not (Attack or Special) || resolvedAttack || stunNormalizedTimer >= 0f
            || stunnedIndefinitely > 0 || StateAge < 0.15f) return;
        resolvedAttack = true;
        if (CanStrike(Victim, HitRange))
        {
            Damage(Victim, AttackDamage);
            if (StrikeFear > 0f) Scare(Victim, StrikeFear);
            OnStrikeLanded(Victim);
        }
    }

    protected virtual float StrikeFear => 0f;

    /// <summary>
    /// Sends effect kind 4 with the fear amount clamped to the range 0 to 1, only to a living
    /// controlled player.
    /// </summary>
    protected void Scare(PlayerControllerB player, float amount)
    {
        if (!IsServer || amount <= 0f || !player || !player.isPlayerControlled || player.isPlayerDead) return;
        SendEffect(player, 4, 0.1f, Mathf.Clamp01(amount), 0f);
    }

    protected virtual void OnTargetChanged(PlayerControllerB player) { }

    /// <summary>
    /// Reports an interaction with the creature from the player that owns the object. The host
    /// handles it directly. A client sends an empty server message, and the server identifies the
    /// player from the sender id.
    /// </summary>
    protected void SendInteraction(PlayerControllerB player)
    {
        if (!IsSpawned || !player || !player.IsOwner) return;
        if (IsServer)
        {
            OnClientInteraction(player);
            return;
        }
        var writer = __beginSendServerRpc(InteractMessage, default, RpcDelivery.Reliable);
        __endSendServerRpc(ref writer, InteractMessage, default, RpcDelivery.Reliable);
    }

    /// <summary>
    /// Matches the sender to a living controlled player before running OnClientInteraction. Unknown
    /// senders are ignored.
    /// </summary>
    private static void ReceiveInteraction(NetworkBehaviour behaviour, FastBufferReader reader, __RpcParams args)
    {
        if (!behaviour.IsServer) return;
        var round = StartOfRound.Instance;
        if (!round) return;
        var id = args.Server.Receive.SenderClientId;
        foreach (var player in round.allPlayerScripts)
            if (player && player.actualClientId == id && player.isPlayerControlled && !player.isPlayerDead)
            { ((CreatureBrain)behaviour).OnClientInteraction(player); return; }
    }

    protected virtual void OnClientInteraction(PlayerControllerB player) { }
    protected virtual void OnStrikeLanded(PlayerControllerB victim) { }
    protected virtual void OnDeathHost() { }

    internal void RequestRelease(PlayerControllerB local) => SendInteraction(local);

    /// <summary>
    /// Sends the damage only to the victim's client, since the local player applies its own damage.
    /// It carries the amount, the cause of death and the force.
    /// </summary>
    protected void Damage(PlayerControllerB player, int amount)
    {
        if (!player || !NetworkManager.ConnectedClients.ContainsKey(player.actualClientId)) return;
        if (Plugin.ProfileAI)
            Plugin.Log.LogInfo($"{enemyType.enemyName} #{NetworkObjectId} strike: player={player.actualClientId}, damage={amount}");
        RpcParams rpcParams = RpcTarget.Single(player.actualClientId, RpcTargetUse.Temp);
        var attributeParams = default(RpcAttribute.RpcAttributeParams);
        var writer = __beginSendRpc(DamageMessage, rpcParams, attributeParams, SendTo.SpecifiedInParams, RpcDelivery.Reliable);
        writer.WriteValueSafe(in player.actualClientId, default(FastBufferWriter.ForPrimitives));
        writer.WriteValueSafe(in amount, default(FastBufferWriter.ForPrimitives));
        var cause = (int)DamageCause;
        writer.WriteValueSafe(in cause, default(FastBufferWriter.ForPrimitives));
        var force = DamageForce;
        writer.WriteValueSafe(in force);
        __endSendRpc(ref writer, DamageMessage, rpcParams, attributeParams, SendTo.SpecifiedInParams, RpcDelivery.Reliable);
    }

    /// <summary>
    /// Ignores the message unless it comes from the server and names the local player, who must be
    /// alive.
    /// </summary>
    private static void ReceiveDamage(NetworkBehaviour behaviour, FastBufferReader reader, __RpcParams args)
    {
        if (!behaviour.IsClient || args.Ext.Receive.SenderClientId != NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out ulong clientId, default(FastBufferWriter.ForPrimitives));
        reader.ReadValueSafe(out int amount, default(FastBufferWriter.ForPrimitives));
        reader.ReadValueSafe(out int cause, default(FastBufferWriter.ForPrimitives));
        reader.ReadValueSafe(out Vector3 force);
        var local = GameNetworkManager.Instance?.localPlayerController;
        if (!local || local.actualClientId != clientId || local.isPlayerDead) return;
        var before = local.health;
        local.DamagePlayer(amount, true, true, (CauseOfDeath)cause, 0, false, force);
        if (Plugin.ProfileAI)
            Plugin.Log.LogInfo($"Creature #{behaviour.NetworkObjectId} damage on client {clientId}: {before} -> {local.health}");
    }

    /// <summary>Son de coup encaissé qui ne tue pas.</summary>
    protected virtual string HurtSound => null;
    /// <summary>Après un encaissement sans mort.</summary>
    protected virtual void OnSurvivingHit(PlayerControllerB attacker) { }

    /// <summary>
    /// Host only. A creature that cannot die only plays its hurt sound and runs the hook. Otherwise
    /// HP drops by the hit force. At zero or below, it cancels the attack, stops, runs OnDeathHost,
    /// sends the Dead state so clients switch pose, and then kills the enemy.
    /// </summary>
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (!IsSpawned || isEnemyDead || !IsServer || force <= 0) return;
        LastHitForce = force;
        if (!enemyType.canDie)
        {
            if (HurtSound != null) SignalSound(HurtSound);
            OnSurvivingHit(playerWhoHit);
            return;
        }
        enemyHP -= force;
        if (enemyHP > 0) { if (HurtSound != null) SignalSound(HurtSound); OnSurvivingHit(playerWhoHit); return; }
        CancelPendingAttack();
        if (agent.enabled && agent.isOnNavMesh) Halt();
        OnDeathHost();
        SetState(Dead);
        KillEnemyOnOwnerClient();
    }

    /// <summary>
    /// Sets the parameter only if it exists as a Bool. Otherwise nothing happens, apart from a
    /// warning when profiling is on.
    /// </summary>
    protected void Bool(string key, bool value)
    {
        if (parameters.TryGetValue(key, out var type) && type == AnimatorControllerParameterType.Bool)
        {
            creatureAnimator.SetBool(key, value);
            return;
        }
        ReportMissingParameter(key);
    }

    protected bool HasBool(string key) =>
        parameters != null && parameters.TryGetValue(key, out var type) && type == AnimatorControllerParameterType.Bool;

    protected bool HasTrigger(string key) =>
        parameters != null && parameters.TryGetValue(key, out var type) && type == AnimatorControllerParameterType.Trigger;

    protected void Trigger(string key)
    {
        if (parameters.TryGetValue(key, out var type) && type == AnimatorControllerParameterType.Trigger)
        {
            creatureAnimator.SetTrigger(key);
            return;
        }
        ReportMissingParameter(key);
    }

    private void ReportMissingParameter(string key)
    {
        if (Plugin.ProfileAI && missingAnimationParameters.Add(key))
            Plugin.Log.LogWarning($"{enemyType.enemyName} #{NetworkObjectId} animator parameter missing or wrong type: {key}");
    }

    /// <summary>
    /// Animator and movement summary for the profiling report.
    /// </summary>
    private string VisualStatus()
    {
        if (!creatureAnimator.isInitialized || creatureAnimator.layerCount == 0) return "animator not initialized";
        var info = creatureAnimator.GetCurrentAnimatorStateInfo(0);
        var navSpeed = agent.enabled && agent.isOnNavMesh ? agent.velocity.magnitude : 0f;
        return $"animation={info.fullPathHash} time={info.normalizedTime:F2} animatorSpeed={creatureAnimator.speed:F2} navSpeed={navSpeed:F2} rootMotion={creatureAnimator.applyRootMotion}";
    }

    /// <summary>
    /// No route by default, so Sound plays at volume 1 without a pitch change.
    /// </summary>
    protected virtual bool OriginalRoute(string name, out SoundRoute route)
    {
        route = default;
        return false;
    }

    /// <summary>
    /// Finds an audio source in the children by object name, including inactive ones. When two
    /// sources share a name, the first one found is used.
    /// </summary>
    protected AudioSource ChildSource(string objectName)
    {
        if (childSources == null)
        {
            childSources = new Dictionary<string, AudioSource>(StringComparer.Ordinal);
            foreach (var source in GetComponentsInChildren<AudioSource>(true))
                if (source && !childSources.ContainsKey(source.gameObject.name)) childSources.Add(source.gameObject.name, source);
        }
        return objectName != null && childSources.TryGetValue(objectName, out var found) ? found : null;
    }

    /// <summary>
    /// Plays a clip once on a source. The pitch is randomized only when the route sets PitchMax
    /// above 0, so otherwise the source keeps its pitch. The volume is the route volume, or 1,
    /// times the plugin's sound volume.
    /// </summary>
    protected void PlayRouted(AudioClip clip, AudioSource source, string name, SoundRoute route, bool routed)
    {
        if (!clip || !source) return;
        if (routed && route.PitchMax > 0f) source.pitch = Random.Range(route.PitchMin, route.PitchMax);
        var volume = (routed ? route.Volume : 1f) * Plugin.SoundVolume;
        source.PlayOneShot(clip, volume);
        if (Plugin.ProfileAI && (routeLogged ??= new HashSet<string>(StringComparer.Ordinal)).Add(name))
            Plugin.Log.LogInfo($"{enemyType.enemyName} #{NetworkObjectId} son {name} : source={source.gameObject.name} volume={volume:F2} " +
                               $"volumeSource={source.volume:F2} portee={source.minDistance:F1}-{source.maxDistance:F1} attenuation={source.rolloffMode} " +
                               $"spatial={source.spatialBlend:F2} hauteur={source.pitch:F2} crete={ClipPeak(clip):F2} creteXvolume={ClipPeak(clip) * volume * source.volume:F2}");
    }

    /// <summary>
    /// Highest absolute sample of a clip, read only from clips decompressed on load and limited to
    /// 4,000,000 values. It returns -1 when it cannot read the clip.
    /// </summary>
    private static float ClipPeak(AudioClip clip)
    {
        try
        {
            if (clip.loadType != AudioClipLoadType.DecompressOnLoad || clip.samples <= 0 || clip.channels <= 0) return -1f;
            var data = new float[Math.Min(clip.samples * clip.channels, 4000000)];
            if (!clip.GetData(data, 0)) return -1f;
            var peak = 0f;
            foreach (var sample in data)
            {
                var level = Math.Abs(sample);
                if (level > peak) peak = level;
            }
            return peak;
        }
        catch
        {
            return -1f;
        }
    }

    /// <summary>
    /// Plays a named sound. The source is the one passed in, or else the route's child source, or
    /// else creatureSFX. A missing child source makes the sound play unrouted and logs one warning.
    /// Names without a loaded clip are silent.
    /// </summary>
    protected void Sound(string name, AudioSource source = null)
    {
        var routed = false;
        SoundRoute route = default;
        if (Plugin.OriginalAudio && OriginalRoute(name, out route))
        {
            routed = true;
            if (!source && route.Source != null)
            {
                source = ChildSource(route.Source);
                if (!source)
                {
                    routed = false;
                    if ((routeLogged ??= new HashSet<string>(StringComparer.Ordinal)).Add("!" + route.Source))
                        Plugin.Log.LogWarning($"{enemyType.enemyName} : source audio {route.Source} absente du prefab, son {name} joue sur la source principale au volume 1.");
                }
            }
        }
        if (!source) source = creatureSFX;
        if (!source || !clips.TryGetValue(name, out var clip) || !clip) return;
        // The first play picks any take. After that, it draws from one fewer take and shifts past
        // the last one. With 3 takes and last = 1, a draw of 0 stays 0 and a draw of 1 becomes 2.
        if (variants != null && variants.TryGetValue(name, out var pool) && pool.Count > 1)
        {
            // Jamais deux fois de suite la même variante.
            var pick = Random.Range(0, pool.Count);
            if (lastVariant.TryGetValue(name, out var last))
            {
                pick = Random.Range(0, pool.Count - 1);
                if (pick >= last) pick++;
            }
            lastVariant[name] = pick;
            clip = pool[pick];
        }
        PlayRouted(clip, source, name, route, routed);
    }

    /// <summary>
    /// Hooks for animation events. They do nothing unless overridden.
    /// </summary>
    internal virtual void Footstep() { }

    internal virtual void AnimationSound(string key) { }

    /// <summary>
    /// One-line status formatted with invariant culture. The target shows as empty when no player
    /// is seen.
    /// </summary>
    internal string TestStatus => string.Format(CultureInfo.InvariantCulture,
        "state={0} pos={1} target={2} hp={3} speed={4:F2} anim={5:F2} stalled={6} giveup={7:F1}",
        state, transform.position, SeenPlayer ? SeenPlayer.actualClientId : (ulong?)null, enemyHP, measuredSpeed,
        creatureAnimator ? creatureAnimator.speed : 0f, RouteStalled, Mathf.Max(0f, giveUpUntil - Time.time));

    /// <summary>
    /// Playback settings for one sound: the child source object name, a volume factor, and a pitch
    /// range that applies only when PitchMax is above 0.
    /// </summary>
    protected struct SoundRoute
    {
        internal string Source;
        internal float Volume;
        internal float PitchMin;
        internal float PitchMax;

        internal SoundRoute(string source, float volume, float pitchMin = 0f, float pitchMax = 0f)
        {
            Source = source;
            Volume = volume;
            PitchMin = pitchMin;
            PitchMax = pitchMax;
        }
    }
}
