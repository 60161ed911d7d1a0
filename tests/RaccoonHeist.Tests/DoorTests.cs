using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests {
  public unsafe class DoorTests {
    /// <summary>A 1 m panel hinged at (-0.5, 0, z), across the raccoon's path along Z.</summary>
    static HeistDoorDefinition Door(int z, int route = -1) => new HeistDoorDefinition {
      Position = new FPVector3(-HeistMath.F(500), 0, z), Rotation = FPQuaternion.Identity, Center = new FPVector3(HeistMath.F(500), HeistMath.F(1010), 0), Extents = new FPVector3(HeistMath.F(500), 1, HeistMath.F(50)),
      OpeningAngle = 90, OpeningSpeed = 180, ClosingSpeed = 180, Response = HeistMath.F(100), HoldTime = 1, PushReach = HeistMath.F(300), UnlockRoute = route,
    };

    static HeistDoor* Swing(RaccoonLevel level) => Swing(level.Frame);

    static HeistDoor* Swing(Frame frame) {
      var doors = frame.Filter<HeistDoor>();
      doors.NextUnsafe(out _, out var door);
      return door;
    }

    /// <summary>Walked into from either side, the door swings away from the raccoon, lets it through, and closes after its hold time.</summary>
    [Theory]
    [InlineData(2, 1, -90)]
    [InlineData(-2, -1, 90)]
    public void WalkingIntoASwingDoorPushesItOpen(int z, int move, int angle) {
      using var level = new RaccoonLevel(world => world.Doors = new[] { Door(z) });
      level.Step(10);
      level.Input = new Input { Move = new FPVector2(0, move) };
      level.Step(200);
      Assert.Equal(angle, Swing(level)->Target.AsInt);
      Assert.Equal(angle, Swing(level)->Angle.AsFloat, 0);
      Assert.True(level.Position.Z * move > FPMath.Abs(z) + 1);
      level.Input = default;
      level.Step(150);
      Assert.Equal(0, Swing(level)->Angle.AsFloat, 1);
    }

    /// <summary>A post 0.78 m from the hinge stands in the swing: the door stops against it, blocked.</summary>
    [Fact]
    public void DoorSwingingIntoAPostStopsBlocked() {
      var post = new StaticCollider3D { Position = new FPVector3(0, 1, HeistMath.F(2600)), Rotation = FPQuaternion.Identity, Shape = Shape3D.CreateBox(new FPVector3(HeistMath.F(50), 1, HeistMath.F(50))) };
      using var level = new RaccoonLevel(world => world.Doors = new[] { Door(2) }, statics: post);
      level.Step(10);
      level.Input = new Input { Move = new FPVector2(0, 1) };
      level.Step(110);
      Assert.True(Swing(level)->Blocked);
      Assert.InRange(Swing(level)->Angle.AsFloat, -60, -30);
    }

    /// <summary>A zombie standing 1 m beyond the closed door swings it open away from itself; a dead one does not.</summary>
    [Theory]
    [InlineData(HeistHordeSystem.Chasing, 90)]
    [InlineData(HeistHordeSystem.Dead, 0)]
    public void ZombieAtADoorPushesItOpen(int state, int angle) {
      using var run = new HordeRun(world: world => world.Doors = new[] { Door(2) });
      var zombie = run.Zombie(new FPVector3(0, 0, 3), 100);
      run.Frame.Unsafe.GetPointer<HeistZombie>(zombie)->State = state;
      run.Frame.Unsafe.GetPointer<HeistZombie>(zombie)->Clock = 10;
      run.Step(60);
      Assert.Equal(angle, Swing(run.Frame)->Angle.AsFloat, 0);
    }

    /// <summary>A door on route 0 stays locked and shut until the route is bought at the station beside it (500 points, price 300).</summary>
    [Fact]
    public void RouteDoorStaysShutUntilItsRouteIsBought() {
      using var level = new RaccoonLevel(world => {
        var horde = new HeistHordeConfig { Preparation = 600, AmmoDropPrototype = new EntityPrototype() };
        horde.Routes = new[] { new HeistUnlockRoute { Price = 300 } };
        horde.Supplies = new[] { new HeistSupplyDefinition { Kind = HeistSupplyKind.Route, FocusCenter = new FPVector3(0, 1, HeistMath.F(1900)), FocusExtents = FPVector3.One * HeistMath.F(300) } };
        world.Horde = horde;
        world.Doors = new[] { Door(2, route: 0) };
      });
      level.Step(10);
      level.Input = new Input { Move = new FPVector2(0, 1) };
      level.Step(120);
      Assert.True(Swing(level)->Locked);
      Assert.Equal(0, Swing(level)->Angle.AsInt);
      Assert.True(level.Position.Z < HeistMath.F(1800));
      level.Input = new Input { Interact = true, AimOrigin = level.Position + new FPVector3(0, 1, -1), AimDirection = FPVector3.Forward };
      level.Step(60);
      Assert.False(Swing(level)->Locked);
      level.Input = new Input { Move = new FPVector2(0, 1) };
      level.Step(120);
      Assert.Equal(-90, Swing(level)->Angle.AsFloat, 0);
      Assert.True(level.Position.Z > 3);
    }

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
