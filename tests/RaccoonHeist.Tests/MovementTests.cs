/*
 * Builds a small Quantum session and drives the raccoon through it one tick at a time, then checks
 * its motion. RaccoonLevel makes a game from a ground plane, optional extra static colliders and a
 * HeistWorld, adds player 0 and finds its raccoon entity. It feeds its single Input field to the
 * game on every tick. Each test changes Input between Step calls and reads the motor, KCC data or
 * transform from the predicted frame. Disposing the level destroys the game.
 */
using System;
using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests {
  /// <summary>A level in its plainest form (ground plane, four spawns, the motor on the controller) run by a session with the game's systems.</summary>
  sealed unsafe class RaccoonLevel : IDisposable {
    public const int RaccoonLayer = 8;
    public readonly QuantumGame Game;
    public readonly HeistWorld World;
    public Input Input;
    public EntityRef Raccoon;
    public Frame Frame => Game.Frames.Predicted;
    public HeistRaccoon* Motor => Frame.Unsafe.GetPointer<HeistRaccoon>(Raccoon);
    public FPVector3 Position => Frame.Get<Transform3D>(Raccoon).Position;

    /// <summary>
    /// Step height and snap distance are both 0.25 m, and the capsule is 0.23 m in radius and 0.62
    /// m tall. HeistMath.F takes thousandths here, as the tests' own comments read it.
    /// </summary>
    public RaccoonLevel(Action<HeistWorld> setup = null, bool animationDriven = false, FP spawnHeight = default, params StaticCollider3D[] statics) {
      var motor = new HeistMotor { Steps = new StepUpProcessor { StepHeight = HeistMath.F(250) }, Snap = new GroundSnapProcessor { SnapDistance = HeistMath.F(250) } };
      var controller = new KCCSettings { Radius = HeistMath.F(230), Height = HeistMath.F(620), Layer = RaccoonLayer, Processors = new AssetRef<KCCProcessor>[] { motor } };
      World = new HeistWorld { Controller = controller, Spawns = new[] { new FPVector3(0, spawnHeight, 0), new FPVector3(10, 0, 0), new FPVector3(20, 0, 0), new FPVector3(30, 0, 0) } };
      setup?.Invoke(World);
      var ground = new StaticCollider3D { Rotation = FPQuaternion.Identity, Shape = new Shape3D { Type = Shape3DType.Plane } };
      // The ground is always static collider 0, so collider i passed in statics sits at index i +
      // 1. The conveyor test relies on this when it names its belt StaticCollider = 1.
      var map = new Map { StaticColliders3D = [ground, .. statics] };
      Game = new QuantumGame(new RuntimeConfig { Map = map, HeistWorld = World, AnimationDrivenMovement = animationDriven });
      Begin();
    }

    /// <summary>A given world and map, as a scene of the program hands them to its session.</summary>
    public RaccoonLevel(HeistWorld world, AssetRef<Map> map) {
      World = world;
      Game = new QuantumGame(new RuntimeConfig { Map = map, HeistWorld = world });
      Begin();
    }

    void Begin() {
      // The provider returns the same Input for every player and tick, so a change to level.Input
      // takes effect on the next Step.
      Game.InputProvider = (player, tick) => Input;
      Game.Start();
      Game.AddPlayer(0, new RuntimePlayer());
      // One tick runs before the filter because the raccoon entity for player 0 is looked up only
      // after the session has stepped.
      Step(1);
      var raccoons = Frame.Filter<HeistRaccoon>();
      raccoons.Next(out Raccoon, out _);
    }

    public void Step(int ticks) { for (var i = 0; i < ticks; i++) Game.Step(); }
    public void Dispose() => Game.Destroy();
  }

  [Collection("Engine")]
  public unsafe class MovementTests {
    /// <summary>
    /// Each case walks forward at a gait's speed in thousandths of m/s: 1.4 walking, 4.2 sprinting,
    /// 0.45 sneaking. Sneak wins over sprint when both are held.
    /// </summary>
    [Theory]
    [InlineData(false, false, 1400)]
    [InlineData(true, false, 4200)]
    [InlineData(false, true, 450)]
    [InlineData(true, true, 450)]
    public void MoveWalksAtTheButtonsGait(bool sprint, bool sneak, int thousandths) {
      using var level = new RaccoonLevel();
      level.Step(10);
      level.Input = new Input { Move = new FPVector2(0, 1), Sprint = sprint, Sneak = sneak };
      level.Step(90);
      Assert.Equal(sneak, (bool)level.Motor->Sneaking);
      Assert.True(level.Motor->Moving);
      Assert.InRange(level.Motor->Velocity.Magnitude.AsFloat, thousandths / 1000f - .02f, thousandths / 1000f + .02f);
      var start = level.Position;
      level.Step(60);
      // The distance covered in 60 ticks is checked against the speed, which assumes 60 ticks to
      // the second.
      Assert.InRange((level.Position - start).Z.AsFloat, thousandths / 1000f - .05f, thousandths / 1000f + .05f);
    }

    [Fact]
    public void JumpLeavesTheGroundAndLandingCountsUp() {
      using var level = new RaccoonLevel();
      level.Step(10);
      // Copies the motor by value, so the sequence counters taken before the jump stay fixed while
      // later steps change the live component.
      var before = *level.Motor;
      level.Input = new Input { Jump = true };
      FP top = 0;
      for (var i = 0; i < 60; i++) { level.Step(1); top = FPMath.Max(top, level.Position.Y); }
      level.Input = default;
      level.Step(30);
      // The peak must reach 0.85 to 1 m, and the anticipation, jump and landing counters must each
      // have risen by exactly one.
      Assert.InRange(top.AsFloat, .85f, 1f);
      Assert.Equal(before.AnticipationSequence + 1, level.Motor->AnticipationSequence);
      Assert.Equal(before.JumpSequence + 1, level.Motor->JumpSequence);
      Assert.Equal(before.LandingSequence + 1, level.Motor->LandingSequence);
      Assert.True(level.Frame.Get<KCC>(level.Raccoon).Data.IsGrounded);
      Assert.True(level.Motor->LandingSpeed > 3);
    }

    /// <summary>Let go before take-off, the jump rises under doubled gravity: about half of the 0.9 held height.</summary>
    [Fact]
    public void ReleasingJumpEarlyShortensIt() {
      using var level = new RaccoonLevel();
      level.Step(10);
      level.Input = new Input { Jump = true };
      // Jump is held for only 2 ticks before release.
      level.Step(2);
      level.Input = default;
      FP top = 0;
      for (var i = 0; i < 60; i++) { level.Step(1); top = FPMath.Max(top, level.Position.Y); }
      Assert.InRange(top.AsFloat, .45f, .55f);
    }

    /// <summary>Dropped from 1 m (about 21 ticks of fall): a press 6 ticks before touching down is buffered, one 16 ticks before is not.</summary>
    [Theory]
    [InlineData(15, true)]
    [InlineData(5, false)]
    public void JumpPressIsBufferedOnlyShortlyBeforeLanding(int pressTick, bool jumps) {
      using var level = new RaccoonLevel(spawnHeight: 1);
      var jumpsBefore = level.Motor->JumpSequence;
      for (var i = 0; i < 60; i++) {
        // A new Input is built each tick, so Jump is true on the press tick alone: a single-tick
        // press.
        level.Input = new Input { Jump = i == pressTick };
        level.Step(1);
      }
      Assert.Equal(jumps ? jumpsBefore + 1 : jumpsBefore, level.Motor->JumpSequence);
    }

    /// <summary>A 0.6 m ledge 1.5 m ahead: the jump is planned onto it and flown as an assisted arc. With the stick pushed three quarters, one 1.7 m ahead is still reached.</summary>
    [Theory]
    [InlineData(1000, 2500)]
    [InlineData(750, 2700)]
    public void JumpTowardALedgeIsAssistedOntoIt(int stick, int ledgeZ) {
      // The box is centred 0.3 m up with 0.3 m half height, so its top is at 0.6 m. Its half depth
      // is 1 m, so its near face is 1.5 m ahead for ledgeZ 2500 and 1.7 m ahead for 2700.
      var ledge = new StaticCollider3D { Position = new FPVector3(0, HeistMath.F(300), HeistMath.F(ledgeZ)), Rotation = FPQuaternion.Identity, Shape = Shape3D.CreateBox(new FPVector3(2, HeistMath.F(300), 1)) };
      using var level = new RaccoonLevel(statics: ledge);
      level.Step(10);
      level.Input = new Input { Move = new FPVector2(0, HeistMath.F(stick)) };
      // Ten ticks of stick input first get the raccoon moving toward the ledge, and then Jump is
      // pressed with the stick still held.
      level.Step(10);
      level.Input = new Input { Move = new FPVector2(0, HeistMath.F(stick)), Jump = true };
      level.Step(1);
      Assert.True(level.Motor->HasPlan);
      var assisted = false;
      for (var i = 0; i < 60; i++) { level.Step(1); assisted |= level.Motor->Assisting; }
      Assert.True(assisted);
      // Assistance must have been on during the flight and off again by the end. The final Y of
      // 0.59 to 0.65 m means the raccoon stands on the 0.6 m top.
      Assert.False(level.Motor->Assisting);
      Assert.InRange(level.Position.Y.AsFloat, .59f, .65f);
      Assert.True(level.Position.Z > HeistMath.F(1600));
    }

    /// <summary>Off a 1 m platform: a press 2 ticks after losing the ground still jumps (coyote time), one 10 ticks after does not.</summary>
    [Theory]
    [InlineData(2, true)]
    [InlineData(10, false)]
    public void JumpIsAcceptedShortlyAfterWalkingOffALedge(int ticksAfter, bool jumps) {
      // The platform's top is 1 m up, and it spans Z from -4.5 to 0.5. The raccoon spawns on it at
      // height 1 and walks off its +Z edge.
      var platform = new StaticCollider3D { Position = new FPVector3(0, HeistMath.F(500), -2), Rotation = FPQuaternion.Identity, Shape = Shape3D.CreateBox(new FPVector3(2, HeistMath.F(500), HeistMath.F(2500))) };
      using var level = new RaccoonLevel(spawnHeight: 1, statics: platform);
      level.Step(10);
      level.Input = new Input { Move = new FPVector2(0, 1) };
      while (level.Frame.Get<KCC>(level.Raccoon).Data.IsGrounded) level.Step(1);
      level.Step(ticksAfter);
      level.Input = new Input { Move = new FPVector2(0, 1), Jump = true };
      level.Step(1);
      // JumpSequence is compared with 1 or 0 outright because no jump happens before this press.
      Assert.Equal(jumps ? 1 : 0, level.Motor->JumpSequence);
    }

    [Fact]
    public void CombatHoldStrafesFacingTheAim() {
      using var level = new RaccoonLevel();
      level.Step(10);
      level.Input = new Input { Move = new FPVector2(0, 1), Aim = true, AimOrigin = new FPVector3(0, 1, -2), AimDirection = FPVector3.Right };
      // The aim origin is moved each tick to stay 2 m behind and 1 m above the raccoon, while the
      // aim direction stays +X.
      for (var i = 0; i < 90; i++) { level.Input.AimOrigin = level.Position + new FPVector3(0, 1, -2); level.Step(1); }
      // The gun's camera ray starts 2 m behind, so the aim sits a degree or two off +X.
      Assert.InRange(level.Frame.Get<KCC>(level.Raccoon).Data.LookYaw.AsFloat, 88, 92);
      // Sideways to the aim, CombatSpeed is scaled by 0.9.
      Assert.InRange(level.Motor->Velocity.Magnitude.AsFloat, 1.87f, 1.91f);
      // A zero X velocity means the raccoon keeps moving straight along +Z while it faces +X.
      Assert.Equal(0, level.Motor->Velocity.X.AsFloat, 2);
    }

    [Fact]
    public void LowCeilingCrouchesTheRaccoon() {
      // The box is centred 1 m up with 0.45 m half height, so its underside is at 0.55 m, below
      // the standing height of 0.62 m. It spans Z from 2 to 4.
      var ceiling = new StaticCollider3D { Position = new FPVector3(0, 1, 3), Rotation = FPQuaternion.Identity, Shape = Shape3D.CreateBox(new FPVector3(2, HeistMath.F(450), 1)) };
      using var level = new RaccoonLevel(statics: ceiling);
      level.Step(10);
      level.Input = new Input { Move = new FPVector2(0, 1) };
      level.Step(150);
      // Z from 2.2 to 3.8 m puts the raccoon under the ceiling, where both Crouch and the capsule
      // height must show it has crouched.
      Assert.InRange(level.Position.Z.AsFloat, 2.2f, 3.8f);
      Assert.True(level.Motor->Crouch > HeistMath.F(500));
      Assert.True(level.Frame.Get<KCC>(level.Raccoon).Data.Height < HeistMath.F(550));
    }

    [Fact]
    public void ConveyorCarriesAStandingRaccoon() {
      // The belt's top is 0.1 m up, which matches the spawn height of F(100).
      var belt = new StaticCollider3D { Position = new FPVector3(0, HeistMath.F(50), 0), Rotation = FPQuaternion.Identity, Shape = Shape3D.CreateBox(new FPVector3(3, HeistMath.F(50), 3)) };
      using var level = new RaccoonLevel(world => world.Conveyors = new[] { new HeistConveyorDefinition { StaticCollider = 1, Velocity = FPVector3.Right } }, spawnHeight: HeistMath.F(100), statics: belt);
      level.Step(10);
      var start = level.Position;
      level.Step(60);
      Assert.Equal(1, level.Motor->SurfaceVelocity.X.AsFloat, 3);
      // At 1 m/s along +X, the raccoon standing on the belt should drift about 1 m in 60 ticks.
      Assert.Equal(1, (level.Position - start).X.AsFloat, 1);
    }

    [Fact]
    public void CaughtRaccoonDoesNotMove() {
      using var level = new RaccoonLevel();
      level.Step(10);
      level.Motor->Caught = true;
      // Move, sprint and jump are all requested; a caught raccoon must stay at Z 0 with no jump
      // counted.
      level.Input = new Input { Move = new FPVector2(0, 1), Sprint = true, Jump = true };
      level.Step(30);
      Assert.Equal(0, level.Position.Z.AsFloat, 3);
      Assert.Equal(0, level.Motor->JumpSequence);
    }

    /// <summary>The start clip creeps 0.05 in its first half, where classic steering would already walk about 0.2.</summary>
    [Fact]
    public void AnimationDrivenModeMovesByTheStartClip() {
      using var level = new RaccoonLevel(world => world.Locomotion = new HeistLocomotionData {
        WalkStride = 1, RunStride = 2, MaximumStep = HeistMath.F(200),
        Clips = Array.ConvertAll(new int[8], _ => new HeistMotionClip { Duration = HeistMath.F(500), ReferenceSpeed = HeistMath.F(1400), Travel = new FP[] { 0, HeistMath.F(50), HeistMath.F(700) } }),
      }, animationDriven: true);
      level.Step(10);
      level.Input = new Input { Move = new FPVector2(0, 1) };
      // After 12 ticks the raccoon is still in the Start clip and has moved only 0.01 to 0.06 m.
      level.Step(12);
      Assert.Equal(HeistLocomotion.Start, level.Motor->Motion);
      Assert.InRange(level.Position.Z.AsFloat, .01f, .06f);
      // Eighteen more ticks make 30 in all, one full clip duration, by which point it has passed
      // 0.25 m and the gait phase has started.
      level.Step(18);
      Assert.True(level.Position.Z > HeistMath.F(250));
      Assert.True(level.Motor->GaitPhase > 0);
    }

    [Fact]
    public void RaccoonOnARideIsMovedByTheRide() {
      using var level = new RaccoonLevel(world => world.Rides = new[] {
        new HeistRideDefinition { Prototype = new EntityPrototype(), Config = new HeistRideConfig { Kind = HeistRideKind.Skateboard }, Position = new FPVector3(0, 0, 1), Rotation = FPQuaternion.Identity },
      });
      level.Step(10);
      // The ray from (0, 1, -1) heading (0, -0.447, 0.894) falls 1 m over a length of about 2.24.
      // There it reaches Z = -1 + 0.894 × 2.24 ≈ 1, on the ground exactly where the skateboard
      // sits.
      level.Input = new Input { Interact = true, AimOrigin = new FPVector3(0, 1, -1), AimDirection = new FPVector3(0, -HeistMath.F(447), HeistMath.F(894)) };
      level.Step(2);
      Assert.True(level.Motor->Ride.IsValid);
      level.Input = new Input { Drive = new FPVector2(0, 1) };
      level.Step(60);
      var ride = level.Frame.Get<HeistRide>(level.Motor->Ride);
      Assert.True(ride.Speed > 1);
      Assert.True(level.Position.Z > FP._1 + FP._0_50);
      // While riding, the raccoon's position equals the ride entity's position.
      Assert.Equal(level.Position, level.Frame.Get<Transform3D>(level.Motor->Ride).Position);
    }

    /// <summary>The program's level: walking (not sprinting) from spawn 0 into the 0.2 m curb 2.5 m ahead, the raccoon steps up onto it.</summary>
    [Fact]
    public void WalkingRaccoonStepsUpOntoTheLevelsCurb() {
      using var level = ProgramTests.ShopCoop();
      level.Input = new Input { Move = new FPVector2(0, 1) };
      level.Step(120);
      Assert.InRange(level.Position.Z.AsFloat, 2.5f, 3.5f);
      // A height of 0.19 to 0.21 m means the raccoon stands on top of the 0.2 m curb rather than
      // being stopped in front of it.
      Assert.InRange(level.Position.Y.AsFloat, .19f, .21f);
    }
  }
}
