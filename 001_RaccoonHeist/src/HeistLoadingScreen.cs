/*
 * Shows a full-screen IMGUI loading overlay and drives its progress bar. Loading code calls Report
 * or PrepareAudioAsync to raise a target fraction. Update eases the displayed value toward that
 * target and rotates tips on unscaled time, and OnGUI draws everything from that state.
 * RevealAsync is called last: it pushes the target to 1, waits for the bar to catch up, then fades
 * the opacity shared by every drawn element to zero. The portrait is a camera rendered into a
 * texture that Awake creates and OnDestroy releases.
 */
using UnityEngine;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace RaccoonHeist {
  // IMGUI progress screen drawn over the whole display. The portrait is the menu raccoon
  // rendered to a texture with its animation looping while loading runs.
  public sealed class HeistLoadingScreen : MonoBehaviour {
    public Camera PortraitCamera;
    public AudioListener Listener;
    public MenuActor Raccoon;
    public Font DisplayFont;
    /// <summary>
    /// These clips are loaded by PrepareAudioAsync in array order; null entries and streaming clips
    /// are skipped but still count toward progress.
    /// </summary>
    [Tooltip("Small, frequently used gameplay sounds. Music remains streamed by the music player.")]
    public AudioClip[] PreloadAudio = Array.Empty<AudioClip>();
    [TextArea] public string[] Tips = {
      "Stay close to your crew. A nearby teammate can revive you when you go down.",
      "Use the break between waves to reload, buy ammunition and regroup.",
      "Keep moving. Getting surrounded makes even a small group of zombies dangerous.",
      "A weapon rack can refill ammunition for a gun you already own.",
      "Watch your reserves. Ammo pickups can help keep both of your weapons supplied."
    };
    /// <summary>
    /// Never below 3 seconds, because the attribute limits the inspector value and Update also
    /// applies Mathf.Max(3, TipSeconds).
    /// </summary>
    [Min(3)] public float TipSeconds = 7;

    /// <summary>
    /// Created in Awake only when both references are set; OnGUI draws nothing while it is null.
    /// </summary>
    RenderTexture portrait;
    GUIStyle title, detail, tip, caption, percentage;
    /// <summary>
    /// opacity multiplies every drawn colour, target is the highest reported fraction, and shown
    /// trails it at 0.65 per second, so filling from 0 to 1 takes about 1.5 seconds.
    /// </summary>
    float opacity = 1, target, shown;
    float tipTime;
    int tipIndex;
    string status = "Preparing your run…";

    /// <summary>
    /// Exposes the eased value rather than the target, so it reaches 1 only after the bar has
    /// visibly filled.
    /// </summary>
    public float Progress => shown;

    void Awake() {
      // Without either reference the component disables itself, so Update and OnGUI never run.
      if (PortraitCamera == null || Raccoon == null) {
        Debug.LogError("Loading screen needs its portrait camera and running raccoon.", this);
        enabled = false;
        return;
      }
      // 960 by 600 has the same 1.6 aspect as the 640 by 400 rect it is drawn into, and the 24-bit
      // depth buffer is needed for the 3D portrait.
      portrait = new RenderTexture(960, 600, 24) {
        name = "Loading raccoon",
        hideFlags = HideFlags.HideAndDontSave
      };
      portrait.Create();
      PortraitCamera.targetTexture = portrait;
      PortraitCamera.aspect = 640f / 400f;
      // Makes the raccoon advance its clip every frame instead of holding one pose.
      Raccoon.LoopAnimation = true;
      // Picks a random starting tip; with no tips the index stays 0 and no tip is drawn.
      tipIndex = Tips.Length == 0 ? 0 : UnityEngine.Random.Range(0, Tips.Length);
    }

    void Update() {
      // Unscaled time keeps the bar and tips moving even if Time.timeScale is zero during loading.
      shown = Mathf.MoveTowards(shown, target, Time.unscaledDeltaTime * 0.65f);
      tipTime += Time.unscaledDeltaTime;
      if (tipTime >= Mathf.Max(3, TipSeconds) && Tips.Length != 0) {
        tipTime = 0;
        // Wraps around, so with five tips index 4 advances to 0.
        tipIndex = (tipIndex + 1) % Tips.Length;
      }
    }

    public void Report(float progress, string message) {
      // Progress only grows: Report(0.5) followed by Report(0.3) leaves the target at 0.5, and
      // values outside 0..1 are clamped first. A null or empty message keeps the previous status.
      target = Mathf.Max(target, Mathf.Clamp01(progress));
      if (!string.IsNullOrEmpty(message)) status = message;
    }

    /// <summary>
    /// Each non-streaming clip gets up to ten real-time seconds to leave the Loading state; after
    /// that, or if loading failed, the clip is passed over without an error. Cancellation throws
    /// OperationCanceledException between clips and between polls.
    /// </summary>
    public async Task PrepareAudioAsync(CancellationToken token, Action<float> progress) {
      // Only frequently-played gameplay sounds are requested here. Streamed clips are skipped.
      for (int i = 0; i < PreloadAudio.Length; i++) {
        token.ThrowIfCancellationRequested();
        AudioClip clip = PreloadAudio[i];
        if (clip != null && clip.loadType != AudioClipLoadType.Streaming) {
          if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
          double deadline = Time.realtimeSinceStartupAsDouble + 10;
          // Task.Yield lets Unity keep running frames while the load state is polled.
          while (clip.loadState == AudioDataLoadState.Loading
                 && Time.realtimeSinceStartupAsDouble < deadline) {
            token.ThrowIfCancellationRequested();
            await Task.Yield();
          }
        }
        // With four clips the callback sees 0.25, 0.5, 0.75 and 1; an empty array skips the loop,
        // so only the final 1 is reported.
        progress?.Invoke((i + 1f) / PreloadAudio.Length);
        await Task.Yield();
      }
      progress?.Invoke(1);
    }

    public async Task RevealAsync(CancellationToken token) {
      Report(1, "Ready");
      // Depends on Update moving shown up to 1; this loop only polls once per yield.
      while (shown < 1) {
        token.ThrowIfCancellationRequested();
        await Task.Yield();
      }
      // Wait two more frames before fading out.
      int readyFrame = Time.frameCount + 2;
      while (Time.frameCount < readyFrame) {
        token.ThrowIfCancellationRequested();
        await Task.Yield();
      }
      // The fade runs on real time for 0.35 seconds: at 0.175 s SmoothStep gives 0.5, so opacity
      // is 0.5, and from 0.35 s on opacity is exactly 0, which ends the loop.
      double began = Time.realtimeSinceStartupAsDouble;
      while (opacity > 0) {
        token.ThrowIfCancellationRequested();
        float t = (float)(Time.realtimeSinceStartupAsDouble - began);
        opacity = 1 - Mathf.SmoothStep(0, 1, t / 0.35f);
        await Task.Yield();
      }
    }

    void OnGUI() {
      if (portrait == null) return;
      // Styles are built lazily because GUI.skin can only be read inside OnGUI; checking title
      // covers all five styles.
      if (title == null) {
        title = new GUIStyle(GUI.skin.label) { font = DisplayFont, fontSize = 46, alignment = TextAnchor.MiddleCenter };
        title.normal.textColor = new Color(0.96f, 0.94f, 0.90f);
        detail = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
        detail.normal.textColor = new Color(0.57f, 0.59f, 0.62f);
        tip = new GUIStyle(GUI.skin.label) { fontSize = 18, wordWrap = true };
        tip.normal.textColor = new Color(0.79f, 0.80f, 0.82f);
        caption = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold };
        caption.normal.textColor = new Color(1, 0.78f, 0.36f);
        percentage = new GUIStyle(detail) { alignment = TextAnchor.MiddleRight, fontSize = 15 };
      }
      // Saves the matrix, colour and depth so the overlay's changes do not leak into other OnGUI
      // code; all three are restored at the end.
      Matrix4x4 matrix = GUI.matrix;
      Color color = GUI.color;
      int depth = GUI.depth;
      GUI.depth = -10000;
      // Scales a 1600 by 900 layout to fit the screen. For example, 1920 by 1080 gives scale 1.2,
      // w 1600 and h 900, while 3840 by 1080 also gives 1.2 but w 3200, so edge-anchored elements
      // spread apart. The 0.1 floor keeps the division defined on a zero-sized screen.
      float scale = Mathf.Max(0.1f, Mathf.Min(Screen.width / 1600f, Screen.height / 900f));
      GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
      float w = Screen.width / scale, h = Screen.height / scale;

      GUI.color = new Color(0, 0, 0, opacity);
      GUI.DrawTexture(new Rect(0, 0, w, h), Texture2D.whiteTexture);
      GUI.color = new Color(1, 1, 1, opacity);
      // The portrait is centred horizontally with its middle at 43 % of the height; the title and
      // status lines below it use the same anchor.
      GUI.DrawTexture(new Rect((w - 640) * 0.5f, h * 0.43f - 200, 640, 400), portrait, ScaleMode.ScaleToFit, true);
      GUI.Label(new Rect(60, h * 0.43f + 180, w - 120, 62), "LOADING", title);
      GUI.Label(new Rect(60, h * 0.43f + 239, w - 120, 28), status, detail);
      GUI.Label(new Rect(72, h - 160, 300, 24), "SURVIVAL TIP", caption);
      // The modulo guards against Tips shrinking after tipIndex was chosen.
      if (Tips.Length != 0) GUI.Label(new Rect(72, h - 130, w - 220, 54), Tips[tipIndex % Tips.Length], tip);
      // Flooring shows 100% only when shown is exactly 1, so 0.999 reads 99%.
      GUI.Label(new Rect(w - 160, h - 90, 88, 28), Mathf.FloorToInt(shown * 100) + "%", percentage);
      GUI.color = new Color(0.13f, 0.14f, 0.16f, opacity);
      // Draws the dark full-width track first, then the amber fill over it, scaled by shown.
      GUI.DrawTexture(new Rect(72, h - 52, w - 144, 5), Texture2D.whiteTexture);
      GUI.color = new Color(1, 0.78f, 0.36f, opacity);
      GUI.DrawTexture(new Rect(72, h - 52, (w - 144) * shown, 5), Texture2D.whiteTexture);
      GUI.color = color;
      GUI.matrix = matrix;
      GUI.depth = depth;
    }

    void OnDestroy() {
      // Detaches the camera before the texture it renders into is released.
      if (PortraitCamera != null) PortraitCamera.targetTexture = null;
      if (portrait != null) { portrait.Release(); Destroy(portrait); }
    }
  }
}
