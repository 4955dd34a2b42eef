/*
 * Provides a host-side test harness and per-critter behaviours for creatures driven by
 * RuinedBrain. CreatureLab polls a command file at most twice a second and, only for the host
 * during a round, lists, reports on, despawns or spawns creatures from a name-keyed table,
 * tracking what it spawned. CritterAbility supplies do-nothing hooks, and For maps a critter name
 * to a subclass or the shared None. Each ability reads the brain's state, tuning values and the
 * shared RuinedBrain.All list, and keeps its own Time.time deadlines and, for Crafty and Picky, a
 * small phase machine. Bubba rallies searching allies and picks a viewing spot, Crafty ambushes
 * from hidden nodes, Dogday hurries allies, Hoppy leaps or zigzags, and Picky sniffs loot and
 * turns on whoever takes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;

namespace DaltaNex
{
    // Outil de développement caché. Il est inactif sans son fichier de commande et
    // ne peut agir que pour l'hôte, en partie réelle, dans le bâtiment.
    internal sealed class CreatureLab
    {
        /// <summary>
        /// Path of the command file; Poll deletes it as soon as it is read, so each command runs
        /// once.
        /// </summary>
        private readonly string commandFile;
        /// <summary>
        /// Keyed by the exact, case-sensitive name a spawn command must give; "list" prints these
        /// keys.
        /// </summary>
        private readonly Dictionary<string, EnemyType> creatures;
        /// <summary>
        /// Objects created by Spawn, kept for status and clear; entries can be despawned by other
        /// code, so both loops test them before use, and only clear empties the list.
        /// </summary>
        private readonly List<NetworkObject> spawned = new List<NetworkObject>();
        /// <summary>
        /// Unscaled time before which Poll returns at once, so the throttle is unaffected by
        /// Time.timeScale.
        /// </summary>
        private float deadline;

        internal CreatureLab(string commandFile, Dictionary<string, EnemyType> creatures)
        {
            this.commandFile = commandFile; this.creatures = creatures;
        }
        internal void Poll()
        {
            // The deadline is moved forward before any other check, so even polls rejected below
            // wait another 0.5 s.
            if (Time.unscaledTime < deadline) return;
            deadline = Time.unscaledTime + .5f;
            StartOfRound round = StartOfRound.Instance;
            if (!round || !NetworkManager.Singleton || !NetworkManager.Singleton.IsHost) return;
            // Nothing is read while the ship is in orbit or leaving; the file simply waits until a
            // round is under way.
            if (round.inShipPhase || round.shipIsLeaving || !File.Exists(commandFile)) return;
            try
            {
                const string spawnPrefix = "spawn ";
                string command = File.ReadAllText(commandFile).Trim();
                // The file is removed before the command is interpreted, so an unknown or failing
                // command is not retried on the next poll.
                File.Delete(commandFile);
                // Commands match exactly after trimming; "List" or "spawn" alone fall through to
                // the usage warning.
                if (command == "list") Plugin.Log.LogInfo(string.Join(", ", creatures.Keys));
                else if (command == "status")
                {
                    foreach (NetworkObject networkObject in spawned)
                        if (networkObject && networkObject.IsSpawned)
                        {
                            // Every tracked object is expected to carry a CreatureBrain; if one
                            // does not, the exception reaches the catch below and ends the listing
                            // there.
                            CreatureBrain brain = networkObject.GetComponent<CreatureBrain>();
                            Plugin.Log.LogInfo(brain.enemyType.enemyName + " #" + networkObject.NetworkObjectId
                                + " " + brain.TestStatus);
                        }
                }
                else if (command == "clear")
                {
                    foreach (NetworkObject networkObject in spawned)
                        if (networkObject && networkObject.IsSpawned) networkObject.Despawn();
                    // Clearing after the loop also drops entries that were already despawned
                    // elsewhere.
                    spawned.Clear();
                }
                else if (command.StartsWith(spawnPrefix, StringComparison.Ordinal))
                    Spawn(command.Substring(spawnPrefix.Length).Trim(), GameNetworkManager.Instance.localPlayerController);
                else Plugin.Log.LogWarning("Test command: list, status, clear, or spawn <asset name>.");
            }
            catch (Exception exception) { Plugin.Log.LogWarning("Creature test command failed: " + exception.Message); }
        }

        /// <summary>
        /// Every failure is thrown as InvalidOperationException, which Poll's catch logs as a
        /// warning, so nothing spawns on a failed check.
        /// </summary>
        private void Spawn(string name, GameNetcodeStuff.PlayerControllerB player)
        {
            if (!player || player.isPlayerDead || !player.isInsideFactory)
                throw new InvalidOperationException("The host must be alive inside the facility.");
            EnemyType enemy;
            if (!creatures.TryGetValue(name, out enemy)) throw new InvalidOperationException("Unknown creature asset: " + name);
            // The requested point lies 10 m along the player's forward vector.
            Vector3 forward = player.transform.forward, requested = player.transform.position + forward * 10f;
            // The prefab's own agent mask is used so the point is sampled only on areas that
            // creature can walk; inactive children are searched too.
            NavMeshAgent agent = enemy.enemyPrefab.GetComponentInChildren<NavMeshAgent>(true);
            NavMeshHit hit;
            // Accepts the nearest NavMesh point within 4 m of the requested spot; beyond that the
            // spawn is refused.
            if (!NavMesh.SamplePosition(requested, out hit, 4f, agent.areaMask))
                throw new InvalidOperationException("No NavMesh ahead of the host. Move to an open room.");
            Vector3 toward = player.transform.position - hit.position;
            // Yaw in degrees that faces the player: a creature 10 m north of the player gets
            // toward = (0, 0, -10), Atan2(0, -10) = 180°, so it faces south.
            float facing = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
            NetworkObjectReference reference = RoundManager.Instance.SpawnEnemyGameObject(hit.position, facing, -1, enemy);
            NetworkObject networkObject;
            // Only objects whose reference resolves are tracked and logged.
            if (reference.TryGet(out networkObject)) { spawned.Add(networkObject); Plugin.Log.LogInfo("Forced spawn: " + name + " #" + networkObject.NetworkObjectId + " at " + hit.position); }
        }
    }
    // Comportement propre à chaque critter. Chaque méthode a une implémentation
    // neutre : un critter sans pouvoir n'a rien à redéfinir et obéit au cerveau de base.
    internal class CritterAbility
    {
        /// <summary>
        /// Shared by every name For does not know; the base keeps no state, so one instance serves
        /// all.
        /// </summary>
        internal static readonly CritterAbility None = new CritterAbility();

        /// <summary>
        /// Names match exactly; every known name gets a fresh instance, so each brain has its own
        /// timers and phases.
        /// </summary>
        internal static CritterAbility For(string critterName)
        {
            switch (critterName)
            {
                case "Bubba":   return new BubbaAbility();
                case "Crafty":  return new CraftyAbility();
                case "Dogday":  return new DogdayAbility();
                case "Hoppy":   return new HoppyAbility();
                case "Picky":   return new PickyAbility();
                case "Bobby":   return new BobbyAbility();
                case "Catnap":  return new CatnapAbility();
                case "Kickin":  return new KickinAbility();
                default:        return None;
            }
        }

        internal virtual void OnSpawn(RuinedBrain brain) { }
        internal virtual bool Think(RuinedBrain brain) { return false; }
        internal virtual bool Chase(RuinedBrain brain, GameNetcodeStuff.PlayerControllerB player) { return false; }
        /// <summary>
        /// Sets custom to false and returns Vector3.zero, letting a caller tell that no point was
        /// supplied.
        /// </summary>
        internal virtual Vector3 ObservePoint(RuinedBrain brain, GameNetcodeStuff.PlayerControllerB player, out bool custom)
        {
            custom = false; return Vector3.zero;
        }
        internal virtual bool OnHit(RuinedBrain brain, GameNetcodeStuff.PlayerControllerB attacker) { return false; }
        internal virtual void OnStrike(RuinedBrain brain, GameNetcodeStuff.PlayerControllerB victim) { }
        internal virtual bool Holding { get { return false; } }
        internal virtual bool Occupied { get { return false; } }
        internal virtual void OnInteract(RuinedBrain brain, GameNetcodeStuff.PlayerControllerB player) { }
        internal virtual void OnDeath(RuinedBrain brain) { }
        internal virtual void OnStunned(RuinedBrain brain) { }
        internal virtual void OnRemoved(RuinedBrain brain) { }

        /// <summary>
        /// Horizontal distance only: (0, 5, 0) and (3, 0, 4) give 5, whatever the height gap.
        /// </summary>
        protected static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
        protected static Vector3 FlatForward(Transform t)
        {
            Vector3 f = t.forward; f.y = 0f;
            // Falls back to world forward when the transform points almost straight up or down and
            // its flattened forward is near zero.
            return f.sqrMagnitude > .0001f ? f.normalized : Vector3.forward;
        }
    }

    internal sealed class BubbaAbility : CritterAbility
    {
        /// <summary>
        /// Alerts up to BubbaMaxAlerted nearby searching brains about the seen player, nearest
        /// first; it checks at most every 2 s, and the roar cooldown starts only when at least one
        /// Alert succeeds. It always returns false.
        /// </summary>
        internal override bool Think(RuinedBrain brain)
        {
            float now = Time.time;
            GameNetcodeStuff.PlayerControllerB target = brain.Seen;
            // && binds tighter than ||: this runs in StObserve, or in StChase only while
            // IsApproaching.
            if (!(brain.CurState == RuinedBrain.StObserve || brain.CurState == RuinedBrain.StChase && brain.IsApproaching)
                || !target || now < nextRoar || now < nextCheck) return false;
            nextCheck = now + 2f;
            // Capped by the scratch array: a setting of 12 gives 8, a negative one gives 0 and
            // returns at once.
            int wanted = Mathf.Clamp(brain.BubbaMaxAlerted, 0, picked.Length);
            int count = 0;
            for (int i = 0; i < wanted; i++)
            {
                RuinedBrain best = null;
                // The radius shrinks to the best distance found so far, so each pass ends with the
                // nearest remaining candidate; with <= a later brain at an equal distance wins.
                float radius = brain.BubbaRadius;
                List<RuinedBrain> all = RuinedBrain.All;
                for (int k = 0; k < all.Count; k++)
                {
                    RuinedBrain other = all[k];
                    // Candidates must be alive, in StSearch, under three retreats, NavReady and
                    // within 3 m of height, which keeps the call to roughly the same floor.
                    if (!other || other == brain || !other.Alive || other.CurState != RuinedBrain.StSearch
                        || other.Retreats >= 3 || !other.NavReady
                        || Mathf.Abs(other.transform.position.y - brain.transform.position.y) > 3f) continue;
                    bool already = false;
                    for (int p = 0; p < count; p++) already |= picked[p] == other;
                    float d = Vector3.Distance(other.transform.position, brain.transform.position);
                    if (!already && d <= radius) { best = other; radius = d; }
                }
                // Stops early once no unpicked brain is left in range.
                if (!best) break;
                picked[count++] = best;
            }
            if (count == 0) return false;
            int alerted = 0;
            for (int i = 0; i < count; i++)
            {
                if (picked[i].Alert(target)) alerted++;
                // Slots are cleared so the array holds no brain references between calls.
                picked[i] = null;
            }
            // With no successful alert, neither sound nor cooldown follows; the next try comes
            // after the 2 s check delay.
            if (alerted == 0) return false;
            nextRoar = now + brain.BubbaCooldown;
            brain.Say(brain.BubbaSound);
            if (Plugin.ProfileAI) brain.LogAbility("barrissement alertes=" + alerted + " cible=" + target.actualClientId);
            return false;
        }

        private float nextRoar, nextCheck;
        private readonly RuinedBrain[] picked = new RuinedBrain[8];
        /// <summary>
        /// goalFor, goalLook and goalUntil cache the last observe point for 0.5 s while the same
        /// player looks within 4° of the same way.
        /// </summary>
        private GameNetcodeStuff.PlayerControllerB goalFor;
        private Vector3 goalLook, goal;
        private float goalUntil;

        /// <summary>
        /// Picks a spot ObserveDistance from the player, turned off the player's flat view
        /// direction toward the side Bubba already occupies, preferring NavMesh points in the
        /// player's sight; it always reports custom.
        /// </summary>
        internal override Vector3 ObservePoint(RuinedBrain brain, GameNetcodeStuff.PlayerControllerB player, out bool custom)
        {
            custom = true;
            // Spreads several Bubbas over five angles: id 23 gives slot 3, 3 % 5 / 4 = 0.75, so
            // the angle is 75% of the way from BubbaAngleMin to BubbaAngleMax.
            int slot = (int)(brain.NetworkObjectId % 10u);
            Camera playerCamera = player.gameplayCamera;
            Vector3 look = playerCamera ? playerCamera.transform.forward : player.transform.forward;
            look.y = 0f;
            look = look.sqrMagnitude < .0001f ? FlatForward(player.transform) : look.normalized;
            Vector3 playerToBubba = brain.transform.position - player.transform.position;
            playerToBubba.y = 0f;
            // Sign of the cross product's y: for a look of +z and Bubba at +x, y = 1, and a
            // positive rotation about up turns +z toward +x, so Bubba stays on its own side.
            float side = Vector3.Cross(look, playerToBubba).y >= 0f ? 1f : -1f;
            float angle = Mathf.Lerp(brain.BubbaAngleMin, brain.BubbaAngleMax, slot % 5 / 4f) * side;
            Vector3 wantedPosition = player.transform.position + Quaternion.AngleAxis(angle, Vector3.up) * look * brain.ObserveDistance;
            // The cached goal is returned before any ray or NavMesh work.
            if (Time.time < goalUntil && goalFor == player && Vector3.Angle(look, goalLook) < 4f) return goal;
            // The unvalidated wanted position is stored first and is returned if no candidate
            // below passes.
            goalFor = player; goalLook = look; goalUntil = Time.time + .5f; goal = wantedPosition;
            Vector3 eye = playerCamera ? playerCamera.transform.position : player.transform.position + Vector3.up * 1.6f;
            float absoluteAngle = Mathf.Abs(angle);
            float[] angles = { absoluteAngle, absoluteAngle + 5f, absoluteAngle - 5f,
                brain.BubbaAngleMin + 2f, brain.BubbaAngleMax - 2f,
                (brain.BubbaAngleMin + brain.BubbaAngleMax) * .5f };
            // Distance offsets form the outer loop, so every angle is tried at the nominal
            // distance before 0.8 m closer or farther.
            float[] distanceMoves = { 0f, -.8f, .8f };
            // Without StartOfRound the linecast uses mask -1, which includes every layer.
            int defaultMask = StartOfRound.Instance ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            foreach (float distanceMove in distanceMoves)
                foreach (float rawAngle in angles)
                {
                    float signedAngle = Mathf.Clamp(rawAngle, brain.BubbaAngleMin, brain.BubbaAngleMax) * side;
                    Vector3 raw = player.transform.position + Quaternion.AngleAxis(signedAngle, Vector3.up)
                        * look * Mathf.Max(3.6f, brain.ObserveDistance + distanceMove);
                    NavMeshHit hit;
                    // A point is kept only if NavMesh lies within 0.6 m, it is within 1.5 m of the
                    // player's height, and nothing blocks the line from 0.5 m above it to the
                    // player's eye.
                    if (!NavMesh.SamplePosition(raw, out hit, .6f, -1)
                        || Mathf.Abs(hit.position.y - player.transform.position.y) > 1.5f
                        || Physics.Linecast(hit.position + Vector3.up * .5f, eye, defaultMask, QueryTriggerInteraction.Ignore))
                        continue;
                    goal = hit.position;
                    return goal;
                }
            return goal;
        }

    }

    internal sealed class CraftyAbility : CritterAbility
    {
        /// <summary>
        /// Idle waits for a chance, Travel walks to a hidden node, Wait holds there in StObserve
        /// until it pounces, is discovered or times out.
        /// </summary>
        private const int Idle = 0, Travel = 1, Wait = 2;
        private int phase;
        /// <summary>
        /// Rotating start index into Nodes, so successive scans begin where the last success
        /// stopped.
        /// </summary>
        private int scanFrom;
        private Vector3 node;
        private float phaseSince, nextAmbush, nextScan;

        internal override bool Occupied { get { return phase != Idle; } }

        /// <summary>
        /// Returns to Idle and starts the cooldown; the reason is logged only when an ambush was
        /// actually running.
        /// </summary>
        private void End(RuinedBrain brain, string why)
        {
            if (phase != Idle && Plugin.ProfileAI) brain.LogAbility("embuscade-fin raison=" + why);
            phase = Idle; nextAmbush = Time.time + brain.CraftyCooldown;
        }

        /// <summary>
        /// Returns true while travelling or waiting, and in Idle only on the call that picks a
        /// node.
        /// </summary>
        internal override bool Think(RuinedBrain brain)
        {
            float now = Time.time;
            switch (phase)
            {
                case Idle:
                {
                    if (brain.CurState != RuinedBrain.StSearch || !brain.Seen || now < nextAmbush
                        || now < nextScan || brain.Retreats >= 3 || !brain.NavReady) return false;
                    // Scans are throttled to every 1.5 s even when no node is found.
                    nextScan = now + 1.5f;
                    if (PickNode(brain, brain.Seen))
                    {
                        phase = Travel; phaseSince = now;
                        if (Plugin.ProfileAI)
                            brain.LogAbility(string.Format("embuscade-depart noeud={0:F1} m du Critter, {1:F1} m du joueur",
                                Flat(node, brain.transform.position), Flat(node, brain.Seen.transform.position)));
                    }
                    return phase == Travel;
                }
                case Travel:
                {
                    // Any state change, a stall, overrunning CraftyTravelMax or losing navigation
                    // ends the trip and starts the cooldown.
                    if (brain.CurState != RuinedBrain.StSearch || brain.Stalled
                        || now - phaseSince > brain.CraftyTravelMax || !brain.NavReady) { End(brain, "trajet"); return false; }
                    // Arrival is judged horizontally within 1.5 m, so a height mismatch at the
                    // node does not block it.
                    if (Flat(node, brain.transform.position) <= 1.5f)
                    {
                        // Switching to StObserve lets Wait notice any later state change as an
                        // interruption.
                        brain.Stop(); brain.ToState(RuinedBrain.StObserve); phase = Wait; phaseSince = now;
                        return true;
                    }
                    brain.MoveTo(node, brain.ChaseSpeedNow);
                    return true;
                }
                case Wait:
                {
                    if (brain.CurState != RuinedBrain.StObserve || !brain.NavReady) { End(brain, "interrompue"); return false; }
                    brain.Stop();
                    float d; GameNetcodeStuff.PlayerControllerB closest = brain.Nearest(out d);
                    // Gives up back to StSearch after CraftyWaitMax or when no player is found.
                    if (now - phaseSince > brain.CraftyWaitMax || !closest) { brain.ToState(RuinedBrain.StSearch); End(brain, "attente"); return true; }
                    if (d <= 8f) brain.LookAt(closest);
                    if (d <= brain.CraftyTriggerRange)
                    {
                        Vector3 fromMe = brain.transform.position - closest.transform.position; fromMe.y = 0f;
                        // Pounces only on a player facing away: the player's flat forward dotted
                        // with the direction to Crafty must fall below CraftyBackDot; the 0.01
                        // guard skips normalising a near-zero offset.
                        if (fromMe.sqrMagnitude > .01f && Vector3.Dot(FlatForward(closest.transform), fromMe.normalized) < brain.CraftyBackDot
                            && brain.StartBond(closest, brain.CraftyTriggerRange + 1f, brain.CraftyPounceDistance, brain.CraftyPounceTime, 0f))
                        { brain.Engage(closest);
                            if (Plugin.ProfileAI) brain.LogAbility("embuscade-bond joueur=" + closest.actualClientId + " distance=" + d.ToString("F1"));
                            // A successful pounce goes straight to Idle without End, so the end
                            // reason is not logged.
                            phase = Idle; nextAmbush = now + brain.CraftyCooldown; return true; }
                    }
                    // A player closer than 2.5 m who was not pounced on is engaged directly.
                    if (d < 2.5f) { brain.Engage(closest);
                        if (Plugin.ProfileAI) brain.LogAbility("embuscade-decouverte"); phase = Idle; nextAmbush = now + brain.CraftyCooldown; }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Walks Nodes from scanFrom and sends at most 12 nodes through the costly ray and path
        /// tests.
        /// </summary>
        private bool PickNode(RuinedBrain brain, GameNetcodeStuff.PlayerControllerB player)
        {
            GameObject[] nodes = brain.Nodes;
            if (nodes == null || nodes.Length == 0 || !player.gameplayCamera) return false;
            StartOfRound round = StartOfRound.Instance;
            Vector3 eye = player.gameplayCamera.transform.position, mine = brain.transform.position;
            Vector3 look = FlatForward(player.transform);
            int checks = 0;
            for (int n = 0; n < nodes.Length && checks < 12; n++)
            {
                GameObject candidate = nodes[(scanFrom + n) % nodes.Length];
                if (!candidate) continue;
                Vector3 pos = candidate.transform.position;
                float dPlayer = Flat(pos, player.transform.position);
                if (dPlayer < brain.CraftyNodeMin || dPlayer > brain.CraftyNodeMax
                    || Mathf.Abs(pos.y - player.transform.position.y) > 1.5f
                    || Mathf.Abs(pos.y - mine.y) > 1.5f) continue;
                Vector3 toNode = pos - player.transform.position; toNode.y = 0f;
                // Requires the node within about 60° of the player's flat forward (dot of at least
                // 0.5).
                if (Vector3.Dot(look, toNode.normalized) < .5f) continue;      // seulement devant le joueur
                checks++;
                Vector3 sample;
                // Linecast returning false means the eye sees 1 m above the node, so such a node
                // is skipped as visible; the node must also snap to NavMesh within 2 m.
                if (!Physics.Linecast(eye, pos + Vector3.up, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
                    || !brain.Sample(pos, 2f, out sample)) continue;
                if (!brain.Nav.CalculatePath(sample, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                int corners = path.GetCornersNonAlloc(this.corners);
                float length = 0f;
                // Path length is the sum of corner-to-corner segments, e.g. corners (0,0,0),
                // (3,0,4), (3,0,10) give 5 + 6 = 11 m; only the corners that fit in the buffer are
                // summed.
                for (int k = 1; k < corners; k++) length += Vector3.Distance(this.corners[k - 1], this.corners[k]);
                if (length > 40f) continue;
                node = sample; scanFrom = (scanFrom + n + 1) % nodes.Length; return true;
            }
            return false;
        }

        /// <summary>
        /// Reused across scans so path checks allocate nothing.
        /// </summary>
        private readonly NavMeshPath path = new NavMeshPath();
        private readonly Vector3[] corners = new Vector3[24];
    }

    internal sealed class DogdayAbility : CritterAbility
    {
        internal override void OnSpawn(RuinedBrain brain) { brain.AvoidShy(); brain.OverrideFleeHp(brain.DogdayFleeHp); }

        /// <summary>
        /// Every 3 s while chasing but not approaching, asks each other brain within
        /// DogdayLeadRadius to shorten its observation and counts those that agree; it always
        /// returns false.
        /// </summary>
        internal override bool Think(RuinedBrain brain)
        {
            float now = Time.time;
            if (brain.CurState != RuinedBrain.StChase || brain.IsApproaching || now < nextLead) return false;
            // Set before the loop, so a scan that finds no ally still waits 3 s.
            nextLead = now + 3f;
            int led = 0;
            List<RuinedBrain> all = RuinedBrain.All;
            for (int i = 0; i < all.Count; i++)
            {
                RuinedBrain ally = all[i];
                if (!ally || ally == brain) continue;
                float d = Vector3.Distance(ally.transform.position, brain.transform.position);
                if (d <= brain.DogdayLeadRadius && ally.ShortenObservation(brain.DogdayLeadFactor, brain.DogdayLeadCooldown)) led++;
            }
            if (led > 0 && Plugin.ProfileAI) brain.LogAbility("meneur affectes=" + led + " facteur=" + brain.DogdayLeadFactor.ToString("F2"));
            return false;
        }

        private float nextLead;
    }

    internal sealed class HoppyAbility : CritterAbility
    {
        internal override void OnSpawn(RuinedBrain brain) { brain.AvoidShy(); }

        /// <summary>
        /// Returns true only after starting a leap or a zigzag move; every other outcome returns
        /// false, and Refusal records the reason either way.
        /// </summary>
        internal override bool Chase(RuinedBrain brain, GameNetcodeStuff.PlayerControllerB player)
        {
            float now = Time.time;
            Vector3 mine = brain.transform.position;
            float dist = Flat(mine, player.transform.position);
            // Inside bite reach plus 0.8 m it declines without moving.
            if (dist <= brain.StrikeReach + .8f) { Refusal = "portee-morsure"; return false; }
            if (now >= nextLeap && dist <= brain.HoppyLeapRange
                && brain.StartBond(player, brain.HoppyLeapRange, brain.HoppyLeapDistance,
                    brain.HoppyLeapDistance / Mathf.Max(1f, brain.HoppyLeapSpeed), 0f))
            {
                nextLeap = now + brain.HoppyLeapCooldown;
                if (Plugin.ProfileAI) brain.LogAbility("bond-hoppy distance=" + dist.ToString("F1")
                    + " vitesse=" + brain.HoppyLeapSpeed.ToString("F1"));
                Refusal = "bond"; return true;
            }
            if (!brain.Strikeable(player, 12f)) { Refusal = "pas-de-ligne-de-vue ecart=" + dist.ToString("F1"); return false; }
            // Each period flips the side and advances flips, which also varies the amplitude.
            if (now >= nextZig) { nextZig = now + brain.HoppyZigPeriod; sign = -sign; flips++; }
            Vector3 toward = player.transform.position - mine; toward.y = 0f; toward.Normalize();
            // Evaluates as (flips * 0.618) mod 1: flips 1, 2, 3 give 0.618, 0.236, 0.854, so with
            // min 2 and max 4 the wanted offset is 3.24, 2.47, 3.71 m.
            float want = brain.HoppyZigMin + flips * .618f % 1f * (brain.HoppyZigMax - brain.HoppyZigMin);
            // The zigzag pivot is at most 3 m toward the player.
            Vector3 mid = mine + toward * Mathf.Min(dist, 3f);
            // Unit vector perpendicular to toward: a toward of +z gives +x, times sign.
            Vector3 lateral = new Vector3(toward.z, 0f, -toward.x) * sign;
            int rejected = 0, backwards = 0;
            foreach (float scale in ZigScales)
            {
                Vector3 raw = mid + lateral * want * scale, intermediate;
                if (!brain.Sample(raw, .5f, out intermediate)) { rejected++; continue; }
                Vector3 done = intermediate - mid; done.y = 0f;
                // lateral is a unit vector, so the dot is metres gained sideways after snapping;
                // less than 0.25 m is rejected.
                if (Vector3.Dot(done, lateral) < .25f) { backwards++; continue; }      // côté ou recul
                // Logs once per flip rather than every call.
                if (Plugin.ProfileAI && loggedFlip != flips)
                {
                    loggedFlip = flips;
                    brain.LogAbility("zigzag cote=" + sign.ToString("F0") + " voulu=" + want.ToString("F1")
                        + " m retenu=" + Vector3.Dot(done, lateral).ToString("F2") + " m echelle="
                        + scale.ToString("F2") + " vitesse=" + (brain.agent ? brain.agent.velocity.magnitude : -1f).ToString("F1"));
                }
                Refusal = "zigzag cote=" + sign.ToString("F0") + " echelle=" + scale.ToString("F2");
                brain.MoveTo(intermediate, brain.ChaseSpeedNow);
                return true;
            }
            Refusal = "points-refuses hors-maillage=" + rejected + " mauvais-cote=" + backwards
                + " cote=" + sign.ToString("F0") + " voulu=" + want.ToString("F1");
            return false;
        }

        private float nextLeap, nextZig;
        private int flips;
        private int loggedFlip = -1;
        private float sign = 1f;
        /// <summary>
        /// Last chase reason, empty until Chase first runs.
        /// </summary>
        internal string Refusal = "";
        /// <summary>
        /// Fractions of the wanted offset, tried from widest to narrowest.
        /// </summary>
        private static readonly float[] ZigScales = { 1f, .6f, .35f };
    }

    internal sealed class PickyAbility : CritterAbility
    {
        /// <summary>
        /// Idle looks for loot, Go walks to it, Sniff holds in StObserve beside it; anger watching
        /// runs alongside all three.
        /// </summary>
        private const int Idle = 0, Go = 1, Sniff = 2;
        private int phase;
        private GrabbableObject item;
        private GrabbableObject watchItem; // item repéré : surveillé pour la colère
        private GrabbableObject lastItem;  // item juste sniffé : ignoré un moment
        private float phaseSince, nextSearch, nextSniff, sniffUntil, watchUntil, lastItemUntil;
        private readonly Collider[] buffer = new Collider[48];
        /// <summary>
        /// Shared by every Picky; 0 means not yet resolved, and FindLoot fills it once.
        /// </summary>
        private static int propsMask; // layer "Props", 6 par défaut

        internal override bool Occupied { get { return phase != Idle; } }

        /// <summary>
        /// Resets and starts the sniff cooldown but leaves watchItem, so a later theft still
        /// triggers anger.
        /// </summary>
        private void Abort(RuinedBrain brain)
        {
            // Only a sniff that still holds StObserve is sent home.
            if (phase == Sniff && brain.CurState == RuinedBrain.StObserve) brain.ToState(RuinedBrain.StSearch);
            phase = Idle; item = null; nextSniff = Time.time + brain.PickyCooldown;
        }

        internal override bool Think(RuinedBrain brain)
        {
            float now = Time.time;
            // The watched item stays a trigger until watchUntil, whatever phase Picky is in.
            if (watchItem)
            {
                if (now > watchUntil) watchItem = null;
                else if (watchItem.isHeld && watchItem.playerHeldBy)
                {
                    GameNetcodeStuff.PlayerControllerB taker = watchItem.playerHeldBy;
                    int s = brain.CurState;
                    // Anger needs Picky searching, chasing or observing, navigation ready and the
                    // taker strikeable within 26 m.
                    if ((s == RuinedBrain.StSearch || s == RuinedBrain.StChase || s == RuinedBrain.StObserve)
                        && brain.NavReady && brain.Strikeable(taker, 26f))
                    {
                        brain.BecomeAngry(brain.PickyAngerTime, brain.PickyBites);
                        brain.Engage(taker);
                        if (Plugin.ProfileAI) brain.LogAbility("gourmand-colere joueur=" + taker.actualClientId
                            + " objet=" + watchItem.name);
                        watchItem = null; phase = Idle; item = null;
                        nextSniff = now + brain.PickyCooldown; return true;
                    }
                }
            }
            // Unlike Abort, this sets no cooldown and changes no state.
            if (brain.Retreats >= 3 || !brain.NavReady) { phase = Idle; return false; }
            // Seeing any player cancels walking to or sniffing an item.
            if (phase != Idle && brain.Seen)
            {
                if (Plugin.ProfileAI && phase == Sniff)
                    brain.LogAbility("gourmand-fin raison=joueur-vu");
                Abort(brain); return false;
            }
            switch (phase)
            {
                case Idle:
                {
                    if (brain.CurState != RuinedBrain.StSearch || brain.Seen || now < nextSniff || now < nextSearch) return false;
                    // The loot search is throttled by PickySearchEvery whether or not an item is
                    // found.
                    nextSearch = now + brain.PickySearchEvery;
                    item = FindLoot(brain, now);
                    if (item)
                    {
                        phase = Go; phaseSince = now;
                        // Watching starts at spotting and lasts 25 s plus PickyWatchTime, to cover
                        // the walk and the sniff.
                        watchItem = item; watchUntil = now + 25f + brain.PickyWatchTime;
                        if (Plugin.ProfileAI)
                            brain.LogAbility("gourmand-repere objet=" + item.name
                                + " distance=" + Flat(item.transform.position, brain.transform.position).ToString("F1"));
                    }
                    return false;
                }
                case Go:
                {
                    // Checked in order, first match wins; a stall counts only after 3.5 s in Go,
                    // and 20 s in Go is the overall limit.
                    string why = !item ? "objet-disparu" : item.isHeld ? "objet-ramasse"
                        : brain.CurState != RuinedBrain.StSearch ? "etat-" + brain.CurState
                        : brain.Stalled && now - phaseSince > 3.5f ? "bloque"
                        : now - phaseSince > 20f ? "delai" : null;
                    if (why != null) { if (Plugin.ProfileAI) brain.LogAbility("gourmand-abandon raison=" + why
                        + " distance=" + (item ? Flat(item.transform.position, brain.transform.position) : -1f).ToString("F1")); Abort(brain); return false; }
                    // Arrival within 1.5 m horizontally starts a sniff lasting a random time
                    // between PickySniffMin and PickySniffMax.
                    if (Flat(item.transform.position, brain.transform.position) <= 1.5f)
                    {
                        brain.Stop(); brain.ToState(RuinedBrain.StObserve);
                        sniffUntil = now + brain.Rand(brain.PickySniffMin, brain.PickySniffMax); brain.Say(brain.PickySound);
                        phase = Sniff;
                        if (Plugin.ProfileAI) brain.LogAbility("gourmand-renifle objet=" + item.name);
                        return true;
                    }
                    // Jamais de retour au nœud : le sniff a lieu là où l'item repose.
                    brain.MoveTo(item.transform.position, brain.PatrolSpeed);
                    return true;
                }
                case Sniff:
                {
                    // Some other code changed the state: end the sniff without forcing StSearch.
                    if (brain.CurState != RuinedBrain.StObserve)
                    {
                        if (Plugin.ProfileAI) brain.LogAbility("gourmand-fin raison=etat-" + brain.CurState);
                        phase = Idle; item = null; nextSniff = now + brain.PickyCooldown; return false;
                    }
                    brain.Stop();
                    // A finished sniff returns to StSearch, skips this item in FindLoot for 60 s
                    // and restarts the watch for PickyWatchTime from now.
                    if (now >= sniffUntil)
                    {
                        if (Plugin.ProfileAI) brain.LogAbility("gourmand-fin raison=duree");
                        brain.ToState(RuinedBrain.StSearch);
                        lastItem = item; lastItemUntil = now + 60f;
                        watchUntil = now + brain.PickyWatchTime;
                        phase = Idle; item = null; nextSniff = now + brain.PickyCooldown;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the horizontally nearest loose item within PickyRadius and 2 m of height,
        /// skipping held, pocketed, out-of-facility, ship-room, deactivated and recently sniffed
        /// items; null when none qualify.
        /// </summary>
        private GrabbableObject FindLoot(RuinedBrain brain, float now)
        {
            if (propsMask == 0)
            {
                int layer = LayerMask.NameToLayer("Props");
                // A layer index becomes a bit mask, e.g. layer 6 gives 64.
                propsMask = 1 << (layer >= 0 ? layer : 6);
            }
            // Trigger colliders are included; at most 48 colliders are examined per search.
            int n = Physics.OverlapSphereNonAlloc(brain.transform.position, brain.PickyRadius, buffer, propsMask, QueryTriggerInteraction.Collide);
            GrabbableObject best = null; float bestD = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                GrabbableObject g;
                if (!buffer[i].TryGetComponent<GrabbableObject>(out g) || g.isHeld || g.isPocketed || !g.isInFactory || g.isInShipRoom || g.deactivated) continue;
                if (g == lastItem && now < lastItemUntil) continue;
                float d = Flat(g.transform.position, brain.transform.position);
                if (d < bestD && Mathf.Abs(g.transform.position.y - brain.transform.position.y) <= 2f) { best = g; bestD = d; }
            }
            return best;
        }
    }
}
