/*
 * Shows a weapon supply station as a cache. On enable it checks its references, builds a runtime
 * quad mesh and material for the station's weapon icon, and hangs a child object carrying them
 * above the box. Each frame, one looping phase moves that child up and down and pulses a shader
 * glow value on every box renderer through one shared property block. OnDisable sets the glow back
 * to zero and destroys the runtime object, mesh and material, so enabling again builds them fresh.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaccoonHeist {
  [DisallowMultipleComponent]
  public sealed class HeistWeaponCacheView : MonoBehaviour {
    [SerializeField] private HeistSupplyStation station;
    [SerializeField] private Renderer[] boxRenderers;
    [SerializeField] private HeistSurvivalHud.Icon weaponIcon;
    [SerializeField] private Shader iconShader;
    [SerializeField] private Vector3 iconAnchor = new Vector3(0f, 1.1f, 0f);
    [SerializeField, Range(0.2f, 1f)] private float iconSize = 0.68f;
    [SerializeField, Min(1f)] private float loopSeconds = 3.6f;
    [SerializeField, Range(0f, 0.1f)] private float hoverHeight = 0.035f;
    [SerializeField] private Vector2 glowRange = new Vector2(0.008f, 0.05f);

    private static readonly int GlowId = Shader.PropertyToID("_CacheGlow");
    private MaterialPropertyBlock properties;
    private GameObject iconObject;
    private Mesh iconMesh;
    private Material iconMaterial;
    private float phase;

    private void OnEnable() {
      // Any missing reference, a station of a different kind, or a null entry in boxRenderers
      // makes the component switch itself off instead of building a partial icon.
      if (station == null || station.Kind != Quantum.HeistSupplyKind.Weapon || weaponIcon.Texture == null ||
          iconShader == null || boxRenderers == null || boxRenderers.Length == 0 ||
          Array.Exists(boxRenderers, r => r == null)) {
        Debug.LogError("Weapon cache presentation needs its weapon station, box renderers, matching icon and shader.", this);
        enabled = false;
        return;
      }

      if (properties == null) properties = new MaterialPropertyBlock();
      // The start of the loop is offset by the weapon index, so caches holding different weapons
      // bob out of step; weapon 2, for example, starts 0.46 of a loop ahead.
      phase = station.Weapon * 0.23f;
      iconMesh = CreateIconMesh();
      // The material and mesh use HideAndDontSave, so nothing releases them automatically;
      // OnDisable has to destroy them.
      iconMaterial = new Material(iconShader) { name = "Weapon cache icon (runtime)", hideFlags = HideFlags.HideAndDontSave };
      iconMaterial.mainTexture = weaponIcon.Texture;
      iconObject = new GameObject("Weapon icon (runtime)") { hideFlags = HideFlags.DontSave };
      iconObject.transform.SetParent(transform, false);
      iconObject.transform.localPosition = iconAnchor;
      iconObject.AddComponent<MeshFilter>().sharedMesh = iconMesh;
      var renderer = iconObject.AddComponent<MeshRenderer>();
      renderer.sharedMaterial = iconMaterial;
      renderer.shadowCastingMode = ShadowCastingMode.Off;
      renderer.receiveShadows = false;
      renderer.lightProbeUsage = LightProbeUsage.Off;
      renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
    }

    private void Update() {
      if (iconObject == null) return;
      // Mathf.Max keeps the loop at one second or longer. With loopSeconds 3.6 and phase 0, at 0.9
      // s the fraction is 0.25, giving π/2 radians.
      float phaseRadians = (Time.timeSinceLevelLoad / Mathf.Max(1f, loopSeconds) + phase) * Mathf.PI * 2f;
      // easedWave goes from 0 to 1 and back once per loop, starting at 0. At π/2 it is 0.5, so the
      // glow sits halfway through glowRange while the sine puts the icon at its highest point.
      float easedWave = 0.5f - 0.5f * Mathf.Cos(phaseRadians);
      iconObject.transform.localPosition = iconAnchor + Vector3.up * (Mathf.Sin(phaseRadians) * hoverHeight);
      Glow(Mathf.Lerp(glowRange.x, glowRange.y, easedWave));
    }

    private void Glow(float value) {
      if (boxRenderers == null || properties == null) return;
      foreach (var r in boxRenderers) {
        if (r == null) continue;
        // The renderer's current block is read first, so values already set on it are kept and
        // only _CacheGlow changes.
        r.GetPropertyBlock(properties);
        properties.SetFloat(GlowId, value);
        r.SetPropertyBlock(properties);
      }
    }

    private Mesh CreateIconMesh() {
      // A crop with zero width or height falls back to the whole texture.
      var crop = weaponIcon.Crop.width > 0f && weaponIcon.Crop.height > 0f ? weaponIcon.Crop : new Rect(0f, 0f, 1f, 1f);
      float textureWidth = crop.width * weaponIcon.Texture.width;
      float textureHeight = crop.height * weaponIcon.Texture.height;
      float angle = weaponIcon.Rotation * Mathf.Deg2Rad;
      float sin = Mathf.Abs(Mathf.Sin(angle));
      float cos = Mathf.Abs(Mathf.Cos(angle));
      float targetSize = iconSize * (weaponIcon.Size > 0f ? weaponIcon.Size : 1f);
      // The scale fits the bounding box of the rotated texel rectangle into targetSize. For
      // example, a 256×128 crop rotated 90° has cos 0 and sin 1, so the larger side is max(128,
      // 256) = 256 and the scale is 0.68/256.
      float scale = targetSize / Mathf.Max(textureWidth * cos + textureHeight * sin,
                                           textureWidth * sin + textureHeight * cos);
      var rotation = Quaternion.Euler(0f, 0f, -weaponIcon.Rotation);
      var corners = new[] {
        new Vector3(-textureWidth, -textureHeight),
        new Vector3(textureWidth, -textureHeight),
        new Vector3(textureWidth, textureHeight),
        new Vector3(-textureWidth, textureHeight),
      };
      // The corners span twice the texel size, and multiplying by half the scale brings the longer
      // side of the rotated quad's bounding box to exactly targetSize.
      for (int i = 0; i < corners.Length; i++) corners[i] = rotation * (corners[i] * (scale * 0.5f));
      return new Mesh {
        name = "Weapon cache icon quad",
        hideFlags = HideFlags.HideAndDontSave,
        vertices = corners,
        uv = new[] {
          new Vector2(crop.xMin, crop.yMin), new Vector2(crop.xMax, crop.yMin),
          new Vector2(crop.xMax, crop.yMax), new Vector2(crop.xMin, crop.yMax),
        },
        triangles = new[] { 0, 1, 2, 0, 2, 3 },
        bounds = new Bounds(Vector3.zero, Vector3.one * (targetSize * 1.5f)),
      };
    }

    private void OnDisable() {
      // The glow is set to zero first so the boxes do not keep their last pulse value after the
      // component is disabled.
      Glow(0f);
      if (iconObject != null) Destroy(iconObject);
      if (iconMesh != null) Destroy(iconMesh);
      if (iconMaterial != null) Destroy(iconMaterial);
      iconObject = null;
      iconMesh = null;
      iconMaterial = null;
    }
  }
}
