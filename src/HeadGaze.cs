using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace DaltaNex
{
    // Postures vivantes : tourner la tête (os réel) vers une cible, à vitesse
    // bornée, par-dessus l'animation.
    internal sealed class HeadGaze
    {
        private readonly Transform bone;
        private Quaternion animatedLocal;
        private Quaternion writtenLocal;
        private bool applied;
        private float yaw;
        private float pitch;

        // Offset brut ajouté au pitch (en degrés, signé).
        internal float ExtraPitch;

        internal HeadGaze(Transform bone)
        {
            this.bone = bone;
        }

        internal Transform Bone { get { return bone; } }

        // État courant de regard, en degrés signés.
        internal float Yaw { get { return yaw; } }
        internal float Pitch { get { return pitch; } }

        // Os-tête d'un rig Quareria, sans supposer son squelette : noms exacts
        // d'abord, puis le plus court os contenant « head » hors mâchoire, côtés,
        // IK, oreille ou œil.
        internal static Transform Find(Transform root, out string how)
        {
            // Inactive bones are included in the search.
            Transform[] bones = root.GetComponentsInChildren<Transform>(true);
            // The exact names are tried in this order. The first name present wins, even if bones
            // match later names.
            foreach (string name in new string[] { "JNT_Head", "head_JNT", "Head", "head" })
                for (int i = 0; i < bones.Length; i++)
                    if (bones[i].name == name) { how = "nom exact " + name; return bones[i]; }

            Transform best = null;
            for (int i = 0; i < bones.Length; i++)
            {
                string boneName = bones[i].name;
                // Case-insensitive substring matches. Any excluded fragment rejects the bone, the
                // shortest name wins, and on a tie the first found stays.
                if (boneName.IndexOf("head", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                bool excluded = false;
                for (int k = 0; k < NotHead.Length && !excluded; k++)
                    excluded = boneName.IndexOf(NotHead[k], System.StringComparison.OrdinalIgnoreCase) >= 0;
                if (excluded) continue;
                if (!best || boneName.Length < best.name.Length) best = bones[i];
            }
            how = best ? "repli sur « " + best.name + " »" : "aucun os";
            return best;
        }

        private static readonly string[] NotHead = { "tweak", "end", "fore", "jaw",
            "_lf", "_rt", "lf_", "rt_", "top", "_ik", "eye", "ear" };

        // Si l'os n'a pas bougé depuis sa propre écriture, l'orientation animée
        // est d'abord restaurée.
        internal void Apply(Transform body, bool hasTarget, Vector3 targetPoint,
                            float yawMax, float pitchMax, float turnSpeed, float dt)
        {
            // The animated pose is restored only when nothing else has rewritten the bone since
            // the last write. This stops the gaze rotation from stacking frame after frame, while
            // a pose the animator set this frame is kept.
            if (applied && bone.localRotation == writtenLocal)
                bone.localRotation = animatedLocal;
            applied = false;

            float wantedYaw = 0f;
            float wantedPitch = 0f;
            if (hasTarget)
            {
                Vector3 dir = body.InverseTransformDirection(targetPoint - bone.position);
                float horiz = Mathf.Sqrt(dir.x * dir.x + dir.z * dir.z);
                // A target almost straight above or below (under 0.05 m horizontally) or more than
                // 100° to the side sends the head back to neutral instead of clamping.
                if (horiz > 0.05f)
                {
                    float angle = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                    if (Mathf.Abs(angle) <= 100f)
                    {
                        wantedYaw = Mathf.Clamp(angle, -yawMax, yawMax);
                        // Negating y makes the pitch positive when the target is below the bone.
                        wantedPitch = Mathf.Clamp(Mathf.Atan2(-dir.y, horiz) * Mathf.Rad2Deg,
                                                  -pitchMax, pitchMax);
                    }
                }
            }
            // turnSpeed is in degrees per second. A negative value becomes zero and freezes the
            // head.
            float step = Mathf.Max(0f, turnSpeed) * dt;
            yaw = Mathf.MoveTowards(yaw, wantedYaw, step);
            pitch = Mathf.MoveTowards(pitch, wantedPitch, step);

            // ExtraPitch s'ajoute tel quel après le contrôleur. Quand elle vaut 0,
            // le résultat est celui du contrôleur seul.
            float pitchTotal = pitch + ExtraPitch;
            // A near-zero total leaves the bone untouched and applied false, so the next frame
            // restores nothing.
            if (Mathf.Abs(yaw) < 0.01f && Mathf.Abs(pitchTotal) < 0.01f) return;
            animatedLocal = bone.localRotation;
            // Rotations are about the body's up and right axes, applied on top of the bone's
            // current world rotation.
            bone.rotation = Quaternion.AngleAxis(yaw, body.up) *
                            Quaternion.AngleAxis(pitchTotal, body.right) * bone.rotation;
            writtenLocal = bone.localRotation;
            applied = true;
        }
    }
}
