/*
 * Runs route unlocks for a horde round as bitmasks on the HeistHorde singleton. Purchase spends a
 * survivor's points to set a route bit and open its regions. Update animates every barrier of an
 * unlocked route open and enables the route's navmesh region only once all its barriers are fully
 * open. ReachableZones floods navigation zones outward from living survivors, passing only through
 * zones whose required routes are enabled.
 */
namespace Quantum {
  using Photon.Deterministic;

  public unsafe class HeistProgression : SystemMainThread {
    /// <summary>
    /// Route bits share one int, so route indices stay below 29 and 1 &lt;&lt; route stays in
    /// range.
    /// </summary>
    public const int MaximumRoutes = 29;
    public const int MaximumNavigationZones = 512;

    /// <summary>
    /// Every bit of mask must be open, so a zero mask always passes.
    /// </summary>
    public static bool HasRegions(HeistHorde round, int mask) => (round.OpenRegions & mask) == mask;
    public static bool RouteOpen(HeistHorde round, int route) => route >= 0 && route < MaximumRoutes && (round.UnlockedRoutes & (1 << route)) != 0;
    public static bool RequirementsMet(HeistHorde round, HeistUnlockRoute route) => (round.CompletedGateRequirements & route.RequiredFlags) == route.RequiredFlags;

    public static bool Purchase(ref HeistHorde round, ref HeistSurvivor survivor, HeistHordeConfig config, int route) {
      // Out-of-range routes and routes already unlocked fail without spending anything.
      if (route < 0 || route >= config.Routes.Length || RouteOpen(round, route)) return false;
      var gate = config.Routes[route];
      if (!HasRegions(round, gate.RequiredRegions) || !RequirementsMet(round, gate) || survivor.Points < gate.Price) return false;
      // A successful purchase sets a 0.5 s cooldown and records the spend as a negative reward.
      survivor.Points -= gate.Price; survivor.PurchaseCooldown = HeistMath.F(500);
      ++survivor.RewardSequence; survivor.LastReward = -gate.Price;
      round.UnlockedRoutes |= 1 << route; round.OpenRegions |= gate.OpensRegions;
      round.LastUnlock = route; ++round.UnlockSequence; return true;
    }

    public override void OnInit(Frame frame) {
      var config = HeistHordeSystem.Config(frame); if (config == null) return;
      // Route regions start disabled, and Update enables them. Routes with region 0 have no
      // navmesh region.
      foreach (var route in config.Routes) if (route.NavigationRegion > 0) frame.NavMeshRegionMask->ToggleRegion(route.NavigationRegion, false);
      for (int i = 0; i < config.Barriers.Length; ++i) {
        var gate = config.Barriers[i]; var entity = frame.Create();
        // Index links the entity back to its entry in config.Barriers.
        frame.Add(entity, new HeistRouteBarrier { Index = i });
        frame.Add(entity, new Transform3D { Position = gate.Position, Rotation = gate.Rotation });
        frame.Add(entity, PhysicsCollider3D.Create(frame, Shape3D.CreateBox(gate.Extents, gate.Center), null, false, gate.Layer));
      }
    }

    public override void Update(Frame frame) {
      var config = HeistHordeSystem.Config(frame); if (config == null) return;
      var round = frame.GetSingleton<HeistHorde>(); var query = frame.Filter<HeistRouteBarrier, Transform3D>();
      // open starts from the unlocked bits. A route loses its bit while any of its barriers is
      // below full progress, so a route with no barriers enables as soon as it is bought.
      int open = round.UnlockedRoutes;
      while (query.NextUnsafe(out var entity, out var barrier, out var transform)) {
        var gate = config.Barriers[barrier->Index];
        if (RouteOpen(round, gate.Route) && barrier->Progress < 1) {
          // Progress grows by dt / OpenSeconds each frame, so a 2 s gate takes 120 frames at 60
          // fps.
          barrier->Progress = FPMath.Min(FP._1, barrier->Progress + frame.DeltaTime / gate.OpenSeconds);
          if (gate.Retract) {
            RetractedShape(gate, barrier->Progress, out var retracted, out var extents, out var center);
            transform->Position = retracted;
            // A fully retracted barrier loses its collider. Otherwise the box is rebuilt at its
            // shrunken size each frame.
            if (barrier->Progress >= 1) frame.Remove<PhysicsCollider3D>(entity);
            else if (frame.Unsafe.TryGetPointer<PhysicsCollider3D>(entity, out var collider)) collider->Shape = Shape3D.CreateBox(extents, center);
          } else transform->Position = gate.Position + gate.OpenOffset * barrier->Progress;
        }
        if (barrier->Progress < 1) open &= ~(1 << gate.Route);
      }
      // Region toggling runs every frame, including frames where nothing changed.
      for (int i = 0; i < config.Routes.Length; ++i) if (config.Routes[i].NavigationRegion > 0) frame.NavMeshRegionMask->ToggleRegion(config.Routes[i].NavigationRegion, (open & (1 << i)) != 0);
    }

    public static void RetractedShape(HeistRouteBarrierDefinition gate, FP progress, out FPVector3 position, out FPVector3 extents, out FPVector3 center) {
      progress = FPMath.Clamp(progress, FP._0, FP._1); extents = gate.Extents; center = gate.Center;
      FPVector3 local;
      if (gate.OpeningDirection == HeistGateOpening.None || gate.OpeningDirection == HeistGateOpening.VerticalDown) {
        var sign = gate.OpeningDirection == HeistGateOpening.VerticalDown ? -1 : 1;
        // With centre Y 1, extent 1 and progress 0.5, the default opening moves the box up 1 and
        // halves both values, so it still ends at its top face (y = 2). VerticalDown instead keeps
        // its bottom face.
        local = FPVector3.Up * (center.Y + extents.Y * sign) * progress; extents.Y *= 1 - progress; center.Y *= 1 - progress;
      } else {
        var sign = gate.OpeningDirection == HeistGateOpening.HorizontalLeft ? -1 : 1;
        // Horizontal gates collapse the same way along X, toward the -X face for HorizontalLeft
        // and the +X face otherwise.
        local = FPVector3.Right * (center.X + extents.X * sign) * progress; extents.X *= 1 - progress; center.X *= 1 - progress;
      }
      position = gate.Position + gate.Rotation * local;
    }

    public static NavMeshRegionMask GetNavigationMask(Frame frame) => *frame.NavMeshRegionMask;

    /// <summary>
    /// The caller's buffer must hold one flag per navigation zone. A zone is marked before it is
    /// queued, so each zone enters the queue at most once.
    /// </summary>
    public static void ReachableZones(Frame frame, HeistHordeConfig config, bool* reachable) {
      int count = config.NavigationZones.Length;
      for (int i = 0; i < count; ++i) reachable[i] = false;
      int open = 0;
      for (int i = 0; i < config.Routes.Length; ++i) if (config.Routes[i].NavigationRegion > 0 && frame.NavMeshRegionMask->IsRegionEnabled(config.Routes[i].NavigationRegion)) open |= 1 << i;
      int* queue = stackalloc int[MaximumNavigationZones]; int head = 0, tail = 0;
      var navigation = frame.FindAsset(config.Navigation); var mask = *frame.NavMeshRegionMask; var query = frame.Filter<HeistSurvivor, Transform3D>();
      int index = 0; FPVector3 closest = default;
      // Seeds come from living survivors whose closest triangle within 3 passes ClearAttack.
      // TriangleZones maps that triangle to a zone, and a negative value means no zone.
      while (query.Next(out var entity, out var survivor, out var transform)) if (survivor.Health > 0 && navigation.FindClosestTriangle(frame, transform.Position, 3, ref mask, ref index, ref closest) && HeistHordeSystem.ClearAttack(frame, default, entity, transform.Position, closest)) {
        var zone = config.TriangleZones[index]; if (zone < 0 || reachable[zone] || (config.NavigationZones[zone].Routes & open) != config.NavigationZones[zone].Routes) continue;
        reachable[zone] = true; queue[tail++] = zone;
      }
      // Breadth-first spread over neighbour lists, entering only zones whose route requirements
      // are all open.
      while (head < tail) foreach (var next in config.NavigationZones[queue[head++]].Neighbors)
        if (!reachable[next] && (config.NavigationZones[next].Routes & open) == config.NavigationZones[next].Routes) { reachable[next] = true; queue[tail++] = next; }
    }
  }
}
