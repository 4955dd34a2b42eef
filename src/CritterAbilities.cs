/*
 * Per-creature behaviours that a RuinedBrain calls through CritterAbility hooks for strike, think,
 * hit, interact, death, stun and removal. BobbyAbility holds one victim, hurts it once a second
 * and steers the creature in front of it. The hold ends when it times out or an event releases it;
 * a hug effect is sent when it starts and a cancel effect when it ends. CatnapAbility, polled from
 * Think, sends a drowsy effect to the nearest seen player in range on a cooldown, and cancels it
 * when the creature dies or is removed. KickinAbility sends a one-shot kick effect on strike and
 * engages players who hit it.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace DaltaNex
{
    // Bobby Bob : plaque la victime pendant quelques secondes, la blesse chaque
    // seconde, et la lache s'il sprinte, le frappe ou disparait.
    internal sealed class BobbyAbility : CritterAbility
    {
        /// <summary>
        /// The victim being held; null means no hold. Release clears it first, so later release
        /// hooks find nothing to do.
        /// </summary>
        private PlayerControllerB held;
        private float holdEnd;
        private float nextTick;
        /// <summary>
        /// Earliest time a new hold may start. Release sets it to release time plus HugCooldown, so
        /// the cooldown counts from the end of a hold, not its start.
        /// </summary>
        private float nextHug;

        internal override bool Holding { get { return held != null; } }

        private static bool Valid(PlayerControllerB player)
        {
            // Unity's overloaded bool makes a destroyed player object invalid too.
            return player && player.isPlayerControlled && !player.isPlayerDead;
        }

        internal override void OnStrike(RuinedBrain brain, PlayerControllerB victim)
        {
            float now = Time.time;
            // A strike is ignored while already holding, during the cooldown, or when the victim
            // is dead or not controlled.
            if (held != null || now < nextHug || !Valid(victim)) return;
            held = victim;
            holdEnd = now + Mathf.Min(brain.HugDuration, RuinedBrain.MaxEffectSeconds);
            // The first damage tick lands one second after the hold begins.
            nextTick = now + 1f;
            // The effect sent to the client lasts 0.5 s longer than the hold, so it normally ends
            // through the cancel sent in Release rather than by timing out first.
            brain.SendFx(victim, PlayerEffects.Hug,
                         Mathf.Min(brain.HugDuration, RuinedBrain.MaxEffectSeconds) + 0.5f,
                         Mathf.Max(1f, brain.HugDivisor), 0f);
            if (Plugin.ProfileAI)
                brain.LogAbility("calin cible=" + victim.actualClientId +
                                 " duree=" + brain.HugDuration.ToString("F1"));
        }

        internal override bool Think(RuinedBrain brain)
        {
            if (held == null) return false;
            float now = Time.time;
            // A lost victim or a dead creature releases without withdrawing and returns false.
            if (!Valid(held) || !brain.Alive)
            {
                Release(brain, "joueur-perdu", false);
                return false;
            }
            // Duration is checked before the damage tick, so a 3 s hold deals ticks at 1 s and 2 s
            // but none at 3 s.
            if (now >= holdEnd)
            {
                Release(brain, "duree", true);
                return true;
            }
            // In the attack state the hold and its timer keep running, but no damage or steering
            // happens this frame.
            if (brain.CurState == RuinedBrain.StAttack) return false;

            if (now >= nextTick)
            {
                // Advancing from the previous tick rather than from now keeps ticks on a
                // one-second grid. For example, a frame at 1.3 s sets the next tick to 2 s, not
                // 2.3 s.
                nextTick += 1f;
                brain.Hurt(held, brain.HugDamage);
            }
            brain.HoldChase();
            // The creature aims for a point 1 m in front of the victim along its flattened facing.
            // If no navmesh point is found within 1.5 m, it stops instead.
            Vector3 hold = held.transform.position + FlatForward(held.transform) * 1.0f;
            Vector3 p;
            if (brain.Sample(hold, 1.5f, out p)) brain.MoveTo(p, brain.ChaseSpeedNow);
            else brain.Stop();
            brain.LookAt(held);
            // Returns true for a frame in which the hold steered the creature.
            return true;
        }

        internal override bool OnHit(RuinedBrain brain, PlayerControllerB attacker)
        {
            if (held == null) return false;
            // Any hit while holding ends the hold with a withdraw and reports the hit as handled.
            // Without a hold it returns false.
            Release(brain, "coup", true);
            return true;
        }

        internal override void OnInteract(RuinedBrain brain, PlayerControllerB player)
        {
            // Only the held player can end the hold this way; interaction from anyone else is
            // ignored.
            if (held != null && player == held) Release(brain, "sprint", true);
        }

        internal override void OnDeath(RuinedBrain brain)
        {
            if (held != null) Release(brain, "mort-creature", false);
        }

        internal override void OnStunned(RuinedBrain brain)
        {
            if (held != null) Release(brain, "etourdi", false);
        }

        internal override void OnRemoved(RuinedBrain brain)
        {
            if (held != null) Release(brain, "retire", false);
        }

        private void Release(RuinedBrain brain, string reason, bool withdraw)
        {
            PlayerControllerB freed = held;
            held = null;
            // The cooldown starts even when the freed player is gone.
            nextHug = Time.time + brain.HugCooldown;
            if (Valid(freed))
                brain.SendFx(freed, PlayerEffects.Cancel, 0f, 0f, 0f);
            if (Plugin.ProfileAI) brain.LogAbility("calin-fin raison=" + reason);
            // Withdraw happens only for timed, hit and sprint releases, and only while the
            // creature is alive and its navigation is ready.
            if (withdraw && brain.Alive && brain.NavReady) brain.Withdraw();
        }
    }

    // CatNap : un souffle ensorcelé sur le plus proche. Il repère et passe, il
    // ne poursuit pas. La victime reste libre de ses mouvements, seulement
    // brouillée.
    internal sealed class CatnapAbility : CritterAbility
    {
        private float nextBreath;
        private float nextCheck;
        /// <summary>
        /// The last player breathed on. It is kept after the effect expires so that death or
        /// removal can still send a cancel.
        /// </summary>
        private PlayerControllerB last;

        internal override bool Think(RuinedBrain brain)
        {
            float now = Time.time;
            PlayerControllerB nearest = brain.Seen;
            int s = brain.CurState;
            // Acts only in observe and chase, checks at most every 0.5 s, and always returns false.
            if (nearest == null || now < nextBreath || now < nextCheck ||
                (s != RuinedBrain.StObserve && s != RuinedBrain.StChase)) return false;
            // The 0.5 s throttle is set before the range tests, so a failed range test also waits
            // 0.5 s.
            nextCheck = now + 0.5f;
            // Horizontal distance is tested first, then Strikeable is given a 0.5 m margin beyond
            // CatnapRange.
            if (Flat(brain.transform.position, nearest.transform.position) > brain.CatnapRange ||
                !brain.Strikeable(nearest, brain.CatnapRange + 0.5f)) return false;

            nextBreath = now + brain.CatnapCooldown;
            last = nearest;
            brain.Say(brain.CatnapSound);
            // Strength 1 keeps the receiver's divisor at its minimum; the receiver clamps
            // CatnapDrunk to at most 1.5.
            brain.SendFx(nearest, PlayerEffects.Drowsy,
                         Mathf.Min(brain.CatnapDuration, RuinedBrain.MaxEffectSeconds), 1f, brain.CatnapDrunk);
            if (Plugin.ProfileAI)
                brain.LogAbility("souffle cible=" + nearest.actualClientId +
                                 " duree=" + brain.CatnapDuration.ToString("F1"));
            return false;
        }

        internal override void OnDeath(RuinedBrain brain)
        {
            Cancel(brain, "mort-creature");
        }

        internal override void OnRemoved(RuinedBrain brain)
        {
            Cancel(brain, "retire");
        }

        private void Cancel(RuinedBrain brain, string reason)
        {
            // Unity's null check treats a destroyed player as absent. Clearing last after sending
            // means a second hook sends nothing.
            if (!last) return;
            brain.SendFx(last, PlayerEffects.Cancel, 0f, 0f, 0f);
            if (Plugin.ProfileAI) brain.LogAbility("souffle-fin raison=" + reason);
            last = null;
        }
    }

    // KickIn : repousse la victime d'un coup de pied (impulsion horizontale
    // plus une poussée vers le haut) et riposte quand on le frappe.
    internal sealed class KickinAbility : CritterAbility
    {
        internal override void OnSpawn(RuinedBrain brain)
        {
            brain.AvoidShy();
        }

        internal override void OnStrike(RuinedBrain brain, PlayerControllerB victim)
        {
            // The receiver turns a kick into one impulse from speed and lift, so KickDuration is
            // only clamped and logged there.
            if (!victim || !victim.isPlayerControlled || victim.isPlayerDead) return;
            brain.SendFx(victim, PlayerEffects.Kick,
                         brain.KickDuration, brain.KickSpeed, brain.KickLift);
            if (Plugin.ProfileAI)
                brain.LogAbility("coup-de-pied cible=" + victim.actualClientId +
                                 " duree=" + brain.KickDuration.ToString("F2"));
        }

        internal override bool OnHit(RuinedBrain brain, PlayerControllerB attacker)
        {
            // Retaliation needs a live attacker, more than 1 HP and a targetable player. In the
            // attack state it still returns true but does not engage.
            if (attacker && brain.EnemyHp > 1 && brain.Targetable(attacker))
            {
                if (brain.CurState != RuinedBrain.StAttack)
                {
                    brain.Engage(attacker);
                    if (Plugin.ProfileAI)
                        brain.LogAbility("riposte cible=" + attacker.actualClientId +
                                         " pv=" + brain.EnemyHp);
                }
                return true;
            }
            return false;
        }
    }
}
