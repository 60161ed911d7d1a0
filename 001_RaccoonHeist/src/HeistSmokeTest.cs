/*
 * Runs an automated co-op session driven by command-line flags and reports the results to the log.
 * Start reads the mode and options, hooks the log and Quantum callbacks, and installs TickInput as
 * the session's scripted input. It then connects and starts the timed run. Update samples service
 * times, logs player, status and horde state every 120 verified frames, and once the configured
 * seconds pass prints service percentiles and a result line. Finish then leaves the session and
 * quits. Connection failure, a fall through the map, counted errors and a failed rejection test
 * each quit with their own nonzero exit code.
 */
using System;
using System.IO;
using Photon.Deterministic;
using Quantum;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace RaccoonHeist {
  /// <summary>Scene component used only by the console co-op smoke command.</summary>
  public sealed class HeistSmokeTest : MonoBehaviour {
    public HeistSession Session;
    /// <summary>
    /// The run lasts 35 seconds unless -heist-seconds parses. started is the realtime stamp taken
    /// once the connection succeeds, so connecting is not counted.
    /// </summary>
    float seconds = 35, started;
    /// <summary>
    /// lastReport holds the verified frame number of the last periodic report. errors counts logged
    /// errors, exceptions and asserts, plus one if the local view is missing at the end.
    /// </summary>
    int lastReport, errors;
    bool running, ending, screenshot;
    string mode;
    string[] arguments;
    int sampleCount;
    /// <summary>
    /// Fixed-size buffer that is filled only after 5 seconds of running. At the 60 fps target it
    /// holds about 136 seconds of samples, and later samples are dropped.
    /// </summary>
    readonly double[] serviceSamples = new double[8192];
    /// <summary>
    /// Without a -heist-smoke mode this returns before running is set, so Update stays idle and
    /// nothing is subscribed.
    /// </summary>
    async void Start() {
      arguments = System.Environment.GetCommandLineArgs();
      mode = Argument("-heist-smoke");
      if (string.IsNullOrEmpty(mode)) return;
      Application.SetStackTraceLogType(UnityEngine.LogType.Warning, StackTraceLogType.None);
      // Measure the actual world and networking loops without monitor vsync
      // hiding scheduler gaps. This test-only rate is restored by quitting.
      QualitySettings.vSyncCount = 0;
      Application.targetFrameRate = 60;
      // An unparsable or absent value keeps the default duration.
      if (float.TryParse(Argument("-heist-seconds"), out var requested)) seconds = requested;
      Application.logMessageReceived += OnLog;
      // Checksums are logged only for this session's own runner game, so other games raise no
      // lines.
      QuantumCallback.Subscribe<CallbackChecksumComputed>(this, c => {
        if (Session.Runner is object && ReferenceEquals(c.Game, Session.Runner.Game))
          Debug.Log($"HEIST_CHECKSUM frame={c.Frame} value={c.Checksum}");
      });
      // Only verified reports on frames divisible by 120 are logged, which keeps profile output
      // sparse.
      if (Argument("-heist-profile") is object)
        QuantumCallback.Subscribe<Quantum.CallbackTaskProfilerReportGenerated>(this, c => { if (c.Report.IsVerified && (c.Report.Frame % 120) == 0) Debug.Log("HEIST_PROFILE " + JsonUtility.ToJson(c.Report)); });
      Session.TestInput = TickInput;
      Session.TestVersionSuffix = Argument("-heist-version");
      // The mode picks the flags: "solo" passes false first, "join" passes true for both, and any
      // other mode passes true then false.
      var connect = Session.Connect(mode != "solo", mode == "join", Argument("-heist-room"), "us");
      // A real Cancel press always goes through HeistSession.Leave. This hook
      // lets the native harness press Cancel shortly after connecting starts.
      if (Argument("-heist-cancel") is object) {
        // Leave runs while connect is still pending, and connect is awaited afterwards so the
        // cancelled attempt settles before the checks below.
        await System.Threading.Tasks.Task.Delay(50);
        await Session.Leave();
      }
      await connect;
      if (Argument("-heist-expect-reject") is object) {
        // The rejection test passes only when no runner or client remains and the session is no
        // longer busy; it quits with 0 on a pass and 5 otherwise.
        var rejected = Session.Runner is null && Session.Client is null && !Session.Busy;
        Debug.Log($"HEIST_REJECTION_TEST passed={rejected} status={Session.Status}");
        await Session.Leave();
        Application.Quit(rejected ? 0 : 5);
        return;
      }
      if (Session.Runner is null) { Debug.LogError("HEIST_SMOKE_FAIL connection"); Application.Quit(2); return; }
      Debug.Log("HEIST_ROOM " + Session.RoomCode);
      // Reproducible latency/loss stress. Both directions are delayed.
      if (int.TryParse(Argument("-heist-lag"), out var lag) && lag > 0 && Session.Client is object) {
        var peer = Session.Client.RealtimePeer;
        peer.NetworkSimulationSettings.IncomingLag = lag;
        peer.NetworkSimulationSettings.OutgoingLag = lag;
        peer.NetworkSimulationSettings.IncomingJitter = 15;
        peer.NetworkSimulationSettings.OutgoingJitter = 15;
        peer.NetworkSimulationSettings.IncomingLossPercentage = 2;
        peer.NetworkSimulationSettings.OutgoingLossPercentage = 2;
        peer.IsSimulationEnabled = true;
        Debug.Log($"HEIST_NETWORK_SIMULATION lag_each_way={lag} jitter=15 loss_each_way=2%");
      }
      started = Time.realtimeSinceStartup;
      running = true;
    }
    /// <summary>
    /// Scripted input derived purely from the tick. For example, tick 450 gives Move (0,-1) because
    /// 450/150%4 is 3, no sprint since 450/300 is odd, no sneak, and no jump since 450%180 is 90.
    /// When a survivor view exists it then aims at the nearest living zombie.
    /// </summary>
    Quantum.Input TickInput(int tick) {
      var input = new Quantum.Input { Move = (tick / 150 % 4) switch { 0 => new FPVector2(1, 0), 1 => new FPVector2(0, 1), 2 => new FPVector2(-1, 0), _ => new FPVector2(0, -1) }, Sprint = (tick / 300 % 2) == 0, Sneak = (tick / 600 % 2) == 1, Jump = tick % 180 < 18 };
      var frame = Session.Runner?.Game.Frames.Verified;
      if (frame is object && Session.LocalView != null && frame.Has<HeistSurvivor>(Session.LocalView.EntityRef)) {
        var origin = frame.Get<Transform3D>(Session.LocalView.EntityRef).Position + FPVector3.Up;
        var zombies = frame.Filter<HeistZombie, Transform3D>();
        // Starting at FP.MaxValue lets the first living zombie win, and only a strictly closer one
        // replaces it afterwards.
        var nearest = FP.MaxValue;
        while (zombies.Next(out _, out var zombie, out var pose)) {
          // The aim runs from one unit above the survivor to 1.45 units above the zombie.
          var toTarget = pose.Position + FPVector3.Up * FP.FromFloat_UNSAFE(1.45f) - origin;
          if (zombie.Health <= 0 || toTarget.SqrMagnitude >= nearest) continue;
          nearest = toTarget.SqrMagnitude;
          input.AimOrigin = origin;
          input.AimDirection = toTarget.Normalized;
          input.Aim = true;
          // Fires in 6 of every 12 ticks, and aiming cancels sprint and sneak.
          input.Fire = tick % 12 < 6;
          input.Sprint = input.Sneak = false;
        }
      }
      return input;
    }
    void OnLog(string message, string trace, UnityEngine.LogType type) { if (type == UnityEngine.LogType.Error || type == UnityEngine.LogType.Exception || type == UnityEngine.LogType.Assert) ++errors; }
    void Update() {
      if (!running || ending) return;
      var elapsed = Time.realtimeSinceStartup - started;
      // The animation check runs once, 5 seconds into the run.
      if (!animationsChecked && elapsed > 5 && Argument("-heist-check-animations") is object) {
        animationsChecked = true;
        CheckBoardingAnimations();
      }
      // The first 5 seconds are skipped as warm-up before service times are sampled.
      if (elapsed > 5 && sampleCount < serviceSamples.Length) serviceSamples[sampleCount++] = Session.LastServiceMilliseconds;
      if (!screenshot && elapsed > 10 && Argument("-heist-screenshot") is { } shotPath) { screenshot = true; CaptureCamera(shotPath); }
      var f = Session.Runner?.Game.Frames.Verified;
      // Reports fire each time the verified frame advances at least 120 frames past the last
      // report.
      if (f is object && f.Number >= lastReport + 120) {
        lastReport = f.Number;
        int players = 0; var raccoons = f.Filter<HeistRaccoon, Transform3D>();
        while (raccoons.Next(out var entity, out var r, out var transform)) {
          ++players; Debug.Log($"HEIST_PLAYER frame={f.Number} slot={(int)r.Player} position={transform.Position} jumps={r.JumpSequence} caught={r.Caught}");
          // A raccoon below Y -10 ends the run at once with exit code 3; setting ending stops
          // later Updates.
          if (transform.Position.Y.AsFloat < -10) { Debug.LogError("HEIST_SMOKE_FAIL fell through map"); ending = true; Application.Quit(3); return; }
        }
        Debug.Log($"HEIST_STATUS frame={f.Number} players={players} ping={Session.Ping} local_view={Session.LocalView != null}");
        if (f.TryGetSingleton<HeistHorde>(out var horde)) Debug.Log($"HEIST_HORDE frame={f.Number} wave={horde.Wave} phase={horde.Phase} alive={horde.Alive} pending={horde.ToSpawn} kills={horde.Kills}");
      }
      if (Time.realtimeSinceStartup - started < seconds) return;
      ending = true;
      if (Session.LocalView == null) ++errors;
      if (sampleCount > 0) {
        // Sorts only the filled prefix. With 1000 samples, the median is index 500, p95 index 950
        // and max index 999.
        Array.Sort(serviceSamples, 0, sampleCount);
        int median = sampleCount / 2;
        int tail = (int)(sampleCount * 0.95);
        Debug.Log($"HEIST_SERVICE_MS samples={sampleCount} median={serviceSamples[median]:F3} p95={serviceSamples[tail]:F3} max={serviceSamples[sampleCount - 1]:F3}");
      }
      Debug.Log($"HEIST_SMOKE_RESULT mode={mode} errors={errors} verified={(f is object ? f.Number : 0)}");
      Finish();
    }
    /// <summary>
    /// With -heist-noquit the app stays open after leaving; otherwise it quits with 0 when no
    /// errors were counted, else 4.
    /// </summary>
    async void Finish() { await Session.Leave(); if (Argument("-heist-noquit") is null) Application.Quit(errors == 0 ? 0 : 4); }
    /// <summary>
    /// Returns the token after the flag, "true" if the flag is the last argument, or null if
    /// absent, so presence-only flags are tested with "is object".
    /// </summary>
    string Argument(string name) { var index = Array.IndexOf(arguments, name); return index < 0 ? null : index + 1 < arguments.Length ? arguments[index + 1] : "true"; }

    /// <summary>
    /// Renders the local follow camera once through a URP single-camera request into a 1280x720
    /// temporary target, then reads it back and saves a PNG. The finally block restores the
    /// previous active target and frees the texture and target even if a step throws.
    /// </summary>
    void CaptureCamera(string path) {
      var camera = Session.LocalView.FollowCamera.GetComponent<Camera>();
      var target = RenderTexture.GetTemporary(1280, 720, 24, RenderTextureFormat.ARGB32);
      var previous = RenderTexture.active;
      Texture2D shot = null;
      try {
        var request = new UniversalRenderPipeline.SingleCameraRequest { destination = target };
        RenderPipeline.SubmitRenderRequest(camera, request);
        // ReadPixels reads from the active render texture, so the target must be made active
        // first.
        RenderTexture.active = target;
        shot = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
        shot.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
        shot.Apply();
        File.WriteAllBytes(path, shot.EncodeToPNG());
        Debug.Log($"HEIST_CAPTURE camera={camera.enabled} position={camera.transform.position} player={Session.LocalView.Motor.transform.position}");
      } finally {
        RenderTexture.active = previous;
        if (shot != null) Destroy(shot);
        RenderTexture.ReleaseTemporary(target);
      }
    }

    bool animationsChecked;
    /// <summary>
    /// For each vehicle with a boarding rig, this samples a hidden copy of the driver: the idle
    /// pose at time 0, then the walk clip at a quarter of its length. At least one bone must move
    /// more than 0.001 units (squared 0.000001) or turn more than 0.5 degrees, both with the copy
    /// inactive and active. Failures are logged per vehicle, and an error is logged if no vehicle
    /// passes.
    /// </summary>
    void CheckBoardingAnimations() {
      int checked_ = 0;
      foreach (var vehicle in Session.VehicleViews) {
        var boarding = vehicle.Boarding;
        if (boarding == null) continue;
        GameObject copy = null;
        try {
          // Sample a disposable copy instead of the live rig. The runtime
          // instance must keep its driver seated and clean for gameplay.
          boarding.RestoreDriver();
          copy = Instantiate(boarding.DriverRoot.gameObject);
          foreach (var renderer in copy.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
          var animator = copy.GetComponent<Animator>();
          // The Animator must be disabled, because the clips are sampled by hand, and root motion
          // must be off.
          if (animator == null || animator.enabled || animator.applyRootMotion) throw new InvalidOperationException("Driver must have a manually sampled Animator with root motion disabled.");
          var bones = copy.GetComponentInChildren<SkinnedMeshRenderer>(true).bones;
          var restPosition = new Vector3[bones.Length];
          var restRotation = new Quaternion[bones.Length];
          // Rest poses are captured again for each state, so each check compares walk against idle
          // within the same active state.
          foreach (var active in new[] { false, true }) {
            copy.SetActive(active);
            boarding.IdleClip.SampleAnimation(copy, 0);
            for (int i = 0; i < bones.Length; ++i) {
              restPosition[i] = bones[i].localPosition;
              restRotation[i] = bones[i].localRotation;
            }
            boarding.WalkClip.SampleAnimation(copy, boarding.WalkClip.length * 0.25f);
            bool animated = false;
            for (int i = 0; i < bones.Length; ++i)
              animated |= (bones[i].localPosition - restPosition[i]).sqrMagnitude > 0.000001f || Quaternion.Angle(bones[i].localRotation, restRotation[i]) > 0.5f;
            if (!animated) throw new InvalidOperationException("Driver clips did not change the rig pose (active=" + active + ").");
          }
          ++checked_;
        } catch (Exception e) {
          Debug.LogError("HEIST_ANIMATION_FAIL " + vehicle.name + ": " + e.Message);
        } finally {
          if (copy != null) Destroy(copy);
        }
      }
      if (checked_ == 0) Debug.LogError("HEIST_ANIMATION_FAIL no vehicle drivers checked");
      Debug.Log("HEIST_ANIMATION_RESULT checked=" + checked_);
    }

    /// <summary>
    /// Drops the log hook and every Quantum callback registered with this component as listener.
    /// </summary>
    void OnDestroy() { Application.logMessageReceived -= OnLog; QuantumCallback.UnsubscribeListener(this); }
  }
}
