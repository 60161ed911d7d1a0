/*
 * Places up to 49 cloud meshes on a window of 140-unit cells around the focus. Each cloud's
 * presence, mesh, width, rotation, in-cell offset and height come from hashes of its grid cell, so
 * a cell looks the same whenever it reappears. The constructor builds one child object, filter and
 * renderer per slot, all sharing one runtime material. Update repositions every slot on each call
 * and enables only the visible ones, and Dispose destroys the root and the material.
 */
#pragma warning disable 109

using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaccoonHeist
{
    /// A deterministic 7x7 grid of solid clouds that drifts with the wind
    /// around the focus; a hashed field decides per cell whether a cloud shows.
    internal sealed class WeatherClouds : IDisposable
    {
        const int Side = 7;
        /// <summary>
        /// The window reaches three cells each way. Clouds fade out between 360 and 450 units,
        /// which is inside that reach.
        /// </summary>
        const float Spacing = 140f;
        static readonly int LightColor = Shader.PropertyToID("_CloudLight");
        static readonly int ShadeColor = Shader.PropertyToID("_CloudShade");

        readonly GameObject root;
        readonly Mesh[] shapes;
        /// <summary>
        /// This is the widest mesh's x-size, so every shape is scaled toward the same target width.
        /// </summary>
        readonly float referenceWidth;
        readonly Material material;
        /// <summary>
        /// Slots are indexed by grid coordinates modulo 7. A cell keeps its slot while the window
        /// slides, and the cell that enters takes the slot of the one that left.
        /// </summary>
        readonly Transform[] clouds = new Transform[Side * Side];
        readonly MeshFilter[] filters = new MeshFilter[Side * Side];
        readonly MeshRenderer[] renderers = new MeshRenderer[Side * Side];

        internal WeatherClouds(Transform parent, Mesh[] meshes, Shader shader)
        {
            shapes = meshes;
            foreach (var mesh in meshes) referenceWidth = Mathf.Max(referenceWidth, mesh.bounds.size.x);
            root = new GameObject("Solid cloud field (runtime)") { hideFlags = HideFlags.DontSave };
            root.transform.SetParent(parent, false);
            material = new Material(shader) { name = "Solid clouds (runtime)", hideFlags = HideFlags.HideAndDontSave };
            for (var i = 0; i < clouds.Length; i++)
            {
                var cloud = new GameObject("Cloud " + i.ToString());
                cloud.transform.SetParent(root.transform, false);
                clouds[i] = cloud.transform;
                filters[i] = cloud.AddComponent<MeshFilter>();
                var renderer = cloud.AddComponent<MeshRenderer>();
                renderers[i] = renderer;
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = LightProbeUsage.Off;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
        }

        internal void Update(Vector3 focus, WeatherSample state, WeatherSettings settings, double seconds)
        {
            material.SetColor(LightColor, settings.CloudLight);
            material.SetColor(ShadeColor, settings.CloudShade);
            // Drift is the wind times 0.45 units per second, computed in double to keep precision
            // over long session times.
            var driftX = seconds * settings.Wind.x * 0.45;
            var driftZ = seconds * settings.Wind.y * 0.45;
            // The centre cell is found in the undrifted grid. For example, focus.x 300 with driftX
            // 20 gives floor(280/140) = 2.
            var cellX = (int)Math.Floor((focus.x - driftX) / Spacing);
            var cellZ = (int)Math.Floor((focus.z - driftZ) / Spacing);
            // A rising state.Cloud moves the threshold from the configured coverage toward 0.94.
            var threshold = Mathf.Lerp(settings.CloudCoverage, 0.94f, state.Cloud);
            for (var z = -3; z <= 3; z++)
                for (var x = -3; x <= 3; x++)
                {
                    var gridX = cellX + x;
                    var gridZ = cellZ + z;
                    // The positive modulo also maps negative cells; gridX -1 gives (-1 % 7 + 7) %
                    // 7 = 6.
                    var index = (gridX % Side + Side) % Side + (gridZ % Side + Side) % Side * Side;
                    // The uint cast keeps a negative z from filling the high 32 bits that hold x.
                    var seed = (long)gridX << 32 ^ (uint)gridZ;
                    var field = WeatherSample.Hash(seed, settings.Seed + 701);
                    // Presence ramps smoothly from 0 to 1 as the threshold goes from 0.12 below
                    // the cell's hash to 0.12 above it.
                    var presence = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(field - 0.12f, field + 0.12f, threshold));
                    // Each cloud is offset within its cell by 0.2 plus 0.6 times a hash, then
                    // shifted by the drift.
                    var worldX = (float)((gridX + 0.2 + WeatherSample.Hash(seed, 29) * 0.6) * Spacing + driftX);
                    var worldZ = (float)((gridZ + 0.2 + WeatherSample.Hash(seed, 83) * 0.6) * Spacing + driftZ);
                    var distance = Vector2.Distance(new Vector2(worldX, worldZ), new Vector2(focus.x, focus.z));
                    presence *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(360f, 450f, distance));
                    var cloudRenderer = renderers[index];
                    cloudRenderer.enabled = settings.Enabled && presence > 0.001f;
                    if (!cloudRenderer.enabled) continue;
                    // Min keeps the index at or below the last shape.
                    var shapeIndex = Mathf.Min(shapes.Length - 1, (int)(WeatherSample.Hash(seed, 191) * shapes.Length));
                    var shape = shapes[shapeIndex];
                    if (filters[index].sharedMesh != shape) filters[index].sharedMesh = shape;
                    var width = Mathf.Lerp(45f, 85f, WeatherSample.Hash(seed, 139)) * Mathf.Lerp(1f, 1.35f, state.Cloud);
                    // Width is divided by the reference width and scaled by presence, so clouds
                    // grow in and out. A width of 60 on a 120 reference at presence 0.5 gives
                    // 0.25.
                    var uniform = width / Mathf.Max(referenceWidth, 0.1f) * presence;
                    var scale = new Vector3(uniform, uniform * Mathf.Lerp(0.85f, 1.25f, field), uniform);
                    var rotation = Quaternion.Euler(0f, WeatherSample.Hash(seed, 61) * 360f, 0f);
                    // A heavier cloud state lowers clouds by up to 12 units.
                    var height = settings.CloudHeight + WeatherSample.Hash(seed, 47) * 38f - state.Cloud * 12f;
                    // Subtracting the rotated, scaled mesh centre puts the mesh's visual centre,
                    // not its pivot, on the hashed point.
                    clouds[index].SetPositionAndRotation(new Vector3(worldX, height, worldZ) - rotation * Vector3.Scale(shape.bounds.center, scale), rotation);
                    clouds[index].localScale = scale;
                }
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(root);
            UnityEngine.Object.Destroy(material);
        }
    }
}
