/*
 * Applies creature effects to the local player only. Receive filters messages by client id and
 * player state. It handles Cancel by ending every entry from the sending brain, Fear through
 * Plugin.LocalFear and Kick as a one-shot impulse. Hug and Drowsy are stored as timed entries in a
 * shared static list, one per brain and kind. Each Tick call walks that list backwards, ends
 * entries whose player, creature, connection, round or time ran out, lets a held sprint break a
 * hug, and applies a fading slowdown or drunkenness. Finish removes an entry and can take back its
 * share of the hindrance counter and speed multiplier.
 */
using GameNetcodeStuff;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DaltaNex
{
    // Effets appliqués localement au joueur visé par une créature.
    internal static class PlayerEffects
    {
        /// <summary>
        /// Kind codes carried by effect messages; Receive drops any value above Fear.
        /// </summary>
        internal const byte Cancel = 0, Hug = 1, Drowsy = 2, Kick = 3, Fear = 4;

        /// <summary>
        /// One timed effect on the local player, identified by its brain and kind together.
        /// </summary>
        private sealed class Active
        {
            internal byte Kind;
            internal CreatureBrain Brain;
            /// <summary>
            /// Copied at creation so that Finish can still log an id after the brain object is
            /// gone.
            /// </summary>
            internal ulong BrainId;
            internal PlayerControllerB Player;
            internal float Start;
            internal float End;
            internal float Drunk;
            internal float Divisor = 1f;
            /// <summary>
            /// The factor this entry has folded into hinderedMultiplier. It starts at 1, meaning
            /// nothing is applied yet.
            /// </summary>
            internal float Applied = 1f;
            internal float FadeIn;
            internal float FadeOut;
            /// <summary>
            /// Whether this entry has incremented isMovementHindered, so Finish decrements it at
            /// most once.
            /// </summary>
            internal bool Counted;
            /// <summary>
            /// Time at which sprint began being held during a hug, or -1 when it is not held.
            /// </summary>
            internal float SprintSince = -1f;
        }

        private static readonly List<Active> active = new List<Active>(4);
        /// <summary>
        /// Caps on received values: duration 0.05 to 6 s, hug divisor 1 to 3, drunkenness 0 to 1.5,
        /// kick speed 0 to 10, lift 0 to 4, and external forces in total at 8.
        /// </summary>
        private const float MaxDuration = 6f;
        private const float MaxDivisor = 3f;
        private const float MaxDrunk = 1.5f;
        private const float MaxKickSpeed = 10f;
        private const float MaxKickLift = 4f;
        private const float SprintRelease = 1f;
        private const float MaxPushSum = 8f;

        private static bool SprintHeld()
        {
            // On observe seulement l'action Sprint déjà existante. Aucun patch
            // de lecture, aucun reroutage et aucune action clavier créée.
            InputAction action = InputSystem.actions == null ?
                null : InputSystem.actions.FindAction("Sprint", false);
            // Sprint counts as held only above 0.30, so a light analog press does not qualify.
            return action != null && action.ReadValue<float>() > 0.30f;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static string Name(byte kind)
        {
            switch (kind)
            {
                case Drowsy: return "souffle";
                case Hug: return "calin";
                case Kick: return "coup-de-pied";
                case Fear: return "peur";
                default: return "annulation";
            }
        }

        internal static void Receive(CreatureBrain brain, byte kind, ulong clientId,
                                     float duration, float strength, float strength2)
        {
            PlayerControllerB local = GameNetworkManager.Instance == null ?
                null : GameNetworkManager.Instance.localPlayerController;
            // Messages for another client, or arriving while the local player is dead or not
            // controlled, are dropped.
            if (brain == null || local == null || local.actualClientId != clientId ||
                !local.isPlayerControlled || local.isPlayerDead || kind > Fear) return;

            // Cancel runs before the dead-creature check, so a dying creature's cancel still
            // clears its entries.
            if (kind == Cancel)
            {
                for (int i = active.Count - 1; i >= 0; i--)
                    if (active[i].Brain == brain) Finish(i, "annule", true);
                return;
            }
            if (brain.isEnemyDead || !Finite(duration) || !Finite(strength) ||
                !Finite(strength2)) return;

            if (kind == Fear)
            {
                float felt = Plugin.LocalFear(strength);
                if (Plugin.ProfileAI)
                    Plugin.Log.LogInfo(brain.enemyType.enemyName + " #" +
                        brain.NetworkObjectId + " peur recue=" + strength.ToString("F2") +
                        " appliquee=" + felt.ToString("F2"));
                return;
            }

            // Only the duration is clamped here; each strength is clamped where it is used.
            duration = Mathf.Clamp(duration, 0.05f, MaxDuration);
            if (Plugin.ProfileAI)
                Plugin.Log.LogInfo("Critter #" + brain.NetworkObjectId + " effet=" + Name(kind) +
                    " recu duree=" + duration.ToString("F2") + " force=" +
                    strength.ToString("F2") + "/" + strength2.ToString("F2"));

            if (kind == Kick)
            {
                Vector3 away = local.transform.position - brain.transform.position;
                away.y = 0f;
                // When the player stands on the creature's position, the push goes backwards from
                // the player's facing.
                away = away.sqrMagnitude < 0.0001f ?
                    -local.transform.forward : away.normalized;
                // Any pending auto-fade force is kept and the new push is added to it.
                Vector3 impulse = local.externalForceAutoFade +
                    away * Mathf.Clamp(strength, 0f, MaxKickSpeed) +
                    Vector3.up * Mathf.Clamp(strength2, 0f, MaxKickLift);
                Vector3 next = local.externalForces + impulse;
                // If the combined force would exceed 8, the impulse is rescaled so the sum has
                // length 8. With 5 already applied and 6 more in the same direction, the sum of 11
                // becomes 8 and the impulse becomes 3.
                if (next.magnitude > MaxPushSum)
                    impulse = next.normalized * MaxPushSum - local.externalForces;
                // Limite le cumul brut commun aux canaux du jeu.
                if (local.externalForces.magnitude < MaxPushSum)
                    local.externalForceAutoFade = impulse;
                if (Plugin.ProfileAI)
                    Plugin.Log.LogInfo("Critter #" + brain.NetworkObjectId +
                        " effet=coup-de-pied fin raison=impulsion");
                return;
            }

            // A repeat from the same brain and kind only pushes back the end time. Start, strength
            // and fade-in stay as set by the first message.
            for (int i = 0; i < active.Count; i++)
            {
                if (active[i].Brain != brain || active[i].Kind != kind) continue;
                active[i].End = Time.time + duration;
                return;
            }

            Active effect = new Active();
            effect.Kind = kind;
            effect.Brain = brain;
            effect.BrainId = brain.NetworkObjectId;
            effect.Player = local;
            effect.Start = Time.time;
            effect.End = Time.time + duration;
            // The divisor is clamped for every kind, but only Hug uses it.
            effect.Divisor = Mathf.Clamp(strength, 1f, MaxDivisor);
            effect.Drunk = kind == Drowsy ? Mathf.Clamp(strength2, 0f, MaxDrunk) : 0f;
            // Hug ramps in over 0.15 s and stops at once; Drowsy fades in and out over 1 s each.
            effect.FadeIn = kind == Drowsy ? 1f : 0.15f;
            effect.FadeOut = kind == Drowsy ? 1f : 0f;
            active.Add(effect);
        }

        internal static void Tick()
        {
            if (active.Count == 0) return;
            float now = Time.time;
            PlayerControllerB local = GameNetworkManager.Instance == null ?
                null : GameNetworkManager.Instance.localPlayerController;
            StartOfRound round = StartOfRound.Instance;
            NetworkManager net = NetworkManager.Singleton;
            for (int i = active.Count - 1; i >= 0; i--)
            {
                Active effect = active[i];
                // A dead, uncontrolled or different local player ends the entry without undoing
                // its hindrance.
                if (local == null || effect.Player != local || !local.isPlayerControlled ||
                    local.isPlayerDead) { Finish(i, "mort-joueur", false); continue; }
                string reason = null;
                // The first matching reason wins, in the order written.
                if (effect.Brain == null) reason = "creature-retiree";
                else if (effect.Brain.isEnemyDead) reason = "mort-creature";
                else if (net == null || !net.IsListening) reason = "deconnexion";
                else if (round != null && (round.shipIsLeaving || round.inShipPhase))
                    reason = "fin-manche";
                else if (now >= effect.End) reason = "duree";
                if (reason != null) { Finish(i, reason, true); continue; }

                if (effect.Kind == Hug)
                {
                    if (SprintHeld())
                    {
                        if (effect.SprintSince < 0f) effect.SprintSince = now;
                        else if (now - effect.SprintSince >= SprintRelease)
                        {
                            // Sprint held for a full second ends the hug locally first, then asks
                            // the brain to release. The brain is non-null here because the checks
                            // above passed.
                            Finish(i, "sprint", true);
                            effect.Brain.RequestRelease(local);
                            continue;
                        }
                    }
                    else effect.SprintSince = -1f;
                }
                // Weight is the lower of fade-in and fade-out progress. A 3 s drowsy effect has
                // weight 0.5 at 0.5 s, 1 in the middle, and 0.25 with 0.25 s left.
                float weight = effect.FadeIn > 0f
                    ? Mathf.Clamp01((now - effect.Start) / effect.FadeIn) : 1f;
                weight = Mathf.Min(weight, effect.FadeOut > 0f
                    ? Mathf.Clamp01((effect.End - now) / effect.FadeOut) : 1f);

                // Calin : le ralentissement monte progressivement jusqu'au diviseur.
                if (effect.Kind == Hug)
                {
                    // The slowdown factor rises from 1 to Divisor with weight; for example,
                    // divisor 2 at weight 0.5 gives 1.5.
                    float current = 1f + (effect.Divisor - 1f) * weight;
                    if (!effect.Counted)
                    {
                        local.isMovementHindered++;
                        effect.Counted = true;
                    }
                    // Ne jamais écraser un ralentissement externe : seule la
                    // part de cette emprise est ajustée.
                    if (Finite(local.hinderedMultiplier) && current > 0f &&
                        effect.Applied > 0f && current != effect.Applied)
                    {
                        // Multiplying by the ratio swaps this entry's old factor for the new one.
                        // A multiplier of 1 becomes 1.5, then 2 when current reaches 2, and Finish
                        // divides by 2 to restore 1.
                        local.hinderedMultiplier *= current / effect.Applied;
                        effect.Applied = current;
                    }
                }
                if (effect.Drunk > 0f)
                {
                    local.increasingDrunknessThisFrame = true;
                    // Max keeps a stronger drunkenness set by another source.
                    local.drunknessInertia = Mathf.Max(local.drunknessInertia,
                                                       effect.Drunk * weight);
                }
            }
        }

        private static void Finish(int index, string reason, bool undo)
        {
            Active effect = active[index];
            // Removing first keeps the backward loops in Receive and Tick valid.
            active.RemoveAt(index);
            PlayerControllerB local = effect.Player;
            // Undo applies only when this entry counted itself and the counter is still positive.
            if (undo && effect.Counted && local != null && !local.isPlayerDead &&
                local.isMovementHindered > 0)
            {
                local.isMovementHindered--;
                if (effect.Applied > 0f && Finite(local.hinderedMultiplier))
                    local.hinderedMultiplier /= effect.Applied;
                // When no hindrance remains, a multiplier left near 1 by rounding is reset to
                // exactly 1.
                if (local.isMovementHindered == 0 &&
                    Mathf.Abs(local.hinderedMultiplier - 1f) < 0.001f)
                    local.hinderedMultiplier = 1f;
            }
            if (Plugin.ProfileAI)
                Plugin.Log.LogInfo("Critter #" + effect.BrainId + " effet=" + Name(effect.Kind) +
                    " fin raison=" + reason);
        }
    }
}
