using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests {
  /// <summary>The game's systems on a small world of static colliders, bodies and a navmesh (RaccoonLevel: ground plane, raccoon at the origin).
  /// A camera's sight blocked by a static box is covered by SecurityTests.ObstaclesHideTheRaccoon.</summary>
  public unsafe class PhysicsWorldTests {
    static StaticCollider3D Box(FPVector3 center, FPVector3 extents) =>
      new StaticCollider3D { Position = center, Rotation = FPQuaternion.Identity, Shape = Shape3D.CreateBox(extents) };

    /// <summary>A car released 1.5 m above the ground falls, lands on its four wheels and settles on its springs.</summary>
    [Fact]
    public void DroppedCarComesToRestOnItsWheels() {
      using var level = new RaccoonLevel(world => world.Vehicles = new[] { new HeistVehicleDefinition {
        Prototype = new EntityPrototype(), Config = new HeistVehicleConfig(), Position = new FPVector3(10, FP._1 + FP._0_50, 10), Rotation = FPQuaternion.Identity } });
      var cars = level.Frame.Filter<HeistVehicle, PhysicsBody3D>();
      cars.Next(out var car, out _, out _);
      level.Step(10);
      Assert.True(level.Frame.Get<Transform3D>(car).Position.Y < FP._1 + HeistMath.F(400));
      level.Step(240);
      var body = level.Frame.Get<PhysicsBody3D>(car);
      var pose = level.Frame.Get<Transform3D>(car);
      Assert.Equal(4, level.Frame.Get<HeistVehicle>(car).GroundedWheels);
      Assert.True(body.Velocity.Magnitude < HeistMath.F(50));
      Assert.InRange(pose.Position.Y.AsFloat, 0f, .2f);
      Assert.True((pose.Rotation * FPVector3.Up).Y > HeistMath.F(995));
    }

    /// <summary>Loot floating at 0.45 m is shoved by the walking raccoon, falls and comes to rest lying on the ground.</summary>
    [Fact]
    public void ShovedLootFallsAndRestsOnTheGround() {
      using var level = new RaccoonLevel(world => { world.LootPrototype = new EntityPrototype(); world.Loot = new[] { new HeistLootDefinition {
        Position = new FPVector3(0, HeistMath.F(450), 1), Extents = new FPVector3(HeistMath.F(200), HeistMath.F(150), HeistMath.F(200)), Rotation = FPQuaternion.Identity, Weight = 1 } }; });
      var items = level.Frame.Filter<HeistLoot, PhysicsBody3D>();
      items.Next(out var item, out _, out _);
      level.Input = new Input { Move = new FPVector2(0, 1) };
      level.Step(60);
      level.Input = default;
      level.Step(120);
      var body = level.Frame.Get<PhysicsBody3D>(item);
      var pose = level.Frame.Get<Transform3D>(item);
      Assert.False(body.IsKinematic);
      Assert.True(body.Velocity.Magnitude < HeistMath.F(20) && body.AngularVelocity.Magnitude < HeistMath.F(50));
      Assert.InRange(pose.Position.Y.AsFloat, .145f, .16f);
      Assert.True(pose.Position.Z > HeistMath.F(1300));
    }

    /// <summary>A car thrown sideways into a wall gets a collision signal: hull damage and a dent on the side that struck.</summary>
    [Fact]
    public void CarThrownIntoAWallIsDentedOnThatSide() {
      using var level = new RaccoonLevel(world => world.Vehicles = new[] { new HeistVehicleDefinition {
        Prototype = new EntityPrototype(), Config = new HeistVehicleConfig(), Position = new FPVector3(10, 0, 10), Rotation = FPQuaternion.Identity } },
        statics: Box(new FPVector3(13, 2, 10), new FPVector3(HeistMath.F(500), 2, 5)));
      var cars = level.Frame.Filter<HeistVehicle, PhysicsBody3D>();
      cars.NextUnsafe(out var car, out _, out var body);
      level.Step(60);
      body->Velocity = new FPVector3(12, 0, 0);
      level.Step(30);
      var hull = level.Frame.Get<HeistVehicle>(car);
      Assert.True(hull.Health < 900);
      Assert.True(hull.DentRight > 0);
      Assert.Equal(0, hull.DentLeft.AsFloat);
      Assert.True(level.Frame.Get<Transform3D>(car).Position.X < 13 - HeistMath.F(500));
    }

    /// <summary>A zombie emerging 10 m behind the raccoon chases it along the navmesh at walking speed, on the ground.</summary>
    [Fact]
    public void ZombieWalksTowardTheRaccoon() {
      var half = new FPVector3(50, 0, 50);
      var navMesh = new NavMesh { Triangles = new[] {
        new NavMeshTriangle { A = -half, B = new FPVector3(-50, 0, 50), C = half },
        new NavMeshTriangle { A = -half, B = half, C = new FPVector3(50, 0, -50) } } };
      var horde = new HeistHordeConfig {
        Preparation = HeistMath.F(100), SpawnDuration = HeistMath.F(200), ZombieViews = new AssetRef<EntityView>[] { new EntityView() }, RegularVariants = 1,
        SpawnPoints = new[] { new FPVector3(0, 0, -10) }, SpawnZones = new[] { 0 }, TriangleZones = new[] { 0, 0 },
        NavigationZones = new[] { new HeistNavigationZone() }, SpawnRegions = new[] { new HeistSpawnRegion { Count = 1, MinimumDistance = 5 } },
        Navigation = navMesh, Agent = new NavMeshAgentConfig() };
      using var level = new RaccoonLevel(world => world.Horde = horde);
      level.Step(30);
      var zombies = level.Frame.Filter<HeistZombie, Transform3D>();
      Assert.True(zombies.Next(out var zombie, out var state, out var start));
      Assert.Equal(HeistHordeSystem.Chasing, state.State);
      level.Step(60);
      var pose = level.Frame.Get<Transform3D>(zombie);
      Assert.InRange((pose.Position.Z - start.Position.Z).AsFloat, 1f, 1.2f);
      Assert.InRange(pose.Position.X.AsFloat, -.05f, .05f);
      Assert.InRange(pose.Position.Y.AsFloat, 0f, .01f);
    }
  }
}
