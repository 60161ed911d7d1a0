// The level's data in its plainest form: what the co-op bake would have written into the HeistWorld,
// horde, map, controller, vehicle and ride assets of the ShopCoop level.
using Photon.Deterministic;
using Quantum;
using static Quantum.HeistMath;

namespace RaccoonHeist.Player {
  static class Level {
    public const int RaccoonLayer = 8;
    public static readonly HeistWorld World;
    public static readonly HeistHordeConfig Horde;
    public static readonly Map Map;
    public static readonly HeistVehicleConfig Car = new HeistVehicleConfig { SwitchableHeadlights = true };
    // A walk-in van shown with the car's view: a floor box, the ramp slot and the door blocker on its left (-X) side.
    public static readonly HeistVehicleConfig Van = new HeistVehicleConfig {
      WalkableInterior = true, BodyExtents = new FPVector3(1, 1, F(2500)), BodyCenter = FPVector3.Up,
      Entrance = new FPVector3(F(-1100), F(200), 0), DriverAccessPoint = new FPVector3(0, F(200), F(1500)),
      CabinCollision = new[] {
        new HeistVehicleConfig.CabinBox { Center = new FPVector3(0, F(100), 0), Extents = new FPVector3(1, F(100), F(2500)) },
        new HeistVehicleConfig.CabinBox { Center = new FPVector3(F(-1400), F(50), 0), Extents = new FPVector3(F(400), F(50), F(600)) },
      },
      EntranceRampIndex = 1,
      EntranceRampStowed = new HeistVehicleConfig.CabinBox { Center = new FPVector3(F(-1050), F(700), 0), Extents = new FPVector3(F(20), F(500), F(600)) },
      EntranceBlocker = new HeistVehicleConfig.CabinBox { Center = new FPVector3(F(-950), F(700), 0), Extents = new FPVector3(F(50), F(500), F(600)) },
    };
    public static readonly HeistRideConfig Skateboard = new HeistRideConfig { Kind = HeistRideKind.Skateboard };
    public static readonly HeistRideConfig Scooter = new HeistRideConfig { Kind = HeistRideKind.Scooter };
    // Ground size (half extents) and the boxes placed on it: a wall, a counter, a loading ledge and a curb.
    public static readonly FPVector3 Extents = new FPVector3(40, 0, 40);
    public static readonly (FPVector3 position, FPVector3 half)[] Boxes = {
      (new FPVector3(-14, 2, 0), new FPVector3(F(250), 2, 10)),
      (new FPVector3(-6, F(500), 10), new FPVector3(2, F(500), F(600))),
      (new FPVector3(8, F(300), 12), new FPVector3(2, F(300), 1)),
      (new FPVector3(3, F(100), 3), new FPVector3(5, F(100), F(500))),
    };
    public static readonly HeistDoorDefinition Door = new HeistDoorDefinition {
      Position = new FPVector3(-14, 0, 11), Rotation = FPQuaternion.Identity, Center = new FPVector3(F(500), F(1010), 0), Extents = new FPVector3(F(500), 1, F(50)),
      OpeningAngle = 90, OpeningSpeed = 180, ClosingSpeed = 180, Response = F(100), HoldTime = 1, PushReach = F(300), Layer = 0,
    };
    public static readonly HeistCameraDefinition Camera = new HeistCameraDefinition {
      Origin = new FPVector3(-10, 3, 0), Heading = FPQuaternion.Euler(0, 45, 0), Tilt = 25, Start = -40, End = 40, Speed = 20, Pause = 1,
      HorizontalFov = 60, VerticalFov = 45, Range = 18, Near = F(100), ObstructionMask = 1,
    };
    public static readonly HeistRouteBarrierDefinition Barrier = new HeistRouteBarrierDefinition {
      Route = 0, Position = new FPVector3(0, 0, -20), Rotation = FPQuaternion.Identity, Center = new FPVector3(0, F(1250), 0), Extents = new FPVector3(3, F(1250), F(150)),
      OpenOffset = new FPVector3(0, F(-2600), 0), Retract = true, OpeningDirection = HeistGateOpening.VerticalDown, OpenSeconds = 2,
    };
    public static readonly HeistSupplyDefinition[] Supplies = {
      Supply(HeistSupplyKind.Route, new FPVector3(4, 0, -19)),
      Supply(HeistSupplyKind.Weapon, new FPVector3(12, 0, -4), weapon: 2),
      Supply(HeistSupplyKind.Ammo, new FPVector3(12, 0, -7)),
      Supply(HeistSupplyKind.Upgrade, new FPVector3(12, 0, -10)),
      Supply(HeistSupplyKind.Armor, new FPVector3(12, 0, -13)),
    };

    static HeistSupplyDefinition Supply(HeistSupplyKind kind, FPVector3 at, int weapon = 0) => new HeistSupplyDefinition {
      Position = at, FocusCenter = at + FPVector3.Up, FocusExtents = new FPVector3(F(600), 1, F(600)), Kind = kind, Weapon = weapon, Route = 0,
    };

    public static readonly EntityPrototype CarPrototype;

    static Level() {
      Prefabs.Build();
      CarPrototype = Prefabs.Bake(Prefabs.Car);
      var motor = new HeistMotor { Steps = new StepUpProcessor { StepHeight = F(250) }, Snap = new GroundSnapProcessor { SnapDistance = F(250) } };
      var controller = new KCCSettings { Radius = F(230), Height = F(620), Layer = RaccoonLayer, Processors = new AssetRef<KCCProcessor>[] { motor } };
      var statics = new StaticCollider3D[Boxes.Length + 1];
      statics[0] = new StaticCollider3D { Rotation = FPQuaternion.Identity, Shape = new Shape3D { Type = Shape3DType.Plane } };
      for (int i = 0; i < Boxes.Length; i++)
        statics[i + 1] = new StaticCollider3D { Position = Boxes[i].position, Rotation = FPQuaternion.Identity, Shape = Shape3D.CreateBox(Boxes[i].half) };
      Map = new Map { Name = "ShopCoop", StaticColliders3D = statics };
      // Two zones: the street (zone 0) and the yard behind the route barrier (zone 1, open once route 0 is bought).
      FPVector3 a = new FPVector3(-40, 0, -20), b = new FPVector3(40, 0, -20), c = new FPVector3(40, 0, 40), d = new FPVector3(-40, 0, 40);
      FPVector3 e = new FPVector3(-40, 0, -40), f = new FPVector3(40, 0, -40);
      var navigation = new NavMesh { Name = "ShopCoop NavMesh", Triangles = new[] {
        new NavMeshTriangle { A = a, B = c, C = b }, new NavMeshTriangle { A = a, B = d, C = c },
        new NavMeshTriangle { A = e, B = b, C = f }, new NavMeshTriangle { A = e, B = a, C = b },
      } };
      Horde = new HeistHordeConfig {
        Name = "ShopCoop Horde", ZombieViews = new AssetRef<EntityView>[] { Prefabs.Zombie }, RegularVariants = 1,
        SpawnPoints = new[] { new FPVector3(16, 0, 16), new FPVector3(-2, 0, 18), new FPVector3(18, 0, -12), new FPVector3(-4, 0, -32) },
        SpawnZones = new[] { 0, 0, 0, 1 },
        SpawnRegions = new[] {
          new HeistSpawnRegion { Name = "Street", Mask = 1, First = 0, Count = 3 },
          new HeistSpawnRegion { Name = "Yard", Mask = 2, First = 3, Count = 1 },
        },
        Routes = new[] { new HeistUnlockRoute { Name = "Yard gate", PlacedGate = true, NavigationRegion = 1, Price = 750, RequiredRegions = 1, OpensRegions = 2, LockedHint = "Open the gate" } },
        Barriers = new[] { Barrier },
        NavigationZones = new[] { new HeistNavigationZone { Neighbors = new[] { 1 } }, new HeistNavigationZone { Routes = 1, Neighbors = new[] { 0 } } },
        TriangleZones = new[] { 0, 0, 1, 1 },
        Navigation = navigation, Agent = new NavMeshAgentConfig(),
        AmmoDropPrototype = Prefabs.Bake(Prefabs.AmmoDrop),
        Supplies = Supplies,
        Preparation = 3, SpawnDuration = F(1500),
        AttackMotions = new[] { new HeistZombieAttackMotion { Travel = new[] { FPVector3.Zero, new FPVector3(0, 0, F(300)), new FPVector3(0, 0, F(200)) } } },
        AttackMotionScales = new[] { FP._1 },
      };
      Car.Armament.Enabled = true;
      Skateboard.View = Prefabs.Skateboard;
      Scooter.View = Prefabs.Scooter;
      var car = CarPrototype;
      var ride = Prefabs.Bake(Prefabs.RidePrototype);
      World = new HeistWorld {
        Name = "ShopCoop World", Controller = controller, PlayerView = Prefabs.Raccoon, ContentVersion = "shopcoop-1",
        Spawns = new[] { new FPVector3(0, 0, 0), new FPVector3(2, 0, 0), new FPVector3(4, 0, 0), new FPVector3(6, 0, 0) },
        Vehicles = new[] {
          new HeistVehicleDefinition { Prototype = car, Config = Car, Position = new FPVector3(24, 0, 0), Rotation = FPQuaternion.Identity },
          new HeistVehicleDefinition { Prototype = car, Config = Van, Position = new FPVector3(24, 0, -10), Rotation = FPQuaternion.Euler(0, -90, 0) },
        },
        VehicleStations = new[] { new HeistVehicleStationDefinition {
          Position = new FPVector3(20, 0, 20), SpawnPosition = new FPVector3(26, 0, 20), SpawnRotation = FPQuaternion.Identity, Range = 3,
          Choices = new[] { new HeistVehicleChoice { Name = "HATCHBACK", Prototype = car, Config = Car } },
        } },
        Rides = new[] {
          new HeistRideDefinition { Prototype = ride, Config = Skateboard, Position = new FPVector3(-3, 0, 4), Rotation = FPQuaternion.Identity },
          new HeistRideDefinition { Prototype = ride, Config = Scooter, Position = new FPVector3(-5, 0, 4), Rotation = FPQuaternion.Identity },
        },
        Rails = new[] { new HeistRailDefinition { Start = new FPVector3(-8, F(450), -6), End = new FPVector3(-8, F(450), 6) } },
        LootPrototype = Prefabs.Bake(Prefabs.LootPrototype),
        Loot = new[] { new HeistLootDefinition {
          Name = "CASH BAG", View = Prefabs.Loot, Position = new FPVector3(-4, F(200), 7), Extents = new FPVector3(F(300), F(200), F(200)), Rotation = FPQuaternion.Identity,
          MouthCarryCenter = new FPVector3(0, 0, F(150)), MouthCarryRotation = FPQuaternion.Identity, Range = F(1500), Weight = 6,
          WalkMultiplier = F(800), SprintMultiplier = F(700), CarryMode = HeistCarryMode.TwoPaws,
        } },
        Doors = new[] { Door },
        Cameras = new[] { Camera },
        Locomotion = Locomotion(),
        BulletPrototype = Prefabs.Bake(Prefabs.BulletPrototype),
        Horde = Horde,
      };
    }

    // Start (walk, run), stop (walk, run) and four pivots: duration, authored speed and root travel samples.
    static HeistLocomotionData Locomotion() {
      HeistMotionClip Clip(int milliseconds, int speed, params int[] travel) {
        var samples = new FP[travel.Length];
        for (int i = 0; i < travel.Length; i++) samples[i] = F(travel[i]);
        return new HeistMotionClip { Duration = F(milliseconds), ReferenceSpeed = F(speed), Travel = samples };
      }
      return new HeistLocomotionData {
        Clips = new[] {
          Clip(400, 1400, 0, 150, 450), Clip(450, 4200, 0, 400, 1200),
          Clip(350, 1400, 0, 250, 320), Clip(500, 4200, 0, 900, 1300),
          Clip(450, 100, 0, 600, 1000), Clip(450, 100, 0, 600, 1000), Clip(600, 100, 0, 600, 1000), Clip(600, 100, 0, 600, 1000),
        },
        WalkStride = F(520), RunStride = F(1300), MaximumStep = F(250),
      };
    }
  }
}
