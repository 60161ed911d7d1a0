/*
 * Gives each raccoon, vehicle and ride view a wetness "coat", judges how open each one is to the
 * sky with upward raycasts, and writes the wetness into a shader vector through material property
 * blocks. Update walks the session's views and hands each root to Present. Present builds or
 * reuses the coat, spends the shared per-call ray budget on sky samples, eases wetness toward its
 * target, and writes to renderers only when the value changed. Coats not presented during the
 * current frame are zeroed and dropped at the end of Update, and Clear resets every coat at once.
 */
#pragma warning disable 109

using System.Collections.Generic;
using Quantum;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaccoonHeist
{
    /// The coats and their open-sky test, limited to a few rays per frame.
    internal sealed class WeatherActors
    {
        /// <summary>
        /// Only renderers with a shared material that declares this property become coat surfaces.
        /// </summary>
        static readonly int FilmId = Shader.PropertyToID("_WeatherActor");
        /// <summary>
        /// Per-root state. Exposure is the last sky fraction (0, 1/3, 2/3 or 1), SampleIn is the
        /// seconds until the next sample, and Seen is the frame of the last Present. AppliedWet
        /// starts at -1, so the first Present always writes.
        /// </summary>
        sealed class Coat
        {
            internal Renderer[] Surfaces;
            internal Renderer AlternateSkin;
            internal float Wet;
            internal float Exposure;
            internal float SampleIn;
            internal bool Sampled;
            internal int Seen;
            internal float AppliedWet = -1f;
        }
        readonly Dictionary<Transform, Coat> coats = new Dictionary<Transform, Coat>();
        /// <summary>
        /// Roots are gathered here and removed after enumeration, because removing from the
        /// dictionary inside its foreach would throw.
        /// </summary>
        readonly List<Transform> expired = new List<Transform>();
        /// <summary>
        /// Reused buffer for the non-allocating raycasts in Sky.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[16];
        readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        /// <summary>
        /// rayBudget is refilled on every Update. nextVehicle and nextRide rotate where the vehicle
        /// and ride loops start, so a different view is first in line for a sample on each call.
        /// </summary>
        int rayBudget, nextVehicle, nextRide;

        /// <summary>
        /// Returns 0 for any transform without a coat, including one expired in the last Update.
        /// </summary>
        internal float Wetness(Transform actor) => coats.TryGetValue(actor, out var coat) ? coat.Wet : 0f;

        /// <summary>
        /// Returns the renderer that a vehicle or ride drew for this raccoon in the last Update, or
        /// else the raccoon's own visual renderer.
        /// </summary>
        internal Renderer VisibleSkin(QuantumRaccoonView player)
        {
            return coats.TryGetValue(player.transform, out var coat) && coat.AlternateSkin != null ? coat.AlternateSkin : player.VisualRenderer;
        }

        internal void Update(HeistSession session, WeatherSample weather, WeatherSettings settings, Vector3 focus, int shelterMask, float dt)
        {
            // Six rays per call allow at most two three-ray samples across all actors. Raccoons
            // are presented first, so they draw on the budget before vehicles and rides.
            rayBudget = 6;
            // This is null without a runner or game, and then each raccoon keeps its own renderer.
            var predicted = session.Runner?.Game?.Frames.Predicted;
            foreach (var player in session.RaccoonViews)
            {
                if (player == null) continue;
                var skin = player.VisualRenderer;
                // The ride loop runs after the vehicle loop, so a matching ride replaces a
                // vehicle's occupant skin. A null OccupantSkin falls back to the current skin.
                if (predicted != null && predicted.TryGet<HeistRaccoon>(player.EntityRef, out var record))
                {
                    foreach (var vehicle in session.VehicleViews)
                        if (vehicle != null && vehicle.EntityRef == record.Vehicle) { skin = vehicle.OccupantSkin(player.EntityRef) ?? skin; break; }
                    foreach (var ride in session.RideViews)
                        if (ride != null && ride.EntityRef == record.Ride) { skin = ride.RiderSkin; break; }
                }
                Present(player.transform, skin, false, weather, settings, focus, shelterMask, dt);
            }
            // The start index shifts each call. For example, with 3 vehicles and nextVehicle at 1,
            // the order is 1, 2, 0.
            for (var i = 0; i < session.VehicleViews.Count; i++)
            {
                var vehicle = session.VehicleViews[(i + nextVehicle) % session.VehicleViews.Count];
                if (vehicle != null) Present(vehicle.transform, null, true, weather, settings, focus, shelterMask, dt);
            }
            for (var i = 0; i < session.RideViews.Count; i++)
            {
                var ride = session.RideViews[(i + nextRide) % session.RideViews.Count];
                if (ride != null) Present(ride.transform, null, true, weather, settings, focus, shelterMask, dt);
            }
            // Max(1, …) keeps the modulo defined when a list is empty.
            nextVehicle = (nextVehicle + 1) % Mathf.Max(1, session.VehicleViews.Count);
            nextRide = (nextRide + 1) % Mathf.Max(1, session.RideViews.Count);
            expired.Clear();
            // A root that was destroyed, or that was not presented this frame, expires.
            foreach (var entry in coats)
                if (entry.Key == null || entry.Value.Seen != Time.frameCount) expired.Add(entry.Key);
            foreach (var root in expired)
            {
                Clear(coats[root]);
                coats.Remove(root);
            }
        }

        void Present(Transform root, Renderer skin, bool rigidOnly, WeatherSample weather, WeatherSettings settings, Vector3 focus, int mask, float dt)
        {
            // On first sight, the coat collects every mesh or skinned renderer under the root that
            // carries the film property, inactive ones included. Skinned ones are skipped when
            // rigidOnly is set. The list is kept for the coat's lifetime.
            if (!coats.TryGetValue(root, out var coat))
            {
                var surfaces = new List<Renderer>();
                foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer) continue;
                    if (rigidOnly && renderer is SkinnedMeshRenderer) continue;
                    foreach (var material in renderer.sharedMaterials)
                        if (material != null && material.HasProperty(FilmId)) { surfaces.Add(renderer); break; }
                }
                coat = new Coat { Surfaces = surfaces.ToArray() };
                coats.Add(root, coat);
            }
            coat.Seen = Time.frameCount;
            // A skin under this root counts as part of the root. Only a renderer from outside it
            // is kept as the alternate.
            var alternate = skin != null && !skin.transform.IsChildOf(root) ? skin : null;
            // On a change, the old alternate is zeroed unless another coat still holds it.
            // AppliedWet is then reset to force a write to the new one.
            if (coat.AlternateSkin != alternate)
            {
                ReleaseSkin(coat.AlternateSkin, coat);
                coat.AlternateSkin = alternate;
                coat.AppliedWet = -1f;
            }
            // The countdown runs every frame. A sample waits for the first frame with enough
            // budget, with weather enabled, and with the root within 80 units of the focus
            // (compared squared).
            coat.SampleIn -= dt;
            if (settings.Enabled && coat.SampleIn <= 0f && rayBudget >= 3 && (root.position - focus).sqrMagnitude < 80f * 80f)
            {
                // Without a skin, the bounds grow from a zero box at the root over every enabled,
                // active surface.
                var bounds = skin != null ? skin.bounds : new Bounds(root.position, Vector3.zero);
                if (skin == null)
                    foreach (var surface in coat.Surfaces)
                        if (surface != null && surface.enabled && surface.gameObject.activeInHierarchy) bounds.Encapsulate(surface.bounds);
                // Rays start 0.04 above the top of the bounds. The side rays sit 55% of the
                // half-width out, clamped to 0.12–0.45; a half-width of 0.4 gives 0.22.
                var c = bounds.center + Vector3.up * (bounds.extents.y + 0.04f);
                var spread = Mathf.Clamp(bounds.extents.x * 0.55f, 0.12f, 0.45f);
                // Each blocked ray removes a third, so one blocked ray gives 2/3.
                coat.Exposure = (Sky(c, root, mask) + Sky(c + Vector3.right * spread, root, mask) + Sky(c - Vector3.right * spread, root, mask)) / 3f;
                rayBudget -= 3;
                coat.SampleIn = 0.25f;
                // The first sample snaps Wet to the weather's wetness times exposure instead of
                // easing up from zero.
                if (!coat.Sampled) { coat.Wet = weather.Wetness * coat.Exposure; coat.Sampled = true; }
            }
            if (!settings.Enabled) coat.Wet = 0f;
            else if (coat.Sampled)
            {
                // With rain, the target is the exposure, so a fully covered actor dries even while
                // it rains.
                var targetWet = weather.Rain > 0.01f ? coat.Exposure : 0f;
                // Wetting moves at max(0.15, rain)/8 per second, so rain 0.4 gives 0.05, or 20
                // seconds from dry to fully wet. Drying from fully wet takes DryingSeconds, but
                // never less than 10.
                var adaptation = targetWet > coat.Wet ? Mathf.Max(0.15f, weather.Rain) / 8f : 1f / Mathf.Max(10f, settings.DryingSeconds);
                coat.Wet = Mathf.MoveTowards(coat.Wet, targetWet, dt * adaptation);
            }
            // Changes under 0.001 skip the property-block writes.
            if (Mathf.Abs(coat.AppliedWet - coat.Wet) < 0.001f) return;
            coat.AppliedWet = coat.Wet;
            var film = new Vector4(1f, coat.Wet, 0f, 0f);
            foreach (var surface in coat.Surfaces) Apply(surface, film);
            Apply(coat.AlternateSkin, film);
        }

        /// <summary>
        /// Returns 1 when the 100-unit upward ray hits only the actor's own colliders or nothing at
        /// all, and 0 otherwise.
        /// </summary>
        float Sky(Vector3 point, Transform self, int mask)
        {
            var count = Physics.RaycastNonAlloc(point, Vector3.up, hits, 100f, mask, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so the point counts as covered.
            if (count == hits.Length) return 0f;
            for (var i = 0; i < count; i++) if (!hits[i].transform.IsChildOf(self)) return 0f;
            return 1f;
        }

        /// <summary>
        /// The existing block is read first so that other properties already on the renderer
        /// survive. The scratch block is then cleared for the next call.
        /// </summary>
        void Apply(Renderer renderer, Vector4 film)
        {
            if (renderer == null) return;
            renderer.GetPropertyBlock(properties);
            properties.SetVector(FilmId, film);
            renderer.SetPropertyBlock(properties);
            properties.Clear();
        }

        /// <summary>
        /// This is called only from Update's expiry loop, before the coat is removed.
        /// </summary>
        void Clear(Coat coat)
        {
            foreach (var surface in coat.Surfaces) Apply(surface, Vector4.zero);
            ReleaseSkin(coat.AlternateSkin, coat);
        }

        /// A renderer shared with another animal must not lose its owner's film.
        void ReleaseSkin(Renderer skin, Coat owner)
        {
            if (skin == null) return;
            foreach (var coat in coats.Values)
                if (coat != owner && coat.AlternateSkin == skin) return;
            Apply(skin, Vector4.zero);
        }

        /// <summary>
        /// All coats go at once, so alternates are zeroed without the sharing check in ReleaseSkin.
        /// </summary>
        internal void Clear()
        {
            foreach (var coat in coats.Values)
            {
                foreach (var surface in coat.Surfaces) Apply(surface, Vector4.zero);
                Apply(coat.AlternateSkin, Vector4.zero);
            }
            coats.Clear();
            expired.Clear();
        }
    }
}
