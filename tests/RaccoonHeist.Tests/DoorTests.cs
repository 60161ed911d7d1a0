using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests {
  public class DoorTests {
    /// <summary>A route door in a level whose horde config is switched off: no horde singleton exists, so the route gate is skipped and the door swings open.</summary>
    [Fact]
    public void DisabledHordeConfigStillRunsRouteDoors() {
      using var level = new RaccoonLevel(world => {
        world.Horde = new HeistHordeConfig { Enabled = false };
        world.Doors = new[] { new HeistDoorDefinition {
          Position = new FPVector3(3, 0, 3), Rotation = FPQuaternion.Identity, Center = new FPVector3(HeistMath.F(500), HeistMath.F(1010), 0), Extents = new FPVector3(HeistMath.F(500), 1, HeistMath.F(50)),
          OpeningAngle = 90, OpeningSpeed = 180, ClosingSpeed = 180, Response = HeistMath.F(100), HoldTime = 1, PushReach = HeistMath.F(300), UnlockRoute = 0,
        } };
      });
      level.Step(60);
      var doors = level.Frame.Filter<HeistDoor>();
      doors.Next(out _, out var door);
      Assert.False(door.Locked);
      Assert.Equal(-90, door.Angle.AsFloat, 1);
    }
  }
}
