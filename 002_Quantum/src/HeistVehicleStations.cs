/*
 * Handles a player's use of vehicle spawn stations in the deterministic simulation. Interact takes
 * the first station whose range covers the player's feet and cycles its selected choice from the
 * next and previous inputs. On an interact press with no cooldown, it spawns the chosen vehicle on
 * the station's pad, replacing the station's earlier vehicle. The outcome code is stored in the
 * station's Feedback. PeopleNear is the shared occupancy test, used both for the old vehicle and
 * for the new pad.
 */
namespace Quantum {
  using System;
  using Photon.Deterministic;

  public static class HeistVehicleStations {
    public const Int32 Ready = 0;
    public const Int32 Spawned = 1;
    public const Int32 Occupied = 2;
    public const Int32 PadBlocked = 3;

    public static bool InRange(HeistVehicleStationDefinition station, FPVector3 feet) {
      // Comparing squared lengths avoids a square root; a distance exactly equal to Range counts
      // as in range.
      return (feet - station.Position).SqrMagnitude <= station.Range * station.Range;
    }
    /// <summary>
    /// Returns true when a station in range consumed the input, even if nothing changed. Returns
    /// false if the player is already in a vehicle, is caught, or is near no station.
    /// </summary>
    public unsafe static bool Interact(Frame frame, HeistRaccoon* player, FPVector3 feet, Input* input) {
      if (player->Vehicle.IsValid || player->Caught) {
        return false;
      }

      var world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
      var stations = frame.Filter<HeistVehicleStationState>();

      while (stations.NextUnsafe(out EntityRef entity, out HeistVehicleStationState* state)) {
        var station = world.VehicleStations[state->Index];
        if (!InRange(station, feet)) {
          continue;
        }

        var choices = station.Choices.Length;
        if (choices == 0) {
          return true;
        }

        var step = (input->NextVehicle.WasPressed ? 1 : 0) - (input->PreviousVehicle.WasPressed ? 1 : 0);
        if (step != 0) {
          // Adding choices before the modulo keeps the result non-negative: with 3 choices,
          // stepping back from 0 gives (0 - 1 + 3) % 3 = 2. Pressing both buttons gives a step of
          // 0.
          state->Selection = (state->Selection + step + choices) % choices;
          state->Feedback = Ready;
        }
        if (!input->Interact.WasPressed || state->Cooldown > 0) {
          return true;
        }

        state->Cooldown = HeistMath.F(350);
        // The existing vehicle is not replaced while it has a driver or gunner, or while someone
        // stands near it.
        if (frame.TryGet(state->Spawned, out HeistVehicle current) &&
            (current.Driver.IsValid || current.Gunner.IsValid || PeopleNear(frame, frame.Get<Transform3D>(state->Spawned), frame.FindAsset<HeistVehicleConfig>(current.Config)))) {
          state->Feedback = Occupied;
          return true;
        }

        var choice = station.Choices[state->Selection];
        var config = frame.FindAsset<HeistVehicleConfig>(choice.Config);
        var pose = new Transform3D { Position = station.SpawnPosition, Rotation = station.SpawnRotation };
        FPVector3 size = config.BodyExtents + new FPVector3(HeistMath.F(150), FP._0, HeistMath.F(150));
        var pad = frame.Physics3D.OverlapShape(pose.Position + pose.Rotation * config.BodyCenter, pose.Rotation, Shape3D.CreateBox(size), -1,
          QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics);
        for (Int32 i = 0; i < pad.Count; ++i) {
          // A hit on anything other than this station's own current vehicle blocks the pad; if
          // nothing has been spawned yet, every hit blocks it.
          if (!state->Spawned.IsValid || pad[i].Entity != state->Spawned) {
            state->Feedback = PadBlocked;
            return true;
          }
        }
        if (PeopleNear(frame, pose, config)) {
          state->Feedback = PadBlocked;
          return true;
        }

        // The old vehicle is destroyed only after every blocking check has passed.
        if (frame.Exists(state->Spawned)) {
          frame.Destroy(state->Spawned);
        }
        state->Spawned = HeistVehicles.Spawn(frame, new HeistVehicleDefinition {
          Prototype = choice.Prototype,
          Config = choice.Config,
          Position = pose.Position,
          Rotation = pose.Rotation,
        });
        state->Feedback = Spawned;
        return true;
      }

      return false;
    }

    private unsafe static bool PeopleNear(Frame frame, Transform3D pose, HeistVehicleConfig config) {
      FPQuaternion inverse = FPQuaternion.Inverse(pose.Rotation);
      var people = frame.Filter<HeistRaccoon, Transform3D>();
      while (people.NextUnsafe(out _, out _, out Transform3D* transform)) {
        // Moves the person into the vehicle's local frame around its body center so the box test
        // is axis-aligned. The vertical test reaches farther below the body than above it.
        FPVector3 local = inverse * (transform->Position - pose.Position) - config.BodyCenter;
        if (FPMath.Abs(local.X) < config.BodyExtents.X + HeistMath.F(500) &&
            FPMath.Abs(local.Z) < config.BodyExtents.Z + HeistMath.F(500) &&
            local.Y > -config.BodyExtents.Y - HeistMath.F(750) &&
            local.Y < config.BodyExtents.Y + HeistMath.F(250)) {
          return true;
        }
      }
      return false;
    }
  }
}
