/*
 * Receives animation events by method name from imported clips and forwards them to the assigned
 * brain. Footstep aliases go to Footstep, and sound events pass their own name to AnimationSound.
 * Attack, grab, weapon and jumpscare events act only when the brain is the matching subtype;
 * otherwise they do nothing.
 */
using UnityEngine;

namespace DaltaNex
{
    /// <summary>Événements des animations importées : routés vers le CreatureBrain,
    /// qui décide (localement) s'ils ont la main.</summary>
    public sealed class CreatureAnimationEvents : MonoBehaviour
    {
        /// <summary>
        /// Handlers that call Brain directly need it assigned.
        /// </summary>
        [SerializeField]
        internal CreatureBrain Brain;

        /// <summary>
        /// Three spellings of the event lead to the same footstep.
        /// </summary>
        public void PlayRandomWalkSound() => Brain.Footstep();
        public void PlayRandomFootStepSound() => Brain.Footstep();
        public void PlayRandomFootstepSound() => Brain.Footstep();
        /// <summary>
        /// nameof passes the handler's name as the sound key, so renaming a handler changes the key
        /// AnimationSound receives.
        /// </summary>
        public void PlayRandomBiteSound() => Brain.AnimationSound(nameof(PlayRandomBiteSound));
        public void PlayRandomInjuredSound() => Brain.AnimationSound(nameof(PlayRandomInjuredSound));

        public void CheckAttackCollision()
        {
            // Dogday gère lui-même son coup ; les autres passent par ResolveAttack.
            if (Brain is DogdayBrain dog) { dog.CheckAttackCollision(); return; }
            Brain.ResolveAttack();
        }
        public void CheckAttackArea() => Brain.ResolveAttack();
        /// <summary>
        /// Closes Boxy's arm window; ignored for other brains.
        /// </summary>
        public void FinishGrab() => (Brain as BoxyBrain)?.SetArmWindow(false);

        public void PlayRandomHitSound() => Brain.AnimationSound(nameof(PlayRandomHitSound));
        public void PlayRandomAttackSound() => Brain.AnimationSound(nameof(PlayRandomAttackSound));
        public void PlayRandomLandingSound() => Brain.AnimationSound(nameof(PlayRandomLandingSound));

        public void PlayRandomBoxLandSound() => Brain.AnimationSound(nameof(PlayRandomBoxLandSound));
        public void PlayRandomGrabLaunchSound() => Brain.AnimationSound(nameof(PlayRandomGrabLaunchSound));
        public void PlayRandomFullPopSound() => Brain.AnimationSound(nameof(PlayRandomFullPopSound));
        public void PlayRandomGrabReadySound() => Brain.AnimationSound(nameof(PlayRandomGrabReadySound));
        public void PlayRandomJumpscareSound() => Brain.AnimationSound(nameof(PlayRandomJumpscareSound));
        public void PlayRandomPartialRetractSound() => Brain.AnimationSound(nameof(PlayRandomPartialRetractSound));
        public void PlayRandomFullRetractSound() => Brain.AnimationSound(nameof(PlayRandomFullRetractSound));
        public void ResetAfterAttack()
        {
            // Only the server acts on the end of a Dogday attack clip.
            if (Brain is DogdayBrain dog && Brain.IsServer) dog.AttackClipEnded();
        }
        public void ResetFlinchLayer()
        {
            if (Brain is DogdayBrain dog) dog.ResetFlinch();
        }

        /// <summary>
        /// Only the exact string "true" opens the window; any other value closes it.
        /// </summary>
        public void ChangeWeaponDeadlyStateClientRpc(string value)
        {
            if (Brain is DelightBrain d) d.SetWeaponWindow(value == "true");
        }
        /// <summary>
        /// Only "exitSwing" and "exitDoor" act, and only for Delight.
        /// </summary>
        public void DoAnimationClientRpc(string value)
        {
            if (value == "exitSwing" && Brain is DelightBrain swing) swing.FinishWeaponSwing();
            if (value == "exitDoor" && Brain is DelightBrain door) door.FinishDoorKick();
        }
        public void PlayRandomWeaponSwingVoiceSound() => Brain.AnimationSound(nameof(PlayRandomWeaponSwingVoiceSound));
        public void PlayRandomWeaponSwing() => Brain.AnimationSound(nameof(PlayRandomWeaponSwing));
        public void PlayRandomWeaponImpactSound() => Brain.AnimationSound(nameof(PlayRandomWeaponImpactSound));
        /// <summary>
        /// FinishCapture acts only on the server during a capture.
        /// </summary>
        public void EndJumpscare() => (Brain as BoxyBrain)?.FinishCapture();
        /// <summary>
        /// The value 1 opens the arm window; any other value closes it.
        /// </summary>
        public void SetArmGrabCheck(int value) => (Brain as BoxyBrain)?.SetArmWindow(value == 1);
    }
}
