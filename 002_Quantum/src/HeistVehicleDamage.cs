/*
 * Tracks vehicle hull health from crashes, fire and explosions. Each frame Update snapshots body
 * velocities, counts down the crash cooldown, burns low-health vehicles and starts the explosion a
 * frame after a wreck. OnCollision3D turns the closing speed at a contact into damage through
 * Apply, which also records which side was dented. OccupiedHull and HullPoint give the explosion
 * code the hull that shelters a player and the nearest point on a hull box.
 */
using Photon.Deterministic;
using Quantum.Physics3D;
using UnityEngine;
using static Quantum.HeistMath;
namespace Quantum {
public class HeistVehicleDamage : SystemMainThread, ISignalOnCollision3D {
  public override unsafe void Update(Frame frame) {
    var vehicles = frame.Filter<HeistVehicle,PhysicsBody3D>();
    while (vehicles.NextUnsafe(out EntityRef entity, out HeistVehicle* car, out PhysicsBody3D* body)) {
      // OnCollision3D reads these stored values rather than the body's current velocity.
      car->CrashVelocity = body->Velocity; car->CrashAngularVelocity = body->AngularVelocity;
      car->CrashCooldown = FPMath.Max(0,car->CrashCooldown-frame.DeltaTime);
      HeistVehicleConfig config = frame.FindAsset<HeistVehicleConfig>(car->Config);
      // WreckFrame below the current frame means detonation comes at least one frame after the
      // wreck, and ExplosionFrame 0 makes it happen once.
      if (car->Health<=0 && car->ExplosionFrame==0 && car->WreckFrame<frame.Number) HeistVehicleExplosion.Detonate(frame,entity,car,config);
      // Once health falls to MaximumHealth times FireHealthFraction, it burns away at
      // MaximumHealth times BurnFractionPerSecond per second until the vehicle is wrecked.
      if (car->Health>0 && car->Health<=config.Damage.MaximumHealth*config.Damage.FireHealthFraction) {
        car->Health=FPMath.Max(0,car->Health-config.Damage.MaximumHealth*config.Damage.BurnFractionPerSecond*frame.DeltaTime); if (car->Health<=0) Wreck(frame,car);
      }
    }
  }
  /// <summary>
  /// Returns false and changes nothing for non-positive damage, a non-vehicle or an already wrecked
  /// hull. Otherwise it dents one zone, lowers health and reports true.
  /// </summary>
  public static unsafe bool Apply(Frame frame, EntityRef entity, FP damage, FPVector3 point, EntityRef owner=default) {
    HeistVehicle* car;
    if (damage<=0 || !frame.Unsafe.TryGetPointer(entity,out car) || car->Health<=0) return false;
    HeistVehicleConfig config = frame.FindAsset<HeistVehicleConfig>(car->Config); if (owner.IsValid) car->DamageOwner = owner;
    Transform3D t = frame.Get<Transform3D>(entity); FPVector3 local = FPQuaternion.Inverse(t.Rotation)*(point-t.Position)-config.BodyCenter;
    // The damage is capped at the remaining health, so a hit far above MaximumHealth dents no more
    // than one that just empties the hull.
    FP severity=FPMath.Min(damage,car->Health)/config.Damage.MaximumHealth*F(2400);
    // Each coordinate is divided by the box half-size. Example: a hit at local Z equal to
    // BodyExtents.Z with X 0 gives longitudinal 1 and lateral 0, so DentFront grows unless the
    // roof test wins first.
    FP lateral=local.X/config.BodyExtents.X, vertical=local.Y/config.BodyExtents.Y, longitudinal=local.Z/config.BodyExtents.Z;
    if (vertical>F(650)&&vertical>FPMath.Abs(lateral)&&vertical>FPMath.Abs(longitudinal)) car->DentRoof=FPMath.Clamp01(car->DentRoof+severity);
    else if (FPMath.Abs(longitudinal)>=FPMath.Abs(lateral)) { if(longitudinal>=0) car->DentFront=FPMath.Clamp01(car->DentFront+severity); else car->DentRear=FPMath.Clamp01(car->DentRear+severity); }
    else { if(lateral>=0) car->DentRight=FPMath.Clamp01(car->DentRight+severity); else car->DentLeft=FPMath.Clamp01(car->DentLeft+severity); }
    car->Health=FPMath.Max(0,car->Health-damage);
    // The sequence number and frame mark that the hull changed.
    car->DamageSequence++;
    car->DamageFrame=frame.Number;
    if (car->Health<=0) Wreck(frame,car);
    return true;
  }
  /// <summary>
  /// Stamping WreckFrame is what lets Update detonate the hull on a later frame.
  /// </summary>
  private static unsafe void Wreck(Frame frame,HeistVehicle*car) { car->WreckFrame=frame.Number; car->Throttle=0; car->HeadlightsOn=false; }
  public unsafe void OnCollision3D(Frame frame, CollisionInfo3D info) {
    // Zombie and raccoon contacts, wrecked hulls and hulls still in crash cooldown cause no crash
    // damage.
    HeistVehicle* car; if (info.IsSpeculativeCcdCollision||!frame.Unsafe.TryGetPointer(info.Entity,out car)||car->Health<=0||car->CrashCooldown>0||frame.Has<HeistZombie>(info.Other)||frame.Has<HeistRaccoon>(info.Other)||info.ContactPoints.Count==0) return;
    // The normal is flipped when needed so it points from the hull centre toward the contact.
    HeistVehicleConfig config=frame.FindAsset<HeistVehicleConfig>(car->Config); Transform3D t=frame.Get<Transform3D>(info.Entity); FPVector3 point=info.ContactPoints.Average; FPVector3 normal=info.ContactNormal; if(FPVector3.Dot(normal,point-t.Position-t.Rotation*config.BodyCenter)<0) normal=-normal;
    FPVector3 relative=car->CrashVelocity+FPVector3.Cross(car->CrashAngularVelocity,point-t.Position);
    HeistVehicle other;
    // Another vehicle contributes its stored velocity. Other bodies contribute their current point
    // velocity, and a static contact keeps only this vehicle's motion.
    if (frame.TryGet(info.Other,out other)&&frame.TryGet(info.Other,out Transform3D otherTransform)) relative-=other.CrashVelocity+FPVector3.Cross(other.CrashAngularVelocity,point-otherTransform.Position);
    else if (frame.Unsafe.TryGetPointer(info.Other,out PhysicsBody3D* otherBody)&&frame.Unsafe.TryGetPointer(info.Other,out Transform3D* otherGeometry)) {
      // Touching loot causes no crash damage at all.
      if (frame.Has<HeistLoot>(info.Other)) return;
      relative-=otherBody->GetPointVelocity(point,otherGeometry);
    }
    FP closingSpeed=FPMath.Max(0,FPVector3.Dot(relative,normal));
    // Example with the defaults: a closing speed of 15 minus the minimum of 5 gives 10, and 10
    // squared times scale 3 deals 300 damage. Any closing speed above 40 is capped at 35, which
    // deals 3675.
    FP speed=FPMath.Clamp(closingSpeed-config.Damage.CrashMinimumSpeed,0,35);
    if(speed<=0)return;
    if (Apply(frame,info.Entity,speed*speed*config.Damage.CrashDamageScale,point)) car->CrashCooldown=config.Damage.CrashCooldown;
  }
  /// <summary>
  /// Returns the vehicle sheltering the player: one where they sit as driver or gunner with no
  /// transfer under way, or a walkable-interior support vehicle whose hull box contains them.
  /// Otherwise it returns default.
  /// </summary>
  public static EntityRef OccupiedHull(Frame frame, EntityRef player) {
    if (!frame.TryGet<HeistRaccoon>(player,out var rider)) return default;
    if (frame.TryGet<HeistVehicle>(rider.Vehicle,out var car)&&((car.Driver==player&&car.TransferPhase==0)||(car.Gunner==player&&car.GunnerTransferPhase==0))) return rider.Vehicle;
    if (!frame.TryGet<HeistVehicle>(rider.SupportVehicle,out var support)||!frame.TryGet<Transform3D>(rider.SupportVehicle,out var supportTransform)||!frame.TryGet<Transform3D>(player,out var playerTransform)) return default;
    HeistVehicleConfig config=frame.FindAsset<HeistVehicleConfig>(support.Config);FPVector3 local=FPQuaternion.Inverse(supportTransform.Rotation)*(playerTransform.Position-supportTransform.Position)-config.BodyCenter;
    // The height test runs from slightly below the box floor to a margin below its top.
    return config.WalkableInterior&&FPMath.Abs(local.X)<config.BodyExtents.X&&FPMath.Abs(local.Z)<config.BodyExtents.Z&&local.Y>-config.BodyExtents.Y-F(100)&&local.Y<config.BodyExtents.Y-F(350)?rider.SupportVehicle:default;
  }
  /// <summary>
  /// Clamps the point into the hull box in local space and returns it in world space. A point
  /// already inside comes back unchanged.
  /// </summary>
  public static FPVector3 HullPoint(Frame frame, EntityRef hull, FPVector3 from) {
    HeistVehicle car=frame.Get<HeistVehicle>(hull);HeistVehicleConfig config=frame.FindAsset<HeistVehicleConfig>(car.Config);Transform3D t=frame.Get<Transform3D>(hull);
    FPVector3 local=FPQuaternion.Inverse(t.Rotation)*(from-t.Position)-config.BodyCenter;
    FPVector3 inside=config.BodyCenter+new FPVector3(FPMath.Clamp(local.X,-config.BodyExtents.X,config.BodyExtents.X),FPMath.Clamp(local.Y,-config.BodyExtents.Y,config.BodyExtents.Y),FPMath.Clamp(local.Z,-config.BodyExtents.Z,config.BodyExtents.Z));
    return t.Position+t.Rotation*inside;
  }
}
}
