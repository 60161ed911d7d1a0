namespace Quantum;

using Photon.Deterministic;

/// <summary>Hold timers and target selection for station purchases.</summary>
public unsafe class HeistPurchases : SystemMainThread
{
    /// <summary>
    /// Station -1 means no target; Advance treats any negative station as nothing to buy.
    /// </summary>
    public static void Clear(ref HeistSurvivor state) => (state.Station, state.PurchaseHold) = (-1, FP._0);

    /// <summary>
    /// Returns true once per hold: after a purchase fires, releasing the button is required before
    /// another can start.
    /// </summary>
    public static bool Advance(ref HeistSurvivor state, int station, bool held, bool allowed, FP duration, FP delta)
    {
        // Switching station, releasing, or losing permission restarts the timer from zero.
        if (state.Station != station || !held || !allowed)
            state.PurchaseHold = FP._0;
        state.Station = station;
        // The latch only clears on release, so a blocked or retargeted hold still cannot re-fire
        // until the button is let go.
        if (!held)
            state.PurchaseLatched = false;
        if (station < 0 || !held || !allowed || state.PurchaseLatched)
            return false;
        // Clamped to duration so the stored hold never exceeds the threshold.
        state.PurchaseHold = FPMath.Min(duration, state.PurchaseHold + delta);
        if (state.PurchaseHold < duration)
            return false;
        state.PurchaseLatched = true;
        return true;
    }

    public static int Select(Frame frame, EntityRef player, FPVector3 feet, Input input, HeistHordeConfig config)
    {
        // Aim vectors below this squared length are treated as no aim.
        if (input.AimDirection.SqrMagnitude < HeistMath.F(900))
            return -1;
        var aim = input.AimDirection.Normalized;
        var origin = feet + FPVector3.Up * HeistMath.F(450);
        // Projects the player's eye point onto the aim line, then steps back toward the aim
        // origin, never behind it.
        var target = input.AimOrigin + aim * FPMath.Max(FP._0, FPVector3.Dot(origin - input.AimOrigin, aim) - HeistMath.F(250));
        // Rejects aim lines that pass too far from the player's feet.
        if ((target - feet).SqrMagnitude > 900) return -1;
        var horde = frame.GetSingleton<HeistHorde>();
        var selected = -1; var enter = FP.MaxValue; var distance = FP.MaxValue;
        for (var i = 0; i < config.Supplies.Length; ++i)
        {
            var source = config.Supplies[i];
            if (!HeistProgression.HasRegions(horde, source.RequiredRegions)) continue;
            // Route stations are offered only while the route is still closed and its own regions
            // are unlocked.
            if (source.Kind == HeistSupplyKind.Route && (HeistProgression.RouteOpen(horde, source.Route) || !HeistProgression.HasRegions(horde, config.Routes[source.Route].RequiredRegions))) continue;
            var inverse = FPQuaternion.Inverse(source.FocusRotation);
            var local = inverse * (origin - source.FocusCenter);
            var extents = source.FocusExtents;
            var nearest = new FPVector3(FPMath.Clamp(local.X,-extents.X,extents.X), FPMath.Clamp(local.Y,-extents.Y,extents.Y), FPMath.Clamp(local.Z,-extents.Z,extents.Z));
            var offset = (local - nearest).SqrMagnitude;
            // The ray test uses a box padded on every axis, so aim slightly outside the focus box
            // still selects it.
            if (offset > source.Range * source.Range || !RayBox(inverse * (target - source.FocusCenter), inverse * aim, extents + FPVector3.One * HeistMath.F(40), out var rayEnter)) continue;
            // Nearest ray entry wins; on equal entry the station closer to the player wins, and
            // the earlier index keeps an exact tie.
            if (rayEnter > enter || rayEnter == enter && offset >= distance) continue;
            var source_focus = source.FocusCenter + source.FocusRotation * nearest;
            // Both the aim ray and the player's view of the station's closest point must be
            // unobstructed.
            if (!Clear(frame, player, target, target + aim * rayEnter) || !Clear(frame, player, origin, source_focus)) continue;
            (enter, distance, selected) = (rayEnter, offset, i);
        }
        return selected;
    }

    public static bool RayBox(FPVector3 origin, FPVector3 direction, FPVector3 extents, out FP enter)
    {
        // Exit starts at a fixed cap, so boxes farther along the ray than that are never hit.
        enter = FP._0; FP exit = 40;
        return Slab(origin.X, direction.X, extents.X, ref enter, ref exit) && Slab(origin.Y, direction.Y, extents.Y, ref enter, ref exit) && Slab(origin.Z, direction.Z, extents.Z, ref enter, ref exit);
    }

    static bool Slab(FP origin, FP direction, FP extent, ref FP enter, ref FP exit)
    {
        // A near-zero component is treated as parallel; the ray hits only if it already lies
        // inside that slab.
        if (FPMath.Abs(direction) < HeistMath.F(1)) return origin >= -extent && origin <= extent;
        var first = (-extent - origin) / direction; var second = (extent - origin) / direction;
        enter = FPMath.Max(enter, FPMath.Min(first, second));
        exit = FPMath.Min(exit, FPMath.Max(first, second));
        return enter <= exit;
    }

    static bool Clear(Frame frame, EntityRef player, FPVector3 from, FPVector3 to)
    {
        var delta = to - from; var distance = delta.Magnitude;
        // Very short segments count as clear without a raycast.
        if (distance <= HeistMath.F(100)) return true;
        // Stops short of the end point so the target's own collider does not block.
        var hits = frame.Physics3D.RaycastAll(from, delta / distance, distance - HeistMath.F(80), -1, HeistQueries.Solids);
        for (var i = 0; i < hits.Count; ++i) if (hits[i].Entity != player) return false;
        return true;
    }
}
