using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using Random = UnityEngine.Random;

namespace DaltaNex
{
    public sealed class BoxyBrain : CapturingBrain
    {
        // The grab's reach volume.
        [SerializeField] BoxCollider armVolume;

        // The window the grab animation opens for the arm: a player standing
        // in it while it is open is captured.
        bool armWindow;

        // The crate's own song source; other sounds use the default routing.
        AudioSource music;

        // The handle inside the box: holding it drains the gauge and keeps
        // the creature boxed.
        [SerializeField] InteractTrigger crank;

        float closedUntil;
        float nextLunge;
        float nextReach;
        float lungeStartAt;
        bool  lungeStarted;
        const float LungeWaitMax = 0.6f;

        bool  lunge;

        // Damage taken since the last retreat, and where it came from.
        float trackedDamage;
        bool  damageRetreatPending;
        Vector3 damageRetreatFrom;

        float  nextCrankSound;
        bool   walkingShown;

        // The gauge and the clocks of its sounds.
        float energy;
        float energyAt;
        float crankUntil;
        float nextCreak;
        float nextSong;
        float nextNoise;

        // The retreat in progress and the way back to the box.
        float retreatUntil;
        float nextRetreatPick;
        float returnSince;
        bool  cranking;
        bool  returning;

        // Longest time movement waits on a box clip.
        const float BoxHoldMax = 3f;
        float boxHoldUntil;
        Vector3 retreatFrom;
        Vector3 retreatTarget;
        bool    hasRetreatTarget;

        // The idle clip whose feet are brought down to the floor.
        const string IdleClip = "BoxyBooIdle 1";

        // The toe bone's height above the floor when the foot is planted.
        const float PlantedToe = 0.27f;

        // What to use when no foot ray hits anything.
        const float IdleFallback = 0.29f;
        const float IdleMaxLower = 0.4f;
        const float FootSmoothing = 0.12f;

        // The visual root holding the toes (the child of this object above
        // them) and the two toe bones.
        Transform footVisual;
        Transform footLeft;
        Transform footRight;
        bool      footSearched;

        // footAnimatedLocal is the mesh exactly where the clip left it this
        // frame; footWrittenLocal is where we put it after the previous pass —
        // together they tell a genuinely new local position apart from the
        // correction we wrote last frame, which must never accumulate.
        Vector3 footAnimatedLocal;
        Vector3 footWrittenLocal;
        bool    footApplied;

        // How far the visual root is lowered, and the spacing of the debug
        // readout.
        float footLower;
        float footLogAt;

        protected override Vector3 CaptureAnchorOffset { get { return Vector3.down; } }

        // Boxy's states over the base brain's numbers. Flee is named but never entered.
        enum BoxyState
        {
            Patrol = Search, Investigate = Chase, Retreat = CreatureBrain.Retreat, Attack = CreatureBrain.Attack,
            JumpAttack = Special, Grab = Reach, Grabbed = Capture, Flee = 11
        }

        // The grab: the arm window is opened and closed by the animation.
        public override void Update()
        {
            base.Update();
            // This runs on every instance, not only the server, so each one drops the wind-up pose
            // on its own after 0.6 s.
            if (IsSpawned && State == (int)BoxyState.Grab && StateAge >= LungeWaitMax)
            {
                // The wind-up pose only lasts the first stretch of the grab.
                Bool("Winding", false);
            }

            if (!IsSpawned || !IsServer || State != (int)BoxyState.Grab) return;

            // A grab lasts at most 2.2 s, and losing the decisions or a stun also ends it. Victim
            // is cleared, and unless dead it goes back to Investigate.
            if (!DecisionsHere || StateAge >= 2.2f || IsStunned)
            {
                armWindow = false;
                Victim = null;
                if (!isEnemyDead) SetState((int)BoxyState.Investigate);
                return;
            }

            // Face the victim during the wind-up.
            if (StateAge < LungeWaitMax) Face(Victim);

            // This is the same 4.8 m reach that starts a grab. A missing or disabled arm volume
            // never captures.
            if (!armWindow || armVolume == null || !armVolume.enabled || !CanStrike(Victim, 4.8f))
                return;

            // Inside the player's own collider rather than a distance.
            var playerVol = Victim.GetComponent<BoxCollider>();
            var reach = armVolume.bounds;
            // A reach volume whose diagonal is under 0.1 m counts as none. A victim without a
            // BoxCollider is never taken this way.
            if (playerVol != null && reach.size.sqrMagnitude >= 0.01f && reach.Intersects(playerVol.bounds)
                && TryBeginCapture(Victim))
                armWindow = false; // one arm, one snatch
        }

        internal void SetArmWindow(bool open)
        {
            if (!IsServer || State != (int)BoxyState.Grab) return;
            // A stunned creature never opens the window. Calls made outside the grab or off the
            // server are ignored.
            armWindow = open && !IsStunned;
            if (Plugin.ProfileAI)
                Plugin.Log.LogInfo("Boxy #" + NetworkObjectId + " arm window=" + armWindow);
        }

        protected override int AttackVariant(PlayerControllerB victim) { return ArmToward(victim, 1); }

        protected override float SenseRange { get { return 31f; } }
        protected override float HitRange { get { return 2.8f; } }

        protected override float AttackWindup { get { return lunge ? 0.85f : 0.48f; } }
        protected override int AttackDamage { get { return lunge ? 32 : 25; } }

        protected override int CaptureAnimationState { get { return JumpscareState; } }

        protected override string[] SoundNames { get { return BoxySounds; } }

        protected override bool OriginalRoute(string name, out CreatureBrain.SoundRoute route)
        {
            switch (name)
            {
                case "BoxyStepHard1":
                case "BoxyFullPop1":
                    route = new CreatureBrain.SoundRoute(null, 3f); return true;
                case "BoxySwing1":
                case "BoxyHitConnect1":
                    route = new CreatureBrain.SoundRoute("HitConnectAudio", 2f); return true;
                case "BoxyJumpscare":
                    route = new CreatureBrain.SoundRoute("HitConnectAudio", 3f); return true;
                case "BoxyLeap":
                    route = new CreatureBrain.SoundRoute("JumpAudio", 4f); return true;
                case "BoxyGrabReady":
                    route = new CreatureBrain.SoundRoute("GrabAudio", 2f); return true;
                case "BoxyGrabLaunch1":
                    route = new CreatureBrain.SoundRoute("GrabAudio", 3f); return true;
                case "BoxyCrateLand":
                case "BoxyMetal1":
                    route = new CreatureBrain.SoundRoute(null, 1f); return true;
                case "BoxyCrank1":
                    route = new CreatureBrain.SoundRoute("CrankAudio", 1f); return true;
                case "BoxyRetractFull":
                case "BoxyRetractPartial":
                    route = new CreatureBrain.SoundRoute("RetractAudio", 2.5f); return true;
            }
            // Every creak take, whatever its number, shares one route. Unknown names return false
            // with a default route.
            if (name.StartsWith("BoxyCreak", StringComparison.Ordinal))
            {
                route = new CreatureBrain.SoundRoute("CreakAudio", 3f);
                return true;
            }
            route = default(CreatureBrain.SoundRoute);
            return false;
        }

        protected override void OnStrikeLanded(PlayerControllerB victim)
        {
            SignalSound("BoxyHitConnect1");
        }

        // Damage accumulates; past the threshold a retreat is queued.
        protected override void OnSurvivingHit(PlayerControllerB attacker)
        {
            if (State == (int)BoxyState.Retreat || State == (int)BoxyState.Flee || Leaving)
                // Boxed, fleeing, or already leaving: hits meanwhile don't count.
                return;
            trackedDamage += LastHitForce;
            // Without an attacker, a source already recorded for a pending retreat is kept.
            // Otherwise the seen player's position is used, or a point 3 m behind.
            if (attacker) damageRetreatFrom = attacker.transform.position;
            else if (!damageRetreatPending)
                damageRetreatFrom = SeenPlayer
                    ? SeenPlayer.transform.position
                    : transform.position - transform.forward * 3f;
            // The comparison is strictly greater: with the threshold 8, hits totalling exactly 8
            // do not trigger and 8.5 does. A threshold of 0 or less turns damage retreats off.
            var triggers = RetreatAfterDamage > 0f && trackedDamage > RetreatAfterDamage;
            if (triggers) damageRetreatPending = true;
            if (Plugin.ProfileAI)
                Plugin.Log.LogInfo("Boxy #" + NetworkObjectId + " coup recu force=" + LastHitForce
                    + " cumul=" + trackedDamage.ToString("F0") + "/" + RetreatAfterDamage.ToString("F0")
                    + " retraite=" + (triggers ? "oui" : "non") + " etat=" + State);
        }

        // Starts a retreat of random length away from a point.
        void StartRetreat(Vector3 from, string reason)
        {
            // Max keeps the range valid when RetreatMax is below RetreatMin, in which case the
            // length is exactly RetreatMin. With defaults, it is 6 to 10 s.
            retreatUntil = Time.time + Random.Range(RetreatMin, Mathf.Max(RetreatMin, RetreatMax));
            retreatFrom = from;
            // Zero forces a fresh escape pick on the next Withdraw. Clearing stuckSince keeps an
            // older stall from counting as cornered at once.
            nextRetreatPick = 0f;
            stuckSince = -1f;
            returning = false;
            // The tally and any queued retreat are consumed here, so one crossing of the threshold
            // gives one retreat.
            trackedDamage = 0f;
            damageRetreatPending = false;
            if (Plugin.ProfileAI)
                Plugin.Log.LogInfo("Boxy #" + NetworkObjectId + " retraite apres " + reason
                    + " duree=" + (retreatUntil - Time.time).ToString("F1"));
        }

        // The song plays on the crate's own music source.
        protected override AudioSource SoundSourceFor(string name)
        {
            return music != null && name.StartsWith("BoxySong", StringComparison.Ordinal) ? music : null;
        }
        protected override void OnSpeedMeasured()
        {
            // While boxed, the crank sound repeats.
            if (State == (int)BoxyState.Retreat && !isEnemyDead && Time.time >= nextCrankSound)
            {
                // The crank sound plays every 0.75 s for as long as it is boxed, whether or not
                // anyone cranks.
                nextCrankSound = Time.time + 0.75f;
                Sound("BoxyCrank1");
            }

            if (!SpeedKnown || creatureAnimator == null || !creatureAnimator.isInitialized) return;
            if (isEnemyDead || State == (int)BoxyState.Retreat)
            {
                // No stride-driven playback speed while boxed or dead.
                if (Mathf.Abs(creatureAnimator.speed - 1f) > 0.01f) creatureAnimator.speed = 1f;
                return;
            }
            // The thresholds form a hysteresis: walking shows above 0.3 and clears below 0.15, so
            // a speed near one threshold does not flicker the flag.
            var moving = (State == (int)BoxyState.Investigate || State == (int)BoxyState.Patrol)
                && ShownSpeed > (walkingShown ? 0.15f : 0.3f);
            if (moving != walkingShown)
            {
                walkingShown = moving;
                Bool("walking", moving);
            }
            // The box-walk clip has its own stride and cadence.
            var boxClip = ClipNow == "Boxy_BoxWalk";
            FollowStride(boxClip ? BoxyBoxStride : BoxyStride, walkingShown,
                boxClip ? BoxyBoxMaxCadence : BoxyMaxCadence, boxClip ? BoxyBoxMinCadence : BoxyMinCadence);
        }

        protected override void LoadTuning()
        {
            base.LoadTuning();
            BoxyStride = Plugin.Tune("Boxy.Foulee", BoxyStride);
            BoxyMinCadence = Plugin.Tune("Boxy.CadenceMin", BoxyMinCadence);
            BoxyMaxCadence = Plugin.Tune("Boxy.CadenceMax", BoxyMaxCadence);
            BoxyBoxStride = Plugin.Tune("Boxy.FouleeBoite", BoxyBoxStride);
            BoxyBoxMinCadence = Plugin.Tune("Boxy.CadenceMinBoite", BoxyBoxMinCadence);
            BoxyBoxMaxCadence = Plugin.Tune("Boxy.CadenceMaxBoite", BoxyBoxMaxCadence);
            BoxyPatrolSpeed = Plugin.Tune("Boxy.VitessePatrouille", BoxyPatrolSpeed);
            LoadHearing("Boxy", 0.2f, BoxyPatrolSpeed);
            // The gauge cycle, from the gameplay settings' Boxy section: its
            // ceiling and exit level, start value, rise and drains, the
            // player gates, and the crank.
            EnergyMax = Mathf.Max(1f, Plugin.Gameplay<float>("Boxy", "Jauge.Max", EnergyMax));
            EnergyExit = Mathf.Max(1f, Plugin.Gameplay<float>("Boxy", "Jauge.SortieJoueur", EnergyExit));
            EnergyStart = Plugin.Gameplay<float>("Boxy", "Jauge.Depart", EnergyStart);
            EnergyRise = Plugin.Gameplay<float>("Boxy", "Jauge.MonteeBoite", EnergyRise);
            DrainSearch = Plugin.Gameplay<float>("Boxy", "Jauge.BaisseMarche", DrainSearch);
            DrainChase = Plugin.Gameplay<float>("Boxy", "Jauge.BaissePoursuite", DrainChase);
            DrainAttack = Plugin.Gameplay<float>("Boxy", "Jauge.BaisseAttaque", DrainAttack);
            ExitDistance = Plugin.Gameplay<float>("Boxy", "Sortie.Distance", ExitDistance);
            ExitCloseDistance = Plugin.Gameplay<float>("Boxy", "Sortie.DistanceSansVue", ExitCloseDistance);
            CrankDrain = Plugin.Gameplay<float>("Boxy", "Manivelle.Baisse", CrankDrain);
            CrankWindow = Plugin.Gameplay<float>("Boxy", "Manivelle.Fenetre", CrankWindow);
            CrankRange = Plugin.Gameplay<float>("Boxy", "Manivelle.Portee", CrankRange);
            NoiseBonus = Plugin.Gameplay<float>("Boxy", "Bruit.Ajout", NoiseBonus);
            NoiseLoudness = Plugin.Gameplay<float>("Boxy", "Bruit.Intensite", NoiseLoudness);
            NoiseRange = Plugin.Gameplay<float>("Boxy", "Bruit.Portee", NoiseRange);
            // The boxed sounds: the creak takes and their cadence bounds, the
            // two songs and the gauge levels they start at.
            CreakSound = Plugin.Gameplay<string>("Boxy", "Son.Grincement", CreakSound);
            CreakVariants = Plugin.Gameplay<int>("Boxy", "Son.GrincementVariantes", CreakVariants);
            CreakSlow = Plugin.Gameplay<float>("Boxy", "Son.GrincementLent", CreakSlow);
            CreakFast = Plugin.Gameplay<float>("Boxy", "Son.GrincementRapide", CreakFast);
            SongSlow = Plugin.Gameplay<string>("Boxy", "Son.AirLent", SongSlow);
            SongFast = Plugin.Gameplay<string>("Boxy", "Son.AirRapide", SongFast);
            SongFrom = Plugin.Gameplay<float>("Boxy", "Son.AirDepuis", SongFrom);
            SongFastFrom = Plugin.Gameplay<float>("Boxy", "Son.AirRapideDepuis", SongFastFrom);
            SongInterval = Plugin.Gameplay<float>("Boxy", "Son.AirIntervalle", SongInterval);
            // The retreat after damage: its length bounds, its speed, the
            // damage threshold, and the return rules.
            RetreatMin = Plugin.Gameplay<float>("Boxy", "Retraite.Min", RetreatMin);
            RetreatMax = Plugin.Gameplay<float>("Boxy", "Retraite.Max", RetreatMax);
            RetreatSpeed = Plugin.Gameplay<float>("Boxy", "Retraite.Vitesse", RetreatSpeed);
            RetreatAfterDamage = Plugin.Gameplay<float>("Boxy", "Retraite.ApresDegats", RetreatAfterDamage);
            ReturnQuiet = Plugin.Gameplay<float>("Boxy", "Retour.TempsHorsDeVue", ReturnQuiet);
            ReturnPatience = Plugin.Gameplay<float>("Boxy", "Retour.Patience", ReturnPatience);
        }

        public float Energy { get { return energy; } }

        void UpdateEnergy()
        {
            var now = Time.time;
            // The step is capped at 0.5 s, so a long gap between calls moves the gauge by at most
            // half a second's worth. At the crank drain of 6, that is at most 3 per call.
            var dt = Mathf.Min(now - energyAt, 0.5f);
            energyAt = now;
            // Two calls at the same time change nothing.
            if (dt <= 0f) return;
            // The crank only counts while boxed. A window left over after leaving the box is
            // ignored.
            var turning = now < crankUntil && State == (int)BoxyState.Retreat;
            if (turning != cranking)
            {
                cranking = turning;
                if (Plugin.ProfileAI)
                    Plugin.Log.LogInfo("Boxy #" + NetworkObjectId + (turning ? " manivelle tenue" : " manivelle lachee")
                        + " jauge=" + energy.ToString("F1"));
            }
            // Exactly one rate applies per call. With defaults, the start value 14 empties in 35 s
            // of patrol or about 18.7 s of chase. Boxed from 0, the gauge reaches the exit level
            // 21 after 21 s and the ceiling 26 after 26 s. A held crank takes off 6 per second.
            if (turning)
                energy -= CrankDrain * dt;
            else if (State == (int)BoxyState.Retreat)
                energy += EnergyRise * dt;
            else if (State == (int)BoxyState.Investigate)
                energy -= DrainChase * dt;
            else if (State == (int)BoxyState.Patrol)
                energy -= DrainSearch * dt;
            else
                energy -= DrainAttack * dt;
            // The ceiling is never below 1, whatever the settings say.
            energy = Mathf.Clamp(energy, 0f, Mathf.Max(1f, EnergyMax));
            // The log fires only when the gauge crosses a multiple of 5. Because energyStep starts
            // at -1, the first call always logs.
            var step = (int)(energy / 5f);
            if (step != energyStep)
            {
                energyStep = step;
                if (Plugin.ProfileAI)
                    Plugin.Log.LogInfo("Boxy #" + NetworkObjectId + " jauge=" + energy.ToString("F1") + " etat=" + State);
            }
        }

        // The boxed sounds from the gauge: from 2 up a creak, more often as
        // the gauge nears the exit level; from SongFrom the slow song,
        // replaced by the fast one from SongFastFrom.
        int energyStep = -1;

        void PlayGaugeSounds()
        {
            var now = Time.time;
            if (energy >= 2f && now >= nextCreak)
            {
                var p = Mathf.Clamp01(energy / Mathf.Max(1f, EnergyExit));
                // A gauge of 10.5 with the exit level at 21 gives p 0.5 and 3.6 s between creaks,
                // jittered to 2.88 to 4.32 s. At or past the exit level the gap is 1.2 s ± 20%.
                nextCreak = now + Mathf.Lerp(CreakSlow, CreakFast, p) * Random.Range(0.8f, 1.2f);
                // The integer Random.Range excludes its top, so takes run from 1 to CreakVariants.
                // The count is clamped to 1 to 9 to match the BoxyCreak names listed below.
                SignalSound(CreakSound + Random.Range(1, Mathf.Clamp(CreakVariants, 1, 9) + 1));
            }
            if (energy >= SongFrom && now >= nextSong)
            {
                nextSong = now + SongInterval; // spaces whichever take
                SignalSound(energy >= SongFastFrom ? SongFast : SongSlow);
            }
        }

        bool PlayerNearForExit()
        {
            var players = StartOfRound.Instance.allPlayerScripts;
            // Either check alone lets it out: a player within ExitCloseDistance by InRange, or
            // within ExitDistance by CanStrike.
            for (var i = 0; i < players.Length; i++)
                if (InRange(players[i], ExitCloseDistance) || CanStrike(players[i], ExitDistance))
                    return true;
            return false;
        }

        void LeaveBox(string reason)
        {
            if (Plugin.ProfileAI)
                Plugin.Log.LogInfo("Boxy #" + NetworkObjectId + " sortie raison=" + reason
                    + " jauge=" + energy.ToString("F1"));
            returning = false;
            // It comes out chasing if a player is seen, and otherwise patrolling in the partial
            // shape.
            SetState(SeenPlayer ? (int)BoxyState.Investigate : (int)BoxyState.Patrol);
        }

        // The way back to the box: it boxes once out of sight long enough,
        // when cornered, or when out of patience; meanwhile it backs away
        // from the last seen player.
        void ReturnToBox()
        {
            var now = Time.time;
            // The patience clock starts on the first call and runs across passes. Leaving stays
            // true meanwhile, so hits add no damage.
            if (!returning)
            {
                returning = true;
                returnSince = now;
                ResetWatched();
            }
            var quiet = HiddenFromAll(ReturnQuiet);
            var cornered = Cornered;
            if (quiet || cornered || now - returnSince > ReturnPatience)
            {
                if (Plugin.ProfileAI)
                    Plugin.Log.LogInfo("Boxy #" + NetworkObjectId + " retour-boite raison="
                        + (quiet ? "hors-de-vue" : cornered ? "coince" : "patience")
                        + " jauge=" + energy.ToString("F1"));
                returning = false;
                stuckSince = -1f;
                // For 2.6 s after boxing, nothing lets it out; see the boxed branch of Think.
                closedUntil = now + 2.6f;
                SetState((int)BoxyState.Retreat);
                return;
            }
            if (HoldForBox()) { Halt(); return; }
            // It backs away only while a player was seen within the patience span. Otherwise it
            // stands still until one of the boxing conditions is met.
            if (SinceSeen < ReturnPatience)
            {
                Withdraw(LastPlayerPosition, 3.2f);
            }
            else Halt();
        }

        // Picks an escape point away from a position every 1.5 s and heads there.
        void Withdraw(Vector3 from, float speed)
        {
            var now = Time.time;
            if (now >= nextRetreatPick)
            {
                nextRetreatPick = now + 1.5f;
                var away = transform.position - from;
                away.y = 0f;
                // With the point under it (closer than 0.1 m horizontally), it backs off along its
                // own rear.
                if (away.sqrMagnitude < 0.01f) away = -transform.forward;
                hasRetreatTarget = TryFindEscape(away, from, out retreatTarget, 25f);
            }
            if (hasRetreatTarget)
            {
                Go(retreatTarget, speed);
                stuckSince = -1f;
            }
            else
            {
                Halt();
                // The stall clock starts once per stall, and Cornered fires 1.6 s later if no
                // escape is found. A found target clears it.
                if (stuckSince < 0f) stuckSince = now;
            }
        }

        bool Cornered { get { return stuckSince >= 0f && Time.time - stuckSince > StuckClose; } }

        // After a capture, it retreats from the player.
        protected override void OnCaptureEnded(PlayerControllerB player, bool strike)
        {
            StartRetreat(player.transform.position, strike ? "saisie strike=True" : "saisie strike=False");
        }

        // While boxed, loud noises nearby raise the gauge, at most once a second.
        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        {
            if (State != (int)BoxyState.Retreat) { base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID); return; }
            if (!DecisionsHere || noiseID == 941 || noiseLoudness < NoiseLoudness) return;
            var now = Time.time;
            // Distances are compared squared (14 m by default). At most one noise per second
            // counts, each adding 3 on top of the steady rise.
            if (now < nextNoise || (noisePosition - transform.position).sqrMagnitude > NoiseRange * NoiseRange) return;
            nextNoise = now + 1f;
            energy = Mathf.Min(EnergyMax, energy + NoiseBonus);
            if (Plugin.ProfileAI)
                Plugin.Log.LogInfo("Boxy #" + NetworkObjectId + " bruit +" + NoiseBonus.ToString("F0") + " jauge=" + energy.ToString("F1"));
        }

        bool Leaving { get { return returning || Time.time < retreatUntil; } }

        // The box-walk cap while patrolling, the full stride otherwise.
        protected override float SpeedCap
        {
            get {
                // && binds tighter than ||. Patrol is capped at the box-walk speed, 0.68 × 1.8 ≈
                // 1.22 m/s. The exception is while leaving outside the box-walk clip, which gets
                // the full 2.77 × 1.8 ≈ 4.99 m/s, so the retreat (3.4) and the return (3.2) are
                // not throttled. The chase at 4.9 fits under the full cap, and the patrol at 1.2
                // under the box cap.
                return (State != (int)BoxyState.Patrol || Leaving && !ClipIs("Boxy_BoxWalk"))
                    ? BoxyStride * BoxyMaxCadence
                    : BoxyBoxStride * BoxyBoxMaxCadence;
            }
        }

        protected override bool Ungoverned { get { return State == (int)BoxyState.JumpAttack; } }

        protected override bool StartGate { get { return true; } }
        protected override bool IsMovingClip(string clip)
        {
            return clip == "BoxyBooWalk" || (clip == "Boxy_BoxWalk" && State == (int)BoxyState.Patrol);
        }

        // Movement waits briefly after the box shape changes, and while a box
        // clip is still playing, for at most BoxHoldMax.
        bool HoldForBox()
        {
            if (Time.time < boxHoldUntil) return true;
            if (!InBoxTransition()) { boxSince = -1f; return false; }
            if (boxSince < 0f) boxSince = Time.time;
            // A box clip that keeps playing holds movement for at most 3 s from when it was first
            // seen. boxSince resets once no box clip is current.
            return Time.time - boxSince < BoxHoldMax;
        }

        // A box clip is current and not finished, or is being blended into.
        bool InBoxTransition()
        {
            if (creatureAnimator == null || !creatureAnimator.isInitialized) return false;
            // The shared buffer avoids a new list on each call. Only the first clip of the current
            // and of the next state is checked.
            var clips = clipBuffer;
            creatureAnimator.GetCurrentAnimatorClipInfo(0, clips);
            if (IsBoxClip(clips))
            {
                var head = creatureAnimator.GetCurrentAnimatorStateInfo(0);
                // normalizedTime counts loops, so a looping box clip holds movement only through
                // its first play.
                if (head.normalizedTime < 1f) return true;
            }
            if (!creatureAnimator.IsInTransition(0)) return false;
            creatureAnimator.GetNextAnimatorClipInfo(0, clips);
            return IsBoxClip(clips);
        }

        static bool IsBoxClip(List<AnimatorClipInfo> clips)
        {
            if (clips.Count == 0 || clips[0].clip == null) return false;
            var name = clips[0].clip.name;
            return name.StartsWith("Boxy_PartialOpen", StringComparison.Ordinal)
                || name.StartsWith("Boxy_PartialToBox", StringComparison.Ordinal)
                || name.StartsWith("Boxy_FullPop", StringComparison.Ordinal)
                || name.StartsWith("Boxy_FullRetract", StringComparison.Ordinal)
                || name.StartsWith("Boxy_Jumpscare", StringComparison.Ordinal)
                || name.StartsWith("Boxy_GrabPull", StringComparison.Ordinal)
                || name.StartsWith("Boxy_WindUp", StringComparison.Ordinal)
                || name.StartsWith("Boxy_WindIdle", StringComparison.Ordinal)
                || name.StartsWith("Boxy_AttackRight", StringComparison.Ordinal)
                || name.StartsWith("Boxy_Land", StringComparison.Ordinal);
        }

        public override void Start()
        {
            // The music source, found by name.
            foreach (var candidate in GetComponentsInChildren<AudioSource>(true))
            {
                if (candidate.name == "MusicAudio") { music = candidate; break; }
            }
            if (crank != null)
            {
                // The event is created if the prefab left it empty, so the listener can be added.
                // OnDestroy removes it again.
                if (crank.onInteract == null) crank.onInteract = new InteractEvent();
                crank.onInteract.AddListener(SendInteraction);
            }
            base.Start();
            // The gauge clock starts here, so the first UpdateEnergy measures from this moment.
            energy = EnergyStart;
            energyAt = Time.time;
        }

        // Finds the toe bones and the child of this object that holds them.
        void FindFootBones()
        {
            footSearched = true;
            var all = GetComponentsInChildren<Transform>(true);
            // The _end tip is preferred, with the plain joint as the fallback.
            footLeft = Array.Find(all, t => t.name == "lf_toe_JNT_end")
                ?? Array.Find(all, t => t.name == "lf_toe_JNT");
            footRight = Array.Find(all, t => t.name == "rt_toe_JNT_end")
                ?? Array.Find(all, t => t.name == "rt_toe_JNT");
            // Climbs from the toe to the direct child of this object. A toe that is not under this
            // object leaves footVisual null, which keeps the correction off.
            var foot = footLeft != null ? footLeft : footRight;
            while (foot != null && foot.parent != transform) foot = foot.parent;
            footVisual = foot;
            if (Plugin.ProfileAI)
                Plugin.Log.LogInfo("Boxy #" + NetworkObjectId
                    + " pieds : gauche=" + (footLeft != null ? footLeft.name : "absent")
                    + " droit=" + (footRight != null ? footRight.name : "absent")
                    + " noeud visuel=" + (footVisual != null ? footVisual.name : "absent (correction coupee)"));
        }

        // The lower of the two toes' heights above the floor; a toe whose ray
        // hits nothing is ignored.
        float LowestToeHeight()
        {
            var round = StartOfRound.Instance;
            if (round == null) return float.NaN;
            var left = ToeHeight(footLeft, round);
            var right = ToeHeight(footRight, round);
            // A NaN on either side yields the other toe, because comparisons with NaN are false.
            // The result is NaN only when both toes miss.
            return float.IsNaN(left) || right < left ? right : left;
        }

        static float ToeHeight(Transform toe, StartOfRound round)
        {
            if (toe == null) return float.NaN;
            var position = toe.position;
            RaycastHit hit;
            // The ray starts 0.4 m above the toe, the most the root may drop, so a toe sunk into
            // the floor by up to that much still finds it. The ray reaches 2.6 m below the toe,
            // and a miss counts as no reading.
            if (!Physics.Raycast(position + Vector3.up * IdleMaxLower, Vector3.down,
                    out hit, 3f, round.collidersAndRoomMaskAndDefault | GroundMask,
                    QueryTriggerInteraction.Ignore))
                return float.NaN;
            return position.y - hit.point.y;
        }

        // Lowers the visual root while the idle clip plays so that the feet
        // stand on the floor.
        protected override void LateUpdate()
        {
            base.LateUpdate();
            if (!IsSpawned || creatureAnimator == null || !creatureAnimator.isInitialized) return;
            if (!footSearched) FindFootBones();
            if (footVisual == null || (footLeft == null && footRight == null)) return;

            // Our own correction never accumulates: undone before this pass
            // samples where the animation is.
            if (footApplied)
            {
                // The undo happens only while the root still sits exactly where the last pass
                // wrote it. If the animation moved it this frame, that new position is the sample,
                // and a stale one is not written back over it.
                if ((footVisual.localPosition - footWrittenLocal).sqrMagnitude < 1e-10f)
                    footVisual.localPosition = footAnimatedLocal;
            }
            footApplied = false;
            // The toes below are measured from this un-lowered pose, so the gap they report does
            // not shrink as the correction grows.
            footAnimatedLocal = footVisual.localPosition;

            // How much of the current pose is the idle, blending through a
            // transition into or out of it.
            var fade = 0f;
            if (!isEnemyDead)
            {
                var atIdle = ClipNow == IdleClip;
                var toIdle = ClipNext == IdleClip;
                if (!string.IsNullOrEmpty(ClipNext))
                {
                    var t = Mathf.Clamp01(creatureAnimator.GetAnimatorTransitionInfo(0).normalizedTime);
                    // While blending, the idle's weight is 1 − t when leaving it and t when
                    // entering it. A transition from the idle into itself stays at 1. Halfway out
                    // of the idle, t = 0.5 gives fade 0.5.
                    fade = (atIdle ? 1f - t : 0f) + (toIdle ? t : 0f);
                }
                else fade = atIdle ? 1f : 0f;
            }
            // With no idle weight and no correction left, there is nothing to write. The root was
            // already restored above, so returning leaves the animated pose untouched.
            if (fade <= 0f && footLower <= 0.0005f) { footLower = 0f; return; }

            // The toes are read only while the idle carries weight; the ease
            // back goes to zero.
            var toe = fade > 0f ? LowestToeHeight() : float.NaN;
            var target = 0f;
            // A lowest toe 0.45 m above the floor gives 0.45 − 0.27 = 0.18 m, which becomes 0.09 m
            // at fade 0.5. With no ray hit, 0.29 m is used instead. The drop always stays within 0
            // to 0.4 m.
            if (fade > 0f)
                target = Mathf.Clamp(float.IsNaN(toe) ? IdleFallback : toe - PlantedToe,
                        0f, IdleMaxLower) * Mathf.Clamp01(fade);
            // This easing does not depend on frame rate: each frame closes 1 − e^(−dt/0.12) of the
            // gap, about 13% at 60 fps and 24% at 30 fps.
            footLower = Mathf.Clamp(Mathf.Lerp(footLower, target,
                1f - Mathf.Exp(-Time.deltaTime / FootSmoothing)), 0f, IdleMaxLower);
            // The easing only approaches zero and never reaches it. Without this snap, the early
            // return above would never fire once the idle ends.
            if (footLower < 0.0005f) footLower = 0f;

            if (footLower > 0f && footVisual.parent != null)
            {
                // The drop is given in world space and converted into the parent's local space, so
                // the parent's rotation and scale do not alter it.
                footVisual.localPosition = footAnimatedLocal
                    + footVisual.parent.InverseTransformVector(Vector3.down * footLower);
                footWrittenLocal = footVisual.localPosition;
                footApplied = true;
            }

            if (Plugin.ProfileAI && Time.time >= footLogAt && (fade > 0f || footLower > 0f))
            {
                footLogAt = Time.time + 1f;
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"Boxy #{NetworkObjectId} pieds : orteil bas={toe:F3} m appui={PlantedToe:F3} m poids={fade:F2} correction={footLower:F3} m"));
            }
        }

        // Wires the handle trigger and the grab volume from the prefab.
        internal void ConfigureCrank()
        {
            crank = Array.Find(GetComponentsInChildren<InteractTrigger>(true),
                t => t.name == "Handle_Trigger");
            if (crank == null)
                throw new InvalidOperationException("Boxy Boo is missing the handle interaction.");
            // The grab's capture volume: the collider on the jumpscare point.
            var jumpscarePoint = Array.Find(GetComponentsInChildren<Transform>(true),
                t => t.name == "JumpscarePoint");
            armVolume = jumpscarePoint != null ? jumpscarePoint.GetComponent<BoxCollider>() : null;

            captureAnchor = jumpscarePoint;
            captureHead = Array.Find(GetComponentsInChildren<Transform>(true),
                t => t.name == "head_JNT");
            // Without the arm volume, Think never starts a grab and Update never captures.
            if (armVolume == null) Plugin.Log.LogWarning("Boxy Boo is missing the arm collider. Grab disabled.");
            // The handle starts unusable, and ApplyPose enables it only while boxed.
            crank.interactable = false;
            crank.disabledHoverTip = string.Empty;
            crank.disabledHoverIcon = null;
        }

        public override void OnDestroy()
        {
            if (crank != null && crank.onInteract != null) crank.onInteract.RemoveListener(SendInteraction);
            base.OnDestroy();
        }

        // How long one use of the handle keeps the crank held.
        float HeldCrankWindow
        {
            get
            {
                var holdCost = 0f;
                // The multiplier is floored at 0.1, so a zero never divides.
                if (crank != null && crank.holdInteraction)
                    holdCost = crank.timeToHold / Mathf.Max(0.1f, crank.timeToHoldSpeedMultiplier) + (crank.interactCooldown ? crank.cooldownTime : 0f);
                // A 1 s hold at multiplier 1 with a 0.5 s cooldown costs 1.5 s, which gives a 2.25
                // s window. The 1.5 factor makes one window outlast the time until the next use
                // can land, so repeated uses keep the crank held without gaps. The window is never
                // below CrankWindow and always stays within 0.2 to 6 s.
                return Mathf.Clamp(Mathf.Max(CrankWindow, holdCost * 1.5f), 0.2f, 6f);
            }
        }

        // Each use of the handle while boxed keeps the crank held for a window.
        protected override void OnClientInteraction(PlayerControllerB player)
        {
            // Only the deciding instance reacts, only while boxed, and only to a player within
            // CrankRange (4.2 m by default). Each use restarts the window from now instead of
            // adding to it.
            if (DecisionsHere && State == (int)BoxyState.Retreat && InRange(player, CrankRange))
            {
                var now = Time.time;
                var window = HeldCrankWindow;
                if (Plugin.ProfileAI)
                    Plugin.Log.LogInfo("Boxy #" + NetworkObjectId + " manivelle ecart=" + (lastCrankAt < 0f ? -1f : now - lastCrankAt).ToString("F2")
                        + "s fenetre=" + window.ToString("F2") + "s");
                lastCrankAt = now;
                crankUntil = now + window;
            }
        }

        protected override void Think()
        {
            UpdateEnergy();
            var target = SeenPlayer;
            if (State == (int)BoxyState.Grabbed)
            {
                Halt();
                return;
            }
            if (State == (int)BoxyState.Grab)
            {
                // Held still for the whole reach.
                Halt();
                return;
            }
            if (State == (int)BoxyState.Attack || State == (int)BoxyState.JumpAttack)
            {
                returning = false;
                if (State == (int)BoxyState.JumpAttack)
                {
                    if (!lungeStarted)
                    {
                        // The leap starts with the hop clip, or after the wait.
                        if (ClipIs("Boxy_JumpHop") || StateAge >= LungeWaitMax)
                        {
                            lungeStarted = true;
                            lungeStartAt = Time.time;
                            if (Plugin.ProfileAI)
                                Plugin.Log.LogInfo("Boxy #" + NetworkObjectId + " bond depart clip=" + ClipNow
                                    + " attente=" + StateAge.ToString("F2"));
                        }
                        else Halt();
                    }
                    // Once started, the forward push lasts 0.72 s, and it brakes for the rest of
                    // the attack.
                    if (lungeStarted && Time.time - lungeStartAt < 0.72f)
                        ShortLunge(Victim, 3.7f, 8.5f);
                    else if (lungeStarted) Brake();
                    else Halt();
                }
                if (!ContinueAttack())
                {
                    if (State == (int)BoxyState.JumpAttack && lungeStarted) Brake();
                    SetState((int)BoxyState.Investigate);
                }
                return;
            }
            if (State == (int)BoxyState.Retreat)
            {
                Halt(); // held still while boxed
                returning = false;
                // Each pass while boxed clears leftover retreat and damage state, so none of it
                // carries out of the box.
                retreatUntil = 0f;
                trackedDamage = 0f;
                damageRetreatPending = false;
                PlayGaugeSounds();
                // While a player holds the crank, or for 2.6 s after boxing from a return, it
                // stays in even with a full gauge.
                if (cranking || Time.time < closedUntil) return;
                // A full gauge lets it out.
                if (energy >= EnergyMax)
                {
                    LeaveBox("jauge-pleine");
                    return;
                }
                // Past the exit level, a player close by lets it out.
                if (energy >= EnergyExit && PlayerNearForExit())
                    LeaveBox("joueur-proche");
                return;
            }
            // A queued retreat waits for the current one to end and never starts while heading
            // back to the box.
            if (damageRetreatPending && Time.time >= retreatUntil && !returning)
                StartRetreat(damageRetreatFrom, "degats");
            if (Time.time < retreatUntil)
            {
                if (HoldForBox()) Brake();
                else Withdraw(retreatFrom, RetreatSpeed);
                if (Cornered)
                {
                    // Nowhere to back away to: this retreat is spent.
                    if (Plugin.ProfileAI)
                        Plugin.Log.LogInfo("Boxy #" + NetworkObjectId + " retraite impossible (aucune echappatoire), fin de la retraite");
                    // Ending the retreat now lets the next pass reach the block below, which
                    // empties the gauge.
                    retreatUntil = Time.time;
                }
                return;
            }
            if (retreatUntil > 0f)
            {
                // The retreat just ended: the gauge empties, sending it back
                // to the box.
                retreatUntil = 0f;
                // The empty gauge routes it to ReturnToBox further down.
                energy = 0f;
                if (Plugin.ProfileAI)
                    Plugin.Log.LogInfo("Boxy #" + NetworkObjectId + " retraite finie, retour a la boite jauge=0");
            }
            // The grab is checked before the swing, so while it is ready (every 11 s) a player
            // within 2.8 m is grabbed rather than swung at. Without the arm volume, only the swing
            // and the leap remain.
            if (armVolume != null && Time.time >= nextReach && CanStrike(target, 4.8f))
            {
                lunge = false;
                nextReach = Time.time + 11f;
                BeginAttack(target, (int)BoxyState.Grab);
                return;
            }
            if (CanStrike(target, HitRange))
            {
                lunge = false;
                BeginAttack(target, (int)BoxyState.Attack);
                return;
            }
            var now = Time.time;
            if (now >= nextLunge && CanStrike(target, 6.5f))
            {
                // lunge selects the leap's 0.85 s wind-up and 32 damage. The grab and the swing
                // clear it, which gives 0.48 s and 25. lungeStarted is cleared so that each leap
                // waits for its hop again.
                lunge = true;
                lungeStarted = false;
                nextLunge = Time.time + 8f;
                BeginAttack(target, (int)BoxyState.JumpAttack);
                return;
            }
            // This check comes after the three attacks, so a player in reach is still attacked
            // even with an empty gauge.
            if (energy <= 0f)
            {
                ReturnToBox();
                return;
            }
            // It chases only within 5 s of last seeing a player. A stalled route gives up for 4 s
            // and patrols instead.
            if (SinceSeen < 5f && !GivingUp)
            {
                if (State == (int)BoxyState.Investigate && RouteStalled)
                {
                    GiveUp(4f);
                    SetState((int)BoxyState.Patrol);
                    Patrol(BoxyPatrolSpeed);
                    return;
                }
                SetState((int)BoxyState.Investigate);
                // Held while a box clip plays.
                if (HoldForBox()) { Brake(); Face(target); return; }
                Go(LastPlayerPosition, 4.9f);
                return;
            }
            SetState((int)BoxyState.Patrol);
            if (HoldForBox()) { Brake(); return; }

            if (!TryInvestigate()) Patrol(BoxyPatrolSpeed);
        }

        protected override void ApplyPose(int value, bool initial)
        {
            Bool("box", value == (int)BoxyState.Retreat);
            Bool("full", value == (int)BoxyState.Investigate || value == (int)BoxyState.Attack || value == (int)BoxyState.JumpAttack ||
                value == (int)BoxyState.Grab || value == (int)BoxyState.Grabbed);
            Bool("partial", value == (int)BoxyState.Patrol);
            // This uses the rising threshold of 0.3 from the walking check.
            walkingShown = (value == (int)BoxyState.Investigate || value == (int)BoxyState.Patrol) && ShownSpeed > 0.3f;
            Bool("walking", walkingShown);
            Bool("Winding", value == (int)BoxyState.Grab);
            Bool("GrabbedTarget", value == (int)BoxyState.Grabbed);
            if (crank != null) crank.interactable = value == (int)BoxyState.Retreat;

            // The box shape (boxed, partial, full): a change to an open shape
            // holds movement for a short moment (see HoldForBox).
            var shape = value == (int)BoxyState.Retreat ? 0 : value == (int)BoxyState.Patrol ? 1 : 2;
            if (shape != boxShape)
            {
                // Only a change into an open shape holds movement for 0.25 s. Boxing, or the first
                // pose applied, does not.
                if (!initial && shape != 0) boxHoldUntil = Time.time + 0.25f;
                boxShape = shape;
            }

            // The initial pose sets flags only: no sounds or triggers play.
            if (initial)
            {
                // A creature already holding a player shows the capture pose.
                if (value == (int)BoxyState.Grabbed) PlayInitialCapturePose();
                return;
            }
            // Any state other than boxed stops the song, which is only started while boxed.
            if (value == (int)BoxyState.Retreat) Sound("BoxyRetractFull");
            else if (music != null) music.Stop();

            if (value == (int)BoxyState.Investigate) Sound("BoxyFullPop1");
            if (value == (int)BoxyState.Attack)
            {
                Trigger(PoseVariant == 1 ? "AttackLeft" : "AttackRight");
                Sound("BoxySwing1");
            }
            if (value == (int)BoxyState.JumpAttack)
            {
                Trigger("JumpHop");
                Sound("BoxyLeap");
            }
            if (value == (int)BoxyState.Grab) Trigger("ArmGrab");
        }

        internal override void Footstep() { Sound("BoxyStepHard1"); }

        internal override void AnimationSound(string key)
        {
            if (key == "PlayRandomLandingSound") Sound("BoxyMetal1");
            if (key == "PlayRandomBoxLandSound") Sound("BoxyCrateLand");
            // The grab sounds play only while still grabbing, so an event that fires after the
            // state changed stays silent.
            if (key == "PlayRandomGrabLaunchSound" && State == (int)BoxyState.Grab) Sound("BoxyGrabLaunch1");
            if (key == "PlayRandomGrabReadySound" && State == (int)BoxyState.Grab) Sound("BoxyGrabReady");
            if (key == "PlayRandomJumpscareSound") Sound("BoxyJumpscare");
            if (key == "PlayRandomPartialRetractSound") Sound("BoxyRetractPartial");
        }

        // The damage after which it retreats.
        public float RetreatAfterDamage = 8f;

        // Stride lengths and cadence bounds for the walk and the box walk.
        public float BoxyStride = 2.77f;
        public float BoxyMinCadence = 0.7f;
        public float BoxyMaxCadence = 1.8f;
        public float BoxyBoxStride = 0.68f;
        public float BoxyBoxMinCadence = 0.6f;
        public float BoxyBoxMaxCadence = 1.8f;

        public float BoxyPatrolSpeed = 1.2f;

        // The gauge cycle: its ceiling, the level from which a near player
        // lets it out, the start value, the player gates, the rise while
        // boxed, the drains outside, and the crank.
        public float EnergyMax = 26f;
        public float EnergyExit = 21f;
        public float EnergyStart = 14f;
        public float ExitDistance = 7f;
        public float ExitCloseDistance = 2.5f;
        public float EnergyRise = 1f;
        public float DrainSearch = 0.4f;
        public float DrainChase = 0.75f;
        public float DrainAttack = 1f;
        public float CrankDrain = 6f;
        public float CrankWindow = 1.5f;
        public float CrankRange = 4.2f;

        // Noise heard while boxed: what it adds to the gauge, the loudness
        // it needs, and its range.
        public float NoiseBonus = 3f;
        public float NoiseLoudness = 0.4f;
        public float NoiseRange = 14f;

        // The creak takes and the seconds between creaks, from CreakSlow at
        // a low gauge to CreakFast near the exit level.
        public string CreakSound = "BoxyCreak";
        public int CreakVariants = 4;
        public float CreakSlow = 6f;
        public float CreakFast = 1.2f;

        // The song's two takes and their starts: from SongFrom the slow one,
        // replaced by the fast one from SongFastFrom.
        public string SongSlow = "BoxySongSlow";

        public string SongFast = "BoxySongFast";

        public float SongFrom = 8f;
        public float SongFastFrom = 16f;

        public float SongInterval = 9f;

        // The retreat's length bounds and speed, and the return rules:
        // out of sight for a while, but never past the patience.
        public float RetreatMin = 6f;
        public float RetreatMax = 10f;
        public float RetreatSpeed = 3.4f;
        public float ReturnQuiet = 1.5f;
        public float ReturnPatience = 8f;
        public float StuckClose = 1.6f;
        float stuckSince = -1f;
        float lastCrankAt = -1f;

        // The capture's animation state.
        static readonly int JumpscareState = Animator.StringToHash("Base Layer.Boxy_Jumpscare");

        readonly List<AnimatorClipInfo> clipBuffer = new List<AnimatorClipInfo>(2);
        float boxSince = -1f;
        int boxShape = -1;


        static readonly string[] BoxySounds = new string[]
        {
            "BoxyStepHard1", "BoxySwing1", "BoxyLeap", "BoxySongSlow",
            "BoxyFullPop1", "BoxyRetractFull", "BoxyGrabLaunch1", "BoxySongFast",
            "BoxyCreak1", "BoxyCreak2", "BoxyCreak3", "BoxyCreak4", "BoxyCreak5",
            "BoxyCreak6", "BoxyCreak7", "BoxyCreak8", "BoxyCreak9",
            "BoxyMetal1", "BoxyCrateLand", "BoxyHitConnect1", "BoxyGrabReady",
            "BoxyJumpscare", "BoxyRetractPartial",
            // The handle's sound while boxed.
            "BoxyCrank1"
        };
    }
}
