/*
 * Gives a solid collider a constant velocity and reports the height of its visible tread pieces.
 * GetVelocity turns the local velocity into a world velocity lying in a given support plane.
 * TryGetTreadContact reads local-space mesh particles once per frame and returns the highest tread
 * top under a point.
 */
using UnityEngine;

namespace RaccoonHeist
{
    [DisallowMultipleComponent, RequireComponent(typeof(Collider))]
    public sealed class RaccoonSurfaceMotion : MonoBehaviour
    {
        [SerializeField] private Vector3 localVelocity = new Vector3(0, 0, -0.4f);
        [SerializeField] private ParticleSystem visualSteps;
        private ParticleSystem.Particle[] particles;
        private Bounds treadBounds;
        private int particleCount;
        private int sampledFrame = -1;

        private void Awake()
        { if (GetComponent<Collider>().isTrigger) { Debug.LogError("RaccoonSurfaceMotion requires a solid support collider.", this); enabled = false; }
            if (visualSteps == null) return; var renderer = visualSteps.GetComponent<ParticleSystemRenderer>();
            if (visualSteps.main.simulationSpace != ParticleSystemSimulationSpace.Local || renderer == null || renderer.mesh == null)
            { Debug.LogError("Surface tread contacts require local-space mesh particles.", this); visualSteps = null; return; }
            particles = new ParticleSystem.Particle[visualSteps.main.maxParticles]; treadBounds = renderer.mesh.bounds;
        }
        public Vector3 GetVelocity(Vector3 supportNormal)
        { if (!isActiveAndEnabled) return Vector3.zero;
            Vector3 world = Vector3.ProjectOnPlane(transform.TransformVector(localVelocity), Vector3.up);
            // y is chosen so the velocity lies in the support plane: y = -h·n / n.y, with n.y
            // floored at 0.1. A flat normal gives y = 0. A normal of (0.6, 0.8, 0) with h = (1, 0,
            // 0) gives y = -0.75.
            world.y = -Vector3.Dot(world, supportNormal) / Mathf.Max(0.1f, supportNormal.y); return world;
        }
        public bool TryGetTreadContact(Vector3 worldPoint, out Vector3 contact)
        { contact = worldPoint; if (!isActiveAndEnabled || visualSteps == null || particles == null) return false;
            // Particles are read once per frame, and later calls in the same frame reuse them.
            if (sampledFrame != Time.frameCount) { particleCount = visualSteps.GetParticles(particles); sampledFrame = Time.frameCount; }
            Vector3 point = visualSteps.transform.InverseTransformPoint(worldPoint); float highest = float.NegativeInfinity;
            for (int i = 0; i < particleCount; i++)
            { Vector3 position = particles[i].position; float size = particles[i].GetCurrentSize(visualSteps);
                // Each footprint is the mesh bounds scaled by the particle's size around its
                // position, in the system's local space. Only pieces whose top is within 0.35 of
                // the point vertically count, and the highest top wins.
                Vector3 low = position + treadBounds.min * size, high = position + treadBounds.max * size;
                if (point.x < low.x || point.x > high.x || point.z < low.z || point.z > high.z || Mathf.Abs(high.y - point.y) > 0.35f) continue;
                highest = Mathf.Max(highest, high.y);
            }
            if (float.IsNegativeInfinity(highest)) return false; point.y = highest; contact = visualSteps.transform.TransformPoint(point); return true;
        }
    }
}
