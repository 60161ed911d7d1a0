/*
 * Holds the tuning asset for one kind of ride and the serializable entry that places a ride in the
 * world; HeistRides reads both when spawning and simulating rides.
 */
namespace Quantum;

using Photon.Deterministic; using Physics3D;

public class HeistRideConfig : AssetObject
{
    public HeistRideKind Kind;
    public AssetRef<EntityView> View;
    public FP TopSpeed = 9, PushAcceleration = 6, PushPeriod = HeistMath.F(780), RollingResistance = HeistMath.F(380), AirDrag = HeistMath.F(12), BrakeDeceleration = 9, SteeringRate = 105;
    public FP SteeringResponse = 6, Grip = 7, SlideGrip = HeistMath.F(1800), Gravity = 18, MinimumJumpHeight = HeistMath.F(400), MaximumJumpHeight = HeistMath.F(1100), ChargeTime = HeistMath.F(550), AirTurnRate = 220;
    public FP CrashSpeed = HeistMath.F(6500), RiderHeight = HeistMath.F(1150), RiderRadius = HeistMath.F(320), InteractionRange = HeistMath.F(1700);
    /// <summary>
    /// Half-size of the box collider the ride gets at spawn, raised by its Y value so the box sits
    /// on the ride's position.
    /// </summary>
    public FPVector3 ParkedExtents = new FPVector3(HeistMath.F(180), HeistMath.F(90), HeistMath.F(420));
}

[System.Serializable]
public class HeistRideDefinition
{
    public AssetRef<EntityPrototype> Prototype;
    public AssetRef<HeistRideConfig> Config;
    public FPVector3 Position;
    public FPQuaternion Rotation;
}
