/*
 * Runs a small creature's behaviour on top of CreatureBrain. It searches or patrols, walks up to a
 * player it sees, watches for a time set by its personality, then chases and bites. It flees once
 * its bites are used up or its HP fall to its flee threshold, and after three successful retreats,
 * unseen for 6 s, it removes itself. Think runs the server state machine and first hands each tick
 * to a per-creature CritterAbility chosen in Start from the enemy type name; the ability calls
 * back through the internal wrappers near the end. The server publishes gaze through a network
 * variable and red eyes through a sound-channel signal. Every machine then poses head, jaw, strafe
 * and eyes locally in LateUpdate, Update and ApplyPose.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace DaltaNex
{
    /// <summary>
    /// Critter prudent : il observe le joueur, mord selon sa personnalité (timide 1, joueur 2,
    /// agressif 3 morsures de 15 PV), puis fuit dès que ses PV tombent à son seuil de fuite.
    /// Après trois fuites, hors de vue de tous, il s'en va.
    /// </summary>
    public sealed class RuinedBrain : CreatureBrain
    {
        /// <summary>
        /// Returned as StrikeFear further down.
        /// </summary>
        public float BiteFear = 0.75f;
        /// <summary>
        /// Tuning for the Picky ability, overwritten from the "Picky" config section in
        /// LoadAbilityTuning.
        /// </summary>
        public string PickySound = "CritterBite1";
        public float PickyRadius = 15f;
        public float PickySearchEvery = 2f;
        public float PickySniffMin = 2f;
        public float PickySniffMax = 3f;
        public float PickyWatchTime = 10f;
        public float PickyCooldown = 20f;
        public float PickyAngerTime = 30f;
        public int PickyBites = 2;

        public RuinedBrain() { }

        /// <summary>
        /// Personality indices: they index PersonalityNames, and the server draws one with
        /// rng.Next(3), which yields 0 to 2.
        /// </summary>
        internal const int Shy = 0, Playful = 1, Aggressive = 2;
        static readonly string[] PersonalityNames = { "timide", "joueur", "agressif" };

        /// <summary>
        /// Registry of live instances on this machine: Start adds each one and OnDestroy removes
        /// it. The 16 is only the initial capacity.
        /// </summary>
        internal static readonly List<RuinedBrain> All = new List<RuinedBrain>(16);
        /// <summary>
        /// Enemy type name with the "RuinedEnemyType" suffix removed; used to tag log lines.
        /// </summary>
        string critterProfile = string.Empty;

        /// <summary>
        /// Internal aliases of the base state values, so other classes can compare against CurState
        /// and pass them to ToState.
        /// </summary>
        internal const int StSearch = Search;
        internal const int StObserve = Observe;
        internal const int StChase = Chase;
        internal const int StAttack = Attack;
        /// <summary>
        /// Capped clamps effect durations to this value, which stays below the 6 s client cut-off
        /// named in Capped's log text.
        /// </summary>
        internal const float MaxEffectSeconds = 5.5f;
        /// <summary>
        /// Sentinel stored in gazeTarget when no player is being looked at.
        /// </summary>
        const int NoGaze = -1;

        /// <summary>
        /// Earliest time Search may open an encounter with a seen player. A finished retreat sets
        /// it 2 s ahead, a failed flee 4 s ahead, and a cornered counter-chase sets it to now.
        /// </summary>
        float nextHunt;
        /// <summary>
        /// After TryFindEscape fails, Flee skips calling it again until this time, 1.5 s later.
        /// </summary>
        float fleeRetryAt;
        /// <summary>
        /// Counter-chases started because no escape route was found. After two of them Flee gives
        /// up and returns to Search.
        /// </summary>
        int cornered;
        /// <summary>
        /// Successful flees; at 3, ResetWatched is called, Think may remove the creature, and Alert
        /// refuses.
        /// </summary>
        int retreats;
        /// <summary>
        /// Destination from TryFindEscape, followed in the Retreat state.
        /// </summary>
        Vector3 escape;
        /// <summary>
        /// Seeded in Start from NetworkObjectId; Between draws from it.
        /// </summary>
        System.Random rng;
        int personality;
        float approachSince;
        float nextGrowl;
        /// <summary>
        /// True while the Chase state is really the slow walk to the observation point, not a real
        /// chase. Think, PublishEyes and ShortenObservation all test it.
        /// </summary>
        bool approaching;
        /// <summary>
        /// Bites landed in the current encounter. BeginEncounter, Engage and a successful Flee
        /// reset it to 0.
        /// </summary>
        int bitesDone;
        HeadGaze gaze;
        /// <summary>
        /// Bones bent by the bite pose; built once, on the first LateUpdate after a head was found.
        /// </summary>
        BoneNudge[] bitePoseBones;
        /// <summary>
        /// Throttles TraceChase to one log line per 0.5 s.
        /// </summary>
        float nextChaseTrace;

        public bool GazeEnabled = true;
        public float GazeYawMax = 35f;
        public float GazePitchMax = 20f;
        public float GazeTurnSpeed = 240f;
        public float GazeRange = 30f;
        /// <summary>
        /// Observation times in seconds and bite counts per personality. The FleeHp values are
        /// thresholds: the creature flees when enemyHP is at or below them.
        /// </summary>
        public float ShyObserveMin = 8f;
        public float ShyObserveMax = 14f;
        public int ShyBites = 1;
        public int ShyFleeHp = 5;
        public float PlayfulObserveMin = 5f;
        public float PlayfulObserveMax = 9f;
        public int PlayfulBites = 2;
        public int PlayfulFleeHp = 3;
        public float AggressiveObserveMin = 3f;
        public float AggressiveObserveMax = 6f;
        /// <summary>
        /// Maximum chase durations in seconds, compared with StateAge through ChaseLimit.
        /// </summary>
        public float AggressiveChaseMax = 25f;
        public float ChaseMax = 15f;
        public int AggressiveBites = 3;
        public int AggressiveFleeHp = 2;
        /// <summary>
        /// Range from which the server draws this creature's observeDistance once, in Start.
        /// </summary>
        public float ObserveDistanceMin = 4f;
        public float ObserveDistanceMax = 6f;
        /// <summary>
        /// Walking speed for the approach, also used for hearing investigations and passed to
        /// LoadHearing.
        /// </summary>
        public float ApproachSpeed = 1.5f;
        /// <summary>
        /// Seconds after which an unfinished approach gives up and starts observing where it
        /// stands.
        /// </summary>
        public float ApproachMax = 10f;
        public float GrowlMin = 7f;
        public float GrowlMax = 14f;
        public string PresenceSound = "CritterBite1";
        /// <summary>
        /// Defaults only: Start replaces observeDistance on the server, and StartObserving replaces
        /// watchTime each time it runs.
        /// </summary>
        float observeDistance = 5f;
        float watchTime = 6f;
        /// <summary>
        /// Replaced in Start by CritterAbility.For, using the creature name.
        /// </summary>
        CritterAbility ability = CritterAbility.None;
        /// <summary>
        /// Player index the head should track, or NoGaze. Only the server writes it; every client
        /// reads it.
        /// </summary>
        readonly NetworkVariable<int> gazeTarget = new NetworkVariable<int>(NoGaze, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>
        /// Registers gazeTarget with this network behaviour under a name before the base class adds
        /// its own variables, so the value is synchronised.
        /// </summary>
        protected override void __initializeVariables()
        {
            gazeTarget.Initialize(this); __nameNetworkVariable(gazeTarget, "gazeTarget"); NetworkVariableFields.Add(gazeTarget);
            base.__initializeVariables();
        }

        /// <summary>
        /// Turns the procedural bite pose in BitePose on or off.
        /// </summary>
        public bool BiteMotion = true;
        /// <summary>
        /// Multiplier applied to HearingThreshold when the ability is a CatnapAbility; for example,
        /// a threshold of 1 becomes 2.2.
        /// </summary>
        public float CatnapHearingFactor = 2.2f;

        /// <summary>
        /// Tuning for the Bubba, Crafty, Dogday and Hoppy abilities, reloaded from their config
        /// sections in LoadAbilityTuning.
        /// </summary>
        public string BubbaSound = "CritterInjured1";
        public float BubbaRadius = 25f;
        public float BubbaCooldown = 20f;
        public float BubbaAngleMin = 50f;
        public float BubbaAngleMax = 70f;
        public int BubbaMaxAlerted = 3;
        public float CraftyNodeMin = 6f;
        public float CraftyNodeMax = 15f;
        public float CraftyWaitMax = 20f;
        public float CraftyTravelMax = 12f;
        public float CraftyCooldown = 30f;
        public float CraftyTriggerRange = 4f;
        public float CraftyBackDot = -0.3f;
        public float CraftyPounceDistance = 4f;
        public float CraftyPounceTime = 0.45f;
        public int DogdayFleeHp = 2;
        public float DogdayLeadRadius = 20f;
        public float DogdayLeadFactor = 0.5f;
        public float DogdayLeadCooldown = 60f;
        public float HoppyZigMin = 1.5f;
        public float HoppyZigMax = 2f;
        public float HoppyZigPeriod = 0.8f;
        public float HoppyLeapRange = 5f;
        public float HoppyLeapDistance = 5f;
        public float HoppyLeapSpeed = 9f;
        public float HoppyLeapCooldown = 6f;

        /// <summary>
        /// Set by ShortenObservation and used by the next StartObserving.
        /// </summary>
        float shortenFactor = 0.5f;
        /// <summary>
        /// Seconds the approach may go without seeing the player before returning to Search.
        /// BeginEncounter sets it: 3 s normally, 8 s from Alert.
        /// </summary>
        float approachPatience = 3f;
        /// <summary>
        /// Effect tuning for the Bobby, Catnap and Kickin abilities; LoadEffectAbilityTuning caps
        /// the durations.
        /// </summary>
        public float HugDuration = 2f;
        public float HugDivisor = 1f;
        public float HugCooldown = 10f;
        public int HugDamage = 5;
        public string CatnapSound = "CritterInjured1";
        public float CatnapRange = 5f;
        public float CatnapCooldown = 15f;
        public float CatnapDuration = 4f;
        public float CatnapDrunk = 0.6f;
        public float KickSpeed = 3.1f;
        public float KickLift = 1.5f;
        public float KickDuration = 0.25f;
        public bool EyesEnabled = true;
        /// <summary>
        /// -1 matches neither colour, so the first SetEyes call applies whichever colour it is
        /// given.
        /// </summary>
        int eyesShown = -1;
        /// <summary>
        /// Strafe animation: a body turn faster than StrafeMinRate degrees per second while
        /// observing shows a side step, held for StrafeHold seconds.
        /// </summary>
        public bool StrafeEnabled = true;
        public float StrafeMinRate = 25f;
        public float StrafeHold = 0.5f;

        protected override float SenseRange { get { return 26f; } }
        protected override float HalfFieldOfView { get { return 105f; } }
        /// <summary>
        /// Damage of one bite: 15 HP.
        /// </summary>
        protected override int AttackDamage { get { return 15; } }

        internal int Personality { get { return personality; } }
        internal float ObserveDistance { get { return observeDistance; } }

        /// <summary>
        /// Runs on every machine. Only the server rolls personality and observation distance and
        /// runs the ability's OnSpawn.
        /// </summary>
        public override void Start()
        {
            base.Start();
            // Multiplying the ulong id and casting in an unchecked context wraps instead of
            // throwing; for example, id 1 gives seed 1 * 7919 + 13 = 7932.
            rng = new System.Random(unchecked((int)(NetworkObjectId * 7919 + 13)));
            // For example, "BubbaRuinedEnemyType" becomes "Bubba"; a name without the suffix is
            // used unchanged.
            string critter = enemyType.name.EndsWith("RuinedEnemyType", StringComparison.Ordinal)
                ? enemyType.name.Substring(0, enemyType.name.Length - "RuinedEnemyType".Length)
                : enemyType.name;
            ability = CritterAbility.For(critter);
            critterProfile = critter;
            All.Add(this);
            if (IsServer)
            {
                // Personality comes first, because ObserveMin, Bites and FleeHp in the log line
                // below all depend on it.
                personality = rng.Next(3);
                observeDistance = Between(ObserveDistanceMin, ObserveDistanceMax);
                ability.OnSpawn(this);
                if (Plugin.ProfileAI)
                    Plugin.Log.LogInfo($"Critter #{NetworkObjectId} personnalite={PersonalityNames[personality]} ({critter}) observation={ObserveMin():F0}-{ObserveMax():F0} s distance={observeDistance:F1} m morsures={Bites()} fuite<={FleeHp()} PV");
            }
            // A head bone is needed for gaze and for the bite pose. Without one, gaze stays null
            // and LateUpdate does nothing.
            Transform head = HeadGaze.Find(transform, out string headReason);
            if (head)
            {
                gaze = new HeadGaze(head);
                Plugin.LogOnce("Critter " + critter + " : os de tête « " + head.name + " » (" + headReason + ").");
                // GetComponentsInChildren includes the head itself. Keeping only matches whose
                // parent is not also a jaw bone keeps the top bone of each mouth chain, so a chain
                // is not bent twice.
                Transform[] bones = Array.FindAll(head.GetComponentsInChildren<Transform>(true), t => IsJawBone(t) && (!t.parent || !IsJawBone(t.parent)));
                biteJaw = bones;
            }
            else
                Plugin.LogOnce("Critter " + critter + " : aucun os de tête trouvé, pas de regard pour ce prefab.", true);
        }

        /// <summary>
        /// Matches names containing "B_Mouth" in any case, except chain tips: "B_Mouth_01" passes
        /// and "B_Mouth_end" does not.
        /// </summary>
        static bool IsJawBone(Transform t)
        {
            return t.name.IndexOf("B_Mouth", StringComparison.OrdinalIgnoreCase) >= 0
                && !t.name.EndsWith("_end", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uniform value in [min, max), e.g. Between(4, 6) with NextDouble 0.5 gives 5. When max is
        /// not above min it returns min instead of swapping, so Between(6, 4) gives 6.
        /// </summary>
        float Between(float min, float max)
        {
            return max <= min ? min : min + (float)rng.NextDouble() * (max - min);
        }
        /// <summary>
        /// Any personality other than Shy or Playful uses the aggressive values.
        /// </summary>
        float ObserveMin()
        {
            if (personality == Shy) return ShyObserveMin;
            if (personality == Playful) return PlayfulObserveMin;
            return AggressiveObserveMin;
        }
        float ObserveMax()
        {
            if (personality == Shy) return ShyObserveMax;
            if (personality == Playful) return PlayfulObserveMax;
            return AggressiveObserveMax;
        }
        /// <summary>
        /// While angry, the anger bite count replaces the personality value and is raised to at
        /// least 1, so an anger count of 0 still allows one bite.
        /// </summary>
        int Bites()
        {
            if (Time.time < angryUntil) return Mathf.Max(angryBites, 1);
            if (personality == Shy) return ShyBites;
            if (personality == Playful) return PlayfulBites;
            return AggressiveBites;
        }
        /// <summary>
        /// Priority: a positive ability override, then anger (aggressive threshold), then
        /// personality. A shy creature with no override flees at 5 HP or less.
        /// </summary>
        int FleeHp()
        {
            if (fleeHpOverride > 0) return fleeHpOverride;
            if (Time.time < angryUntil) return AggressiveFleeHp;
            if (personality == Shy) return ShyFleeHp;
            if (personality == Playful) return PlayfulFleeHp;
            return AggressiveFleeHp;
        }

        /// <summary>
        /// Horizontal distance with height ignored: (0, 5, 0) and (3, 0, 4) are 5 apart.
        /// </summary>
        static float FlatGap(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // Poursuite plus longue pour l'agressif et quand il est en colère.
        float ChaseLimit
        {
            // In seconds and compared with StateAge in Chase: 25 for an aggressive or angry
            // creature, 15 otherwise, with default tuning.
            get { return personality == Aggressive || Time.time < angryUntil ? AggressiveChaseMax : ChaseMax; }
        }

        // Le regard est une valeur répliquée : le serveur publie l'index du joueur vu (ou -1),
        // les clients le rejouent dans LateUpdate avec la position live de sa caméra.
        PlayerControllerB gazePlayer;

        /// <summary>
        /// While attacking it tracks the victim. Otherwise it tracks the seen player, and if nobody
        /// is seen it keeps the last tracked player, so the head does not snap away when sight
        /// drops for a tick.
        /// </summary>
        void PublishGaze(PlayerControllerB seen)
        {
            int value = NoGaze;
            if (GazeEnabled && !isEnemyDead && (State == StObserve || State == StChase || State == StAttack))
            {
                PlayerControllerB owner = State == StAttack && Victim ? Victim : (seen ? seen : gazePlayer);
                gazePlayer = owner;
                // Converts the player into its index in allPlayerScripts, which is how clients
                // find it again. A null owner leaves the value at NoGaze.
                PlayerControllerB[] all = StartOfRound.Instance.allPlayerScripts;
                for (int i = 0; owner && i < all.Length; i++)
                    if (all[i] == owner) { value = i; break; }
            }
            else gazePlayer = null;
            // Writes only on a change, so an unchanged target does not mark the variable dirty
            // every tick.
            if (NetLive && gazeTarget.Value != value) gazeTarget.Value = value;
        }

        /// <summary>
        /// Runs on every machine after the animator, so the gaze and bite rotations are laid on top
        /// of the animated pose for this frame.
        /// </summary>
        void LateUpdate()
        {
            if (gaze == null) return;
            PlayerControllerB watched = null;
            // Dead is the state ApplyPose plays as death; the head stops following there.
            if (GazeEnabled && !isEnemyDead && State != Dead)
            {
                StartOfRound all = StartOfRound.Instance;
                int target = gazeTarget.Value;
                // The index comes over the network and is bounds-checked against the local player
                // list. The target must be controlled, alive, have a camera, and be within
                // GazeRange: 30 m is compared as a squared distance of 900.
                if (all && target >= 0 && target < all.allPlayerScripts.Length)
                {
                    PlayerControllerB p = all.allPlayerScripts[target];
                    if (p && p.isPlayerControlled && !p.isPlayerDead && p.gameplayCamera
                        && (p.gameplayCamera.transform.position - transform.position).sqrMagnitude <= GazeRange * GazeRange)
                        watched = p;
                }
            }
            // The bite head pitch goes to the gaze as extra pitch, and the same value, scaled,
            // bends the head's parent below.
            float head, jaw; BitePose(out head, out jaw);
            gaze.ExtraPitch = head;
            // With no target the position argument is Vector3.zero, and the false flag tells Apply
            // there is no target.
            gaze.Apply(transform, watched != null,
                       watched ? watched.gameplayCamera.transform.position : Vector3.zero,
                       GazeYawMax, GazePitchMax, GazeTurnSpeed, Time.deltaTime);
            // Built once. Even an empty array is non-null, so the list is not rebuilt on later
            // frames.
            if (bitePoseBones == null)
            {
                var list = new List<BoneNudge>();
                // Le parent de l'os du regard reçoit une part de la bascule, les os de gueule le plein poids.
                if (gaze.Bone.parent && gaze.Bone.parent != transform)
                    list.Add(new BoneNudge(gaze.Bone.parent, 0.35f, false));
                if (biteJaw != null)
                    foreach (Transform j in biteJaw)
                        if (j) list.Add(new BoneNudge(j, 1f, true));
                bitePoseBones = list.ToArray();
            }
            // Every nudge turns about the creature's right axis. Jaw bones take the full jaw
            // angle; the head's parent takes head times 0.35, so -14° becomes -4.9°.
            if (bitePoseBones != null)
                foreach (BoneNudge b in bitePoseBones)
                    b.Apply(transform.right, b.Jaw ? jaw : head * b.Scale);
        }

        // La rotation animée est restituée avant chaque nouvelle poussée, pour ne pas la cumuler.
        sealed class BoneNudge
        {
            readonly Transform bone;
            internal readonly float Scale;
            internal readonly bool Jaw;
            Quaternion animatedLocal, writtenLocal;
            bool applied;

            internal BoneNudge(Transform bone, float scale, bool jaw)
            {
                this.bone = bone;
                Scale = scale;
                Jaw = jaw;
            }

            /// <summary>
            /// If the bone still holds the rotation written last frame, the animator did not
            /// overwrite it, so the animated rotation is restored first. Otherwise the angle would
            /// add up frame after frame. If the animator did write a new value, that value becomes
            /// the new base.
            /// </summary>
            internal void Apply(Vector3 axis, float angle)
            {
                if (applied && bone.localRotation == writtenLocal) bone.localRotation = animatedLocal;
                applied = false;
                // Near-zero angles leave the bone alone and clear applied, so a finished bite
                // hands the bone back to the animator.
                if (Mathf.Abs(angle) < 0.01f) return;
                animatedLocal = bone.localRotation;
                // Multiplying on the left applies the turn in world space, about the world axis
                // passed in, rather than the bone's local axis.
                bone.rotation = Quaternion.AngleAxis(angle, axis) * bone.rotation;
                writtenLocal = bone.localRotation;
                applied = true;
            }
        }

        Transform[] biteJaw;
        /// <summary>
        /// Bite timeline in seconds after biteStartedAt: open until 0.4, snap shut until 0.55,
        /// return to rest until 0.85. BiteSnapPitch is the head pitch in degrees at the end of the
        /// snap.
        /// </summary>
        const float BiteArm = 0.4f;
        const float BiteSnap = 0.55f; // claquement de la mâchoire
        const float BiteEnd = 0.85f;  // retour
        const float BiteSnapPitch = 18f;

        /// <summary>
        /// -1 means no bite pose is playing.
        /// </summary>
        float biteStartedAt = -1f;

        /// <summary>
        /// Smoothstep on a value clamped to 0..1: 0.5 gives 0.5, and 0.25 gives 0.15625.
        /// </summary>
        static float Ease(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// At 0.2 s into the open phase, k = Ease(0.5) = 0.5, so the head is at -7° and the jaw at
        /// 14°. At 0.475 s into the 0.15 s snap, k = 0.5, so the head is at 2° and the jaw at 21°;
        /// the jaw uses k squared, so it closes late.
        /// </summary>
        void BitePose(out float head, out float jaw)
        {
            head = jaw = 0f;
            if (biteStartedAt < 0f) return;
            float elapsed = Time.time - biteStartedAt;
            // A disabled setting, death or a finished timeline clears biteStartedAt, so later
            // frames return at once.
            if (!BiteMotion || isEnemyDead || State == Dead || elapsed > BiteEnd) { biteStartedAt = -1f; return; }
            if (elapsed < BiteArm)
            {
                float k = Ease(elapsed / BiteArm);
                head = -14f * k;
                jaw = 28f * k;
                return;
            }
            if (elapsed < BiteSnap)
            {
                float k = Ease((elapsed - BiteArm) / 0.15f);
                head = Mathf.Lerp(-14f, BiteSnapPitch, k);
                jaw = Mathf.Lerp(28f, 0f, k * k);
                return;
            }
            float back = Ease((elapsed - BiteSnap) / 0.3f);
            head = Mathf.Lerp(BiteSnapPitch, 0f, back);
            jaw = 0f;
        }

        /// <summary>
        /// Entering Observe or Chase only schedules the first growl, GrowlMin to GrowlMax seconds
        /// later, so there is no growl the moment the state starts. Leaving those states resets the
        /// timer.
        /// </summary>
        void GrowlTick()
        {
            if (State != StObserve && State != StChase) { nextGrowl = 0f; return; }
            float now = Time.time;
            if (nextGrowl <= 0f) { nextGrowl = now + Between(GrowlMin, GrowlMax); return; }
            if (now < nextGrowl) return;
            nextGrowl = now + Between(GrowlMin, GrowlMax);
            if (!string.IsNullOrEmpty(PresenceSound)) SignalSound(PresenceSound);
        }

        /// <summary>
        /// Resets the bite count and sets how long the approach tolerates losing sight. If it is
        /// already close enough it starts observing at once: with observeDistance 5, a player 6 m
        /// away is inside 5 + 1.5, while one 8 m away starts an approach.
        /// </summary>
        void BeginEncounter(PlayerControllerB player, float patience = 3f)
        {
            bitesDone = 0;
            approachPatience = patience;
            bool custom;
            Vector3 goal = ObserveGoal(player, out custom);
            bool far = custom
                ? FlatGap(transform.position, goal) > 1.5f
                : FlatGap(transform.position, player.transform.position) > observeDistance + 1.5f;
            if (far)
            {
                approaching = true;
                approachSince = Time.time;
                SetState(StChase);
                return;
            }
            StartObserving();
        }

        /// <summary>
        /// Debug trace, written only when profiling is on and the ability is Hoppy, at most every
        /// 0.5 s.
        /// </summary>
        void TraceChase(PlayerControllerB player, string branch)
        {
            if (!Plugin.ProfileAI) return;
            HoppyAbility hoppy = ability as HoppyAbility;
            if (hoppy == null || Time.time < nextChaseTrace) return;
            nextChaseTrace = Time.time + 0.5f;
            Vector3 target = player ? player.transform.position : LastPlayerPosition;
            Plugin.Log.LogInfo($"Critter #{NetworkObjectId} poursuite branche={branch} vu={player != null} depuis-vu={SinceSeen:F1} ecart={FlatGap(transform.position, target):F1} capacite={(player ? hoppy.Refusal : "-")}");
        }

        /// <summary>
        /// The ability may supply its own observation point, and custom reports whether it did;
        /// otherwise the goal is the player's position.
        /// </summary>
        Vector3 ObserveGoal(PlayerControllerB player, out bool custom)
        {
            Vector3 point = ability.ObservePoint(this, player, out custom);
            return custom ? point : player.transform.position;
        }

        /// <summary>
        /// Draws the watch time for the personality. A pending shorten is used once: 10 s with
        /// factor 0.5 becomes 5 s, and shortenUntil is cleared so the next observation is not cut
        /// too.
        /// </summary>
        void StartObserving()
        {
            approaching = false;
            watchTime = Between(ObserveMin(), ObserveMax());
            if (Time.time < shortenUntil)
            {
                watchTime *= shortenFactor;
                shortenUntil = 0f;
            }
            Brake();
            SetState(StObserve);
        }

        /// <summary>
        /// Per-tick decision step. Gaze and eyes are published before the ability runs, so they
        /// still update on ticks the ability takes over by returning true.
        /// </summary>
        protected override void Think()
        {
            PlayerControllerB seen = SeenPlayer;
            PublishGaze(seen);
            PublishEyes();
            if (ability.Think(this)) return;
            // Leaves for good only after three successful retreats, unseen by every player for 6
            // s, while searching or in the flee state (Retreat), and only if the type can be
            // destroyed.
            if (retreats >= 3 && HiddenFromAll(6f) && (State == StSearch || State == Retreat) && enemyType.canBeDestroyed)
            {
                Plugin.Log.LogInfo($"{enemyType.enemyName} #{NetworkObjectId} s'en va : {retreats} fuites, hors de vue de tous depuis 6 s");
                KillEnemyOnOwnerClient(true);
                return;
            }
            // GrowlTick runs before the state switch and uses the state as it stood at the start
            // of this tick.
            GrowlTick();
            switch (State)
            {
                case StSearch:
                    // An encounter needs a seen player and an expired nextHunt cooldown. Otherwise
                    // it follows an investigation, or patrols if there is none.
                    if (seen && Time.time >= nextHunt) { BeginEncounter(seen, 3f); return; }
                    if (!TryInvestigate()) Patrol(CritterPatrolSpeed);
                    return;
                case StObserve:
                    // Losing sight for more than 5 s ends observation. Either the watch time
                    // ending or the player coming within 3.4 m starts a real chase.
                    if (SinceSeen > 5f) { SetState(StSearch); return; }
                    if (StateAge > watchTime || InRange(seen, 3.4f))
                    {
                        approaching = false;
                        SetState(StChase);
                        return;
                    }
                    // Braking every tick keeps it still while it turns to face the player.
                    Brake();
                    Face(seen);
                    return;
                case StChase:
                    // Approach phase inside Chase. Without sight it heads for the last known
                    // position and gives up after approachPatience seconds.
                    if (approaching)
                    {
                        if (SinceSeen > approachPatience) { approaching = false; SetState(StSearch); return; }
                        Vector3 playerPos = seen ? seen.transform.position : LastPlayerPosition;
                        bool custom = false;
                        Vector3 goal = seen ? ObserveGoal(seen, out custom) : playerPos;
                        // A player who walks up first, within 2.2 m of a creature with its own
                        // point or 3.4 m otherwise, ends the approach. There is no return, so the
                        // same tick falls through to the chase code below.
                        if (InRange(seen, custom ? 2.2f : 3.4f))
                        {
                            approaching = false;
                            if (Plugin.ProfileAI)
                                Plugin.Log.LogInfo($"Critter #{NetworkObjectId} approche annulee : joueur a {FlatGap(transform.position, playerPos):F1} m (point propre={custom})");
                        }
                        else
                        {
                            // The approach has arrived when it is within 0.6 m of the ability's
                            // point, or within observeDistance of the player. It also ends after
                            // ApproachMax seconds even if it has not arrived.
                            bool arrived = custom
                                ? FlatGap(transform.position, goal) <= 0.6f
                                : FlatGap(transform.position, playerPos) <= observeDistance;
                            if (arrived || Time.time - approachSince > ApproachMax)
                            {
                                if (custom && Plugin.ProfileAI && seen)
                                {
                                    Vector3 look = seen.gameplayCamera ? seen.gameplayCamera.transform.forward : seen.transform.forward;
                                    Vector3 offset = transform.position - seen.transform.position;
                                    look.y = offset.y = 0f;
                                    Plugin.Log.LogInfo($"Critter #{NetworkObjectId} observation point propre arrive={arrived} ecart-point={FlatGap(transform.position, goal):F1} m angle={Vector3.Angle(look, offset):F0} distance={offset.magnitude:F1} m");
                                }
                                StartObserving();
                                return;
                            }
                            Go(goal, ApproachSpeed);
                            return;
                        }
                    }
                    // Real chase, in priority order: bite if in reach; flee on a stalled route, a
                    // chase longer than ChaseLimit, or losing sight (7 s while the route is
                    // progressing, 3 s otherwise); keep an ongoing bond; let the ability chase;
                    // try a bond; otherwise walk to the last known position.
                    if (CanStrike(seen, HitRange)) { BeginAttack(seen, StAttack); return; }
                    if (SinceSeen > (RouteProgressing ? 7f : 3f) || StateAge > ChaseLimit || RouteStalled) { Flee(); return; }
                    if (Time.time < bondUntil) { Go(bondTarget, BondSpeed); return; }
                    if (seen && ability.Chase(this, seen)) { TraceChase(seen, "capacite"); return; }
                    if (TryBond(seen)) { TraceChase(seen, "bond-socle"); return; }
                    TraceChase(seen, "marche");
                    Go(LastPlayerPosition, CritterChaseSpeed);
                    return;
                case StAttack:
                    // ContinueAttack returns false once the bite has finished, and only then is
                    // the bite counted.
                    if (!ContinueAttack()) AfterBite();
                    return;
                case Retreat:
                    // The retreat ends after FleeTime seconds, within 2 m of the escape point (a
                    // squared distance of 4), or on a stalled route. Hunting may restart 2 s
                    // later.
                    if (StateAge > FleeTime || (transform.position - escape).sqrMagnitude < 4f || RouteStalled)
                    {
                        nextHunt = Time.time + 2f;
                        bitesDone = 0;
                        SetState(StSearch);
                    }
                    else Go(escape, CritterFleeSpeed);
                    return;
            }
        }

        /// <summary>
        /// An ability that is holding the player keeps the chase going whatever the count.
        /// Otherwise it keeps biting while bites remain and HP is above the flee threshold: a
        /// playful creature re-chases after its first bite and flees after its second.
        /// </summary>
        void AfterBite()
        {
            bitesDone++;
            if (ability.Holding)
            {
                approaching = false;
                SetState(StChase);
                return;
            }
            if (bitesDone < Bites() && enemyHP > FleeHp())
            {
                SetState(StChase);
                return;
            }
            Flee();
        }

        /// <summary>
        /// Flees horizontally away from the visible player, or from the last known position. If it
        /// stands on that point it flees backwards instead.
        /// </summary>
        void Flee()
        {
            approaching = false;
            Vector3 threat = CanTarget(SeenPlayer) ? SeenPlayer.transform.position : LastPlayerPosition;
            Vector3 away = transform.position - threat;
            away.y = 0f;
            if (away.sqrMagnitude < 0.1f) away = -transform.forward;
            // While the retry cooldown runs, TryFindEscape is not called at all and the failure
            // path is taken directly.
            if (Time.time < fleeRetryAt || !TryFindEscape(away, threat, out escape, FleeLength))
            {
                if (Time.time >= fleeRetryAt)
                {
                    fleeRetryAt = Time.time + 1.5f;
                    if (Plugin.ProfileAI)
                        Plugin.Log.LogInfo($"Critter #{NetworkObjectId} fuite impossible : menace a {Vector3.Distance(transform.position, threat):F1} m, defenses={cornered}, morsures={bitesDone} ; refus : {EscapeReport}");
                }
                // Clamping to Bites means that after a counter-chase, the next bite brings the
                // count past Bites, so AfterBite calls Flee again.
                if (bitesDone > Bites()) bitesDone = Bites();
                // Cornered by a visible player within 8 m, it fights back with up to two
                // counter-chases, then stops and searches with a 4 s hunt delay.
                if (CanTarget(SeenPlayer) && InRange(SeenPlayer, 8f) && !RouteStalled && cornered < 2)
                {
                    cornered++;
                    nextHunt = Time.time;
                    SetState(StChase);
                    return;
                }
                cornered = 0;
                Halt();
                nextHunt = Time.time + 4f;
                SetState(StSearch);
                return;
            }
            // A real escape resets the encounter. The third retreat calls ResetWatched once,
            // because the count only equals 3 a single time.
            bitesDone = 0;
            retreats++;
            if (retreats == 3) ResetWatched();
            cornered = 0;
            SetState(Retreat);
        }

        protected override float EffectiveHearingThreshold
        {
            // Catnap creatures use a threshold multiplied by CatnapHearingFactor; all others use
            // the base value.
            get { return ability is CatnapAbility ? HearingThreshold * CatnapHearingFactor : HearingThreshold; }
        }

        /// <summary>
        /// HeardReaction records which branch handled the sound. A busy ability ignores it.
        /// </summary>
        protected override void OnHeard(Vector3 position, float loudness)
        {
            if (ability.Occupied) { HeardReaction = "ignore-capacite"; return; }
            // Outside Search, or while already investigating, sounds are ignored. The exception is
            // a non-shy creature in Search, which redirects its investigation to the new sound.
            if (State != StSearch || Investigating)
            {
                if (State == StSearch && personality != Shy)
                {
                    BeginInvestigation(position, ApproachSpeed);
                    HeardReaction = "enquete-suivi";
                    return;
                }
                HeardReaction = State == StSearch ? "ignore-en-route" : "ignore-etat";
                return;
            }
            // A shy creature that is not angry moves away from the sound, to an escape point
            // reached at flee speed. If no escape exists it ignores the sound.
            if (personality == Shy && Time.time >= angryUntil)
            {
                Vector3 away = transform.position - position;
                away.y = 0f;
                if (away.sqrMagnitude < 0.1f) away = -transform.forward;
                Vector3 refuge;
                if (TryFindEscape(away, position, out refuge, FleeLength))
                {
                    BeginInvestigation(refuge, CritterFleeSpeed);
                    HeardReaction = "fuite";
                    return;
                }
                HeardReaction = "ignore-pas-de-fuite";
                return;
            }
            BeginInvestigation(position, ApproachSpeed);
            HeardReaction = "enquete";
        }

        /// <summary>
        /// Clears the gaze at once instead of waiting for the next PublishGaze.
        /// </summary>
        protected override void OnStunnedHost()
        {
            gazePlayer = null;
            ability.OnStunned(this);
            if (NetLive && gazeTarget.Value != NoGaze) gazeTarget.Value = NoGaze;
        }

        /// <summary>
        /// The ability may take over the hit response. During an attack, a hit that leaves HP at or
        /// below the flee threshold cancels the pending bite and flees, provided the agent is on
        /// the NavMesh.
        /// </summary>
        protected override void OnSurvivingHit(PlayerControllerB attacker)
        {
            if (ability.OnHit(this, attacker)) return;
            if (State == StAttack && enemyHP <= FleeHp() && agent.enabled && agent.isOnNavMesh)
            {
                CancelPendingAttack();
                Flee();
                return;
            }
            // Other hits during an attack, during a retreat, or without a usable agent change
            // nothing.
            if (State == StAttack || State == Retreat || !agent.enabled || !agent.isOnNavMesh) return;
            if (enemyHP <= FleeHp()) { Flee(); return; }
            // A hit while searching or observing, with a targetable player in sight, starts a real
            // chase straight away.
            if ((State == StSearch || State == StObserve) && CanTarget(SeenPlayer))
            {
                approaching = false;
                SetState(StChase);
            }
        }

        /// <summary>
        /// Distance asked of TryFindEscape: the flee speed, capped by SpeedCap, times FleeTime,
        /// times 0.9. The defaults give min(2, 2.1) * 8 * 0.9 = 14.4 m.
        /// </summary>
        float FleeLength { get { return Mathf.Min(CritterFleeSpeed, SpeedCap) * FleeTime * 0.9f; } }

        /// <summary>
        /// Stride used when the tuned stride is 0.05 or less.
        /// </summary>
        const float ReferenceStride = 0.7f;

        public float strideSpeed = 0.7f, critterMinCadence = 0.6f, critterMaxCadence = 3f,
              CritterPatrolSpeed = 1f, CritterChaseSpeed = 2f, CritterFleeSpeed = 2f,
              FleeTime = 8f;
        /// <summary>
        /// angryUntil and angryBites are set by BecomeAngry. shortenUntil and nextShorten are used
        /// by ShortenObservation.
        /// </summary>
        float angryUntil, shortenUntil, nextShorten; int angryBites;
        /// <summary>
        /// The defaults give 0.7 * 3 = 2.1.
        /// </summary>
        protected override float SpeedCap { get { return StrideSpeed * critterMaxCadence; } }
        /// <summary>
        /// True for the length of a bond.
        /// </summary>
        protected override bool Ungoverned { get { return Time.time < bondUntil; } }
        protected override bool StartGate { get { return true; } }

        /// <summary>
        /// 0 means no override; FleeHp only uses positive values.
        /// </summary>
        int fleeHpOverride;

        /// <summary>
        /// The base tuning loads first. LoadHearing is called after ApproachSpeed is read, so it
        /// receives the tuned value.
        /// </summary>
        protected override void LoadTuning()
        {
            base.LoadTuning();
            strideSpeed = Plugin.Tune("Critters.Foulee", strideSpeed);
            critterMinCadence = Plugin.Tune("Critters.CadenceMin", critterMinCadence);
            critterMaxCadence = Plugin.Tune("Critters.CadenceMax", critterMaxCadence);
            CritterPatrolSpeed = Plugin.Tune("Critters.VitessePatrouille", CritterPatrolSpeed);
            CritterChaseSpeed = Plugin.Tune("Critters.VitessePoursuite", CritterChaseSpeed);
            CritterFleeSpeed = Plugin.Tune("Critters.VitesseFuite", CritterFleeSpeed);
            BondEnabled = Plugin.TuneFlag("Critters.Bond", BondEnabled);
            bondRange = Plugin.Tune("Critters.BondPortee", bondRange);
            bondDistance = Plugin.Tune("Critters.BondDistance", bondDistance);
            bondTime = Plugin.Tune("Critters.BondDuree", bondTime);
            FleeTime = Plugin.Tune("Critters.DureeFuite", FleeTime);
            GazeEnabled = Plugin.Gameplay<bool>("Regard.Actif", GazeEnabled);
            BiteMotion = Plugin.Effect("Critters.MorsureAnimee", BiteMotion, "Morsure animée des Critters (tête et gueule, ajoutée : les mods d'origine n'ont aucun clip de morsure).");
            GazeYawMax = Plugin.Gameplay<float>("Regard.LacetMax", GazeYawMax);
            GazePitchMax = Plugin.Gameplay<float>("Regard.TangageMax", GazePitchMax);
            GazeTurnSpeed = Plugin.Gameplay<float>("Regard.VitesseTete", GazeTurnSpeed);
            GazeRange = Plugin.Gameplay<float>("Regard.Portee", GazeRange);
            ShyObserveMin = Plugin.Gameplay<float>("Timide.ObservationMin", ShyObserveMin);
            ShyObserveMax = Plugin.Gameplay<float>("Timide.ObservationMax", ShyObserveMax);
            ShyBites = Plugin.Gameplay<int>("Timide.Morsures", ShyBites);
            ShyFleeHp = Plugin.Gameplay<int>("Timide.FuiteAPV", ShyFleeHp);
            PlayfulObserveMin = Plugin.Gameplay<float>("Joueur.ObservationMin", PlayfulObserveMin);
            PlayfulObserveMax = Plugin.Gameplay<float>("Joueur.ObservationMax", PlayfulObserveMax);
            PlayfulBites = Plugin.Gameplay<int>("Joueur.Morsures", PlayfulBites);
            PlayfulFleeHp = Plugin.Gameplay<int>("Joueur.FuiteAPV", PlayfulFleeHp);
            AggressiveObserveMin = Plugin.Gameplay<float>("Agressif.ObservationMin", AggressiveObserveMin);
            AggressiveObserveMax = Plugin.Gameplay<float>("Agressif.ObservationMax", AggressiveObserveMax);
            AggressiveBites = Plugin.Gameplay<int>("Agressif.Morsures", AggressiveBites);
            AggressiveFleeHp = Plugin.Gameplay<int>("Agressif.FuiteAPV", AggressiveFleeHp);
            AggressiveChaseMax = Plugin.Gameplay<float>("Agressif.PoursuiteMax", AggressiveChaseMax);
            ChaseMax = Plugin.Gameplay<float>("Critters.PoursuiteMax", ChaseMax);
            ObserveDistanceMin = Plugin.Gameplay<float>("Observation.DistanceMin", ObserveDistanceMin);
            ObserveDistanceMax = Plugin.Gameplay<float>("Observation.DistanceMax", ObserveDistanceMax);
            ApproachSpeed = Plugin.Gameplay<float>("Observation.VitesseApproche", ApproachSpeed);
            ApproachMax = Plugin.Gameplay<float>("Observation.ApprocheMax", ApproachMax);
            GrowlMin = Plugin.Gameplay<float>("Grognement.IntervalleMin", GrowlMin);
            GrowlMax = Plugin.Gameplay<float>("Grognement.IntervalleMax", GrowlMax);
            PresenceSound = Plugin.Gameplay<string>("Grognement.Son", PresenceSound);
            LoadHearing("Critters", 0.2f, ApproachSpeed);
            CatnapHearingFactor = Plugin.Gameplay<float>("Critters", "Ouie.FacteurCatnap", CatnapHearingFactor);
            LoadAbilityTuning();
            LoadEffectAbilityTuning();
            LoadTuningEffects();
        }

        protected override bool IsMovingClip(string clip)
        {
            // Clip names containing "Forward" count as movement.
            return clip.Contains("Forward");
        }

        protected override float AccelerationFor(float speed)
        {
            // Le bond franchit quelques mètres en un instant : l'accélération normale l'allongerait.
            if (Time.time < bondUntil) return bondAcceleration;
            return base.AccelerationFor(speed);
        }
        /// <summary>
        /// Values of 0.05 or less fall back to ReferenceStride.
        /// </summary>
        float StrideSpeed { get { return strideSpeed > 0.05f ? strideSpeed : ReferenceStride; } }

        protected override void OnSpeedMeasured()
        {
            // Stride cadence follows the measured speed only in the walking states; observing,
            // attacking and death count as not moving.
            bool moving = !isEnemyDead && (State == StSearch || State == StChase || State == Retreat);
            FollowStride(StrideSpeed, moving, critterMaxCadence, critterMinCadence);
        }

        // Signal « yeux rouges » envoyé aux clients par le canal des sons.
        const string EyesRedSignal = "@EyesRed";
        // Maillage et matériaux des yeux : récupérés dans l'asset bundle par ConfigureEyes.
        [SerializeField] SkinnedMeshRenderer eyes;
        [SerializeField] Material whiteEyes, redEyes;
        // Yeux rouges : instance serveur + clients via le signal ci-dessus.
        bool hostEyesRed;

        /// <summary>
        /// Red in a real chase or an attack. Only a change is handled, and only the switch to red
        /// during Chase is signalled. ApplyPose handles Attack and the return to white on each
        /// machine.
        /// </summary>
        void PublishEyes()
        {
            bool wanted = !isEnemyDead && ((State == StChase && !approaching) || State == StAttack);
            if (wanted == hostEyesRed) return;
            hostEyesRed = wanted;
            if (wanted && State == StChase && NetLive) SignalSound(EyesRedSignal);
        }

        /// <summary>
        /// Strafe state, local to each machine: the last yaw sampled, the turn accumulated since
        /// strafeSince, the side shown (-1, 0 or 1), and the time until which a side step is held.
        /// </summary>
        bool strafeKnown, strafeLogged;
        int strafeSide;
        float strafeYaw, strafeSince, strafeTurn, strafeUntil;

        protected override float StrikeFear { get { return BiteFear; } }

        /// <summary>
        /// Clients may receive the signal after the state has moved on, so it is applied only while
        /// still chasing or attacking.
        /// </summary>
        protected override void OnSignal(string name)
        {
            if (name == EyesRedSignal && !isEnemyDead && (State == StChase || State == StAttack)) SetEyes(true);
        }

        /// <summary>
        /// Every pose change stops strafing. Attack turns eyes red, and so does Chase when it is
        /// the initial pose, where the signal was never seen. Any other state except Chase turns
        /// them white. A normal entry into Chase waits for the signal, because the approach also
        /// uses Chase.
        /// </summary>
        void PoseEffects(int value, bool initial)
        {
            StopStrafe();
            if (value == StAttack || (initial && value == StChase)) SetEyes(true);
            else if (value != StChase) { hostEyesRed = false; SetEyes(false); }
        }

        protected override string[] SoundNames
        {
            // The eyes signal is listed with the real sounds, so it can travel through the sound
            // channel.
            get { return new[] { "CritterFootstep1", "CritterBite1", "CritterInjured1", "SmilingCritterDeath1", EyesRedSignal }; }
        }
        protected override string HurtSound { get { return "CritterInjured1"; } }

        /// <summary>
        /// Maps each known sound name to its route. Any other name returns false with a default
        /// route.
        /// </summary>
        protected override bool OriginalRoute(string name, out SoundRoute route)
        {
            switch (name)
            {
                case "CritterFootstep1": route = new SoundRoute(null, 0.7f, 0f, 0f); return true;
                case "CritterBite1": route = new SoundRoute("BiteSFX", 1f, 0.9f, 1f); return true;
                case "CritterInjured1": route = new SoundRoute("InjuredSFX", 1f, 0.9f, 1f); return true;
                case "SmilingCritterDeath1": route = new SoundRoute("CreepySFX", 1.5f, 0f, 0f); return true;
                default: route = default(SoundRoute); return false;
            }
        }

        internal override void Footstep() { Sound("CritterFootstep1"); }

        internal override void AnimationSound(string key)
        {
            // During an attack the bite sound already played when ApplyPose entered the state, so
            // this animation event does not repeat it.
            if (key == "PlayRandomBiteSound" && State != StAttack) Sound("CritterBite1");
            if (key == "PlayRandomInjuredSound") Sound("CritterInjured1");
        }

        /// <summary>
        /// Bond with the default tuning, gated by its cooldown.
        /// </summary>
        bool TryBond(PlayerControllerB player) { return BondEnabled && Time.time >= nextBond && StartBond(player, bondRange, bondDistance, bondTime, bondCooldown); }

        /// <summary>
        /// The bond jumps toward the player but stops short of it: length = min(distance, gap -
        /// 0.65 * HitRange). With a 3 m gap and HitRange 2, that is min(2, 1.7) = 1.7 m. A jump of
        /// 0.2 m or less is refused.
        /// </summary>
        internal bool StartBond(PlayerControllerB player, float range, float distance, float time, float cooldown)
        {
            if (!BondEnabled || !CanStrike(player, range)) return false;
            Vector3 toPlayer = player.transform.position - transform.position;
            toPlayer.y = 0f;
            float length = Mathf.Min(distance, toPlayer.magnitude - HitRange * 0.65f);
            if (length <= 0.2f) return false;
            bondTarget = transform.position + toPlayer.normalized * length;
            bondUntil = Time.time + time;
            // Speed is computed from the full distance, not the shortened length: 2 m over 0.3 s
            // gives 6.67 m/s. The cooldown starts only after a successful bond.
            bondSpeedNow = distance / Mathf.Max(0.1f, time);
            nextBond = Time.time + cooldown;
            Go(bondTarget, BondSpeed);
            if (Plugin.ProfileAI)
                Plugin.Log.LogInfo($"Critter #{NetworkObjectId} bond: {length:F2} m en {time:F2} s ({bondSpeedNow:F1} m/s)");
            return true;
        }

        public bool BondEnabled = true;
        public float bondRange = 3.5f, bondDistance = 2f, bondTime = 0.3f, bondCooldown = 4f,
              bondAcceleration = 60f;
        float bondSpeedNow = 6.67f;
        float bondUntil, nextBond;
        float BondSpeed { get { return bondSpeedNow; } }
        Vector3 bondTarget;

        /// <summary>
        /// Called for each state change. The initial flag marks a state applied on arrival rather
        /// than entered live, so the bite and death sounds are skipped then.
        /// </summary>
        protected override void ApplyPose(int value, bool initial)
        {
            PoseEffects(value, initial);
            Bool("Idling", value == StObserve || value == Rest || value == StAttack);
            Bool("Forward", value == StSearch || value == StChase || value == Retreat);
            if (!initial && value == StAttack)
            {
                Sound("CritterBite1");
                biteStartedAt = Time.time;
            }
            if (value == Dead)
            {
                // With two animator layers, death moves all weight to the second layer before the
                // KillEnemy trigger.
                if (creatureAnimator.layerCount == 2) { creatureAnimator.SetLayerWeight(0, 0f); creatureAnimator.SetLayerWeight(1, 1f); }
                Trigger("KillEnemy");
                if (!initial) Sound("SmilingCritterDeath1");
            }
        }

        /// <summary>
        /// strafeKnown is always cleared, so the next sample starts a new measurement. The animator
        /// bools are touched only if a side step was showing.
        /// </summary>
        void StopStrafe()
        {
            strafeKnown = false;
            if (strafeSide == 0) return;
            strafeSide = 0;
            Bool("StrafeLeft", false);
            Bool("StrafeRight", false);
        }

        /// <summary>
        /// Side 0 turns Idling back on; a side step turns it off.
        /// </summary>
        void ApplyStrafe(int side)
        {
            strafeSide = side;
            Bool("StrafeLeft", side < 0);
            Bool("StrafeRight", side > 0);
            Bool("Idling", side == 0);
        }

        /// <summary>
        /// Measures the body's yaw rate over windows of at least 0.2 s. A 10° turn over 0.25 s is
        /// 40°/s, above 25, so it steps right. Once the turn stops, the step is held for StrafeHold
        /// seconds before returning to idle.
        /// </summary>
        void StrafeTick()
        {
            const float grace = 0.2f;
            bool possible = StrafeEnabled && !isEnemyDead && State == StObserve && HasBool("StrafeLeft") && HasBool("StrafeRight");
            // Hors observation, le pas de côté est désactivé.
            if (!possible) { if (strafeSide != 0) { StopStrafe(); if (State == StObserve) Bool("Idling", true); } strafeKnown = false; return; }
            float now = Time.time, yaw = transform.eulerAngles.y;
            // The first sample only records the yaw, so there is a baseline to measure from.
            if (!strafeKnown) { strafeKnown = true; strafeYaw = yaw; strafeSince = now; strafeTurn = 0f; return; }
            float delta = Mathf.DeltaAngle(strafeYaw, yaw);
            strafeYaw = yaw;
            // Plus de 90° en une trame : un déplacement brutal, pas une rotation.
            if (Mathf.Abs(delta) > 90f) { strafeSince = now; strafeTurn = 0f; return; }
            strafeTurn += delta;
            if (now - strafeSince < grace) return;
            float rate = strafeTurn / (now - strafeSince);
            strafeSince = now;
            strafeTurn = 0f;
            int side = rate > StrafeMinRate ? 1 : rate < -StrafeMinRate ? -1 : 0;
            if (side != 0)
            {
                strafeUntil = now + StrafeHold;
                if (side != strafeSide) { ApplyStrafe(side); if (!strafeLogged) { strafeLogged = true; Plugin.Log.LogInfo($"Critter {critterProfile} #{NetworkObjectId} pas de cote {(side > 0 ? "droite" : "gauche")} ({rate:F0} deg/s) server={IsServer}"); } }
            }
            else if (strafeSide != 0 && now >= strafeUntil) ApplyStrafe(0);
        }

        public override void Update()
        {
            base.Update();
            // Pas de côté : local (non RPC), chaque machine qui observe l'animation le voit.
            StrafeTick();
        }

        /// <summary>
        /// Reloads the fields above from per-ability config sections; the current value is the
        /// default.
        /// </summary>
        void LoadAbilityTuning()
        {
            BubbaSound = Plugin.Gameplay<string>("Bubba", "Son", BubbaSound);
            BubbaRadius = Plugin.Gameplay<float>("Bubba", "Rayon", BubbaRadius);
            BubbaCooldown = Plugin.Gameplay<float>("Bubba", "Delai", BubbaCooldown);
            BubbaAngleMin = Plugin.Gameplay<float>("Bubba", "AngleMin", BubbaAngleMin);
            BubbaAngleMax = Plugin.Gameplay<float>("Bubba", "AngleMax", BubbaAngleMax);
            BubbaMaxAlerted = Plugin.Gameplay<int>("Bubba", "AlertesMax", BubbaMaxAlerted);
            CraftyNodeMin = Plugin.Gameplay<float>("Crafty", "NoeudMin", CraftyNodeMin);
            CraftyNodeMax = Plugin.Gameplay<float>("Crafty", "NoeudMax", CraftyNodeMax);
            CraftyWaitMax = Plugin.Gameplay<float>("Crafty", "AttenteMax", CraftyWaitMax);
            CraftyTravelMax = Plugin.Gameplay<float>("Crafty", "TrajetMax", CraftyTravelMax);
            CraftyCooldown = Plugin.Gameplay<float>("Crafty", "Delai", CraftyCooldown);
            CraftyTriggerRange = Plugin.Gameplay<float>("Crafty", "PorteeDeclenchement", CraftyTriggerRange);
            CraftyBackDot = Plugin.Gameplay<float>("Crafty", "SeuilDeDos", CraftyBackDot);
            CraftyPounceDistance = Plugin.Gameplay<float>("Crafty", "BondDistance", CraftyPounceDistance);
            CraftyPounceTime = Plugin.Gameplay<float>("Crafty", "BondDuree", CraftyPounceTime);
            DogdayFleeHp = Plugin.Gameplay<int>("Dogday", "FuiteAPV", DogdayFleeHp);
            DogdayLeadRadius = Plugin.Gameplay<float>("Dogday", "Rayon", DogdayLeadRadius);
            DogdayLeadFactor = Plugin.Gameplay<float>("Dogday", "Facteur", DogdayLeadFactor);
            DogdayLeadCooldown = Plugin.Gameplay<float>("Dogday", "Delai", DogdayLeadCooldown);
            HoppyZigMin = Plugin.Gameplay<float>("Hoppy", "ZigzagMin", HoppyZigMin);
            HoppyZigMax = Plugin.Gameplay<float>("Hoppy", "ZigzagMax", HoppyZigMax);
            HoppyZigPeriod = Plugin.Gameplay<float>("Hoppy", "ZigzagPeriode", HoppyZigPeriod);
            HoppyLeapRange = Plugin.Gameplay<float>("Hoppy", "BondPortee", HoppyLeapRange);
            HoppyLeapDistance = Plugin.Gameplay<float>("Hoppy", "BondDistance", HoppyLeapDistance);
            HoppyLeapSpeed = Plugin.Gameplay<float>("Hoppy", "BondVitesse", HoppyLeapSpeed);
            HoppyLeapCooldown = Plugin.Gameplay<float>("Hoppy", "Delai", HoppyLeapCooldown);
            PickySound = Plugin.Gameplay<string>("Picky", "Son", PickySound);
            PickyRadius = Plugin.Gameplay<float>("Picky", "Rayon", PickyRadius);
            PickySearchEvery = Plugin.Gameplay<float>("Picky", "RechercheToutes", PickySearchEvery);
            PickySniffMin = Plugin.Gameplay<float>("Picky", "RenifleMin", PickySniffMin);
            PickySniffMax = Plugin.Gameplay<float>("Picky", "RenifleMax", PickySniffMax);
            PickyWatchTime = Plugin.Gameplay<float>("Picky", "Surveillance", PickyWatchTime);
            PickyCooldown = Plugin.Gameplay<float>("Picky", "Delai", PickyCooldown);
            PickyAngerTime = Plugin.Gameplay<float>("Picky", "DureeColere", PickyAngerTime);
            PickyBites = Plugin.Gameplay<int>("Picky", "Morsures", PickyBites);
        }

        /// <summary>
        /// The ability cleans up before the creature leaves the registry and the base class tears
        /// down.
        /// </summary>
        public override void OnDestroy()
        {
            ability.OnRemoved(this);
            All.Remove(this);
            base.OnDestroy();
        }

        /// <summary>
        /// Internal access to protected base members, used by the ability classes.
        /// </summary>
        internal int CurState { get { return State; } }
        internal PlayerControllerB Seen { get { return SeenPlayer; } }
        internal bool IsApproaching { get { return approaching; } }
        internal int Retreats { get { return retreats; } }
        internal bool Alive { get { return !isEnemyDead && IsSpawned; } }
        internal float Rand(float min, float max) { return Between(min, max); }
        internal float PatrolSpeed { get { return CritterPatrolSpeed; } }
        internal float ChaseSpeedNow { get { return CritterChaseSpeed; } }
        internal float ApproachSpeedNow { get { return ApproachSpeed; } }
        internal float StrikeReach { get { return HitRange; } }
        internal bool Stalled { get { return RouteStalled; } }
        internal bool NavReady { get { return agent && agent.enabled && agent.isOnNavMesh; } }
        internal NavMeshAgent Nav { get { return agent; } }
        internal GameObject[] Nodes { get { return allAINodes; } }

        internal void MoveTo(Vector3 position, float speed) { Go(position, speed); }
        internal void Stop() { Halt(); }
        internal void ToState(int state) { SetState(state); }
        internal void LookAt(PlayerControllerB player) { Face(player); }

        /// <summary>
        /// Empty or null names are ignored.
        /// </summary>
        internal void Say(string sound)
        {
            if (!string.IsNullOrEmpty(sound)) SignalSound(sound);
        }

        internal bool Strikeable(PlayerControllerB player, float range) { return CanStrike(player, range); }
        internal bool Targetable(PlayerControllerB player) { return CanTarget(player); }
        internal bool Sample(Vector3 position, float radius, out Vector3 destination) { return TrySampleRoute(position, radius, out destination); }

        internal void LogAbility(string text)
        {
            if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Critter #{NetworkObjectId} capacite={text}");
        }

        /// <summary>
        /// Turns a shy creature into a playful one; other personalities are left unchanged.
        /// </summary>
        internal void AvoidShy()
        {
            if (personality == Shy) personality = Playful;
        }

        /// <summary>
        /// A value of 0 or below gives the threshold back to anger and personality.
        /// </summary>
        internal void OverrideFleeHp(int hp) { fleeHpOverride = hp; }

        /// <summary>
        /// Nearest targetable player by horizontal distance. Returns null, with gap at
        /// float.MaxValue, when no player can be targeted.
        /// </summary>
        internal PlayerControllerB Nearest(out float gap)
        {
            PlayerControllerB nearest = null;
            gap = float.MaxValue;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!CanTarget(player)) continue;
                float d = FlatGap(transform.position, player.transform.position);
                if (d < gap) { gap = d; nearest = player; }
            }
            return nearest;
        }

        /// <summary>
        /// Skips observation: it records the player as seen, resets bites and starts a real chase.
        /// </summary>
        internal void Engage(PlayerControllerB player)
        {
            NoteSeen(player);
            approaching = false;
            bitesDone = 0;
            SetState(StChase);
        }

        /// <summary>
        /// Until the time runs out, Bites uses this count (at least 1), FleeHp uses the aggressive
        /// threshold, ChaseLimit uses AggressiveChaseMax, and a shy creature investigates sounds
        /// instead of fleeing them.
        /// </summary>
        internal void BecomeAngry(float seconds, int bites)
        {
            angryUntil = Time.time + seconds;
            angryBites = bites;
        }

        internal bool Alert(PlayerControllerB target)
        {
            // Only a live, searching creature with fewer than 3 retreats, a usable NavMesh agent
            // and a targetable player answers. It uses an 8 s approach patience instead of 3.
            if (!Alive || State != StSearch || retreats >= 3 || !NavReady || !CanTarget(target)) return false;
            NoteSeen(target);
            BeginEncounter(target, 8f);
            return true;
        }

        /// <summary>
        /// While observing, only the remaining time is scaled: a 10 s watch, 4 s in, with factor
        /// 0.5 becomes 4 + 6 * 0.5 = 7 s. In Search or during an approach, the factor is kept for
        /// 20 s for the next StartObserving. The cooldown starts only on success.
        /// </summary>
        internal bool ShortenObservation(float factor, float cooldown)
        {
            float now = Time.time;
            if (!Alive || now < nextShorten) return false;
            if (State == StObserve)
                watchTime = StateAge + Mathf.Max(0f, watchTime - StateAge) * factor;
            else if (State == StSearch || (State == StChase && approaching))
            {
                shortenUntil = now + 20f;
                shortenFactor = factor;
            }
            else return false;
            nextShorten = now + cooldown;
            return true;
        }

        /// <summary>
        /// Hug and catnap durations go through Capped, because these effects are applied on the
        /// client.
        /// </summary>
        void LoadEffectAbilityTuning()
        {
            HugDuration = Capped("Bobby.CalinDuree", Plugin.Gameplay<float>("Bobby", "CalinDuree", HugDuration));
            HugDivisor = Plugin.Gameplay<float>("Bobby", "CalinRalentissement", HugDivisor);
            HugCooldown = Plugin.Gameplay<float>("Bobby", "Delai", HugCooldown);
            HugDamage = Plugin.Gameplay<int>("Bobby", "DegatsParSeconde", HugDamage);
            CatnapSound = Plugin.Gameplay<string>("Catnap", "Son", CatnapSound);
            CatnapRange = Plugin.Gameplay<float>("Catnap", "Portee", CatnapRange);
            CatnapCooldown = Plugin.Gameplay<float>("Catnap", "Delai", CatnapCooldown);
            CatnapDuration = Capped("Catnap.Duree", Plugin.Gameplay<float>("Catnap", "Duree", CatnapDuration));
            CatnapDrunk = Plugin.Gameplay<float>("Catnap", "Vertige", CatnapDrunk);
            KickSpeed = Plugin.Gameplay<float>("Kickin", "Impulsion", KickSpeed);
            KickLift = Plugin.Gameplay<float>("Kickin", "Saut", KickLift);
            KickDuration = Plugin.Gameplay<float>("Kickin", "Duree", KickDuration);
        }

        // Tout effet appliqué par le client coupe à 6 s : un réglage plus long ferait mentir l'effet.
        static float Capped(string name, float seconds)
        {
            // Longer values are logged once and clamped to MaxEffectSeconds.
            if (seconds <= MaxEffectSeconds) return seconds;
            Plugin.LogOnce($"Réglage {name} = {seconds:F1} s trop long : ramené à {MaxEffectSeconds:F1} s (le client coupe tout effet à 6 s).", true);
            return MaxEffectSeconds;
        }

        /// <summary>
        /// These hooks forward straight to the ability.
        /// </summary>
        protected override void OnClientInteraction(PlayerControllerB player) { ability.OnInteract(this, player); }
        protected override void OnStrikeLanded(PlayerControllerB victim) { ability.OnStrike(this, victim); }
        protected override void OnDeathHost() { ability.OnDeath(this); }

        internal int EnemyHp { get { return enemyHP; } }
        internal void Hurt(PlayerControllerB player, int amount) { Damage(player, amount); }
        internal void SendFx(PlayerControllerB target, byte kind, float duration, float strength, float strength2) { SendEffect(target, kind, duration, strength, strength2); }
        /// <summary>
        /// Starts the same flee logic as a finished bite, including the cornered fallback.
        /// </summary>
        internal void Withdraw() { Flee(); }

        /// <summary>
        /// Keeps a real chase going without re-entering the state if already chasing.
        /// </summary>
        internal void HoldChase()
        {
            approaching = false;
            if (State != StChase) SetState(StChase);
        }

        void LoadTuningEffects()
        {
            // Config toggles and values for red eyes and strafe, each stored with its description.
            EyesEnabled = Plugin.Effect("Critters.YeuxRouges", EyesEnabled, "Les yeux des Critters deviennent rouges pendant la poursuite et la morsure (effet d'origine rendu en 0.1.58).");
            StrafeEnabled = Plugin.Effect("Critters.PasDeCote", StrafeEnabled, "Les Critters font des pas de côté (animation) quand leur corps pivote pendant l'observation (effet d'origine rendu en 0.1.58).");
            StrafeMinRate = Plugin.EffectValue("Critters.PasDeCoteVitesseMin", StrafeMinRate, "Vitesse de rotation minimale (degrés par seconde) pour déclencher un pas de côté.");
        }

        /// <summary>
        /// First looks for a direct child named after the creature plus "Eyes", then for any
        /// descendant with that name, inactive ones included. If the mesh or either material is
        /// missing, a warning is logged and eyes is set to null, which makes SetEyes do nothing.
        /// </summary>
        internal void ConfigureEyes(Transform root, AssetBundle bundle, string critterName)
        {
            Transform found = root.Find(critterName + "Eyes");
            eyes = found ? found.GetComponent<SkinnedMeshRenderer>() : null;
            if (!eyes)
                eyes = Array.Find(root.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => r.name == critterName + "Eyes");
            whiteEyes = bundle.LoadAsset<Material>("RuinedSmallEyeMaterial");
            redEyes = bundle.LoadAsset<Material>("RedEyesCritters");
            if (!eyes || !whiteEyes || !redEyes)
            {
                Plugin.Log.LogWarning("Critter " + critterName + " : yeux rouges impossibles (maillage=" + (eyes ? "ok" : "absent")
                    + ", blanc=" + (whiteEyes ? "ok" : "absent") + ", rouge=" + (redEyes ? "ok" : "absent") + ").");
                eyes = null;
            }
        }

        void SetEyes(bool red)
        {
            int wanted = red ? 1 : 0;
            // eyesShown skips repeated requests for the colour already shown.
            if (!eyes || !EyesEnabled || eyesShown == wanted) return;
            eyesShown = wanted;
            Material material = red ? redEyes : whiteEyes;
            // sharedMaterials returns a copy of the array, so slots are changed in the copy and
            // the array is assigned back below.
            Material[] materials = eyes.sharedMaterials;
            bool replaced = false;
            for (int i = 0; i < materials.Length; i++)
            {
                // Every slot holding either eye material is switched. If none matches, slot 0 is
                // used so the colour still changes.
                if (materials[i] == whiteEyes || materials[i] == redEyes)
                {
                    materials[i] = material;
                    replaced = true;
                }
            }
            if (!replaced && materials.Length != 0) materials[0] = material;
            eyes.sharedMaterials = materials;
            if (red) Plugin.Log.LogInfo($"Critter {critterProfile} #{NetworkObjectId} yeux rouges (poursuite) server={IsServer}");
        }
    }
}
