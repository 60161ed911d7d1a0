/*
 * Wraps the frame's physics and the KCC's shape queries with filters for aiming, sweeping and
 * space checks. Casts and overlaps borrow pooled KCCShapeCastInfo or KCCOverlapInfo objects and
 * return them in finally blocks, so the info must not be kept after a query returns.
 */
namespace Quantum;

using Photon.Deterministic;
using Physics3D;

public static unsafe class HeistQueries
{
    /// <summary>
    /// Solid geometry of every body type with detailed hit data; triggers are excluded.
    /// </summary>
    public const QueryOptions Solids = QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics | QueryOptions.ComputeDetailedInfo;

    /// <summary>
    /// Returns the nearest accepted hit. One statics raycast sets the baseline; kinematic and
    /// dynamic hits, plus triggers in weapon mode, replace it only when they are closer and are not
    /// the owner.
    /// </summary>
    public static bool ClosestRay(Frame frame, FPVector3 origin, FPVector3 direction, FP distance,
        EntityRef owner, out Hit3D nearest, bool weapon = false, EntityRef vehicle = default)
    {
        var first = frame.Physics3D.Raycast(origin, direction, distance, -1, QueryOptions.HitStatics | QueryOptions.ComputeDetailedInfo);
        nearest = first ?? default;
        var closest = first.HasValue ? nearest.CastDistanceNormalized : FP.MaxValue;
        var hits = frame.Physics3D.RaycastAll(origin, direction, distance, -1,
            QueryOptions.HitKinematics | QueryOptions.HitDynamics | QueryOptions.ComputeDetailedInfo | (weapon ? QueryOptions.HitTriggers : default));
        for (var i = 0; i < hits.Count; ++i)
        {
            var hit = hits[i];
            if (hit.Entity == owner || hit.CastDistanceNormalized >= closest)
                continue;
            // Weapon rays ignore the shooter's vehicle, any raccoon, triggers other than zombies,
            // and carried loot. Static hits never pass through this filter.
            if (weapon && ((vehicle.IsValid && hit.Entity == vehicle) || frame.Has<HeistRaccoon>(hit.Entity) ||
                (hit.IsTrigger && !frame.Has<HeistZombie>(hit.Entity)) || (frame.TryGet<HeistLoot>(hit.Entity, out var loot) && loot.Carrier.IsValid)))
                continue;
            closest = hit.CastDistanceNormalized; nearest = hit;
        }
        return closest != FP.MaxValue;
    }

    public static bool Cast(KCCContext context, FPVector3 start, FP radius, FPVector3 direction, FP distance, out Hit3D hit, out FP travelled)
    {
        hit = default; travelled = distance;
        var shape = KCCShapeCastInfo.Get();
        try
        {
            if (radius > 0)
                context.KCC->SphereCast(context, shape, start, radius, direction, distance, Solids);
            else
                context.KCC->RayCast(context, shape, start, direction, distance, Solids);
            foreach (var result in shape.ColliderHits)
            {
                // Hits at a normalized distance of HeistMath.F(1) or less are skipped. The first
                // later hit in list order is used, and travelled is its fraction of distance, or
                // the full distance when nothing is hit.
                if (result.PhysicsHit.CastDistanceNormalized <= HeistMath.F(1))
                    continue;
                hit = result.PhysicsHit;
                travelled = hit.CastDistanceNormalized * distance;
                return true;
            }
            return false;
        }
        finally { KCCShapeCastInfo.Return(shape); }
    }

    public static bool Occupy(KCCContext context, FPVector3 bottom, FP height)
    {
        var overlap = KCCOverlapInfo.Get();
        try
        {
            // The capsule is narrower and shorter than the KCC by small margins, and the space
            // counts as free only when no collider overlaps it.
            var radius = context.KCC->Data.Radius - HeistMath.F(30);
            context.KCC->CapsuleOverlap(context, overlap, bottom + FPVector3.Up * HeistMath.F(15),
                radius, height - HeistMath.F(20), Solids);
            return overlap.ColliderHits.Count == 0;
        }
        finally { KCCOverlapInfo.Return(overlap); }
    }

    public static bool ClearSegment(KCCContext context, FPVector3 from, FPVector3 to)
    {
        var delta = to - from;
        var distance = delta.Magnitude;
        // Moves shorter than HeistMath.F(1) pass without a sweep. Longer ones sweep a slightly
        // shrunk copy of the KCC capsule along the whole segment.
        if (distance < HeistMath.F(1))
            return true;
        var shape = KCCShapeCastInfo.Get();
        try
        {
            context.KCC->CapsuleCast(context, shape, from + FPVector3.Up * HeistMath.F(25),
                context.KCC->Data.Radius - HeistMath.F(25), context.KCC->Data.Height - HeistMath.F(30), delta / distance, distance, Solids);
            return shape.ColliderHits.Count == 0;
        }
        finally { KCCShapeCastInfo.Return(shape); }
    }
}
