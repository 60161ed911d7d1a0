/*
 * Checks the client-side rules of the heist one fact or theory at a time. Pure rules (controller
 * settings, deadzone, appearance colours and names) are called directly with fixed inputs.
 * Component rules build bare GameObjects, call the component's apply or present method, and step
 * the Engine to see per-frame flags clear or poses advance. Two tests boot the whole program into
 * a solo heist, one driven by clicks and presses and one by command-line arguments. The Engine
 * collection keeps these tests from running in parallel with one another, since they share the
 * static Engine and the PlayerPrefs folder.
 */
using System;
using System.IO;
using System.Reflection;
using Photon.Deterministic;
using Quantum;
using RaccoonHeist;
using RaccoonHeist.Player;
using UnityEngine;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests {
  /// <summary>Client rules under the views: controller settings, appearance colours, the motor's mirror of the simulated raccoon, posture, pose cadence and boarding.</summary>
  [Collection("Engine")]
  public class ClientRulesTests {
    /// <summary>
    /// Sets a field by name through reflection, private ones included, for references the tests
    /// cannot assign otherwise. GetField returns null for a misspelt name or for a private field
    /// declared on a base type, and the call then throws NullReferenceException.
    /// </summary>
    static void SetField(object target, string name, object value) =>
      target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);

    /// <summary>Corrupt or out-of-range preferences load clamped, or as the default when not a number.</summary>
    [Fact]
    public void ControllerSettingsLoadClamped() {
      // A GUID-named temp folder for each run keeps these preference writes apart from other runs
      // and tests.
      string folder = Path.Combine(Path.GetTempPath(), "heist-prefs-" + Guid.NewGuid().ToString("N"));
      try {
        PlayerPrefs.Folder = folder;
        PlayerPrefs.SetFloat("Heist.Controller.Horizontal", 9999f);
        PlayerPrefs.SetFloat("Heist.Controller.Vertical", float.NaN);
        PlayerPrefs.SetFloat("Heist.Controller.MoveDeadzone", -1f);
        PlayerPrefs.SetInt("Heist.Controller.Curve", 7);
        var settings = HeistControllerSettings.Load();
        // Each stored value breaks a different rule: 9999 is clamped down to the 600 ceiling, NaN
        // is replaced by the 180 default rather than clamped, -1 is clamped up to 0, and curve
        // index 7 is clamped to 2.
        Assert.Equal(600f, settings.Horizontal);
        Assert.Equal(180f, settings.Vertical);
        Assert.Equal(0f, settings.MoveDeadzone);
        Assert.Equal(2, settings.Curve);
      } finally {
        // Clearing the folder in finally holds even when an assertion fails, so later tests do not
        // read or write these preferences.
        PlayerPrefs.Folder = null;
      }
    }

    /// <summary>A player pauses a solo heist, opens the controller page of the comic menu, turns vertical sensitivity up with the pad and saves: the setting is live and survives a restart.</summary>
    [Fact]
    public void InHeistMenuChangesAndSavesControllerSettings() {
      string folder = Path.Combine(Path.GetTempPath(), "heist-menu-" + Guid.NewGuid().ToString("N"));
      PlayerPrefs.Folder = folder;
      // The folder is set before Setup and Reset, so the heist starts from empty preferences and
      // vertical sensitivity starts at the 180 default.
      Program.Setup();
      Engine.Reset();
      try {
        Engine.LoadScene(0);
        Engine.Step(10);
        Assert.True(Engine.Click("PLAY"));
        Engine.Step(10);
        Assert.True(Engine.Click("SOLO"));
        HeistSession session = null;
        // Waits up to 6000 steps for a session that has its local view and is no longer loading.
        // The lambda assigns session as a side effect, so the later assertion can read its live
        // settings.
        Assert.True(Engine.StepUntil(() => (session = UnityEngine.Object.FindFirstObjectByType<HeistSession>()) != null && session.LocalView != null && !session.LoadingPresentation, 6000));
        Engine.Step(10);
        Engine.Press(UnityEngine.InputSystem.Key.Escape);
        Engine.Step(3);
        Assert.Contains("PAUSED", Engine.ScreenLines);
        Assert.True(Engine.Click("CONTROLLER SETTINGS"));
        Engine.Step(3);
        // The leading "> " marks the selected row, so the page opens with horizontal sensitivity
        // selected.
        Assert.Contains(Engine.ScreenLines, l => l.StartsWith("> Horizontal sensitivity"));
        // Down moves the selection to vertical sensitivity and right raises it one step: 180 plus
        // 15 gives the 195°/s asserted next.
        Engine.Press(UnityEngine.InputSystem.GamepadButton.DpadDown);
        Engine.Step(3);
        Engine.Press(UnityEngine.InputSystem.GamepadButton.DpadRight);
        Engine.Step(3);
        Assert.Contains(Engine.ScreenLines, l => l.StartsWith("> Vertical sensitivity") && l.Contains("195°/s"));
        Assert.True(Engine.Click("SAVE & BACK"));
        Engine.Step(3);
        // Saving applies the value to the running session at once, not only to storage.
        Assert.Equal(195f, session.ControllerSettings.Vertical);
        // The folder is set again before loading, so the read comes from the files this run saved,
        // as a restart would.
        PlayerPrefs.Folder = folder;
        Assert.Equal(195f, HeistControllerSettings.Load().Vertical);
      } finally {
        Engine.Shutdown();
        PlayerPrefs.Folder = null;
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
      }
    }

    /// <summary>
    /// The direction (.6, .8) is a unit vector, so magnitude is the stick's length, and an outer of
    /// -1 in the data selects the overload without an outer edge. Worked cases: .05 is inside the
    /// .1 inner edge and gives 0; (.55 - .1) / (1 - .1) = .5 with no outer edge; (.54 - .1) / (.98
    /// - .1) = .5; and 1, past the .98 outer edge, gives 1.
    /// </summary>
    [Theory]
    [InlineData(.05f, .1f, -1f, 0f)]
    [InlineData(.55f, .1f, -1f, .5f)]
    [InlineData(.54f, .1f, .98f, .5f)]
    [InlineData(1f, .1f, .98f, 1f)]
    public void DeadzoneRescalesBetweenInnerAndOuterEdges(float magnitude, float inner, float outer, float expected) {
      var raw = new Vector2(.6f, .8f) * magnitude;
      var result = outer < 0 ? HeistControllerSettings.Deadzone(raw, inner) : HeistControllerSettings.Deadzone(raw, inner, outer);
      Assert.Equal(expected, result.magnitude, 3);
      // An x/y ratio of .75, that of .6 to .8, shows the rescaling keeps the stick's direction.
      if (expected > 0) Assert.Equal(.75f, result.x / result.y, 3);
    }

    /// <summary>The swatch the menus show is the coat the shader paints: the default coat times PrimaryTint.</summary>
    [Theory]
    [InlineData(-1, 0)]
    [InlineData(-1, 5)]
    [InlineData(0x01000001, 2)]
    [InlineData(0x00FF4010 + 1, 3)]
    [InlineData(0x01000000, 0)]
    public void PrimarySwatchMatchesTheTintedCoat(int packed, int legacy) {
      // A negative packed value in the data is replaced by 0, so two cases check packed 0 with
      // legacy indices 0 and 5.
      if (packed < 0) packed = 0;
      Color swatch = HeistAppearance.Primary(packed, legacy).linear;
      Vector4 tint = HeistAppearance.PrimaryTint(packed, legacy);
      Color coat = HeistAppearance.DefaultPrimary.linear;
      // The comparison is per channel in linear space, to three decimals, so the swatch must match
      // the default coat times the tint there and not in gamma space.
      Assert.Equal(coat.r * tint.x, swatch.r, 3);
      Assert.Equal(coat.g * tint.y, swatch.g, 3);
      Assert.Equal(coat.b * tint.z, swatch.b, 3);
    }

    [Fact]
    public void PackedColoursRoundTripAndUnsetFallsBack() {
      var orange = new Color32(255, 64, 16, 255);
      int packed = HeistAppearance.Pack(orange);
      // Pack writes red, green and blue (255, 64, 16, that is FF, 40, 10) into the low 24 bits and
      // adds one, giving 0xFF4010 + 1; the alpha of 255 adds nothing.
      Assert.Equal(0xFF4010 + 1, packed);
      Assert.Equal((Color)orange, HeistAppearance.Secondary(packed));
      // A negative packed value, here -7, gives the default secondary colour instead of being
      // unpacked.
      Assert.Equal(HeistAppearance.DefaultSecondary, HeistAppearance.Secondary(-7));
    }

    /// <summary>
    /// Null and whitespace-only names become "Raccoon". Outer spaces are trimmed, and angle
    /// brackets and control characters such as tab and bell are dropped while other characters
    /// stay, so "&lt;b&gt;Bandit&lt;/b&gt;" keeps its slash. Names are cut to 24 characters.
    /// </summary>
    [Theory]
    [InlineData(null, "Raccoon")]
    [InlineData("   ", "Raccoon")]
    [InlineData("  <b>Bandit</b> ", "bBandit/b")]
    [InlineData("Ma\tsk\u0007ed", "Masked")]
    [InlineData("ABCDEFGHIJKLMNOPQRSTUVWXYZ", "ABCDEFGHIJKLMNOPQRSTUVWX")]
    public void NamesAreTrimmedStrippedAndCapped(string name, string expected) =>
      Assert.Equal(expected, HeistAppearance.SafeName(name));

    [Fact]
    public void MotorMirrorsTheSimulatedRaccoonAndStampsEventsByFrame() {
      Engine.Reset();
      var motor = new GameObject("Raccoon").AddComponent<RaccoonMotor>();
      // With ExternalSimulation on, ApplyExternalState sets the motor. Disabling the component
      // keeps it from updating itself while the test steps the Engine.
      motor.ExternalSimulation = true; motor.enabled = false;
      var state = new RaccoonMotionState { velocity = new Vector3(3, -2, 4), verticalSpeed = -2, grounded = false, jumpSequence = 3, landingSequence = 5, anticipationSequence = 3, motion = 2 };
      motor.ApplyExternalState(state);
      // Speed ignores the vertical part: (3, -2, 4) gives sqrt(3² + 4²) = 5, and PlanarVelocity is
      // the same vector with y zeroed. A motion value of 2 reads as Stopping.
      Assert.Equal(5f, motor.Speed, 4);
      Assert.Equal(new Vector3(3, 0, 4), motor.PlanarVelocity);
      Assert.False(motor.IsGrounded);
      Assert.Equal(RaccoonMotor.MotionState.Stopping, motor.Motion);
      // The first state only sets the baselines: a raccoon seen mid-jump does not replay its take-off.
      Assert.False(motor.JumpedThisFrame || motor.LandedThisFrame || motor.JumpAnticipatedThisFrame);

      // Raising the jump and anticipation sequences from 3 to 4 raises both flags for this frame,
      // while the unchanged landing sequence of 5 raises nothing.
      Engine.Step(1);
      state.jumpSequence = 4; state.anticipationSequence = 4;
      motor.ApplyExternalState(state);
      Assert.True(motor.JumpedThisFrame);
      Assert.True(motor.JumpAnticipatedThisFrame);
      Assert.False(motor.LandedThisFrame);
      // The flags last one frame: after a step they are clear, and applying the same sequences
      // again does not raise them a second time.
      Engine.Step(1);
      Assert.False(motor.JumpedThisFrame);
      motor.ApplyExternalState(state);
      Assert.False(motor.JumpedThisFrame);

      Engine.Step(1);
      // Changing the landing sequence from 5 to 6 with grounded true marks a landing. The velocity
      // lies along x only, so the stopping displacement has no z part.
      state.landingSequence = 6; state.grounded = true; state.velocity = new Vector3(4.2f, 0, 0);
      motor.ApplyExternalState(state);
      Assert.True(motor.LandedThisFrame);
      Assert.True(motor.IsGrounded);
      // Braking at HeistMotor's 22 m/s² from 4.2 m/s covers v²/2a = 0.401 m.
      Assert.Equal(.401f, motor.StoppingDisplacement.x, 3);
      Assert.Equal(0f, motor.StoppingDisplacement.z, 4);

      // Without the simulation's authority the motor keeps what it had.
      motor.ExternalSimulation = false;
      motor.ApplyExternalState(new RaccoonMotionState());
      Assert.Equal(4.2f, motor.Speed, 4);
    }

    /// <summary>In a running solo heist, the local raccoon's motor shows the simulated raccoon the view read that frame, and the scene's security camera turns with the simulated sweep.</summary>
    [Fact]
    public void ViewsMirrorTheSimulationOfARunningSoloHeist() {
      string folder = Path.Combine(Path.GetTempPath(), "heist-motor-" + Guid.NewGuid().ToString("N"));
      PlayerPrefs.Folder = folder;
      // The command-line arguments drive this heist instead of menu clicks, and
      // ProgramTests.CommandLine() with no arguments clears them again in finally.
      ProgramTests.CommandLine("-heist-smoke", "solo", "-heist-seconds", "6");
      Program.Setup();
      Engine.Reset();
      int mirrored = 0, jumps = 0, landings = 0, lastJump = -1, lastLanding = -1, swept = 0;
      float firstYaw = float.NaN;
      Quaternion firstHead = Quaternion.identity;
      try {
        Engine.LoadScene(0);
        // Steps one frame at a time, at most 60 * 20 = 1200 frames, and stops early once the
        // program requests quit.
        for (int i = 0; i < 60 * 20 && !Engine.QuitRequested; i++) {
          Engine.Step(1);
          var session = UnityEngine.Object.FindFirstObjectByType<HeistSession>();
          var view = session != null ? session.LocalView : null;
          // The predicted frame is the one compared against. It stays null until the session has a
          // local view, a runner and a game.
          var frame = view != null ? session.Runner?.Game?.Frames.Predicted : null;
          if (frame != null && session.Cameras.Length > 0) {
            var cameras = frame.Filter<HeistCamera>();
            cameras.Next(out _, out var camera);
            // Reads the camera view's private head transform by reflection, indexing
            // session.Cameras by the Index field of the first camera the filter returns.
            var head = (Transform)session.Cameras[camera.Index].GetType().GetField("head", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(session.Cameras[camera.Index]);
            // The head turns about its own up by exactly the change in simulated yaw.
            if (float.IsNaN(firstYaw)) { firstYaw = camera.Yaw.AsFloat; firstHead = head.localRotation; }
            // Yaw is taken relative to the first value seen, so the head's starting rotation
            // cancels out. The allowed error is 0.05 degrees.
            Assert.True(Quaternion.Angle(firstHead * Quaternion.Euler(0, camera.Yaw.AsFloat - firstYaw, 0), head.localRotation) < .05f);
            // Frames whose yaw is more than 1 away from the first count as sweeps, so the camera
            // must move as well as agree.
            if (Mathf.Abs(camera.Yaw.AsFloat - firstYaw) > 1) swept++;
          }
          // Skips frames without the raccoon, or with it in a vehicle or on a ride. Setting
          // lastJump = -1 makes the next counted frame only record sequences without being
          // compared.
          if (frame == null || !frame.TryGet(view.EntityRef, out HeistRaccoon raccoon) || raccoon.Vehicle.IsValid || raccoon.Ride.IsValid) { lastJump = -1; continue; }
          var data = frame.Get<KCC>(view.EntityRef).Data;
          var motor = view.Motor;
          // While Assisting, the expected speed comes from the controller's RealVelocity rather
          // than the raccoon's own Velocity.
          var velocity = (raccoon.Assisting ? data.RealVelocity : raccoon.Velocity).ToUnityVector3();
          Assert.Equal((bool)data.IsGrounded, motor.IsGrounded);
          // Speed is compared as the horizontal magnitude, x and z only, to three decimals.
          Assert.Equal(new Vector2(velocity.x, velocity.z).magnitude, motor.Speed, 3);
          if (lastJump >= 0) {
            // Each flag must be up exactly on frames whose sequence differs from the previous
            // frame's, and down on all others.
            Assert.Equal(raccoon.JumpSequence != lastJump, motor.JumpedThisFrame);
            Assert.Equal(raccoon.LandingSequence != lastLanding, motor.LandedThisFrame);
            if (motor.JumpedThisFrame) jumps++;
            if (motor.LandedThisFrame) landings++;
            mirrored++;
          }
          lastJump = raccoon.JumpSequence; lastLanding = raccoon.LandingSequence;
        }
      } finally {
        Engine.Shutdown();
        ProgramTests.CommandLine();
        PlayerPrefs.Folder = null;
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
      }
      // Requires more than 120 compared frames, at least one jump and one landing, and at least
      // one swept frame, so a run where nothing moved fails.
      Assert.True(mirrored > 120, "frames mirrored: " + mirrored);
      Assert.True(jumps > 0 && landings > 0, $"jumps {jumps}, landings {landings}");
      Assert.True(swept > 0, "the camera never swept");
    }

    /// <summary>Same rule as HeistLocomotion.AfterMove: the tightest of narrowness, crouch and step height over 0.19 m shortens the stride to as little as 72%.</summary>
    [Theory]
    [InlineData(0f, 0f, 0f, 1f)]
    [InlineData(0f, .5f, 0f, .86f)]
    [InlineData(.25f, 0f, .095f, .86f)]
    [InlineData(0f, 0f, .19f, .72f)]
    [InlineData(2f, 0f, 0f, .72f)]
    public void TraversalStrideFollowsTheSimulationsRule(float crouch, float narrowness, float step, float expected) {
      Engine.Reset();
      var traversal = new GameObject("Raccoon").AddComponent<RaccoonTraversal>();
      // Only crouch, narrowness and step vary. Narrowness .5, crouch .25 or step .095 (half of
      // .19) each give 1 - .5 × .28 = .86. Crouch .25 with step .095 together still give .86, so
      // the factors are not multiplied, and crouch 2 stops at the .72 floor.
      traversal.ApplyExternalPosture(crouch, narrowness, 0, 0, step, Vector3.up, .62f);
      Assert.Equal(expected, traversal.StrideScale, 3);
    }

    [Fact]
    public void PoseCadenceHoldsTheSampledPoseBetweenSteps() {
      Engine.Reset();
      var root = new GameObject("Raccoon");
      // The root is built inactive, so the private skeleton field is set before the component is
      // enabled.
      root.SetActive(false);
      var bone = new GameObject("Hips").transform;
      bone.SetParent(root.transform, false);
      var cadence = root.AddComponent<RaccoonPoseCadence>();
      SetField(cadence, "skeleton", bone);
      root.SetActive(true);
      int applied = 0, sampled = 0;
      // PoseApplied counts every applied pose, and through SampledThisFrame it also counts the
      // frames that sampled a fresh pose.
      cadence.PoseApplied += () => { applied++; if (cadence.SampledThisFrame) sampled++; };
      Quaternion shown = Quaternion.identity;
      for (int frame = 1; frame <= 60; frame++) {
        // The animation moves the bone every frame; the cadence shows a new pose 12 times a second.
        var animated = Quaternion.Euler(0, frame * 3, 0);
        bone.localRotation = animated;
        int before = sampled;
        Engine.Step(1);
        // shown follows the animated pose only on steps that sampled. On other steps the bone must
        // still show the last sampled pose, even though the animation set a new one.
        if (sampled > before) shown = animated;
        Assert.True(Quaternion.Angle(shown, bone.localRotation) < .01f);
      }
      Assert.Equal(60, applied);
      // There are 60 applications, one per step. Between 12 and 13 samples are allowed over the 60
      // steps, leaving room for a sample on both the first and the last step.
      Assert.InRange(sampled, 12, 13);
    }

    [Fact]
    public void BoardingFigureWalksWithTheRaccoonThenSitsBack() {
      Engine.Reset();
      var car = new GameObject("Car");
      // The car is built inactive, so the driver, door and clips are in place before the component
      // is enabled.
      car.SetActive(false);
      var boarding = car.AddComponent<VehicleBoardingView>();
      var driver = new GameObject("Driver").transform; driver.SetParent(car.transform, false); driver.localPosition = new Vector3(-.4f, .5f, 0);
      var leg = new GameObject("Leg").transform; leg.SetParent(driver, false);
      var door = new GameObject("RightDoor").transform; door.SetParent(car.transform, false);
      var mesh = driver.gameObject.AddComponent<SkinnedMeshRenderer>(); mesh.bones = new[] { leg };
      // Both clips hold the leg's x angle constant, 30 for walking and 5 for idle, so a single
      // angle shows which pose is in use.
      var walk = new AnimationClip(); walk.SetCurve("Leg", typeof(Transform), "localEulerAngles.x", AnimationCurve.Linear(0, 30, 1, 30));
      var idle = new AnimationClip(); idle.SetCurve("Leg", typeof(Transform), "localEulerAngles.x", AnimationCurve.Linear(0, 5, 1, 5));
      boarding.DriverRoot = driver; boarding.DriverMesh = mesh; boarding.WalkClip = walk; boarding.IdleClip = idle;
      SetField(boarding, "rightDoor", door);
      car.SetActive(true);
      boarding.Config = new HeistVehicleConfig();
      var raccoon = new GameObject("Raccoon").AddComponent<QuantumRaccoonView>();
      raccoon.transform.position = new Vector3(3, 0, 0);
      var state = new HeistVehicle { Driver = new EntityRef { Index = 1, Version = 1 }, TransferPhase = TransferPhase.Entering, TransferSequence = 1, DoorSide = 1 };
      const float dt = 1f / 60f;

      // Standing at the door, then walking in: the figure follows the hidden raccoon on the simulation's path.
      boarding.Present(state, raccoon, dt);
      // At the start of entering, the figure stands where the raccoon is, (3, 0, 0), in the
      // 5-degree idle pose.
      Assert.Equal(new Vector3(3, 0, 0), driver.position);
      Assert.Equal(5f, leg.localEulerAngles.x, 2);
      // RestoreDriver returns the figure to its seat before each Present, at local (-.4, .5, 0)
      // with the leg at 0 as asserted below, so each Present starts from the same place.
      boarding.RestoreDriver();
      raccoon.transform.position = new Vector3(2.95f, 0, 0);
      state.TransferElapsed = HeistMath.F(100);
      boarding.Present(state, raccoon, dt);
      Assert.Equal(30f, leg.localEulerAngles.x, 2);
      Assert.Equal(new Vector3(2.95f, 0, 0), driver.position);
      // The right door swings open for a side +1 transfer.
      Assert.True(Quaternion.Angle(Quaternion.identity, door.localRotation) > 0f);

      // Past 0.37 of entering the raccoon slides into its seat in the seated pose.
      boarding.RestoreDriver();
      Assert.Equal(new Vector3(-.4f, .5f, 0), driver.localPosition);
      Assert.Equal(0f, leg.localEulerAngles.x, 2);
      // At an elapsed time of 4, the figure is placed on the raccoon at (-.2, .5, 0) with the leg
      // at 0, not the 30 of the walk.
      state.TransferElapsed = FP._4;
      raccoon.transform.position = new Vector3(-.2f, .5f, 0);
      boarding.Present(state, raccoon, dt);
      Assert.Equal(0f, leg.localEulerAngles.x, 2);
      Assert.Equal(new Vector3(-.2f, .5f, 0), driver.position);

      // Seated: nothing is posed, and a door in IgnoreDoorMask is left as it is.
      boarding.RestoreDriver();
      state.TransferPhase = TransferPhase.Idle;
      var doorBefore = door.localRotation;
      // With IgnoreDoorMask 2, the idle Present leaves the door's open rotation untouched. Once
      // the mask is 0, thirty idle frames swing the door back to within 0.01 degrees of shut.
      boarding.IgnoreDoorMask = 2;
      boarding.Present(state, raccoon, dt);
      Assert.Equal(new Vector3(-.4f, .5f, 0), driver.localPosition);
      Assert.Equal(doorBefore, door.localRotation);
      boarding.IgnoreDoorMask = 0;
      for (int i = 0; i < 30; i++) boarding.Present(state, raccoon, dt);
      Assert.True(Quaternion.Angle(Quaternion.identity, door.localRotation) < .01f);
    }
  }
}
