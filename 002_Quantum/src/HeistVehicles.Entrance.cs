using Photon.Deterministic;

namespace Quantum {
  public partial class HeistVehicles {
    /// <summary>
    /// Bit 2 of HeldDoorMask opens the walk-in entrance. The door swings open before the ramp
    /// extends, and the ramp stows before the door shuts. A driver who drives shuts an open entrance
    /// once nobody stands in the doorway. Returns true until the entrance is fully shut.
    /// </summary>
    private static unsafe bool UpdateEntrance(Frame frame, EntityRef entity, HeistVehicle* car, Transform3D pose, HeistVehicleConfig c, bool driving) {
      var open = (car->HeldDoorMask & 2) != 0;
      if (open && driving && EntranceClear(frame, pose, c)) {
        car->HeldDoorMask = 0;
        open = false;
      }
      FP door = car->EntranceDoorAmount, ramp = car->EntranceRampAmount;
      // Each entrance part takes 2/3 s to open or close.
      var step = frame.DeltaTime * HeistMath.F(1500);
      var hasRamp = c.EntranceRampIndex >= 0;
      car->EntranceDoorAmount = HeistMath.Move(door, open || hasRamp && ramp > 0 ? FP._1 : FP._0, step);
      if (hasRamp) car->EntranceRampAmount = HeistMath.Move(ramp, open && car->EntranceDoorAmount == FP._1 ? FP._1 : FP._0, step);
      if ((door != car->EntranceDoorAmount || ramp != car->EntranceRampAmount) && frame.Unsafe.TryGetPointer<PhysicsCollider3D>(entity, out var collider)) {
        collider->Shape.Compound.GetShapes(frame, out var shapes, out var count);
        for (var i = 0; i < count; i++) {
          if (shapes[i].UserTag == RampTag) {
            var box = c.RampBox(car->EntranceRampAmount);
            shapes[i] = Shape3D.CreateBox(box.Extents, box.Center, FPQuaternion.Euler(box.Euler));
            shapes[i].UserTag = RampTag;
          } else if (shapes[i].UserTag == EntranceTag) {
            // The blocker rolls up like a shutter: it keeps its top edge and loses height as the
            // door opens.
            var blocker = c.EntranceBlocker;
            var rotation = FPQuaternion.Euler(blocker.Euler);
            var lift = blocker.Extents.Y * car->EntranceDoorAmount;
            shapes[i] = Shape3D.CreateBox(new FPVector3(blocker.Extents.X, blocker.Extents.Y - lift, blocker.Extents.Z), blocker.Center + rotation * FPVector3.Up * lift, rotation);
            shapes[i].UserTag = EntranceTag;
          }
        }
      }
      return open || car->EntranceDoorAmount > 0;
    }
  }
}
