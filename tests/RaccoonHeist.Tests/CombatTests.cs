/*
 * Runs the heist simulation headlessly to check the raccoon's gun, reload, weapon switch,
 * flashlight, melee combo and vehicle gun. HordeRun builds a level with a ground plane and four
 * spawn points, starts a game and adds players. It then serves each player's input from a shared
 * array and records every raised event. Each test sets inputs, steps whole ticks, and then checks
 * components in the verified frame and the recorded events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests
{
    /// <summary>A running heist with the horde on: raccoons at x = 0, 2, 20, 30 facing +Z, each with its own input.</summary>
    sealed unsafe class HordeRun : IDisposable
    {
        /// <summary>
        /// The input is passed by ref so a lambda can change the array element in place rather than
        /// a copy.
        /// </summary>
        public delegate void Edit(ref Input input);
        public readonly QuantumGame Game;
        public readonly HeistHordeConfig Config;
        /// <summary>
        /// Indexed by player slot and read by the input provider on every tick, so a change here
        /// takes effect on the next Step.
        /// </summary>
        public readonly Input[] Inputs = new Input[4];
        public readonly List<EventBase> Events = new List<EventBase>();
        public Frame Frame => Game.Frames.Verified;

        public HordeRun(int players = 1, Action<HeistHordeConfig> setup = null, Action<HeistWorld> world = null)
        {
            // The setup callback runs after these defaults, so a test can override them or add
            // routes and supplies.
            Config = new HeistHordeConfig { Preparation = 600, AmmoDropPrototype = new EntityPrototype() };
            setup?.Invoke(Config);
            var motor = new HeistMotor { Steps = new StepUpProcessor { StepHeight = HeistMath.F(250) }, Snap = new GroundSnapProcessor { SnapDistance = HeistMath.F(250) } };
            var level = new HeistWorld
            {
                Controller = new KCCSettings { Radius = HeistMath.F(230), Height = HeistMath.F(620), Layer = RaccoonLevel.RaccoonLayer, Processors = new AssetRef<KCCProcessor>[] { motor } },
                Spawns = new[] { FPVector3.Zero, new FPVector3(2, 0, 0), new FPVector3(20, 0, 0), new FPVector3(30, 0, 0) },
                Horde = Config,
                BulletPrototype = new EntityPrototype { Components = new ComponentPrototype[] { new Quantum.Prototypes.HeistBulletPrototype() } },
            };
            // The world callback runs after the level is filled in but before the game is created,
            // so doors or other changes it makes are in place from the first tick.
            world?.Invoke(level);
            var ground = new StaticCollider3D { Rotation = FPQuaternion.Identity, Shape = new Shape3D { Type = Shape3DType.Plane } };
            Game = new QuantumGame(new RuntimeConfig { HeistWorld = level, Map = new Map { StaticColliders3D = new[] { ground } } });
            // The provider returns whatever the array holds when the tick runs; a held button
            // stays pressed until a test clears it.
            Game.InputProvider = (player, tick) => Inputs[player];
            // Events pile up for the whole run and are never cleared, so Raised counts everything
            // since the start.
            Game.EventRaised += Events.Add;
            Game.Start();
            // Players are added after Start, and one tick is stepped before the constructor
            // returns.
            for (var i = 0; i < players; i++) Game.AddPlayer(i, new RuntimePlayer());
            Step(1);
        }

        public EntityRef Raccoon(int slot)
        {
            // Scans every raccoon for the one whose Player equals the slot; with fewer players
            // than the slot asked for, it gives EntityRef.None.
            var raccoons = Frame.Filter<HeistRaccoon>();
            while (raccoons.Next(out var entity, out var raccoon))
                if ((int)raccoon.Player == slot) return entity;
            return EntityRef.None;
        }

        /// <summary>
        /// Looks up the raccoon again on every call, so tests call it afresh after stepping instead
        /// of keeping the pointer.
        /// </summary>
        public HeistSurvivor* Survivor(int slot = 0) => Frame.Unsafe.GetPointer<HeistSurvivor>(Raccoon(slot));
        public void Step(int ticks) { for (var i = 0; i < ticks; i++) Game.Step(); }
        /// <summary>One tick more than the seconds span, since 1/60 in FP is a little short.</summary>
        public void Seconds(FP seconds) => Step(FPMath.CeilToInt(seconds * 60) + 1);

        /// <summary>Holds the buttons set by edit for one tick, then releases them for one.</summary>
        public void Press(Edit edit, int slot = 0)
        {
            // The input before the edit is saved whole and put back after one tick, so aim or held
            // buttons set earlier survive the press.
            var held = Inputs[slot];
            edit(ref Inputs[slot]);
            Step(1);
            Inputs[slot] = held;
            Step(1);
        }

        /// <summary>A zombie frozen in place (a long stagger, unless given 0), with the capsule and navigation the horde gives it; it stands (speed 0).</summary>
        public EntityRef Zombie(FPVector3 position, FP health, int kind = 0, int stagger = 1000)
        {
            // Zombies placed ahead on +Z face back toward the raccoons at the origin.
            var entity = Frame.Create();
            Frame.Add(entity, new Transform3D { Position = position, Rotation = FPQuaternion.LookRotation(-FPVector3.Forward) });
            // Health and MaximumHealth start equal; the default stagger of 1000 keeps it in place,
            // and 0 lets it act at once.
            Frame.Add(entity, new HeistZombie { Kind = kind, Health = health, MaximumHealth = health, State = HeistHordeSystem.Chasing, Stagger = stagger, Serial = 1 });
            Frame.Add(entity, PhysicsCollider3D.Create(Frame, Shape3D.CreateCapsule(HeistMath.F(280), HeistMath.F(595), FPVector3.Up * HeistMath.F(875)), null, false));
            Frame.Add(entity, NavMeshPathfinder.Create(Frame, entity, new NavMeshAgentConfig()));
            Frame.Add(entity, new NavMeshSteeringAgent());
            // The zombie is made outside the horde's spawner, so the horde's Alive count is raised
            // here to match.
            Frame.Unsafe.GetPointerSingleton<HeistHorde>()->Alive++;
            return entity;
        }

        public IEnumerable<T> Raised<T>() where T : EventBase => Events.OfType<T>();
        public void Dispose() => Game.Destroy();
    }

    public unsafe class CombatTests
    {
        /// <summary>A camera 2 m behind raccoon 0 looking down +Z at chest height.</summary>
        static void AimAhead(ref Input input)
        {
            input.AimOrigin = new FPVector3(0, HeistMath.F(600), -2);
            input.AimDirection = FPVector3.Forward;
        }

        [Fact]
        public void ShotsSpendAmmoHitAndKillAZombie()
        {
            using var run = new HordeRun();
            // With 65 health, the zombie takes three hits before its state turns to Dead.
            var zombie = run.Zombie(new FPVector3(0, 0, 5), 65);
            AimAhead(ref run.Inputs[0]);
            run.Inputs[0].Aim = true;
            // The aim is held for a few ticks before the first trigger press.
            run.Step(5);
            for (var shot = 0; shot < 3; shot++)
            {
                run.Press((ref Input i) => i.Fire = true);
                // Twenty ticks between presses let each bullet land before the next shot.
                run.Step(20);
            }
            var raccoon = run.Raccoon(0);
            var fired = run.Raised<EventHeistGunFired>().ToList();
            Assert.Equal(new[] { 1, 2, 3 }, fired.Select(e => e.Sequence));
            Assert.All(fired, e => Assert.True(e.Owner == raccoon && !e.Vehicle.IsValid && e.Weapon == 0));
            // Three shots leave 5 in the magazine, which holds 8 when full.
            Assert.Equal(5, run.Survivor()->Magazine);
            Assert.Equal(3, run.Raised<EventHeistBulletImpact>().Count(e => e.Target == zombie && e.Dynamic));
            Assert.Equal(HeistHordeSystem.Dead, run.Frame.Get<HeistZombie>(zombie).State);
            Assert.Equal(1, run.Frame.GetSingleton<HeistHorde>().Kills);
            Assert.Equal(1, run.Survivor()->Kills);
            // The survivor starts with 500 points; the single kill adds the configured reward.
            Assert.Equal(500 + run.Config.KillReward, run.Survivor()->Points);
            Assert.True(run.Frame.Get<HeistTurret>(raccoon).CombatHold > 0);
            // Every bullet entity is gone once its hit is resolved.
            Assert.Equal(0, run.Frame.ComponentCount<HeistBullet>());
        }

        [Fact]
        public void ReloadSwitchAndFlashlightFollowTheirButtons()
        {
            using var run = new HordeRun();
            AimAhead(ref run.Inputs[0]);
            run.Step(2);
            run.Press((ref Input i) => i.Fire = true);
            run.Press((ref Input i) => i.Reload = true);
            Assert.True(run.Survivor()->Reload > 0);
            // One shot followed by a full reload time brings the magazine back to 8.
            run.Seconds(run.Config.Weapon(0).ReloadTime);
            Assert.Equal((8, 95), (run.Survivor()->Magazine, run.Survivor()->Reserve));

            // An empty magazine turns the trigger into a reload.
            run.Survivor()->Magazine = 0;
            run.Press((ref Input i) => i.Fire = true);
            Assert.True(run.Survivor()->Reload > 0);
            // The press on an empty magazine started a reload without firing, so only the first
            // shot has an event.
            Assert.Single(run.Raised<EventHeistGunFired>());
            run.Seconds(run.Config.Weapon(0).ReloadTime);

            run.Survivor()->HolsteredWeapon = 2;
            run.Survivor()->HolsteredMagazine = 24;
            run.Press((ref Input i) => i.SwitchWeapon = true);
            // Switching swaps the holstered weapon in, leaves weapon 0 holstered, and loads the
            // 24-round holstered magazine.
            Assert.Equal((2, 0, 24), (run.Survivor()->Weapon, run.Survivor()->HolsteredWeapon, run.Survivor()->Magazine));
            run.Press((ref Input i) => i.Fire = true);
            // The press right after the switch fires nothing; the count is still the one earlier
            // shot.
            Assert.Single(run.Raised<EventHeistGunFired>());
            run.Step(25);
            run.Press((ref Input i) => i.Fire = true);
            Assert.Equal(2, run.Raised<EventHeistGunFired>().Last().Weapon);

            var turret = run.Frame.Unsafe.GetPointer<HeistTurret>(run.Raccoon(0));
            run.Press((ref Input i) => i.ToggleFlashlight = true);
            Assert.True(turret->FlashlightActive);
            run.Press((ref Input i) => i.ToggleFlashlight = true);
            Assert.False(turret->FlashlightActive);
            // Only switching the light on raises an event; switching it off raises none.
            Assert.Equal(run.Raccoon(0), Assert.Single(run.Raised<EventHeistFlashlightEnabled>()).Owner);
        }

        [Fact]
        public void MeleeStrikesChainThroughBufferAndGrace()
        {
            using var run = new HordeRun();
            // A kind-2 zombie with 1000 health soaks up all three strikes without dying.
            var zombie = run.Zombie(new FPVector3(0, 0, 1), 1000, kind: 2);
            run.Step(2);
            var melee = run.Frame.Unsafe.GetPointer<HeistMeleeState>(run.Raccoon(0));
            run.Press((ref Input i) => i.Melee = true);
            Assert.True(melee->Active);
            Assert.Equal((0, 1), (melee->Variant, melee->Sequence));
            // A press in the strike's last MeleeBuffer seconds queues the next strike.
            run.Step(30);
            run.Press((ref Input i) => i.Melee = true);
            run.Step(8);
            Assert.Equal((1, 2), (melee->Variant, melee->Sequence));
            // After the strike ends, a press within MeleeComboGrace continues with the third.
            run.Step(30);
            Assert.False(melee->Active);
            // Ten ticks after the strike ends is still within the combo grace.
            run.Step(10);
            run.Press((ref Input i) => i.Melee = true);
            Assert.Equal((2, 3), (melee->Variant, melee->Sequence));
            run.Step(60);
            Assert.False(melee->Active);
            Assert.Equal(new[] { 1, 2, 3 }, run.Raised<EventHeistMeleeContact>().Select(e => e.Sequence));
            Assert.All(run.Raised<EventHeistMeleeContact>(), e => Assert.Equal(zombie, e.Target));
            // The three strikes deal 75, 75 and 95, so 1000 − 245 leaves 755.
            Assert.Equal(1000 - 75 - 75 - 95, run.Frame.Get<HeistZombie>(zombie).Health.AsInt);
            // After the third strike the combo starts over.
            run.Press((ref Input i) => i.Melee = true);
            Assert.Equal(0, melee->Variant);
        }

        [Fact]
        public void VehicleGunKeepsFiringAtItsRate()
        {
            // Only Enabled is set; every other armament value is left at its default.
            var armament = new HeistVehicleArmament { Enabled = true };
            using var run = new HordeRun();
            var raccoon = run.Raccoon(0);
            var car = run.Frame.Create();
            run.Frame.Add(car, new Transform3D { Position = new FPVector3(0, 0, 10), Rotation = FPQuaternion.Identity });
            run.Frame.Add(car, new HeistVehicle { Config = new HeistVehicleConfig { Armament = armament }, Health = 100, Driver = raccoon });
            // The link is set both ways: the car names its driver, and the raccoon names its
            // vehicle.
            run.Frame.Unsafe.GetPointer<HeistRaccoon>(raccoon)->Vehicle = car;
            run.Inputs[0].AimOrigin = new FPVector3(0, 3, 6);
            run.Inputs[0].AimDirection = FPVector3.Forward;
            // Fire is held rather than pressed, so the vehicle gun keeps shooting on its own
            // interval for all 60 ticks.
            run.Inputs[0].Fire = true;
            run.Step(60);
            var fired = run.Raised<EventHeistGunFired>().ToList();
            // The 0.09 s machine-gun interval is six ticks at 60 Hz: ten shots in a second.
            Assert.Equal(10, fired.Count);
            Assert.All(fired, e => Assert.Equal(car, e.Vehicle));
            // The vehicle magazine starts at MagazineSize and loses one round per shot, so ten
            // shots leave MagazineSize − 10.
            Assert.Equal(run.Config.MagazineSize - fired.Count, run.Survivor()->VehicleMagazine);
        }
    }
}
