/*
 * Animates a multi-head streetlamp over a day/night cycle. Present takes the hour, a time in
 * seconds, a focus point and a shadow switch, then sets each head's light intensity, shadows,
 * optional beam and lens emission. Initialize checks that lights and lenses pair up, caches base
 * intensities and derives a seed from the lamp's position, so each lamp's pulse and flicker stay
 * repeatable. Enabling blacks out the housing's own emission, and disabling switches everything
 * off, restores the housing block and disposes the beams.
 */
using System;
using UnityEngine;

namespace RaccoonHeist {
  [DisallowMultipleComponent][RequireComponent(typeof(MeshRenderer))]
  public sealed class HeistStreetLamp : MonoBehaviour {
    [Tooltip("One downward light per head, with authored color, intensity, range and cone.")]
    [SerializeField] Light[] lights = Array.Empty<Light>();
    [Tooltip("Matching lens-only meshes, in the same order as Lights. Never the entire pole.")]
    [SerializeField] Renderer[] lenses = Array.Empty<Renderer>();
    /// <summary>
    /// When its length matches the lights, this array supplies the base intensities instead of the
    /// lights' current values.
    /// </summary>
    [SerializeField, HideInInspector] float[] previewBaseIntensities = Array.Empty<float>();
    [ColorUsage(false, true)][SerializeField] Color emission = new Color(3.2f, 2.5f, 1.6f);
    [SerializeField, Range(0, .15f)] float pulseAmount = .035f;
    [SerializeField, Min(5)] float flickerInterval = 65;
    [SerializeField, Range(0, 1)] float flickerChance = .65f;
    [SerializeField, Min(1)] float lightDistance = 85;
    [SerializeField, Min(0)] float shadowDistance = 32;
    [Tooltip("Show a translucent beam inside the light cone at night.")]
    [SerializeField] bool visibleCone;
    [SerializeField, Range(0, 1)] float coneOpacity = .12f;
    static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
    /// <summary>
    /// Base intensity per head; Present scales from it each call and SwitchOff writes it back.
    /// </summary>
    [NonSerialized] float[] intensities;
    MaterialPropertyBlock properties;
    Renderer housing;
    MaterialPropertyBlock originalHousingProperties, housingProperties;
    [NonSerialized] bool housingCaptured;
    uint seed;
    HeistStreetLampBeam[] beams;
    void Awake() => Initialize();
    void OnEnable() { if (Initialize()) SuppressAuthoredEmission(); SwitchOff(); }
    void OnDisable() {
      SwitchOff();
      // Restore the housing's original mesh-emission block.
      if (housingCaptured && housing != null)
        housing.SetPropertyBlock(originalHousingProperties.isEmpty ? null : originalHousingProperties);
      housingCaptured = false;
      if (beams != null) foreach (var beam in beams) if (beam != null) beam.Dispose();
      beams = null;
    }
    bool Initialize() {
      // Treat count mismatch as not-ready, just as for a missing light/lens.
      if (intensities != null && intensities.Length == lights.Length && properties != null) return true;
      // A missing or mismatched head disables the component, so Present and the enable path do
      // nothing further.
      if (lights.Length == 0 || lights.Length != lenses.Length) { Debug.LogError("Streetlamp needs matching light and lens references for every head.", this); enabled = false; return false; }
      foreach (var light in lights) if (light == null) { Debug.LogError("Streetlamp has an unassigned light or lens.", this); enabled = false; return false; }
      foreach (var lens in lenses) if (lens == null) { Debug.LogError("Streetlamp has an unassigned light or lens.", this); enabled = false; return false; }
      intensities = new float[lights.Length];
      for (int i = 0; i < lights.Length; ++i) intensities[i] = previewBaseIntensities.Length == lights.Length ? previewBaseIntensities[i] : lights[i].intensity;
      properties = new MaterialPropertyBlock();
      housing = GetComponent<MeshRenderer>();
      originalHousingProperties = new MaterialPropertyBlock();
      housingProperties = new MaterialPropertyBlock();
      var position = transform.position;
      // Quantize position so editor previews and fresh Awake instances agree.
      seed = Hash((uint)Mathf.RoundToInt(position.x * 100)) ^ Hash((uint)Mathf.RoundToInt(position.z * 100) + 173) ^ Hash((uint)Mathf.RoundToInt(position.y * 100) + 947);
      return true;
    }
    /// <summary>
    /// The original block is captured only once per enable, so a repeated call never saves the
    /// blacked-out block as the original.
    /// </summary>
    void SuppressAuthoredEmission() {
      if (housingCaptured) return;
      housing.GetPropertyBlock(originalHousingProperties);
      housing.GetPropertyBlock(housingProperties);
      housingProperties.SetColor(EmissionId, Color.black);
      housing.SetPropertyBlock(housingProperties);
      housingCaptured = true;
    }
    public void Present(float hour, double seconds, Vector3 focus, bool allowShadows) {
      if (!isActiveAndEnabled || !Initialize()) return;
      SuppressAuthoredEmission();
      // Maps the hour to a sun curve: 6 and 18 give 0, 12 gives 1, and 0 gives -1.
      float solar = Mathf.Sin((hour - 6) * Mathf.PI / 12);
      // Shifts each lamp's dusk and dawn by up to ±0.035 so lamps do not switch together.
      float random = Mathf.Lerp(-.035f, .035f, Unit(seed));
      // Full strength when the shifted sun value is at or below -0.12 and zero at or above 0.12.
      // At hour 6 with no shift it is 0.5.
      float nightStrength = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(-.12f, .12f, solar + random));
      float distance = Vector3.Distance(transform.position, focus);
      float far = Mathf.Max(1, lightDistance);
      // With the default lightDistance of 85, the light is full up to 63.75 units from the focus
      // and off at 85.
      float nearFade = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(far * .75f, far, distance));
      // With the default shadowDistance of 32, shadows fade between 22.4 and 32 units.
      float shadowFade = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(shadowDistance * .7f, Mathf.Max(.01f, shadowDistance), distance));
      for (int i = 0; i < lights.Length; ++i) {
        uint bulb = Hash(seed + (uint)i * 7919);
        float phase = Unit(bulb) * 50;
        // The two sines sum to at most ±1, so the default pulseAmount varies brightness by ±3.5%.
        float bounded = (float)(Math.Sin(seconds * .73 + phase) * .6 + Math.Sin(seconds * 1.37 + phase * 2) * .4);
        float value = nightStrength * (1 + bounded * pulseAmount) * Flicker(seconds, bulb);
        var lens = lenses[i];
        var lamp = lights[i];
        // A lens forced off also zeroes its light, and distance fade dims the light but not the
        // lens emission.
        lamp.intensity = lens.forceRenderingOff ? 0 : intensities[i] * value * nearFade;
        lamp.enabled = lamp.intensity > .001f;
        bool castShadows = allowShadows && shadowDistance > 0 && shadowFade > .001f && lamp.enabled;
        lamp.shadows = castShadows ? LightShadows.Soft : LightShadows.None;
        lamp.shadowStrength = shadowFade * .8f;
        // Beams are created only when the cone is wanted and the head is lit; once made, each is
        // updated every call.
        if (visibleCone && lamp.enabled) {
          beams ??= new HeistStreetLampBeam[lights.Length];
          ref var beam = ref beams[i];
          beam ??= new HeistStreetLampBeam(lamp.transform);
        }
        beams?[i]?.Present(lamp, visibleCone, coneOpacity);
        lens.enabled = value > .001f;
        if (lens.enabled) {
          lens.GetPropertyBlock(properties);
          properties.SetColor(EmissionId, emission * value);
          lens.SetPropertyBlock(properties);
        }
      }
    }
    /// <summary>Mostly stable throughout a bulb-specific slot, then an abrupt brief dropout.</summary>
    float Flicker(double seconds, uint bulbSeed) {
      // The slot length is 0.8 to 1.2 times the interval, floored at 5, so the default 65 gives 52
      // to 78 seconds. A per-bulb offset staggers slot starts, and each slot flickers with
      // probability flickerChance. A flicker lasts 0.35 to 0.75 seconds: 12% brightness, then 85%,
      // then 25%, then a smooth ramp from 65% back to full.
      double slot = Math.Max(5, flickerInterval) * (.8 + Unit(Hash(bulbSeed)) * .4);
      double offset = seconds + Unit(Hash(bulbSeed + 1)) * slot;
      long index = (long)Math.Floor(offset / slot);
      uint hash = Hash(bulbSeed ^ (uint)index);
      if (Unit(hash) >= flickerChance) return 1;
      double age = offset - index * slot;
      double clip = .35 + Unit(Hash(hash + 1)) * .4;
      if (age >= clip) return 1;
      double progress = age / clip;
      if (progress < .12) return .12f;
      if (progress < .28) return .85f;
      if (progress < .48) return .25f;
      return Mathf.Lerp(.65f, 1, Mathf.SmoothStep(0, 1, (float)((progress - .48) / .52)));
    }
    /// <summary>
    /// Turns every head and lens off, hides beams and puts the cached base intensity back on each
    /// light.
    /// </summary>
    public void SwitchOff() {
      for (int i = 0; i < lights.Length; ++i) if (lights[i] != null) {
        lights[i].enabled = false; lights[i].shadows = LightShadows.None;
        if (intensities != null && i < intensities.Length) lights[i].intensity = intensities[i];
      }
      foreach (var lens in lenses) if (lens != null) lens.enabled = false;
      if (beams != null) foreach (var beam in beams) if (beam != null) beam.Hide();
    }
    /// <summary>
    /// Integer mixing hash; nearby inputs give unrelated outputs.
    /// </summary>
    static uint Hash(uint value) { value ^= value >> 16; value *= 0x7feb352d; value ^= value >> 15; value *= 0x846ca68b; return value ^ (value >> 16); }
    /// <summary>
    /// Maps the low 24 bits to a float from 0 to 1 inclusive.
    /// </summary>
    static float Unit(uint value) => (value & 0xffffff) / 16777215f;
  }
}
