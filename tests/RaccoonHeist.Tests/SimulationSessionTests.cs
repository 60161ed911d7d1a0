/*
 * Drives a QuantumGame end to end from a HeistWorld built in code. World assembles the spawns, one
 * locked door, two cameras, an optional horde and a bullet prototype. Start wraps that world with
 * a map whose only static collider is a plane, then starts the game. Raccoons lists each raccoon
 * in a frame. The frame taken from Frames.Verified before stepping is read again afterwards, and
 * the tests expect it to show the stepped state; for example, frame.Number is 5 after five steps.
 */
using System;
using System.Collections.Generic;
using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests
{
    public unsafe class SimulationSessionTests
    {
        /// <summary>
        /// These are four ground-level spawns spread along X at z = 3; World slices the first n, so
        /// spawns: 3 yields only three of them.
        /// </summary>
        static readonly FPVector3[] Spawns = { new FPVector3(2, 0, 3), new FPVector3(4, 0, 3), new FPVector3(6, 0, 3), new FPVector3(8, 0, 3) };

        /// <summary>
        /// A SpawnYaw of 90 is what later turns a new raccoon's aim toward +X.
        /// </summary>
        static HeistWorld World(int spawns = 4, HeistHordeConfig horde = null) => new HeistWorld
        {
            Controller = new KCCSettings(),
            Spawns = Spawns[..spawns],
            SpawnYaw = 90,
            Doors = new[] { new HeistDoorDefinition { Position = new FPVector3(5, 0, 9), Extents = new FPVector3(FP._0_50, 1, FP._0_50 / 10), Rotation = FPQuaternion.Identity, Locked = true } },
            Cameras = new[] { new HeistCameraDefinition(), new HeistCameraDefinition() },
            Horde = horde,
            BulletPrototype = new EntityPrototype { Components = new ComponentPrototype[] { new Quantum.Prototypes.Transform3DPrototype(), new Quantum.Prototypes.HeistBulletPrototype() } },
        };

        static QuantumGame Start(HeistWorld world)
        {
            // The plane is the ground that a spawned raccoon's controller settles on.
            var map = new Map { StaticColliders3D = new[] { new StaticCollider3D { Rotation = FPQuaternion.Identity, Shape = new Shape3D { Type = Shape3DType.Plane } } } };
            var game = new QuantumGame(new RuntimeConfig { HeistWorld = world, Map = map });
            game.Start();
            return game;
        }

        /// <summary>
        /// Each raccoon component is copied together with its entity; the list is empty when there
        /// are none.
        /// </summary>
        static List<(EntityRef entity, HeistRaccoon raccoon)> Raccoons(Frame frame)
        {
            var list = new List<(EntityRef, HeistRaccoon)>();
            var filter = frame.Filter<HeistRaccoon>();
            while (filter.Next(out var entity, out var raccoon)) list.Add((entity, raccoon));
            return list;
        }

        [Fact]
        public void SessionBuildsTheWorldAndSpawnsAJoiningRaccoon()
        {
            var world = World();
            var game = Start(world);
            var frame = game.Frames.Verified;

            var doors = frame.Filter<HeistDoor, Transform3D>();
            Assert.True(doors.Next(out _, out var door, out var doorPose));
            Assert.Equal(0, door.Index);
            Assert.True(door.Locked);
            Assert.Equal(world.Doors[0].Position, doorPose.Position);
            Assert.False(doors.Next(out _, out _, out _));
            Assert.Equal(2, frame.ComponentCount<HeistCamera>());

            var player = game.AddPlayer(new RuntimePlayer { PlayerNickname = "Bandit" });
            // Adding a player creates no raccoon by itself; it appears only after the game steps.
            Assert.Empty(Raccoons(frame));
            for (int i = 0; i < 5; i++) game.Step();

            var (entity, raccoon) = Assert.Single(Raccoons(frame));
            Assert.Equal(player, raccoon.Player);
            Assert.Equal(5, frame.Number);
            var pose = frame.Get<Transform3D>(entity);
            // The first player takes Spawns[0]; Y is only checked within 0.5 because the
            // controller settles onto the plane.
            Assert.Equal(Spawns[0].XZ, pose.Position.XZ);
            Assert.True(FPMath.Abs(pose.Position.Y - Spawns[0].Y) < FP._0_50);
            Assert.True(frame.Has<KCC>(entity));
            // The threshold is 0.5 + 0.25 = 0.75, so the aim must point mostly along +X, as the
            // 90° spawn yaw gives.
            Assert.True(FPVector3.Dot(frame.Get<HeistTurret>(entity).AimDirection, FPVector3.Right) > FP._0_50 + FP._0_50 / 2);
        }

        [Fact]
        public void LeavingRemovesTheRaccoonAndRejoiningGivesExactlyOne()
        {
            var game = Start(World());
            var frame = game.Frames.Verified;
            var first = game.AddPlayer(new RuntimePlayer());
            var second = game.AddPlayer(new RuntimePlayer());
            game.Step();
            Assert.Equal(2, Raccoons(frame).Count);

            // After removing the first player and one step, only the second player's raccoon
            // remains.
            game.RemovePlayer(first);
            game.Step();
            Assert.Equal(second, Assert.Single(Raccoons(frame)).raccoon.Player);

            // Re-adding at the first player's index must give a count of two rather than three,
            // and the rejoined raccoon takes Spawns[0] again.
            game.AddPlayer((int)first, new RuntimePlayer());
            game.Step();
            var raccoons = Raccoons(frame);
            Assert.Equal(2, raccoons.Count);
            var rejoined = raccoons.Find(r => r.raccoon.Player == first);
            Assert.Equal(Spawns[0].XZ, frame.Get<Transform3D>(rejoined.entity).Position.XZ);
        }

        [Fact]
        public void AWorldWithoutFourSpawnsRefusesThePlayer()
        {
            var game = Start(World(spawns: 3));
            game.AddPlayer(new RuntimePlayer());
            // The missing spawn is reported when the game steps, not when the player is added.
            var error = Assert.Throws<InvalidOperationException>(() => game.Step());
            Assert.Equal("Heist requires four valid spawn points.", error.Message);
        }

        [Fact]
        public void CheatCommandSentThroughTheSessionGrantsScrapOnce()
        {
            var game = Start(World(horde: new HeistHordeConfig()));
            var frame = game.Frames.Verified;
            var player = game.AddPlayer(new RuntimePlayer());
            game.Step();
            var (entity, _) = Assert.Single(Raccoons(frame));
            var before = frame.Get<HeistSurvivor>(entity).Points;

            // The first send names no player; two grants add 2000 points, which is 1000 each.
            Assert.Equal(DeterministicCommandSendResult.Success, game.SendCommand(new HeistCheatCommand { RequestId = 1, ScrapGrants = 2 }));
            game.Step();
            Assert.Equal(before + 2000, frame.Get<HeistSurvivor>(entity).Points);

            // Resending the same RequestId, this time naming the player, leaves the points
            // unchanged, so a repeated request is not applied twice.
            game.SendCommand(player, new HeistCheatCommand { RequestId = 1, ScrapGrants = 2 });
            game.Step();
            Assert.Equal(before + 2000, frame.Get<HeistSurvivor>(entity).Points);
        }

        [Fact]
        public void EventsTheGameRaisesReachSubscribersWithTheirGame()
        {
            var game = Start(World(horde: new HeistHordeConfig()));
            var shots = new List<EventHeistGunFired>();
            game.EventRaised += e => { if (e is EventHeistGunFired shot) shots.Add(shot); };
            // Every player aims and fires on every tick from (2, 1, 3), beside Spawns[0], facing
            // +X.
            game.InputProvider = (player, tick) => new Input { Aim = true, Fire = true, AimOrigin = new FPVector3(2, 1, 3), AimDirection = FPVector3.Right };
            game.AddPlayer(new RuntimePlayer());
            // The loop stops at the first shot or after 30 ticks; Assert.Single then requires
            // exactly one collected event.
            for (int i = 0; i < 30 && shots.Count == 0; i++) game.Step();

            var shot = Assert.Single(shots);
            Assert.Same(game, shot.Game);
            Assert.Equal(Assert.Single(Raccoons(game.Frames.Verified)).entity, shot.Owner);
            // The shot was fired on foot, so Vehicle is not valid.
            Assert.False(shot.Vehicle.IsValid);
        }
    }
}
