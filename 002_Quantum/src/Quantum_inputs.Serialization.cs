namespace Quantum {
  using System;
  using Photon.Deterministic;

  public enum InputButtons : int {
    Sprint,
    Sneak,
    Jump,
    Interact,
    Handbrake,
    ToggleWindows,
    PreviousVehicle,
    NextVehicle,
    Aim,
    Fire,
    ToggleFlashlight,
    OverheadAim,
    SwitchWeapon,
    Reload,
    Melee,
  }

  public unsafe partial struct _globals_ {
    static void SerializeCodeGen(void* ptr, FrameSerializer serializer) {
      var p = (_globals_*)ptr;
      serializer.Serialize(&p->Map);
      serializer.Serialize(&p->DeltaTime);
      serializer.Serialize(&p->NavMeshRegions);
      serializer.Serialize(&p->PhysicsState2D);
      serializer.Serialize(&p->PhysicsState3D);
      serializer.Serialize(&p->RngSession);
      serializer.Serialize(&p->FrameMetaData);
      serializer.Serialize(&p->Systems);
      serializer.Serialize(&p->PhysicsSettings);
      serializer.Serialize(&p->PlayerConnectedCount);
      for (Int32 i = 0; i < 6; ++i) {
        Quantum.Input.Serialize(p->input.GetPointer(i), serializer);
      }
      serializer.Serialize(&p->PlayerLastConnectionState);
    }
  }

  public unsafe partial struct Input {
    static void SerializeCodeGen(void* ptr, FrameSerializer serializer) {
      var p = (Input*)ptr;
      serializer.Serialize(&p->Aim);
      serializer.Serialize(&p->Fire);
      serializer.Serialize(&p->Handbrake);
      serializer.Serialize(&p->Interact);
      serializer.Serialize(&p->Jump);
      serializer.Serialize(&p->Melee);
      serializer.Serialize(&p->NextVehicle);
      serializer.Serialize(&p->OverheadAim);
      serializer.Serialize(&p->PreviousVehicle);
      serializer.Serialize(&p->Reload);
      serializer.Serialize(&p->Sneak);
      serializer.Serialize(&p->Sprint);
      serializer.Serialize(&p->SwitchWeapon);
      serializer.Serialize(&p->ToggleFlashlight);
      serializer.Serialize(&p->ToggleWindows);
      serializer.Serialize(&p->Drive);
      serializer.Serialize(&p->Move);
      serializer.Serialize(&p->AimDirection);
      serializer.Serialize(&p->AimOrigin);
    }
  }
}
