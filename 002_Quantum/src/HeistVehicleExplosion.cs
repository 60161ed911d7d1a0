/*
 * Detonates a wrecked vehicle and applies its blast. It records the explosion pose and marks every
 * side fully dented. If a horde config exists, it hurts survivors and damages and launches zombies
 * in range. It then overlaps a sphere to damage, wear down and push nearby physics entities. Every
 * target needs blast strength above zero and a clear line from the centre.
 */
using Photon.Deterministic;
using Quantum.Physics3D;
using static Quantum.HeistMath;
namespace Quantum {
public static class HeistVehicleExplosion {
  internal static unsafe void Detonate(Frame frame, EntityRef source, HeistVehicle*car, HeistVehicleConfig config) {
    Transform3D t=frame.Get<Transform3D>(source);FPVector3 center=t.Position+t.Rotation*config.BodyCenter;
    car->ExplosionFrame=frame.Number;car->ExplosionPosition=t.Position;car->ExplosionRotation=t.Rotation;car->ExplosionVelocity=frame.Get<PhysicsBody3D>(source).Velocity;
    car->DentLeft=car->DentRight=car->DentFront=car->DentRear=1;car->DentRoof=F(800);car->DamageSequence++;car->DamageFrame=frame.Number;
    // Kill credit goes to the last recorded damage owner, falling back to the driver.
    EntityRef owner=car->DamageOwner.IsValid?car->DamageOwner:car->Driver;HeistVehicleDamageTuning tuning=config.Damage;HeistHordeConfig hordeConfig=HeistHordeSystem.Config(frame);
    if(hordeConfig!=null) {
      var survivors=frame.Filter<HeistSurvivor,Transform3D>();
      while(survivors.NextUnsafe(out EntityRef survivor,out HeistSurvivor* survivorState,out Transform3D* survivorTransform)) {
        // A survivor inside another intact vehicle is shielded. Riders of the exploding vehicle
        // itself are not.
        if(survivorState->Health<=0)continue;EntityRef hull=HeistVehicleDamage.OccupiedHull(frame,survivor);if(hull!=source&&frame.TryGet(hull,out HeistVehicle owningVehicle)&&owningVehicle.Health>0)continue;
        FPVector3 point=survivorTransform->Position+FPVector3.Up*F(800);FP strength=Strength(center,point,tuning.ExplosionRadius);if(strength<=0||!Clear(frame,source,survivor,center,point))continue;
        HeistSurvival.Hurt(frame,survivor,tuning.ExplosionDamage*strength,center-point,hordeConfig);
      }
      var zombies=frame.Filter<HeistZombie,Transform3D>();
      while(zombies.NextUnsafe(out EntityRef zombie,out HeistZombie* zombieState,out Transform3D* zombieTransform)) {
        // Only a zombie that the horde damage call accepts is launched, at speed 5 plus ten times
        // strength.
        if(zombieState->State==ZombieState.Impacted)continue;FPVector3 point=zombieTransform->Position+FPVector3.Up*F(800);FP strength=Strength(center,point,tuning.ExplosionRadius);if(strength<=0||!Clear(frame,source,zombie,center,point))continue;
        if(HeistHordeSystem.Damage(frame,zombie,owner,point,tuning.ExplosionDamage*strength,false,false))
          HeistZombieVehicleImpacts.Launch(frame,zombie,point,Direction(center,point),5+strength*10,hordeConfig,false);
      }
    }
    // Hits are sorted by distance from the centre, and at most 64 of the nearest are handled.
    HitCollection3D hits=frame.Physics3D.OverlapShape(center,FPQuaternion.Identity,Shape3D.CreateSphere(tuning.ExplosionRadius),-1,QueryOptions.HitKinematics|QueryOptions.HitDynamics|QueryOptions.ComputeDetailedInfo);hits.Sort(center);int count=System.Math.Min(64,hits.Count);
    for(int index=0;index<count;index++) {
      // An entity with several colliders can appear more than once, so only its first hit counts.
      EntityRef hit=hits[index].Entity;bool duplicate=false;for(int first=0;first<index;first++) if(hits[first].Entity==hit){duplicate=true;break;}
      // Raccoons and zombies were handled above, and loot that is being carried is left alone.
      if(!hit.IsValid||hit==source||duplicate||!frame.TryGet(hit,out Transform3D transform)||frame.Has<HeistRaccoon>(hit)||frame.Has<HeistZombie>(hit)||frame.TryGet(hit,out HeistLoot loot)&&loot.Carrier.IsValid)continue;
      // Vehicles are measured at the hull point nearest the centre, so a long vehicle clipped by
      // the sphere is still hit.
      FPVector3 point=frame.Has<HeistVehicle>(hit)?HeistVehicleDamage.HullPoint(frame,hit,center):transform.Position;FP strength=Strength(center,point,tuning.ExplosionRadius);
      if(strength<=0||!Clear(frame,source,hit,center,point))continue;HeistVehicleDamage.Apply(frame,hit,tuning.ExplosionDamage*strength,point,owner);
      if(frame.Unsafe.TryGetPointer(hit,out HeistContent* content))content->Health=FPMath.Max(0,content->Health-tuning.ExplosionDamage*strength);
      if(frame.Unsafe.TryGetPointer(hit,out PhysicsBody3D* body)) {
        // Loot is made non-kinematic first so the blast can move it.
        if(frame.Has<HeistLoot>(hit))body->IsKinematic=false;
        // The push is capped at eight times the body's mass and tilted upward from the horizontal
        // direction away from the centre.
        if(!body->IsKinematic){body->WakeUp();FP impulse=FPMath.Min(tuning.ExplosionImpulse*strength,body->Mass*8);body->AddLinearImpulse((Direction(center,point)+FPVector3.Up*F(400)).Normalized*impulse);}
      }
    }
  }
  /// <summary>
  /// Falls off linearly and has a floor of F(150) inside the radius. Example: distance 0 gives 1,
  /// and any distance at or beyond the radius gives 0.
  /// </summary>
  static FP Strength(FPVector3 center,FPVector3 point,FP radius){FP distance=(point-center).Magnitude;return radius<=0||distance>=radius?0:FPMath.Max(F(150),1-distance/radius);}
  /// <summary>
  /// Horizontal only, with Forward as the fallback when the target is almost straight above or
  /// below the centre.
  /// </summary>
  static FPVector3 Direction(FPVector3 center,FPVector3 point){FPVector3 direction=point-center;direction.Y=0;return direction.SqrMagnitude>F(1)?direction.Normalized:FPVector3.Forward;}
  /// <summary>
  /// Blocked by any hit that is not the source, the target, a trigger, a raccoon, a zombie or loot,
  /// statics included. A very short offset always counts as clear.
  /// </summary>
  static bool Clear(Frame frame,EntityRef source,EntityRef target,FPVector3 from,FPVector3 point) {
    FPVector3 offset=point-from;if(offset.SqrMagnitude<F(1))return true;
    HitCollection3D hits=frame.Physics3D.RaycastAll(from,offset.Normalized,offset.Magnitude,-1,QueryOptions.HitStatics|QueryOptions.HitKinematics|QueryOptions.HitDynamics|QueryOptions.ComputeDetailedInfo);
    for(int index=0;index<hits.Count;index++) { Hit3D hit=hits[index]; if(hit.Entity==source||hit.Entity==target||hit.IsTrigger||frame.Has<HeistRaccoon>(hit.Entity)||frame.Has<HeistZombie>(hit.Entity)||frame.Has<HeistLoot>(hit.Entity)) continue; return false; }
    return true;
  }
}
}
