// Stand-in for Quantum's kinematic character controller addon (KCC): component, data, settings, processors and their stages,
// query helpers, and the system that moves each KCC through its processors.
using System;
using System.Collections.Generic;
using Photon.Deterministic;
using Quantum.Core;
using Quantum.Physics3D;

namespace Quantum {
  /// <summary>
  /// Each KCC with a Transform3D is moved every update. Its processors' BeforeMove hooks run first,
  /// then the move is split into steps, and each step runs depenetration, contact and ground
  /// detection, then the AfterMoveStep hooks. The AfterMove hooks run last, and the result is
  /// written back to the transform and to any collider the system created. Shape casts, overlaps
  /// and contexts are pooled per thread and returned in finally blocks.
  /// </summary>
  [Flags]
  public enum EKCCCollisionType { None = 0, Ground = 1, Slope = 2, Wall = 4, Hang = 8, Top = 16 }
  public enum EKCCCollisionSource : byte { None, Collider, Trigger }

  public struct KCCCollision {
    public QEnum8<EKCCCollisionSource> Source;
    public EntityRef Reference;
    public AssetRef Processor;
  }

  public struct KCCData {
    public FPVector3 BasePosition, TargetPosition, GroundPosition, GroundNormal;
    public FPVector3 KinematicVelocity, DynamicVelocity, RealVelocity, Gravity, TransformDirection;
    public FPQuaternion TransformRotation;
    public FP RealSpeed, LookYaw, Height, Radius, MaxGroundAngle, MaxWallAngle, MaxHangAngle;
    public bool IsGrounded, WasGrounded, HasJumped, IsSnappingToGround;
  }

  public class KCCSettings : AssetObject {
    public FP Radius = FP._0_50, Height = 2, MaxGroundAngle = 60, MaxWallAngle = 5, MaxHangAngle = 30;
    /// Layer of the capsule collider the KCC gives its entity.
    public int Layer;
    public AssetRef<KCCProcessor>[] Processors = Array.Empty<AssetRef<KCCProcessor>>();
  }

  public class KCCProcessor : AssetObject { }

  public sealed class KCCProcessorInfo { }

  public interface IBeforeMove { void BeforeMove(KCCContext context, KCCProcessorInfo info); }
  public interface IAfterMoveStep { void AfterMoveStep(KCCContext context, KCCProcessorInfo info, KCCOverlapInfo overlapInfo); }
  public interface IAfterMove { void AfterMove(KCCContext context, KCCProcessorInfo info); }

  public struct KCCHit {
    public Hit3D PhysicsHit;
    public EKCCCollisionType CollisionType;
  }

  public sealed class KCCShapeCastInfo {
    [ThreadStatic] static Stack<KCCShapeCastInfo> pool;
    public readonly List<KCCHit> ColliderHits = new List<KCCHit>();
    public static KCCShapeCastInfo Get() => (pool ??= new()).Count > 0 ? pool.Pop() : new KCCShapeCastInfo();
    public static void Return(KCCShapeCastInfo info) { info.ColliderHits.Clear(); (pool ??= new()).Push(info); }
  }

  public sealed class KCCOverlapInfo {
    [ThreadStatic] static Stack<KCCOverlapInfo> pool;
    public readonly List<KCCHit> ColliderHits = new List<KCCHit>();
    /// Where the current move step started and the displacement it asked for.
    internal FPVector3 StepStart, StepDelta;
    public static KCCOverlapInfo Get() => (pool ??= new()).Count > 0 ? pool.Pop() : new KCCOverlapInfo();
    public static void Return(KCCOverlapInfo info) { info.ColliderHits.Clear(); (pool ??= new()).Push(info); }
  }

  public sealed unsafe class KCCContext {
    [ThreadStatic] static Stack<KCCContext> pool;
    public Frame Frame;
    public EntityRef Entity;
    public KCC* KCC;
    public KCCSettings Settings;

    public static KCCContext Get(Frame frame, EntityRef entity) {
      var context = (pool ??= new()).Count > 0 ? pool.Pop() : new KCCContext();
      context.Frame = frame; context.Entity = entity;
      context.KCC = frame.Unsafe.GetPointer<KCC>(entity);
      context.KCC->Self = entity;
      context.Settings = KCCSystem.SettingsOf(frame, *context.KCC);
      return context;
    }
    public static void Return(KCCContext context) { context.Frame = null; context.KCC = null; context.Settings = null; (pool ??= new()).Push(context); }
  }

  public unsafe struct KCC : IComponent {
    public AssetRef<KCCSettings> Settings;
    public KCCData Data;
    internal EntityRef Self;
    internal bool Initialized, Inactive, OwnsCollider;

    public void Teleport(FrameBase frame, FPVector3 position) {
      Data.BasePosition = Data.TargetPosition = position;
      if (frame is Frame f && f.Unsafe.TryGetPointer<Transform3D>(Self, out var transform)) transform->Position = position;
    }
    public void SetActive(bool active) => Inactive = !active;
    public void SetLookRotation(FPQuaternion rotation) {
      var forward = PhysicsGeometry.Rot(rotation) * FPVector3.Forward;
      Data.LookYaw = FPMath.Atan2(forward.X, forward.Z) * FP.Rad2Deg;
    }
    public void SetKinematicVelocity(FPVector3 velocity) => Data.KinematicVelocity = velocity;
    public void SetDynamicVelocity(FPVector3 velocity) => Data.DynamicVelocity = velocity;

    // Queries ignore the KCC's own entity; cast hits come nearest first.
    public void RayCast(KCCContext context, KCCShapeCastInfo info, FPVector3 position, FPVector3 direction, FP distance, QueryOptions options) {
      var hits = context.Frame.Physics3D.RaycastAll(position, direction, distance, -1, options);
      hits.SortByDistance();
      Fill(context, info.ColliderHits, hits);
    }
    public void SphereCast(KCCContext context, KCCShapeCastInfo info, FPVector3 position, FP radius, FPVector3 direction, FP distance, QueryOptions options) {
      var hits = context.Frame.Physics3D.ShapeCast(position, FPQuaternion.Identity, Shape3D.CreateSphere(radius), direction * distance, -1, options, context.Entity);
      hits.SortByDistance();
      Fill(context, info.ColliderHits, hits);
    }
    /// position is the bottom of the capsule.
    public void CapsuleCast(KCCContext context, KCCShapeCastInfo info, FPVector3 position, FP radius, FP height, FPVector3 direction, FP distance, QueryOptions options) {
      var hits = context.Frame.Physics3D.ShapeCast(position, FPQuaternion.Identity, Capsule(radius, height), direction * distance, -1, options, context.Entity);
      hits.SortByDistance();
      Fill(context, info.ColliderHits, hits);
    }
    public void CapsuleOverlap(KCCContext context, KCCOverlapInfo info, FPVector3 position, FP radius, FP height, QueryOptions options) =>
      Fill(context, info.ColliderHits, context.Frame.Physics3D.Overlap(position, FPQuaternion.Identity, Capsule(radius, height), -1, options, context.Entity));

    internal static Shape3D Capsule(FP radius, FP height) => Shape3D.CreateCapsule(radius, height / 2 - radius, FPVector3.Up * (height / 2));

    static void Fill(KCCContext context, List<KCCHit> into, HitCollection3D hits) {
      into.Clear();
      for (var i = 0; i < hits.Count; i++)
        if (hits[i].IsStatic || hits[i].Entity != context.Entity)
          into.Add(new KCCHit { PhysicsHit = hits[i], CollisionType = KCCSystem.Classify(context.KCC->Data, hits[i].Normal) });
    }
  }

  /// Lifts the character onto a step that blocked this move step, when a walkable top lies within StepHeight.
  public unsafe class StepUpProcessor : KCCProcessor, IAfterMoveStep {
    public FP StepHeight = FP._1 / 4;

    public void AfterMoveStep(KCCContext context, KCCProcessorInfo info, KCCOverlapInfo overlapInfo) {
      ref var d = ref context.KCC->Data;
      var lost = (overlapInfo.StepDelta - (d.TargetPosition - overlapInfo.StepStart)).XZ.XOY;
      if (lost.SqrMagnitude < FP._1 / 10000) return;
      var blocked = false;
      foreach (var hit in overlapInfo.ColliderHits) blocked |= (hit.CollisionType & (EKCCCollisionType.Wall | EKCCCollisionType.Slope)) != 0;
      if (!blocked) return;
      // Forward by at least the radius, so the capsule's bottom comes over the step's top even after a short (walking) move step.
      var raised = d.TargetPosition + FPVector3.Up * StepHeight + lost.Normalized * FPMath.Max(lost.Magnitude, d.Radius);
      if (KCCSystem.Blocked(context, raised)) return;
      var cast = KCCShapeCastInfo.Get();
      try {
        context.KCC->CapsuleCast(context, cast, raised, d.Radius, d.Height, FPVector3.Down, StepHeight, PhysicsSystem3D.Solids);
        foreach (var hit in cast.ColliderHits) {
          if (hit.CollisionType != EKCCCollisionType.Ground) continue;
          var landing = raised + FPVector3.Down * (hit.PhysicsHit.CastDistanceNormalized * StepHeight);
          if (landing.Y <= d.TargetPosition.Y + FP._1 / 100) return;
          d.TargetPosition = landing;
          d.IsGrounded = true; d.GroundNormal = hit.PhysicsHit.Normal; d.GroundPosition = hit.PhysicsHit.Point;
          return;
        }
      } finally { KCCShapeCastInfo.Return(cast); }
    }
  }

  /// Keeps a character that was grounded on the ground below it, up to SnapDistance down.
  public unsafe class GroundSnapProcessor : KCCProcessor, IAfterMoveStep {
    public FP SnapDistance = FP._1 / 4;

    public void AfterMoveStep(KCCContext context, KCCProcessorInfo info, KCCOverlapInfo overlapInfo) {
      ref var d = ref context.KCC->Data;
      if (d.IsGrounded || !d.WasGrounded || d.HasJumped) return;
      var cast = KCCShapeCastInfo.Get();
      try {
        context.KCC->CapsuleCast(context, cast, d.TargetPosition, d.Radius, d.Height, FPVector3.Down, SnapDistance, PhysicsSystem3D.Solids);
        foreach (var hit in cast.ColliderHits) {
          if (hit.CollisionType != EKCCCollisionType.Ground) continue;
          d.TargetPosition += FPVector3.Down * (hit.PhysicsHit.CastDistanceNormalized * SnapDistance);
          d.IsGrounded = d.IsSnappingToGround = true;
          d.GroundNormal = hit.PhysicsHit.Normal; d.GroundPosition = hit.PhysicsHit.Point;
          return;
        }
      } finally { KCCShapeCastInfo.Return(cast); }
    }
  }

  /// Refreshes the contacts and ground state after the other processors adjusted the position.
  public unsafe class EnvironmentProcessor : KCCProcessor {
    public static void ProcessAfterMoveStep(KCCContext context, KCCProcessorInfo info, KCCOverlapInfo overlapInfo) {
      if (!context.KCC->Data.IsSnappingToGround) KCCSystem.Detect(context, overlapInfo);
    }
  }

  /// Moves every active KCC: processors' BeforeMove, the move in steps (depenetration, contacts, ground, AfterMoveStep), then AfterMove.
  public unsafe class KCCSystem : SystemMainThread {
    static readonly KCCSettings defaults = new KCCSettings();
    static readonly FP Skin = FP._1 / 50;

    internal static KCCSettings SettingsOf(Frame frame, KCC kcc) => frame.FindAsset(kcc.Settings) ?? defaults;

    public override void Update(Frame frame) {
      var all = frame.Filter<KCC, Transform3D>();
      while (all.NextUnsafe(out var entity, out var kcc, out var transform)) Move(frame, entity, kcc, transform);
    }

    static void Move(Frame frame, EntityRef entity, KCC* kcc, Transform3D* transform) {
      var settings = SettingsOf(frame, *kcc);
      ref var d = ref kcc->Data;
      kcc->Self = entity;
      if (!kcc->Initialized) {
        kcc->Initialized = true;
        d.BasePosition = d.TargetPosition = transform->Position;
        d.Radius = settings.Radius; d.Height = settings.Height; d.GroundNormal = FPVector3.Up;
        kcc->SetLookRotation(transform->Rotation);
        if (!frame.Has<PhysicsCollider3D>(entity)) {
          kcc->OwnsCollider = true;
          frame.Add(entity, PhysicsCollider3D.Create(frame, KCC.Capsule(d.Radius, d.Height), null, false, settings.Layer));
        }
      }
      if (kcc->Inactive) {
        d.BasePosition = d.TargetPosition = transform->Position;
        d.RealVelocity = FPVector3.Zero; d.RealSpeed = 0;
        UpdateCollider(frame, entity, kcc);
        return;
      }
      d.WasGrounded = d.IsGrounded; d.HasJumped = d.IsSnappingToGround = false;
      d.BasePosition = d.TargetPosition;
      d.MaxGroundAngle = settings.MaxGroundAngle; d.MaxWallAngle = settings.MaxWallAngle; d.MaxHangAngle = settings.MaxHangAngle;
      d.Gravity = FPVector3.Zero;
      Face(ref d);
      var context = KCCContext.Get(frame, entity);
      var overlap = KCCOverlapInfo.Get();
      var info = new KCCProcessorInfo();
      try {
        var processors = Processors(context, settings, overlap);
        foreach (var processor in processors)
          if (processor is IBeforeMove before) before.BeforeMove(context, info);
        Face(ref d);
        var dt = frame.DeltaTime;
        var delta = (d.KinematicVelocity + d.DynamicVelocity) * dt;
        var steps = Math.Clamp(FPMath.CeilToInt(delta.Magnitude / FPMath.Max(d.Radius / 2, FP._1 / 20)), 1, 12);
        for (var step = 0; step < steps; step++) {
          overlap.StepStart = d.TargetPosition; overlap.StepDelta = delta / steps;
          d.TargetPosition += overlap.StepDelta;
          Depenetrate(context);
          Detect(context, overlap);
          foreach (var processor in processors)
            if (processor is IAfterMoveStep afterStep) afterStep.AfterMoveStep(context, info, overlap);
        }
        d.RealVelocity = (d.TargetPosition - d.BasePosition) / dt;
        d.RealSpeed = d.RealVelocity.Magnitude;
        foreach (var processor in processors)
          if (processor is IAfterMove after) after.AfterMove(context, info);
      } finally {
        KCCOverlapInfo.Return(overlap);
        KCCContext.Return(context);
      }
      Face(ref d);
      transform->Position = d.TargetPosition;
      transform->Rotation = d.TransformRotation;
      UpdateCollider(frame, entity, kcc);
    }

    static void Face(ref KCCData d) {
      d.TransformRotation = FPQuaternion.Euler(0, d.LookYaw, 0);
      d.TransformDirection = d.TransformRotation * FPVector3.Forward;
    }

    static void UpdateCollider(Frame frame, EntityRef entity, KCC* kcc) {
      if (!kcc->OwnsCollider || !frame.Unsafe.TryGetPointer<PhysicsCollider3D>(entity, out var collider)) return;
      collider->Shape = KCC.Capsule(kcc->Data.Radius, kcc->Data.Height);
      collider->Enabled = !kcc->Inactive;
    }

    /// The settings' processors, then those linked by KCCProcessorLink on the entity or on entities it touches.
    static List<KCCProcessor> Processors(KCCContext context, KCCSettings settings, KCCOverlapInfo overlap) {
      var frame = context.Frame;
      var list = new List<KCCProcessor>();
      foreach (var reference in settings.Processors) Include(list, frame.FindAsset(reference));
      if (frame.ComponentCount<KCCProcessorLink>() == 0) return list;
      if (frame.TryGet(context.Entity, out KCCProcessorLink own)) Include(list, frame.FindAsset(own.Processor));
      Detect(context, overlap);
      foreach (var hit in overlap.ColliderHits)
        if (frame.TryGet(hit.PhysicsHit.Entity, out KCCProcessorLink link)) Include(list, frame.FindAsset(link.Processor));
      return list;
    }

    static void Include(List<KCCProcessor> list, KCCProcessor processor) {
      if (processor != null && !list.Contains(processor)) list.Add(processor);
    }

    /// Pushes the capsule out of solid colliders: off walls along their normal, off walkable ground straight up.
    static void Depenetrate(KCCContext context) {
      ref var d = ref context.KCC->Data;
      var minimum = FP._1 / 2000;
      for (var pass = 0; pass < 4; pass++) {
        var hits = context.Frame.Physics3D.Overlap(d.TargetPosition, FPQuaternion.Identity, KCC.Capsule(d.Radius, d.Height), -1, PhysicsSystem3D.Solids, context.Entity);
        var moved = false;
        for (var i = 0; i < hits.Count; i++) {
          var hit = hits[i];
          if (hit.OverlapPenetration <= minimum) continue;
          var ground = Classify(d, hit.Normal) == EKCCCollisionType.Ground;
          d.TargetPosition += ground ? FPVector3.Up * FPMath.Min(hit.OverlapPenetration / hit.Normal.Y, hit.OverlapPenetration * 3) : hit.Normal * hit.OverlapPenetration;
          moved = true;
        }
        if (!moved) break;
      }
    }

    /// Contacts within a small skin of the capsule, and the ground among them (none on a frame that jumped).
    internal static void Detect(KCCContext context, KCCOverlapInfo overlap) {
      ref var d = ref context.KCC->Data;
      context.KCC->CapsuleOverlap(context, overlap, d.TargetPosition - FPVector3.Up * Skin, d.Radius + Skin, d.Height + 2 * Skin, PhysicsSystem3D.Solids);
      var found = false; var normal = FPVector3.Up; var point = d.TargetPosition; FP gap = 0;
      foreach (var hit in overlap.ColliderHits)
        if (hit.CollisionType == EKCCCollisionType.Ground && (!found || hit.PhysicsHit.Normal.Y > normal.Y)) {
          found = true; normal = hit.PhysicsHit.Normal; point = hit.PhysicsHit.Point; gap = Skin - hit.PhysicsHit.OverlapPenetration;
        }
      d.IsGrounded = found && !d.HasJumped;
      // A grounded capsule that is not rising settles onto the ground it found within the skin.
      if (d.IsGrounded && gap > 0 && d.KinematicVelocity.Y + d.DynamicVelocity.Y <= 0) d.TargetPosition.Y -= gap / normal.Y;
      d.GroundNormal = d.IsGrounded ? normal : FPVector3.Up;
      d.GroundPosition = d.IsGrounded ? point : d.TargetPosition;
    }

    internal static bool Blocked(KCCContext context, FPVector3 position) {
      ref var d = ref context.KCC->Data;
      var hits = context.Frame.Physics3D.Overlap(position, FPQuaternion.Identity, KCC.Capsule(d.Radius, d.Height), -1, PhysicsSystem3D.Solids, context.Entity);
      for (var i = 0; i < hits.Count; i++) if (hits[i].OverlapPenetration > FP._1 / 1000) return true;
      return false;
    }

    internal static EKCCCollisionType Classify(in KCCData d, FPVector3 normal) {
      FP ground = d.MaxGroundAngle == 0 ? defaults.MaxGroundAngle : d.MaxGroundAngle;
      var y = normal.Y;
      if (y >= FPMath.Cos(ground * FP.Deg2Rad)) return EKCCCollisionType.Ground;
      if (y > FPMath.Sin(d.MaxWallAngle * FP.Deg2Rad)) return EKCCCollisionType.Slope;
      if (y >= -FPMath.Sin(d.MaxWallAngle * FP.Deg2Rad)) return EKCCCollisionType.Wall;
      if (y >= -FPMath.Sin(d.MaxHangAngle * FP.Deg2Rad)) return EKCCCollisionType.Hang;
      return EKCCCollisionType.Top;
    }
  }
}
