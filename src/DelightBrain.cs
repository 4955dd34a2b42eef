/*
 * Drives a networked creature that freezes while any player looks at her and hunts players when
 * unwatched. Think decides each move on the peer that makes decisions, while Update checks, every
 * frame, for a door kick's impact, a recoil step and a weapon hit. Time watched fills a hidden
 * gauge, and once it is full a roll each second can release a short step toward the watcher.
 * Animation events open and close the weapon window, finish the swing and finish the door kick.
 * Received hits are kept in a network variable that raises her stride cadence and chase speed on
 * every peer.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace DaltaNex;

/// <summary>
/// Miss Delight: frozen while a player watches her. Sight charges a hidden 6-10 s gauge;
/// once it is full, a roll every second may send her stepping 1.5 m toward the watcher,
/// laughing. Unwatched she chases and swings her weapon, which hits on contact. She kicks
/// doors open, recoils from received hits and grows faster with each one.
/// </summary>
public sealed class DelightBrain : CreatureBrain
{
    /// <summary>
    /// Read by every peer; written only in OnSurvivingHit and OnDeathHost, and only where decisions
    /// are made and the network is live.
    /// </summary>
    int hits => hitsNet.Value;

    /// <summary>
    /// Start tries these trigger names in order and keeps the first one the animator has; if none
    /// match, a received hit gives the back-step without a flinch animation.
    /// </summary>
    private static readonly string[] FlinchNames =
        ["flinch", "Flinch", "enterFlinch", "hit", "Hit", "hurt", "Hurt", "getHit"];

    readonly NetworkVariable<int> hitsNet = new();

    protected override void __initializeVariables()
    {
        // Registers and names hitsNet so Netcode syncs it, then lets the base register its own
        // variables.
        hitsNet.Initialize(this); __nameNetworkVariable(hitsNet, "hitsNet"); NetworkVariableFields.Add(hitsNet);
        base.__initializeVariables();
    }

    public bool LightsFlicker = true;
    public bool ImpactShake = true;
    public float LightsRange = 20f;
    public float ImpactShakeRange = 10f;
    public bool ReleaseFear = true;
    public bool SwingFear = true;
    public float DelightStride = 1.3f;
    public float DelightMinCadence = 0.6f;
    public float DelightMaxCadence = 1.7f; // ~2.2 m/s
    public float DelightChaseSpeed = 2.2f;
    public float DelightStrikeStart = 1.6f;
    public float DelightHitReach = 3f;
    public float GazeGaugeMin = 6f; // seconds of sustained gaze before the step
    public float GazeGaugeMax = 10f;
    public float GazeDecay = 0.5f; // gauge drained per second unwatched
    public float ReleaseChance = 0.3f; // first one-second roll past the gauge
    public float ReleaseStep = 0.15f; // added per second more the gaze holds past it
    public float StepDistance = 1.5f;
    public float StepDuration = 1f;
    public float HitSpeedBonus = 0.5f; // m/s charged per received hit
    public float HitCadenceBonus = 0.4f; // cadence added per received hit
    public float HitCadenceCeiling = 3.2f;
    public float RecoilDistance = 0.4f; // receiving a hit, away from the attacker
    public float RecoilDuration = 0.25f;
    public int MaxHits = 5;

    /// <summary>The top cadence climbs with each received hit, up to its ceiling.</summary>
    float EffectiveMaxCadence =>
        Mathf.Min(DelightMaxCadence + HitCadenceBonus * Mathf.Min(hits, MaxHits),
                  Mathf.Max(DelightMaxCadence, HitCadenceCeiling));

    /// <summary>
    /// Example with the defaults: no hits gives 1.3 × 1.7 = 2.21 m/s; two hits give 1.3 × (1.7 +
    /// 0.8) = 3.25 m/s; four hits would reach 3.3, which the 3.2 ceiling cuts to 1.3 × 3.2 = 4.16
    /// m/s.
    /// </summary>
    protected override float SpeedCap => DelightStride * EffectiveMaxCadence;
    protected override float SenseRange => 31f;
    protected override float HitRange => DelightHitReach;
    protected override int AttackDamage => 200;
    protected override CauseOfDeath DamageCause => CauseOfDeath.Bludgeoning;
    protected override Vector3 DamageForce => new(0, -600, 0);

    protected override float AttackWindup => float.PositiveInfinity; // resolved by the weapon collider
    protected override float AttackLength => 2.35f;

    protected override string[] SoundNames => new[]
    {
        "DelightFootstep1", "DelightWeaponSwing1", "DelightLaugh1", "DelightDoorKick 1",
        "DelightSwingVoice1", "DelightWeaponImpact1", ReleaseSignal, "DelightBreathe1"
    };

    /// <summary>
    /// The impact test must come first, because its name also starts with "Delight" and would
    /// otherwise take the second route. ReleaseSignal starts with '@', so it falls through and
    /// returns false.
    /// </summary>
    protected override bool OriginalRoute(string name, out SoundRoute route)
    {
        if (name == "DelightWeaponImpact1") { route = new SoundRoute("DelightWeaponAudio", 1f, 0, 0); return true; }
        if (name.StartsWith("Delight", System.StringComparison.Ordinal)) { route = new SoundRoute(null, 1f, 0, 0); return true; }
        route = default; return false;
    }

    const string ReleaseSignal = "@Release";

    /// <summary>
    /// Handles only ReleaseSignal, the name BeginStep passes to SignalSound. It runs against the
    /// local player, so each peer applies its own fear and its own light flicker.
    /// </summary>
    protected override void OnSignal(string name)
    {
        if (name != ReleaseSignal || isEnemyDead) return;
        var victim = Plugin.LocalPlayer();
        if (!victim || !RoundManager.Instance) return;
        var distance = Vector3.Distance(transform.position, victim.transform.position);
        // Fear of 0.3 reaches a living local player within 20 m. This check is separate from the
        // flicker, so it still applies when the flicker is off or cooling down.
        if (ReleaseFear && distance < 20f && !victim.isPlayerDead)
        {
            var fear = Plugin.LocalFear(.3f);
            if (Plugin.ProfileAI) Plugin.Log.LogInfo(
                $"Miss Delight #{NetworkObjectId} liberation : peur={fear:F2} a {distance:F1} m du joueur local");
        }
        // nextFlicker is static, so one cooldown is shared by every instance. With LightsDelay at
        // 0, every release within LightsRange can flicker.
        if (!LightsFlicker || distance >= LightsRange || Time.time < nextFlicker) return;
        nextFlicker = Time.time + Mathf.Max(0f, LightsDelay);
        RoundManager.Instance.FlickerLights(true, false);
        Plugin.Log.LogInfo($"Miss Delight #{NetworkObjectId} lumieres : clignotement a {distance:F1} m du joueur local (liberation du regard) server={IsServer}");
    }

    /// <summary>
    /// Called from ApplyPose as a swing begins. It adds fear of 0.7 for a living local player
    /// closer than 3 m.
    /// </summary>
    void SwingScare()
    {
        if (!SwingFear || isEnemyDead) return;
        var victim = Plugin.LocalPlayer();
        if (!victim || victim.isPlayerDead || Vector3.Distance(transform.position, victim.transform.position) >= 3f) return;
        var fear = Plugin.LocalFear(.7f);
        if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Miss Delight #{NetworkObjectId} coup : peur={fear:F2} joueur local proche");
    }

    static float nextFlicker;
    public float LightsDelay = 0f;
    /// <summary>
    /// Makes sure only the first camera shake of each instance is logged, so repeated impacts do
    /// not flood the log.
    /// </summary>
    bool impactShakeLogged;

    void WeaponImpactShake()
    {
        if (!ImpactShake) return;
        var victim = Plugin.LocalPlayer();
        if (!victim || !HUDManager.Instance) return;
        var distance = Vector3.Distance(transform.position, victim.transform.position);
        if (distance >= ImpactShakeRange) return;
        // Shakes on every impact within ImpactShakeRange. Only the log line below is limited to
        // once.
        Plugin.Shake(ScreenShakeType.Small);
        if (impactShakeLogged) return;
        impactShakeLogged = true;
        Plugin.Log.LogInfo($"Miss Delight #{NetworkObjectId} impact de l'arme : secousse de camera a {distance:F1} m du joueur local server={IsServer}");
    }

    internal override void Footstep()
    {
        Sound("DelightFootstep1", null);
    }

    /// <summary>
    /// The keys are matched separately, so an impact key plays its sound and also shakes the
    /// camera.
    /// </summary>
    internal override void AnimationSound(string key)
    {
        if (key == "PlayRandomWeaponSwingVoiceSound") Sound("DelightSwingVoice1", null);
        if (key == "PlayRandomWeaponSwing") Sound("DelightWeaponSwing1", null);
        if (key == "PlayRandomWeaponImpactSound")
        {
            Sound("DelightWeaponImpact1", null);
            WeaponImpactShake();
        }
    }

    // The weapon's damage volume, a sphere on the right hand.
    [SerializeField] SphereCollider weaponCollider;
    bool weaponWindow;

    internal void ConfigureWeapon()
    {
        // Includes inactive children and takes the first transform with that name. Without a
        // sphere on it, Update's hit check returns early and the swing can never land.
        var hand = System.Array.Find(GetComponentsInChildren<Transform>(true), t => t.name == "JNT_R_Hand_IK");
        weaponCollider = hand ? hand.GetComponent<SphereCollider>() : null;
        if (!weaponCollider) Plugin.Log.LogWarning("Miss Delight is missing the weapon collider.");
    }

    public override void Update()
    {
        base.Update();
        // CheckDoorImpact reads pendingDoor without a null test, so this guard keeps it from
        // running once the door is consumed or cancelled.
        if (State == doorState && pendingDoor && DecisionsHere) CheckDoorImpact();
        if (recoilUntil > 0f && DecisionsHere) StepRecoil();
        // A hit needs an open window, the attack state, this peer making decisions, a weapon
        // collider, no stun (stunNormalizedTimer is negative when unstunned) and a strikeable
        // victim within HitRange.
        if (!weaponWindow || State != attackState || !DecisionsHere || !weaponCollider
            || stunNormalizedTimer >= 0f || stunnedIndefinitely > 0
            || !CanStrike(Victim, HitRange)) return;
        if (!Victim.TryGetComponent<BoxCollider>(out var body)
            || !Physics.ComputePenetration(weaponCollider, weaponCollider.transform.position,
                weaponCollider.transform.rotation, body, body.transform.position,
                body.transform.rotation, out _, out _)) return;
        // Closing the window before ResolveAttack limits each opening to one hit, even if the
        // sphere keeps overlapping on later frames.
        weaponWindow = false;
        ResolveAttack();
    }

    // The swing animation opens and closes the weapon's damage volume; the hit
    // lands when the weapon overlaps the victim while it is open.
    internal void SetWeaponWindow(bool open)
    {
        // Animation events that arrive outside the attack state, or on a peer that does not
        // decide, are ignored. A stale event therefore cannot arm the weapon during a chase.
        if (DecisionsHere && State == attackState)
        {
            weaponWindow = open;
            if (Plugin.ProfileAI && open)
                Plugin.Log.LogInfo($"Miss Delight #{NetworkObjectId} weapon window opened.");
        }
    }

    internal void FinishWeaponSwing()
    {
        if (!DecisionsHere || State != attackState) return;
        weaponWindow = false;
        // Each finished swing adds 0.17 m/s to the chase speed in Think, for at most 8 swings.
        swings++;
        SetState(chaseState);
    }

    public override void Start()
    {
        base.Start();
        // Delays the first laugh by 8-15 s after spawning.
        nextLaugh = Time.time + Random.Range(8f, 15f);
        for (var i = 0; i < FlinchNames.Length && flinchKey == null; i++)
            if (HasTrigger(FlinchNames[i])) flinchKey = FlinchNames[i];
        if (Plugin.ProfileAI)
            Plugin.Log.LogInfo($"Miss Delight #{NetworkObjectId} déclencheur de recul : {flinchKey ?? "aucun (recul seul)"}");
    }

    float nextGaze;
    float nextLaugh;
    /// <summary>
    /// Counts seconds of watching, capped at gaugeNeed + 60. When unwatched it drains at GazeDecay
    /// per second.
    /// </summary>
    float gauge;     // the gaze's hidden counter
    float gaugeNeed; // its target, drawn fresh per gaze
    /// <summary>
    /// Time of the last Think, used to turn the gap between calls into dt for the gauge.
    /// </summary>
    float lastGauge;
    float nextRoll;
    float nextGaugeLog;
    float stepUntil;  // the step's time limit
    float recoilUntil; // the backward step on a received hit
    bool stepping;
    Vector3 stepTarget;
    Vector3 recoilVelocity;
    PlayerControllerB watcher;
    string flinchKey;
    bool watched;
    int swings; // swings since the chase began
    // The doorway being kicked open.
    const int DoorKickAnimationState = -1696771099;
    const float DoorImpactTime = .16f; // normalized time of the kick's impact
    DoorLock pendingDoor;

    protected override void Think()
    {
        // At a doorway she waits for the kick, giving up once the clip has run out.
        if (State == doorState)
        {
            // If neither FinishDoorKick nor a kick impact ends the door state, she goes back to
            // chasing after 2.5 s.
            if (StateAge >= 2.5f) LeaveDoor();
            return;
        }

        // The swing runs until the attack ends.
        if (State == attackState) { if (!ContinueAttack()) FinishWeaponSwing(); return; }

        // Who is watching her, redrawn every 0.26 s; the step goes toward a watcher on her level.
        if (Time.time >= nextGaze)
        {
            nextGaze = Time.time + .26f;
            watched = false;
            watcher = null;
            foreach (var player in StartOfRound.Instance.allPlayerScripts)
                if (IsWatchedBy(player))
                {
                    watched = true;
                    // watched can be true while watcher stays null, when every watcher is more
                    // than 3 m above or below. She then stays frozen and the gauge fills, but
                    // BeginStep refuses the step.
                    if (!watcher && Mathf.Abs(player.transform.position.y - transform.position.y) <= 3f)
                        watcher = player;
                }
        }

        // Caps dt at 0.5 s so a long gap, such as the first call when lastGauge is still 0, cannot
        // fill the gauge in one jump.
        var dt = Mathf.Min(Time.time - lastGauge, .5f);
        lastGauge = Time.time;

        // The step carries on toward its point until it arrives or its time runs out.
        if (stepping)
        {
            // A squared distance under 0.09 means she is within 0.3 m of the point.
            bool arrived = (transform.position - stepTarget).sqrMagnitude < .09f;
            // While a step is running she keeps moving even when watched, because this return
            // comes before the gaze freeze.
            if (Time.time < stepUntil && !arrived) { SetState(chaseState); Go(stepTarget, DelightChaseSpeed); return; }
            stepping = false;
            // Clearing gaugeNeed makes the next gaze draw a new 6-10 s target.
            gauge = 0f; gaugeNeed = 0f; // the step drains the gauge outright
            if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Miss Delight #{NetworkObjectId} pas termine regardee={watched}");
        }

        // Watched, she freezes and the gauge charges toward a 6-10 s target; once it is
        // full, a roll every second may release her.
        if (watched)
        {
            if (gaugeNeed <= 0f)
                gaugeNeed = Random.Range(GazeGaugeMin, Mathf.Max(GazeGaugeMin, GazeGaugeMax));
            gauge = Mathf.Min(gauge + dt, gaugeNeed + 60f); // hard ceiling
            if (State != gazeState) SetState(gazeState);
            // Both the gaze state and Halt are applied on every watched Think, so she stays still
            // for the whole gaze.
            Halt();

            if (Time.time >= nextLaugh)
            {
                nextLaugh = Time.time + Random.Range(8f, 15f);
                // While watched, each laugh slot picks a laugh or a breath with even odds.
                SignalSound(Random.value < .5f ? "DelightLaugh1" : "DelightBreathe1");
            }
            if (Plugin.ProfileAI && Time.time >= nextGaugeLog)
            {
                nextGaugeLog = Time.time + 1f;
                Plugin.Log.LogInfo($"Miss Delight #{NetworkObjectId} regard jauge={gauge:F1}/{gaugeNeed:F1}");
            }

            if (gauge >= gaugeNeed && Time.time >= nextRoll)
            {
                nextRoll = Time.time + 1f;
                // Example with the defaults: at the full gauge the chance is 0.3; two seconds past
                // it the chance is 0.3 + 0.15 × 2 = 0.6; about 4.7 s past it the clamp holds the
                // chance at 1.
                float chance = Mathf.Clamp01(ReleaseChance + ReleaseStep * (gauge - gaugeNeed));
                // A failed BeginStep leaves the gauge full, so the roll a second later tries again
                // with a higher chance.
                bool stepTaken = Random.value < chance && BeginStep();
                if (Plugin.ProfileAI) Plugin.Log.LogInfo($"Miss Delight #{NetworkObjectId} liberation chance={chance:F2} reussie={stepTaken}");
            }
            return;
        }

        if (gauge > 0f)
        {
            // Example: a gauge of 8 s drains at 0.5 per second and takes 16 s unwatched to empty.
            // A gaze that returns before then keeps the old target and the remaining charge.
            gauge = Mathf.Max(0f, gauge - dt * GazeDecay); // unwatched, the gauge falls
            if (gauge <= 0f) gaugeNeed = 0f;
        }

        // Not watched: she laughs now and then as she closes in.
        if (State == chaseState && Time.time >= nextLaugh)
        {
            nextLaugh = Time.time + Random.Range(8f, 15f);
            SignalSound("DelightLaugh1");
        }

        // A swing starts at DelightStrikeStart (1.6 m), closer than the 3 m reach at which the
        // weapon can still land.
        if (CanStrike(SeenPlayer, DelightStrikeStart))
        {
            BeginAttack(SeenPlayer, attackState);
            return;
        }
        if (SinceSeen < 6f && !GivingUp)
        {
            // A stalled route ends the chase: she gives up for 4 s and patrols with the normal
            // door speed.
            if (State == chaseState && RouteStalled)
            {
                GiveUp(4f);
                SetState(patrolState); openDoorSpeedMultiplier = enemyType.doorSpeedMultiplier;
                Patrol(1.7f);
                return;
            }
            SetState(chaseState);
            // While chasing, doors open at least 2.5 times as fast.
            openDoorSpeedMultiplier = Mathf.Max(enemyType.doorSpeedMultiplier, 2.5f);
            // Example: 3 swings and 2 hits give 2.2 + 0.51 + 1.0 = 3.71 m/s. With the defaults the
            // top is 2.2 + 1.36 + 2.5 = 6.06 m/s.
            Go(LastPlayerPosition, DelightChaseSpeed + Mathf.Min(swings, 8) * .17f + Mathf.Min(hits, MaxHits) * HitSpeedBonus);
        }
        else
        {
            SetState(patrolState);
            openDoorSpeedMultiplier = enemyType.doorSpeedMultiplier;
            if (!TryInvestigate()) Patrol(1.7f);
        }
    }

    protected override void LoadTuning()
    {
        // The base values load first. Each line here keeps the field's current value as the
        // default for its config entry.
        base.LoadTuning();
        DelightStride = Plugin.Tune("Delight.Foulee", DelightStride);
        DelightMinCadence = Plugin.Tune("Delight.CadenceMin", DelightMinCadence);
        DelightMaxCadence = Plugin.Tune("Delight.CadenceMax", DelightMaxCadence);
        DelightChaseSpeed = Plugin.Tune("Delight.VitessePoursuite", DelightChaseSpeed);
        DelightStrikeStart = Plugin.Tune("Delight.DebutCoup", DelightStrikeStart);
        DelightHitReach = Plugin.Tune("Delight.PorteeCoup", DelightHitReach);
        LightsFlicker = Plugin.Effect("Delight.Lumieres", LightsFlicker, "Les lumières clignotent quand Miss Delight se libère du regard d'un joueur à moins de 20 m, comme l'original.");
        ImpactShake = Plugin.Effect("Delight.SecousseImpact", ImpactShake, "Secousse légère de la caméra (Small, comme l'original) à l'impact de l'arme de Miss Delight, joueur local à moins de 10 m.");
        LightsRange = Plugin.EffectValue("Delight.LumieresDistance", LightsRange, "Distance maximale (m) du joueur pour le clignotement des lumières de Miss Delight.");
        LightsDelay = Plugin.EffectValue("Delight.LumieresDelaiMin", LightsDelay, "Délai minimal (s) entre deux clignotements des lumières de Miss Delight (0 = original : à chaque libération).");
        ReleaseFear = Plugin.Effect("Delight.PeurLiberation", ReleaseFear, "Miss Delight qui se libère du regard fait monter la peur du joueur local à moins de 20 m (0,3), comme l'original.");
        SwingFear = Plugin.Effect("Delight.PeurCoup", SwingFear, "Le début du coup de Miss Delight fait monter la peur du joueur local à moins de 3 m (0,7), comme l'original.");
        ImpactShakeRange = Plugin.EffectValue("Delight.SecousseDistance", ImpactShakeRange, "Distance maximale (m) de la secousse de caméra à l'impact de l'arme de Miss Delight.");
        LoadHearing("Delight", 0.2f, 1.1f);
        GazeGaugeMin = Plugin.Gameplay("Delight", "Regard.JaugeMin", GazeGaugeMin);
        GazeGaugeMax = Plugin.Gameplay("Delight", "Regard.JaugeMax", GazeGaugeMax);
        GazeDecay = Plugin.Gameplay("Delight", "Regard.Descente", GazeDecay);
        ReleaseChance = Plugin.Gameplay("Delight", "Liberation.Chance", ReleaseChance);
        ReleaseStep = Plugin.Gameplay("Delight", "Liberation.ChanceParSeconde", ReleaseStep);
        StepDistance = Plugin.Gameplay("Delight", "Pas.Distance", StepDistance);
        StepDuration = Plugin.Gameplay("Delight", "Pas.DureeMax", StepDuration);
        HitSpeedBonus = Plugin.Gameplay("Delight", "Coup.BonusVitesse", HitSpeedBonus);
        MaxHits = Plugin.Gameplay("Delight", "Coup.Max", MaxHits);
        HitCadenceBonus = Plugin.Gameplay("Delight", "Coup.BonusCadence", HitCadenceBonus);
        HitCadenceCeiling = Plugin.Gameplay("Delight", "Coup.CadenceMax", HitCadenceCeiling);
        RecoilDistance = Plugin.Gameplay("Delight", "Recul.Distance", RecoilDistance);
        RecoilDuration = Plugin.Gameplay("Delight", "Recul.Duree", RecoilDuration);
    }

    bool BeginStep()
    {
        var target = watcher;
        // The step comes at the player who is watching her.
        if (!target || !target.isPlayerControlled || target.isPlayerDead
            || !agent.enabled || !agent.isOnNavMesh) return false;
        // The step is planned on the flat plane, so a height difference does not shorten or tilt
        // it. A target closer than 0.1 m is refused.
        var ahead = Vector3.ProjectOnPlane(target.transform.position - transform.position, Vector3.up);
        if (ahead.sqrMagnitude < .01f) return false;
        // Example: with a watcher 0.8 m away the step is 0.8 m, not 1.5 m, so she does not pass
        // the player.
        var point = transform.position + ahead.normalized * Mathf.Min(StepDistance, ahead.magnitude);
        // Snaps to the NavMesh within 1.5 m, or keeps the raw point if none is found. Think then
        // ends the step when she arrives or after StepDuration.
        stepTarget = NavMesh.SamplePosition(point, out var hit, 1.5f, NavMesh.AllAreas) ? hit.position : point;
        stepping = true;
        stepUntil = Time.time + StepDuration;
        SetState(chaseState);
        SignalSound("DelightLaugh1"); // the laughter gets her moving
        SignalSound(ReleaseSignal);   // the gaze is broken
        // Pushes the next laugh back, so the release laugh is not followed at once by another.
        nextLaugh = Time.time + Random.Range(8f, 15f);
        return true;
    }

    protected override void OnSurvivingHit(PlayerControllerB attacker)
    {
        if (!DecisionsHere) return;
        // hits is capped at MaxHits, so extra hits change neither speed nor cadence. The log's
        // speed shows the hit bonus only, without the swing bonus.
        if (NetLive) hitsNet.Value = Mathf.Min(hits + 1, MaxHits);
        if (Plugin.ProfileAI)
            Plugin.Log.LogInfo($"Miss Delight #{NetworkObjectId} coup recu n={hits} vitesse={DelightChaseSpeed + hits * HitSpeedBonus:F2}");
        // The received-hit back-step: away from the striker, over its own duration.
        if (State == doorState || State == attackState || State == killState
            || !agent.enabled || !agent.isOnNavMesh || RecoilDuration <= 0f) return;
        // With no attacker, or one directly above or below, she steps back along her facing.
        var away = attacker ? transform.position - attacker.transform.position : -transform.forward;
        away = Vector3.ProjectOnPlane(away, Vector3.up);
        if (away.sqrMagnitude < .01f) away = -transform.forward;
        // Example with the defaults: 0.4 m over 0.25 s gives 1.6 m/s, which StepRecoil applies
        // each frame.
        recoilVelocity = away.normalized * (RecoilDistance / RecoilDuration);
        recoilUntil = Time.time + RecoilDuration;
        var flinched = flinchKey != null && State != attackState;
        if (flinched) Trigger(flinchKey);
        if (Plugin.ProfileAI)
            Plugin.Log.LogInfo($"Miss Delight #{NetworkObjectId} recul {RecoilDistance:F2} m en {RecoilDuration:F2} s trigger={(flinched ? flinchKey : "aucun")}");
    }
    /// <summary>
    /// Local names for the base state constants. The gaze uses Rest and the kill state uses Dead.
    /// </summary>
    const int attackState = Attack, gazeState = Rest, killState = Dead, chaseState = Chase, patrolState = Search, doorState = Door;

    void StepRecoil()
    {
        // The recoil runs straight until its time limit, the doorway or a lost NavMesh.
        if (Time.time >= recoilUntil || State == doorState || !agent.enabled || !agent.isOnNavMesh)
        {
            recoilUntil = 0f;
            // The agent moved without a path; its position is synced to the clients.
            ForcePositionSync();
            return;
        }
        // agent.Move shifts the agent straight, without a path, scaled by the frame time.
        agent.Move(recoilVelocity * Time.deltaTime);
    }

    protected override void OnDeathHost()
    {
        // Clears the hit count and every gaze, step and recoil timer, so no bonus or pending step
        // survives death.
        if (NetLive) hitsNet.Value = 0;
        gauge = 0f; gaugeNeed = 0f; stepping = false; recoilUntil = 0f;
    }

    protected override void OnSpeedMeasured()
    {
        // Her speed is her stride: the animation is retimed at the current cadence.
        if (State == gazeState || isEnemyDead) return;
        // The animation is retimed only while she chases or patrols faster than 0.3 m/s. The
        // cadence ceiling includes the hit bonus.
        FollowStride(DelightStride, (State == chaseState || State == patrolState) && ShownSpeed > .3f,
                     EffectiveMaxCadence, DelightMinCadence);
    }

    protected override void ApplyPose(int value, bool initial)
    {
        // The dance freezes while she holds the stare.
        creatureAnimator.speed = value == gazeState ? 0f : 1f;
        if (!initial && value == attackState)
        {
            // Starting each swing with the window closed stops a window left open by an earlier
            // swing from landing a hit before the animation opens it.
            weaponWindow = false;
            Trigger("enterSwing");
            SwingScare();
        }
        // The exit triggers come from the state being left, so each enter trigger gets its
        // matching exit.
        if (!initial && PreviousState == attackState) Trigger("exitSwing");
        if (!initial && PreviousState == doorState) Trigger("exitDoor");
        if (!initial && value == doorState)
        {
            Trigger("enterDoor");
            Sound("DelightDoorKick 1");
        }
    }

    internal void NearDoor(DoorLock door)
    {
        // Only a chasing, unstunned creature on the NavMesh starts a kick, and not while the kick
        // animation is already playing.
        if (DecisionsHere && State == chaseState && stunNormalizedTimer < 0f && stunnedIndefinitely <= 0
            && agent.enabled && agent.isOnNavMesh
            && creatureAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash != DoorKickAnimationState)
        {
            pendingDoor = door;
            Halt();
            // She faces the door obstacle's centre when there is one, or else the door's own
            // position, ignoring height.
            var doorPosition = door.TryGetComponent<NavMeshObstacle>(out var doorTrigger)
                ? doorTrigger.transform.TransformPoint(doorTrigger.center) : door.transform.position;
            var toDoor = Vector3.ProjectOnPlane(doorPosition - transform.position, Vector3.up);
            if (toDoor.sqrMagnitude > .01f) transform.rotation = Quaternion.LookRotation(toDoor);
            SetState(doorState);
        }
    }

    public override void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f,
        PlayerControllerB setStunnedByPlayer = null)
    {
        base.SetEnemyStunned(setToStunned, setToStunTime, setStunnedByPlayer);
        // A stun during the kick cancels the door, so CheckDoorImpact never opens it. The door
        // state still ends through FinishDoorKick or the 2.5 s limit in Think.
        if (DecisionsHere && State == doorState && setToStunned && stunNormalizedTimer > 0f) pendingDoor = null;
    }

    internal void FinishDoorKick()
    {
        if (DecisionsHere && State == doorState) LeaveDoor();
    }

    void CheckDoorImpact()
    {
        var current = creatureAnimator.GetCurrentAnimatorStateInfo(0);
        // Waits until 16% of the kick clip has played, then acts once.
        if (current.fullPathHash != DoorKickAnimationState || current.normalizedTime < DoorImpactTime) return;
        var door = pendingDoor;
        // Clearing the door first makes this the only attempt, even when the checks below refuse
        // it.
        pendingDoor = null;
        // A locked door, a door without an AnimatedObjectTrigger, or one whose trigger is already
        // set is left alone, as it is when she is stunned at the moment of impact.
        if (stunNormalizedTimer >= 0f || stunnedIndefinitely > 0 || door.isLocked
            || !door.TryGetComponent<AnimatedObjectTrigger>(out var animatedTrigger) || animatedTrigger.boolValue) return;
        // Plays the door's animation locally and asks the server to open the door for enemies.
        animatedTrigger.TriggerAnimationNonPlayer(useSecondaryAudiosOnAnimatedObjects, true, false);
        door.OpenDoorAsEnemyServerRpc();
    }

    void LeaveDoor()
    {
        // Dropping the pending door stops a late impact check from opening it after she has left.
        pendingDoor = null;
        SetState(chaseState);
    }
}
