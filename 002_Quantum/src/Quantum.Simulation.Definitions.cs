namespace Quantum
{
	using System;
	using Photon.Deterministic;
	using Quantum.Core;

	[Serializable]
	public unsafe class HeistDoorDefinition {
		public FPVector3 Position;
		public FPVector3 Center;
		public FPVector3 Extents;
		public FPQuaternion Rotation;
		public FP OpeningAngle;
		public FP OpeningSpeed;
		public FP ClosingSpeed;
		public FP Response;
		public FP HoldTime;
		public FP PushReach;
		public Boolean Locked;
		public Int32 Layer;
		/// <summary>
		/// UnlockRoute starts at -1 and FrameColliders at an empty array, so a definition built in
		/// code never holds a null array.
		/// </summary>
		public Int32 UnlockRoute = -1;
		public Int32[] FrameColliders = Array.Empty<Int32>();
	}
	[Serializable]
	public unsafe class HeistCameraDefinition {
		public FPVector3 Origin;
		public FPQuaternion Heading;
		public FP Aim;
		public FP Tilt;
		public FP Start;
		public FP End;
		public FP Speed;
		public FP Pause;
		public FP Phase;
		public FP HorizontalFov;
		public FP VerticalFov;
		public FP Range;
		public FP Near;
		public Boolean CustomLimits;
		public Int32 ObstructionMask;
		/// <summary>
		/// This starts empty rather than null, like FrameColliders above.
		/// </summary>
		public Int32[] IgnoredColliders = Array.Empty<Int32>();
	}
	[Serializable]
	public unsafe class HeistConveyorDefinition {
		public Int32 StaticCollider;
		public FPVector3 Velocity;
	}
}
namespace Quantum.Prototypes
{
	using System;
	using Photon.Deterministic;
	using Quantum;
	using Quantum.Core;

	/// <summary>
	/// Each prototype below copies its fields into a default component, so any field Materialize
	/// doesn't set stays zero.
	/// </summary>
	[Serializable]
	[PrototypeAttribute(typeof(Quantum.HeistAmmoDrop))]
	public unsafe class HeistAmmoDropPrototype : ComponentPrototype<Quantum.HeistAmmoDrop>
	{
		public FP Remaining;
		/// <summary>
		/// This returns true only when Set reports ComponentAdded, so an entity that already had
		/// the component gives false.
		/// </summary>
		public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
			// The cast throws if the FrameBase isn't a Frame.
			var casted = (Frame)f;
			Quantum.HeistAmmoDrop component = default;
			Materialize(casted, ref component, in context);
			return casted.Set(entity, component) == SetResult.ComponentAdded;
		}
		public void Materialize(Frame frame, ref Quantum.HeistAmmoDrop result, in PrototypeMaterializationContext context = default) {
			result.Remaining = this.Remaining;
		}
	}
	[Serializable]
	[PrototypeAttribute(typeof(Quantum.HeistBullet))]
	public unsafe class HeistBulletPrototype : ComponentPrototype<Quantum.HeistBullet>
	{
		public MapEntityId Owner;
		public MapEntityId Vehicle;
		/// <summary>
		/// The asset reference is copied as is. Only the map entity ids need resolving.
		/// </summary>
		public AssetRef<Quantum.HeistVehicleConfig> VehicleConfig;
		public Int32 Mode;
		public Int32 Weapon;
		public FP DamageScale;
		public FPVector3 Position;
		public FPVector3 Velocity;
		public FP Remaining;
		public Int32 ShotSequence;
		public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
			var casted = (Frame)f;
			Quantum.HeistBullet component = default;
			Materialize(casted, ref component, in context);
			return casted.Set(entity, component) == SetResult.ComponentAdded;
		}
		public void Materialize(Frame frame, ref Quantum.HeistBullet result, in PrototypeMaterializationContext context = default) {
			// Map entity ids are resolved to EntityRefs through the context rather than copied.
			PrototypeValidator.FindMapEntity(this.Owner, context, out result.Owner);
			PrototypeValidator.FindMapEntity(this.Vehicle, context, out result.Vehicle);
			result.VehicleConfig = this.VehicleConfig;
			result.Mode = this.Mode;
			result.Weapon = this.Weapon;
			result.DamageScale = this.DamageScale;
			result.Position = this.Position;
			result.Velocity = this.Velocity;
			result.Remaining = this.Remaining;
			result.ShotSequence = this.ShotSequence;
		}
	}
	[Serializable]
	[PrototypeAttribute(typeof(Quantum.HeistCamera))]
	public unsafe class HeistCameraPrototype : ComponentPrototype<Quantum.HeistCamera>
	{
		[ArrayLength(4)]
		public FP[] Exposure = new FP[4];
		public Int32 Index;
		public FP Yaw;
		public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
			var casted = (Frame)f;
			Quantum.HeistCamera component = default;
			Materialize(casted, ref component, in context);
			return casted.Set(entity, component) == SetResult.ComponentAdded;
		}
		public void Materialize(Frame frame, ref Quantum.HeistCamera result, in PrototypeMaterializationContext context = default) {
			result.Index = this.Index;
			result.Yaw = this.Yaw;
			// The loop writes through the component's Exposure buffer, with the count checked
			// against 4 by CheckLength.
			for (int i = 0, count = PrototypeValidator.CheckLength(this.Exposure, 4, in context); i < count; ++i)
			{
				*result.Exposure.GetPointer(i) = this.Exposure[i];
			}
		}
	}
	[Serializable]
	[PrototypeAttribute(typeof(Quantum.HeistContent))]
	public unsafe class HeistContentPrototype : ComponentPrototype<Quantum.HeistContent>
	{
		public Int32 DefinitionId;
		public FP Health;
		public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
			var casted = (Frame)f;
			Quantum.HeistContent component = default;
			Materialize(casted, ref component, in context);
			return casted.Set(entity, component) == SetResult.ComponentAdded;
		}
		public void Materialize(Frame frame, ref Quantum.HeistContent result, in PrototypeMaterializationContext context = default) {
			result.DefinitionId = this.DefinitionId;
			result.Health = this.Health;
		}
	}
	[Serializable]
	[PrototypeAttribute(typeof(Quantum.HeistDoor))]
	public unsafe class HeistDoorPrototype : ComponentPrototype<Quantum.HeistDoor>
	{
		public Int32 Index;
		public FP Angle;
		public FP Target;
		public FP AngularVelocity;
		public FP Hold;
		public QBoolean Locked;
		public QBoolean Blocked;
		public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
			var casted = (Frame)f;
			Quantum.HeistDoor component = default;
			Materialize(casted, ref component, in context);
			return casted.Set(entity, component) == SetResult.ComponentAdded;
		}
		public void Materialize(Frame frame, ref Quantum.HeistDoor result, in PrototypeMaterializationContext context = default) {
			result.Index = this.Index;
			result.Angle = this.Angle;
			result.Target = this.Target;
			result.AngularVelocity = this.AngularVelocity;
			result.Hold = this.Hold;
			result.Locked = this.Locked;
			result.Blocked = this.Blocked;
		}
	}
	[Serializable]
	[PrototypeAttribute(typeof(Quantum.HeistHorde))]
	public unsafe class HeistHordePrototype : ComponentPrototype<Quantum.HeistHorde>
	{
		public Int32 Wave;
		/// <summary>
		/// The vehicle-impact system compares Phase with HeistHordeSystem.GameOver and stops all
		/// impacts in that phase.
		/// </summary>
		public Int32 Phase;
		public Int32 ToSpawn;
		/// <summary>
		/// Alive and ToSpawn are adjusted together when a stuck knocked-down body is removed.
		/// </summary>
		public Int32 Alive;
		public Int32 Kills;
		public Int32 Serial;
		public Int32 WaveStartFrame;
		public FP Clock;
		public FP SpawnClock;
		public Int32 OpenRegions;
		public Int32 UnlockedRoutes;
		public Int32 UnlockSequence;
		public Int32 LastUnlock;
		public Int32 CompletedGateRequirements;
		public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
			var casted = (Frame)f;
			Quantum.HeistHorde component = default;
			Materialize(casted, ref component, in context);
			return casted.Set(entity, component) == SetResult.ComponentAdded;
		}
		public void Materialize(Frame frame, ref Quantum.HeistHorde result, in PrototypeMaterializationContext context = default) {
			result.Wave = this.Wave;
			result.Phase = this.Phase;
			result.ToSpawn = this.ToSpawn;
			result.Alive = this.Alive;
			result.Kills = this.Kills;
			result.Serial = this.Serial;
			result.WaveStartFrame = this.WaveStartFrame;
			result.Clock = this.Clock;
			result.SpawnClock = this.SpawnClock;
			result.OpenRegions = this.OpenRegions;
			result.UnlockedRoutes = this.UnlockedRoutes;
			result.UnlockSequence = this.UnlockSequence;
			result.LastUnlock = this.LastUnlock;
			result.CompletedGateRequirements = this.CompletedGateRequirements;
		}
	}
	[Serializable]
	[PrototypeAttribute(typeof(Quantum.HeistLoot))]
	public unsafe class HeistLootPrototype : ComponentPrototype<Quantum.HeistLoot>
	{
		public Int32 Index;
		public MapEntityId Carrier;
		public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
			var casted = (Frame)f;
			Quantum.HeistLoot component = default;
			Materialize(casted, ref component, in context);
			return casted.Set(entity, component) == SetResult.ComponentAdded;
		}
		public void Materialize(Frame frame, ref Quantum.HeistLoot result, in PrototypeMaterializationContext context = default) {
			result.Index = this.Index;
			PrototypeValidator.FindMapEntity(this.Carrier, context, out result.Carrier);
		}
	}
	[Serializable]
	[PrototypeAttribute(typeof(Quantum.HeistMeleeState))]
	public unsafe class HeistMeleeStatePrototype : ComponentPrototype<Quantum.HeistMeleeState>
	{
		public QBoolean Active;
		public QBoolean Buffered;
		public Int32 Sequence;
		public Int32 Variant;
		public Int32 StartFrame;
		public FP Elapsed;
		public FP ComboGrace;
		public FPVector3 Facing;
		public MapEntityId Hit;
		public override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
			var casted = (Frame)f;
			Quantum.HeistMeleeState component = default;
			Materialize(casted, ref component, in context);
			return casted.Set(entity, component) == SetResult.ComponentAdded;
		}
		public void Materialize(Frame frame, ref Quantum.HeistMeleeState result, in PrototypeMaterializationContext context = default) {
			result.Active = this.Active;
			result.Buffered = this.Buffered;
			result.Sequence = this.Sequence;
			result.Variant = this.Variant;
			result.StartFrame = this.StartFrame;
			result.Elapsed = this.Elapsed;
			result.ComboGrace = this.ComboGrace;
			result.Facing = this.Facing;
			PrototypeValidator.FindMapEntity(this.Hit, context, out result.Hit);
		}
	}
}
