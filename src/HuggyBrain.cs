/*
 * Runs a hunting creature as a state machine driven from Think: patrol (Search), stalking
 * (Observe), charge (Chase), a pause state (Rest), a swipe (Attack) and a capture state (Capture)
 * that the base brain manages.
 * Sightings arrive through SeenPlayer, SinceSeen and LastPlayerPosition, and noises arrive through
 * OnHeard. Stalking, ambush, exhaustion and noise-chasing are all sub-modes of Observe, chosen by
 * the flags ambushing, exhausted and heardStalk, and every entry path resets those flags together.
 * ApplyPose turns each state change into animator bools, triggers and sounds, and it arms the
 * charge roar that OnSpeedMeasured fires once the body has slowed. OnSpeedMeasured also fits clip
 * playback to ground speed, LoadTuning overwrites the public tuning fields from configuration, and
 * Update applies a short knockback after a grab is broken.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;

namespace DaltaNex
{
    // Huggy Wuggy : il patrouille, enquête sur les bruits et traque le joueur en se figeant
    // quand on le regarde. Il charge en rugissant, tend des embuscades, saisit sa victime
    // ou la frappe, enfonce les portes en courant et s'épuise après une longue charge.
    public sealed class HuggyBrain : CapturingBrain
    {
        /// <summary>
        /// Leaves the choice of swipe variant to ArmToward, passing 1; in ApplyPose a PoseVariant
        /// of 1 plays the mirrored attack trigger.
        /// </summary>
        protected override int AttackVariant(PlayerControllerB victim) { return ArmToward(victim, 1); }

        /// <summary>
        /// Reading CaptureAnimationState runs its one-time lookup; when it comes back 0, ApplyPose
        /// uses the Jumpscare trigger instead of a direct crossfade.
        /// </summary>
        bool HasCaptureState { get { return CaptureAnimationState != CaptureStateMissing; } }

        /// <summary>
        /// Fixed combat figures: senses reach 40 m, strikes reach 3.2 m, a swipe lasts 1.15 s with
        /// a 0.45 s wind-up and deals 35 damage, and capture recovery goes to Rest, the
        /// halt-and-wait case in Think.
        /// </summary>
        protected override float SenseRange { get { return 40f; } }
        protected override float HitRange { get { return 3.2f; } }
        protected override float AttackWindup { get { return 0.45f; } }
        protected override float AttackLength { get { return 1.15f; } }
        protected override int AttackDamage { get { return 35; } }
        protected override int CaptureRecoveryState { get { return Rest; } }

        const bool HuggyMirrorIsLeft = true;
        // Hash nul : aucun état de saisie trouvé ; l'état est résolu par nom à l'exécution.
        const int CaptureStateMissing = 0;

        /// <summary>
        /// The resolved capture hash and a flag that limits the animator search to one attempt per
        /// instance.
        /// </summary>
        int captureStateHash;
        bool captureStateTried;
        /// <summary>
        /// Static, so the capture-state result is logged only once across all instances.
        /// </summary>
        static bool captureStateReported;

        const float RoarHold = 5f;
        /// <summary>
        /// Earliest time for the next grab. A successful grab pushes it 22 s ahead, so until then
        /// every in-range strike becomes a swipe.
        /// </summary>
        float nextCharge;
        /// <summary>
        /// A roar armed when the charge began while the creature was still moving fast.
        /// OnSpeedMeasured fires it once speed drops below RoarStopSpeed, or once RoarStopMax
        /// seconds have passed since roarPendingSince.
        /// </summary>
        bool roarPending;
        float roarPendingSince;
        /// <summary>
        /// Minimum seconds between charge roars.
        /// </summary>
        const float RoarCooldown = 30f;
        float nextRoar;
        /// <summary>
        /// Keeps the previous nextRoar so that a pending roar cancelled before it sounds does not
        /// cost a 30 s cooldown.
        /// </summary>
        float roarCooldownBackup;
        /// <summary>
        /// Set when this charge opened with a roar. Think then holds the creature still, facing the
        /// player, while the roar is pending or playing, for at most 5 s.
        /// </summary>
        bool loudChase;
        /// <summary>
        /// Sub-modes of Observe, checked in the order exhausted, ambushing, then heardStalk; when
        /// none is set, plain stalking runs.
        /// </summary>
        bool ambushing;
        bool ambushWaiting;
        bool exhausted;
        /// <summary>
        /// The result of the last gaze sample. It stays unchanged between samples taken 0.26 s
        /// apart.
        /// </summary>
        bool watched;
        bool stalkFrozen;
        /// <summary>
        /// The watched value from the previous frame, used to decide which distance counter gets
        /// each frame's movement.
        /// </summary>
        bool stalkWasWatched;
        /// <summary>
        /// Time of the last sweep or run step. The search pivot scales its turn by the time since
        /// this value.
        /// </summary>
        float lastSweep;
        /// <summary>
        /// The player's last recorded flat position and heading. They update only after more than
        /// 0.3 m of horizontal movement, because 0.09 is that distance squared.
        /// </summary>
        Vector3 seenFrom;
        Vector3 seenDir;
        Vector3 searchPoint;
        Vector3 shufflePoint;
        /// <summary>
        /// searching means a search point is planned. searchedOnce allows only one plan per loss of
        /// sight and is cleared whenever the player is seen again.
        /// </summary>
        bool searching;
        bool searchedOnce;
        bool shuffling;
        float exhaustUntil;
        float ambushUntil;
        float ambushArriveBy;
        float nextGaze;
        /// <summary>
        /// Deadline written by OnSurvivingHit and read once by Rest in Think to decide whether
        /// the charge resumes.
        /// </summary>
        float resumeUntil;
        float recoilUntil;
        /// <summary>
        /// Distance covered while watched and while unwatched during a stalk; both are only
        /// reported in logs.
        /// </summary>
        float stalkWatchedDist;
        float stalkFreeDist;
        /// <summary>
        /// Together with smashedDoor, stops the same door from being triggered again within 1 s.
        /// </summary>
        float nextSmash;
        Vector3 ambushNode;
        Vector3 stalkLastPosition;
        /// <summary>
        /// Knockback velocity that Update applies through the agent until recoilUntil.
        /// </summary>
        Vector3 recoilVelocity;
        DoorLock smashedDoor;
        /// <summary>
        /// Counts stalks, for the log lines only.
        /// </summary>
        int stalkNumber;
        bool heardStalk;
        float heardStalkSince;
        /// <summary>
        /// Static, so the list of diagnostic state names is logged once across all instances.
        /// </summary>
        static bool statesListed;

        /// <summary>
        /// Static cache from clip name to the full-path hash of an animator state, shared by all
        /// instances. It is filled by ResolveState's guesses and by LearnClipState watching which
        /// state is playing.
        /// </summary>
        static readonly Dictionary<string, int> ClipStates = new Dictionary<string, int>();
        /// <summary>
        /// Names tested only for the diagnostic log in ResolveState; the real lookups pass their
        /// own guess lists.
        /// </summary>
        static readonly string[] StateGuesses =
        {
            "ChargeHuggy", "Charge", "Run", "Running", "Chase", "Charging",
            "CrouchWalkHuggy", "CrouchWalk", "Crouch Walk", "Crouch_Walk", "Crouching", "Crouch", "CrouchWalking",
            "CrouchIdleHuggy", "CrouchIdle", "WalkHuggy", "Walk", "Walking", "IdleHuggy", "Idle",
            "RoarHuggy", "Roar", "SitIdleHuggy", "SitIdle", "Sitting",
        };

        /// <summary>
        /// Resolved lazily, because the animator may not be ready when the creature is created.
        /// </summary>
        protected override int CaptureAnimationState
        {
            get
            {
                // Attempted once, and only after the animator reports it is initialised. Until
                // then the getter returns 0, the missing marker.
                if (!captureStateTried && creatureAnimator && creatureAnimator.isInitialized)
                {
                    captureStateTried = true;
                    int hash;
                    // The cache key is the clip name JumpscareHuggy; each guess is tried as a Base
                    // Layer path on layer 0.
                    if (ResolveState("JumpscareHuggy", out hash, "JumpscareHuggy", "Jumpscare"))
                    {
                        captureStateHash = hash;
                        if (Plugin.ProfileAI && !captureStateReported)
                        {
                            captureStateReported = true;
                            Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} etat de saisie resolu : hash={hash} (Base Layer.JumpscareHuggy ou Jumpscare)");
                        }
                    }
                    else if (!captureStateReported)
                    {
                        captureStateReported = true;
                        Plugin.Log.LogWarning($"Huggy #{NetworkObjectId} etat de saisie introuvable (JumpscareHuggy, Jumpscare) : repli sur le declencheur Jumpscare, sans phase de saisie");
                    }
                }
                // Stays 0 when nothing matched, which HasCaptureState reads as no capture state.
                return captureStateHash;
            }
        }

        protected override bool CaptureFacesVictim { get { return true; } }
        /// <summary>
        /// GrabDelay clamped to 0.5–2.3 s. The default of 2 s passes through unchanged, while a
        /// configured 3 s becomes 2.3 s. OnSpeedMeasured also uses this value to slow the capture
        /// clip.
        /// </summary>
        protected override float CaptureStrikeAfter { get { return Mathf.Clamp(GrabDelay, 0.5f, 2.3f); } }
        /// <summary>
        /// Builds a new array on every read.
        /// </summary>
        protected override string[] SoundNames
        {
            get
            {
                return new[]
                {
                    "HuggyRoar1", "HuggyStomp1", "HuggyAttack1", "HuggySitDown",
                    "Huggie_Jumpscare", "HuggyAttackVoice1", "HuggySitUp",
                    "HuggyCrouch1", "HuggySlash",
                    "HuggyRoar1Far", "HuggyRoar2Far", "HuggyRoar3Far",
                };
            }
        }

        /// <summary>
        /// Maps each sound name to a SoundRoute: either a named source or null, followed by three
        /// numbers. Unknown names return false with a default route.
        /// </summary>
        protected override bool OriginalRoute(string name, out SoundRoute route)
        {
            switch (name)
            {
                case "HuggyStomp1": route = new SoundRoute(null, 0.7f, PitchLow, 1f); return true;
                case "HuggyAttack1": route = new SoundRoute(null, 2f, PitchLow, 1f); return true;
                case "HuggyAttackVoice1": route = new SoundRoute("VoiceAudio", 3f, PitchLow, 1f); return true;
                case "HuggyRoar1": route = new SoundRoute("VoiceAudio", 1f, PitchLow, 1f); return true;
                // The three far roars share one route, so StartRoar's random pick from 1 to 3
                // always lands on a routed name.
                case "HuggyRoar1Far":
                case "HuggyRoar2Far":
                case "HuggyRoar3Far": route = new SoundRoute("VoiceFarAudio", 4f, PitchLow, 1f); return true;
                case "HuggySitDown": case "HuggyCrouch1": case "HuggySitUp": route = new SoundRoute(null, 1f, PitchLow, 1f); return true;
                case "HuggySlash": route = new SoundRoute("SlashAudio", 1f, PitchLow, 1f); return true;
                case "Huggie_Jumpscare": route = new SoundRoute(null, 1.5f, 0f, 0f); return true;
                default: route = default(SoundRoute); return false;
            }
        }

        /// <summary>
        /// Each new target receives a mild 0.4 scare.
        /// </summary>
        protected override void OnTargetChanged(PlayerControllerB player) { Scare(player, 0.4f); }
        protected override void OnStrikeLanded(PlayerControllerB victim) { SignalSound("HuggySlash"); }

        /// <summary>
        /// Searches every child transform, inactive ones included, for the grab anchor and the head
        /// by exact name. A missing head leaves captureHead unset without any warning.
        /// </summary>
        internal void ConfigureGrab()
        {
            Transform[] children = GetComponentsInChildren<Transform>(true);
            captureAnchor = Array.Find(children, (child) => child.name == "JumpScarePoint");
            captureHead = Array.Find(children, (child) => child.name == "head_JNT");
            if (!captureAnchor)
                Plugin.Log.LogWarning("Huggy is missing JumpScarePoint. Grab disabled.");
        }

        protected override void Think()
        {
            // Any sighting updates the flight heading. The first sighting, when seenFrom is still
            // zero, records only the position, so no heading is measured from the origin.
            PlayerControllerB player = SeenPlayer;
            if (player)
            {
                Vector3 moved = player.transform.position - seenFrom;
                moved.y = 0f;
                if (moved.sqrMagnitude > 0.09f)
                {
                    if (seenFrom != Vector3.zero) seenDir = moved;
                    seenFrom = player.transform.position;
                }
                // Seeing the player cancels the current search plan, so a later loss can plan a
                // new one.
                searchedOnce = searching = false;
            }
            // heardStalk only matters in Observe. Clearing it in every other state stops an old
            // noise chase from taking over the next stalk.
            if (State != Observe) heardStalk = false;
            switch (State)
            {
                // Patrouille : il repère le joueur, enquête sur un bruit, ou patrouille.
                case Search:
                    // A sighting scares the player and starts the stalk. Without one, it tries the
                    // base investigation and otherwise patrols.
                    if (player) { Scare(player, 0.65f); BeginStalk(player); }
                    else if (TryInvestigate()) { }
                    else Patrol(HuggyPatrolSpeed);
                    break;
                // Traque : épuisé, embusqué, sur la piste d'un bruit, ou à la poursuite discrète du joueur.
                case Observe:
                    // Priority order: exhaustion first, then ambush, then noise-chasing, then
                    // plain stalking.
                    if (exhausted) ThinkExhausted();
                    else if (ambushing) ThinkAmbush(player);
                    else if (heardStalk) ThinkHeardStalk(player);
                    else ThinkStalk(player);
                    break;
                // Charge : à portée, saisie ou coup de griffe ; sinon poursuite, recherche, embuscade ou épuisement.
                case Chase:
                    // A grab needs 1.8 m, which is closer than the 3.2 m strike range. Out of strike
                    // range the close-in timer is cleared, so a later approach gets its full time.
                    bool inStrikeRange = CanStrike(player, HitRange);
                    if (!inStrikeRange) closeInSince = -1f;
                    if (inStrikeRange)
                    {
                        bool canGrab = Time.time >= nextCharge;
                        // Tout près : il tente la saisie.
                        if (canGrab && CanStrike(player, 1.8f) && TryBeginCapture(player))
                        {
                            Scare(player, 1f);
                            nextCharge = Time.time + 22f;
                            closeInSince = -1f;
                            break;
                        }
                        // Trop loin pour saisir : il s'approche encore un peu, puis se rabat sur le coup.
                        if (canGrab && !CanStrike(player, 1.8f) && (closeInSince < 0f || Time.time - closeInSince < CloseInMax))
                        {
                            if (closeInSince < 0f) closeInSince = Time.time;
                            Go(player.transform.position, 6.5f);
                            break;
                        }
                        // Clears the close-in timer so the next approach gets its full time.
                        closeInSince = -1f;
                        Scare(player, 0.4f);
                        BeginAttack(player, Attack);
                    }
                    else if (StateAge > ChargeMax) BeginExhaust();
                    else if (SinceSeen > 4.5f)
                    {
                        if (TryBeginAmbush()) { }
                        else SetState(Rest);
                    }
                    else if (RouteStalled) SetState(Rest);
                    // Cri de démarrage : il s'arrête face au joueur le temps du cri.
                    else if (loudChase && StateAge < RoarHold && (StateAge < 0.25f || roarPending || Roaring()))
                    { Halt(); Face(player); runSince = -1f; }
                    // Plan de recherche : il file vers une case du couloir choisie quand il l'a perdu.
                    else if (searching && SinceSeen > 0.5f && FlatDistance(transform.position, searchPoint) > 1f)
                    { lastSweep = Time.time; Go(searchPoint, 4.5f); }
                    // Arrivé à la dernière case vue : il choisit un point plus loin, dans le sens où le joueur fuyait.
                    else if (SinceSeen > 0.5f && FlatDistance(transform.position, LastPlayerPosition) < 1.2f && !searchedOnce && seenDir.sqrMagnitude > 0.01f
                        && TrySampleRoute(LastPlayerPosition + seenDir.normalized * 3.5f, 1.5f, out searchPoint)
                        && FlatDistance(searchPoint, transform.position) > 1.5f)
                    {
                        searchedOnce = searching = true;
                        if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} recherche vers la fuite du joueur ({FlatDistance(searchPoint, transform.position):F1} m)");
                        Go(searchPoint, 4.5f);
                    }
                    else if (SinceSeen > 0.5f && (searching || FlatDistance(transform.position, LastPlayerPosition) < 1.2f))
                    // Il ne court plus sur du vide : il s'arrête et pivote en cherchant.
                    { Halt(); float turn = Mathf.Clamp(Time.time - lastSweep, 0f, 0.3f) * 150f; transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y + turn, 0f); lastSweep = Time.time; runSince = -1f; }
                    else { lastSweep = Time.time; if (runSince < 0f) runSince = Time.time; Go(LastPlayerPosition, Time.time - runSince > 3f ? 6.5f : 5.5f); }
                    break;
                // Coup de griffe : à la fin, il reprend la charge.
                case Attack: if (!ContinueAttack()) SetState(Chase); break;
                case Retreat: break;
                case Rest:
                    Halt();
                    // Libéré d'une saisie par un coup : il reprend la charge tant que le délai court.
                    if (resumeUntil > 0f) { bool keepChase = Time.time < resumeUntil; resumeUntil = 0f; if (keepChase) { SetState(Chase); break; } }
                    // After 4 s paused, it returns to patrol.
                    if (StateAge > 4f) SetState(Search);
                    break;
            }
        }

        /// <summary>
        /// Horizontal distance only, so floor height and creature height do not count.
        /// </summary>
        static float FlatDistance(Vector3 a, Vector3 b) { a.y = 0f; b.y = 0f; return Vector3.Distance(a, b); }

        // --- Écoute : un bruit lointain le fait enquêter ; un bruit proche lance une traque vers sa source ---
        protected override void OnHeard(Vector3 position, float loudness)
        {
            // Only patrol, or an ambush inside Observe, can react to a noise. Every other case
            // records why it ignored the noise in HeardReaction.
            bool interruptible = State == Observe && ambushing;
            if (State != Search && !interruptible) { HeardReaction = State == Observe && heardStalk ? "traque-suivi" : "ignore-etat"; return; }
            float distance = FlatDistance(transform.position, position);
            // At HeardStalkRange (15 m) or more, patrol only investigates and an ambush ignores
            // the noise. A noise at 10 m starts a chase toward its source instead.
            if (distance >= HeardStalkRange)
            {
                if (State == Search) { BeginInvestigation(position, HuggyObserveSpeed); HeardReaction = "enquete"; }
                else HeardReaction = "ignore-loin";
                return;
            }
            if (IsStunned || !agent.enabled || !agent.isOnNavMesh) { HeardReaction = "ignore-etat"; return; }
            // Resets the same sub-mode fields as BeginStalk, so that Observe picks the noise
            // chase.
            ambushing = exhausted = ambushWaiting = false;
            stalkFrozen = stalkWasWatched = false;
            stalkWatchedDist = stalkFreeDist = 0f;
            stalkLastPosition = transform.position;
            heardStalk = true;
            heardStalkSince = Time.time;
            // An ambush is already in Observe, so the code switches to Search and then back to
            // Observe rather than setting the same state again.
            if (interruptible) SetState(Search);
            SetState(Observe);
            HeardReaction = "traque";
            if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} traque au bruit debut dist={distance:F1}");
        }

        void ThinkHeardStalk(PlayerControllerB player)
        {
            // A sighting turns the noise chase into a normal stalk. It passes through Search
            // because it is already in Observe.
            if (player) { heardStalk = false; SetState(Search); BeginStalk(player); return; }
            UpdateWatched();
            Vector3 here = transform.position;
            // The chase ends after HeardStalkMax seconds, within HeardStalkArrive metres of the
            // source, or when the route stalls. Like a stalk, it freezes while watched.
            if (Time.time - heardStalkSince > HeardStalkMax || FlatDistance(here, HeardPosition) < HeardStalkArrive || RouteStalled)
            {
                heardStalk = false;
                if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} traque au bruit fin duree={Time.time - heardStalkSince:F1} dist={FlatDistance(here, HeardPosition):F1}");
                SetState(Search);
            }
            else if (watched) Halt();
            else Go(HeardPosition, HuggyObserveSpeed);
        }

        /// <summary>
        /// Starts a fresh stalk with every sub-mode and distance counter cleared.
        /// </summary>
        void BeginStalk(PlayerControllerB player)
        {
            heardStalk = false;
            ambushing = exhausted = ambushWaiting = false;
            stalkFrozen = stalkWasWatched = false;
            stalkWatchedDist = stalkFreeDist = 0f;
            stalkLastPosition = transform.position;
            stalkNumber++;
            if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} traque debut n={stalkNumber} dist={FlatDistance(transform.position, player.transform.position):F1}");
            SetState(Observe);
        }

        /// <summary>
        /// Only writes the log line; callers change the state themselves.
        /// </summary>
        void EndStalk(string reason, PlayerControllerB player)
        {
            if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} traque fin n={stalkNumber} raison={reason} duree={StateAge:F1} "
                + $"avance-hors-regard={stalkFreeDist:F1} avance-sous-regard={stalkWatchedDist:F1} dist={(player ? FlatDistance(transform.position, player.transform.position) : -1f):F1}");
        }

        // Le joueur surveille-t-il Huggy ? Échantillonné (~4 Hz), pas à chaque trame.
        void UpdateWatched()
        {
            // Sampled every 0.26 s, about 4 Hz.
            if (Time.time < nextGaze) return;
            nextGaze = Time.time + 0.26f;
            // Only players within 3 m of the creature's height are checked, so players on another
            // floor do not freeze it. The first match ends the loop.
            watched = false;
            foreach (PlayerControllerB candidate in StartOfRound.Instance.allPlayerScripts)
                if (Mathf.Abs(candidate.transform.position.y - transform.position.y) <= 3f
                    && IsWatchedBy(candidate)) { watched = true; return; }
        }

        void ThinkStalk(PlayerControllerB player)
        {
            UpdateWatched();
            Vector3 here = transform.position;
            // Each frame's movement is counted under the previous frame's watched value.
            float step = FlatDistance(here, stalkLastPosition);
            stalkLastPosition = here;
            if (stalkWasWatched) stalkWatchedDist += step; else stalkFreeDist += step;
            stalkWasWatched = watched;
            // Once the player has been unseen for more than 4 s, it tries a hiding spot and
            // otherwise patrols.
            if (SinceSeen > 4f)
            {
                EndStalk("perdu", null);
                if (!TryBeginAmbush()) SetState(Search); // repli : une embuscade s'il trouve une cachette
                return;
            }
            // It charges after StalkMax seconds (15 s) or once the player is within StalkCharge (7
            // m).
            if (StateAge > StalkMax || InRange(player, StalkCharge))
            {
                EndStalk(StateAge > StalkMax ? "delai" : "proche", player);
                Scare(player, 0.75f);
                SetState(Chase);
            }
            else if (watched) { Halt(); if (!stalkFrozen && Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} traque fige regarde dist={(player ? FlatDistance(here, player.transform.position) : -1f):F1}"); stalkFrozen = true; }
            else { if (stalkFrozen && Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} traque avance hors-regard dist={(player ? FlatDistance(here, player.transform.position) : -1f):F1}"); stalkFrozen = false; Go(LastPlayerPosition, HuggyObserveSpeed); }
        }

        bool TryBeginAmbush()
        {
            // Picks a navigation node hidden from where the player was last seen, close to the
            // ideal distance from that spot, and preferably close to the creature.
            GameObject[] nodes = allAINodes;
            if (nodes == null || nodes.Length == 0 || !agent.enabled || !agent.isOnNavMesh) return false;
            Vector3 target = LastPlayerPosition;
            Vector3 here = transform.position;
            // The view test runs from eye height (1.6 m) at the player's last spot to 1.4 m above
            // each node.
            Vector3 cornerEye = target + Vector3.up * 1.6f;
            int visibility = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            int count = nodes.Length;
            // A random start with wrap-around means each call checks a different set of nodes.
            // Only nodes that pass the distance filters count toward the AmbushNodes limit (24).
            int start = UnityEngine.Random.Range(0, count), examined = 0;
            float best = float.MaxValue;
            Vector3 bestNode = here;
            bool found = false;
            for (int i = 0; i < count && examined < AmbushNodes; i++)
            {
                GameObject candidate = nodes[(start + i) % count];
                if (!candidate) continue;
                Vector3 point = candidate.transform.position;
                float distance = FlatDistance(point, target);
                // A node must be 5–18 m from the target, within 2 m of the creature's height, and
                // within 30 m of the creature.
                if (distance < AmbushMinDist || distance > AmbushMaxDist) continue;
                if (Mathf.Abs(point.y - here.y) > 2f || FlatDistance(point, here) > 30f) continue;
                examined++;
                // Cachette : le nœud doit être caché de la dernière position vue du joueur.
                if (!Physics.Linecast(cornerEye, point + Vector3.up * 1.4f, visibility, QueryTriggerInteraction.Ignore)) continue;
                // Example: a node 12 m from the target and 10 m from the creature scores 3 + 1 =
                // 4, while a node 8 m away and 20 m off scores 1 + 2 = 3 and wins.
                float score = Mathf.Abs(distance - AmbushIdealDist) + 0.1f * FlatDistance(point, here);
                if (score >= best) continue;
                best = score;
                bestNode = point;
                found = true;
            }
            // The best node must snap to the route within 1.5 m. On failure it returns false and
            // the caller picks the fallback.
            if (!found || !TrySampleRoute(bestNode, 1.5f, out Vector3 ambushTarget))
            {
                if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} cachette aucune examines={examined}");
                return false;
            }
            ambushNode = ambushTarget;
            ambushing = true; ambushWaiting = false; exhausted = false;
            // Gives the creature AmbushArrive seconds (12 s) to reach the node.
            ambushArriveBy = Time.time + AmbushArrive;
            if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} cachette choisie examines={examined} dist-point-vu={FlatDistance(ambushTarget, target):F1} dist-huggy={FlatDistance(ambushTarget, here):F1}");
            SetState(Observe);
            return true;
        }

        void ThinkAmbush(PlayerControllerB player)
        {
            if (!ambushWaiting)
            {
                // On arriving within 1.5 m, stalling, or passing the deadline, it waits where it
                // stands, facing the player's last spot.
                if (FlatDistance(transform.position, ambushNode) < 1.5f || RouteStalled || Time.time > ambushArriveBy)
                {
                    ambushWaiting = true;
                    ambushUntil = Time.time + AmbushMax;
                    Halt();
                    Vector3 toTarget = LastPlayerPosition - transform.position;
                    toTarget.y = 0f;
                    if (toTarget.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(toTarget);
                    if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} cachette arrivee attente-max={AmbushMax:F0}");
                }
                else Go(ambushNode, HuggyObserveSpeed);
            }
            else
            {
                // After AmbushMax seconds (25 s) of waiting, it goes back to patrol.
                if (Time.time > ambushUntil) { ambushing = ambushWaiting = false; if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} cachette delai ecoule"); SetState(Search); return; }
                Halt();
            }
            // Checked while travelling and while waiting: a player seen within AmbushTrigger (8 m)
            // sets off the charge, with a stronger scare under 7 m.
            if (player && InRange(player, AmbushTrigger))
            {
                // The time waited is recovered from ambushUntil minus AmbushMax; it is -1 while
                // still travelling.
                if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} cachette embuscade dist={FlatDistance(transform.position, player.transform.position):F1} attendu={(ambushWaiting ? Time.time - (ambushUntil - AmbushMax) : -1f):F1}s");
                ambushing = ambushWaiting = false;
                Scare(player, FlatDistance(transform.position, player.transform.position) < 7f ? 0.5f : 0.35f);
                SetState(Chase);
            }
        }

        /// <summary>
        /// The rest is spent in Observe, so SpeedCap falls to the crouch cap: 2.2 × 1.3 = 2.86 with
        /// the defaults.
        /// </summary>
        void BeginExhaust()
        {
            if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} epuise apres={StateAge:F1}s repos={ExhaustTime:F1}s");
            exhausted = true; ambushing = false;
            exhaustUntil = Time.time + ExhaustTime;
            SetState(Observe);
        }

        void ThinkExhausted()
        {
            // When the rest ends, a player seen within the last 4.5 s is charged again. Otherwise
            // it tries an ambush, or else pauses in Rest.
            if (Time.time >= exhaustUntil)
            {
                exhausted = false;
                if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} epuisement fini, reprise");
                if (SinceSeen < 4.5f) SetState(Chase);
                else if (!TryBeginAmbush()) SetState(Rest);
                return;
            }
            if (SinceSeen < 4.5f)
            {
                // && binds tighter than ||. It shuffles when it has reached the lost spot, or when
                // it is already shuffling, in both cases with the player unseen for more than 0.5
                // s.
                if (SinceSeen > 0.5f && FlatDistance(transform.position, LastPlayerPosition) < 1.2f || shuffling && SinceSeen > 0.5f)
                {
                    // Va-et-vient de part et d'autre du point où il a perdu le joueur.
                    if (!shuffling || FlatDistance(transform.position, shufflePoint) < 0.5f)
                    {
                        // Flips to the other side each time it picks a point: 1.5 m to its left or
                        // right, snapped within 0.8 m. If no point is found, it stands still.
                        shuffleSign = -shuffleSign;
                        Vector3 side = Quaternion.Euler(0f, 90f * shuffleSign, 0f) * transform.forward;
                        shuffling = TrySampleRoute(transform.position + side * 1.5f, 0.8f, out shufflePoint);
                    }
                    if (shuffling) Go(shufflePoint, 1.6f);
                    else Halt();
                }
                else { shuffling = false; Go(LastPlayerPosition, ExhaustSpeed); }
            }
            else Halt();
        }

        /// <summary>
        /// Returns true when the door counts as handled, and false to leave the door alone.
        /// </summary>
        internal bool SmashDoor(DoorLock door)
        {
            // Only the instance making decisions, while charging, not stunned, moving at least
            // SmashSpeed (4 m/s) and with no roar pending, can break a door.
            if (!DecisionsHere || State != Chase || IsStunned || ShownSpeed < SmashSpeed || roarPending) return false;
            // Même porte enfoncée à l'instant : rien de plus à faire.
            if (door == smashedDoor && Time.time < nextSmash) return true;
            AnimatedObjectTrigger trigger;
            // A locked door, a door without an AnimatedObjectTrigger, or one whose trigger already
            // has boolValue set is refused.
            if (door.isLocked || !door.TryGetComponent(out trigger) || trigger.boolValue) return false;
            smashedDoor = door; nextSmash = Time.time + 1f;
            // Plays the door animation locally and asks the server to open the door.
            trigger.TriggerAnimationNonPlayer(useSecondaryAudiosOnAnimatedObjects, true);
            door.OpenDoorAsEnemyServerRpc();
            if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} porte enfoncee vitesse={ShownSpeed:F1}");
            return true;
        }

        protected override void OnSurvivingHit(PlayerControllerB attacker)
        {
            // Only reacts on the instance making decisions, while in Capture.
            if (!DecisionsHere || State != Capture || !attacker) return;
            PlayerControllerB captive = Captive;
            // The attacker must be a living, controlled player other than the one being held.
            if (!captive || attacker == captive || !attacker.isPlayerControlled || attacker.isPlayerDead) return;
            if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} saisie liberee par={attacker.actualClientId} victime={captive.actualClientId} apres={StateAge:F2}s");
            SetEnemyStunned(true, HitStun, attacker);
            // State is checked again after the stun call before the captive is released.
            if (State == Capture) ReleaseCaptive();
            // La poursuite reprend après l'étourdissement ; le coup le fait reculer à l'opposé de l'attaquant.
            resumeUntil = Time.time + HitStun + 3f;
            Vector3 away = Vector3.ProjectOnPlane(transform.position - attacker.transform.position, Vector3.up);
            // If the attacker stands on the same spot, the creature backs away behind its own
            // facing.
            if (away.sqrMagnitude < 0.01f) away = -transform.forward;
            // Distance divided by time: 1.5 / 0.3 = 5 m/s. The 0.05 floor guards against a zero
            // time.
            recoilVelocity = away.normalized * (HitRecoilDistance / Mathf.Max(0.05f, HitRecoilTime));
            recoilUntil = Time.time + HitRecoilTime;
        }

        public override void Update()
        {
            base.Update();
            // Does nothing unless a recoil is running on the instance making decisions.
            if (recoilUntil <= 0f || !DecisionsHere) return;
            // Recul terminé ou agent hors du maillage : la position est resynchronisée.
            if (Time.time >= recoilUntil || !agent.enabled || !agent.isOnNavMesh) { recoilUntil = 0f; ForcePositionSync(); return; }
            // agent.Move displaces the agent directly without planning a path.
            agent.Move(recoilVelocity * Time.deltaTime);
        }

        protected override void ApplyPose(int value, bool initial)
        {
            // Sitting for Rest; standing for Attack, Capture and Dead; crouching for Observe; forward
            // for Search, Observe and Chase; running only for Chase.
            Bool("Sitting", value == Rest);
            Bool("Standing", value == Attack || value == Capture || value == Dead);
            Bool("Crouching", value == Observe);
            Bool("Forward", value == Search || value == Observe || value == Chase);
            Bool("Running", value == Chase);
            // The capture pose crossfades straight into the resolved state in 0.1 s unless
            // PlayInitialCapturePose handles the initial case. It clears the Charge and Jumpscare
            // triggers so queued ones do not fire afterwards. Without a resolved state, it falls
            // back to the Jumpscare trigger.
            if (value == Capture) { if (!initial || !PlayInitialCapturePose()) { if (HasCaptureState) { if (HasTrigger("Charge")) creatureAnimator.ResetTrigger("Charge"); creatureAnimator.CrossFadeInFixedTime(CaptureAnimationState, 0.1f, 0); if (HasTrigger("Jumpscare")) creatureAnimator.ResetTrigger("Jumpscare"); } else Trigger("Jumpscare"); } }
            // An initial pose sets the animator only, with no sounds and no roar.
            if (initial) return;
            // Charge : rugissement au départ, sauf juste après une attaque ou avant la fin du délai entre deux cris.
            if (value == Chase)
            {
                // No roar when returning from a swipe or while the 30 s cooldown runs. A new charge
                // (not the return from a swipe) starts its run timer anew.
                loudChase = PreviousState != Attack && Time.time >= nextRoar;
                if (PreviousState != Attack) runSince = -1f;
                if (loudChase)
                {
                    // The cooldown starts now, with the old value kept in case the roar is
                    // cancelled.
                    roarCooldownBackup = nextRoar; nextRoar = Time.time + RoarCooldown;
                    // Already below RoarStopSpeed (0.3), it roars at once; otherwise the roar
                    // waits for OnSpeedMeasured.
                    if (ShownSpeed < RoarStopSpeed) StartRoar();
                    else { roarPending = true; roarPendingSince = Time.time; }
                }
            }
            else if (roarPending) { roarPending = false; nextRoar = roarCooldownBackup; }
            if (value == Rest) Sound("HuggySitDown");
            else if (PreviousState == Rest && value != Dead) Sound("HuggySitUp");
            // Plays only on entering the crouch, not on repeated calls while crouched.
            if (value == Observe && PreviousState != Observe) Sound("HuggyCrouch1");
            if (value == Attack) { Trigger(PoseVariant == 1 ? "AttackingMirror" : "Attacking"); Sound("HuggyAttack1"); Sound("HuggyAttackVoice1"); }
            if (value == Capture) Sound("Huggie_Jumpscare");
        }

        // Le clip de cri joue-t-il ?
        bool Roaring() { return ClipIs("RoarHuggy"); }

        // Effets du cri sur le joueur local : peur (1 sous 5 m, 0,7 sous 11 m, 0,35 sous 25 m)
        // et secousse de caméra (très forte sous 5 m, forte sous 11 m, légère au-delà, jusqu'à RoarShakeRange).
        void RoarEffects()
        {
            // Nothing happens when both fear and shake are turned off.
            if (!RoarFear && !RoarShake) return;
            PlayerControllerB player = Plugin.LocalPlayer();
            if (!player || !HUDManager.Instance || player.isPlayerDead) return;
            float distance = Vector3.Distance(transform.position, player.transform.position);
            // Example: at 8 m the intensity is 0.7 with a Big shake. Past 25 m the intensity is 0,
            // so nothing happens even if RoarShakeRange is set higher.
            float intensity = distance < 5f ? 1f : distance < 11f ? 0.7f : distance < 25f ? 0.35f : 0f;
            if (intensity <= 0f) return;
            // The shake also needs the distance to be under RoarShakeRange; fear does not.
            bool shaking = RoarShake && distance < RoarShakeRange;
            float fear = RoarFear ? Plugin.LocalFear(intensity) : 0f;
            ScreenShakeType shake = distance < 5f ? ScreenShakeType.VeryStrong
                : distance < 11f ? ScreenShakeType.Big : ScreenShakeType.Small;
            if (shaking) Plugin.Shake(shake);
            // Logged on every roar that has an effect, whether or not ProfileAI is on.
            Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} cri : effet sur le joueur local a {distance:F1} m peur={fear:F2} secousse={(shaking ? shake.ToString() : "non")} server={IsServer}");
        }

        bool ResolveState(string clip, out int hash, params string[] guesses)
        {
            // The cache answers first, including hashes learned from playing clips.
            if (ClipStates.TryGetValue(clip, out hash)) return true;
            // The diagnostic runs once, and only when ProfileAI is on.
            if (!statesListed && Plugin.ProfileAI)
            {
                statesListed = true;
                // Diagnostic : les noms d'états plausibles présents sur la couche de base de cet Animator.
                string[] existing = Array.FindAll(StateGuesses, (n) => creatureAnimator.HasState(0, Animator.StringToHash("Base Layer." + n)));
                Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} etats Animator trouves par nom : {(existing.Length > 0 ? string.Join(", ", existing) : "aucun")} ; appris : {string.Join(", ", ClipStates.Keys)}");
            }
            // Guesses are tried in order; the first state found on layer 0 is cached under the
            // clip name. When nothing matches, the method returns false and hash stays 0 from the
            // failed TryGetValue.
            foreach (string guess in guesses)
            {
                int candidate = Animator.StringToHash("Base Layer." + guess);
                if (!creatureAnimator.HasState(0, candidate)) continue;
                ClipStates[clip] = hash = candidate;
                return true;
            }
            return false;
        }
        void LearnClipState(string clip)
        {
            // Skipped during a transition, when the current state may not belong to the clip being
            // reported.
            if (string.IsNullOrEmpty(clip) || ClipStates.ContainsKey(clip) || creatureAnimator.IsInTransition(0)) return;
            ClipStates[clip] = creatureAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash;
        }
        void StartRoar()
        {
            // Clears the pending flag first so OnSpeedMeasured does not fire the roar twice.
            roarPending = false;
            Trigger("Charge");
            // The close roar plus one of the three far variants; Range with ints excludes 4, so
            // the pick is 1, 2 or 3.
            Sound("HuggyRoar1"); Sound("HuggyRoar" + UnityEngine.Random.Range(1, 4) + "Far");
            // The effects apply to whichever player is local on the machine that runs this.
            RoarEffects();
            if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} roar starts at {ShownSpeed:F2} m/s (server={IsServer})");
        }

        // Son de pas : le Stomp1, sauf en traque quand Traque.PasSilencieux est actif.
        internal override void Footstep() { if (State == Observe && StalkSilentSteps) return; Sound("HuggyStomp1"); }

        protected override void LoadTuning()
        {
            // Each read uses the field's current value as its default, so the initialisers below
            // are the defaults.
            base.LoadTuning();
            HuggyRunStride = Plugin.Tune("Huggy.FouleeCharge", HuggyRunStride);
            HuggyRunMinCadence = Plugin.Tune("Huggy.CadenceMinCharge", HuggyRunMinCadence);
            HuggyRunMaxCadence = Plugin.Tune("Huggy.CadenceMaxCharge", HuggyRunMaxCadence);
            HuggyWalkStride = Plugin.Tune("Huggy.FouleeMarche", HuggyWalkStride);
            HuggyWalkMinCadence = Plugin.Tune("Huggy.CadenceMinMarche", HuggyWalkMinCadence);
            HuggyWalkMaxCadence = Plugin.Tune("Huggy.CadenceMaxMarche", HuggyWalkMaxCadence);
            HuggyCrouchStride = Plugin.Tune("Huggy.FouleeAccroupi", HuggyCrouchStride);
            HuggyCrouchMinCadence = Plugin.Tune("Huggy.CadenceMinAccroupi", HuggyCrouchMinCadence);
            HuggyCrouchMaxCadence = Plugin.Tune("Huggy.CadenceMaxAccroupi", HuggyCrouchMaxCadence);
            HuggyPatrolSpeed = Plugin.Tune("Huggy.VitessePatrouille", HuggyPatrolSpeed);
            HuggyObserveSpeed = Plugin.Tune("Huggy.VitesseObservation", HuggyObserveSpeed);
            RoarFear = Plugin.Effect("Huggy.PeurAuCri", RoarFear, "Le cri de Huggy fait monter la peur du joueur local (1 sous 5 m, 0,7 sous 11 m, 0,35 sous 25 m), comme l'original.");
            RoarShake = Plugin.Effect("Huggy.SecousseAuCri", RoarShake, "Le cri de Huggy secoue la caméra du joueur local comme l'original : très forte sous 5 m, forte sous 11 m, légère au-delà. Secousses.Attenuees plafonne tout à la plus douce.");
            RoarShakeRange = Plugin.EffectValue("Huggy.SecousseDistance", RoarShakeRange, "Distance maximale (m) de la secousse de caméra au cri de Huggy (25 = original).");
            // Runs after HuggyObserveSpeed is read, so hearing receives the tuned speed.
            LoadHearing("Huggy", 0.1f, HuggyObserveSpeed);
            HeardStalkRange = Plugin.Gameplay("Huggy", "Ouie.TraqueDistance", HeardStalkRange);
            HeardStalkMax = Plugin.Gameplay("Huggy", "Ouie.TraqueMax", HeardStalkMax);
            HeardStalkArrive = Plugin.Gameplay("Huggy", "Ouie.TraqueArrivee", HeardStalkArrive);
            RoarStopSpeed = Plugin.Tune("Huggy.VitesseArretCri", RoarStopSpeed);
            RoarStopMax = Plugin.Tune("Huggy.AttenteArretCri", RoarStopMax);
            StalkMax = Plugin.Gameplay("Huggy", "Traque.DureeMax", StalkMax);
            StalkCharge = Plugin.Gameplay("Huggy", "Traque.DistanceCharge", StalkCharge);
            StalkSilentSteps = Plugin.Gameplay("Huggy", "Traque.PasSilencieux", StalkSilentSteps);
            AmbushMax = Plugin.Gameplay("Huggy", "Cachette.AttenteMax", AmbushMax);
            AmbushArrive = Plugin.Gameplay("Huggy", "Cachette.ArriveeMax", AmbushArrive);
            AmbushTrigger = Plugin.Gameplay("Huggy", "Cachette.DistanceEmbuscade", AmbushTrigger);
            AmbushMinDist = Plugin.Gameplay("Huggy", "Cachette.DistanceMin", AmbushMinDist);
            AmbushMaxDist = Plugin.Gameplay("Huggy", "Cachette.DistanceMax", AmbushMaxDist);
            AmbushIdealDist = Plugin.Gameplay("Huggy", "Cachette.DistanceIdeale", AmbushIdealDist);
            AmbushNodes = Plugin.Gameplay("Huggy", "Cachette.NoeudsExamines", AmbushNodes);
            ChargeMax = Plugin.Gameplay("Huggy", "Endurance.ChargeMax", ChargeMax);
            ExhaustTime = Plugin.Gameplay("Huggy", "Endurance.Epuisement", ExhaustTime);
            ExhaustSpeed = Plugin.Gameplay("Huggy", "Endurance.Vitesse", ExhaustSpeed);
            SmashSpeed = Plugin.Gameplay("Huggy", "Porte.VitesseMin", SmashSpeed);
            GrabDelay = Plugin.Gameplay("Huggy", "Saisie.DelaiCoup", GrabDelay);
            HitStun = Plugin.Gameplay("Huggy", "Saisie.Etourdissement", HitStun);
            HitRecoilDistance = Plugin.Gameplay("Huggy", "Saisie.ReculDistance", HitRecoilDistance);
            HitRecoilTime = Plugin.Gameplay("Huggy", "Saisie.ReculDuree", HitRecoilTime);
        }

        // Plafond de vitesse selon l'état : accroupi en traque, marche en patrouille, course sinon.
        protected override float SpeedCap { get { return State == Observe ? HuggyCrouchStride * HuggyCrouchMaxCadence : (State == Search ? HuggyWalkStride * HuggyWalkMaxCadence : HuggyRunStride * HuggyRunMaxCadence); } }
        /// <summary>
        /// Always true for this creature; its effect is decided by the base class.
        /// </summary>
        protected override bool StartGate { get { return true; } }
        /// <summary>
        /// Only these three clips count as moving clips.
        /// </summary>
        protected override bool IsMovingClip(string clip) { return clip == "ChargeHuggy" || clip == "WalkHuggy" || clip == "CrouchWalkHuggy"; }
        protected override void OnSpeedMeasured()
        {
            // Un cri en attente part une fois Huggy assez lent, ou après RoarStopMax secondes.
            if (roarPending && (ShownSpeed < RoarStopSpeed || Time.time - roarPendingSince >= RoarStopMax)) StartRoar();
            // Everything after this needs an initialised animator.
            if (!creatureAnimator || !creatureAnimator.isInitialized) return;
            string clip = ClipNow;
            // Records the state hash of whichever clip is playing, so later lookups can skip the
            // guesses.
            LearnClipState(clip);
            int hash;
            // En charge sans cri, il passe directement au clip de course dès qu'il va assez vite.
            if (State == Chase && !roarPending && !Roaring() && ShownSpeed > 1.2f && !creatureAnimator.IsInTransition(0)
                && (clip == "CrouchWalkHuggy" || clip == "CrouchIdleHuggy" || clip == "WalkHuggy" || clip == "IdleHuggy" || clip == "SitIdleHuggy")
                && ResolveState("ChargeHuggy", out hash, "ChargeHuggy", "Charge", "Run", "Running", "Chase", "Charging"))
            {
                creatureAnimator.CrossFadeInFixedTime(hash, 0.3f, 0);
                if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} course sans cri : {clip} -> ChargeHuggy a {ShownSpeed:F1} m/s (server={IsServer})");
            }
            // En traque, il quitte le clip de course pour la marche accroupie.
            if (State == Observe && clip == "ChargeHuggy" && !creatureAnimator.IsInTransition(0) && ResolveState("CrouchWalkHuggy", out hash, "CrouchWalkHuggy", "CrouchWalk", "Crouch Walk", "Crouch_Walk", "Crouching", "Crouch", "CrouchWalking"))
            {
                creatureAnimator.CrossFadeInFixedTime(hash, 0.35f, 0);
                if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Huggy #{NetworkObjectId} pose accroupie : ChargeHuggy -> CrouchWalkHuggy a {ShownSpeed:F1} m/s (server={IsServer})");
            }
            // Saisie : le clip est ralenti pour durer jusqu'au coup, sans descendre sous 0,4.
            if (State == Capture && clip == "JumpscareHuggy")
            {
                AnimatorClipInfo[] clipInfo = creatureAnimator.GetCurrentAnimatorClipInfo(0);
                float clipLength = clipInfo.Length > 0 && clipInfo[0].clip ? clipInfo[0].clip.length : 1f;
                float ride = Mathf.Clamp(clipLength / Mathf.Max(0.1f, CaptureStrikeAfter), 0.4f, 1f);
                if (Mathf.Abs(creatureAnimator.speed - ride) > 0.01f) creatureAnimator.speed = ride;
                return;
            }
            // Foulée et cadences selon le clip courant.
            float stride, minCadence, maxCadence;
            // Clips other than the three moving ones get no stride and a cadence of 1.
            if (clip == "ChargeHuggy") { stride = HuggyRunStride; minCadence = HuggyRunMinCadence; maxCadence = HuggyRunMaxCadence; }
            else if (clip == "CrouchWalkHuggy") { stride = HuggyCrouchStride; minCadence = HuggyCrouchMinCadence; maxCadence = HuggyCrouchMaxCadence; }
            else if (clip == "WalkHuggy") { stride = HuggyWalkStride; minCadence = HuggyWalkMinCadence; maxCadence = HuggyWalkMaxCadence; }
            else { stride = 0f; minCadence = maxCadence = 1f; }
            // Stride scaling needs a moving clip, a live creature, more than 0.3 m/s and Search,
            // Observe or Chase.
            bool scale = stride > 0f && !isEnemyDead && ShownSpeed > 0.3f && (State == Search || State == Observe || State == Chase);
            // Arrêté accroupi en traque, sans déplacement en cours : l'Animator est figé.
            bool moves = IsServer && agent && agent.enabled && agent.isOnNavMesh && !agent.isStopped && (agent.hasPath || agent.pathPending);
            // A stalker standing still in the crouch walk has its animator frozen at speed 0.
            if (!scale && !moves && !isEnemyDead && State == Observe && clip == "CrouchWalkHuggy") { if (creatureAnimator.speed != 0f) creatureAnimator.speed = 0f; return; }
            // Passes the maximum cadence before the minimum.
            FollowStride(scale ? stride : 1f, scale, maxCadence, minCadence);
        }

        /// <summary>
        /// -1 means unset: no run or close-in approach is being timed.
        /// </summary>
        float runSince = -1f, closeInSince = -1f;
        public float CloseInMax = 1.2f;                   // secondes d'approche à la distance de coup sans pouvoir saisir
        public float StalkMax = 15f;                      // secondes
        /// <summary>
        /// Metres from the player at which a stalk turns into a charge.
        /// </summary>
        public float StalkCharge = 7f;
        public float AmbushMax = 25f;
        public float AmbushArrive = 12f;                  // s, dépassement du délai d'arrivée → embuscade sur place
        /// <summary>
        /// Metres within which a seen player sets off the ambush.
        /// </summary>
        public float AmbushTrigger = 8f;
        public float AmbushMinDist = 5f, AmbushMaxDist = 18f, AmbushIdealDist = 9f;
        /// <summary>
        /// Seconds of charging before it becomes exhausted.
        /// </summary>
        public float ChargeMax = 20f;
        /// <summary>
        /// Seconds of rest, and walking speed while exhausted.
        /// </summary>
        public float ExhaustTime = 4f;
        public float ExhaustSpeed = 2f;
        public float SmashSpeed = 4f;                     // m/s min pour enfoncer une porte
        public float GrabDelay = 2f;                      // s, délai avant le coup pendant la saisie
        public float HitStun = 1f;                        // s, immobilisé par un coup en pleine saisie
        public float HitRecoilDistance = 1.5f;            // recul de l'agent au coup en pleine saisie
        public float HitRecoilTime = 0.3f;
        public int AmbushNodes = 24;                      // nœuds examinés par embuscade
        public bool StalkSilentSteps = true;              // Traque.PasSilencieux : pas de bruit de pas en traque
        float shuffleSign = 1f;                           // côté du va-et-vient au point d'arrêt
        // --- Écoute ---
        public float HeardStalkRange = 15f;               // distance du bruit (m) pour lancer une traque ; au-delà, il enquête seulement
        public float HeardStalkMax = 12f;                 // s max de traque d'un bruit
        public float HeardStalkArrive = 3f;               // m, arrivée à la source du bruit → retour à la patrouille
        // --- Son et effets ---
        public bool RoarFear = true;
        public bool RoarShake = true;
        public float RoarShakeRange = 25f;                // distance max (m) de la secousse de caméra : 25 = l'original
        // --- Vitesses ---
        public float HuggyRunStride = 5.5f;               // m par cycle de clip en charge
        public float HuggyRunMinCadence = 0.8f;
        public float HuggyRunMaxCadence = 1.3f;
        public float HuggyWalkStride = 4.5f;              // m par cycle de clip en marche
        public float HuggyWalkMinCadence = 0.75f;
        public float HuggyWalkMaxCadence = 1.3f;
        public float HuggyCrouchStride = 2.2f;            // m par cycle de clip accroupi
        public float HuggyCrouchMinCadence = 0.7f;
        public float HuggyCrouchMaxCadence = 1.3f;
        public float HuggyPatrolSpeed = 3.5f;             // vitesse de patrouille
        public float HuggyObserveSpeed = 2.8f;            // vitesse de traque et d'enquête
        // --- Rugissement ---
        public float RoarStopSpeed = 0.3f;                // le cri attend que Huggy ait ralenti
        public float RoarStopMax = 1f;                    // sinon il se déclenche après ce délai
    }
}
