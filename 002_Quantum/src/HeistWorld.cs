/*
 * Describes one heist level as data: asset references, spawn points, and arrays of placed
 * vehicles, rides, rails, vehicle stations, loot, doors, cameras and conveyors. HeistWeapons reads
 * Turret as the fallback projectile tuning and creates bullets from BulletPrototype. The smaller
 * serializable classes describe one placed or selectable item each.
 */
using System;
using Photon.Deterministic;

namespace Quantum
{
    public class HeistWorld : AssetObject
    {
        public AssetRef<HeistContentCatalog> ContentCatalog;
        public AssetRef<KCCSettings> Controller;
        public AssetRef<EntityView> PlayerView;
        /// <summary>
        /// The arrays start empty instead of null, so code can loop over a level that has no
        /// entries of a kind.
        /// </summary>
        public FPVector3[] Spawns = Array.Empty<FPVector3>();
        public FP SpawnYaw;
        public HeistVehicleDefinition[] Vehicles = Array.Empty<HeistVehicleDefinition>();
        public HeistRideDefinition[] Rides = Array.Empty<HeistRideDefinition>();
        public HeistRailDefinition[] Rails = Array.Empty<HeistRailDefinition>();
        public HeistVehicleStationDefinition[] VehicleStations = Array.Empty<HeistVehicleStationDefinition>();
        public AssetRef<EntityPrototype> LootPrototype;
        public HeistLootDefinition[] Loot = Array.Empty<HeistLootDefinition>();
        public HeistDoorDefinition[] Doors = Array.Empty<HeistDoorDefinition>();
        public HeistCameraDefinition[] Cameras = Array.Empty<HeistCameraDefinition>();
        public HeistConveyorDefinition[] Conveyors = Array.Empty<HeistConveyorDefinition>();
        public string ContentVersion;
        /// <summary>
        /// Turret starts as a new instance because HeistWeapons reads it directly, both for hand
        /// aiming and for bullets whose weapon index is below zero.
        /// </summary>
        public HeistTurretTuning Turret = new HeistTurretTuning();
        public HeistLocomotionData Locomotion;
        /// <summary>
        /// Both hand and vehicle bullets are created from this prototype and then given their
        /// HeistBullet data.
        /// </summary>
        public AssetRef<EntityPrototype> BulletPrototype;
        public AssetRef<HeistHordeConfig> Horde;
    }

    [Serializable]
    public class HeistLootDefinition
    {
        public string Name;
        public AssetRef<EntityView> View;
        public FPVector3 Position;
        public FPVector3 Extents;
        public FPQuaternion Rotation;
        public FPVector3 MouthCarryCenter;
        public FPQuaternion MouthCarryRotation;
        public FP Range;
        public FP Weight;
        public FP WalkMultiplier;
        public FP SprintMultiplier;
        public HeistCarryMode CarryMode;
        public int Layer;
    }

    [Serializable]
    public class HeistVehicleStationDefinition
    {
        public FPVector3 Position;
        public FPVector3 SpawnPosition;
        public FPQuaternion SpawnRotation;
        public FP Range;
        /// <summary>
        /// Each choice pairs the prototype to spawn with the config its HeistVehicle uses.
        /// </summary>
        public HeistVehicleChoice[] Choices = Array.Empty<HeistVehicleChoice>();
    }

    [Serializable]
    public class HeistVehicleChoice
    {
        public string Name;
        public AssetRef<EntityPrototype> Prototype;
        public AssetRef<HeistVehicleConfig> Config;
    }

    [Serializable]
    public class HeistVehicleDefinition
    {
        public AssetRef<EntityPrototype> Prototype;
        public AssetRef<HeistVehicleConfig> Config;
        public FPVector3 Position;
        public FPQuaternion Rotation;
    }
}
