namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Core;
  #if QUANTUM_UNITY
  using UnityEngine.Scripting;
  using Quantum.Inspector;
  #endif

  #region Globals

  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct _globals_ {
    public const Int32 SIZE = 2200;
    public const Int32 ALIGNMENT = FP.SIZE;
    [FieldOffset(0)]
    public AssetRef<Map> Map;
    [FieldOffset(8)]
    public FP DeltaTime;
    [FieldOffset(16)]
    public NavMeshRegionMask NavMeshRegions;
    [FieldOffset(80)]
    public PhysicsEngineState PhysicsState2D;
    [FieldOffset(96)]
    public PhysicsEngineState PhysicsState3D;
    [FieldOffset(112)]
    public RNGSession RngSession;
    [FieldOffset(128)]
    public FrameMetaData FrameMetaData;
    [FieldOffset(176)]
    public BitSet1024 Systems;
    [FieldOffset(304)]
    public PhysicsSceneSettings PhysicsSettings;
    [FieldOffset(600)]
    public Int32 PlayerConnectedCount;
    [FramePrinter.FixedArray(typeof(Input), 6)]
    [FieldOffset(608)]
    fixed Byte _input_[264 * 6];
    [FieldOffset(2192)]
    public BitSet6 PlayerLastConnectionState;
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      SerializeCodeGen(ptr, serializer);
    }
    public void ClearPointers(FrameBase f, EntityRef entity) {
    }
    public void AllocatePointers(FrameBase f, EntityRef entity) {
    }
    public readonly FixedArray<Input> input {
      get {
        fixed (byte* ptr = _input_) { return new FixedArray<Input>(ptr,  264, 6); }
      }
    }
    public override readonly Int32 GetHashCode() {
      unchecked { 
        var hash = 12473;
        hash = hash * 31 + Map.GetHashCode();
        hash = hash * 31 + DeltaTime.GetHashCode();
        hash = hash * 31 + NavMeshRegions.GetHashCode();
        hash = hash * 31 + PhysicsState2D.GetHashCode();
        hash = hash * 31 + PhysicsState3D.GetHashCode();
        hash = hash * 31 + RngSession.GetHashCode();
        hash = hash * 31 + FrameMetaData.GetHashCode();
        hash = hash * 31 + Systems.GetHashCode();
        hash = hash * 31 + PhysicsSettings.GetHashCode();
        hash = hash * 31 + PlayerConnectedCount.GetHashCode();
        hash = hash * 31 + HashCodeUtils.GetArrayHashCode(input);
        hash = hash * 31 + PlayerLastConnectionState.GetHashCode();
        return hash;
      }
    }
    #region (De)Serialization
    #endregion
  }
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct Input {
    public const Int32 SIZE = 264;
    public const Int32 ALIGNMENT = FP.SIZE;
    [FieldOffset(200)]
    public FPVector2 Move;
    [FieldOffset(132)]
    public Button Sprint;
    [FieldOffset(120)]
    public Button Sneak;
    [FieldOffset(48)]
    public Button Jump;
    [FieldOffset(184)]
    public FPVector2 Drive;
    [FieldOffset(36)]
    public Button Interact;
    [FieldOffset(24)]
    public Button Handbrake;
    [FieldOffset(168)]
    public Button ToggleWindows;
    [FieldOffset(96)]
    public Button PreviousVehicle;
    [FieldOffset(72)]
    public Button NextVehicle;
    [FieldOffset(240)]
    public FPVector3 AimOrigin;
    [FieldOffset(216)]
    public FPVector3 AimDirection;
    [FieldOffset(0)]
    public Button Aim;
    [FieldOffset(12)]
    public Button Fire;
    [FieldOffset(156)]
    public Button ToggleFlashlight;
    [FieldOffset(84)]
    public Button OverheadAim;
    [FieldOffset(144)]
    public Button SwitchWeapon;
    [FieldOffset(108)]
    public Button Reload;
    [FieldOffset(60)]
    public Button Melee;
    static void GetMaxCountCodeGen(ref int maxCount) {
      maxCount = 6;
    }
    public static Input Read(FrameSerializer serializer) {
      var instance = new Input();
      Serialize(&instance, serializer);
      return instance;
    }
    public static void Write(FrameSerializer serializer, Input i) {
      Serialize(&i, serializer);
    }
    public static void Serialize(void* input, FrameSerializer serializer) {
      SerializeCodeGen(input, serializer);
    }
    public static Int32 MAX_COUNT { get { return MaxCount; } }
    public static Int32 MaxCount { get {
      int maxCount = default;
      GetMaxCountCodeGen(ref maxCount);
      return maxCount;
    } }
    public override readonly Int32 GetHashCode() {
      unchecked { 
        var hash = 19249;
        hash = hash * 31 + Move.GetHashCode();
        hash = hash * 31 + Sprint.GetHashCode();
        hash = hash * 31 + Sneak.GetHashCode();
        hash = hash * 31 + Jump.GetHashCode();
        hash = hash * 31 + Drive.GetHashCode();
        hash = hash * 31 + Interact.GetHashCode();
        hash = hash * 31 + Handbrake.GetHashCode();
        hash = hash * 31 + ToggleWindows.GetHashCode();
        hash = hash * 31 + PreviousVehicle.GetHashCode();
        hash = hash * 31 + NextVehicle.GetHashCode();
        hash = hash * 31 + AimOrigin.GetHashCode();
        hash = hash * 31 + AimDirection.GetHashCode();
        hash = hash * 31 + Aim.GetHashCode();
        hash = hash * 31 + Fire.GetHashCode();
        hash = hash * 31 + ToggleFlashlight.GetHashCode();
        hash = hash * 31 + OverheadAim.GetHashCode();
        hash = hash * 31 + SwitchWeapon.GetHashCode();
        hash = hash * 31 + Reload.GetHashCode();
        hash = hash * 31 + Melee.GetHashCode();
        return hash;
      }
    }
    public Boolean IsDown(InputButtons button) {
      switch (button) {
        case InputButtons.Sprint:
          return Sprint.IsDown;
        case InputButtons.Sneak:
          return Sneak.IsDown;
        case InputButtons.Jump:
          return Jump.IsDown;
        case InputButtons.Interact:
          return Interact.IsDown;
        case InputButtons.Handbrake:
          return Handbrake.IsDown;
        case InputButtons.ToggleWindows:
          return ToggleWindows.IsDown;
        case InputButtons.PreviousVehicle:
          return PreviousVehicle.IsDown;
        case InputButtons.NextVehicle:
          return NextVehicle.IsDown;
        case InputButtons.Aim:
          return Aim.IsDown;
        case InputButtons.Fire:
          return Fire.IsDown;
        case InputButtons.ToggleFlashlight:
          return ToggleFlashlight.IsDown;
        case InputButtons.OverheadAim:
          return OverheadAim.IsDown;
        case InputButtons.SwitchWeapon:
          return SwitchWeapon.IsDown;
        case InputButtons.Reload:
          return Reload.IsDown;
        case InputButtons.Melee:
          return Melee.IsDown;
      }
      return default;
    }
    public Boolean WasPressed(InputButtons button) {
      switch (button) {
        case InputButtons.Sprint:
          return Sprint.WasPressed;
        case InputButtons.Sneak:
          return Sneak.WasPressed;
        case InputButtons.Jump:
          return Jump.WasPressed;
        case InputButtons.Interact:
          return Interact.WasPressed;
        case InputButtons.Handbrake:
          return Handbrake.WasPressed;
        case InputButtons.ToggleWindows:
          return ToggleWindows.WasPressed;
        case InputButtons.PreviousVehicle:
          return PreviousVehicle.WasPressed;
        case InputButtons.NextVehicle:
          return NextVehicle.WasPressed;
        case InputButtons.Aim:
          return Aim.WasPressed;
        case InputButtons.Fire:
          return Fire.WasPressed;
        case InputButtons.ToggleFlashlight:
          return ToggleFlashlight.WasPressed;
        case InputButtons.OverheadAim:
          return OverheadAim.WasPressed;
        case InputButtons.SwitchWeapon:
          return SwitchWeapon.WasPressed;
        case InputButtons.Reload:
          return Reload.WasPressed;
        case InputButtons.Melee:
          return Melee.WasPressed;
      }
      return default;
    }
    #region (De)Serialization
    #endregion
  }
  #endregion
}
