using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests {
  public unsafe class LootTests {
    /// <summary>One loot item resting on the ground 0.8 m ahead of the raccoon (which faces +Z).</summary>
    static RaccoonLevel Level(HeistCarryMode mode = HeistCarryMode.Mouth, FPVector3 extents = default, int z = 800, int range = 1000, params StaticCollider3D[] statics) {
      if (extents == default) extents = FPVector3.One * HeistMath.F(150);
      var loot = new HeistLootDefinition {
        Position = new FPVector3(0, extents.Y, HeistMath.F(z)), Extents = extents, Rotation = FPQuaternion.Identity, Range = HeistMath.F(range), Weight = 1, CarryMode = mode,
        WalkMultiplier = HeistMath.F(500), SprintMultiplier = 1, MouthCarryCenter = new FPVector3(0, HeistMath.F(600), HeistMath.F(400)), MouthCarryRotation = FPQuaternion.Identity,
      };
      var level = new RaccoonLevel(world => { world.LootPrototype = new EntityPrototype(); world.Loot = new[] { loot }; }, statics: statics);
      level.Step(10);
      return level;
    }

    static EntityRef Item(RaccoonLevel level) {
      var items = level.Frame.Filter<HeistLoot>();
      items.Next(out var item, out _);
      return item;
    }

    /// <summary>Aims from a camera 1 m behind and above the raccoon at the loot's centre.</summary>
    static Input AimAtLoot(RaccoonLevel level) {
      var origin = level.Position + new FPVector3(0, 1, -1);
      return new Input { AimOrigin = origin, AimDirection = (level.Frame.Get<Transform3D>(Item(level)).Position - origin).Normalized };
    }

    static void PressInteract(RaccoonLevel level) {
      level.Input.Interact = true;
      level.Step(1);
      level.Input.Interact = false;
      level.Step(1);
    }

    [Fact]
    public void LootIsFocusedPickedUpCarriedAndPutDown() {
      using var level = Level();
      var item = Item(level);
      level.Input = AimAtLoot(level);
      level.Step(3);
      Assert.Equal(item, level.Motor->Focus);
      PressInteract(level);
      Assert.Equal(item, level.Motor->CarriedItem);
      Assert.Equal(level.Raccoon, level.Frame.Get<HeistLoot>(item).Carrier);
      Assert.False(level.Frame.Get<PhysicsCollider3D>(item).Enabled);
      Assert.False(level.Motor->Focus.IsValid);
      // Carried at half the walking speed, 0.55 m above the carrier's feet.
      level.Input = new Input { Move = new FPVector2(0, 1) };
      level.Step(60);
      Assert.Equal(.7f, level.Motor->Velocity.Magnitude.AsFloat, 2);
      Assert.Equal(level.Position + FPVector3.Up * HeistMath.F(550), level.Frame.Get<Transform3D>(item).Position);
      level.Input = default;
      level.Step(30);
      var feet = level.Position;
      PressInteract(level);
      level.Step(30);
      Assert.False(level.Motor->CarriedItem.IsValid);
      Assert.False(level.Frame.Get<HeistLoot>(item).Carrier.IsValid);
      Assert.True(level.Frame.Get<PhysicsCollider3D>(item).Enabled);
      Assert.False(level.Frame.Get<PhysicsBody3D>(item).IsKinematic);
      // Put down on the ground at the first spot probed ahead: 0.4 m plus the item's depth.
      var rest = level.Frame.Get<Transform3D>(item).Position;
      Assert.Equal((feet.Z + HeistMath.F(550)).AsFloat, rest.Z.AsFloat, 1);
      Assert.Equal(.15f, rest.Y.AsFloat, 2);
    }

    static StaticCollider3D Box(FPVector3 center, FPVector3 extents) => new StaticCollider3D { Position = center, Rotation = FPQuaternion.Identity, Shape = Shape3D.CreateBox(extents) };

    /// <summary>Caught, out of range, not aiming, or behind a low wall: no focus, and Interact picks nothing up.</summary>
    [Theory]
    [InlineData(true, 1000, true, false)]
    [InlineData(false, 500, true, false)]
    [InlineData(false, 1000, false, false)]
    [InlineData(false, 1000, true, true)]
    public void LootOutOfReachIsNotFocused(bool caught, int range, bool aim, bool wall) {
      using var level = Level(range: range, statics: wall ? new[] { Box(new FPVector3(0, HeistMath.F(300), HeistMath.F(450)), new FPVector3(1, HeistMath.F(300), HeistMath.F(20))) } : new StaticCollider3D[0]);
      level.Motor->Caught = caught;
      level.Input = AimAtLoot(level);
      if (!aim) level.Input.AimDirection = default;
      level.Step(3);
      Assert.False(level.Motor->Focus.IsValid);
      PressInteract(level);
      Assert.False(level.Motor->CarriedItem.IsValid);
    }

    /// <summary>The raccoon's capsule becomes the carry shape the loot's mode asks for (item 0.4 wide, 1 m tall, 0.2 deep).</summary>
    [Theory]
    [InlineData(HeistCarryMode.Mouth, 230, 620)]
    [InlineData(HeistCarryMode.TwoPaws, 360, 1100)]
    [InlineData(HeistCarryMode.ParallelArms, 360, 920)]
    [InlineData(HeistCarryMode.Overhead, 360, 2100)]
    public void CarryShapeFollowsTheCarryMode(HeistCarryMode mode, int radius, int height) {
      using var level = Level(mode, new FPVector3(HeistMath.F(200), HeistMath.F(500), HeistMath.F(100)));
      level.Input = AimAtLoot(level);
      level.Step(3);
      PressInteract(level);
      level.Step(5);
      var kcc = level.Frame.Get<KCC>(level.Raccoon).Data;
      Assert.True(level.Motor->CarriedItem.IsValid);
      Assert.Equal((HeistMath.F(radius), HeistMath.F(height)), (kcc.Radius, kcc.Height));
    }

    /// <summary>
    /// Carrying the 0.3 m cube needs a 0.41 m capsule: beside a post it first fits 0.3 m back and the raccoon steps there;
    /// overhead (1.4 m tall) under a 1.3 m ceiling it fits nowhere, so the press is spent and nothing is carried.
    /// </summary>
    [Theory]
    [InlineData(HeistCarryMode.TwoPaws, true, -300)]
    [InlineData(HeistCarryMode.Overhead, false, 0)]
    public void PickUpNeedsRoomForTheCarryShape(HeistCarryMode mode, bool carried, int z) {
      var obstacle = mode == HeistCarryMode.TwoPaws ? Box(new FPVector3(HeistMath.F(400), 1, 0), new FPVector3(HeistMath.F(50), 1, HeistMath.F(50))) : Box(new FPVector3(0, HeistMath.F(1800), 0), new FPVector3(3, HeistMath.F(500), 3));
      using var level = Level(mode, statics: obstacle);
      level.Input = AimAtLoot(level);
      level.Step(3);
      PressInteract(level);
      Assert.Equal(carried, level.Motor->CarriedItem.IsValid);
      Assert.Equal(HeistMath.F(z).AsFloat, level.Position.Z.AsFloat, 2);
    }

    [Fact]
    public void PutDownFacingAWallKeepsTheLoot() {
      using var level = Level(statics: Box(new FPVector3(0, 1, HeistMath.F(3100)), new FPVector3(2, 1, HeistMath.F(100))));
      level.Input = AimAtLoot(level);
      level.Step(3);
      PressInteract(level);
      level.Input = new Input { Move = new FPVector2(0, 1) };
      level.Step(300);
      level.Input = default;
      // The mouth-held item (0.4 m ahead, 0.15 deep) stops the raccoon short of the wall.
      Assert.InRange(level.Position.Z.AsFloat, 2.4f, 2.46f);
      PressInteract(level);
      Assert.True(level.Motor->CarriedItem.IsValid);
    }

    /// <summary>Walking into loot that touches the raccoon shoves it loose; a caught raccoon or a barely moved stick does not.</summary>
    [Theory]
    [InlineData(1000, false, true)]
    [InlineData(1000, true, false)]
    [InlineData(50, false, false)]
    public void WalkingIntoLootShovesItLoose(int stick, bool caught, bool shoved) {
      using var level = Level(z: 390);
      var item = Item(level);
      level.Motor->Caught = caught;
      level.Input = new Input { Move = new FPVector2(0, HeistMath.F(stick)) };
      level.Step(10);
      Assert.Equal(shoved, !level.Frame.Get<PhysicsBody3D>(item).IsKinematic);
    }
  }
}
