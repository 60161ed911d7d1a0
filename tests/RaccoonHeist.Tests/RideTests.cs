using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests {
  public unsafe class RideTests {
    /// <summary>A ride parked 1 m ahead of the raccoon along +Z, mounted with Interact.</summary>
    static RaccoonLevel Mounted(HeistRideKind kind = HeistRideKind.Skateboard, params HeistRailDefinition[] rails) {
      var level = new RaccoonLevel(world => {
        world.Rides = new[] { new HeistRideDefinition { Prototype = new EntityPrototype(), Config = new HeistRideConfig { Kind = kind }, Position = new FPVector3(0, 0, 1), Rotation = FPQuaternion.Identity } };
        world.Rails = rails;
      });
      level.Step(10);
      level.Input = new Input { AimOrigin = new FPVector3(0, 1, -1), AimDirection = new FPVector3(0, -HeistMath.F(447), HeistMath.F(894)) };
      level.Step(3);
      Press(level, (ref Input input) => input.Interact = true);
      Assert.True(level.Motor->Ride.IsValid);
      return level;
    }

    delegate void Edit(ref Input input);

    static void Press(RaccoonLevel level, Edit edit) {
      var held = level.Input;
      edit(ref level.Input);
      level.Step(1);
      level.Input = held;
      level.Step(1);
    }

    static HeistRide* Ride(RaccoonLevel level) {
      var rides = level.Frame.Filter<HeistRide>();
      rides.NextUnsafe(out _, out var ride);
      return ride;
    }

    [Fact]
    public void PushedRideBrakesToAStopAndInteractDismounts() {
      using var level = Mounted();
      level.Input = new Input { Drive = new FPVector2(0, 1) };
      level.Step(90);
      Assert.True(Ride(level)->Pushing);
      Assert.InRange(Ride(level)->Speed.AsFloat, 4, 5);
      // 9 m/s² of braking against 0.38 of rolling resistance: stopped within 0.6 s.
      level.Input = new Input { Sneak = true };
      level.Step(2);
      Assert.True(Ride(level)->Braking);
      level.Step(34);
      Assert.Equal(0, Ride(level)->Speed.AsInt);
      level.Input = default;
      var ride = level.Motor->Ride;
      var board = level.Frame.Get<Transform3D>(ride).Position;
      Press(level, (ref Input input) => input.Interact = true);
      Assert.False(level.Motor->Ride.IsValid);
      Assert.False(Ride(level)->Rider.IsValid);
      Assert.True(level.Frame.Get<PhysicsCollider3D>(ride).Enabled);
      Assert.Equal(HeistMath.F(620), level.Frame.Get<KCC>(level.Raccoon).Data.Height);
      // Stepped off to the right of the board.
      Assert.Equal(.75f, (level.Position - board).X.AsFloat, 1);
    }

    [Fact]
    public void DismountIsRefusedAboveWalkingSpeed() {
      using var level = Mounted();
      level.Input = new Input { Drive = new FPVector2(0, 1) };
      level.Step(240);
      Assert.True(Ride(level)->Speed > HeistMath.F(3500));
      Press(level, (ref Input input) => input.Interact = true);
      Assert.True(level.Motor->Ride.IsValid);
    }

    /// <summary>
    /// A jump charged for chargeTicks is released; Sprint held at release, or pressed within 0.22 s of take-off, starts the ride's trick.
    /// A trick finished in the air lands cleanly and scores (150, or 40 without a trick) × 2; a scooter's tailwhip off a short hop is still turning at touchdown, a bad landing.
    /// </summary>
    [Theory]
    [InlineData(HeistRideKind.Skateboard, 33, 0, HeistRides.BoardFlip, 2, 300)]
    [InlineData(HeistRideKind.Scooter, 33, 5, HeistRides.Tailwhip, 2, 300)]
    [InlineData(HeistRideKind.Skateboard, 33, 20, 0, 2, 80)]
    [InlineData(HeistRideKind.Scooter, 1, 0, HeistRides.Tailwhip, 0, 0)]
    public void ChargedJumpWithSprintDoesATrick(HeistRideKind kind, int chargeTicks, int sprintDelay, int trick, int quality, int score) {
      using var level = Mounted(kind);
      level.Input = new Input { Drive = new FPVector2(0, 1) };
      level.Step(60);
      level.Input = new Input { Jump = true };
      level.Step(chargeTicks);
      level.Input = new Input { Sprint = sprintDelay == 0 };
      level.Step(1);
      Assert.Equal(1, level.Motor->JumpSequence);
      var started = 0;
      for (var i = 1; i < 90; i++) {
        level.Input.Sprint = sprintDelay == 0 || i == sprintDelay;
        level.Step(1);
        if (Ride(level)->Trick != 0) started = Ride(level)->Trick;
      }
      Assert.Equal(trick, started);
      Assert.Equal(1, Ride(level)->LandingSequence);
      Assert.Equal((quality, score), (Ride(level)->LandingQuality, Ride(level)->Score));
    }

    static HeistRailDefinition Rail(int x0, int z0, int x1, int z1, int height = 300) =>
      new HeistRailDefinition { Start = new FPVector3(HeistMath.F(x0), HeistMath.F(height), HeistMath.F(z0)), End = new FPVector3(HeistMath.F(x1), HeistMath.F(height), HeistMath.F(z1)) };

    /// <summary>A hop at speed over a rail running along the ride: it lands on the rail, grinds to its end and scores the grind time.</summary>
    [Fact]
    public void HopOntoARailGrindsToItsEnd() {
      using var level = Mounted(rails: Rail(0, 0, 0, 8000));
      level.Input = new Input { Drive = new FPVector2(0, 1) };
      level.Step(60);
      Press(level, (ref Input input) => input.Jump = true);
      FP grind = 0;
      for (var i = 0; i < 180 && (grind == 0 || Ride(level)->Grinding); i++) {
        level.Step(1);
        // The tick it lands on the rail the raccoon is still where it came down; from the next it rides the rail's line.
        if (Ride(level)->Grinding && Ride(level)->GrindTime > 0) {
          grind = Ride(level)->GrindTime;
          Assert.Equal(.325f, level.Position.Y.AsFloat, 3);
          Assert.Equal(0, level.Position.X.AsFloat, 3);
        }
      }
      Assert.True(grind > 1);
      Assert.False(Ride(level)->Grinding);
      Assert.True(level.Position.Z > 8);
      Assert.Equal(1, Ride(level)->Combo);
      Assert.InRange(Ride(level)->Score, (grind * 100).AsInt - 5, (grind * 100).AsInt + 5);
    }

    /// <summary>
    /// Hopping at speed under a rail that runs the other way grinds it backwards; a rail crossing the path at 45° where the hop comes down, one 1 m up
    /// (above the hop), or a hop from standstill does not catch.
    /// </summary>
    [Theory]
    [InlineData(0, 8000, 0, 0, 300, 60, true)]
    [InlineData(-4000, -750, 4000, 7250, 300, 60, false)]
    [InlineData(0, 0, 0, 8000, 1000, 60, false)]
    [InlineData(0, 0, 0, 8000, 300, 0, false)]
    public void RailIsCaughtOnlyAlongItAtSpeedFromAbove(int x0, int z0, int x1, int z1, int height, int pushTicks, bool grinds) {
      using var level = Mounted(rails: Rail(x0, z0, x1, z1, height));
      level.Input = new Input { Drive = new FPVector2(0, 1) };
      level.Step(pushTicks);
      Press(level, (ref Input input) => input.Jump = true);
      var caught = false;
      for (var i = 0; i < 60 && !caught; i++) {
        level.Step(1);
        caught = Ride(level)->Grinding;
      }
      Assert.Equal(grinds, caught);
      if (grinds) Assert.Equal(-1, Ride(level)->RailDirection.AsInt);
    }
  }
}
