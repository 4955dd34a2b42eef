/*
 * Runs a networked grab-and-hold sequence for creatures. On the server, TryBeginCapture bumps a
 * serial and publishes the held player's client id, and Update ends the capture when the hold
 * becomes invalid, when the strike delay is reached, or on a timeout. On the held player's own
 * client, LateUpdate locks inputs, hides the player's model, pins the player near the anchor and
 * aims the camera at the creature's head. That client then reports attachment or refusal through a
 * server RPC tagged with the serial. The clip start and length are shared as network variables so
 * clients, including late joiners, play the capture pose in step. EndCapture is the server exit,
 * and ReleaseLocalPlayer undoes the local effects from the cancel, destroy and despawn paths.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace DaltaNex
{
    /// <summary>Variante partagée par les monstres qui attrapent un joueur : attache,
    /// capture synchronisée, relâchement, coup ou stun, puis sorties propres.</summary>
    public abstract class CapturingBrain : CreatureBrain
    {
        /// <summary>
        /// State value of the brain's state machine that marks an ongoing capture; compared with
        /// State throughout this class.
        /// </summary>
        protected const int Capture = 10;

        /// <summary>
        /// Sentinel stored in captiveId while no player is held.
        /// </summary>
        private const ulong NoCaptive = ulong.MaxValue;
        /// <summary>
        /// Sentinel meaning the server has not yet measured the clip start; Update keeps sampling
        /// the animator until it is replaced.
        /// </summary>
        private const int NoCaptureClipTime = int.MinValue;
        /// <summary>
        /// Message id under which the status RPC is registered and sent; SendCaptureStatus and the
        /// registration must use the same value.
        /// </summary>
        private const uint CaptureAttachedMessage = 3011142660u;

        // Candidats de placement de la caméra autour de la tête du monstre.
        private static readonly float[] ViewAngles = { 0f, 30f, -30f, 55f, -55f };
        /// <summary>
        /// Combined with ViewAngles this gives 4 × 5 = 20 camera offsets, tried heights-first in
        /// array order, so 0.10 m at 0° is the first choice.
        /// </summary>
        private static readonly float[] ViewHeights = { 0.10f, -0.24f, -0.52f, 0.28f };
        /// <summary>
        /// Shared by every instance so physics queries allocate nothing; hits beyond 32 are not
        /// reported.
        /// </summary>
        private static readonly RaycastHit[] HeldHits = new RaycastHit[32];
        private static readonly Collider[] HeldOverlaps = new Collider[32];

        /// <summary>
        /// Client id of the held player, or NoCaptive; only the server writes it, and each client
        /// compares it with its own id in LateUpdate.
        /// </summary>
        private readonly NetworkVariable<ulong> captiveId = new(
            NoCaptive,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        // Chronométrage commun du clip de capture. Ces deux valeurs sont écrites une
        // seule fois sur le serveur ; chaque client en déduit la phase du clip à
        // partir du temps serveur.
        private readonly NetworkVariable<int> captureClipStartMs = new(
            NoCaptureClipTime,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        /// <summary>
        /// Length of the capture state in milliseconds, 0 when unknown; PlayInitialCapturePose
        /// divides by it only when it is positive.
        /// </summary>
        private readonly NetworkVariable<int> captureStateDurationMs = new(
            0,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        /// <summary>
        /// Point the player is held at; without it no capture starts, and a captive client refuses.
        /// </summary>
        [SerializeField]
        protected Transform captureAnchor;

        /// <summary>
        /// Camera focus point; when null, the eye transform is used instead.
        /// </summary>
        [SerializeField]
        protected Transform captureHead;

        /// <summary>
        /// Renderers hidden on the captive's client, mapped to their earlier forceRenderingOff
        /// value so release restores that value rather than forcing them visible.
        /// </summary>
        private readonly Dictionary<Renderer, bool> captureRenderers = new();
        /// <summary>
        /// Incremented by the server for each capture; the client echoes the serial it tracked, so
        /// ReceiveCaptureAttached drops replies that belong to an earlier capture of the same
        /// client.
        /// </summary>
        private readonly NetworkVariable<int> captureSerial = new(
            0,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        /// <summary>
        /// Local camera pose from before the capture, restored by ReleaseLocalPlayer.
        /// </summary>
        private Quaternion releaseCameraRotation;
        private Vector3 releaseCameraPosition;
        /// <summary>
        /// Horizontal unit vector from the creature to the player at attach time; candidate camera
        /// positions are rotated around it.
        /// </summary>
        private Vector3 captureViewDirection;
        /// <summary>
        /// Last camera pose applied while held; it starts as the camera's world pose at attach and
        /// is kept on frames where no new view is found.
        /// </summary>
        private Vector3 captureViewPosition;
        private Quaternion captureViewRotation;
        /// <summary>
        /// Server-side flag set when the capture is confirmed (directly on the host, by RPC from a
        /// client); FinishCapture strikes only when it is true.
        /// </summary>
        private bool captureAttached;
        private PlayerControllerB captive;
        /// <summary>
        /// Player currently held on this machine, non-null from local attach until
        /// ReleaseLocalPlayer.
        /// </summary>
        private PlayerControllerB localCaptive;
        /// <summary>
        /// Player position at attach: origin of the hold sweep, fallback when the hold overlaps the
        /// scene, and teleport target on release.
        /// </summary>
        private Vector3 releasePosition;
        /// <summary>
        /// Local deadline 3 s after attach; once it passes, the client lets go on its own.
        /// </summary>
        private float localCaptureEnds;
        /// <summary>
        /// Set once this client has given up on the current capture; cleared when the serial
        /// changes or captiveId is cleared.
        /// </summary>
        private bool ignoreCurrentCapture;
        /// <summary>
        /// Keeps RefuseCapture from sending more than one refusal per capture.
        /// </summary>
        private bool refusalSent;
        /// <summary>
        /// Last serial seen while this client was the captive; it is the serial sent in status
        /// messages.
        /// </summary>
        private int trackedSerial;
        /// <summary>
        /// Local time at which the synchronized phase arrived, used to advance that phase by the
        /// time since.
        /// </summary>
        private float syncedCaptureAt;
        /// <summary>
        /// Clip phase received at synchronization; -1 means none. PlayInitialCapturePose uses it
        /// once and then resets it.
        /// </summary>
        private float syncedCapturePhase = -1f;

        /// <summary>
        /// Gap in metres kept in front of an obstacle found by the hold sweep.
        /// </summary>
        private const float HeldMargin = 0.05f;
        // Couches ajoutées au masque du décor pour la position tenue du joueur
        // (0, 8, 9, 11 et 28).
        internal const int GroundMask = 268438273;
        /// <summary>
        /// Profiling counters for the hold, logged and reset by ReleaseLocalPlayer.
        /// </summary>
        private int heldFallbacks;
        private int heldFrames;

        /// <summary>
        /// True only while KillEnemy or OnDestroy runs the base code, so
        /// CancelSpecialAnimationWithPlayer treats that cancel as the creature ending and teleports
        /// the player back.
        /// </summary>
        private bool cancelFromEnemyEnd;

        /// <summary>
        /// Animator full-path hash of the capture state; compared with fullPathHash and passed to
        /// Play.
        /// </summary>
        protected abstract int CaptureAnimationState { get; }

        private string CaptureLogName => this is BoxyBrain ? "Boxy" : enemyType.enemyName;

        /// <summary>
        /// Registers the four capture network variables before the base class registers its own.
        /// </summary>
        protected override void __initializeVariables()
        {
            captureSerial.Initialize(this);
            __nameNetworkVariable(captureSerial, "captureSerial");
            NetworkVariableFields.Add(captureSerial);
            captiveId.Initialize(this);
            __nameNetworkVariable(captiveId, "captiveId");
            NetworkVariableFields.Add(captiveId);
            captureClipStartMs.Initialize(this);
            __nameNetworkVariable(captureClipStartMs, "captureClipStartMs");
            NetworkVariableFields.Add(captureClipStartMs);
            captureStateDurationMs.Initialize(this);
            __nameNetworkVariable(captureStateDurationMs, "captureStateDurationMs");
            NetworkVariableFields.Add(captureStateDurationMs);
            base.__initializeVariables();
        }

        protected override void __initializeRpcs()
        {
            // Routes incoming messages with this id to ReceiveCaptureAttached.
            __registerRpc(CaptureAttachedMessage, ReceiveCaptureAttached, "CreatureCaptureStatus");
            base.__initializeRpcs();
        }

        /// <summary>
        /// Server handler for a client's attach or refuse report. It is accepted only during
        /// Capture, from the client currently held, and for the current serial. For example, a
        /// report carrying serial 4 after the server moved to 5 is dropped. True marks the capture
        /// attached; false ends it without a strike and restores the position.
        /// </summary>
        private static void ReceiveCaptureAttached(
            NetworkBehaviour behaviour,
            FastBufferReader reader,
            __RpcParams args)
        {
            var brain = (CapturingBrain)behaviour;
            if (!brain.IsServer || brain.State != Capture ||
                brain.captiveId.Value != args.Server.Receive.SenderClientId)
                return;

            // Values are read in the order SendCaptureStatus writes them: the bool, then the
            // serial.
            reader.ReadValueSafe(out bool attached);
            reader.ReadValueSafe(out int serial);
            if (serial != brain.captureSerial.Value)
                return;

            if (attached)
                brain.captureAttached = true;
            else
                brain.EndCapture(false, true);
        }

        /// <summary>
        /// State entered after a capture ends.
        /// </summary>
        protected virtual int CaptureRecoveryState => Chase;

        /// <summary>
        /// Seconds in Capture before the server strikes; infinity means no strike, and the capture
        /// only times out.
        /// </summary>
        protected virtual float CaptureStrikeAfter => float.PositiveInfinity;
        protected virtual Vector3 CaptureAnchorOffset => Vector3.zero;
        /// <summary>
        /// Whether the creature turns to face the player when the grab starts.
        /// </summary>
        protected virtual bool CaptureFacesVictim => false;

        /// <summary>
        /// Stunned while the stun timer is non-negative or an indefinite stun count is positive.
        /// </summary>
        protected bool IsStunned => stunNormalizedTimer >= 0f || stunnedIndefinitely > 0;

        /// <summary>
        /// Server-side watchdog for an ongoing capture; it does nothing when nobody is held.
        /// </summary>
        public override void Update()
        {
            base.Update();
            if (!IsSpawned || !IsServer || captiveId.Value == NoCaptive) return;

            // Once per capture, the clip start is backdated. Example: length 2 s and
            // normalizedTime 0.25 at server time 100.0 s give clipStart 0.5 s,
            // captureStateDurationMs 2000 and captureClipStartMs 99500.
            if (captureClipStartMs.Value == NoCaptureClipTime)
            {
                var current = creatureAnimator.GetCurrentAnimatorStateInfo(0);
                // Skipped while the animator is in another state or has an unusable length; it is
                // retried on the next frame.
                if (current.fullPathHash == CaptureAnimationState &&
                    current.length > 0f && !float.IsInfinity(current.length))
                {
                    double clipStart = current.normalizedTime * current.length;
                    captureStateDurationMs.Value = Mathf.RoundToInt(current.length * 1000f);
                    captureClipStartMs.Value =
                        (int)Math.Round((NetworkManager.ServerTime.Time - clipStart) * 1000.0);
                }
            }

            float strikeAfter = CaptureStrikeAfter;
            // Timeout: 2.5 s with no strike. A strike at 1.8 s gives 2.3, clamped to 2.5; a strike
            // at 2.8 gives 3.3, clamped to 3. A strike delay above 3 s is never reached because
            // the abort fires first.
            float abort = float.IsInfinity(strikeAfter) ? 2.5f : Mathf.Clamp(strikeAfter + 0.5f, 2.5f, 3f);
            // Validity is checked before the strike time, so a lost captive ends without a strike
            // even when the strike is due.
            if (!CanKeepCaptive())
            {
                EndCapture(false);
                return;
            }

            // FinishCapture strikes only if the capture was confirmed as attached.
            if (StateAge >= strikeAfter)
            {
                FinishCapture();
                return;
            }

            if (StateAge >= abort)
                EndCapture(false);
        }

        /// <summary>Transporte aussi la phase courante du clip de capture pour un client arrivé en retard.</summary>
        protected override void OnSynchronize<T>(ref BufferSerializer<T> serializer)
        {
            base.OnSynchronize(ref serializer);
            float phase = -1f;
            if (serializer.IsWriter && captiveId.Value != NoCaptive && creatureAnimator != null)
            {
                var s = creatureAnimator.GetCurrentAnimatorStateInfo(0);
                if (s.fullPathHash == CaptureAnimationState)
                    phase = Mathf.Clamp(s.normalizedTime, 0f, 0.99f);
            }

            serializer.SerializeValue(ref phase);
            if (serializer.IsReader)
            {
                syncedCapturePhase = phase;
                syncedCaptureAt = Time.realtimeSinceStartup;
            }
        }

        /// <summary>Rejoint le chronomètre réseau commun.</summary>
        protected bool PlayInitialCapturePose()
        {
            if (!creatureAnimator.HasState(0, CaptureAnimationState))
                return false;

            float normalized = 0f;
            var networkManager = NetworkManager;
            if (syncedCapturePhase >= 0f && captureStateDurationMs.Value > 0)
            {
                float elapsed = Time.realtimeSinceStartup - syncedCaptureAt;
                normalized = Mathf.Clamp(
                    syncedCapturePhase + elapsed * 1000f / captureStateDurationMs.Value,
                    0f, 0.99f);
                if (Plugin.ProfileAI)
                    Plugin.Log.LogInfo(FormattableString.Invariant(
                        $"{CaptureLogName} #{NetworkObjectId} pose de capture rattrapee phase={normalized:F3} (hote={syncedCapturePhase:F3} + {elapsed:F3} s)"));
            }
            else if (captureClipStartMs.Value != NoCaptureClipTime &&
                     captureStateDurationMs.Value > 0)
            {
                normalized = Mathf.Clamp(
                    (float)((networkManager.ServerTime.Time * 1000.0 - captureClipStartMs.Value) /
                            captureStateDurationMs.Value),
                    0f, 0.99f);
            }

            // Consumes the synchronized phase so later calls fall back to the timestamps.
            syncedCapturePhase = -1f;
            creatureAnimator.Play(CaptureAnimationState, 0, normalized);
            return true;
        }

        /// <summary>
        /// Refuses when this side does not decide, the creature is stunned, there is no anchor, or
        /// the player cannot be targeted or is busy. Otherwise it bumps the serial, publishes the
        /// captive id, halts and enters Capture.
        /// </summary>
        protected bool TryBeginCapture(PlayerControllerB player)
        {
            if (!DecisionsHere || IsStunned ||
                captureAnchor == null ||
                !CanTarget(player) || player.inSpecialInteractAnimation || player.isClimbingLadder) return false;

            // Attach confirmation is reset for the new capture.
            captureAttached = false;
            Victim = null; captive = player;
            captureSerial.Value++;
            captiveId.Value = player.actualClientId;
            // CanKeepCaptive requires this mark to stay pointing at this creature.
            player.inAnimationWithEnemy = this;
            Halt();
            if (CaptureFacesVictim)
            {
                var toPlayer = player.transform.position - transform.position;
                toPlayer.y = 0f;
                // Facing is skipped when the player is within 0.1 m horizontally, where the
                // direction is undefined.
                if (toPlayer.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.LookRotation(toPlayer);
            }
            SetState(Capture);
            if (Plugin.ProfileAI)
                Plugin.Log.LogInfo($"{CaptureLogName} #{NetworkObjectId} captured client={captiveId.Value}");
            return true;
        }

        /// <summary>
        /// Any false condition ends the capture without a strike. The isInsideFactory != isOutside
        /// test requires the player to be in the same area, inside or outside, as the creature.
        /// </summary>
        private bool CanKeepCaptive()
        {
            return State == Capture && DecisionsHere && !IsStunned && captive != null &&
                ReferenceEquals(captive.inAnimationWithEnemy, this) &&
                captive.isPlayerControlled && !captive.isPlayerDead &&
                captive.isInsideFactory != isOutside &&
                NetworkManager.ConnectedClients.ContainsKey(captiveId.Value) &&
                StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase &&
                !StartOfRound.Instance.shipIsLeaving;
        }

        /// <summary>
        /// Null when captiveId is cleared, even if the captive field still holds a player.
        /// </summary>
        protected PlayerControllerB Captive => captiveId.Value != NoCaptive ? captive : null;

        /// <summary>Lâche le joueur immédiatement côté serveur.</summary>
        protected bool ReleaseCaptive()
        {
            // Returns false when there is no capture to end.
            if (!IsSpawned || !IsServer || State != Capture || captiveId.Value == NoCaptive)
                return false;

            EndCapture(false);
            return true;
        }

        /// <summary>
        /// Also reached from the EndJumpscare animation event; it strikes only when the capture was
        /// attached and is still valid.
        /// </summary>
        internal void FinishCapture()
        {
            if (IsSpawned && IsServer && State == Capture && captiveId.Value != NoCaptive)
                EndCapture(captureAttached && CanKeepCaptive());
        }

        protected virtual void OnCaptureEnded(PlayerControllerB player, bool strike) { }

        /// <summary>
        /// The network variables and the state change are written only when NetLive is true. A
        /// strike deals 1000 damage. OnCaptureEnded runs only for a living creature whose capture
        /// was attached or struck.
        /// </summary>
        private void EndCapture(bool strike, bool restorePosition = true)
        {
            var previous = captive;
            captive = null;
            bool reliable = NetLive;
            if (reliable)
            {
                captiveId.Value = NoCaptive;
                captureClipStartMs.Value = NoCaptureClipTime;
                captureStateDurationMs.Value = 0;
            }
            // Only a remote captive's mark is cleared here; a player held on this machine is left
            // to ReleaseLocalPlayer, which also restores inputs and camera.
            if (previous != null && !ReferenceEquals(previous, localCaptive) &&
                ReferenceEquals(previous.inAnimationWithEnemy, this))
                previous.inAnimationWithEnemy = null;
            if (strike) Damage(previous, 1000);
            ReleaseLocalPlayer(restorePosition);
            // Enters the recovery state only if still in Capture and alive.
            if (reliable && State == Capture && !isEnemyDead) SetState(CaptureRecoveryState);
            if (previous != null && !isEnemyDead && (strike || captureAttached)) OnCaptureEnded(previous, strike);
            if (Plugin.ProfileAI) Plugin.Log.LogInfo($"{CaptureLogName} #{NetworkObjectId} capture ended; strike={strike}");
        }

        /// <summary>
        /// Runs on every client after the frame's animation. Only the client whose id matches
        /// captiveId holds the player; once the id is cleared, any local hold is released.
        /// </summary>
        protected virtual void LateUpdate()
        {
            if (!IsSpawned || !IsClient) return;
            if (captiveId.Value == NoCaptive)
            {
                ignoreCurrentCapture = false;
                refusalSent = false;
                ReleaseLocalPlayer();
                return;
            }

            var local = GameNetworkManager.Instance?.localPlayerController;
            if (local == null || captiveId.Value != local.actualClientId) return;

            // Un identifiant peut revenir pour une nouvelle capture. Les anciennes prises
            // ne doivent donc jamais réassocier le joueur à une nouvelle capture.
            if (trackedSerial != captureSerial.Value)
            {
                trackedSerial = captureSerial.Value;
                ignoreCurrentCapture = false;
                refusalSent = false;
            }
            if (ignoreCurrentCapture) return;

            // Capture impossible ici : la refuser et rendre la main au joueur.
            if (isEnemyDead || local.isPlayerDead || local.isInsideFactory == isOutside ||
                captureAnchor == null || local.gameplayCamera == null)
            {
                RefuseCapture();
                ReleaseLocalPlayer();
                return;
            }

            if (localCaptive != null)
            {
                // Échec côté serveur ou délai dépassé : laissez les entrées du
                // joueur redevenir utilisables rapidement.
                if (!ReferenceEquals(local.inAnimationWithEnemy, this) || Time.time >= localCaptureEnds)
                {
                    ignoreCurrentCapture = true;
                    ReleaseLocalPlayer();
                    return;
                }
            }
            if (localCaptive == null)
            {
                // Un joueur déjà pris par une autre animation refuse cette capture.
                if ((local.inAnimationWithEnemy != null && !ReferenceEquals(local.inAnimationWithEnemy, this)) ||
                    local.inSpecialInteractAnimation || local.disableMoveInput || local.disableLookInput)
                {
                    RefuseCapture();
                    return;
                }

                // First held frame on this machine: record the state to restore, then lock the
                // player.
                localCaptive = local;
                releasePosition = local.transform.position;
                // Mémoriser la pose locale de la caméra pour la rétablir au relâchement.
                var rememberedCamera = local.gameplayCamera.transform;
                releaseCameraRotation = rememberedCamera.localRotation;
                releaseCameraPosition = rememberedCamera.localPosition;
                captureViewPosition = rememberedCamera.position;
                captureViewRotation = rememberedCamera.rotation;
                // Hides the player's own body, arms and visor so they are not drawn in the capture
                // view.
                HideCaptureRenderer(local.thisPlayerModel);
                HideCaptureRenderer(local.thisPlayerModelLOD1);
                HideCaptureRenderer(local.thisPlayerModelLOD2);
                HideCaptureRenderer(local.thisPlayerModelArms);
                if (local.localVisor != null)
                    foreach (var renderer in local.localVisor.GetComponentsInChildren<Renderer>(true))
                        HideCaptureRenderer(renderer);
                // Horizontal direction from the creature to the player; when they are closer than
                // about 0.14 m (squared length 0.02), the creature's forward is used.
                captureViewDirection = releasePosition - transform.position;
                captureViewDirection.y = 0f;
                captureViewDirection = captureViewDirection.sqrMagnitude > 0.02f
                    ? captureViewDirection.normalized
                    : transform.forward;
                // A 3 s local deadline, separate from the server's 2.5–3 s abort.
                localCaptureEnds = Time.time + 3f;
                local.inAnimationWithEnemy = this;
                local.inSpecialInteractAnimation = true;
                local.disableMoveInput = true;
                local.disableLookInput = true;
                // Sur l'hôte l'attache est connue directement ; un client la signale au serveur.
                if (IsServer) captureAttached = true;
                else SendCaptureStatus(true);
                if (Plugin.ProfileAI)
                    Plugin.Log.LogInfo($"{CaptureLogName} #{NetworkObjectId} attached local client={local.actualClientId}");
            }

            // Le joueur capturé est tenu à l'ancre, dans une position sûre.
            local.transform.position = SafeHeldPosition(local, captureAnchor.position + CaptureAnchorOffset);
            var cam = local.gameplayCamera;
            // Focus 0.22 m above the head point, or the eye when no head is set.
            var focus = captureHead != null ? captureHead.position + Vector3.up * 0.22f : eye.position;
            // The camera moves to a new spot only when a view is found; otherwise the previous
            // pose is reapplied.
            if (TryFindCaptureView(cam, focus, out var view))
            {
                captureViewPosition = view;
                captureViewRotation = Quaternion.LookRotation(focus - view);
            }
            cam.transform.SetPositionAndRotation(captureViewPosition, captureViewRotation);
            local.ResetFallGravity();
        }

        /// <summary>Arrête la position tenue avant un obstacle, la pose sur le sol trouvé
        /// et revient à la position de départ si la capsule du joueur chevauche le décor.</summary>
        private Vector3 SafeHeldPosition(PlayerControllerB player, Vector3 wanted)
        {
            var round = StartOfRound.Instance;
            var controller = player.thisController;
            // Without a round or a character controller, the wanted position is returned
            // unchanged.
            if (!round || !controller) return wanted;

            int mask = round.collidersAndRoomMaskAndDefault | GroundMask;
            float scale = Mathf.Max(0.01f, player.transform.lossyScale.y);
            float radius = controller.radius * scale;
            // Distance from the capsule centre to each end-sphere centre. Example: height 2,
            // radius 0.4 and scale 1 give half 0.6.
            float half = Mathf.Max(0f, controller.height * scale * 0.5f - radius);
            var offset = controller.center * scale;

            // Balayer la capsule depuis la position de départ pour s'arrêter avant un obstacle.
            heldFrames++;
            var toWanted = wanted - releasePosition;
            float walk = toWanted.magnitude;
            if (walk > 0.001f)
            {
                var start = releasePosition + offset;
                var p1 = start + Vector3.up * half;
                var p2 = start - Vector3.up * half;
                int sweep = Physics.CapsuleCastNonAlloc(
                    p1, p2, radius, toWanted / walk, HeldHits, walk, mask,
                    QueryTriggerInteraction.Ignore);
                // Hits at distance 0 (already overlapping at start) and the creature's or player's
                // own colliders are ignored. The nearest remaining hit shortens the move: wanted
                // 1.2 m away with a hit at 0.7 m moves 0.65 m.
                float blocked = float.MaxValue;
                for (int i = 0; i < sweep; i++)
                    if (HeldHits[i].distance > 0f && !IsOwnCollider(HeldHits[i].collider, player) &&
                        HeldHits[i].distance < blocked) blocked = HeldHits[i].distance;
                if (blocked < float.MaxValue)
                    wanted = releasePosition + toWanted / walk * Mathf.Max(0f, blocked - HeldMargin);
            }

            var from = wanted;
            // The ground ray starts 0.30 m above the higher of the wanted and start heights and
            // reaches 4 m down; the nearest foreign hit is taken as the floor.
            from.y = Mathf.Max(wanted.y, releasePosition.y) + 0.30f;
            int hits = Physics.RaycastNonAlloc(from, Vector3.down, HeldHits, 4f, mask,
                QueryTriggerInteraction.Ignore);
            float bestSupport = float.NegativeInfinity, bestDistance = float.MaxValue;
            for (int i = 0; i < hits; i++)
            {
                if (IsOwnCollider(HeldHits[i].collider, player)) continue;
                if (HeldHits[i].distance >= bestDistance) continue;
                bestDistance = HeldHits[i].distance;
                bestSupport = HeldHits[i].point.y;
            }

            // The floor only raises the position, never lowers it.
            if (bestSupport > wanted.y) wanted.y = bestSupport;
            // The overlap test is lifted 0.08 m and uses 95% of the radius, so resting on the
            // found floor does not count; any foreign overlap reverts to the start position.
            var center = wanted + offset + Vector3.up * 0.08f;
            int overlap = Physics.OverlapCapsuleNonAlloc(center + Vector3.up * half,
                center - Vector3.up * half, radius * 0.95f, HeldOverlaps, mask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < overlap; i++)
            {
                if (IsOwnCollider(HeldOverlaps[i], player)) continue;
                heldFallbacks++;
                wanted = releasePosition;
                break;
            }
            return wanted;
        }

        /// <summary>
        /// Missing colliders count as own and are skipped, as are colliders under the creature or
        /// the player.
        /// </summary>
        private bool IsOwnCollider(Collider collider, PlayerControllerB player)
        {
            if (!collider) return true;
            var point = collider.transform;
            return point.IsChildOf(transform) ||
                   player && point.IsChildOf(player.transform);
        }

        /// <summary>
        /// Gives up on this capture locally and tells the server once: ends it directly on the
        /// host, or sends a refusal from a client.
        /// </summary>
        private void RefuseCapture()
        {
            ignoreCurrentCapture = true;
            if (refusalSent) return;
            refusalSent = true;
            if (IsServer) EndCapture(false);
            else SendCaptureStatus(false);
        }

        /// <summary>
        /// The first saved value is kept, so a renderer hidden twice is restored to its original
        /// setting.
        /// </summary>
        private void HideCaptureRenderer(Renderer renderer)
        {
            if (!renderer || captureRenderers.ContainsKey(renderer)) return;
            captureRenderers.Add(renderer, renderer.forceRenderingOff);
            renderer.forceRenderingOff = true;
        }

        /// <summary>
        /// The probe radius encloses the near-plane corners: near 0.1, 60° FOV and 16:9 give height
        /// 0.058, width 0.103 and radius 0.154, with a floor of 0.08. Each candidate lies about 1.7
        /// m from the focus. A hit pulls it 0.025 m short; it is discarded under 0.4 m, when it
        /// overlaps the scene or when it lacks line of sight. The first unobstructed candidate wins
        /// at once, otherwise the farthest valid shortened one.
        /// </summary>
        private bool TryFindCaptureView(Camera camera, Vector3 focus, out Vector3 view)
        {
            var round = StartOfRound.Instance;
            // With no round the mask is 0, so no cast hits and the first candidate is returned.
            int mask = round ? round.collidersAndRoomMaskAndDefault : 0;
            float near = camera.nearClipPlane;
            float height = near * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f);
            float width = height * camera.aspect;
            float radius = Mathf.Max(0.08f, Mathf.Sqrt(near * near + height * height + width * width));

            view = default;
            float best = 0f;
            foreach (var up in ViewHeights)
            foreach (var angle in ViewAngles)
            {
                var wanted = Quaternion.Euler(0f, angle, 0f) * captureViewDirection * 1.7f +
                    Vector3.up * up;
                var direction = wanted.normalized;
                float distance = wanted.magnitude;
                bool blocked = Physics.SphereCast(focus, radius, direction, out var hit, distance,
                    mask, QueryTriggerInteraction.Ignore);
                if (blocked) distance = hit.distance - 0.025f;
                if (distance < 0.4f) continue;

                var candidate = focus + direction * distance;
                if (Physics.CheckSphere(candidate, radius, mask, QueryTriggerInteraction.Ignore) ||
                    Physics.Linecast(candidate, focus, mask, QueryTriggerInteraction.Ignore))
                    continue;

                if (!blocked) { view = candidate; return true; }
                if (distance <= best) continue;
                best = distance;
                view = candidate;
            }
            // True only if some shortened candidate passed every check.
            return best > 0f;
        }

        /// <summary>
        /// Called every frame by LateUpdate while nobody is held; with no local captive it only
        /// restores and clears the saved renderers.
        /// </summary>
        private void ReleaseLocalPlayer(bool restorePosition = true)
        {
            var previous = localCaptive;
            localCaptive = null;
            if (previous != null && heldFrames > 0 && Plugin.ProfileAI)
                Plugin.Log.LogInfo(
                    $"{CaptureLogName} #{NetworkObjectId} position tenue : {heldFrames} images, " +
                    $"repli sur la position de départ {heldFallbacks} fois");
            heldFrames = heldFallbacks = 0;

            foreach (var saved in captureRenderers)
                if (saved.Key) saved.Key.forceRenderingOff = saved.Value;
            captureRenderers.Clear();
            // If another creature now owns the player's animation, this one leaves inputs and
            // camera alone.
            if (previous == null || (previous.inAnimationWithEnemy != null &&
                                     !ReferenceEquals(previous.inAnimationWithEnemy, this))) return;

            previous.inAnimationWithEnemy = null;
            previous.inSpecialInteractAnimation = false;
            previous.disableMoveInput = false;
            previous.disableLookInput = false;
            if (previous.gameplayCamera)
            {
                previous.gameplayCamera.transform.localPosition = releaseCameraPosition;
                previous.gameplayCamera.transform.localRotation = releaseCameraRotation;
            }
            // Teleports back only when asked, and when the player is alive and still in the
            // creature's area.
            if (restorePosition && !previous.isPlayerDead &&
                previous.isInsideFactory != isOutside && StartOfRound.Instance != null)
                previous.TeleportPlayer(releasePosition, false, 0f, true, true);
            if (Plugin.ProfileAI)
                Plugin.Log.LogInfo($"{CaptureLogName} #{NetworkObjectId} released local client={previous.actualClientId}");
        }

        /// <summary>
        /// A stun applied during a capture ends it without a strike; the base call runs first so
        /// IsStunned reflects the new stun.
        /// </summary>
        public override void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f,
                                             PlayerControllerB setStunnedByPlayer = null)
        {
            base.SetEnemyStunned(setToStunned, setToStunTime, setStunnedByPlayer);
            if (setToStunned && IsSpawned && IsServer && IsStunned && captiveId.Value != NoCaptive)
                EndCapture(false);
        }

        /// <summary>
        /// The finally block resets the flag even if the base kill throws.
        /// </summary>
        public override void KillEnemy(bool destroy = false)
        {
            cancelFromEnemyEnd = true;
            try
            {
                base.KillEnemy(destroy);
            }
            finally
            {
                cancelFromEnemyEnd = false;
            }
        }

        /// <summary>
        /// Restores the player's position only when the cancel comes from the creature's kill or
        /// destroy. It marks the capture ignored so LateUpdate does not take the player back, and a
        /// client holding the player reports the release.
        /// </summary>
        public override void CancelSpecialAnimationWithPlayer()
        {
            bool natural = cancelFromEnemyEnd;
            ignoreCurrentCapture = true;
            if (IsSpawned && IsServer && captiveId.Value != NoCaptive)
                EndCapture(false, natural);
            else
            {
                if (IsSpawned && localCaptive != null) SendCaptureStatus(false);
                ReleaseLocalPlayer(natural);
            }
            base.CancelSpecialAnimationWithPlayer();
        }

        /// <summary>
        /// Writes the bool then the serial, matching the read order in ReceiveCaptureAttached.
        /// </summary>
        private void SendCaptureStatus(bool attached)
        {
            var parameters = new ServerRpcParams();
            var writer = __beginSendServerRpc(CaptureAttachedMessage, parameters, RpcDelivery.Reliable);
            writer.WriteValueSafe(attached);
            writer.WriteValueSafe(trackedSerial);
            __endSendServerRpc(ref writer, CaptureAttachedMessage, parameters, RpcDelivery.Reliable);
        }

        /// <summary>
        /// The position is restored only while the network is running and a round is active outside
        /// the ship phase.
        /// </summary>
        public override void OnDestroy()
        {
            bool natural = NetworkManager && !NetworkManager.ShutdownInProgress &&
                           StartOfRound.Instance && !StartOfRound.Instance.inShipPhase &&
                           !StartOfRound.Instance.shipIsLeaving;
            ReleaseLocalPlayer(natural);
            cancelFromEnemyEnd = natural;
            try
            {
                base.OnDestroy();
            }
            finally
            {
                cancelFromEnemyEnd = false;
            }
        }

        /// <summary>
        /// The position is restored unless the network is shutting down; the server-side captive's
        /// mark is also cleared.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            ReleaseLocalPlayer(NetworkManager && !NetworkManager.ShutdownInProgress);
            if (captive != null && ReferenceEquals(captive.inAnimationWithEnemy, this))
                captive.inAnimationWithEnemy = null;
            base.OnNetworkDespawn();
        }
    }
}
