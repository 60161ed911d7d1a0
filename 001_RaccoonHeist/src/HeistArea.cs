/*
 * Hides every renderer in its scene when it wakes, then fades them back in on request. Doors and
 * security cameras listed on it are marked ExternalSimulation. Reveal gives each renderer
 * per-source material copies and fades them in one of three ways: through an _AreaVisibility
 * float, through the alpha of a colour property, or through a substitute unlit shader. When the
 * fade ends it puts the originals back and destroys the copies. Bind and Unbind register the area
 * with a HeistSession, and disabling or destroying it restores materials and render state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using RaccoonHeist.Security;

namespace RaccoonHeist
{
    /// <summary>A first-contact room owned by its HeistSession, not by the scene.</summary>
    [DefaultExecutionOrder(-150), DisallowMultipleComponent]
    public sealed class HeistArea : MonoBehaviour
    {
        static readonly int VisibilityId = Shader.PropertyToID("_AreaVisibility");
        /// <summary>
        /// ForceOff remembers each renderer's render-off state from before Awake forced it off, so
        /// renderers that were already off stay off after restoring.
        /// </summary>
        private sealed class RendererState { public Renderer Renderer; public bool ForceOff; public Material[] Original; }
        /// <summary>
        /// A ColorProperty of -1 means this copy fades through the _AreaVisibility float instead of
        /// a colour's alpha.
        /// </summary>
        private sealed class FadingMaterial { public Material Copy; public Color Color; public int ColorProperty = -1; }
        [HideInInspector] public SwingDoor[] Doors = Array.Empty<SwingDoor>();
        [HideInInspector] public SecurityCameraSensor[] Cameras = Array.Empty<SecurityCameraSensor>();
        [HideInInspector] public int DoorOffset, CameraOffset;
        private HeistSession session;
        private readonly List<RendererState> renderers = new List<RendererState>();
        private readonly List<FadingMaterial> materials = new List<FadingMaterial>();
        private Coroutine reveal;

        void Awake()
        {
            // The execution order of -150 runs this Awake ahead of components at the default
            // order.
            foreach (var door in Doors) if (door != null) door.ExternalSimulation = true;
            foreach (var camera in Cameras) if (camera != null) camera.ExternalSimulation = true;
            // One scene-wide pass hides every renderer. Retain any pre-existing render-off state.
            foreach (var root in gameObject.scene.GetRootGameObjects()) foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                renderers.Add(new RendererState { Renderer = renderer, ForceOff = renderer.forceRenderingOff });
                renderer.forceRenderingOff = true;
            }
        }
        public void Reveal(float duration, Shader unlitFadeShader)
        {
            // Stopping and restoring first means a restarted fade never captures earlier copies as
            // the originals.
            if (reveal != null) StopCoroutine(reveal);
            // A duration of zero or less, or an inactive area, restores materials and lifts the
            // render-off state immediately.
            RestoreMaterials(); if (duration <= 0f || !isActiveAndEnabled) return;
            reveal = StartCoroutine(FadeIn(duration, unlitFadeShader));
        }
        private IEnumerator FadeIn(float duration, Shader unlitFadeShader)
        {
            // Keyed by source material, so a material shared by several renderers gets one copy
            // and one fade entry.
            var copies = new Dictionary<Material,Material>();
            foreach (var state in renderers) {
                if (state.Renderer == null) continue;
                state.Original = state.Renderer.sharedMaterials;
                var assigned = (Material[])state.Original.Clone();
                for (int i=0;i<assigned.Length;i++) {
                    var source = assigned[i];
                    if (source == null) continue;
                    if (!copies.TryGetValue(source, out var copy)) {
                        copy = new Material(source) { name = source.name + " (area fade)", hideFlags = HideFlags.DontSave };
                        var fading = new FadingMaterial { Copy = copy };
                        if (!source.HasProperty(VisibilityId)) {
                            string color = source.HasProperty("_BaseColor") ? "_BaseColor" : source.HasProperty("_TintColor") ? "_TintColor" :
                               source.HasProperty("_Color") ? "_Color" : null;
                            // Materials at render queue 2501 or above that have a colour property
                            // fade by alpha. Others get a copy with the unlit fade shader,
                            // carrying over the texture, tiling and colour.
                            if (source.renderQueue >= 2501 && color != null) {
                                fading.ColorProperty = Shader.PropertyToID(color); fading.Color = source.GetColor(color);
                            } else if (unlitFadeShader != null) {
                                var texture = source.mainTexture; var scale = source.mainTextureScale; var offset = source.mainTextureOffset;
                                copy.shader = unlitFadeShader; copy.SetTexture("_MainTex", texture);
                                copy.SetTextureScale("_MainTex", scale); copy.SetTextureOffset("_MainTex", offset);
                                copy.SetColor("_Color", color != null ? source.GetColor(color) : Color.white);
                                // Particle materials use vertex colour, no depth writes and no
                                // culling. Other materials write depth.
                                bool particle = source.shader.name.Contains("Particles/");
                                copy.SetFloat("_UseVertexColor", particle ? 1f : 0f);
                                copy.SetFloat("_SrcBlend", particle ? 5f : 1f); copy.SetFloat("_DstBlend", particle ? 1f : 0f);
                                copy.SetFloat("_ZWrite", particle ? 0f : 1f); copy.SetFloat("_Cull", particle ? 0f : 2f);
                                copy.renderQueue = source.renderQueue;
                            }
                        }
                        copies.Add(source, copy); materials.Add(fading);
                    }
                    assigned[i] = copy;
                }
                state.Renderer.sharedMaterials = assigned;
            }
            // Visibility is zeroed before renderers are unhidden, so no frame shows them at full
            // strength.
            SetVisibility(0f);
            foreach (var state in renderers) if (state.Renderer != null) state.Renderer.forceRenderingOff = state.ForceOff;
            float elapsed = 0f;
            while (elapsed < duration) {
                // Unscaled time lets the fade continue while time scale is zero. With a duration
                // of 1, elapsed 0.25 gives 0.156 and elapsed 0.5 gives 0.5.
                yield return null; elapsed += Time.unscaledDeltaTime;
                SetVisibility(Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration)));
            }
            RestoreMaterials(); reveal = null;
        }
        private void SetVisibility(float value) {
            foreach (var state in materials)
                if (state.ColorProperty < 0) state.Copy.SetFloat(VisibilityId, value);
                else { var color = state.Color; color.a *= value; state.Copy.SetColor(state.ColorProperty, color); }
        }
        private void RestoreMaterials()
        {
            // The copied materials are always ours to clean up, but destroyed renderer
            // objects must not be dereferenced while restoring shared materials.
            foreach (var state in renderers) {
                if (state.Renderer == null) continue;
                // Original is null if no fade ever started; in that case only the render-off state
                // is restored.
                if (state.Original != null) state.Renderer.sharedMaterials = state.Original;
                state.Original = null; state.Renderer.forceRenderingOff = state.ForceOff;
            }
            foreach (var state in materials) if (state.Copy != null) Destroy(state.Copy);
            materials.Clear();
        }
        public void Bind(HeistSession owner)
        {
            // Binding to the same owner again does nothing. Moving to a new owner unbinds the old
            // one first.
            if (session == owner) return;
            if (session != null) Unbind(); owner.BindArea(this); session = owner;
        }
        public void Unbind() { if (session != null) session.UnbindArea(this); session = null; }
        void OnDisable() { if (reveal != null) StopCoroutine(reveal); reveal = null; RestoreMaterials(); }   // re-enter with Awake's original render-off state
        void OnDestroy() { Unbind(); RestoreMaterials(); }
    }
}
