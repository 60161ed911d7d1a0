using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests {
  public unsafe class SecurityTests {
    /// <summary>Looks along +Z from 2 m up, 4 m behind the spawn, tilted 20° down; sees statics (layer 0) only.</summary>
    static HeistCameraDefinition Camera(FP start = default, FP end = default, FP speed = default, bool custom = false) => new HeistCameraDefinition {
      Origin = new FPVector3(0, 2, -4), Heading = FPQuaternion.Identity, Tilt = 20, Start = start, End = end, Speed = speed, CustomLimits = custom,
      HorizontalFov = 60, VerticalFov = 60, Range = 20, Near = HeistMath.F(100), ObstructionMask = 1,
    };

    static FP Exposure(RaccoonLevel level, int slot) {
      var cameras = level.Frame.Filter<HeistCamera>();
      cameras.Next(out _, out var camera);
      return camera.Exposure[slot];
    }

    [Fact]
    public void ExposureRisesInViewAndFallsOutside() {
      using var level = new RaccoonLevel(world => world.Cameras = new[] { Camera() });
      level.Step(30);
      var seen = Exposure(level, 0);
      Assert.InRange(seen.AsFloat, .45f, .55f);
      level.Input = new Input { Move = new FPVector2(1, 0), Sprint = true };
      level.Step(180);
      Assert.True(Exposure(level, 0) < seen - HeistMath.F(200));
      Assert.Equal(0, Exposure(level, 1).AsFloat);
    }

    /// <summary>A static box between the camera and the raccoon hides it, unless the camera lists that collider as ignored.</summary>
    [Theory]
    [InlineData(false, false, true)]
    [InlineData(true, false, false)]
    [InlineData(true, true, true)]
    public void ObstaclesHideTheRaccoon(bool wall, bool ignored, bool exposed) {
      var box = new StaticCollider3D { Position = new FPVector3(0, 1, -2), Rotation = FPQuaternion.Identity, Shape = Shape3D.CreateBox(new FPVector3(2, 1, HeistMath.F(100))) };
      var camera = Camera();
      if (ignored) camera.IgnoredColliders = new[] { 1 };
      using var level = new RaccoonLevel(world => world.Cameras = new[] { camera }, statics: wall ? new[] { box } : new StaticCollider3D[0]);
      level.Step(30);
      Assert.Equal(exposed, Exposure(level, 0) > 0);
    }

    [Theory]
    [InlineData(0, 1, 4, true)]       // ahead
    [InlineData(0, 0, -6, false)]     // behind
    [InlineData(0, 0, 17, false)]     // past Range
    [InlineData(0, 2, -4, false)]     // nearer than Near
    [InlineData(3, 1, 1, false)]      // outside the horizontal field of view
    [InlineData(0, 3, 0, false)]      // above the tilted top edge
    [InlineData(0, -5, 4, true)]      // far below: no lower edge
    public void ContainsTheViewCone(int x, int y, int z, bool inside) {
      Assert.Equal(inside, HeistSecurity.Contains(Camera(), FPQuaternion.Identity, new FPVector3(x, y, z)));
    }

    [Theory]
    [InlineData(0, 0, 10, false, 0, 0)]        // no arc: zero
    [InlineData(30, 30, 10, true, 0, 30)]      // no arc, custom limits: Start
    [InlineData(-40, 40, 0, true, 5, -40)]     // no speed: Start
    [InlineData(-40, 40, 10, false, 0, 0)]     // plain limits start mid-sweep
    [InlineData(-40, 40, 10, true, 0, -40)]    // custom limits start at Start
    public void SweepHoldsOrEasesBetweenLimits(int start, int end, int speed, bool custom, int time, int yaw) {
      var camera = Camera(start, end, speed, custom);
      camera.Pause = 1;
      Assert.Equal(yaw, HeistSecurity.Sweep(camera, time).AsFloat, 2);
    }

    [Fact]
    public void SweepReachesEndPausesAndReturns() {
      var camera = Camera(-40, 40, 10, true);
      camera.Pause = 1;
      // One sweep of an 80° arc at a peak of 10°/s takes 80π/20 s.
      var sweepSeconds = 80 * FP.Pi / 20;
      Assert.Equal(40, HeistSecurity.Sweep(camera, sweepSeconds + FP._0_50).AsFloat, 2);
      Assert.Equal(0, HeistSecurity.Sweep(camera, sweepSeconds + 1 + sweepSeconds / 2).AsFloat, 1);
      Assert.Equal(-40, HeistSecurity.Sweep(camera, 2 * sweepSeconds + FP._1 + FP._0_50).AsFloat, 2);
    }
  }
}
