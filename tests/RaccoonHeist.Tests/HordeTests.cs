using System.Linq;
using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests {
  /// <summary>Horde waves (HeistHordeSystem, HeistSurvival.CompleteWave, HeistProgression.ReachableZones) on a 100 m navmesh
  /// around raccoon 0 at the origin. A chasing zombie and kills by gunfire are covered by PhysicsWorldTests and CombatTests.</summary>
  [Collection("Engine")]
  public unsafe class HordeTests {
    /// <summary>One zone over the whole navmesh, one spawn region over the points, a motionless attack; 1 s preparation.</summary>
    static void Arena(HeistHordeConfig horde, params FPVector3[] points) {
      var half = new FPVector3(50, 0, 50);
      horde.Navigation = new NavMesh { Triangles = new[] {
        new NavMeshTriangle { A = -half, B = new FPVector3(-50, 0, 50), C = half },
        new NavMeshTriangle { A = -half, B = half, C = new FPVector3(50, 0, -50) } } };
      horde.TriangleZones = new[] { 0, 0 };
      horde.NavigationZones = new[] { new HeistNavigationZone() };
      horde.Agent = new NavMeshAgentConfig();
      horde.ZombieViews = new AssetRef<EntityView>[] { new EntityView() };
      horde.RegularVariants = 1;
      horde.SpawnPoints = points;
      horde.SpawnZones = new int[points.Length];
      horde.SpawnRegions = new[] { new HeistSpawnRegion { Count = points.Length, MinimumDistance = 2 } };
      horde.AttackMotions = new[] { new HeistZombieAttackMotion { Travel = new[] { FPVector3.Zero, FPVector3.Zero } } };
      horde.AttackMotionScales = new[] { FP._1 };
      horde.Preparation = 1;
      horde.Intermission = 2;
      horde.SpawnDuration = HeistMath.F(200);
    }

    static EntityRef[] Zombies(HordeRun run) {
      var found = new System.Collections.Generic.List<EntityRef>();
      var zombies = run.Frame.Filter<HeistZombie>();
      while (zombies.Next(out var entity, out var zombie)) if (zombie.State != HeistHordeSystem.Dead) found.Add(entity);
      return found.ToArray();
    }

    [Fact]
    public void WaveRunsFromPreparationThroughTheFightToTheNextWave() {
      using var run = new HordeRun(setup: horde => Arena(horde, new FPVector3(0, 0, -10), new FPVector3(10, 0, 0), new FPVector3(-10, 0, 0)));
      HeistHorde Round() => run.Frame.GetSingleton<HeistHorde>();
      Assert.Equal((HeistHordeSystem.Preparing, 0), (Round().Phase, Round().Wave));
      run.Seconds(1);
      Assert.Equal((HeistHordeSystem.Fighting, 1), (Round().Phase, Round().Wave));
      // Wave 1 budgets three zombies, one every 1.235 s.
      run.Seconds(3);
      Assert.Equal((0, 3), (Round().ToSpawn, Round().Alive));
      var raccoon = run.Raccoon(0);
      run.Survivor()->Reserve = 50;
      foreach (var zombie in Zombies(run))
        Assert.True(HeistHordeSystem.Damage(run.Frame, zombie, raccoon, run.Frame.Get<Transform3D>(zombie).Position, 1000, false));
      run.Step(1);
      Assert.Equal((HeistHordeSystem.Intermission, 3), (Round().Phase, Round().Kills));
      // Three kill rewards and the wave bonus of 200 + 25 per wave; a magazine back into the reserve.
      Assert.Equal(500 + 3 * run.Config.KillReward + 225, run.Survivor()->Points);
      Assert.Equal(58, run.Survivor()->Reserve);
      run.Seconds(run.Config.Intermission);
      Assert.Equal((HeistHordeSystem.Fighting, 2), (Round().Phase, Round().Wave));
      Assert.Equal(5, Round().ToSpawn + Round().Alive);
    }

    /// <summary>A zombie emerging 4 m ahead walks up and swings once the raccoon's 4 s spawn grace is over.</summary>
    [Fact]
    public void ZombieInReachHurtsTheRaccoon() {
      using var run = new HordeRun(setup: horde => { Arena(horde, new FPVector3(0, 0, 4)); horde.Preparation = 4; });
      for (var i = 0; i < 600 && !run.Raised<EventHeistSurvivorHurt>().Any(); i++) run.Step(1);
      var zombie = Zombies(run)[0];
      Assert.Equal(100 - run.Config.AttackDamage, run.Survivor()->Health);
      Assert.Equal(run.Raccoon(0), Assert.Single(run.Raised<EventHeistSurvivorHurt>()).Player);
      var attacker = run.Frame.Get<HeistZombie>(zombie);
      Assert.Equal((HeistHordeSystem.Recovering, 1), (attacker.State, attacker.AttackSequence));
      Assert.True(run.Frame.Get<Transform3D>(zombie).Position.Z <= run.Config.AttackRange);
    }

    [Fact]
    public void RunIsOverOnceEveryRaccoonIsDown() {
      using var run = new HordeRun(2, horde => Arena(horde, new FPVector3(0, 0, -10)));
      run.Seconds(4);
      var zombie = Zombies(run)[0];
      HeistSurvival.Hurt(run.Frame, run.Raccoon(0), 500, FPVector3.Forward, run.Config);
      run.Step(1);
      Assert.Equal(HeistHordeSystem.Fighting, run.Frame.GetSingleton<HeistHorde>().Phase);
      HeistSurvival.Hurt(run.Frame, run.Raccoon(1), 500, FPVector3.Forward, run.Config);
      run.Step(1);
      Assert.Equal(HeistHordeSystem.GameOver, run.Frame.GetSingleton<HeistHorde>().Phase);
      // The horde stands still and takes no more damage.
      var where = run.Frame.Get<Transform3D>(zombie).Position;
      run.Step(60);
      Assert.Equal(where, run.Frame.Get<Transform3D>(zombie).Position);
      Assert.False(HeistHordeSystem.Damage(run.Frame, zombie, run.Raccoon(0), where, 1000, false));
    }

    [Fact]
    public void ZombieStrayingFarFromItsTargetGoesBackIntoTheBudget() {
      using var run = new HordeRun(setup: horde => Arena(horde, new FPVector3(0, 0, -10)));
      run.Seconds(2);
      var zombie = Zombies(run)[0];
      var before = run.Frame.GetSingleton<HeistHorde>();
      run.Frame.Unsafe.GetPointer<Transform3D>(zombie)->Position = new FPVector3(0, 0, -200);
      run.Step(1);
      Assert.False(run.Frame.Exists(zombie));
      Assert.Equal((before.Alive - 1, before.ToSpawn + 1, 0), (run.Frame.GetSingleton<HeistHorde>().Alive, run.Frame.GetSingleton<HeistHorde>().ToSpawn, run.Frame.GetSingleton<HeistHorde>().Kills));
    }

    [Theory]
    [InlineData(1, 4, 3)]
    [InlineData(2, 1, 5)]
    [InlineData(3, 1, 13)]
    [InlineData(4, 2, 21)]
    [InlineData(9, 4, 56)]
    [InlineData(10, 1, 33)]
    [InlineData(30, 4, 240)]
    public void WaveBudgetGrowsWithWaveAndPlayers(int wave, int players, int budget) =>
      Assert.Equal(budget, new HeistHordeConfig().WaveBudget(wave, players));

    /// <summary>A 60-point hit at a height (thousandths) on a 100 HP zombie: a critical above the shoulders doubles it.</summary>
    [Theory]
    [InlineData(0, 1000, 0)]
    [InlineData(0, 1500, 150)]
    [InlineData(2, 2000, 500)]
    public void KillsPayCriticalAndBruteRewards(int kind, int height, int reward) {
      using var run = new HordeRun();
      var zombie = run.Zombie(new FPVector3(0, 0, 5), 100, kind);
      Assert.True(HeistHordeSystem.Damage(run.Frame, zombie, run.Raccoon(0), new FPVector3(0, HeistMath.F(height), 5), 60, true));
      Assert.Equal(reward > 0, run.Frame.Get<HeistZombie>(zombie).State == HeistHordeSystem.Dead);
      Assert.Equal(500 + reward, run.Survivor()->Points);
    }

    /// <summary>A single spawn point z m ahead: closer than the region's 2 m, beyond SpawnMaximumDistance, in a locked region,
    /// or in a zone whose route is shut.</summary>
    [Theory]
    [InlineData(1, 0, 0)]
    [InlineData(70, 0, 0)]
    [InlineData(10, 2, 0)]
    [InlineData(10, 0, 1)]
    public void NoZombieSpawnsWhereTheRulesForbid(int z, int regionMask, int zoneRoutes) {
      using var run = new HordeRun(setup: horde => {
        Arena(horde, new FPVector3(0, 0, z));
        horde.SpawnRegions[0].Mask = regionMask;
        horde.NavigationZones[0].Routes = zoneRoutes;
      });
      run.Seconds(4);
      Assert.Equal((1, 3, 0), (run.Frame.GetSingleton<HeistHorde>().Wave, run.Frame.GetSingleton<HeistHorde>().ToSpawn, run.Frame.ComponentCount<HeistZombie>()));
    }

    /// <summary>The program's level: with the yard gate's route bought before wave 1, a zombie of the wave spawns at the yard's point behind the gate.</summary>
    [Fact]
    public void YardSpawnsOnceItsRouteIsBought() {
      using var level = ProgramTests.ShopCoop();
      var config = HeistHordeSystem.Config(level.Frame);
      var survivor = level.Frame.Unsafe.GetPointer<HeistSurvivor>(level.Raccoon);
      survivor->Points = config.Routes[0].Price;
      Assert.True(HeistProgression.Purchase(ref *level.Frame.Unsafe.GetPointerSingleton<HeistHorde>(), ref *survivor, config, 0));
      var yard = config.SpawnPoints[config.SpawnRegions[1].First];
      bool Spawned() {
        var zombies = level.Frame.Filter<HeistZombie, Transform3D>();
        while (zombies.Next(out _, out _, out var pose)) if ((pose.Position - yard).SqrMagnitude < 1) return true;
        return false;
      }
      for (var i = 0; i < 60 * 10 && !Spawned(); i++) level.Step(1);
      Assert.True(Spawned());
    }
  }
}
