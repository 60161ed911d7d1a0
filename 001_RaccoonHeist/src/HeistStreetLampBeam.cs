/*
 * Draws a cone-shaped light beam that follows a spot light. The constructor builds a hidden object
 * holding a generated unit cone mesh and a material loaded from Resources, and leaves it disabled.
 * Each Present call decides whether the beam shows, then fits the cone to the light's pose, range
 * and spot angle and pushes a per-renderer color through a property block. Dispose hides the beam
 * and destroys both the object and the mesh it owns.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaccoonHeist
{
    public sealed class HeistStreetLampBeam : IDisposable
    {
        /// <summary>
        /// The property ID is looked up once and shared, so Present does no string lookup per call.
        /// </summary>
        private static readonly int BeamColor = Shader.PropertyToID("_BeamColor");
        private readonly GameObject root;
        private readonly Mesh mesh;
        private readonly MeshRenderer renderer;
        private readonly MaterialPropertyBlock properties = new();

        public HeistStreetLampBeam(Transform parent)
        {
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes. The
            // parent only supplies a layer; the beam is not parented to it.
            root = new GameObject("Streetlamp beam") { hideFlags = HideFlags.HideAndDontSave, layer = parent.gameObject.layer };
            mesh = CreateMesh();
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Resources.Load<Material>("StreetlampBeam");
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            renderer.allowOcclusionWhenDynamic = false;
            // The beam stays hidden until Present finds a usable light.
            renderer.enabled = false;
        }

        public void Present(Light light, bool visible, float opacity)
        {
            if (renderer == null) return;
            renderer.enabled = visible && opacity > 0 && light != null && light.enabled && renderer.sharedMaterial != null;
            if (!renderer.enabled) return;
            var range = light.range;
            // This is the cone's base radius from half the spot angle: a 60° spot with range 10
            // gives 10 × tan 30° ≈ 5.77. The mesh has its apex at the origin and a base of radius
            // 1 at z = 1, so the scale below stretches it over the light's cone.
            var radius = range * Mathf.Tan(light.spotAngle * Mathf.Deg2Rad * .5f);
            root.transform.SetPositionAndRotation(light.transform.position, light.transform.rotation);
            root.transform.localScale = new Vector3(radius, radius, range);
            // Brightness falls with range squared (divisor at least 1) and is clamped to 0..2. For
            // example, intensity 20 at range 10 gives 20 / 70 ≈ 0.29, which then scales the
            // opacity into alpha.
            var intensity = Mathf.Clamp(light.intensity / Mathf.Max(1, range * range * .7f), 0, 2);
            var color = light.color.linear;
            color.a = Mathf.Clamp01(opacity) * intensity;
            properties.SetColor(BeamColor, color);
            renderer.SetPropertyBlock(properties);
        }

        public void Hide()
        {
            if (renderer != null) renderer.enabled = false;
        }

        private static Mesh CreateMesh()
        {
            const int sides = 48;
            var vertices = new Vector3[sides + 2];
            // Each side gets two triangles: one to the apex (vertex 0) and one to the cap centre
            // (vertex 1), wound in opposite directions.
            var triangles = new int[sides * 3 * 2];
            vertices[1] = Vector3.forward;
            for (var i = 0; i < sides; i++)
            {
                var angle = i * Mathf.PI * 2 / sides;
                vertices[i + 2] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 1);
                // This wraps the last side back to the first rim vertex at index 2.
                var next = (i + 1) % sides + 2;
                var offset = i * 6;
                triangles[offset] = 0; triangles[offset + 1] = next; triangles[offset + 2] = i + 2;
                triangles[offset + 3] = 1; triangles[offset + 4] = i + 2; triangles[offset + 5] = next;
            }
            var result = new Mesh { name = "Streetlamp beam volume", hideFlags = HideFlags.HideAndDontSave };
            result.vertices = vertices;
            result.triangles = triangles;
            result.RecalculateBounds();
            // Passing true frees the CPU-side copy, so this mesh can no longer be read or edited
            // from script.
            result.UploadMeshData(true);
            return result;
        }

        public void Dispose()
        {
            Hide();
            // Deferred Destroy is used during play, and DestroyImmediate in edit mode.
            if (Application.isPlaying) { UnityEngine.Object.Destroy(root); UnityEngine.Object.Destroy(mesh); }
            else { UnityEngine.Object.DestroyImmediate(root); UnityEngine.Object.DestroyImmediate(mesh); }
        }
    }
}
