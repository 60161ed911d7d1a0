using Photon.Deterministic;
using Quantum;
using Xunit;
namespace RaccoonHeist.Tests {
  public unsafe class ZzT2Debug {
    [Fact]
    public void Drive() {
      var log = new System.Text.StringBuilder();
      using var level = new RaccoonLevel(world => world.Vehicles = new[] { new HeistVehicleDefinition { Prototype = new EntityPrototype(), Config = new HeistVehicleConfig(), Position = new FPVector3(HeistMath.F(2500), 0, 0), Rotation = FPQuaternion.Identity } });
      level.Step(60);
      var cars = level.Frame.Filter<HeistVehicle>(); cars.Next(out var car, out _);
      var input = new Input { Interact = true, AimOrigin = level.Position + FPVector3.Up };
      input.AimDirection = (level.Frame.Get<Transform3D>(car).Position + FPVector3.Up - input.AimOrigin).Normalized;
      level.Input = input; level.Step(1); level.Input = default; level.Step(260);
      for (int phase = 0; phase < 4; phase++) {
        level.Input = phase == 0 ? new Input { Drive = new FPVector2(0, 1) } : phase == 1 ? new Input { Drive = new FPVector2(1, 1) } : phase == 2 ? new Input { Handbrake = true } : default;
        for (int i = 0; i < 60 * (phase == 2 ? 3 : 1); i++) {
          level.Step(1);
          if (i % 10 == 0) { var h = level.Frame.Get<HeistVehicle>(car); var b = level.Frame.Get<PhysicsBody3D>(car); var t = level.Frame.Get<Transform3D>(car);
            log.AppendLine($"p{phase} i{i} speed {h.Speed} v {b.Velocity} w {b.AngularVelocity} pos {t.Position} fwd {t.Rotation * FPVector3.Forward} steer {h.Steering} grounded {h.GroundedWheels} brake {h.Brake} thr {h.Throttle} slip {h.Slip}"); }
        }
      }
      System.IO.File.WriteAllText("/tmp/t2drive.txt", log.ToString());
    }
  }
}
