/*
 * Aims a menu turret and freezes a snapshot of its gunfire, so the same still frame shows in edit
 * mode and in play. Each LateUpdate, Present points the yaw and pitch pivots from fixed angles or
 * from a target and activates only the selected weapon model. It rebuilds a hidden effects
 * hierarchy whenever the selection changes, then places tracers and casings from the shot index
 * and ShotMoment. PresentFlash re-seeds the flash and smoke particles only when its sampled inputs
 * change, but updates the light on every call. Clear tears the hierarchy down on disable and
 * destroy.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RaccoonHeist {
  /// <summary>Held-weapon presentation for the shared menu turret.</summary>
  [DisallowMultipleComponent, DefaultExecutionOrder(440), ExecuteAlways]
  public sealed class MenuGun : MonoBehaviour {
    public Transform BackSocket, Mount, Yaw, Pitch;
    public QuantumTurretView.WeaponModel[] Weapons;
    public Mesh CasingMesh;
    public Material CasingMaterial;
    [Range(0,3)] public int Weapon;
    [Range(-180,180)] public float AimYaw = 20;
    [Range(-75,75)] public float AimPitch;
    public Transform AimTarget;
    [Range(0,24)] public int ShotsFired = 4;
    [Range(0,1)] public float ShotMoment = 0.35f;
    [Range(0.2f,30)] public float ShotSpacing = 1.8f;
    [Range(0.1f,4)] public float TracerLength = 0.6f;
    public bool MuzzleFlash = true;
    [Range(0,5), Tooltip("Muzzle-light brightness multiplier. 1 matches gameplay; 0 disables only the light.")] public float MuzzleLightIntensity = 1;
    [Tooltip("Use the selected weapon's gameplay barrel flashlight, independently of the frozen shots.")] public bool Flashlight;
    [Range(0,1), Tooltip("Frozen age within the selected weapon's actual muzzle-flash lifetime.")] public float FlashMoment = 0.2f;

    /// <summary>
    /// Both pools hold 24 slots, the top of ShotsFired's range; Present clamps ShotsFired to this
    /// length, so at most 24 shots are ever drawn.
    /// </summary>
    readonly LineRenderer[] tracers = new LineRenderer[24];
    readonly Transform[] brass = new Transform[24];
    Transform effects;
    ParticleSystem flash, smoke;
    Light glow;
    /// <summary>
    /// A value of -1 means nothing is built; Present compares this with Weapon to decide whether to
    /// rebuild.
    /// </summary>
    int builtWeapon = -1;
    BarrelFlashlight flashlight;
    /// <summary>
    /// Together with sampledFlash, sampledVisible and feedbackStamp, this caches the inputs of the
    /// last particle seeding; sampledFlash starts at -1, outside FlashMoment's inspector range, so
    /// the first call always seeds.
    /// </summary>
    WeaponFeedback sampledFeedback;
    float sampledFlash = -1;
    bool sampledVisible;
    int feedbackStamp;

    void LateUpdate() => Present();

    public void Present() {
      if (!isActiveAndEnabled) return;
      if (BackSocket == null || Mount == null || Yaw == null || Pitch == null || Weapons == null || Weapons.Length == 0) return;
      // The clamped value is written back, so an out-of-range index or a shortened Weapons array
      // is corrected on the component itself.
      Weapon = Mathf.Clamp(Weapon,0,Weapons.Length - 1);
      var model = Weapons[Weapon];
      if (model == null || model.Root == null || model.Muzzles == null || model.Muzzles.Length == 0) return;
      Mount.position = BackSocket.position;
      // The mount keeps this object's heading with world up, whatever the socket's own rotation
      // is.
      Mount.rotation = Quaternion.LookRotation(transform.forward,Vector3.up);
      // Pitch is negated because a positive Euler X tilts downward; yaw is relative to this
      // object's heading, so AimYaw 20 on a body facing 90° aims at 110°.
      var mechanismDirection = Quaternion.Euler(-AimPitch,transform.eulerAngles.y + AimYaw,0) * Vector3.forward;
      // The target overrides the angles only when it is more than about 3.2 cm (the square root of
      // 0.001) from the pitch pivot, which avoids normalizing a near-zero vector.
      if (AimTarget != null && (AimTarget.position - Pitch.position).sqrMagnitude > 0.001f)
        mechanismDirection = (AimTarget.position - Pitch.position).normalized;
      Yaw.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(mechanismDirection,Vector3.up).normalized,Vector3.up);
      // Only the vertical component sets pitch: y = 0.5 gives asin 30°, negated to -30°, which
      // raises the barrel; the clamp keeps float error past ±1 out of Asin.
      Pitch.localRotation = Quaternion.Euler(-Mathf.Asin(Mathf.Clamp(mechanismDirection.y,-1,1)) * Mathf.Rad2Deg,0,0);

      for (var i = 0; i < Weapons.Length; i++)
        if (Weapons[i]?.Root != null) Weapons[i].Root.SetActive(i == Weapon);

      // effects is null after Clear, so re-enabling also triggers a rebuild.
      if (effects == null || builtWeapon != Weapon) BuildEffects(model);
      var source = model.Muzzles[0];
      if (source == null) return;
      // All 24 slots run every frame, so slots past ShotsFired get their tracer and casing
      // switched off.
      for (var i = 0; i < tracers.Length; i++) {
        var visible = i < Mathf.Clamp(ShotsFired,0,tracers.Length);
        var shownFeedback = model.Feedback;
        tracers[i].enabled = visible && shownFeedback != null && shownFeedback.Tracers;
        // Material and width are reapplied every frame, so edits to the feedback show without a
        // rebuild.
        if (shownFeedback != null) {
          tracers[i].sharedMaterial = shownFeedback.TracerMaterial;
          tracers[i].endWidth = shownFeedback.TracerWidth;
        }
        brass[i].gameObject.SetActive(visible && shownFeedback != null && shownFeedback.EjectCasings);
        if (!visible) continue;
        // Shot i sits (0.15 + ShotMoment + i) spacings ahead of the muzzle: with ShotMoment 0.35
        // and spacing 1.8, shot 0 is at 0.9 and shot 1 at 2.7.
        var travel = (.15f + ShotMoment + i) * ShotSpacing;
        var fired = source.position + source.forward * travel;
        // The tail is capped at travel, so no tracer reaches behind the muzzle; with TracerLength
        // 0.6 and travel 0.9 the line spans 0.3 to 0.9.
        tracers[i].SetPosition(0,fired - source.forward * Mathf.Min(TracerLength,travel));
        tracers[i].SetPosition(1,fired);
        var arc = (i + ShotMoment + .1f) * .12f;
        var ejectionOrigin = model.EjectionPort != null ? model.EjectionPort : source;
        // The casing follows a parabola: height 2.3·arc − 2.5·arc² peaks at arc 0.46 and returns
        // to port level at 0.92, while each later index shifts another 8 cm forward.
        brass[i].position = ejectionOrigin.position + ejectionOrigin.right * (arc * 2.1f) + Vector3.up * (arc * 2.3f - 2.5f * arc * arc) + ejectionOrigin.forward * (.08f * i);
        // The spin depends only on the index and ShotMoment, so the casing poses repeat exactly
        // from frame to frame.
        brass[i].rotation = Quaternion.Euler(i * 79 + ShotMoment * 240,i * 41,i * 113);
      }
      // A triple gun's hero muzzle alternates. Use the frame's final shot so
      // its independent lifetime visibly runs and then disappears.
      var visibleMuzzle = Weapon == 3 ? (Mathf.Max(1,ShotsFired) - 1) & 1 : 0;
      // ShotsFired 4 picks index 1, while 0 or 1 picks index 0; Min keeps single-muzzle models
      // within their array.
      source = model.Muzzles[Mathf.Min(visibleMuzzle,model.Muzzles.Length - 1)];
      PresentFlash(model.Feedback,source);
      if (Flashlight && model.Feedback != null) {
        // The flashlight is built once on the first muzzle, with the child renderers, and is kept
        // out of the saved scene; BuildEffects disposes it through Clear, so a weapon change
        // recreates it for the new model.
        if (flashlight == null) {
          flashlight = new BarrelFlashlight(model.Muzzles[0],model.Feedback,GetComponentsInChildren<Renderer>(true));
          flashlight.Light.gameObject.hideFlags = HideFlags.HideAndDontSave;
        }
        flashlight.Show(model.Feedback);
      } else flashlight?.Hide();
    }

    void BuildEffects(QuantumTurretView.WeaponModel model) {
      // Clearing first disposes the previous hierarchy and flashlight, so rebuilds do not pile up
      // objects.
      Clear();
      // HideAndDontSave keeps the preview root out of the hierarchy view and out of saved scenes.
      effects = new GameObject("Frozen gunfire (preview)") { hideFlags = HideFlags.HideAndDontSave }.transform;
      effects.SetParent(transform,false);
      var feedback = model.Feedback;
      for (var i = 0; i < tracers.Length; i++) {
        // Without feedback, tracers get no material and a 0.045 head width.
        tracers[i] = Line("Shot " + (i + 1),feedback != null ? feedback.TracerMaterial : null,feedback != null ? feedback.TracerWidth : .045f);
        var shell = new GameObject("Spent brass " + (i + 1));
        shell.transform.SetParent(effects,false);
        shell.AddComponent<MeshFilter>().sharedMesh = CasingMesh;
        shell.AddComponent<MeshRenderer>().sharedMaterial = CasingMaterial;
        shell.transform.localScale = Vector3.one * .045f;
        brass[i] = shell.transform;
      }
      flash = Particles("Held gameplay muzzle flash",feedback != null ? feedback.FlashMaterial : null,0);
      // Flash gets no gravity; smoke's small negative gravity makes it drift upward.
      smoke = Particles("Held gameplay muzzle smoke",feedback != null ? feedback.SmokeMaterial : null,-.05f);
      glow = new GameObject("Held muzzle light").AddComponent<Light>();
      glow.transform.SetParent(effects,false);
      glow.type = LightType.Point;
      // Pixel lighting with hard 256-resolution shadows and a 2 cm near plane lets geometry right
      // at the muzzle cast shadows.
      glow.renderMode = LightRenderMode.ForcePixel;
      glow.shadows = LightShadows.Hard;
      glow.shadowCustomResolution = 256;
      glow.shadowBias = .025f;
      glow.shadowNormalBias = .08f;
      glow.shadowNearPlane = .02f;
      builtWeapon = Weapon;
    }

    /// <summary>
    /// The frozen age is FlashMoment as a fraction of FlashDuration: 0.2 of 0.05 s gives 0.01 s.
    /// </summary>
    void PresentFlash(WeaponFeedback feedback,Transform muzzle) {
      if (feedback == null || muzzle == null) return;
      flash.transform.SetPositionAndRotation(muzzle.position,muzzle.rotation);
      smoke.transform.SetPositionAndRotation(muzzle.position,muzzle.rotation);
      var visible = MuzzleFlash && ShotsFired > 0;
      var age = Mathf.Clamp01(FlashMoment) * feedback.FlashDuration;
      // Hashing the emission-related values means edits to the same feedback object also trigger
      // re-seeding, not just swapping to another object.
      var stamp = HashCode.Combine(feedback.FlashColor,feedback.FlashSize,feedback.FlashDuration,
        feedback.MuzzleFlash,feedback.MuzzleSmoke,feedback.FlashMaterial,feedback.SmokeMaterial);
      if (sampledFeedback != feedback || sampledFlash != FlashMoment || sampledVisible != visible || stamp != feedbackStamp) {
        // Clearing and restarting before emitting ensures Simulate advances only the particles
        // emitted below.
        flash.Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear);
        smoke.Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear);
        flash.Play(false);
        smoke.Play(false);
        flash.GetComponent<ParticleSystemRenderer>().sharedMaterial = feedback.FlashMaterial;
        smoke.GetComponent<ParticleSystemRenderer>().sharedMaterial = feedback.SmokeMaterial;
        if (visible && feedback.MuzzleFlash) {
          // A broad core particle plus a smaller, faster spark 6.5 cm ahead that lives 65% as
          // long.
          flash.Emit(new ParticleSystem.EmitParams {
            position = Vector3.zero,
            velocity = Vector3.forward * .4f,
            startColor = feedback.FlashColor,
            startSize = feedback.FlashSize,
            startLifetime = feedback.FlashDuration
          },1);
          flash.Emit(new ParticleSystem.EmitParams {
            position = Vector3.forward * .065f,
            velocity = Vector3.forward * 2.4f,
            startColor = new Color(1,.97f,.78f,1),
            startSize = feedback.FlashSize * .45f,
            startLifetime = feedback.FlashDuration * .65f
          },1);
        }
        if (visible && feedback.MuzzleSmoke)
          smoke.Emit(new ParticleSystem.EmitParams {
            position = Vector3.zero,
            velocity = Vector3.forward * .4f + muzzle.InverseTransformDirection(Vector3.up) * .28f,
            startColor = new Color(.5f,.46f,.38f,.32f),
            startSize = .085f,
            startLifetime = .3f
          },1);
        // Advancing the fresh particles to the frozen age and pausing holds them there; the 0.0001
        // floor keeps the step positive when FlashMoment is 0.
        flash.Simulate(Mathf.Max(.0001f,age),false,false,false);
        flash.Pause();
        smoke.Simulate(Mathf.Max(.0001f,age),false,false,false);
        smoke.Pause();
        sampledFeedback = feedback;
        sampledFlash = FlashMoment;
        sampledVisible = visible;
        feedbackStamp = stamp;
      }
      glow.transform.position = muzzle.position + muzzle.forward * .025f;
      glow.color = feedback.LightColor;
      glow.range = feedback.LightRange;
      // Normalized light time, with LightDuration floored at 0.03 s.
      var t = age / Mathf.Max(.03f,feedback.LightDuration);
      // Falloff stays 1 until t 0.35, then falls linearly to 0 at t 1 and is squared below: t
      // 0.675 gives 0.5, which scales intensity by 0.25.
      var falloff = 1 - Mathf.Clamp01((t - .35f) / .65f);
      glow.intensity = feedback.LightIntensity * Mathf.Max(0,MuzzleLightIntensity) * falloff * falloff;
      // The light turns off once t reaches 1, when intensity is zero, or when the weapon has no
      // muzzle light.
      glow.enabled = visible && feedback.MuzzleLight && t < 1 && glow.intensity > 0;
    }

    /// <summary>
    /// Builds a local-space system that never emits or loops by itself, so it gets particles only
    /// from Emit; alpha fades 1 → 0.65 at 30% → 0, and size grows from 0.5 to 1.5 times the start
    /// size.
    /// </summary>
    ParticleSystem Particles(string label,Material material,float gravity) {
      var system = new GameObject(label).AddComponent<ParticleSystem>();
      system.transform.SetParent(effects,false);
      system.Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear);
      var main = system.main;
      main.playOnAwake = false;
      main.loop = false;
      main.simulationSpace = ParticleSystemSimulationSpace.Local;
      main.maxParticles = 8;
      main.startSpeed = 0;
      main.gravityModifier = gravity;
      var emission = system.emission;
      emission.enabled = false;
      var shape = system.shape;
      shape.enabled = false;
      var color = system.colorOverLifetime;
      color.enabled = true;
      var gradient = new Gradient();
      gradient.SetKeys(
        new[] {
          new GradientColorKey(Color.white,0),
          new GradientColorKey(Color.white,1)
        },new[] {
          new GradientAlphaKey(1,0),
          new GradientAlphaKey(.65f,.3f),
          new GradientAlphaKey(0,1)
        });
      color.color = gradient;
      var size = system.sizeOverLifetime;
      size.enabled = true;
      size.size = new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,.5f,1,1.5f));
      var renderer = system.GetComponent<ParticleSystemRenderer>();
      renderer.sharedMaterial = material;
      renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      renderer.receiveShadows = false;
      return system;
    }

    /// <summary>
    /// Draws a two-point world-space line from a 0.008-wide transparent orange tail to a head of
    /// the given width in opaque pale yellow.
    /// </summary>
    LineRenderer Line(string label,Material material,float width) {
      var line = new GameObject(label).AddComponent<LineRenderer>();
      line.transform.SetParent(effects,false);
      line.sharedMaterial = material;
      line.positionCount = 2;
      line.useWorldSpace = true;
      line.startWidth = .008f;
      line.endWidth = width;
      line.startColor = new Color(1,.25f,.025f,0);
      line.endColor = new Color(1,.84f,.4f,1);
      line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      line.receiveShadows = false;
      return line;
    }

    /// <summary>
    /// Resetting builtWeapon and the sample cache forces the next Present to rebuild and re-seed.
    /// </summary>
    void Clear() {
      flashlight?.Dispose();
      flashlight = null;
      if (effects != null) {
        // Destroy works only in play mode, so edit mode needs DestroyImmediate.
        if (Application.isPlaying) Destroy(effects.gameObject); else DestroyImmediate(effects.gameObject);
      }
      effects = null;
      builtWeapon = -1;
      sampledFeedback = null;
      sampledFlash = -1;
    }
    void OnDisable() => Clear();
    void OnDestroy() => Clear();
  }
}
