/*
 * Walks a raccoon into a walk-in van through its side door in a RaccoonLevel. level.Input persists
 * across steps, so each phase sets a move or interact input, steps, and then resets it. The
 * raccoon first walks toward the closed van and stops outside. A one-frame Interact aimed at the
 * door opens the door and ramp over 90 frames, and walking on carries the raccoon inside, where
 * the motor reports the van as its support vehicle. Walking back and toggling again closes both.
 */
using System;
using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests {
  public unsafe class VehicleEntranceTests {
    /// <summary>A walk-in van at x = 3.6 whose door is on its left (−X) side, facing the spawn: a floor box, the ramp slot and the door blocker.</summary>
    static HeistVehicleConfig Van() => new HeistVehicleConfig {
      WalkableInterior = true, Wheels = Array.Empty<FPVector3>(), BodyExtents = new FPVector3(1, 1, HeistMath.F(2500)), BodyCenter = FPVector3.Up,
      Entrance = new FPVector3(-HeistMath.F(1100), HeistMath.F(200), 0), DriverAccessPoint = new FPVector3(0, HeistMath.F(200), HeistMath.F(1500)),
      CabinCollision = new[] {
        new HeistVehicleConfig.CabinBox { Center = new FPVector3(0, HeistMath.F(100), 0), Extents = new FPVector3(1, HeistMath.F(100), HeistMath.F(2500)) },
        new HeistVehicleConfig.CabinBox { Center = new FPVector3(-HeistMath.F(1400), HeistMath.F(50), 0), Extents = new FPVector3(HeistMath.F(400), HeistMath.F(50), HeistMath.F(600)) },
      },
      EntranceRampIndex = 1,
      EntranceRampStowed = new HeistVehicleConfig.CabinBox { Center = new FPVector3(-HeistMath.F(1050), HeistMath.F(700), 0), Extents = new FPVector3(HeistMath.F(20), HeistMath.F(500), HeistMath.F(600)) },
      EntranceBlocker = new HeistVehicleConfig.CabinBox { Center = new FPVector3(-HeistMath.F(950), HeistMath.F(700), 0), Extents = new FPVector3(HeistMath.F(50), HeistMath.F(500), HeistMath.F(600)) },
    };

    [Fact]
    public void EntranceOpensToWalkInAndCloses() {
      using var level = new RaccoonLevel(world => world.Vehicles = new[] {
        new HeistVehicleDefinition { Prototype = new EntityPrototype(), Config = Van(), Position = new FPVector3(HeistMath.F(3600), 0, 0), Rotation = FPQuaternion.Identity },
      });
      var vans = level.Frame.Filter<HeistVehicle>();
      vans.Next(out var van, out _);
      HeistVehicle Car() => level.Frame.Get<HeistVehicle>(van);
      level.Input = new Input { Move = new FPVector2(1, 0) };
      // After 150 frames walking +X, the raccoon has stopped between x 2 and 2.55, outside the
      // van's left face at 3.6 − 1 = 2.6.
      level.Step(150);
      Assert.InRange(level.Position.X.AsFloat, 2, HeistMath.F(2550).AsFloat);
      // The aim runs from one metre above the feet toward (2.5, 0.2, 0), just outside the left
      // face near the door.
      Input Toggle() => new Input { Interact = true, AimOrigin = level.Position + FPVector3.Up, AimDirection = (new FPVector3(HeistMath.F(2500), HeistMath.F(200), 0) - level.Position - FPVector3.Up).Normalized };
      level.Input = Toggle();
      // The toggle is one frame of Interact followed by released input.
      level.Step(1);
      level.Input = default;
      level.Step(90);
      Assert.Equal(1, Car().EntranceDoorAmount.AsFloat);
      Assert.Equal(1, Car().EntranceRampAmount.AsFloat);
      level.Input = new Input { Move = new FPVector2(1, 0) };
      // With the entrance open, 120 frames walking +X carry the raccoon past the van's centre,
      // standing on the van itself.
      level.Step(120);
      Assert.True(level.Position.X > HeistMath.F(3600));
      Assert.Equal(van, level.Motor->SupportVehicle);
      level.Input = new Input { Move = new FPVector2(-1, 0) };
      // Back outside after 170 frames, the same one-frame toggle closes door and ramp to 0 within
      // 90 frames.
      level.Step(170);
      level.Input = Toggle();
      level.Step(1);
      level.Input = default;
      level.Step(90);
      Assert.Equal(0, Car().EntranceDoorAmount.AsFloat);
      Assert.Equal(0, Car().EntranceRampAmount.AsFloat);
    }
  }
}
