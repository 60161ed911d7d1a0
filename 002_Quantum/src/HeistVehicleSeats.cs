/*
 * Each frame puts the driver and the gunner of every vehicle in their seats, or moves them along a
 * door path while they get in or out. Update walks every vehicle that has a pose and calls Attach
 * twice: once with the vehicle state and once with the copy that HeistVehicles.GunnerState
 * returns, flagged as passenger so the seat is mirrored. Attach only reads that state and writes
 * the rider's Transform3D. The vehicle config picks the path: a walkable cabin, climbing steps, or
 * a door path with separate exit and entry legs.
 */
using Photon.Deterministic;

namespace Quantum
{
    public unsafe class HeistVehicleSeats : SystemMainThread
    {
        public override void Update(Frame frame)
        {
            var cars = frame.Filter<HeistVehicle, Transform3D>();
            while (cars.NextUnsafe(out _, out var car, out var pose))
            {
                Attach(frame, car, pose, false);

                var gunner = HeistVehicles.GunnerState(*car);
                // Attach never writes through car, so passing the address of this local copy loses
                // nothing when the loop moves on.
                Attach(frame, &gunner, pose, true);
            }
        }

        private static void Attach(Frame frame, HeistVehicle* car, Transform3D* pose, bool passenger)
        {
            Transform3D* raccoonPose;
            // Driver is whichever entity the passed state names, so for the gunner copy it is the
            // entity GunnerState placed there. A rider without a Transform3D is left alone.
            if (!car->Driver.IsValid || !frame.Unsafe.TryGetPointer(car->Driver, out raccoonPose))
                return;

            var config = frame.FindAsset(car->Config);
            var seat = config.Seat;
            // Negating X moves the passenger to the other side of the centerline at the same
            // height and depth. For example, a seat at X = 0.4 becomes X = -0.4.
            if (passenger) seat.X = -seat.X;

            var seatPosition = pose->Position + pose->Rotation * seat;
            var rawT = HeistVehicles.TransferProgress(car->TransferElapsed, car->DoorSide, car->TransferPhase, config);
            // Outside the Entering phase t is one, so when the last branch runs for any other
            // phase it evaluates the entry path at its end.
            var t = car->TransferPhase == HeistVehicles.Entering ? rawT : FP._1;
            // The transfer point is brought into the vehicle's frame so the step and door paths
            // can reuse its height (Y) instead of the seat's.
            var localPoint = FPQuaternion.Inverse(pose->Rotation) * (car->TransferPoint - pose->Position);

            if (config.WalkableInterior && car->TransferPhase != 0)
            {
                var walkPhase = car->TransferPhase == HeistVehicles.Entering ? rawT : FP._1 - rawT;
                // This is smoothstep, with zero slope at both ends. For example, w = 0.5 gives
                // 0.25 * (3 - 1) = 0.5.
                var ease = walkPhase * walkPhase * (3 - 2 * walkPhase);
                // 4w(1 - w) is zero at both ends and one at w = 0.5, so the rider rises along the
                // vehicle's up axis by at most HeistMath.F(140) halfway through the walk.
                raccoonPose->Position = FPVector3.Lerp(car->TransferPoint, seatPosition, ease)
                    + pose->Rotation * FPVector3.Up * (4 * walkPhase * (FP._1 - walkPhase) * HeistMath.F(140));
                raccoonPose->Rotation = FPQuaternion.Slerp(car->TransferRotation, pose->Rotation, ease);
            }
            else if (config.UsesSteps && car->TransferPhase != 0)
            {
                // On exit the progress is reversed, so CabClimbPoint plays the climb backward. The
                // result is in the vehicle's frame and is then turned into world space.
                var climbPhase = car->TransferPhase == HeistVehicles.Entering ? rawT : FP._1 - rawT;
                var point = config.CabClimbPoint(climbPhase, car->DoorSide, localPoint, seat);
                raccoonPose->Position = pose->Position + pose->Rotation * point;
                raccoonPose->Rotation = pose->Rotation;
            }
            else if (car->TransferPhase == HeistVehicles.Exiting)
            {
                // The seat-to-door leg takes a share of the exit that depends on DoorSide. The
                // rest of the progress is remapped to zero..one for the walk from the door to
                // TransferPoint.
                var handoffPhase = car->DoorSide == 1 ? HeistMath.F(820) : HeistMath.F(780);
                var boarding = config.BoardingPoint(new FPVector3(car->DoorSide * HeistMath.F(1580), 0, HeistMath.F(40)));
                // The boarding point keeps the transfer point's local height, so the rider does
                // not drop to the seat height at the door.
                boarding.Y = localPoint.Y;
                var boardingPosition = pose->Position + pose->Rotation * boarding;
                raccoonPose->Position = rawT < handoffPhase
                    ? FPVector3.Lerp(seatPosition, boardingPosition, FPMath.Clamp01(rawT / handoffPhase))
                    : FPVector3.Lerp(boardingPosition, car->TransferPoint, HeistVehicles.WalkTravel((rawT - handoffPhase) / (FP._1 - handoffPhase)));
                // The rider turns from the vehicle's heading to TransferRotation over the first
                // part of the exit, then holds it because of the clamp.
                raccoonPose->Rotation = FPQuaternion.Slerp(pose->Rotation, car->TransferRotation,
                    FPMath.Clamp01(rawT / HeistMath.F(380)));
            }
            else
            {
                var exterior = config.BoardingPoint(new FPVector3(car->DoorSide * HeistMath.F(1950), 0, -HeistMath.F(650)));
                var interior = config.BoardingPoint(new FPVector3(car->DoorSide * HeistMath.F(1400), 0, HeistMath.F(20)));
                exterior.Y = interior.Y = localPoint.Y;
                var exteriorPosition = pose->Position + pose->Rotation * exterior;
                var interiorPosition = pose->Position + pose->Rotation * interior;

                // Entry runs in three legs: TransferPoint to the exterior door point, then the
                // exterior to the interior point, then the interior point to the seat. The
                // rotation blends over the whole entry through TransferTravel.
                if (t < HeistMath.F(140))
                    raccoonPose->Position = FPVector3.Lerp(car->TransferPoint, exteriorPosition,
                        FPMath.Clamp01(t / HeistMath.F(140)));
                else if (t < HeistMath.F(370))
                    raccoonPose->Position = FPVector3.Lerp(exteriorPosition, interiorPosition,
                        HeistVehicles.WalkTravel((t - HeistMath.F(270)) / HeistMath.F(100)));
                else
                    raccoonPose->Position = FPVector3.Lerp(interiorPosition, seatPosition,
                        HeistVehicles.TransferTravel(t));

                raccoonPose->Rotation = FPQuaternion.Slerp(car->TransferRotation, pose->Rotation,
                    HeistVehicles.TransferTravel(t));
            }
        }
    }
}
