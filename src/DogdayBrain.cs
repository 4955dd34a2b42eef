using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace DaltaNex
{
    /// <summary>
    /// The Dogday Monster. He patrols, investigates noises, chases and strikes players. A blast or a
    /// hit that does not kill him enrages him into a faster run. After a strike he waits before he
    /// may strike again. His flinch plays on its own animator layer.
    /// </summary>
    public sealed class DogdayBrain : CreatureBrain
    {
        public float DogdayStride = 1.72f;                      // metres per stride cycle
        public float DogdayMinCadence = 1f;
        public float DogdayMaxCadence = 4.1f;                   // ~7 m/s at the default stride
        const float PatrolSpeed = 3.15f;                        // his walk
        const float InvestigateSpeed = 4.2f;                    // heard a noise: between walk and run
        const float ChaseSpeed = 6.1f;
        const float BoostedSpeed = 7f;                          // his run while enraged
        const float AttackStartRange = 2f;

        // His states over the base brain's numbers: a strike resolves as an Attack, a death is Dead.
        static class DogdayState { internal const int Idle = Search, Investigate = Observe, Chase = CreatureBrain.Chase, Strike = Attack, Attacking = Attack, Death = Dead; }

        readonly NetworkVariable<int> boostedChase = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone); // 1 while enraged

        float noiseAt = float.NegativeInfinity;
        Vector3 noise;
        float enragedUntil;
        float recoverUntil;                                     // after a strike he may not strike again before this
        float attackStartedAt = float.NegativeInfinity;         // when the swing began
        float nextGurgle;                                       // his idle breathing, every 3 to 5 seconds
        const float RecoveryTime = 1.4f;                        // from the start of a swing until he may swing again
        float flinchUntil;
        bool lostTrack;
        [SerializeField]
        BoxCollider attackArea;
        bool attackClipEnded;
        bool standing;

        internal void AttackClipEnded()
        {
            // An end event in the first 0.3 s of a strike is ignored and cannot end it early.
            if (State == DogdayState.Strike && StateAge > 0.3f) attackClipEnded = true;
        }

        protected override float SenseRange => 38f;
        protected override float HitRange => 2.9f;
        protected override int AttackDamage => 40;
        protected override string[] SoundNames
        {
            get { return new[] { "HuggyStomp1", "DogdayMonsterGurgle1", "DogdayDie1", "DogdayHit1", "DogdayAttack1", "DogdayHitConnect1" }; }
        }
        protected override string HurtSound => "DogdayHit1";

        protected override bool OriginalRoute(string name, out SoundRoute route)
        {
            switch (name)
            {
                case "HuggyStomp1": route = new SoundRoute("FootStepAudio", 1f, PitchLow, 1f); return true;
                case "DogdayMonsterGurgle1": route = new SoundRoute(null, 3f, 0f, 0f); return true;
                case "DogdayDie1": route = new SoundRoute(null, 1.5f, PitchLow, 1f); return true;
                case "DogdayHit1":
                case "DogdayAttack1": route = new SoundRoute(null, 1f, 0f, 0f); return true;
                case "DogdayHitConnect1": route = new SoundRoute("HitAudio", 3f, 0f, 0f); return true;
            }
            route = default;
            return false;
        }

        protected override void OnSignal(string name)
        {
            // the hurt cue starts his flinch on the second animator layer
            if (name != HurtSound || isEnemyDead || !creatureAnimator || creatureAnimator.layerCount < 2) return;
            // ResetFlinch swaps these weights back once flinchUntil has passed.
            creatureAnimator.SetLayerWeight(1, 1f);
            creatureAnimator.SetLayerWeight(0, 0f);
            standing = false;
            // HoldStance may have left the animator at speed 0, which would freeze the flinch.
            creatureAnimator.speed = 1f;
            Trigger("Flinch");
            flinchUntil = Time.time + 1.2f;
        }

        internal void ResetFlinch()
        {
            flinchUntil = 0f;
            if (!creatureAnimator || creatureAnimator.layerCount < 2) return;
            creatureAnimator.SetLayerWeight(1, 0f);
            creatureAnimator.SetLayerWeight(0, 1f);
        }

        void FaceSlowly(PlayerControllerB player, float maxDegrees)
        {
            if (!player) return;
            Vector3 to = player.transform.position - transform.position;
            to.y = 0f;
            // This skips turning when the player is within 0.1 m horizontally, where LookRotation
            // has no direction.
            if (to.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), maxDegrees);
        }

        protected override float StrikeFear => 0.8f;
        protected override void OnStrikeLanded(PlayerControllerB victim) { SignalSound("DogdayHitConnect1"); }

        internal void ConfigureAttackArea()
        {
            Transform area = transform.Find("AttackArea");
            attackArea = area ? area.GetComponent<BoxCollider>() : null;
            if (!attackArea) Plugin.Log.LogWarning("Dogday Monster is missing the AttackArea box collider.");
        }

        internal void CheckAttackCollision()
        {
            // Only the side that makes decisions resolves hits, and only against a victim carrying
            // a BoxCollider.
            if (!DecisionsHere || State != DogdayState.Strike || !attackArea || !Victim) return;
            BoxCollider body = Victim.GetComponent<BoxCollider>();
            if (body && Physics.ComputePenetration(attackArea, attackArea.transform.position, attackArea.transform.rotation,
                body, body.transform.position, body.transform.rotation, out _, out _))
                ResolveAttack();
        }

        protected override void __initializeVariables()
        {
            // The variable is registered before the base class registers its own.
            boostedChase.Initialize(this); __nameNetworkVariable(boostedChase, "boostedChase"); NetworkVariableFields.Add(boostedChase);
            base.__initializeVariables();
        }

        protected override void LoadTuning()
        {
            // Base tuning loads first, then the Dogday keys override these fields.
            base.LoadTuning();
            DogdayStride = Plugin.Tune("Dogday.Foulee", DogdayStride);
            DogdayMinCadence = Plugin.Tune("Dogday.CadenceMin", DogdayMinCadence);
            DogdayMaxCadence = Plugin.Tune("Dogday.CadenceMax", DogdayMaxCadence);
            LoadHearing("Dogday", 0.2f, InvestigateSpeed);
        }

        /// <summary>
        /// 1.72 m × 4.1 = 7.05 m/s, just above BoostedSpeed, so the enraged run stays within the
        /// cap.
        /// </summary>
        protected override float SpeedCap => DogdayStride * DogdayMaxCadence;
        protected override bool StartGate => true;
        protected override bool IsMovingClip(string clip) { return clip.Contains("Forward"); }

        protected override void OnSpeedMeasured()
        {
            // the flinch ends on a timer: give the base layer back once it is over
            if (flinchUntil > 0f && Time.time >= flinchUntil) ResetFlinch();

            bool moving = !isEnemyDead && ventAnimationFinished
                && (State == DogdayState.Idle || State == DogdayState.Investigate || State == DogdayState.Chase);
            // The two thresholds act as hysteresis. Once standing he needs more than 0.45 m/s to
            // step again, but while stepping he only stops below 0.3 m/s.
            bool wantStep = moving && ShownSpeed > (standing ? 0.45f : 0.3f);

            // a gait that is too slow to step, or a strike that has come to a stop, holds a standing pose;
            // the higher bound while standing keeps him from bouncing between standing and stepping
            bool strikeStopped = !isEnemyDead && ventAnimationFinished && State == DogdayState.Strike && StateAge > 0.3f && ShownSpeed < 0.3f;
            // When HoldStance declines (no speed yet, a flinch, a transition or a clip that is not
            // moving), this falls through to the normal stride.
            if ((moving && !wantStep || strikeStopped) && HoldStance()) return; // ease to his step's standing pose

            standing = false;
            FollowStride(DogdayStride, wantStep, DogdayMaxCadence, DogdayMinCadence);
        }
        static bool InStance(float phase) { return phase < 0.16f || phase > 0.48f && phase < 0.58f; }

        // Hold the current walk or run clip still once its phase reaches a pose with both feet down.
        bool HoldStance()
        {
            // not during a flinch or an animator transition, and only on a moving clip
            if (!SpeedKnown || !creatureAnimator || !creatureAnimator.isInitialized
                || Time.time < flinchUntil || creatureAnimator.IsInTransition(0)) return false;
            AnimatorClipInfo[] clips = creatureAnimator.GetCurrentAnimatorClipInfo(0);
            if (clips.Length == 0 || !clips[0].clip || !IsMovingClip(clips[0].clip.name)) return false;
            float phase = creatureAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime;
            // normalizedTime keeps growing on a looping clip, so only the fraction is the phase. A
            // value of 2.53 becomes 0.53, which falls in a stance window.
            phase -= Mathf.Floor(phase);
            if (!standing && InStance(phase)) standing = true;
            // Until a stance window is reached the clip plays on at speed 1. Once standing, the
            // clip is frozen at speed 0 until ApplyPose or the flinch sets it back to 1.
            float want = standing ? 0f : 1f;
            if (Mathf.Abs(creatureAnimator.speed - want) > 0.01f) creatureAnimator.speed = want;
            return true;
        }

        protected override void OnHeard(Vector3 position, float loudness)
        {
            if (State == DogdayState.Chase || State == DogdayState.Attacking) { HeardReaction = "ignore-etat"; return; }
            noiseAt = Time.time; noise = position; HeardReaction = "enquete"; // the blast itself is ReceiveLoudNoiseBlast
        }

        public override void ReceiveLoudNoiseBlast(Vector3 position, float angle)
        {
            // a blast within 40 m enrages him and draws him to it
            if (!DecisionsHere) return;
            // Squared distances are compared: 40 m becomes 1600.
            if ((position - transform.position).sqrMagnitude > 40f * 40f) return;
            // Each blast or surviving hit restarts the 6 s window rather than adding to it.
            enragedUntil = Time.time + 6f;
            noise = position;
            noiseAt = Time.time;
        }

        protected override void OnSurvivingHit(PlayerControllerB attacker)
        {
            enragedUntil = Time.time + 6f;
            if (attacker) { noise = attacker.transform.position; noiseAt = Time.time; }
        }

        protected override void Think()
        {
            // his idle gurgling, every 3 to 5 seconds
            if (!isEnemyDead)
            {
                // nextGurgle starts at 0, so the first pass only arms the timer 5 s ahead instead
                // of gurgling at once.
                if (nextGurgle <= 0f) nextGurgle = Time.time + 5f;
                else if (Time.time >= nextGurgle)
                {
                    SignalSound("DogdayMonsterGurgle1");
                    nextGurgle = Time.time + Random.Range(3f, 5f);
                }
            }

            if (State == DogdayState.Strike)
            {
                FaceSlowly(Victim, 30f);
                // the strike ends when his clip ends, or after AttackLength at the latest
                if (attackClipEnded || StateAge >= AttackLength)
                {
                    if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Dogday #{NetworkObjectId} frappe finie apres {StateAge:F2}s ({(attackClipEnded ? "fin du clip" : "delai")})");
                    // This is cleared so a leftover end event cannot cut the next strike short.
                    attackClipEnded = false;
                    // Clearing Victim stops CheckAttackCollision from resolving this strike again.
                    Victim = null;
                    // Recovery counts from the start of the swing, not its end. A swing begun at
                    // t=10 s that ends at 11 s gives recoverUntil 11.4 s, and a swing that ran
                    // longer than 1.4 s lets him strike again as soon as it ends.
                    recoverUntil = attackStartedAt + RecoveryTime;
                    SetState(DogdayState.Chase);
                }
                return;
            }

            PlayerControllerB seen = SeenPlayer;
            if (seen) lostTrack = false;
            else if (State == DogdayState.Chase && SinceSeen > 3f && ShownSpeed < 0.3f) lostTrack = true; // he reached where he saw the player and never found them

            if (CanStrike(seen, AttackStartRange) && Time.time >= recoverUntil)
            {
                Vector3 faceTo = Vector3.ProjectOnPlane(seen.transform.position - transform.position, Vector3.up);
                // Unlike FaceSlowly, which turns at most 30° per call, the swing starts facing the
                // player directly.
                if (faceTo.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(faceTo);
                attackStartedAt = Time.time;
                attackClipEnded = false;
                BeginAttack(seen, DogdayState.Strike);
            }
            else if (CanStrike(seen, AttackStartRange))
            {
                // still recovering from his last swing: keep closing in and turn towards the player
                SetState(DogdayState.Chase);
                // ChasePace reads boostedChase as last written.
                Go(LastPlayerPosition, ChasePace);
                FaceSlowly(seen, 30f);
            }
            else if (SinceSeen < 8f && !GivingUp && !lostTrack)
            {
                // A stalled route ends the chase: he gives up for 4 s and patrols.
                if (State == DogdayState.Chase && RouteStalled) { GiveUp(4f); SetState(DogdayState.Idle); Patrol(PatrolSpeed); }
                else
                {
                    // The value is written only while the network is live, and every client reads
                    // it through ChasePace.
                    if (NetLive) boostedChase.Value = Time.time < enragedUntil ? 1 : 0; // the faster run while enraged
                    SetState(DogdayState.Chase);
                    Go(LastPlayerPosition, ChasePace);
                }
            }
            else if (Time.time - noiseAt < 7f && (noise - transform.position).sqrMagnitude > 4f)
            {
                SetState(DogdayState.Investigate);
                Go(noise, InvestigateSpeed);
            }
            else { SetState(DogdayState.Idle); Patrol(PatrolSpeed); }
        }

        protected override void ApplyPose(int value, bool initial)
        {
            // && binds tighter than ||. The animator speed is reset unless he is standing in one
            // of the three gait states, so leaving a gait never keeps a clip frozen at speed 0.
            if (!standing || value != DogdayState.Idle && value != DogdayState.Investigate && value != DogdayState.Chase) // only a held gait keeps its standing pose
            {
                standing = false;
                creatureAnimator.speed = 1f;
            }
            switch (value)
            {
                case DogdayState.Death:
                    Trigger("KillEnemy");
                    if (!initial) Sound("DogdayDie1");
                    ResetFlinch();
                    // his static hiss stops with him
                    AudioSource hiss = ChildSource("StaticAudio");
                    if (hiss) hiss.Stop();
                    break;
                default:
                    // On the initial pose only Death acts, and it plays its trigger without the
                    // death sound.
                    if (initial) return;
                    if (value == DogdayState.Strike) { standing = false; creatureAnimator.speed = 1f; Trigger("Attacking"); Sound("DogdayAttack1"); }
                    break;
            }
        }

        float ChasePace => boostedChase.Value == 1 ? BoostedSpeed : ChaseSpeed;

        internal override void Footstep() { Sound("HuggyStomp1"); }
        internal override void AnimationSound(string key)
        {
            if (key == "PlayRandomHitSound") Sound("DogdayHit1");
        }
    }
}
