/*
 * Drives an ammo drop's icon renderer and glow light from its Quantum HeistAmmoDrop component.
 * Both are shown only while the entity has that component in the verified frame. The icon bobs and
 * pulses on unscaled time, and its opacity fades and flickers as the drop's remaining time runs
 * out. OnActivate checks references and presents once, and OnUpdateView presents again on every
 * view update.
 */
using UnityEngine;

namespace RaccoonHeist {
  public sealed class QuantumAmmoDropView : Quantum.QuantumEntityViewComponent<HeistSession> {
    public MeshRenderer Icon;
    public Light GlowLight;

    private static readonly int PulseId = Shader.PropertyToID("_Pulse");
    private static readonly int OpacityId = Shader.PropertyToID("_Opacity");
    private MaterialPropertyBlock properties;

    public override void OnActivate(Quantum.Frame frame) {
      if (Icon == null || GlowLight == null) {
        Debug.LogError("Ammo drop view needs its icon renderer and glow light.", this);
        enabled = false;
        return;
      }
      if (properties == null) properties = new MaterialPropertyBlock();
      Present(frame);
    }

    /// <summary>
    /// Using VerifiedFrame means the view follows confirmed simulation state rather than predicted
    /// state.
    /// </summary>
    public override void OnUpdateView() => Present(VerifiedFrame);

    private void Present(Quantum.Frame frame) {
      if (Icon == null || GlowLight == null || properties == null) return;
      bool active = frame != null && frame.TryGet(EntityRef, out Quantum.HeistAmmoDrop _);
      Icon.enabled = GlowLight.enabled = active;
      if (!active) return;
      var drop = frame.Get<Quantum.HeistAmmoDrop>(EntityRef);
      float seconds = drop.Remaining.AsFloat;
      float clock = Time.unscaledTime * 2.4f;
      float pulse = 0.75f + 0.25f * Mathf.Sin(clock);
      // Opacity stays full until 1 s remains, then falls linearly to 0. Below 5 s it also flickers
      // twice per second: at 4.25 s the factor is 1, and at 4.5 s it is 0.55.
      float opacity = Mathf.Clamp01(seconds);
      if (seconds < 5f) opacity *= 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(seconds * Mathf.PI * 2f));
      Icon.transform.localPosition = Vector3.up * (0.75f + Mathf.Sin(clock) * 0.08f);
      Icon.GetPropertyBlock(properties);
      properties.SetFloat(PulseId, pulse);
      properties.SetFloat(OpacityId, opacity);
      Icon.SetPropertyBlock(properties);
      // The light follows both the pulse and the fade, so it dims along with the icon.
      GlowLight.intensity = pulse * opacity * 1.2f;
    }

    public override void OnDeactivate() {
      if (Icon != null) Icon.enabled = false;
      if (GlowLight != null) GlowLight.enabled = false;
    }
  }
}
