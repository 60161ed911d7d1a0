/*
 * Runs a heist game session on a Photon Quantum runner and draws its IMGUI menu. Each Unity Update
 * reads keyboard and gamepad state into fields, and services the runner. It also reads haptic
 * feedback from verified frames and keeps the menu and room state current. One-frame presses are
 * latched until Quantum's poll callback packs them into a deterministic input and clears them. The
 * view callback pushes predicted door and camera state into scene objects bound by slot index,
 * including objects from streamed areas that bind and unbind at runtime. Leave and disconnection
 * handling null the runner and client first, then shut the runner down and disconnect the client.
 * Opening the menu clears all input fields, so stale presses are not sent.
 */
using Photon.Realtime;
using Quantum;
using RaccoonHeist;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;
using Photon.Deterministic;

namespace RaccoonHeist {
  [DefaultExecutionOrder(-140)]
  public sealed partial class HeistSession : MonoBehaviour,
    IQuantumViewContext {
    public PhotonServerSettings ServerSettings;
    public QuantumDeterministicSessionConfigAsset SessionConfig;
    public QuantumMapData Map;
    public HeistWorld World;
    public SwingDoor[] Doors;
    public Security.SecurityCameraSensor[] Cameras;
    public Camera MenuCamera;
    public AudioListener MenuListener;
    public QuantumEntityViewUpdater ViewUpdater;
    public HeistSceneStreaming Streaming;
    public HeistMusicScene Music;
    /// <summary>
    /// When set, PollInput sends this function's result for each polled frame number instead of the
    /// live device fields.
    /// </summary>
    public Func<int, Quantum.Input> TestInput;
    public string TestVersionSuffix;
    /// <summary>
    /// Shown in the menu only while no runner exists; Leave and ConnectionLost overwrite it.
    /// </summary>
    public string Status { get; private set; } = "Start a solo heist or invite up to three friends.";
    [Tooltip("Applies when creating a heist or playing solo. Joining uses the creator's movement mode.")]
    public bool AnimationDrivenMovement;
    public HeistControllerSettings ControllerSettings { get; private set; }
    public bool MenuOpen { get; private set; } = true;
    public bool LoadingPresentation { get; private set; }
    /// <summary>
    /// When true and no runner exists, OnGUI draws nothing at all.
    /// </summary>
    public bool FrontendOwnsMenu { get; set; }
    private bool frontendPrepared;
    [SerializeField] private Font comicDisplayFont;
    public bool CleanRaccoonSkin { get; set; }
    public int RaccoonColor { get; set; }
    public int PrimaryColor { get; set; }
    public int SecondaryColor { get; set; }
    /// <summary>
    /// The setter stores the value after passing it through HeistAppearance.SafeName; the getter
    /// returns the backing field as stored.
    /// </summary>
    public string PlayerName { get => nickname; set => nickname = HeistAppearance.SafeName(value); }
    public QuantumRunner Runner { get; private set; }
    public RealtimeClient Client { get; private set; }
    public QuantumRaccoonView LocalView { get; private set; }
    internal QuantumVehicleView LocalVehicle { get; set; }
    public string RoomCode { get; private set; }
    public bool Busy { get; private set; }
    /// <summary>
    /// Round-trip time from the realtime peer's statistics, truncated to an int; 0 when there is no
    /// client or peer.
    /// </summary>
    public int Ping => (int)(Client?.RealtimePeer?.Stats.RoundtripTime ?? 0);
    /// <summary>
    /// Wall-clock cost of the last Runner.Service call, measured with Stopwatch ticks in Update.
    /// </summary>
    public double LastServiceMilliseconds { get; private set; }
    string nickname = "Raccoon";
    string joinCode = "";
    readonly HeistControllerMenu controllerMenu = new();
    /// <summary>
    /// Passed to the local follow camera as vehicle occluders in BindLocal, so the camera sees
    /// additions to this same list.
    /// </summary>
    internal readonly List<QuantumVehicleView> VehicleViews = new();
    internal readonly List<QuantumRideView> RideViews = new();
    internal readonly List<QuantumRaccoonView> RaccoonViews = new();
    public int FrameRateLimit { get; private set; } = 60;
    /// <summary>
    /// Cycle order for the frame-limit button; -1 is shown as unlimited and handed to
    /// Application.targetFrameRate unchanged.
    /// </summary>
    static readonly int[] FrameLimits = { 60, 90, 120, 144, 165, 240, -1 };
    const string FrameLimitPreference = "Heist.FrameRate";

    void Awake() {
      // Keeps Update and the runner service going when the window loses focus; OnApplicationFocus
      // still opens the menu.
      Application.runInBackground = true;
      // Passes save as false so startup does not rewrite preferences; a stored value not in
      // FrameLimits falls back to 60.
      SetFrameRateLimit(PlayerPrefs.GetInt(FrameLimitPreference, 60), false);
      nickname = PlayerPrefs.GetString("Heist.Nickname", "Raccoon");
      ControllerSettings = HeistControllerSettings.Load();
      cheatMenu = new HeistCheatMenu(this);
      controllerAimAssist = new HeistAimAssist(this);
      // The view arrays are sized by the baked world's counts. The first slots take this scene's
      // own objects, and BindArea fills the rest. The copies throw if Doors or Cameras are longer
      // than the baked arrays.
      doorViews = new SwingDoor[World.Doors.Length];
      cameraViews = new Security.SecurityCameraSensor[World.Cameras.Length];
      Array.Copy(Doors, doorViews, Doors.Length);
      Array.Copy(Cameras, cameraViews, Cameras.Length);
      // These objects are flagged for external simulation; ApplyWorldView pushes simulation state
      // into them each view update.
      foreach (var door in Doors) if (door != null) door.ExternalSimulation = true;
      foreach (var camera in Cameras) if (camera != null) camera.ExternalSimulation = true;
      // Every subscription uses this component as its listener, so OnDestroy can remove all of
      // them with one UnsubscribeListener call each.
      QuantumCallback.Subscribe(this, (CallbackPollInput callback) => PollInput(callback));
      QuantumCallback.Subscribe(this, (CallbackUpdateView callback) => UpdateWorldView(callback));
      QuantumCallback.Subscribe(this, (CallbackPluginDisconnect callback) => ConnectionLost(callback.Reason));
      // A checksum error is handled like a plugin disconnect: it leaves the session and shows a
      // rejoin message.
      QuantumCallback.Subscribe(this, (CallbackChecksumError callback) => ConnectionLost("Simulation mismatch. Rejoin using the same game build."));
      // Each event handler first checks that the event belongs to the current runner's game and
      // names the local raccoon, so other players' hits never rumble this controller. A kill
      // pulses at 0.2 low and 0.5 high instead of 0.08 and 0.24.
      QuantumEvent.Subscribe(this, (EventHeistZombieHit hit) => {
        if (Runner?.Game == hit.Game && LocalView != null && hit.Shooter == LocalView.EntityRef)
          PulseController(HeistControllerHaptics.Channel.Contact, hit.Killed ? 0.2f : 0.08f, hit.Killed ? 0.5f : 0.24f, 0.075f);
      });
      // Being downed gives a stronger, longer pulse: 0.9 low for 0.4 seconds, against 0.65 for
      // 0.22 seconds for an ordinary hit.
      QuantumEvent.Subscribe(this, (EventHeistSurvivorHurt hit) => {
        if (Runner?.Game == hit.Game && LocalView != null && hit.Player == LocalView.EntityRef)
          PulseController(HeistControllerHaptics.Channel.Hurt, hit.Downed ? 0.9f : 0.65f, 0.25f, hit.Downed ? 0.4f : 0.22f);
      });
      QuantumEvent.Subscribe(this, (EventHeistMeleeContact hit) => {
        if (Runner?.Game == hit.Game && LocalView != null && hit.Player == LocalView.EntityRef)
          PulseController(HeistControllerHaptics.Channel.Contact, 0.45f, 0.55f, 0.11f);
      });
    }

    void Update() {
      // While the disconnect flag stays set, this forces the menu open again every frame, even if
      // the player closed it.
      if (LocalView != null && LocalView.Input.ControllerDisconnected) {
        Status = "Controller disconnected. Reconnect it or use keyboard and mouse.";
        SetMenu(true);
      }
      // Escape or Start backs out of the innermost open panel first: audio, then controller
      // settings, then the gun menu. Only with nothing open does it toggle the menu. Without a
      // runner the main menu cannot be closed this way.
      bool cancel = Keyboard.current?.escapeKey.wasPressedThisFrame == true
        || Gamepad.current?.startButton.wasPressedThisFrame == true;
      if (cancel && audioSettingsOpen) CloseAudioSettings();
      else if (cancel && controllerSettingsOpen) CloseControllerSettings();
      else if (cancel && cheatMenu.GunsOpen) { cheatMenu.CloseGuns(); controllerMenu.Reset(); }
      else if (Runner != null && cancel) SetMenu(!MenuOpen);
      if (MenuOpen) {
        controllerMenu.Update();
        // The gamepad east button follows the same back-out order but only ever closes the menu,
        // never opens it.
        if (Gamepad.current?.buttonEast.wasPressedThisFrame == true) {
          if (audioSettingsOpen) CloseAudioSettings();
          else if (controllerSettingsOpen) CloseControllerSettings();
          else if (cheatMenu.GunsOpen) { cheatMenu.CloseGuns(); controllerMenu.Reset(); } else if (Runner != null) SetMenu(false);
        }
      }
      // Gameplay input is captured only while the local view is active and the menu is closed.
      // Otherwise every field is cleared, so the next poll sends neutral input.
      if (LocalView != null && LocalView.Input.GameplayActive && !MenuOpen) {
        var input = LocalView.Input;
        // The stick is turned from camera-relative into world XZ using the camera's planar axes,
        // then clamped to length 1. For example, a stick of (1,1) with the camera facing world +Z
        // gives (1,1), which is clamped to about (0.707,0.707).
        var world = LocalView.FollowCamera.PlanarForward * input.Move.y + LocalView.FollowCamera.PlanarRight * input.Move.x;
        movement = Vector2.ClampMagnitude(new Vector2(world.x, world.z), 1);
        sprint = input.SprintHeld;
        sneak = input.SneakHeld;
        jump = input.JumpHeld;
        // Latched flags are ORed every render frame and cleared only in PollInput after sending. A
        // press that starts and ends between two simulation polls therefore still reaches the
        // simulation.
        jumpLatched |= input.JumpPressed;
        driving = input.Drive;
        var vehicle = LocalVehicle;
        // Aiming uses the vehicle's ray while in a vehicle, otherwise the follow camera's ray; the
        // same choice decides aim readiness below.
        var aimRay = vehicle != null ? vehicle.GetAimRay() : LocalView.FollowCamera.GetAimRay();
        aimOrigin = aimRay.origin;
        aimDirection = aimRay.direction;
        var gamepad = input.Controller;
        overheadAim = vehicle == null && LocalView.FollowCamera.OverheadAim;
        var aimReady = vehicle != null ? vehicle.WeaponReady : LocalView.FollowCamera.AimReady;
        // Losing aim readiness drops a pending fire latch, so a tap made while not ready is not
        // fired later.
        if (!aimReady) fireLatched = false;
        aim = aimReady && (input.AimHeld || LocalView.FollowCamera.StickAiming);
        fire = aimReady && input.FireHeld;
        fireLatched |= aimReady && input.FirePressed;
        // Melee becomes true only on a frame with a fresh press or a pending latch, then stays
        // true while held. A button already held when the menu closes stays off until it is
        // pressed again, because ClearInput zeroed both flags.
        melee = input.MeleeHeld && (melee || input.MeleePressed || meleeLatched);
        meleeLatched |= input.MeleePressed;
        // The flashlight uses the same press-to-start, hold-to-continue rule as melee.
        flashlight = input.FlashlightHeld && (flashlight || input.FlashlightPressed || flashlightLatched);
        flashlightLatched |= input.FlashlightPressed;
        reload = input.ReloadPressed;
        reloadLatched |= input.ReloadPressed;
        // With a gamepad and vehicle controls, the triggers override the drive Y axis with gas
        // minus brake, once either passes 0.05. The brake trigger reads as 0 on an armed ride or
        // when the vehicle controls a weapon. For example, RT 0.8 and LT 0.3 give 0.5.
        if (gamepad != null && input.VehicleControls) {
          float shortcutGas = gamepad.rightTrigger.ReadValue();
          float shortcutBrake = LocalView.ArmedRide || vehicle?.ControlsWeapon == true ? 0 : gamepad.leftTrigger.ReadValue();
          if (shortcutGas > .05f || shortcutBrake > .05f) driving.y = shortcutGas - shortcutBrake;
        }
        interact = input.InteractHeld;
        interactLatched |= input.InteractPressed;
        // The handbrake mirrors the held jump button.
        handbrake = input.JumpHeld;
        // The O key always toggles windows; the gamepad Select button counts only while in a
        // vehicle.
        toggleWindows = Keyboard.current?.oKey.isPressed == true || vehicle != null && gamepad?.selectButton.isPressed == true;
        toggleWindowsLatched |= Keyboard.current?.oKey.wasPressedThisFrame == true || vehicle != null && gamepad?.selectButton.wasPressedThisFrame == true;
        switchWeapon = input.SwitchWeaponPressed;
        switchWeaponLatched |= input.SwitchWeaponPressed;
        previousVehicle = Keyboard.current?.leftBracketKey.isPressed == true || gamepad?.dpad.left.isPressed == true;
        nextVehicle = Keyboard.current?.rightBracketKey.isPressed == true || gamepad?.dpad.right.isPressed == true;
        previousVehicleLatched |= Keyboard.current?.leftBracketKey.wasPressedThisFrame == true || gamepad?.dpad.left.wasPressedThisFrame == true;
        nextVehicleLatched |= Keyboard.current?.rightBracketKey.wasPressedThisFrame == true || gamepad?.dpad.right.wasPressedThisFrame == true;
      } else {
        ClearInput();
      }
      // The cheat menu, runner service and controller feedback run only while a runner exists.
      if (Runner != null) {
        cheatMenu.Update();
        var start = Stopwatch.GetTimestamp();
        // The runner advances when the menu is closed, during a loading presentation, or in
        // multiplayer mode. Any other game mode stands still while the menu is open.
        if (!MenuOpen || LoadingPresentation || Runner.Game.Session.GameMode == Photon.Deterministic.DeterministicGameMode.Multiplayer)
          Runner.Service(Time.unscaledDeltaTime);
        // Converts elapsed Stopwatch ticks to milliseconds: ticks times 1000 divided by ticks per
        // second.
        LastServiceMilliseconds = (Stopwatch.GetTimestamp() - start) * 1000 / (double)Stopwatch.Frequency;
        UpdateControllerFeedback();
      }
      // A dropped client is reported only when no connect or leave is in progress, so those flows'
      // own disconnects do not trigger it.
      if (Runner != null && Client != null && !Client.IsConnected && !Busy && !disconnecting)
        ConnectionLost("Connection lost. Create or join a heist to reconnect.");
      // The master client reopens a closed room once the room's menu.phase custom property reads
      // playing.
      if (Runner != null && (Client?.InRoom ?? false) && Client.LocalPlayer.IsMasterClient
        && !Client.CurrentRoom.IsOpen && ((RoomInfo)Client.CurrentRoom).CustomProperties["menu.phase"] as string == "playing")
        Client.CurrentRoom.IsOpen = true;
    }

    void ClearInput() {
      movement = driving = Vector2.zero;
      // Resets every movement, action and latch field so nothing from before the menu opened is
      // sent.
      sprint = sneak = jump = jumpLatched = aim = fire = fireLatched = overheadAim = melee = meleeLatched = flashlight = flashlightLatched = reload = reloadLatched = interact = interactLatched = handbrake = toggleWindows = toggleWindowsLatched = switchWeapon = switchWeaponLatched = previousVehicle = previousVehicleLatched = nextVehicle = nextVehicleLatched = false;
      // Re-reads the overhead-aim state from the camera, so input sent while input is cleared
      // still matches the camera mode.
      overheadAim = LocalView != null && LocalView.FollowCamera.OverheadAim;
    }

    void PollInput(CallbackPollInput callback) {
      // Ignores polls for any game other than the current runner's, such as one still shutting
      // down.
      if (Runner == null || callback.Game != Runner.Game) return;
      if (TestInput != null) {
        // Test input bypasses the device fields entirely, and the latches are left untouched.
        callback.SetInput(TestInput(callback.Frame), DeterministicInputFlags.Repeatable);
        return;
      }
      // Device floats are converted with FP.FromFloat_UNSAFE; each latched action is ORed with its
      // held state, so a tap shows up in this input.
      var input = new Quantum.Input {
        Move = new Photon.Deterministic.FPVector2(Photon.Deterministic.FP.FromFloat_UNSAFE(movement.x), Photon.Deterministic.FP.FromFloat_UNSAFE(movement.y)),
        Sprint = sprint, Sneak = sneak, Jump = jump || jumpLatched,
        Drive = new Photon.Deterministic.FPVector2(Photon.Deterministic.FP.FromFloat_UNSAFE(driving.x), Photon.Deterministic.FP.FromFloat_UNSAFE(driving.y)),
        Interact = interact || interactLatched, Handbrake = handbrake, ToggleWindows = toggleWindows || toggleWindowsLatched, SwitchWeapon = switchWeapon || switchWeaponLatched,
        PreviousVehicle = previousVehicle || previousVehicleLatched, NextVehicle = nextVehicle || nextVehicleLatched,
        Aim = aim, Fire = fire || fireLatched, Melee = melee || meleeLatched, ToggleFlashlight = flashlight || flashlightLatched, OverheadAim = overheadAim, Reload = reload || reloadLatched,
        AimOrigin = aimOrigin.ToFPVector3(), AimDirection = aimDirection.ToFPVector3()
      };
      callback.SetInput(input, DeterministicInputFlags.Repeatable);
      // Latches are cleared only after SetInput, so each buffered press is carried by the poll
      // that just ran and then dropped.
      jumpLatched = fireLatched = meleeLatched = flashlightLatched = reloadLatched = interactLatched = switchWeaponLatched = previousVehicleLatched = nextVehicleLatched = toggleWindowsLatched = false;
    }

    /// <summary>
    /// Hands the shared controller settings, the interaction check and the aim assist to the new
    /// local view. It also resets feedbackFrame so the first verified frame only records a
    /// baseline, then switches off the menu camera and listener.
    /// </summary>
    public void BindLocal(QuantumRaccoonView view) {
      LocalView = view;
      view.Input.ControllerSettings = ControllerSettings;
      view.Input.InteractionAvailable = HasControllerInteraction;
      view.FollowCamera.ControllerAimAssist = controllerAimAssist;
      feedbackFrame = 0;
      view.FollowCamera.VehicleOccluders = VehicleViews;
      MenuCamera.enabled = false;
      MenuListener.enabled = false;
      view.Input.SetMenuOpen(MenuOpen);
    }

    /// <summary>
    /// Ignores views other than the current local one, so a late unbind of a replaced view changes
    /// nothing.
    /// </summary>
    public void UnbindLocal(QuantumRaccoonView view) {
      if (LocalView != view) return;
      view.FollowCamera.VehicleOccluders = null;
      view.FollowCamera.ControllerAimAssist = null;
      view.Input.InteractionAvailable = null;
      view.Input.Haptics.Stop();
      controllerAimAssist.Reset();
      feedbackFrame = 0;
      LocalView = null;
      ClearInput();
      MenuCamera.enabled = true;
      MenuListener.enabled = true;
    }

    /// <summary>
    /// Checks the predicted frame for something the interact button can act on. That can be a focus
    /// or carried item, or an active station or revive. It can also be a downed teammate within 3
    /// units in clear sight, or a vehicle station in range. It returns false when the local raccoon
    /// is caught or cannot act.
    /// </summary>
    bool HasControllerInteraction() {
      var frame = Runner?.Game?.Frames.Predicted;
      if (LocalView == null || frame == null || !frame.TryGet(LocalView.EntityRef, out HeistRaccoon raccoon) || raccoon.Caught || !HeistSurvival.CanAct(frame, LocalView.EntityRef)) return false;
      if (raccoon.Focus.IsValid || raccoon.CarriedItem.IsValid) return true;
      if (frame.TryGet(LocalView.EntityRef, out HeistSurvivor survivor) && (survivor.Station >= 0 || survivor.Reviving.IsValid)) return true;
      var origin = frame.Get<Transform3D>(LocalView.EntityRef).Position;
      var players = frame.Filter<HeistRaccoon, HeistSurvivor, Transform3D>();
      while (players.Next(out EntityRef target, out _, out HeistSurvivor other, out Transform3D otherTransform)) {
        // Skips the local player, anyone with health above 0, anyone eliminated, and anyone whose
        // squared distance is 9 or more (3 units).
        if (target == LocalView.EntityRef || other.Health > 0 || other.Eliminated || (otherTransform.Position - origin).SqrMagnitude >= 3 * 3) continue;
        // The sight line runs from 0.6 above the local raccoon to 0.35 above the downed target.
        FPVector3 downedFocus = origin + FPVector3.Up * FP.FromFloat_UNSAFE(0.6f), toTarget = otherTransform.Position + FPVector3.Up * FP.FromFloat_UNSAFE(0.35f) - downedFocus;
        // The cast covers all layers and statics, kinematics and dynamics. Any hit that is not the
        // local raccoon, the target or a zombie counts as cover, so zombies never block a revive
        // prompt.
        var cover = frame.Physics3D.RaycastAll(downedFocus, toTarget.Normalized, toTarget.Magnitude, -1, QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics | QueryOptions.ComputeDetailedInfo);
        bool coverHit = false;
        for (int i = 0; !coverHit && i < cover.Count; i++)
          coverHit = cover[i].Entity != LocalView.EntityRef && cover[i].Entity != target && !frame.Has<HeistZombie>(cover[i].Entity);
        if (!coverHit) return true;
      }
      // Vehicle stations come from the world asset named in the runtime config, not from entities.
      var stations = frame.FindAsset(frame.RuntimeConfig.HeistWorld).VehicleStations;
      for (int i = 0; i < stations.Length; i++) if (HeistVehicleStations.InRange(stations[i], origin)) return true;
      return false;
    }

    /// <summary>
    /// Opening is forced while a loading presentation runs. Closing also shuts the settings panels
    /// and gun menu. Opening unlocks and shows the cursor; closing leaves the cursor to other code.
    /// </summary>
    public void SetMenu(bool open) {
      open |= LoadingPresentation;
      MenuOpen = open;
      ClearInput();
      controllerMenu.Reset();
      controllerAimAssist?.Reset();
      if (!open) { CloseControllerSettings(); CloseAudioSettings(); cheatMenu?.CloseGuns(); }
      if (LocalView != null) LocalView.Input.SetMenuOpen(open);
      if (open) {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
      }
    }

    public void PulseController(HeistControllerHaptics.Channel channel, float low, float high, float duration) {
      // Pulses only during active gameplay with the menu closed and a controller in use.
      if (!MenuOpen && LocalView != null && LocalView.Input.GameplayActive && LocalView.Input.UsingController) LocalView.Input.Haptics.Pulse(channel, low, high, duration);
    }

    /// <summary>
    /// feedbackFrame is the last verified frame processed; 0 means no baseline yet, so the first
    /// frame records values without pulsing.
    /// </summary>
    int feedbackFrame, landingSequence, magazine;
    bool wasReloading;

    void UpdateControllerFeedback() {
      var frame = Runner?.Game?.Frames.Verified;
      // Reads each verified frame once (its number must exceed feedbackFrame), so
      // rollback-predicted state never causes a pulse.
      if (frame != null && LocalView != null && frame.Number > feedbackFrame && frame.TryGet(LocalView.EntityRef, out HeistRaccoon raccoon)) {
        // A landing pulse fires when LandingSequence has grown since the last processed frame and
        // the raccoon is neither in a vehicle nor on a ride.
        if (feedbackFrame > 0 && raccoon.LandingSequence > landingSequence && !raccoon.Vehicle.IsValid && !raccoon.Ride.IsValid)
          PulseController(HeistControllerHaptics.Channel.Landing, .22f, .08f, .09f);
        landingSequence = raccoon.LandingSequence;
        if (frame.TryGet(LocalView.EntityRef, out HeistSurvivor survivor)) {
          // A reload pulse fires when the raccoon was reloading, Reload has reached 0, and the
          // magazine grew. For example, 2 rounds while reloading, then 12 with Reload at 0, gives
          // one pulse.
          if (feedbackFrame > 0 && wasReloading && survivor.Reload <= 0 && survivor.Magazine > magazine)
            PulseController(HeistControllerHaptics.Channel.Reload, .1f, .3f, .065f);
          wasReloading = survivor.Reload > 0;
          magazine = survivor.Magazine;
        }
        feedbackFrame = frame.Number;
      }
    }

    /// <summary>
    /// Settings are saved when the panel closes, not on each change.
    /// </summary>
    void CloseControllerSettings() {
      if (!controllerSettingsOpen) return;
      ControllerSettings.Save();
      controllerSettingsOpen = false;
      controllerMenu.Reset();
    }

    void CloseAudioSettings() {
      if (!audioSettingsOpen) return;
      PlayerPrefs.Save();
      audioSettingsOpen = false;
      controllerMenu.Reset();
    }

    void DrawAudioSettings() {
      controllerMenu.Begin();
      GUILayout.Label("AUDIO", comicGui.Title, GUILayout.Height(58));
      GUILayout.Space(14);
      // Master volume is written to AudioListener and PlayerPrefs only when the slider really
      // moved, so repaints do not write preferences.
      float master = controllerMenu.Slider("MASTER", AudioListener.volume, comicGui.Caption);
      if (!Mathf.Approximately(master, AudioListener.volume)) {
        AudioListener.volume = master;
        PlayerPrefs.SetFloat("Heist.Volume", master);
      }
      if (Music != null) {
        float music = controllerMenu.Slider("MUSIC", Music.Volume, comicGui.Caption);
        // Music volume is handed to the music component, which handles its own storage.
        if (!Mathf.Approximately(music, Music.Volume)) Music.Volume = music;
      }
      GUILayout.Space(20);
      if (controllerMenu.Button("SAVE & BACK", comicGui.Button, GUILayout.Height(42))) CloseAudioSettings();
      controllerMenu.End();
    }

    /// <summary>
    /// Losing focus during a session opens the menu.
    /// </summary>
    void OnApplicationFocus(bool focused) { if (!focused && Runner != null) SetMenu(true); }

    /// <summary>
    /// Values outside FrameLimits fall back to 60. vSync is turned off because Unity ignores
    /// targetFrameRate while vSyncCount is nonzero.
    /// </summary>
    public void SetFrameRateLimit(int value, bool save = true) {
      FrameRateLimit = Array.IndexOf(FrameLimits, value) >= 0 ? value : 60;
      QualitySettings.vSyncCount = 0;
      Application.targetFrameRate = FrameRateLimit;
      if (save) {
        PlayerPrefs.SetInt(FrameLimitPreference, FrameRateLimit);
        PlayerPrefs.Save();
      }
    }

    public async Task Connect(bool online, bool joining = false, string code = null, string fixedRegion = null) {
      await ConnectInternal(online, joining, code, fixedRegion, null);
    }
    /// <summary>
    /// Connects using a realtime client that the lobby already holds.
    /// </summary>
    public Task ConnectFromLobby(RealtimeClient client) => ConnectInternal(true, false, null, null, client);
    /// <summary>
    /// Starting a loading presentation opens the menu; ending it calls SetMenu(false), which closes
    /// the menu unless something else reopens it.
    /// </summary>
    public void SetLoadingPresentation(bool loading) { LoadingPresentation = loading; SetMenu(loading); }
    /// <summary>
    /// Throws before any loading when the world is not baked or its locomotion data is invalid.
    /// Progress maps streaming to 0–0.65 and horde preparation to 0.65–1, so streaming at 0.5
    /// reports 0.325.
    /// </summary>
    public async Task PrepareFrontendAsync(CancellationToken token, Action<float, string> progress = null) {
      if (World == null || Map == null || string.IsNullOrEmpty(World.ContentVersion))
        throw new InvalidOperationException("This level needs to be baked before playing.");
      if (World.Locomotion == null || !World.Locomotion.IsValid)
        throw new InvalidOperationException("Bake Active Co-op Level to prepare locomotion clips.");
      if (Streaming != null) await Streaming.PrepareAsync(token, p => progress?.Invoke(p * .65f, "Loading the starting area…"));
      progress?.Invoke(.65f, "Preparing the horde…");
      if (ViewUpdater is HeistEntityViewUpdater viewUpdater && World.Horde.IsValid)
        await viewUpdater.PrepareAsync(QuantumUnityDB.GetGlobalAsset(World.Horde), token, p => progress?.Invoke(.65f + p * .35f, "Preparing the horde…"));
      token.ThrowIfCancellationRequested();
      frontendPrepared = true;
      progress?.Invoke(1, "World ready");
    }

    /// <summary>
    /// Expects REGION-CODE: a region of 2 to 5 letters and a code of exactly 8 hex digits. Input is
    /// trimmed and uppercased first. For example, " abc-0123abcd" returns 0123ABCD with region abc.
    /// Null becomes empty and fails the part count.
    /// </summary>
    public static string ParseCode(string code, out string region) {
      var parts = (code ?? "").Trim().ToUpperInvariant().Split('-');
      if (parts.Length != 2 || parts[0].Length < 2 || parts[0].Length > 5 || parts[1].Length != 8)
        throw new FormatException("Use the full room code, including the region prefix.");
      foreach (char c in parts[0]) if (c < 'A' || c > 'Z') throw new FormatException("Invalid region.");
      foreach (char c in parts[1]) if (!Uri.IsHexDigit(c)) throw new FormatException("Invalid room code.");
      region = parts[0].ToLowerInvariant();
      return parts[1];
    }

    public async Task Leave() {
      // While a connect is still running, Leave only cancels it and returns; the connect flow
      // handles the rest.
      if (Busy) { connectionCancellation?.Cancel(); return; }
      if (disconnecting) return;
      Busy = true;
      disconnecting = true;
      ClearInput();
      SetMenu(true);
      // Busy and disconnecting are held during teardown, so Update's lost-connection check and a
      // second Leave stay out. The menu is reopened in finally even if teardown throws.
      try { await DisconnectResources(); Status = "You left the heist."; }
      finally { Busy = false; disconnecting = false; SetMenu(true); }
    }

    /// <summary>
    /// The fields are nulled before any await, so Update and callbacks stop using the runner and
    /// client during shutdown. The client disconnect runs in finally, so it happens even if the
    /// runner shutdown throws. Scene objects are left alone while the component is being destroyed.
    /// </summary>
    async Task DisconnectResources() {
      cheatMenu?.Reset();
      var runner = Runner;
      Runner = null;
      var client = Client;
      Client = null;
      try { if (runner != null) { runner.IsSessionUpdateDisabled = false; await runner.ShutdownAsync(); } }
      finally {
        if (client != null) await client.DisconnectAsync();
        RoomCode = null;
        if (!destroying) { LocalView = null; MenuCamera.enabled = true; MenuListener.enabled = true; }
      }
    }

    async void ConnectionLost(string reason) {
      if (destroying || disconnecting) return;
      await Leave();
      // Status is set after Leave because Leave writes its own message, which the reason must
      // replace.
      Status = reason;
    }

    bool destroying = false, disconnecting = false, jumpLatched = false;
    HeistCheatMenu cheatMenu;
    HeistAimAssist controllerAimAssist;
    Vector2 movement, driving;
    Vector3 aimOrigin, aimDirection;
    bool sprint, sneak, jump, aim, fire, fireLatched, overheadAim, melee, meleeLatched, flashlight, flashlightLatched, reload, reloadLatched, interact, interactLatched, handbrake, toggleWindows, toggleWindowsLatched, switchWeapon, switchWeaponLatched, previousVehicle, previousVehicleLatched, nextVehicle, nextVehicleLatched;
    RaccoonHeist.Comic.ComicGui comicGui;
    bool controllerSettingsOpen;
    bool audioSettingsOpen;
    /// <summary>
    /// Cancelled by Leave while busy, by the menu's Cancel button, and by OnDestroy.
    /// </summary>
    System.Threading.CancellationTokenSource connectionCancellation;
    /// <summary>
    /// Indexed by the simulation's door index; entries are null where no scene object is bound.
    /// </summary>
    SwingDoor[] doorViews;
    Security.SecurityCameraSensor[] cameraViews;

    /// <summary>
    /// Sets destroying before the teardown, so ConnectionLost and DisconnectResources skip their
    /// scene work. Teardown errors are only logged, since nothing awaits an async void.
    /// </summary>
    async void OnDestroy() {
      comicGui?.Dispose();
      destroying = true;
      connectionCancellation?.Cancel();
      QuantumCallback.UnsubscribeListener(this);
      QuantumEvent.UnsubscribeListener(this);
      if (LocalView != null) LocalView.Input.Haptics.Stop();
      ControllerSettings?.Save();
      try { await DisconnectResources(); }
      catch (Exception e) { Debug.LogWarning(e.Message); }
    }

    void UpdateWorldView(CallbackUpdateView callback) {
      // Only the current runner's game drives the scene objects.
      if (Runner == null || callback.Game != Runner.Game) return;
      ApplyWorldView(callback.Game);
    }

    /// <summary>
    /// Doors and cameras follow the predicted frame for smooth motion. Blindness uses the verified
    /// frame, so it changes only on confirmed capture. Camera time is the frame number times the
    /// fixed delta time.
    /// </summary>
    void ApplyWorldView(QuantumGame game, bool playDoorAudio = true) {
      var frame = game?.Frames.Predicted;
      var verified = game?.Frames.Verified;
      if (frame == null) return;
      var doors = frame.Filter<HeistDoor>();
      while (doors.Next(out _, out var door)) {
        if (doorViews[door.Index] != null) doorViews[door.Index].ApplyExternalState(door.Angle.AsFloat, door.Locked, door.Blocked, playDoorAudio);
      }
      var cameras = frame.Filter<HeistCamera>();
      // Exposure is read from the local player's slot; with no local view, cameras get 0.
      int slot = LocalView != null ? LocalView.PlayerSlot : -1;
      bool blind = LocalView != null && verified != null && verified.TryGet(LocalView.EntityRef, out HeistRaccoon raccoon) && raccoon.Caught;
      while (cameras.Next(out _, out var camera)) {
        if (cameraViews[camera.Index] != null) cameraViews[camera.Index].ApplyExternalState((frame.Number * frame.DeltaTime).AsFloat, slot >= 0 ? camera.Exposure[slot].AsFloat : 0, blind, camera.Yaw.AsFloat);
      }
    }

    /// <summary>
    /// An area's slots must lie after this scene's own objects and inside the baked arrays. For
    /// example, with 4 scene doors and 10 baked slots, offset 4 with 6 doors fits, but offset 3
    /// throws. Every target slot must be empty. Current state is then applied without door audio,
    /// so newly loaded doors snap silently.
    /// </summary>
    public void BindArea(HeistArea area) {
      if (area.DoorOffset < Doors.Length || area.DoorOffset + area.Doors.Length > doorViews.Length
        || area.CameraOffset < Cameras.Length || area.CameraOffset + area.Cameras.Length > cameraViews.Length)
        throw new InvalidOperationException("Area view slots do not match the baked world: " + area.gameObject.scene.path);
      for (int i = 0; i < area.Doors.Length; i++) if (area.Doors[i] == null || doorViews[area.DoorOffset + i] != null) throw new InvalidOperationException("Missing or overlapping area door binding.");
      for (int i = 0; i < area.Cameras.Length; i++) if (area.Cameras[i] == null || cameraViews[area.CameraOffset + i] != null) throw new InvalidOperationException("Missing or overlapping area camera binding.");
      Array.Copy(area.Doors, 0, doorViews, area.DoorOffset, area.Doors.Length);
      Array.Copy(area.Cameras, 0, cameraViews, area.CameraOffset, area.Cameras.Length);
      ApplyWorldView(Runner?.Game, false);
    }

    public void UnbindArea(HeistArea area) {
      // Clears a slot only if it still holds this area's object, so unbinding cannot remove a
      // different area's binding.
      for (int i = 0; i < area.Doors.Length; i++) if (doorViews[area.DoorOffset + i] == area.Doors[i]) doorViews[area.DoorOffset + i] = null;
      for (int i = 0; i < area.Cameras.Length; i++) if (cameraViews[area.CameraOffset + i] == area.Cameras[i]) cameraViews[area.CameraOffset + i] = null;
    }

    void OnGUI() {
      if (LoadingPresentation) return;
      if (FrontendOwnsMenu && Runner == null) return;
      if (comicGui == null) comicGui = new Comic.ComicGui(comicDisplayFont);
      var oldGuiMatrix = GUI.matrix;
      // Scales the GUI by screen height, clamped to 0.65–1.6 and capped at height/800. For
      // example, 1080 pixels gives min(1.2, 1.35) = 1.2.
      float uiScale = Mathf.Min(Mathf.Clamp(Screen.height / 900f, .65f, 1.6f), Screen.height / 800f);
      GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1));
      float guiWidth = Screen.width / uiScale, guiHeight = Screen.height / uiScale;
      if (!MenuOpen && Runner != null) {
        // Worlds with a horde draw no HUD panel here.
        if (World.Horde.IsValid) {
          GUI.matrix = oldGuiMatrix;
        } else {
          var panel = new Rect(20, 20, 340, 57);
          Comic.ComicGui.Panel(panel, Comic.ComicGui.Paper, true);
          Comic.ComicGui.Fill(new Rect(20, 20, 5, 57), Comic.ComicGui.Yellow);
          GUI.Label(panel, RoomCode != null ? $"CREW {RoomCode}  /  {Client?.CurrentRoom?.PlayerCount ?? 1} OF 4\n{Ping} ms to server  ·  Esc: menu" : "SOLO HEIST  /  KEEP IT QUIET\nEsc: menu", comicGui.Hud);
          GUI.matrix = oldGuiMatrix;
        }
      } else {
        float panelWidth = Mathf.Min(480, guiWidth - 40);
        comicGui.Title.fontSize = 42;
        float titleWidth = comicGui.Title.CalcSize(new GUIContent("RACCOON HEIST")).x;
        // The title shrinks to fit but not below 24. For example, a panel 400 wide and a title 500
        // wide give 42×352/500, floored to 29.
        if (titleWidth > panelWidth - 48) comicGui.Title.fontSize = Mathf.Max(24, Mathf.FloorToInt(42f * (panelWidth - 48) / titleWidth));
        // Panel height depends on which panel is open, checked in priority order.
        float height = audioSettingsOpen ? 310 : cheatMenu.GunsOpen ? 740 : controllerSettingsOpen ? 660 : Runner == null ? 725 : 690;
        var panel = new Rect((guiWidth - panelWidth) / 2, Mathf.Max(26, (guiHeight - height) / 2), panelWidth, height);
        Comic.ComicGui.Fill(new Rect(0, 0, guiWidth, guiHeight), new Color(.035f, .045f, .085f, .58f));
        Comic.ComicGui.Panel(panel, Comic.ComicGui.Paper, true);
        Comic.ComicGui.Panel(new Rect(panel.x + 22, panel.y - 13, 250, 27), Comic.ComicGui.Yellow);
        GUI.Label(new Rect(panel.x + 22, panel.y - 13, 250, 27), World.Horde.IsValid ? "DEAD SHIFT  /  1–4 SURVIVORS" : "1–4 PLAYERS  /  ONE BIG SCORE", comicGui.Caption);
        GUILayout.BeginArea(new Rect(panel.x + 24, panel.y + 25, panelWidth - 48, panel.height - 42));
        // Each sub-panel draws alone and returns early; every return first closes the layout area
        // and restores the saved matrix.
        if (audioSettingsOpen) {
          DrawAudioSettings();
          GUILayout.EndArea(); GUI.matrix = oldGuiMatrix; return;
        }
        if (controllerSettingsOpen) {
          if (controllerMenu.DrawSettings(ControllerSettings, comicGui)) CloseControllerSettings();
          GUILayout.EndArea(); GUI.matrix = oldGuiMatrix; return;
        }
        if (cheatMenu.GunsOpen) {
          if (cheatMenu.DrawGuns(controllerMenu, comicGui)) controllerMenu.Reset();
          GUILayout.EndArea(); GUI.matrix = oldGuiMatrix; return;
        }
        controllerMenu.Begin();
        GUILayout.Label("RACCOON HEIST", comicGui.Title, GUILayout.Height(58));
        GUILayout.Label(World.Horde.IsValid ? "Survive the waves. Upgrade. Keep your crew alive." : "Bring a crew. Keep out of sight.", comicGui.Body);
        GUILayout.Space(18);
        if (Runner == null) { GUILayout.Label(Status, comicGui.Body, GUILayout.MinHeight(40)); GUILayout.Space(8); }
        if (Runner != null) {
          GUILayout.Label(RoomCode == null ? "PAUSED" : "ONLINE — THE SESSION CONTINUES", comicGui.Body);
          GUILayout.Label("Movement: " + (Runner.Game.Frames.Verified.RuntimeConfig.AnimationDrivenMovement ? "Animation-driven" : "Classic"), comicGui.Body);
          if (RoomCode != null) {
            GUILayout.Label("Invite code: " + RoomCode, comicGui.Body);
            if (controllerMenu.Button("Copy invite code", comicGui.Secondary, GUILayout.Height(32)))
              GUIUtility.systemCopyBuffer = RoomCode;
          }
          if (controllerMenu.Button("RETURN TO HEIST", comicGui.Button, GUILayout.Height(44))) SetMenu(false);
          cheatMenu.Draw(controllerMenu, comicGui);
          // The Leave task is not awaited; its guards handle repeated clicks.
          if (controllerMenu.Button("Leave heist", comicGui.Secondary, GUILayout.Height(36))) _ = Leave();
        } else if (Busy) {
          if (controllerMenu.Button("Cancel", comicGui.Secondary, GUILayout.Height(40))) connectionCancellation?.Cancel();
        } else {
          GUILayout.Label("YOUR NAME", comicGui.Body);
          // Writes the backing field directly, limited to 24 characters.
          nickname = GUILayout.TextField(nickname, 24, comicGui.Field, GUILayout.Height(32));
          GUILayout.Space(8);
          if (controllerMenu.Button("SKIN: " + (CleanRaccoonSkin ? "CLEAN SHAPES" : "FLAT ARTWORK"), comicGui.Secondary, GUILayout.Height(34))) CleanRaccoonSkin = !CleanRaccoonSkin;
          GUILayout.Space(6);
          if (controllerMenu.Button("MOVEMENT: " + (AnimationDrivenMovement ? "ANIMATION-DRIVEN" : "CLASSIC"), comicGui.Secondary, GUILayout.Height(34))) AnimationDrivenMovement = !AnimationDrivenMovement;
          GUILayout.Label("Joining uses the crew's movement setting.", comicGui.Body, GUILayout.Height(24));
          if (controllerMenu.Button("CREATE ONLINE HEIST", comicGui.Button, GUILayout.Height(44))) _ = Connect(true);
          // Takes the clipboard text trimmed; ParseCode validates it later.
          if (controllerMenu.Button("Paste invite code", comicGui.Secondary, GUILayout.Height(28))) joinCode = GUIUtility.systemCopyBuffer.Trim();
          GUILayout.BeginHorizontal();
          joinCode = GUILayout.TextField(joinCode, 16, comicGui.Field, GUILayout.Height(36));
          if (controllerMenu.Button("Join with code", comicGui.Secondary, GUILayout.Width(146), GUILayout.Height(36))) _ = Connect(true, true);
          GUILayout.EndHorizontal();
          GUILayout.Space(8);
          if (controllerMenu.Button("PLAY SOLO", comicGui.Secondary, GUILayout.Height(38))) _ = Connect(false);
        }
        GUILayout.Space(8);
        // Steps to the next limit and wraps around: 240 goes to -1 (unlimited), and -1 goes back
        // to 60.
        if (controllerMenu.Button("FRAME LIMIT: " + (FrameRateLimit < 0 ? "UNLIMITED" : FrameRateLimit + " FPS"), comicGui.Secondary, GUILayout.Height(32))) SetFrameRateLimit(FrameLimits[(Array.IndexOf(FrameLimits, FrameRateLimit) + 1) % FrameLimits.Length]);
        if (controllerMenu.Button("CONTROLLER SETTINGS", comicGui.Secondary, GUILayout.Height(32))) { controllerSettingsOpen = true; controllerMenu.Reset(); }
        if (Music != null && controllerMenu.Button("AUDIO SETTINGS", comicGui.Secondary, GUILayout.Height(32))) { audioSettingsOpen = true; controllerMenu.Reset(); }
        GUILayout.Label("A: select   B: back   Start: menu", comicGui.Caption, GUILayout.Height(24));
        if (Runner != null && !World.Horde.IsValid) GUILayout.Label("RT fire · LT aim · LS sprint · RS melee\nX / Square: tap interact or reload · hold to buy / revive\nY swap · A jump · B crouch · LB flashlight · RB interact\nD-pad up camera / down shoulder\nDriving: RT throttle · LT brake/aim · RB fire · tap X / Square to exit, hold to reload\nSkateboard / scooter: tap X / Square to dismount, hold to reload", comicGui.Body);
        controllerMenu.End();
        GUILayout.EndArea();
        GUI.matrix = oldGuiMatrix;
      }
    }
  }
}
