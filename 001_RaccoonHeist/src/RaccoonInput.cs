/*
 * Turns keyboard, mouse and gamepad state into per-frame gameplay values, such as movement vectors
 * and pressed or held flags, which other scripts read. Each Update clears every value, lets
 * UpdateDevice decide whether the pad or keyboard/mouse has authority, handles cursor capture, and
 * then fills the values from a cloned Player action map and direct device reads. The
 * requireRelease gate holds every value at zero after enabling, a focus change, a menu toggle or a
 * pad change, until nothing is held. The execution order of -200 runs Update ahead of
 * default-order scripts, so they read this frame's values.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.DualShock;

namespace RaccoonHeist
{
    /// <summary>
    /// Resolves controller and keyboard/mouse input per frame.  A pad takes
    /// authority only while it supplies the current activity and no
    /// keyboard/mouse input supersedes it.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    [DisallowMultipleComponent]
    public sealed class RaccoonInput : MonoBehaviour
    {
        /// <summary>
        /// When false, GameplayActive ignores cursor state and Update skips the Escape and click
        /// capture logic.
        /// </summary>
        [SerializeField]
        private bool captureCursor = true;

        /// <summary>
        /// Only read from: its JSON and binding overrides are copied into the runtime clone.
        /// </summary>
        [SerializeField]
        private InputActionAsset actions;

        /// <summary>
        /// Runtime clone owned by this component and destroyed in OnDisable or OnDestroy.
        /// </summary>
        [System.NonSerialized]
        private InputActionAsset instance;
        [System.NonSerialized]
        private InputActionMap player;
        /// <summary>
        /// Set only between a successful CreateActions and OnDisable.
        /// </summary>
        [System.NonSerialized]
        private InputAction move, look, jump, sprint, sneak, cycleCamera;

        /// <summary>
        /// Cursor state from before the first Capture, put back by Release; ownsCursor marks that
        /// this snapshot is held.
        /// </summary>
        private CursorLockMode previousLock;
        private bool previousVisibility;
        private bool ownsCursor;
        private bool menuOpen;
        private bool focused = true;
        /// <summary>
        /// Pad toggle states, which apply only when the matching toggle setting is on.
        /// </summary>
        private bool sprintToggle;
        private bool crouchToggle;
        /// <summary>
        /// Latched trigger states that give each trigger hysteresis.
        /// </summary>
        private bool triggerFire;
        private bool triggerAim;
        private bool requireRelease;
        /// <summary>
        /// What the current west-button press resolved to, decided on the frame it was pressed.
        /// </summary>
        private enum WestAction { None, Reload, Interact, VehicleExit, RideExit }
        private WestAction westAction;
        /// <summary>
        /// Keeps a long press from firing more than once and blocks the release action after it
        /// fired.
        /// </summary>
        private bool westHoldUsed;
        /// <summary>
        /// -1 means no west press is being tracked.
        /// </summary>
        private float westPressTime = -1f;
        private Gamepad lastPad;

        /// <summary>
        /// Sticky: pad activity sets it, and keyboard or mouse activity, a missing pad or a
        /// disconnect clears it.
        /// </summary>
        public bool UsingController { get; private set; }
        public bool VehicleControls { get; set; }
        public bool RideControls { get; set; }
        /// <summary>
        /// Queried only on the frame the west button is pressed; null counts as no interaction.
        /// </summary>
        public Func<bool> InteractionAvailable { get; set; }
        /// <summary>
        /// Null while keyboard/mouse has authority, so pad reads and haptics drop the pad.
        /// </summary>
        public Gamepad Controller => UsingController ? Gamepad.current : null;
        public string InteractButtonLabel =>
            Controller is DualShockGamepad ? "Square" : "X";
        public HeistControllerSettings ControllerSettings { get; set; } =
            new();
        public HeistControllerHaptics Haptics { get; } = new();

        public bool ReloadPressed { get; private set; }
        public bool InteractHeld { get; private set; }
        public bool InteractPressed { get; private set; }
        public bool SwitchWeaponPressed { get; private set; }
        public bool ControllerDisconnected { get; private set; }

        /// <summary>
        /// Clamped to unit length, or the deadzoned left stick when a pad has authority.
        /// </summary>
        public Vector2 Move { get; private set; }

        // Keyboard input snapped to full axis steps; pads pass their analog value.
        public Vector2 Drive { get; private set; }

        public Vector2 Look { get; private set; }
        public bool LookIsPointer { get; private set; }
        public Vector2 AimPointerDelta { get; private set; }
        public Vector2 AimStick { get; private set; }

        public bool JumpPressed { get; private set; }
        public bool JumpHeld { get; private set; }
        public bool SprintHeld { get; private set; }
        public bool SneakHeld { get; private set; }
        public bool FireHeld { get; private set; }
        public bool FirePressed { get; private set; }
        public bool MeleeHeld { get; private set; }
        public bool MeleePressed { get; private set; }
        public bool FlashlightHeld { get; private set; }
        public bool FlashlightPressed { get; private set; }
        public bool AimHeld { get; private set; }
        public bool SwapShoulderPressed { get; private set; }
        public bool RecenterPressed { get; private set; }
        public bool CycleCameraPressed { get; private set; }

        // False while a menu is open, focus is lost, input awaits release
        // or the cursor is not captured.
        public bool GameplayActive =>
            enabled && !menuOpen && focused && !requireRelease &&
            (!captureCursor || (ownsCursor && Cursor.lockState == CursorLockMode.Locked));

        /// <summary>
        /// Clears and resets so the press that opened or closed the menu does not reach gameplay.
        /// Opening releases the cursor, and closing captures it again only when the window has
        /// focus.
        /// </summary>
        public void SetMenuOpen(bool value)
        {
            menuOpen = value;
            ControllerDisconnected = false;
            ClearFrame();
            ResetController();
            if (value) Release();
            else if (focused && captureCursor) Capture();
        }

        /// <summary>
        /// Missing map or action names throw; a missing asset disables the component, so Update
        /// never runs.
        /// </summary>
        private bool CreateActions()
        {
            if (actions == null)
            {
                Debug.LogError("RaccoonInput needs the game's InputActionAsset.", this);
                enabled = false;
                return false;
            }
            // Clone the generated asset and layer the saved rebindings over it.
            instance = InputActionAsset.FromJson(actions.ToJson());
            instance.LoadBindingOverridesFromJson(
                actions.SaveBindingOverridesAsJson(), true);
            player = instance.FindActionMap("Player", true);
            move = player.FindAction("Move", true);
            look = player.FindAction("Look", true);
            jump = player.FindAction("Jump", true);
            sprint = player.FindAction("Sprint", true);
            sneak = player.FindAction("Crouch", true);
            cycleCamera = player.FindAction("CycleCamera", true);
            return true;
        }

        private void OnEnable()
        {
            // Skipped outside play mode; requireRelease stops keys already held at enable from
            // acting.
            if (!Application.isPlaying || !CreateActions()) return;
            player.Enable();
            focused = Application.isFocused;
            requireRelease = true;
            // Removed again in OnDisable.
            InputSystem.onDeviceChange += DeviceChanged;
            if (focused && captureCursor) Capture();
        }

        private void Update()
        {
            // Clearing first means every early return leaves all values at zero or false.
            ClearFrame();
            UpdateDevice();

            // Escape releases the cursor; a click or pad press captures it again.
            if (!menuOpen && focused && player != null && Time.timeScale > 0f)
            {
                if (captureCursor)
                {
                    if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) { Release(); return; }
                    // If something else unlocked the cursor, ownership is dropped so a click must
                    // capture it again.
                    if (ownsCursor && Cursor.lockState != CursorLockMode.Locked) ownsCursor = false;
                    if (!ownsCursor)
                    {
                        bool pressed =
                            Mouse.current?.leftButton.wasPressedThisFrame == true ||
                            Gamepad.current?.buttonSouth.wasPressedThisFrame == true;
                        // The click or south press that captures is gated until released, so it
                        // never fires or jumps.
                        if (pressed) { Capture(); requireRelease = true; }
                        return;
                    }
                }
                Move = Vector2.ClampMagnitude(move.ReadValue<Vector2>(), 1f);
                // Keyboard Move of (0.71, 0.71) gives Drive (1, 1); pad input of (0.3, 0) passes
                // through unchanged.
                Drive = move.activeControl?.device is Keyboard
                    ? new Vector2(
                        Move.x == 0f ? 0f : Mathf.Sign(Move.x),
                        Move.y == 0f ? 0f : Mathf.Sign(Move.y))
                    : Move;
                Look = look.ReadValue<Vector2>();
                LookIsPointer = look.activeControl?.device is Pointer;

                // Ignore pad look while keyboard and mouse have authority.
                if (!UsingController && look.activeControl?.device is Gamepad)
                    Look = Vector2.zero;
                var pad = Controller;
                // With pad authority, the raw stick values and the settings' deadzones replace the
                // action values.
                if (pad != null)
                {
                    // Read the raw sticks and apply the configured deadzones.
                    Move = HeistControllerSettings.Deadzone(
                        pad.leftStick.ReadUnprocessedValue(),
                        ControllerSettings.MoveDeadzone,
                        ControllerSettings.OuterDeadzone);
                    Drive = Move;
                    Look = AimStick = HeistControllerSettings.Deadzone(
                        pad.rightStick.ReadUnprocessedValue(),
                        ControllerSettings.LookDeadzone,
                        ControllerSettings.OuterDeadzone);
                    LookIsPointer = false;
                }
                // Raw mouse motion, zero while the pad has authority.
                AimPointerDelta = UsingController
                    ? Vector2.zero
                    : Mouse.current?.delta.ReadValue() ?? Vector2.zero;
                // Any key or button held, or a trigger above 0.05, keeps every value cleared;
                // input flows only once all are released. Pad controls count only while the pad
                // has authority.
                if (requireRelease)
                {
                    bool held =
                        Mouse.current?.leftButton.isPressed == true ||
                        Mouse.current?.rightButton.isPressed == true ||
                        Mouse.current?.middleButton.isPressed == true ||
                        Keyboard.current?.anyKey.isPressed == true ||
                        (pad != null &&
                         (pad.rightTrigger.ReadValue() > 0.05f ||
                          pad.leftTrigger.ReadValue() > 0.05f ||
                          pad.buttonSouth.isPressed || pad.buttonWest.isPressed ||
                          pad.buttonNorth.isPressed || pad.buttonEast.isPressed ||
                          pad.leftShoulder.isPressed || pad.rightShoulder.isPressed ||
                          pad.leftStickButton.isPressed ||
                          pad.rightStickButton.isPressed ||
                          pad.startButton.isPressed));
                    if (held) { ClearFrame(); return; }
                    requireRelease = false;
                }
                JumpPressed = jump.WasPressedThisFrame();
                JumpHeld = jump.IsPressed();
                SprintHeld = sprint.IsPressed();
                SneakHeld = sneak.IsPressed();
                bool firePreviouslyHeld = triggerFire;
                // With a TriggerThreshold of 0.5, fire latches at 0.5 and holds until the trigger
                // drops below 0.275.
                triggerFire = pad != null &&
                    pad.rightTrigger.ReadValue() >= (triggerFire
                        ? ControllerSettings.TriggerThreshold * 0.55f
                        : ControllerSettings.TriggerThreshold);
                triggerAim = pad != null &&
                    pad.leftTrigger.ReadValue() >= (triggerAim
                        ? ControllerSettings.TriggerThreshold * 0.55f
                        : ControllerSettings.TriggerThreshold);
                // Vehicle controls move the pad's fire to the right shoulder, which is otherwise
                // an interact button.
                FireHeld = Mouse.current?.leftButton.isPressed == true ||
                    (VehicleControls ? pad?.rightShoulder.isPressed == true : triggerFire);
                FirePressed = Mouse.current?.leftButton.wasPressedThisFrame == true ||
                    (VehicleControls
                        ? pad?.rightShoulder.wasPressedThisFrame == true
                        : triggerFire && !firePreviouslyHeld);
                MeleeHeld = Mouse.current?.middleButton.isPressed == true ||
                    pad?.rightStickButton.isPressed == true;
                MeleePressed = Mouse.current?.middleButton.wasPressedThisFrame == true ||
                    pad?.rightStickButton.wasPressedThisFrame == true;
                FlashlightHeld = Keyboard.current?.fKey.isPressed == true ||
                    pad?.leftShoulder.isPressed == true;
                FlashlightPressed = Keyboard.current?.fKey.wasPressedThisFrame == true ||
                    pad?.leftShoulder.wasPressedThisFrame == true;
                AimHeld = Mouse.current?.rightButton.isPressed == true || triggerAim;

                if (pad != null)
                {
                    // Toggles flip on every press but are read only when the toggle setting is on
                    // and vehicle controls are off.
                    if (pad.leftStickButton.wasPressedThisFrame) sprintToggle = !sprintToggle;
                    if (pad.buttonEast.wasPressedThisFrame) crouchToggle = !crouchToggle;
                    SneakHeld = (
                        ControllerSettings.ToggleCrouch && !VehicleControls
                    ) ? crouchToggle : pad.buttonEast.isPressed;
                    // A tracked sprint toggle turns off when the stick drops below 0.2 or the
                    // player sneaks or aims.
                    if (Move.magnitude < 0.2f || SneakHeld || AimHeld) sprintToggle = false;
                    SprintHeld = (
                        ControllerSettings.ToggleSprint && !VehicleControls
                    ) ? sprintToggle : pad.leftStickButton.isPressed;
                }
                // The west button serves several actions; its role is fixed at press time, with
                // ride exit first, then vehicle exit, then interact, then reload.
                bool westPressed = pad?.buttonWest.wasPressedThisFrame == true;
                if (westPressed)
                {
                    westPressTime = Time.unscaledTime;
                    westAction = RideControls ? WestAction.RideExit
                        : VehicleControls ? WestAction.VehicleExit
                        : InteractionAvailable?.Invoke() == true ? WestAction.Interact
                        : WestAction.Reload;
                    westHoldUsed = false;
                }
                bool westStillHeld = pad?.buttonWest.isPressed == true;
                bool westReleased = pad?.buttonWest.wasReleasedThisFrame == true &&
                    westPressTime >= 0f;
                // Only exit roles have a long press: after LongPressSeconds held it raises
                // ReloadPressed once.
                bool westHeldNow = westStillHeld && !westHoldUsed && westPressTime >= 0f &&
                    Time.unscaledTime - westPressTime >= ControllerSettings.LongPressSeconds &&
                    (westAction == WestAction.VehicleExit || westAction == WestAction.RideExit);
                westHoldUsed |= westHeldNow;
                // For the reload role, reload fires on release, not on press.
                ReloadPressed = Keyboard.current?.tKey.wasPressedThisFrame == true || westHeldNow ||
                    (westReleased && westAction == WestAction.Reload);
                InteractHeld = Keyboard.current?.eKey.isPressed == true ||
                    (westStillHeld && westAction == WestAction.Interact) ||
                    (!VehicleControls && pad?.rightShoulder.isPressed == true);
                // Interact fires on press, while a short release of an exit role raises
                // InteractPressed only if that mode is still on.
                InteractPressed = Keyboard.current?.eKey.wasPressedThisFrame == true ||
                    (westPressed && westAction == WestAction.Interact) ||
                    (westReleased && !westHoldUsed &&
                     ((westAction == WestAction.VehicleExit && VehicleControls) ||
                      (westAction == WestAction.RideExit && RideControls))) ||
                    (!VehicleControls && pad?.rightShoulder.wasPressedThisFrame == true);
                // This reset runs after westReleased is read, so the release frame still sees its
                // role.
                if (!westStillHeld)
                {
                    westPressTime = -1f;
                    westAction = WestAction.None; westHoldUsed = false;
                }
                SwitchWeaponPressed = Keyboard.current?.qKey.wasPressedThisFrame == true ||
                    pad?.buttonNorth.wasPressedThisFrame == true;
                SwapShoulderPressed = Keyboard.current?.vKey.wasPressedThisFrame == true ||
                    pad?.dpad.down.wasPressedThisFrame == true;
                CycleCameraPressed = cycleCamera.WasPressedThisFrame() ||
                    pad?.dpad.up.wasPressedThisFrame == true;
                RecenterPressed = Keyboard.current?.rKey.wasPressedThisFrame == true ||
                    ControllerSettings.RecenterPressed(pad);
            }
        }

        /// <summary>
        /// Runs every frame, even while paused or in a menu, so authority tracks the latest device
        /// used.
        /// </summary>
        private void UpdateDevice()
        {
            var pad = Gamepad.current;
            if (pad != lastPad)
            {
                // A newly current pad starts from a clean state.
                ResetController();
                lastPad = pad;
            }
            if (pad == null) UsingController = false;
            else
            {
                // A squared magnitude above 0.001 means a stick moved more than about 0.03 past
                // its deadzone.
                bool controllerIntent =
                    HeistControllerSettings.Deadzone(
                        pad.leftStick.ReadUnprocessedValue(),
                        ControllerSettings.MoveDeadzone).sqrMagnitude > 0.001f ||
                    HeistControllerSettings.Deadzone(
                        pad.rightStick.ReadUnprocessedValue(),
                        ControllerSettings.LookDeadzone).sqrMagnitude > 0.001f ||
                    pad.leftTrigger.ReadValue() >= ControllerSettings.TriggerThreshold ||
                    pad.rightTrigger.ReadValue() >= ControllerSettings.TriggerThreshold ||
                    ButtonPressed(pad);
                if (controllerIntent) UsingController = true;
            }
            // Checked after the pad, so if both are used in the same frame keyboard/mouse wins;
            // the mouse must move more than one unit.
            if (
                Mouse.current?.delta.ReadValue().sqrMagnitude > 1f ||
                Mouse.current?.leftButton.wasPressedThisFrame == true ||
                Mouse.current?.rightButton.wasPressedThisFrame == true ||
                Keyboard.current?.anyKey.wasPressedThisFrame == true
            )
            {
                UsingController = false;
            }
            if (!UsingController) Haptics.Stop();
        }
        /// <summary>
        /// True when any ButtonControl on the pad went down this frame.
        /// </summary>
        private static bool ButtonPressed(Gamepad pad)
        {
            foreach (var control in pad.allControls)
            {
                if (control is ButtonControl button && button.wasPressedThisFrame) return true;
            }
            return false;
        }
        /// <summary>
        /// Leaves the frame values alone and arms requireRelease.
        /// </summary>
        private void ResetController()
        {
            sprintToggle = crouchToggle = triggerFire = triggerAim = false;
            westAction = WestAction.None;
            westHoldUsed = false;
            westPressTime = -1f;
            requireRelease = true;
            Haptics.Stop();
        }

        /// <summary>
        /// Reacts only to the tracked pad being removed, disconnected or disabled.
        /// ControllerDisconnected is set only if that pad had authority, and SetMenuOpen clears it.
        /// </summary>
        private void DeviceChanged(InputDevice device, InputDeviceChange change)
        {
            if (device != lastPad || (
                change != InputDeviceChange.Removed &&
                change != InputDeviceChange.Disconnected &&
                change != InputDeviceChange.Disabled
            )) return;
            ControllerDisconnected = UsingController;
            ResetController();
            ClearFrame();
            UsingController = false;
        }

        /// <summary>
        /// Toggles, trigger latches and the west-press state are kept.
        /// </summary>
        private void ClearFrame()
        {
            Move = Drive = Look = AimPointerDelta = AimStick = Vector2.zero;
            JumpPressed = FirePressed = MeleePressed = SwitchWeaponPressed =
                ReloadPressed = InteractPressed = InteractHeld = SwapShoulderPressed =
                RecenterPressed = CycleCameraPressed =
                FlashlightPressed = false;
            JumpHeld = SprintHeld = SneakHeld = FireHeld = MeleeHeld = FlashlightHeld = AimHeld = false;
        }

        private void LateUpdate()
        {
            // Hides the cursor again every frame while gameplay is active.
            if (captureCursor && GameplayActive) Cursor.visible = false;
            Haptics.Update(Controller, GameplayActive, ControllerSettings.Vibration);
        }

        private void Capture()
        {
            // The snapshot is taken only on the first capture, so the locked state never
            // overwrites it.
            if (!ownsCursor) { previousLock = Cursor.lockState; previousVisibility = Cursor.visible; }
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            ownsCursor = true;
        }

        private void Release()
        {
            // Does nothing unless this component captured the cursor.
            if (!ownsCursor) return;
            Cursor.lockState = previousLock;
            Cursor.visible = previousVisibility;
            ownsCursor = false;
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            focused = hasFocus;
            ClearFrame();
            ResetController();
            // Regaining focus does not capture the cursor; a click or pad press in Update does.
            if (!hasFocus) Release();
        }

        private void OnDisable()
        {
            // Ends the device subscription, restores the cursor and frees the clone, so the next
            // OnEnable starts again from CreateActions.
            player?.Disable();
            InputSystem.onDeviceChange -= DeviceChanged;
            ResetController();
            ClearFrame();
            Release();
            if (instance != null) Destroy(instance);
            instance = null;
            player = null;
            move = look = jump = sprint = sneak = cycleCamera = null;
        }

        private void OnDestroy()
        {
            // Destroys a clone still left if the component is destroyed without being disabled
            // first.
            if (instance != null) Destroy(instance);
        }
    }
}
