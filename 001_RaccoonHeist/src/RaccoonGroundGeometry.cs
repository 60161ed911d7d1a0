/*
 * Corrects where a walking contact lands when the cast hits a box collider standing in for an
 * imported floor mesh. When the box's MeshFilter mesh matches a stored surface, a ray is cast
 * straight down from just above the hit onto that surface's stored triangles. The nearest walkable
 * triangle inside the correction band replaces the contact point and normal.
 */
using System;
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>
    /// Makes the walking capsule bear the imported floor whose triangles the player sees.
    /// </summary>
    public sealed class RaccoonGroundGeometry : ScriptableObject
    {
        /// <summary>
        /// Copy of one floor mesh's triangles, stored in the local space of the MeshFilter that
        /// shows it.
        /// </summary>
        [Serializable]
        public sealed class Surface
        {
            /// <summary>
            /// Matched by reference against the box's MeshFilter sharedMesh.
            /// </summary>
            public Mesh mesh;
            public Vector3[] vertices;
            /// <summary>
            /// Read three indices at a time; any leftover one or two indices are skipped.
            /// </summary>
            public int[] triangles;
        }

        [SerializeField]
        private Surface[] surfaces = new Surface[0];

        /// <summary>
        /// Sets the height of the cast origin above the proxy hit and half the length of the search
        /// band.
        /// </summary>
        [Tooltip("Maximum difference between the collision proxy and visible floor, in world metres.")]
        [SerializeField, Range(0.01f, 0.2f)]
        private float maximumCorrection = 0.12f;

        /// <summary>
        /// Returns true when the contact is kept or corrected, and false when the proxy matches a
        /// surface but no walkable triangle lies within the band.
        /// </summary>
        public bool TryResolveContact(ref RaycastHit hit)
        {
            if (!(hit.collider is BoxCollider box) ||
                !box.TryGetComponent(out MeshFilter proxyMesh))
            {
                // Other colliders keep their original contact.
                return true;
            }

            Surface candidate = null;
            foreach (var surface in surfaces)
            {
                if (surface.mesh == proxyMesh.sharedMesh)
                {
                    candidate = surface;
                    break;
                }
            }
            // A box whose mesh matches no stored surface keeps its contact.
            if (candidate == null) return true;

            // Cast straight down from just above the proxy contact onto the
            // visible triangles and keep the nearest walkable one.
            Vector3 worldOrigin = hit.point + Vector3.up * maximumCorrection;
            var toLocal = proxyMesh.transform.worldToLocalMatrix;
            Vector3 origin = toLocal.MultiplyPoint3x4(worldOrigin);
            Vector3 direction = toLocal.MultiplyVector(Vector3.down);
            // The transpose of worldToLocal carries local face normals to world space without
            // distortion from non-uniform scale.
            var normalToWorld = toLocal.transpose;

            // With the default 0.12, hits up to 0.24 below the origin are accepted, so the visible
            // floor may sit up to 0.12 above or below the proxy point.
            float nearest = maximumCorrection * 2f;
            Vector3 worldNormal = Vector3.up;
            bool found = false;
            for (int i = 0; i + 2 < candidate.triangles.Length; i += 3)
            {
                Vector3 a = candidate.vertices[candidate.triangles[i]];
                Vector3 edgeOne = candidate.vertices[candidate.triangles[i + 1]] - a;
                Vector3 edgeTwo = candidate.vertices[candidate.triangles[i + 2]] - a;
                Vector3 h = Vector3.Cross(direction, edgeTwo);
                float determinant = Vector3.Dot(edgeOne, h);
                // A near-zero determinant means the ray runs parallel to the triangle's plane.
                if (Mathf.Abs(determinant) < 1e-07f) continue;

                float inverse = 1f / determinant;
                Vector3 toOrigin = origin - a;
                float u = Vector3.Dot(toOrigin, h) * inverse;
                // u and v are barycentric coordinates; the point lies inside the triangle only
                // when u ≥ 0, v ≥ 0 and u + v ≤ 1.
                if (u < 0f || u > 1f) continue;

                Vector3 q = Vector3.Cross(toOrigin, edgeOne);
                float v = Vector3.Dot(direction, q) * inverse;
                if (v < 0f || u + v > 1f) continue;

                float distance = Vector3.Dot(edgeTwo, q) * inverse;
                // A negative distance means the triangle lies above the origin.
                if (distance < 0f || distance > nearest) continue;

                Vector3 candidateNormal = normalToWorld.MultiplyVector(Vector3.Cross(edgeOne, edgeTwo)).normalized;
                // Faces whose normal has y below 0.55 (steeper than about 57°) count as
                // unwalkable.
                if (candidateNormal.y < 0.55f) continue;

                nearest = distance;
                worldNormal = candidateNormal;
                found = true;
            }
            if (!found) return false;

            hit.point = worldOrigin + Vector3.down * nearest;
            hit.normal = worldNormal;
            // With the default band, a floor 0.05 below the proxy point gives nearest 0.17, so the
            // distance grows by 0.05.
            hit.distance += nearest - maximumCorrection;
            return true;
        }
    }
}
