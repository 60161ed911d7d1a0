/*
 * Builds four particle systems under one runtime root, all with emission off. Particles appear
 * only when Ripple, Footprint, WheelWake or Drop calls Emit with each mark's position,
 * orientation, size, lifetime and colour. Three systems draw a shared runtime quad laid on the
 * contact surface, and the drip system draws stretched billboards that fall under gravity. All
 * four use one alpha gradient and unscaled time. Clear empties the systems, and Dispose destroys
 * the root, the materials and the quad.
 */
#pragma warning disable 109

using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaccoonHeist
{
    /// Short-lived water marks emitted on demand: puddle ripples, wet paw
    /// prints, tire trails and drips. Ring and trail materials are limited
    /// to puddles by the shader; surface marks are drawn as quads.
    internal sealed class WeatherContactParticles : IDisposable
    {
        readonly GameObject root;
        readonly ParticleSystem rings, wakes, prints, drops;
        readonly Material ringMaterial, wakeMaterial, printMaterial, dropMaterial;
        readonly Mesh quad;

        internal WeatherContactParticles(Transform parent, Shader shader)
        {
            root = new GameObject("Puddle contacts and wet tracks (runtime)") { hideFlags = HideFlags.DontSave };
            root.transform.SetParent(parent, false);
            quad = new Mesh { name = "Water contact quad (runtime)", hideFlags = HideFlags.HideAndDontSave };
            // The unit quad lies in the XY plane, facing +Z and centred on its origin. This lets
            // startSize3D x and y give a mark's width and length directly.
            quad.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
            quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            quad.RecalculateBounds();

            ringMaterial = Material(shader, "Contact rings"); ringMaterial.SetFloat("_Splash", 1f); ringMaterial.SetFloat("_PuddleOnly", 1f);
            printMaterial = Material(shader, "Wet paw prints"); printMaterial.SetFloat("_Footprint", 1f);
            wakeMaterial = Material(shader, "Tire water trails"); wakeMaterial.SetFloat("_WheelWake", 1f); wakeMaterial.SetFloat("_PuddleOnly", 1f);
            dropMaterial = Material(shader, "Actor drips");

            // Capacities bound how many marks of each kind can be alive at once.
            rings = Create("Contact ripples", ringMaterial, 256, true);
            wakes = Create("Tire water trails", wakeMaterial, 160, true);
            prints = Create("Wet paw prints", printMaterial, 320, true);
            drops = Create("Fur and gun drips", dropMaterial, 128, false);
            // Ring size grows from 12% to full over its life.
            var size = rings.sizeOverLifetime; size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.12f, 1f, 1f));
            // Drips move with their start velocity plus full gravity.
            var gravity = drops.main; gravity.gravityModifier = 1f;
        }

        Material Material(Shader shader, string name)
        {
            var material = new Material(shader) { name = name + " (runtime)", hideFlags = HideFlags.HideAndDontSave };
            material.SetFloat("_ShelterClip", 0f);
            return material;
        }

        ParticleSystem Create(string name, Material material, int capacity, bool surface)
        {
            var holder = new GameObject(name);
            holder.transform.SetParent(root.transform, false);
            var system = holder.AddComponent<ParticleSystem>();
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.playOnAwake = false; main.loop = true; main.maxParticles = capacity;
            main.simulationSpace = ParticleSystemSimulationSpace.World; main.useUnscaledTime = true;
            // Per-axis size and 3D rotation are enabled only for surface systems, which receive
            // both from Emit.
            main.startSpeed = 0f; main.startLifetime = 1f; main.startSize3D = surface; main.startRotation3D = surface;
            // AlwaysSimulate keeps marks aging while they are off screen.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var emission = system.emission; emission.enabled = false;
            var shape = system.shape; shape.enabled = false;
            var fade = system.colorOverLifetime; fade.enabled = true;
            var gradient = new Gradient();
            // Alpha fades in over the first 6% of life, falls to 0.75 by 40%, and reaches 0 at the
            // end. It multiplies each emitted colour's alpha.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .06f), new GradientAlphaKey(.75f, .4f), new GradientAlphaKey(0, 1) });
            fade.color = gradient;
            var render = system.GetComponent<ParticleSystemRenderer>();
            render.sharedMaterial = material; render.shadowCastingMode = ShadowCastingMode.Off; render.receiveShadows = false;
            render.lightProbeUsage = LightProbeUsage.Off; render.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Drip length follows velocity through velocityScale and lengthScale.
            render.renderMode = surface ? ParticleSystemRenderMode.Mesh : ParticleSystemRenderMode.Stretch;
            render.alignment = ParticleSystemRenderSpace.World; render.sortMode = ParticleSystemSortMode.Distance;
            if (surface) render.mesh = quad;
            else { render.velocityScale = 0.012f; render.lengthScale = 1.6f; }
            system.Play();
            return system;
        }

        internal void Ripple(Vector3 position, Vector3 normal, float diameter, float strength)
        {
            // LookRotation aims the quad's +Z along the normal, which lays it flat on the surface.
            // The up hint is world forward projected onto the surface.
            var rotation = Quaternion.LookRotation(normal, Vector3.ProjectOnPlane(Vector3.forward, normal)).eulerAngles;
            rings.Emit(new ParticleSystem.EmitParams
            {
                position = position + normal * 0.012f, rotation3D = rotation,
                startLifetime = 0.55f, startSize3D = Vector3.one * diameter,
                startColor = new Color(0.66f, 0.79f, 0.85f, 0.24f * strength)
            }, 1);
        }

        internal void Footprint(Vector3 position, Vector3 normal, Vector3 forward, float wet, bool rear)
        {
            // A forward along the normal projects to zero, and normalizing leaves it zero, so
            // world forward is used instead.
            var flat = Vector3.ProjectOnPlane(forward, normal).normalized;
            if (flat.sqrMagnitude < 0.1f) flat = Vector3.forward;
            prints.Emit(new ParticleSystem.EmitParams
            {
                position = position + normal * 0.008f, rotation3D = Quaternion.LookRotation(normal, flat).eulerAngles,
                startLifetime = Mathf.Lerp(8f, 24f, wet), startSize3D = new Vector3(0.12f, rear ? 0.2f : 0.16f, 1f),
                startColor = new Color(0.018f, 0.026f, 0.035f, 0.4f * wet)
            }, 1);
        }

        internal void WheelWake(Vector3 position, Vector3 normal, Vector3 travel, float speed, bool vehicle)
        {
            // A wheel may move far between samples; the trail is stretched
            // to cover that distance, up to a cap.
            var reach = Mathf.Min(vehicle ? 1.6f : 0.7f, travel.magnitude);
            // Travel along the normal, or zero travel, has no surface direction, so nothing is
            // emitted.
            travel = Vector3.ProjectOnPlane(travel, normal).normalized;
            if (travel.sqrMagnitude < 0.1f) return;
            // Speed is normalised against 16 for vehicles and 8 otherwise. A vehicle at 8 gives
            // fast 0.5, length 0.6 and width 0.4, before length is raised to reach.
            var fast = Mathf.Clamp01(speed / (vehicle ? 16f : 8f));
            var length = vehicle ? Mathf.Lerp(0.35f, 0.85f, fast) : Mathf.Lerp(0.18f, 0.4f, fast);
            length = Mathf.Max(length, reach);
            var width = vehicle ? Mathf.Lerp(0.3f, 0.5f, fast) : 0.13f;
            wakes.Emit(new ParticleSystem.EmitParams
            {
                position = position - travel * length * 0.43f + normal * 0.012f,
                rotation3D = Quaternion.LookRotation(normal, travel).eulerAngles,
                startLifetime = vehicle ? 0.42f : 0.28f, startSize3D = new Vector3(width, length, 1f),
                startColor = new Color(0.65f, 0.79f, 0.84f, vehicle ? 0.22f : 0.16f)
            }, 1);
        }

        /// <summary>
        /// The caller sets all motion and look, and the shared gradient still shapes the alpha.
        /// </summary>
        internal void Drop(Vector3 position, Vector3 velocity, float lifetime, float size, float alpha)
        {
            drops.Emit(new ParticleSystem.EmitParams
            {
                position = position, velocity = velocity, startLifetime = lifetime, startSize = size,
                startColor = new Color(0.65f, 0.81f, 0.9f, alpha)
            }, 1);
        }

        /// <summary>
        /// The systems keep playing after Clear, so later Emit calls still work.
        /// </summary>
        internal void Clear()
        {
            rings.Clear();
            wakes.Clear();
            prints.Clear();
            drops.Clear();
        }

        /// <summary>
        /// Destroying the root removes the particle systems with it. The materials and the quad are
        /// separate objects and are destroyed one by one.
        /// </summary>
        public void Dispose()
        {
            UnityEngine.Object.Destroy(root);
            UnityEngine.Object.Destroy(ringMaterial);
            UnityEngine.Object.Destroy(wakeMaterial);
            UnityEngine.Object.Destroy(printMaterial);
            UnityEngine.Object.Destroy(dropMaterial);
            UnityEngine.Object.Destroy(quad);
        }
    }
}
