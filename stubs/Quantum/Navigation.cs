// Stand-in for Quantum's navigation: navmesh asset and region mask, pathfinder/steering/avoidance components,
// path queries, and the navigation system that hands each agent its desired direction through OnNavMeshMoveAgent.
using System;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum {
  /// Bit per region; a set bit means disabled, so the zeroed mask has every region enabled.
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct NavMeshRegionMask {
    public const int SIZE = 64;
    [FieldOffset(0)] fixed ulong disabled[8];

    public void ToggleRegion(int region, bool enabled) {
      if ((uint)region >= 512) return;
      if (enabled) disabled[region >> 6] &= ~(1UL << (region & 63));
      else disabled[region >> 6] |= 1UL << (region & 63);
    }
    public readonly bool IsRegionEnabled(int region) {
      if ((uint)region >= 512) return true;
      fixed (ulong* bits = disabled) return (bits[region >> 6] & (1UL << (region & 63))) == 0;
    }
    public override readonly int GetHashCode() {
      var hash = 17;
      fixed (ulong* bits = disabled) for (var i = 0; i < 8; i++) hash = hash * 31 + bits[i].GetHashCode();
      return hash;
    }
  }

  [Serializable]
  public struct NavMeshTriangle {
    public FPVector3 A, B, C;
    public int Region;
  }

  public class NavMesh : AssetObject {
    public NavMeshTriangle[] Triangles = Array.Empty<NavMeshTriangle>();

    /// The nearest point on an enabled triangle within radius of position.
    public bool FindClosestTriangle(FrameBase frame, FPVector3 position, FP radius, ref NavMeshRegionMask mask, ref int triangle, ref FPVector3 closest) {
      var best = radius * radius; var found = false;
      for (var i = 0; i < Triangles.Length; i++) {
        if (!mask.IsRegionEnabled(Triangles[i].Region)) continue;
        var point = ClosestPoint(position, Triangles[i]);
        var distance = (point - position).SqrMagnitude;
        if (distance > best) continue;
        best = distance; triangle = i; closest = point; found = true;
      }
      return found;
    }

    static FPVector3 ClosestPoint(FPVector3 p, NavMeshTriangle t) {
      FPVector3 a = t.A, b = t.B, c = t.C, ab = b - a, ac = c - a, ap = p - a;
      FP d1 = FPVector3.Dot(ab, ap), d2 = FPVector3.Dot(ac, ap);
      if (d1 <= 0 && d2 <= 0) return a;
      var bp = p - b; FP d3 = FPVector3.Dot(ab, bp), d4 = FPVector3.Dot(ac, bp);
      if (d3 >= 0 && d4 <= d3) return b;
      var vc = d1 * d4 - d3 * d2;
      if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * Ratio(d1, d1 - d3);
      var cp = p - c; FP d5 = FPVector3.Dot(ab, cp), d6 = FPVector3.Dot(ac, cp);
      if (d6 >= 0 && d5 <= d6) return c;
      var vb = d5 * d2 - d1 * d6;
      if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * Ratio(d2, d2 - d6);
      var va = d3 * d6 - d5 * d4;
      if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * Ratio(d4 - d3, (d4 - d3) + (d5 - d6));
      var denom = va + vb + vc;
      return a + ab * Ratio(vb, denom) + ac * Ratio(vc, denom);
    }

    static FP Ratio(FP a, FP b) => b == 0 ? 0 : a / b;
  }

  public class NavMeshAgentConfig : AssetObject { }

  public struct NavMeshPathfinder : IComponent {
    public AssetRef<NavMeshAgentConfig> Config;
    public FPVector3 Target;
    public bool HasTarget;

    public static NavMeshPathfinder Create(FrameBase frame, EntityRef entity, NavMeshAgentConfig config) =>
      new NavMeshPathfinder { Config = config };
    /// <summary>
    /// This stub only stores the target and ignores frame and navMesh, whereas Quantum's pathfinder
    /// starts a path search over the navmesh; here NavigationSystem later steers straight at
    /// Target.
    /// </summary>
    public void SetTarget(FrameBase frame, FPVector3 position, NavMesh navMesh) { Target = position; HasTarget = true; }
    /// <summary>
    /// resetPath is ignored in this stub; clearing HasTarget is the whole stop.
    /// </summary>
    public void Stop(FrameBase frame, EntityRef entity, bool resetPath = false) => HasTarget = false;
  }

  public struct NavMeshSteeringAgent : IComponent { public FP MaxSpeed; }
  public struct NavMeshAvoidanceAgent : IComponent { }
  public struct NavMeshAvoidanceObstacle : IComponent {
    public bool IsActive;
    public int AvoidanceLayer;
    public FP Radius;
    public FPVector2 Velocity;
  }

  public interface ISignalOnNavMeshMoveAgent {
    void OnNavMeshMoveAgent(Frame frame, EntityRef entity, FPVector2 desiredDirection);
  }

  public unsafe partial class Frame {
    static readonly Navigation.NavigationQueries navigation = new Navigation.NavigationQueries();
    public Navigation.NavigationQueries Navigation => navigation;
    public NavMeshRegionMask* NavMeshRegionMask => &Global->NavMeshRegions;
  }

  /// Each agent with a target gets the unit direction toward it on the ground plane.
  public unsafe class NavigationSystem : SystemMainThread {
    public override void Update(Frame frame) {
      var agents = frame.Filter<NavMeshPathfinder, Transform3D>();
      while (agents.NextUnsafe(out var entity, out var agent, out var transform)) {
        if (!agent->HasTarget) continue;
        var direction = (agent->Target - transform->Position).XZ;
        if (direction.SqrMagnitude < FP._1 / 10000) continue;
        direction = direction.Normalized;
        foreach (var target in frame.SignalTargets<ISignalOnNavMeshMoveAgent>()) target.OnNavMeshMoveAgent(frame, entity, direction);
      }
    }
  }
}

namespace Quantum.Navigation {
  public enum NavMeshPathResult { Failed, Success }
  public struct NavMeshPathVertex { public FPVector3 Point; }
  public struct FindPathResult {
    public NavMeshPathResult Result;
    public FPVector3 CorrectedStartPosition, CorrectedEndPosition;
    public NavMeshPathVertex[] Path;
    public int PathSize;
  }

  /// frame.Navigation: a straight path between the points snapped onto the navmesh.
  public sealed class NavigationQueries {
    /// <summary>
    /// Unlike Quantum, which searches a route across the navmesh, this stub only snaps both ends to
    /// an enabled triangle within 5 units and returns one vertex at the snapped end, so nothing
    /// between them is routed around.
    /// </summary>
    public FindPathResult FindPath(FrameBase frame, FPVector3 from, FPVector3 to, NavMesh navMesh, ref NavMeshRegionMask mask) {
      var result = new FindPathResult { Path = Array.Empty<NavMeshPathVertex>() };
      int triangle = 0;
      if (navMesh == null || !navMesh.FindClosestTriangle(frame, from, 5, ref mask, ref triangle, ref result.CorrectedStartPosition) ||
          !navMesh.FindClosestTriangle(frame, to, 5, ref mask, ref triangle, ref result.CorrectedEndPosition)) return result;
      result.Result = NavMeshPathResult.Success;
      result.Path = new[] { new NavMeshPathVertex { Point = result.CorrectedEndPosition } };
      result.PathSize = 1;
      return result;
    }
  }
}
