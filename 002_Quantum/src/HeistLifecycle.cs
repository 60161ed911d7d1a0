/*
 * Creates the world's doors and cameras on init, spawns one raccoon per joining player, and
 * removes it when the player leaves or disconnects. A player's index selects one of four spawn
 * points and also addresses each camera's Exposure entry, which is reset on join. Removal lets go
 * of rides and carried items and clears vehicle seats held by the raccoon before destroying it.
 */
using Photon.Deterministic;

namespace Quantum
{
	public class HeistLifecycle : SystemSignalsOnly, ISignalOnPlayerAdded, ISignalOnPlayerRemoved, ISignalOnPlayerDisconnected
	{
		public override void OnInit(Frame frame)
		{
			var world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
			for (var i = 0; i < world.Doors.Length; i++)
			{
				var definition = world.Doors[i];
				var entity = frame.Create();
				frame.Add(entity, new Transform3D { Position = definition.Position, Rotation = definition.Rotation });
				frame.Add(entity, new HeistDoor { Index = i, Locked = definition.Locked });
				frame.Add(entity, PhysicsCollider3D.Create(frame, Shape3D.CreateBox(definition.Extents, definition.Center), layer: definition.Layer));
			}

			for (var i = 0; i < world.Cameras.Length; i++)
				frame.Add(frame.Create(), new HeistCamera { Index = i });
		}

		public unsafe void OnPlayerAdded(Frame frame, PlayerRef player, bool firstTime)
		{
			// A player who already has a raccoon does not get a second one.
			var existing = frame.Filter<HeistRaccoon>();
			while (existing.NextUnsafe(out _, out var state))
				if (state->Player == player)
					return;

			var world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
			var index = (int)player;
			// The player index picks the spawn point. Indices outside 0–3, or a world with fewer
			// than four spawns, abort with an exception.
			if (index < 0 || index >= 4 || world.Spawns.Length < 4)
				throw new System.InvalidOperationException("Heist requires four valid spawn points.");
			var entity = frame.Create();
			frame.Add(entity, new Transform3D
			{
				Position = world.Spawns[index],
				Rotation = FPQuaternion.Euler(0, world.SpawnYaw, 0),
			});
			frame.Add(entity, new HeistRaccoon
			{
				Player = player,
				LastGrounded = -1000,
				LastJump = -1000,
				JumpRequested = -1000,
				Height = HeistMath.F(620),
				SupportNormal = FPVector3.Up,
				AirSpeed = HeistMath.F(1400),
			});
			frame.Add(entity, new KCC { Settings = world.Controller });
			frame.Add(entity, new HeistTurret { AimDirection = FPQuaternion.Euler(0, world.SpawnYaw, 0) * FPVector3.Forward });
			frame.Add(entity, new View { Current = world.PlayerView });
			HeistSurvival.AddPlayer(frame, entity);

			var cameras = frame.Filter<HeistCamera>();
			while (cameras.NextUnsafe(out _, out var camera))
			{
				// A joining player starts with zero exposure on every camera.
				camera->Exposure[index] = 0;
			}
		}

		public void OnPlayerRemoved(Frame frame, PlayerRef player) => Remove(frame, player);
		public void OnPlayerDisconnected(Frame frame, PlayerRef player) => Remove(frame, player);

		static unsafe void Remove(Frame frame, PlayerRef player)
		{
			var players = frame.Filter<HeistRaccoon>();
			while (players.NextUnsafe(out var entity, out var state))
			{
				if (state->Player != player)
					continue;
				// The ride and the carried item are let go before the entity is destroyed.
				if (state->Ride.IsValid)
					HeistRides.Release(frame, entity, state, true);
				if (state->CarriedItem.IsValid)
					HeistInteractions.PutDown(frame, entity, state, frame.Get<Transform3D>(entity), true);
				// Vehicle seats held by this entity are cleared and their transfer phases reset. A
				// seat held by another entity is left alone.
				if (state->Vehicle.IsValid && frame.Unsafe.TryGetPointer<HeistVehicle>(state->Vehicle, out var vehicle))
				{
					if (vehicle->Driver == entity)
					{
						vehicle->Driver = EntityRef.None;
						vehicle->TransferPhase = 0;
					}
					if (vehicle->Gunner == entity)
					{
						vehicle->Gunner = EntityRef.None;
						vehicle->GunnerTransferPhase = 0;
					}
				}
				frame.Destroy(entity);
				// OnPlayerAdded keeps one raccoon per player, so the scan stops at the first
				// match.
				break;
			}
		}
	}
}
