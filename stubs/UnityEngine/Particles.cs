// Stand-in for Unity's ParticleSystem, its modules and ParticleSystemRenderer: settings are kept (a module fetched
// from the system writes through to it), play state is tracked, no particle is simulated or drawn.
using System;

namespace UnityEngine {
  public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
  public enum ParticleSystemSimulationSpace { Local, World, Custom }
  public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }
  public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
  public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
  public enum ParticleSystemCollisionType { Planes, World }
  public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
  public enum ParticleSystemCollisionQuality { High, Medium, Low }
  public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
  public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
  public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront, Depth }

  [RequireComponent(typeof(ParticleSystemRenderer))]
  public class ParticleSystem : Component {
    bool playing, paused;
    float clock;
    public sealed class MainModule {
      public float duration = 5f;
      public bool loop = true, playOnAwake = true, useUnscaledTime, startSize3D, startRotation3D;
      public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f;
      public MinMaxCurve startRotation, startRotationX, startRotationY, startRotationZ, gravityModifier;
      public MinMaxGradient startColor = Color.white;
      public ParticleSystemSimulationSpace simulationSpace;
      public ParticleSystemCullingMode cullingMode;
      public int maxParticles = 1000;
    }
    public sealed class EmissionModule { public bool enabled = true; public MinMaxCurve rateOverTime = 10f; }
    public sealed class ShapeModule {
      public bool enabled = true;
      public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
      public float radius = 1f, angle = 25f, arc = 360f;
      public Vector3 position, rotation, scale = Vector3.one;
    }
    public sealed class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
    public sealed class SizeOverLifetimeModule { public bool enabled, separateAxes; public MinMaxCurve size = 1f, x = 1f, y = 1f, z = 1f; }
    public sealed class RotationBySpeedModule { public bool enabled, separateAxes; public MinMaxCurve x, y, z; public Vector2 range = new Vector2(0, 1); }
    public sealed class VelocityOverLifetimeModule { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z; }
    public sealed class CollisionModule {
      public bool enabled, enableDynamicColliders = true, sendCollisionMessages;
      public ParticleSystemCollisionType type;
      public ParticleSystemCollisionMode mode;
      public ParticleSystemCollisionQuality quality;
      public LayerMask collidesWith = -1;
      public MinMaxCurve bounce = 1f, dampen, lifetimeLoss;
      public float radiusScale = 1f, minKillSpeed, maxKillSpeed = 10000f, colliderForce;
      public int maxCollisionShapes = 256;
    }

    public MainModule main { get; } = new MainModule();
    public EmissionModule emission { get; } = new EmissionModule();
    public ShapeModule shape { get; } = new ShapeModule();
    public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
    public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
    public RotationBySpeedModule rotationBySpeed { get; } = new RotationBySpeedModule();
    public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
    public CollisionModule collision { get; } = new CollisionModule();

    public bool isPlaying => playing && !paused;
    /// <summary>
    /// Always 0 here, because no particle is ever alive. Unity gives the number of live particles.
    /// </summary>
    public int particleCount => 0;
    public float time { get => clock; set => clock = value; }

    public void Play() => Play(true);
    public void Play(bool withChildren) { playing = true; paused = false; if (withChildren) foreach (var c in Children()) c.Play(false); }
    public void Pause() => Pause(true);
    public void Pause(bool withChildren) { if (playing || clock > 0f) { playing = true; paused = true; } if (withChildren) foreach (var c in Children()) c.Pause(false); }
    public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
    public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
    public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) {
      playing = paused = false; clock = 0f;
      if (withChildren) foreach (var c in Children()) c.Stop(false, stopBehavior);
    }
    public void Clear() => Clear(true);
    public void Clear(bool withChildren) { if (withChildren) foreach (var c in Children()) c.Clear(false); }
    /// <summary>
    /// Both Emit overloads do nothing here. Unity adds count particles at once.
    /// </summary>
    public void Emit(int count) { }
    public void Emit(EmitParams emitParams, int count) { }
    /// <summary>Fast-forwards the clock; with restart the system starts from zero. It is left paused.</summary>
    public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep) {
      clock = restart ? t : clock + t; playing = paused = true;
      if (withChildren) foreach (var c in Children()) c.Simulate(t, false, restart, fixedTimeStep);
    }
    public void Simulate(float t) => Simulate(t, true, true, true);
    /// <summary>No particle is simulated, so none is returned.</summary>
    public int GetParticles(Particle[] particles) => 0;

    System.Collections.Generic.IEnumerable<ParticleSystem> Children() {
      foreach (var c in GetComponentsInChildren<ParticleSystem>(true)) if (c != this) yield return c;
    }

    public struct MinMaxCurve {
      public ParticleSystemCurveMode mode;
      public float constant, constantMin, constantMax, curveMultiplier;
      public AnimationCurve curve;
      public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constantMax = constant; }
      public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
      public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
      public float Evaluate(float time) => mode switch {
        ParticleSystemCurveMode.Constant => constant,
        ParticleSystemCurveMode.Curve => curve != null ? curve.Evaluate(time) * curveMultiplier : curveMultiplier,
        _ => (constantMin + constantMax) * .5f
      };
      public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }

    public struct MinMaxGradient {
      public Color color;
      public Gradient gradient;
      public MinMaxGradient(Color color) : this() { this.color = color; }
      public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }
      public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
      public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
    }

    public struct EmitParams {
      public Vector3 position, velocity, rotation3D, startSize3D;
      public float startSize, startLifetime, rotation, angularVelocity;
      public Color32 startColor;
    }

    public struct Particle {
      public Vector3 position, velocity, rotation3D, startSize3D;
      public float startSize, remainingLifetime, startLifetime, rotation;
      public Color32 startColor;
      /// <summary>
      /// Returns only startSize here. Unity also applies the system's size-over-lifetime settings
      /// to the particle.
      /// </summary>
      public float GetCurrentSize(ParticleSystem system) => startSize;
    }
  }

  public class ParticleSystemRenderer : Renderer {
    public ParticleSystemRenderMode renderMode;
    public ParticleSystemRenderSpace alignment;
    public ParticleSystemSortMode sortMode;
    public Mesh mesh;
    public Vector3 pivot;
    public float velocityScale, lengthScale = 2f;
  }
}
