/*
 * Adds cosmetic road feel to a skateboard visual. Initialize requires exactly four wheel bindings,
 * and caches each wheel's rest position and its mesh vertices in the wheel's own space. Each
 * Present call restores rest positions, samples Perlin road noise under each wheel and fits a
 * small pitch, roll and lift to it. It smooths these through two chained filters, tilts and shifts
 * the visual root, seats each wheel on the support plane and places its shadow there. ResetMotion
 * clears the exposed body offset, angles and rolling texture, and hides the shadows.
 */
using System;
using UnityEngine;

namespace RaccoonHeist
{
    [DisallowMultipleComponent]
    public sealed class SkateRoadContact : MonoBehaviour
    {
        [Serializable]
        public sealed class WheelContact
        {
            public Transform Wheel;
            public MeshFilter Mesh;
            public Transform Shadow;
            /// <summary>
            /// These two fields are not serialized; Initialize fills them.
            /// </summary>
            [NonSerialized] public Vector3 RestPosition;
            [NonSerialized] public Vector3[] Vertices;
        }

        public Transform VisualRoot;
        public WheelContact[] Contacts;
        [Tooltip("Small deck/truck vibration in metres. Wheels remain seated on the support plane.")]
        [Range(0, .008f)] public float Roughness = .004f;
        [Range(0, 1.5f)] public float MaximumTilt = .7f;
        [Tooltip("Maximum cosmetic wheel travel, including the board's carving lean.")]
        [Range(.005f, .025f)] public float WheelTravel = .014f;
        public Vector3 BodyAngles { get; private set; }
        public float BodyOffset { get; private set; }
        public float RollingTexture { get; private set; }
        private Vector3 visualPosition;
        private Vector3 roadPose, bodyPose;
        private bool initialized;

        public bool Initialize()
        {
            if (initialized) return true;
            // Any bad binding disables the component, so Present stops retrying every frame.
            if (VisualRoot == null || Contacts == null || Contacts.Length != 4) return InvalidBindings();
            foreach (var contact in Contacts)
            {
                if (contact == null || contact.Wheel == null || contact.Mesh == null || contact.Mesh.sharedMesh == null ||
                    !contact.Mesh.sharedMesh.isReadable || contact.Shadow == null || !contact.Shadow.IsChildOf(VisualRoot) ||
                    !contact.Wheel.IsChildOf(VisualRoot)) return InvalidBindings();
                contact.RestPosition = contact.Wheel.localPosition;
                var vertices = contact.Mesh.sharedMesh.vertices;
                // Mesh-to-world combined with world-to-wheel puts the cached vertices in wheel
                // space, so Clearance can use them under any later wheel pose. The vertices array
                // read above is a copy, so the shared mesh is untouched.
                var meshToWheel = contact.Wheel.worldToLocalMatrix * contact.Mesh.transform.localToWorldMatrix;
                for (var i = 0; i < vertices.Length; i++) vertices[i] = meshToWheel.MultiplyPoint3x4(vertices[i]);
                contact.Vertices = vertices;
            }
            visualPosition = VisualRoot.localPosition;
            initialized = true;
            return true;
        }

        private bool InvalidBindings()
        {
            Debug.LogError("SkateRoadContact needs a visual root and four child wheels with readable meshes and contact shadows.", this);
            enabled = false;
            return false;
        }

        public void ResetMotion()
        {
            BodyAngles = roadPose = bodyPose = Vector3.zero;
            BodyOffset = RollingTexture = 0;
            RestorePositions();
            if (Contacts != null) foreach (var contact in Contacts) if (contact?.Shadow != null) contact.Shadow.gameObject.SetActive(false);
        }

        private void OnDisable() => ResetMotion();

        private void RestorePositions()
        {
            if (!initialized) return;
            VisualRoot.localPosition = visualPosition;
            foreach (var contact in Contacts) contact.Wheel.localPosition = contact.RestPosition;
        }

        public void Present(float dt, float speed, bool grounded, Vector3 groundPoint, Vector3 normal)
        {
            if (!enabled || !Initialize()) return;
            // Positions start from rest each frame, so the position offsets applied below do not
            // build up across frames.
            RestorePositions();
            // The step is capped at 50 ms so a long frame cannot overshoot the smoothing.
            dt = Mathf.Clamp(dt, 0, .05f);
            if (!grounded) { ResetMotion(); return; }
            normal.Normalize();
            // Road noise fades in between speeds 0.15 and 4; below 0.15 the wheels get no
            // roughness.
            var amount = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.15f, 4, speed));
            float average = 0, fore = 0, side = 0, forSq = 0, sideSq = 0, clearance = 0;
            foreach (var contact in Contacts)
            {
                var local = VisualRoot.InverseTransformPoint(contact.Wheel.position);
                var height = RoadHeight(contact.Wheel.position) * Roughness * amount;
                // These are least-squares slope sums, fitting wheel height against each wheel's
                // forward (z) and sideways (x) offset in the visual root.
                average += height; fore += height * local.z; forSq += local.z * local.z;
                side += height * local.x; sideSq += local.x * local.x;
                clearance += Clearance(contact, groundPoint, normal);
            }
            // With two wheels at z = 0.4 and height 0.002, and two at z = −0.4 and height −0.002,
            // fore = 0.0032 and forSq = 0.64. That gives atan(0.005) ≈ 0.29°, negated and within
            // the tilt clamp. The 0.001 floor keeps the division finite.
            var target = new Vector3(Mathf.Clamp(-Mathf.Atan(fore / Mathf.Max(.001f, forSq)) * Mathf.Rad2Deg, -MaximumTilt, MaximumTilt),
                average / Contacts.Length, Mathf.Clamp(Mathf.Atan(side / Mathf.Max(.001f, sideSq)) * Mathf.Rad2Deg, -MaximumTilt, MaximumTilt));
            // roadPose follows the target at rate 22/s, and bodyPose trails roadPose at 8/s. The
            // gap between them becomes BodyOffset and BodyAngles. The 1 − exp(−k·dt) factor keeps
            // the smoothing independent of frame rate.
            roadPose = Vector3.Lerp(roadPose, target, 1 - Mathf.Exp(-22 * dt));
            bodyPose = Vector3.Lerp(bodyPose, roadPose, 1 - Mathf.Exp(-8 * dt));
            BodyOffset = Mathf.Clamp(bodyPose.y - roadPose.y, -.006f, .006f);
            BodyAngles = new Vector3(bodyPose.x - roadPose.x, 0, bodyPose.z - roadPose.z) * .7f;
            // With Roughness 0.004 and a lift of 0.001, the texture is (0.4 + 0.25) × amount =
            // 0.65 × amount.
            RollingTexture = amount * Mathf.Clamp01(.4f + Mathf.Abs(target.y) / Mathf.Max(.0001f, Roughness));
            VisualRoot.localRotation *= Quaternion.Euler(roadPose.x, 0, roadPose.z);
            // The root moves along the normal by the negated mean clearance, limited to ±0.08, so
            // the wheels on average touch the plane; the smoothed noise lift is added on top.
            VisualRoot.position += normal * (Mathf.Clamp(-clearance / Contacts.Length, -.08f, .08f) + roadPose.y);
            foreach (var contact in Contacts)
            {
                // Each wheel is nudged toward a 0.5 mm gap above the plane, limited to
                // ±WheelTravel.
                var adjust = Mathf.Clamp(.0005f - Clearance(contact, groundPoint, normal), -WheelTravel, WheelTravel);
                contact.Wheel.position += normal * adjust;
                var shadow = contact.Shadow;
                var wheelPosition = contact.Wheel.position;
                // The shadow is the wheel position projected onto the ground plane, lifted 1 mm
                // off it and aligned to the board's forward direction within that plane.
                shadow.position = wheelPosition - normal * Vector3.Dot(wheelPosition - groundPoint, normal) + normal * .001f;
                shadow.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(VisualRoot.forward, normal), normal);
                shadow.gameObject.SetActive(true);
            }
        }

        private static float RoadHeight(Vector3 point)
        {
            var coarse = Mathf.PerlinNoise(point.x * 1.7f + 31.3f, point.z * 1.7f + 79.1f) * 2 - 1;
            var fine = Mathf.PerlinNoise(point.x * 5.1f + 113.7f, point.z * 5.1f + 17.9f) * 2 - 1;
            // Two noise octaves, each mapped to about −1..1, are mixed 72/28.
            return coarse * .72f + fine * .28f;
        }

        private static float Clearance(WheelContact contact, Vector3 point, Vector3 normal)
        {
            // Multiplying by the transpose of localToWorld turns the world normal into a vector
            // whose dot product with a wheel-space vertex equals that vertex's world offset along
            // the normal. The minimum is the wheel's lowest point relative to its origin, so a
            // negative clearance means the wheel sinks below the plane.
            var local = contact.Wheel.localToWorldMatrix.transpose.MultiplyVector(normal);
            var low = float.PositiveInfinity;
            foreach (var vertex in contact.Vertices) low = Mathf.Min(low, Vector3.Dot(vertex, local));
            return Vector3.Dot(contact.Wheel.position - point, normal) + low;
        }
    }
}
