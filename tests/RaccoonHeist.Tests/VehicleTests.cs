/*
 * Covers choosing and spawning cars at a station pad, boarding by driver and gunner, and getting
 * out. It also tests driving, steering, handbrake, windows and headlights, and the fire, explosion
 * and zombie-impact damage paths. Tests run either a single-raccoon RaccoonLevel or a
 * multi-raccoon HordeRun. Transfer waits convert seconds to steps at 60 per second. The helpers
 * build car and pad definitions, fetch the first entity with a component, press an input for one
 * frame then release for one, aim from a metre above given feet, and board the level's car.
 * Several tests write PhysicsBody3D velocity, vehicle health or KCC position directly to set up a
 * scene before stepping.
 */
using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests {
  /// <summary>Cars driven by the game's input (HeistVehicles, HeistVehicleSeats, HeistVehicleStations) and their damage
  /// (HeistVehicleDamage, HeistVehicleExplosion, HeistZombieVehicleImpacts). The walk-in entrance, a dropped car and a crash
  /// into a wall are covered by VehicleEntranceTests and PhysicsWorldTests.</summary>
  public unsafe class VehicleTests {
    /// <summary>
    /// A null config falls back to a default HeistVehicleConfig. The yaw is in degrees about Y, so
    /// 90 turns the car's forward onto +X.
    /// </summary>
    static HeistVehicleDefinition Car(FPVector3 position, int yaw = 0, HeistVehicleConfig config = null) => new HeistVehicleDefinition {
      Prototype = new EntityPrototype(), Config = config ?? new HeistVehicleConfig(), Position = position, Rotation = FPQuaternion.Euler(0, yaw, 0) };

    /// <summary>A pad at the origin (range 4) that puts the chosen car at z = 6.</summary>
    static HeistVehicleStationDefinition Pad(params int[] masses) => new HeistVehicleStationDefinition {
      Range = 4, SpawnPosition = new FPVector3(0, 0, 6), SpawnRotation = FPQuaternion.Identity,
      Choices = System.Array.ConvertAll(masses, mass => new HeistVehicleChoice { Prototype = new EntityPrototype(), Config = new HeistVehicleConfig { Mass = mass } }) };

    /// <summary>
    /// Returns the first entity the filter yields. Callers use it where the level holds a single
    /// entity with T.
    /// </summary>
    static EntityRef First<T>(Frame frame) where T : unmanaged, IComponent {
      var all = frame.Filter<T>();
      all.Next(out var entity, out _);
      return entity;
    }

    /// <summary>
    /// The station state is returned by value, so re-read it after every step.
    /// </summary>
    static HeistVehicleStationState Station(RaccoonLevel level) => level.Frame.Get<HeistVehicleStationState>(First<HeistVehicleStationState>(level.Frame));

    /// <summary>
    /// One frame held, then one frame of default input, so back-to-back Press calls each start from
    /// a released state and register as separate presses.
    /// </summary>
    static void Press(RaccoonLevel level, Input input) {
      level.Input = input;
      level.Step(1);
      level.Input = default;
      level.Step(1);
    }

    /// <summary>
    /// The aim ray starts one metre above the given feet and points, normalised, at the target.
    /// </summary>
    static void AimAt(ref Input input, FPVector3 feet, FPVector3 target) {
      input.AimOrigin = feet + FPVector3.Up;
      input.AimDirection = (target - input.AimOrigin).Normalized;
    }

    /// <summary>Aims at the level's car, presses Interact and waits out the transfer into the driver's seat.</summary>
    static EntityRef Board(RaccoonLevel level) {
      // Sixty frames let the level settle before the raccoon aims at a point one metre above the
      // car's origin.
      level.Step(60);
      var car = First<HeistVehicle>(level.Frame);
      var input = new Input { Interact = true };
      AimAt(ref input, level.Position, level.Frame.Get<Transform3D>(car).Position + FPVector3.Up);
      Press(level, input);
      // The left-door entering duration in seconds is turned into steps at 60 per second, rounded
      // up so the whole transfer completes. Afterwards the raccoon must be Driver with
      // TransferPhase 0.
      level.Step(FPMath.CeilToInt(HeistVehicles.TransferDurationFor(-1, HeistVehicles.Entering) * 60));
      Assert.Equal((level.Raccoon, 0), (level.Frame.Get<HeistVehicle>(car).Driver, level.Frame.Get<HeistVehicle>(car).TransferPhase));
      return car;
    }

    /// <summary>
    /// Tolerance is 0.02 m.
    /// </summary>
    static void AssertNear(FPVector3 expected, FPVector3 actual) => Assert.True((expected - actual).Magnitude < HeistMath.F(20), $"{expected} vs {actual}");

    [Fact]
    public void StationCyclesItsChoicesAndSpawnsTheChosenCar() {
      // Three choices with masses 1000, 2000 and 3000 at indices 0 to 2.
      using var level = new RaccoonLevel(world => world.VehicleStations = new[] { Pad(1000, 2000, 3000) });
      level.Step(5);
      // PreviousVehicle from selection 0 wraps round to 2. Two NextVehicle presses then go 2 → 0 →
      // 1.
      Press(level, new Input { PreviousVehicle = true });
      Assert.Equal(2, Station(level).Selection);
      Press(level, new Input { NextVehicle = true });
      Press(level, new Input { NextVehicle = true });
      Assert.Equal(1, Station(level).Selection);
      // Interact spawns choice 1, the 2000 mass car, at the pad's spawn point z = 6 and reports
      // Spawned.
      Press(level, new Input { Interact = true });
      var station = Station(level);
      Assert.Equal(HeistVehicleStations.Spawned, station.Feedback);
      var car = level.Frame.Get<HeistVehicle>(station.Spawned);
      Assert.Equal(2000, level.Frame.FindAsset<HeistVehicleConfig>(car.Config).Mass.AsInt);
      Assert.Equal(6, level.Frame.Get<Transform3D>(station.Spawned).Position.Z.AsInt);
      // A new choice clears the feedback back to ready.
      Press(level, new Input { NextVehicle = true });
      Assert.Equal(HeistVehicleStations.Ready, Station(level).Feedback);
    }

    /// <summary>The raccoon presses at the pad from z (thousandths); a box may stand on the pad, a car may have been spawned before.</summary>
    [Theory]
    [InlineData(0, false, true, HeistVehicleStations.Spawned)]
    [InlineData(3000, false, true, HeistVehicleStations.Occupied)]
    [InlineData(0, true, false, HeistVehicleStations.PadBlocked)]
    [InlineData(2950, false, false, HeistVehicleStations.PadBlocked)]
    public void StationReplacesItsCarOnlyWhenTheCarAndPadAreClear(int z, bool box, bool spawnFirst, int feedback) {
      // A 0.5 m half-extent box resting on the spawn point at (0, 1, 6) to block the pad.
      var crate = new StaticCollider3D { Position = new FPVector3(0, 1, 6), Rotation = FPQuaternion.Identity, Shape = Shape3D.CreateBox(FPVector3.One * HeistMath.F(500)) };
      using var level = new RaccoonLevel(world => world.VehicleStations = new[] { Pad(1250) }, statics: box ? new[] { crate } : new StaticCollider3D[0]);
      level.Step(5);
      var first = EntityRef.None;
      // A first car is spawned and left for 30 frames so the later press can try to replace it.
      if (spawnFirst) {
        Press(level, new Input { Interact = true });
        first = Station(level).Spawned;
        level.Step(30);
      }
      // The raccoon is teleported to the tested z, then given two frames to settle before
      // pressing.
      level.Frame.Unsafe.GetPointer<KCC>(level.Raccoon)->Teleport(level.Frame, new FPVector3(0, 0, HeistMath.F(z)));
      level.Step(2);
      Press(level, new Input { Interact = true });
      Assert.Equal(feedback, Station(level).Feedback);
      // Spawned changes only when the feedback is Spawned, and a prior car survives exactly when
      // it was not replaced.
      Assert.Equal(feedback == HeistVehicleStations.Spawned, Station(level).Spawned != first);
      if (spawnFirst) Assert.Equal(feedback != HeistVehicleStations.Spawned, level.Frame.Exists(first));
    }

    [Fact]
    public void DriverAndGunnerBoardThroughTheirDoorsAndTheDriverGetsOut() {
      // Raccoon 0 spawns at x = −2, left of the car at the origin, and raccoon 1 at x = 2 on its
      // right.
      using var run = new HordeRun(2, world: world => {
        world.Spawns = new[] { new FPVector3(-2, 0, 0), new FPVector3(2, 0, 0), new FPVector3(20, 0, 0), new FPVector3(30, 0, 0) };
        world.Vehicles = new[] { Car(FPVector3.Zero, config: new HeistVehicleConfig { Armament = new HeistVehicleArmament { Enabled = true } }) };
      });
      run.Step(60);
      var car = First<HeistVehicle>(run.Frame);
      // Both raccoons aim at (0, 1, 0), a metre above the car's origin.
      AimAt(ref run.Inputs[0], new FPVector3(-2, 0, 0), FPVector3.Up);
      AimAt(ref run.Inputs[1], new FPVector3(2, 0, 0), FPVector3.Up);
      HeistVehicle Seats() => run.Frame.Get<HeistVehicle>(car);
      // The first press makes raccoon 0 Driver, entering through door side −1.
      run.Press((ref Input i) => i.Interact = true, 0);
      Assert.Equal((run.Raccoon(0), HeistVehicles.Entering, -1), (Seats().Driver, Seats().TransferPhase, Seats().DoorSide));
      // Raccoon 1 takes the gunner seat through door side 1. Its HeistRaccoon.Vehicle is already
      // the car while the transfer is still under way.
      run.Press((ref Input i) => i.Interact = true, 1);
      Assert.Equal((run.Raccoon(1), HeistVehicles.Entering, 1), (Seats().Gunner, Seats().GunnerTransferPhase, Seats().GunnerDoorSide));
      Assert.Equal(car, run.Frame.Get<HeistRaccoon>(run.Raccoon(1)).Vehicle);
      // Waiting the right-door entering duration finishes both transfers, leaving both phases at
      // 0.
      run.Seconds(HeistVehicles.TransferDurationFor(1, HeistVehicles.Entering));
      Assert.Equal((0, 0), (Seats().TransferPhase, Seats().GunnerTransferPhase));
      var pose = run.Frame.Get<Transform3D>(car);
      var seat = run.Frame.FindAsset<HeistVehicleConfig>(Seats().Config).Seat;
      // The driver sits at the config's Seat offset turned by the car's rotation. The gunner sits
      // at the mirror image of that offset in X.
      AssertNear(pose.Position + pose.Rotation * seat, run.Frame.Get<Transform3D>(run.Raccoon(0)).Position);
      AssertNear(pose.Position + pose.Rotation * new FPVector3(-seat.X, seat.Y, seat.Z), run.Frame.Get<Transform3D>(run.Raccoon(1)).Position);

      // A second press by the driver starts Exiting, and after TransferDuration the driver seat is
      // empty while the gunner stays.
      run.Press((ref Input i) => i.Interact = true, 0);
      Assert.Equal(HeistVehicles.Exiting, Seats().TransferPhase);
      run.Seconds(HeistVehicles.TransferDuration);
      Assert.Equal((EntityRef.None, run.Raccoon(1)), (Seats().Driver, Seats().Gunner));
      Assert.False(run.Frame.Get<HeistRaccoon>(run.Raccoon(0)).Vehicle.IsValid);
      var outside = run.Frame.Get<Transform3D>(run.Raccoon(0)).Position;
      // The driver ends up on the ground 1.6 to 1.9 m to the left of the car.
      Assert.InRange(outside.X.AsFloat, -1.9f, -1.6f);
      Assert.InRange(outside.Y.AsFloat, 0f, .1f);
    }

    [Fact]
    public void DriverDrivesSteersAndHandbrakesToAStop() {
      using var level = new RaccoonLevel(world => world.Vehicles = new[] { Car(new FPVector3(HeistMath.F(2500), 0, 0)) });
      var car = Board(level);
      var start = level.Frame.Get<Transform3D>(car).Position;
      HeistVehicle Hull() => level.Frame.Get<HeistVehicle>(car);
      // Full throttle for a second passes 5 m/s and moves the car more than 2 m along +Z.
      level.Input = new Input { Drive = new FPVector2(0, 1) };
      level.Step(60);
      Assert.True(Hull().Speed > 5);
      Assert.True(level.Frame.Get<Transform3D>(car).Position.Z - start.Z > 2);
      // Throttle plus right steer for a second pushes Steering past 20 and turns the car's forward
      // more than 0.5 toward +X.
      level.Input = new Input { Drive = new FPVector2(1, 1) };
      level.Step(60);
      Assert.True(Hull().Steering > 20);
      Assert.True((level.Frame.Get<Transform3D>(car).Rotation * FPVector3.Forward).X > HeistMath.F(500));
      // The rear wheels lose their grip: the car spins round and stops within three seconds from about 11 m/s.
      level.Input = new Input { Handbrake = true };
      // Three seconds of handbrake bring speed under 0.2 m/s. The car faces backwards (forward Z
      // below 0), and the driver is still in the seat.
      level.Step(180);
      Assert.True(Hull().Handbraking);
      Assert.True(level.Frame.Get<PhysicsBody3D>(car).Velocity.Magnitude < HeistMath.F(200));
      Assert.True((level.Frame.Get<Transform3D>(car).Rotation * FPVector3.Forward).Z < 0);
      AssertNear(level.Frame.Get<Transform3D>(car).Position + level.Frame.Get<Transform3D>(car).Rotation * new HeistVehicleConfig().Seat, level.Position);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WindowsAndHeadlightsToggleOnlyWhereFitted(bool fitted) {
      using var level = new RaccoonLevel(world => world.Vehicles = new[] {
        Car(new FPVector3(HeistMath.F(2500), 0, 0), config: new HeistVehicleConfig { HasWindows = fitted, SwitchableHeadlights = fitted }) });
      var car = Board(level);
      HeistVehicle Hull() => level.Frame.Get<HeistVehicle>(car);
      // Each toggle is a separate Press, so windows and headlights each see one press.
      Press(level, new Input { ToggleWindows = true });
      Press(level, new Input { ToggleFlashlight = true });
      level.Step(60);
      // After a second, a fitted car has windows open (open amount 1) and headlights on, while an
      // unfitted car still has both off.
      Assert.Equal((fitted, fitted), ((bool)Hull().WindowsOpen, (bool)Hull().HeadlightsOn));
      Assert.Equal(fitted ? 1 : 0, Hull().WindowOpenAmount.AsFloat);
      // The second presses clear both flags at once. Only the flags are checked here, not the
      // window open amount.
      Press(level, new Input { ToggleWindows = true });
      Press(level, new Input { ToggleFlashlight = true });
      Assert.Equal((false, false), ((bool)Hull().WindowsOpen, (bool)Hull().HeadlightsOn));
    }

    /// <summary>Raccoon 0 on the left of a car at the origin; raccoon 1 (right) may take the wheel first.</summary>
    [Theory]
    [InlineData(3, 0, true, -2)]
    [InlineData(2, 0, false, -2)]
    [InlineData(3, 3, false, -2)]
    [InlineData(3, 0, false, -4)]
    public void SeatIsRefused(int entrySides, int rolling, bool taken, int x) {
      // Raccoon 0 spawns at the tested x, left of the car at the origin, and raccoon 1 at x = 2 on
      // the right.
      using var run = new HordeRun(2, world: world => {
        world.Spawns = new[] { new FPVector3(x, 0, 0), new FPVector3(2, 0, 0), new FPVector3(20, 0, 0), new FPVector3(30, 0, 0) };
        world.Vehicles = new[] { Car(FPVector3.Zero, config: new HeistVehicleConfig { EntrySides = entrySides }) };
      });
      run.Step(60);
      var car = First<HeistVehicle>(run.Frame);
      AimAt(ref run.Inputs[0], new FPVector3(x, 0, 0), FPVector3.Up);
      AimAt(ref run.Inputs[1], new FPVector3(2, 0, 0), FPVector3.Up);
      // In the taken row, raccoon 1 takes the wheel first.
      if (taken) run.Press((ref Input i) => i.Interact = true, 1);
      // The car's velocity is set just before raccoon 0 presses, so the rolling row refuses at 3
      // m/s.
      run.Frame.Unsafe.GetPointer<PhysicsBody3D>(car)->Velocity = FPVector3.Forward * rolling;
      run.Press((ref Input i) => i.Interact = true, 0);
      var seats = run.Frame.Get<HeistVehicle>(car);
      // Each row refuses for its own reason: wheel taken, EntrySides 2 from the left, rolling at 3
      // m/s, or standing 4 m away instead of 2. In every row raccoon 0 gets neither seat nor a
      // vehicle link.
      Assert.False(seats.Driver == run.Raccoon(0) || seats.Gunner == run.Raccoon(0));
      Assert.False(run.Frame.Get<HeistRaccoon>(run.Raccoon(0)).Vehicle.IsValid);
      Assert.Equal(taken, seats.Driver == run.Raccoon(1));
    }

    /// <summary>The seated driver (boarded from the left) presses Interact with a 1.8 m crate on the left exit, or while rolling at 3 m/s.</summary>
    [Theory]
    [InlineData(true, 0, 1)]
    [InlineData(false, 3, 0)]
    public void DriverExitsByAFreeDoorOnlyWhenSlow(bool crate, int rolling, int side) {
      using var level = new RaccoonLevel(world => world.Vehicles = new[] { Car(new FPVector3(HeistMath.F(2500), 0, 0)) });
      var car = Board(level);
      // A 1 m wide, 1.8 m tall box at x 0.75 sits beside the car's left side, on the side the
      // raccoon boarded from.
      if (crate) {
        var box = level.Frame.Create();
        level.Frame.Add(box, new Transform3D { Position = new FPVector3(HeistMath.F(750), HeistMath.F(900), 0), Rotation = FPQuaternion.Identity });
        level.Frame.Add(box, PhysicsCollider3D.Create(level.Frame, Shape3D.CreateBox(new FPVector3(HeistMath.F(500), HeistMath.F(900), HeistMath.F(500)))));
      }
      level.Frame.Unsafe.GetPointer<PhysicsBody3D>(car)->Velocity = FPVector3.Forward * rolling;
      Press(level, new Input { Interact = true });
      // The right door's walk out takes 4.8 s.
      level.Step(FPMath.CeilToInt(HeistVehicles.TransferDurationFor(1, HeistVehicles.Exiting) * 60));
      var hull = level.Frame.Get<HeistVehicle>(car);
      // Rolling at 3 m/s, the raccoon stays Driver. With the crate, it gets out through the right
      // door and lands 1.6 to 1.9 m to the car's right.
      Assert.Equal(side == 0, hull.Driver == level.Raccoon);
      if (side != 0) Assert.InRange((level.Position.X - level.Frame.Get<Transform3D>(car).Position.X).AsFloat * side, 1.6f, 1.9f);
    }

    /// <summary>A shot takes the car below its fire threshold; it burns out (9 HP/s), wrecks, then explodes: the shooter takes
    /// blast damage 5.6 m away and is credited with the zombie the blast kills behind the car.</summary>
    [Fact]
    public void ShotCarBurnsOutAndItsBlastHurtsAndKills() {
      // The car sits at z 5.5, between the raccoon's aim origin at z −2 and the zombie at z 9 with
      // 100 health.
      using var run = new HordeRun(world: world => world.Vehicles = new[] { Car(new FPVector3(0, 0, HeistMath.F(5500))) });
      var car = First<HeistVehicle>(run.Frame);
      var zombie = run.Zombie(new FPVector3(0, 0, 9), 100);
      run.Seconds(4);
      HeistVehicle Hull() => run.Frame.Get<HeistVehicle>(car);
      // Car health is forced down to 200 so a single shot decides the fire.
      run.Frame.Unsafe.GetPointer<HeistVehicle>(car)->Health = 200;
      run.Inputs[0] = new Input { Aim = true, AimOrigin = new FPVector3(0, HeistMath.F(600), -2), AimDirection = FPVector3.Forward };
      run.Step(5);
      // One shot straight along +Z from 0.6 m height hits the car.
      run.Press((ref Input i) => i.Fire = true);
      run.Step(5);
      // After the shot the car's damage is credited to raccoon 0. Health lies between 100 and 176,
      // and there has been no explosion yet.
      Assert.Equal(run.Raccoon(0), Hull().DamageOwner);
      Assert.InRange(Hull().Health.AsFloat, 100f, 176f);
      Assert.Equal(0, Hull().ExplosionFrame);
      // Within 20 s the car wrecks, then explodes on a later frame, with dents front and left at
      // 1.
      run.Seconds(20);
      Assert.True(Hull().WreckFrame > 0 && Hull().ExplosionFrame > Hull().WreckFrame);
      Assert.Equal((1, 1), (Hull().DentFront.AsInt, Hull().DentLeft.AsInt));
      // The blast leaves the raccoon 5.6 m away with 25 to 40 of its 100 health, as the one
      // recorded hurt event.
      Assert.InRange(run.Survivor()->Health.AsFloat, 25f, 40f);
      Assert.Single(run.Raised<EventHeistSurvivorHurt>());
      // The blast kills the zombie, and that kill goes to the shooter: one kill and 500 +
      // KillReward points.
      Assert.Equal(HeistHordeSystem.Dead, run.Frame.Get<HeistZombie>(zombie).State);
      Assert.Equal((1, 500 + run.Config.KillReward), (run.Survivor()->Kills, run.Survivor()->Points));
    }

    /// <summary>A car rolled at 12 m/s along +X into a zombie standing in its path.</summary>
    [Fact]
    public void SpeedingCarKnocksAZombieDownAndItGetsUp() {
      // Facing +X, the car starts 6 m before the zombie at (0, 0, 10), which has 1000 health and
      // no stagger.
      using var run = new HordeRun(world: world => world.Vehicles = new[] { Car(new FPVector3(-6, 0, 10), 90) });
      var car = First<HeistVehicle>(run.Frame);
      var zombie = run.Zombie(new FPVector3(0, 0, 10), 1000, stagger: 0);
      run.Step(60);
      // At 12 m/s the car covers the 6 m in half a second, the 30 frames stepped next.
      run.Frame.Unsafe.GetPointer<PhysicsBody3D>(car)->Velocity = new FPVector3(12, 0, 0);
      run.Step(30);
      var hit = run.Frame.Get<HeistZombie>(zombie);
      // The strike knocks the zombie down, counts one impact, and throws it over the hood with
      // velocity up and along +X. It costs the zombie 50 to 500 health and the car more than 100.
      Assert.Equal((HeistHordeSystem.KnockedDown, 1), (hit.State, hit.VehicleImpactSequence));
      Assert.True(hit.ImpactOverHood);
      Assert.True(hit.ImpactVelocity.X > 0 && hit.ImpactVelocity.Y > 0);
      Assert.InRange(hit.Health.AsFloat, 500f, 950f);
      Assert.True(run.Frame.Get<HeistVehicle>(car).Health < 900);
      // After knockdown and get-up time plus a second, the zombie is Chasing again. It lies more
      // than 1 m down the car's path, and its collider is solid rather than a trigger.
      run.Seconds(run.Config.VehicleKnockdownTime + run.Config.VehicleGetUpTime + 1);
      hit = run.Frame.Get<HeistZombie>(zombie);
      Assert.Equal(HeistHordeSystem.Chasing, hit.State);
      Assert.True(run.Frame.Get<Transform3D>(zombie).Position.X > 1);
      Assert.False(run.Frame.Get<PhysicsCollider3D>(zombie).IsTrigger);
    }

    /// <summary>The same run past a zombie 2 m beside the path, and into one when the strike needs 20 m/s.</summary>
    [Theory]
    [InlineData(2, 3500)]
    [InlineData(0, 20000)]
    public void CarMissesAZombieBesideItsPathOrBelowStrikeSpeed(int side, int minimumSpeed) {
      // Row 1 keeps a 3.5 m/s strike speed but puts the zombie 2 m beside the path at z 12. Row 2
      // puts it in the path but needs 20 m/s, more than the car's 12.
      using var run = new HordeRun(setup: config => config.VehicleMinimumSpeed = HeistMath.F(minimumSpeed),
        world: world => world.Vehicles = new[] { Car(new FPVector3(-6, 0, 10), 90) });
      var car = First<HeistVehicle>(run.Frame);
      var zombie = run.Zombie(new FPVector3(0, 0, 10 + side), 1000, stagger: 0);
      run.Step(60);
      run.Frame.Unsafe.GetPointer<PhysicsBody3D>(car)->Velocity = new FPVector3(12, 0, 0);
      run.Step(60);
      var untouched = run.Frame.Get<HeistZombie>(zombie);
      // In both rows the zombie stays Chasing with no impact counted and its 1000 health intact.
      Assert.Equal((HeistHordeSystem.Chasing, 0, 1000), (untouched.State, untouched.VehicleImpactSequence, untouched.Health.AsInt));
    }
  }
}
