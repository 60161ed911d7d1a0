/*
 * Applies a braced firing pose to a four-legged rig after its animation: it shifts and pitches the
 * body by Brace and Recoil, pitches the head, jaw and tail about the root's right axis, then moves
 * each paw toward an offset rest position, sets it onto ground found by a short downward raycast
 * and bends the leg to reach it with clamped CCD. Apply first records the animated paw positions
 * and rotations, because the body changes move the paws; these are the blend start and the paw
 * orientation restored after solving. TryResolveGround and SupportHeight supply each leg's ground
 * contact and sole lift.
 */
using System;
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>
    /// Braced firing pose for the menu model, applied after its animation has run: lowers and
    /// tilts the body, head, jaw and tail, then plants each paw on the ground below its braced
    /// position with a short CCD solve through the leg joints.
    /// </summary>
    [Serializable]
    public sealed class MenuFiringPose
    {
        [Serializable]
        public sealed class Leg
        {
            /// <summary>
            /// Joints from hip to paw; RestPaw is in root-local space.
            /// </summary>
            public Transform Upper, Middle, Lower, Paw;
            public Vector3 RestPaw;
            public float SoleHeight;
            public RaccoonRig.SoleSupport[] SoleSupports;
        }

        public Transform Visual, Head, Jaw;
        public Transform[] Tail = Array.Empty<Transform>();
        public Leg[] Legs = Array.Empty<Leg>();
        [Range(0f, 1f)] public float Brace = 1f;
        [Range(0f, 2f)] public float Recoil = 0.65f;
        public bool Enabled;
        public LayerMask GroundLayers = ~0;
        public float SoleMargin = 0.002f;
        public RaccoonGroundGeometry GroundGeometry;

        /// <summary>
        /// At most 32 hits are examined per raycast.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[32];
        readonly Vector3[] paws = new Vector3[4];
        readonly Quaternion[] rotations = new Quaternion[4];

        public void Apply(Transform root, Vector3 direction)
        {
            if (!Enabled || Visual == null || Head == null || Legs.Length != 4) return;
            // Eased blend weight: Brace 0.5 gives 0.5, and 0.25 gives about 0.16.
            float weight = Mathf.SmoothStep(0f, 1f, Brace);
            for (int i = 0; i < 4; i++)
            {
                // A missing paw abandons the whole pose before any transform has been changed.
                if (Legs[i]?.Paw == null) return;
                paws[i] = Legs[i].Paw.position;
                rotations[i] = Legs[i].Paw.rotation;
            }
            // At full brace the body drops 5.5 cm and shifts 0.008 × Recoil against the firing
            // direction.
            Visual.localPosition += Vector3.down * (0.055f * weight) + root.InverseTransformDirection(-direction * (0.008f * Recoil));
            Visual.rotation = Quaternion.AngleAxis(12f * weight - 1.4f * Recoil, root.right) * Visual.rotation;
            Head.rotation = Quaternion.AngleAxis(-7f * weight + Recoil, root.right) * Head.rotation;
            if (Jaw != null) Jaw.rotation = Quaternion.AngleAxis(22f * weight, root.right) * Jaw.rotation;
            // The first tail segment pitches 48 degrees at full brace and each later one 7.
            for (int i = 0; i < Tail.Length; i++) if (Tail[i] != null) Tail[i].rotation = Quaternion.AngleAxis((i == 0 ? 48f : 7f) * weight, root.right) * Tail[i].rotation;

            // Plant each paw on the nearest walkable ground below its braced position.
            for (int i = 0; i < 4; i++)
            {
                var leg = Legs[i];
                Vector3 rest = leg.RestPaw;
                // Even indices move outward to −x and odd ones to +x; legs 0 and 1 spread 5.5 cm
                // and move 11.5 cm forward, legs 2 and 3 spread 3.5 cm and move 6 cm back.
                rest.x += (i % 2 == 0 ? -1f : 1f) * (i < 2 ? 0.055f : 0.035f);
                rest.z += i < 2 ? 0.115f : -0.06f;
                Vector3 target = Vector3.Lerp(paws[i], root.TransformPoint(rest), weight);
                Quaternion support = rotations[i];
                if (weight > 0.001f && TryResolveGround(root, target, out RaycastHit hit))
                {
                    // Tilts the paw toward the surface normal in proportion to the weight.
                    support = Quaternion.Slerp(support, Quaternion.FromToRotation(Vector3.up, hit.normal) * support, weight);
                    leg.Paw.rotation = support;
                    // Lift the paw so its lowest sole point clears the surface.
                    float lift = SupportHeight(leg, hit.normal);
                    target.y = Mathf.Lerp(target.y, hit.point.y + lift, weight);
                }
                // Authored local rotations are saved before solving so each clamp stays centred on
                // the pre-solve pose.
                var boneRotations = new Quaternion[3] { leg.Upper.localRotation, leg.Middle.localRotation, leg.Lower.localRotation };
                // Stops after 16 passes or once the paw is within 0.5 mm of the target.
                for (int iteration = 0; iteration < 16 && (leg.Paw.position - target).sqrMagnitude > 0.00000025f; iteration++)
                {
                    // CCD passes from the lowest joint up, each clamped around its authored rotation.
                    Aim(leg.Lower, leg.Paw, target, boneRotations[2], 65f);
                    Aim(leg.Middle, leg.Paw, target, boneRotations[1], 55f);
                    Aim(leg.Upper, leg.Paw, target, boneRotations[0], 45f);
                }
                // Bending the joints rotated the paw, so its chosen orientation is set again.
                leg.Paw.rotation = support;
            }
        }

        /// <summary>
        /// Finds the lowest sole point along the normal relative to the paw pivot and returns the
        /// vertical lift that keeps it SoleMargin above the surface. A point 0.02 below the pivot
        /// on flat ground gives 0.022; the division raises the lift on slopes, capped at normal.y
        /// 0.55. Without sole points, SoleHeight is used, with a minimum of 0.022.
        /// </summary>
        float SupportHeight(Leg leg, Vector3 normal)
        {
            float height = float.PositiveInfinity;
            if (leg.SoleSupports != null) foreach (var support in leg.SoleSupports)
            {
                if (support.bone == null || support.localPoints == null) continue;
                Matrix4x4 matrix = support.bone.localToWorldMatrix;
                foreach (var point in support.localPoints) height = Mathf.Min(height, Vector3.Dot(normal, matrix.MultiplyPoint3x4(point) - leg.Paw.position));
            }
            return float.IsPositiveInfinity(height) ? Mathf.Max(0.022f, leg.SoleHeight) : Mathf.Max(0f, SoleMargin - height) / Mathf.Max(0.55f, normal.y);
        }

        bool TryResolveGround(Transform root, Vector3 position, out RaycastHit nearest)
        {
            // The ray starts 0.32 above the target and runs 0.7, so surfaces from 0.32 above to
            // 0.38 below are found.
            int count = Physics.RaycastNonAlloc(position + Vector3.up * 0.32f, Vector3.down, hits, 0.7f, GroundLayers, QueryTriggerInteraction.Ignore);
            nearest = default;
            float distance = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                var candidate = hits[i];
                // Ignores the rig's own colliders and anything from another scene.
                if (candidate.collider.transform.IsChildOf(root) || candidate.collider.gameObject.scene != root.gameObject.scene) continue;
                if (GroundGeometry != null && !GroundGeometry.TryResolveContact(ref candidate)) continue;
                // Rejects slopes steeper than about 57 degrees and keeps the closest remaining
                // hit.
                if (candidate.normal.y < 0.55f || candidate.distance >= distance) continue;
                nearest = candidate; distance = candidate.distance;
            }
            return distance < float.MaxValue;
        }

        /// <summary>
        /// Rotates the joint so the tip points at the target, then limits its local rotation to
        /// limit degrees from the authored pose; near-zero vectors are skipped.
        /// </summary>
        static void Aim(Transform joint, Transform tip, Vector3 target, Quaternion authored, float limit)
        {
            Vector3 current = tip.position - joint.position, desired = target - joint.position;
            if (current.sqrMagnitude < 0.000001f || desired.sqrMagnitude < 0.000001f) return;
            joint.rotation = Quaternion.FromToRotation(current, desired) * joint.rotation;
            joint.localRotation = Quaternion.RotateTowards(authored, joint.localRotation, limit);
        }
    }
}
