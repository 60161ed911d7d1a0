/*
 * Builds a muzzle-mounted spot light with two helper meshes and keeps them hidden until Show: a
 * unit box stretched into the visible beam, and a small quad for the glowing opening. Show copies
 * color, range, intensity and angle from WeaponFeedback on every call, and raycasts forward to cut
 * the beam short; Hide turns all three off. BindOwner moves the owner's renderers, plus an
 * optional mounted renderer, onto a per-slot layer that the light's culling mask leaves out.
 * ClearOwner puts their recorded layers back. Dispose restores layers before destroying what the
 * constructor created.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaccoonHeist
{
    /// <summary>Pooled spot light with a beam volume and glowing aperture. The light skips its owner's layer.</summary>
    internal sealed class BarrelFlashlight : IDisposable
    {
        /// <summary>
        /// Attach reparents the root, and Show rescales the beam transform on each call.
        /// </summary>
        private readonly GameObject root;
        private readonly Transform beam;
        private readonly MeshRenderer beamRenderer;
        private readonly MeshRenderer apertureRenderer;
        private readonly Material beamMaterial;
        private readonly Material apertureMaterial;
        private readonly Mesh bounds;
        private readonly Mesh aperture;
        /// <summary>
        /// originalLayers holds one layer per index of ownerRenderers, captured in the constructor,
        /// and ClearOwner restores exactly these values.
        /// </summary>
        private readonly Renderer[] ownerRenderers;
        private readonly int[] originalLayers;
        /// <summary>
        /// The mounted renderer's layer is kept apart from originalLayers because the renderer can
        /// be swapped while the light stays bound.
        /// </summary>
        private Renderer mountedOwner;
        private int mountedOwnerLayer;
        private const int FirstOwnerLayer = 8;
        private const int CoverLayers = -37;
        /// <summary>
        /// -1 means no owner is bound; otherwise the value lies in 8 to 11, one layer per player
        /// slot 0 to 3.
        /// </summary>
        private int ownerLayer = -1;

        internal Light Light { get; }

        internal BarrelFlashlight(Transform muzzle, WeaponFeedback feedback, Renderer[] ownerRenderers)
        {
            this.ownerRenderers = ownerRenderers;
            originalLayers = new int[ownerRenderers.Length];
            for (int i = 0; i < ownerRenderers.Length; i++) originalLayers[i] = ownerRenderers[i].gameObject.layer;

            root = new GameObject("Barrel flashlight (pooled)");
            root.transform.SetParent(muzzle, false);
            root.transform.localPosition = Vector3.forward * 0.003f;
            Light = root.AddComponent<Light>();
            Light.type = LightType.Spot;
            Light.renderMode = LightRenderMode.ForcePixel;
            Light.shadows = LightShadows.Soft;
            Light.shadowCustomResolution = 512;
            Light.shadowBias = 0.015f;
            Light.shadowNormalBias = 0.025f;
            Light.shadowNearPlane = 0.01f;
            Light.enabled = false;

            // Without the shader the constructor stops here. The light still works, but the beam
            // and aperture renderers, materials and meshes stay null, and Show, Hide and Dispose
            // check for that.
            if (feedback.FlashlightBeamShader == null)
            {
                Debug.LogError("WeaponFeedback needs the Barrel Flashlight shader for its aperture and beam.", feedback);
                return;
            }
            beamMaterial = new Material(feedback.FlashlightBeamShader)
            {
                name = "Barrel beam (runtime)",
                hideFlags = HideFlags.HideAndDontSave
            };
            // The aperture material is cloned from the beam material and differs only in the two
            // floats set below.
            apertureMaterial = new Material(beamMaterial)
            {
                name = "Barrel aperture (runtime)",
                hideFlags = HideFlags.HideAndDontSave
            };
            apertureMaterial.SetFloat("_Source", 1f);
            apertureMaterial.SetFloat("_Cull", 0f); // See a softly glowing hole from either side, not just head-on.
            bounds = new Mesh { name = "Flashlight volume bounds", hideFlags = HideFlags.HideAndDontSave };
            // Unit box from -1 to 1 in X and Y and 0 to 1 in Z, so scaling it by (radius, radius,
            // length) in Show makes it start at the muzzle and reach forward by length.
            bounds.vertices = new[]
            {
                new Vector3(-1f, -1f, 0f), new Vector3(1f, -1f, 0f), new Vector3(1f, 1f, 0f), new Vector3(-1f, 1f, 0f),
                new Vector3(-1f, -1f, 1f), new Vector3(1f, -1f, 1f), new Vector3(1f, 1f, 1f), new Vector3(-1f, 1f, 1f)
            };
            bounds.triangles = new[]
            {
                0, 2, 1, 0, 3, 2,
                5, 6, 4, 6, 7, 4, 4, 3, 0, 4, 7, 3, 1, 2, 5, 2, 6, 5, 3, 7, 2, 2, 7, 6, 4, 0, 5, 5, 0, 1
            };
            bounds.RecalculateBounds();
            // The aperture quad is the box's front face alone, shrunk further down to 0.032 units
            // across.
            aperture = new Mesh { name = "Flashlight aperture", hideFlags = HideFlags.HideAndDontSave };
            aperture.vertices = new[]
            {
                new Vector3(-1f, -1f, 0f), new Vector3(1f, -1f, 0f), new Vector3(1f, 1f, 0f), new Vector3(-1f, 1f, 0f)
            };
            aperture.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            aperture.RecalculateBounds();
            beamRenderer = CreateRenderer("Flashlight air glow", bounds, beamMaterial);
            beam = beamRenderer.transform;
            apertureRenderer = CreateRenderer("Luminous barrel opening", aperture, apertureMaterial);
            apertureRenderer.transform.localScale = Vector3.one * 0.016f;
            // The renderers start enabled when created, so Hide turns them off along with the
            // light.
            Hide();
        }

        /// <summary>
        /// Re-registers the mounted renderer after ClearOwner so that its restored layer is
        /// recorded again. Slot 2, for example, gives layer 10 and a culling mask of every layer
        /// except 10, so the light never falls on that owner. A slot outside 0 to 3 leaves the
        /// flashlight unbound after the clear.
        /// </summary>
        internal void BindOwner(int playerSlot)
        {
            var held = mountedOwner;
            ClearOwner();
            SetMountedOwner(held);
            if (playerSlot < 0 || playerSlot >= 4) return;
            ownerLayer = FirstOwnerLayer + playerSlot;
            Light.cullingMask = ~(1 << ownerLayer);
            foreach (var renderer in ownerRenderers)
                if (renderer != null) renderer.gameObject.layer = ownerLayer;
            if (mountedOwner != null) mountedOwner.gameObject.layer = ownerLayer;
        }

        /// <summary>Moves an extra held renderer onto the owner layer and restores its layer when it is replaced.</summary>
        internal void SetMountedOwner(Renderer renderer)
        {
            if (mountedOwner == renderer) return;
            // Restores the previous mounted renderer only if it is still on the owner layer,
            // leaving layers that were set elsewhere alone.
            if (mountedOwner != null && mountedOwner.gameObject.layer == ownerLayer) mountedOwner.gameObject.layer = mountedOwnerLayer;
            mountedOwner = renderer;
            if (mountedOwner == null) return;
            mountedOwnerLayer = mountedOwner.gameObject.layer;
            // A layer already inside the owner range, such as one left by another binding, is
            // recorded as 0, so a later restore never lands on an owner layer.
            if (mountedOwnerLayer >= FirstOwnerLayer && mountedOwnerLayer < FirstOwnerLayer + 4) mountedOwnerLayer = 0;
            if (ownerLayer >= 0) mountedOwner.gameObject.layer = ownerLayer;
        }

        internal void ClearOwner()
        {
            SetMountedOwner(null);
            for (int i = 0; i < ownerRenderers.Length; i++)
                if (ownerRenderers[i] != null) ownerRenderers[i].gameObject.layer = originalLayers[i];
            ownerLayer = -1;
            // Light can compare equal to null once its object is destroyed; ~0 lets it light every
            // layer again.
            if (Light != null) Light.cullingMask = ~0;
        }

        private MeshRenderer CreateRenderer(string title, Mesh mesh, Material material)
        {
            var child = new GameObject(title);
            child.transform.SetParent(root.transform, false);
            var filter = child.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return renderer;
        }

        /// <summary>
        /// Hides before reparenting, so nothing stays lit until the next Show sizes the beam from
        /// the new muzzle.
        /// </summary>
        internal void Attach(Transform muzzle)
        {
            Hide();
            root.transform.SetParent(muzzle, false);
            root.transform.localPosition = Vector3.forward * 0.003f;
            root.transform.localRotation = Quaternion.identity;
        }

        internal void Show(WeaponFeedback feedback)
        {
            Light.color = feedback.FlashlightColor;
            Light.range = feedback.FlashlightRange;
            Light.intensity = feedback.FlashlightIntensity;
            Light.spotAngle = feedback.FlashlightAngle;
            // The inner cone is 18% of the outer one: a 40 degree spot gets a 7.2 degree core.
            Light.innerSpotAngle = feedback.FlashlightAngle * 0.18f;
            Light.enabled = true;
            if (beamRenderer == null) return;
            // Beam length is the range capped at 6, then cut to the first non-trigger hit in
            // CoverLayers, never below 0.02. With a 40 degree angle and no hit, radius is tan(20°)
            // × 6 ≈ 2.18.
            float length = Mathf.Min(6f, feedback.FlashlightRange);
            if (Physics.Raycast(root.transform.position, root.transform.forward, out var hit, length, CoverLayers, QueryTriggerInteraction.Ignore))
                length = Mathf.Max(0.02f, hit.distance);
            float radius = Mathf.Tan(feedback.FlashlightAngle * 0.5f * Mathf.Deg2Rad) * length;
            beam.localScale = new Vector3(radius, radius, length);
            beamMaterial.SetFloat(Length, length);
            var tint = feedback.FlashlightColor;
            tint.a = feedback.FlashlightBeamOpacity;
            beamMaterial.SetColor(Tint, tint);
            // The aperture gets the color doubled, so it reads brighter than the beam.
            apertureMaterial.SetColor(Tint, feedback.FlashlightColor * 2f);
            // A hit closer than 0.025 leaves only the aperture visible.
            beamRenderer.enabled = feedback.FlashlightBeamOpacity > 0f && length > 0.025f;
            apertureRenderer.enabled = true;
        }

        internal void Hide()
        {
            Light.enabled = false;
            if (beamRenderer != null) beamRenderer.enabled = false;
            if (apertureRenderer != null) apertureRenderer.enabled = false;
        }

        public void Dispose()
        {
            // Layers are restored first, while the renderers still exist.
            ClearOwner();
            DestroyOwned(root);
            DestroyOwned(beamMaterial);
            DestroyOwned(apertureMaterial);
            DestroyOwned(bounds);
            DestroyOwned(aperture);
        }

        /// <summary>
        /// In play mode Destroy is deferred to the end of the frame, and outside play mode
        /// DestroyImmediate is used. The null check also skips objects never created when the
        /// shader was missing.
        /// </summary>
        private static void DestroyOwned(UnityEngine.Object value)
        {
            if (value == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(value);
            else UnityEngine.Object.DestroyImmediate(value);
        }

        /// <summary>
        /// Shader property IDs are looked up once and reused by every SetFloat and SetColor call in
        /// Show.
        /// </summary>
        private static readonly int Tint = Shader.PropertyToID("_Tint");
        private static readonly int Length = Shader.PropertyToID("_Length");
    }
}
