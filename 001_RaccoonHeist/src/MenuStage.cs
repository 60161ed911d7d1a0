/*
 * Drives the main menu camera: it orbits or sweeps around Focus while the lobby is hidden and
 * hands the camera to the lobby's fixed pose when it shows. ShowLobby requests a switch, and in
 * play mode AdvanceTransition runs it over TransitionDuration. The camera eases forward, the
 * presentation swaps at the midpoint, then the camera pulls back, while TransitionOpacity rises to
 * 1 and returns to 0. Crew calls are forwarded to both this stage's actors and the lobby. In edit
 * mode the camera holds at time 0 unless PreviewOrbit is set.
 */
using UnityEngine;

namespace RaccoonHeist {
  [ExecuteAlways, DisallowMultipleComponent]
  public sealed class MenuStage : MonoBehaviour {
    public Camera Camera;
    public Transform Focus;
    public Transform CastRoot;
    public GameObject[] ZombiePrefabs;
    public ZombieAnimationSet ZombieAnimations;
    public GameObject RaccoonPrefab;
    public MenuAtmosphere Atmosphere;
    public MenuLobbyStage Lobby;
    public MenuActor[] Crew = new MenuActor[4];
    [Range(0.4f,3)] public float TransitionDuration = 1.2f;
    [Min(1)] public float Distance = 8;
    [Range(-10,80)] public float Elevation = 14;
    [Range(15,85)] public float FieldOfView = 42;
    [Range(-180,180)] public float Heading = 10;
    [Range(-30,30)] public float OrbitSpeed = 2;
    [Range(-0.5f,0.5f), Tooltip("Positive values keep the focal point to the right of the menu buttons.")]
    public float CompositionOffset = 0.17f;
    [Range(0,180), Tooltip("Zero makes a full orbit. A positive value sweeps this many degrees either side of Heading.")]
    public float OrbitArc;
    [HideInInspector] public bool PreviewOrbit;

    /// <summary>
    /// elapsed advances only while the lobby is hidden, so the orbit resumes where it stopped.
    /// </summary>
    float elapsed, transitionTime;
    bool lobbyVisible, requestedLobby, transitioning;
    Vector3 departurePosition;
    Quaternion departureRotation;
    float departureFov;
    public bool LobbyVisible => lobbyVisible;
    public bool Transitioning => transitioning;
    public float TransitionOpacity { get; private set; }

    void OnEnable() {
      elapsed = 0;
      transitioning = requestedLobby = false;
      TransitionOpacity = 0;
      SetPresentation(false);
      PresentCamera(0);
    }

    void LateUpdate() {
      if (Application.isPlaying) {
        // Unscaled time keeps the orbit and the transition running even when Time.timeScale is 0.
        if (!lobbyVisible) elapsed += Time.unscaledDeltaTime;
        if (transitioning) AdvanceTransition(Time.unscaledDeltaTime);
        else PresentCamera(elapsed);
      }
      else if (!PreviewOrbit || lobbyVisible) PresentCamera(0);
    }

    public void PresentCamera(float seconds) {
      if (Camera == null || Focus == null) return;
      if (lobbyVisible && Lobby != null) {
        Lobby.PresentCamera(Camera);
        return;
      }
      var angle = OrbitSpeed * seconds;
      // With OrbitArc 0 the heading grows without bound, so speed 2 turns 90° in 45 s; with an arc
      // it swings ±OrbitArc around Heading, and since the angle is read as degrees, one cycle
      // takes 360/OrbitSpeed seconds.
      var aim = Heading + (OrbitArc > 0 ? Mathf.Sin(angle * Mathf.Deg2Rad) * OrbitArc : angle);
      var rotation = Quaternion.Euler(Elevation,aim,0);
      Camera.transform.position = Focus.position - rotation * Vector3.forward * Mathf.Max(1,Distance);
      // The extra yaw is atan(CompositionOffset), about 9.6° for 0.17, which moves Focus
      // off-centre on screen.
      Camera.transform.rotation = rotation * Quaternion.Euler(0,-Mathf.Atan(CompositionOffset) * Mathf.Rad2Deg,0);
      Camera.fieldOfView = FieldOfView;
      Camera.lensShift = Vector2.zero;
    }

    public void ShowCrew(int count) {
      for (var i = 0; i < Crew.Length; i++)
        if (Crew[i] != null) Crew[i].gameObject.SetActive(i < Mathf.Clamp(count,1,4));
      Lobby?.ShowCrew(count);
    }

    public void PresentCrew(int slot,int color,bool clean,bool occupied,bool ready,int primary = 0,int secondary = 0) {
      if (slot >= 0 && slot < Crew.Length) Crew[slot]?.ApplyAppearance(color,clean,primary,secondary);
      Lobby?.PresentPlayer(slot,color,clean,occupied,ready,primary,secondary);
    }

    public void ShowLobby(bool visible,bool immediate = false) {
      visible &= Lobby != null;
      // A repeat request for the view already shown or already in transit is ignored unless
      // immediate.
      if (!immediate && requestedLobby == visible && (transitioning || lobbyVisible == visible)) return;
      requestedLobby = visible;
      // In edit mode, on request, or without a camera, the switch snaps with no fade.
      if (!Application.isPlaying || immediate || Camera == null) {
        transitioning = false;
        TransitionOpacity = 0;
        SetPresentation(visible);
        PresentCamera(elapsed);
        return;
      }
      // The departure pose is whatever the camera shows now, so a request made mid-transition
      // starts from the current pose.
      departurePosition = Camera.transform.position;
      departureRotation = Camera.transform.rotation;
      departureFov = Camera.fieldOfView;
      transitionTime = 0;
      transitioning = true;
    }

    void AdvanceTransition(float dt) {
      transitionTime += dt;
      // Duration is floored at 0.4 s.
      var progress = Mathf.Clamp01(transitionTime / Mathf.Max(0.4f,TransitionDuration));
      // The view switches at the midpoint. For the first half of the
      // crossfade the camera eases forward; the rest pulls back into the new view.
      TransitionOpacity = progress < 0.5f
        ? Mathf.SmoothStep(0,1,Mathf.Clamp01(progress / 0.43f))
        : 1 - Mathf.SmoothStep(0,1,Mathf.Clamp01((progress - 0.57f) / 0.43f));

      // Opacity reaches 1 at progress 0.43, holds until 0.57, and returns to 0 at 1; meanwhile the
      // camera moves up to 0.25 forward along its departure heading.
      if (progress < 0.5f) {
        Camera.transform.SetPositionAndRotation(departurePosition + departureRotation * Vector3.forward * (0.25f * TransitionOpacity),departureRotation);
        Camera.fieldOfView = departureFov;
      } else {
        // The swap happens on the first frame past the midpoint and only once, since lobbyVisible
        // then matches the request.
        if (lobbyVisible != requestedLobby) SetPresentation(requestedLobby);
        PresentCamera(elapsed);
        // The camera starts up to 0.3 behind the new pose and settles as opacity falls.
        Camera.transform.position -= Camera.transform.forward * (0.3f * TransitionOpacity);
      }
      if (progress >= 1) {
        transitioning = false;
        TransitionOpacity = 0;
      }
    }

    void SetPresentation(bool lobby) {
      lobbyVisible = lobby;
      if (CastRoot != null) CastRoot.gameObject.SetActive(!lobby);
      Lobby?.SetVisible(lobby);
      Atmosphere?.SetInterior(lobby);
    }

    /// <summary>
    /// Resetting to the cast view means re-enabling starts outside the lobby with no transition
    /// pending.
    /// </summary>
    void OnDisable() {
      transitioning = requestedLobby = false;
      TransitionOpacity = 0;
      SetPresentation(false);
    }
  }
}
