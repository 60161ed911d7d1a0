/*
 * Runs the main menu as an immediate-mode GUI state machine over the Page enum. It stores name,
 * colours and display options in PlayerPrefs and mirrors the party lobby onto a 3D stage. Each
 * frame, Update polls the party, flushes debounced profile edits and starts loading when the lobby
 * phase asks for it. Loading goes LoadGame → PrepareGame (loading scene, gameplay scene added,
 * session and audio warm-up) → StartSession, which hands the lobby's realtime client to the
 * session, waits for the local player and nearby scenery, then unloads the loading scene.
 * ReturnToMenu reverses this and destroys the object. The loading, prepared, starting, running,
 * returning and quitting flags decide which step may run.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Photon.Realtime;
using Quantum;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using RaccoonHeist.Comic;

namespace RaccoonHeist {
/// <summary>Single-screen main menu: multiplayer lobby → in-scene appearance select → run.</summary>
public sealed class HeistFrontend : MonoBehaviour {
	public PhotonServerSettings ServerSettings;
	public HeistWorld World;
	public MenuStage Stage;
	public HeistMusicScene Music;
	public Font DisplayFont;
	/// <summary>
	/// These paths go both to LoadSceneAsync and to GetSceneByPath, so each must be the full asset
	/// path that the later lookup matches.
	/// </summary>
	public string GameplayScene = "Assets/Scenes/ShopCoop.unity";
	public string MenuScene = "Assets/Scenes/MainMenu.unity";
	public string LoadingScene = "Assets/Scenes/Loading.unity";
	public HeistPartyLobby Party { get { return party; } }
	public string Status { get { return status; } }

	/// <summary>
	/// Quit is a confirmation page and Appearance is the colour editor; Settings and Appearance
	/// return to whatever page opened them.
	/// </summary>
	enum Page { Home, Play, Multiplayer, Lobby, Settings, Controller, Quit, Appearance }

	readonly HeistPartyLobby party = new HeistPartyLobby();
	readonly HeistControllerMenu navigation = new HeistControllerMenu();
	readonly HeistColorPicker colorPicker = new HeistColorPicker();
	Page page;
	/// <summary>
	/// Return targets for Back; ChangePage also reads them to keep the lobby backdrop when
	/// Settings, Controller or Appearance was opened from the Lobby page.
	/// </summary>
	Page previousSettings;
	Page previousAppearance;
	string joinCode = "";
	string nickname;
	/// <summary>
	/// color is a preset index clamped to 0–7 when read; primaryColor and secondaryColor hold
	/// values made by HeistAppearance.Pack; colorChannel 0 edits the primary colour and 1 the
	/// secondary.
	/// </summary>
	int color, primaryColor, secondaryColor, colorChannel;
	string status = "";
	int frameLimit;
	/// <summary>
	/// Cycled by the frame-limit button. A saved value not in this list gives IndexOf −1, so the
	/// next press lands on index 0 (60 FPS).
	/// </summary>
	readonly int[] limits = { 60, 90, 120, 144, 165, 240, -1 };
	bool clean;
	bool loading;
	bool prepared;
	bool running;
	/// <summary>
	/// Guards StartSession against re-entry, because Update keeps calling it every frame while its
	/// conditions hold.
	/// </summary>
	bool starting;
	bool returning;
	bool quitting;
	/// <summary>
	/// Set by ProfileChanged and cleared when the profile is pushed to the party; while set, the
	/// ready button is disabled.
	/// </summary>
	bool profileDirty;
	bool clearFocus;
	/// <summary>
	/// All in unscaled time: profileAt is when a pending profile edit is sent, castAt is the next
	/// stage refresh, loadingAt is the start of the current loading phase for the watchdog.
	/// </summary>
	float profileAt, castAt, loadingAt;
	HeistControllerSettings controller;
	RaccoonHeist.Comic.ComicGui controllerGui;
	Vector2 controllerScroll;
	HeistSession session;
	/// <summary>
	/// lifetime is cancelled on quit or destroy; loadingCancellation is linked to it, so either
	/// source stops an in-flight load.
	/// </summary>
	CancellationTokenSource lifetime;
	CancellationTokenSource loadingCancellation;
	/// <summary>
	/// Kept so ReturnToMenu can wait for a half-finished preparation before tearing the session
	/// down.
	/// </summary>
	Task preparation;
	HeistLoadingScreen loadingScreen;
	GUIStyle title, lobbyTitle, subtitle, body, small, button, primary, field, crewName, pedestalName;
	Texture2D fade, buttonFill, buttonHover;
	static readonly Color Gold = new Color(1, .78f, .36f);

	void Awake() {
		lifetime = new CancellationTokenSource();
		// With this flag the menu is skipped: the component disables itself and the gameplay scene
		// loads directly, so none of the fields below are set.
		if (Environment.GetCommandLineArgs().Contains("-heist-smoke")) {
			enabled = false;
			SceneManager.LoadScene(GameplayScene);
			return;
		}
		// Keeps Update running while the window is unfocused, so the party keeps ticking.
		Application.runInBackground = true;
		nickname = HeistAppearance.SafeName(PlayerPrefs.GetString("Heist.Nickname", "Raccoon"));
		color = Mathf.Clamp(PlayerPrefs.GetInt("Heist.Color", 0), 0, 7);
		primaryColor = HeistAppearance.ValidateColor(PlayerPrefs.GetInt("Heist.PrimaryColor", 0));
		secondaryColor = HeistAppearance.ValidateColor(PlayerPrefs.GetInt("Heist.SecondaryColor", 0));
		clean = PlayerPrefs.GetInt("Heist.CleanSkin", 0) != 0;
		frameLimit = PlayerPrefs.GetInt("Heist.FrameRate", 60);
		AudioListener.volume = PlayerPrefs.GetFloat("Heist.Volume", 1);
		// Unity ignores targetFrameRate while vSync is on, so vSync must be turned off for the
		// saved limit to apply.
		QualitySettings.vSyncCount = 0;
		Application.targetFrameRate = frameLimit;
		controller = HeistControllerSettings.Load();
		Cursor.lockState = CursorLockMode.None;
		Cursor.visible = true;
		// Before any lobby exists, the stage shows a single raccoon with the local appearance.
		if (Stage != null) { Stage.ShowCrew(1); Stage.PresentCrew(0, color, clean, true, false, primaryColor, secondaryColor); }
	}

	void Update() {
		if (returning || quitting) return;
		// Once starting, the session owns the client taken from the party, so the party is no
		// longer ticked.
		if (!starting && !running) party.Tick();
		if (running) {
			// Quantum shows scores, then destroys its runner after the final frame.
			if (session == null || (!session.Busy && session.Runner == null))
				ReturnToMenu(session != null ? session.Status : "You left the heist.");
			return;
		}
		// While backing out and disconnecting, the cancelled connection reports an expected error.
		if (!starting && party.Error != null && !party.Busy) {
			// An error surfaces only after the party stops being busy; during loading it aborts
			// straight back to the menu.
			status = party.Error;
			if (loading) { ReturnToMenu(status); return; }
		}
		navigation.Update();
		if (Keyboard.current?.escapeKey.wasPressedThisFrame == true || Gamepad.current?.buttonEast.wasPressedThisFrame == true) Back();
		// Debounced flush: it waits 0.3 s after the last edit and until the party is idle, then
		// sends and saves once.
		if (profileDirty && Time.unscaledTime >= profileAt && !party.Busy) {
			profileDirty = false;
			party.SetProfile(nickname, color, clean, primaryColor, secondaryColor);
			SaveProfile();
		}
		// Loading begins when the lobby enters its loading phase, or when a run is already playing
		// and this player has readied to join it late; LoadGame's own flag stops repeats.
		if (!loading && party.Connected && (party.Phase == "loading" || (party.Phase == "playing" && party.LocalReady))) LoadGame(true);
		// After local preparation, the session starts only once the lobby reports the run as
		// playing, which is when the crew has finished loading.
		if (loading && prepared && !starting && session != null && party.Phase == "playing") _ = StartSession(true);
		// Watchdog: 240 s to prepare, then 90 s to wait for the crew; loadingAt is reset when
		// preparation ends, so a load prepared at t=100 that never sees "playing" aborts after
		// t=190.
		if (loading && !starting && Time.unscaledTime - loadingAt > (prepared ? 90 : 240))
			ReturnToMenu("The crew could not finish loading. Please create a new lobby.");
		// Cast the replicated lobby, preview your local colors, or recall the saved presets.
		if (Stage != null && Time.unscaledTime >= castAt) {
			// Refreshes five times a second rather than every frame.
			castAt = Time.unscaledTime + .2f;
			var crew = party.Players;
			Stage.ShowCrew(crew.Length == 0 ? 1 : crew.Length);
			for (int i = 0; i < Stage.Crew.Length; i++) {
				var player = i < crew.Length ? crew[i] : null;
				// Remote slots show replicated appearance; the local slot, and slot 0 of an empty
				// lobby, use the local fields so edits preview before they replicate.
				bool remote = player != null && player != party.Client?.LocalPlayer;
				Stage.PresentCrew(i, remote ? HeistPartyLobby.Color(player) : color,
					remote ? HeistPartyLobby.Clean(player) : clean,
					i < crew.Length || (crew.Length == 0 && i == 0),
					i < crew.Length && HeistPartyLobby.Ready(player), remote ? HeistPartyLobby.Primary(player) : primaryColor, remote ? HeistPartyLobby.Secondary(player) : secondaryColor);
			}
		}
	}

	void SaveProfile() {
		// The name is cleaned again here because the text field can hold any input.
		PlayerPrefs.SetString("Heist.Nickname", HeistAppearance.SafeName(nickname));
		PlayerPrefs.SetInt("Heist.Color", color);
		PlayerPrefs.SetInt("Heist.CleanSkin", clean ? 1 : 0);
		PlayerPrefs.SetInt("Heist.PrimaryColor", primaryColor);
		PlayerPrefs.SetInt("Heist.SecondaryColor", secondaryColor);
		PlayerPrefs.Save();
	}

	void ChangePage(Page next) {
		page = next;
		// Resetting navigation and dropping keyboard focus on the next OnGUI keeps a highlighted
		// control from carrying over to the new page.
		navigation.Reset();
		clearFocus = true;
		// previousAppearance and previousSettings must already hold the opener, as OpenColors and
		// the Home page's Settings button set them, for the backdrop choice to be right.
		Stage?.ShowLobby(next == Page.Multiplayer || next == Page.Lobby ||
			(next == Page.Appearance && previousAppearance == Page.Lobby) ||
			((next == Page.Settings || next == Page.Controller) && previousSettings == Page.Lobby), false);
	}

	void Back() {
		// Ignored during loading and stage transitions; while a connection is in progress, back
		// cancels it instead of navigating.
		if (loading || (Stage != null && Stage.Transitioning)) return;
		if (party.Busy) { party.Cancel(); return; }
		switch (page) {
			case Page.Home: ChangePage(Page.Quit); break;
			case Page.Lobby: _ = LeaveLobby(); break;
			// Leaving the controller editor or the colour editor persists its edits before the
			// page changes.
			case Page.Controller: controller.Save(); ChangePage(Page.Settings); break;
			case Page.Settings: ChangePage(previousSettings); break;
			case Page.Multiplayer: ChangePage(Page.Play); break;
			case Page.Appearance: SaveProfile(); ChangePage(previousAppearance); break;
			default: ChangePage(Page.Home); break;
		}
	}

	async Task OpenParty(bool join) {
		// SaveProfile runs first so the profile in PlayerPrefs matches what the party is opened
		// with.
		if (party.Busy) return;
		SaveProfile();
		status = "Connecting to your crew…";
		await party.Open(ServerSettings, World != null ? World.ContentVersion : null,
			join ? joinCode : null, nickname, color, clean, primaryColor, secondaryColor);
		// After the await, the component may have been destroyed (Unity's null check) or the app
		// may be shutting down; the room just opened is then left again.
		if (this == null || lifetime.IsCancellationRequested) { await party.Leave(); return; }
		status = party.Error ?? "Choose your look, then ready up. The leader launches when everyone is ready.";
		// On failure the page stays put and the status line shows the party's error.
		if (party.Connected) ChangePage(Page.Lobby);
	}

	async Task LeaveLobby() {
		await party.Leave();
		// The object may have been destroyed while leaving, so nothing else is touched.
		if (this == null) return;
		status = "You left the lobby.";
		ChangePage(Page.Multiplayer);
	}

	async Task LoadGame(bool online) {
		// The flag is set before the first await, so Update's repeated calls return at once.
		if (loading) return;
		loading = true;
		loadingAt = Time.unscaledTime;
		SaveProfile();
		status = online ? "Loading the world with your crew…" : "Loading your solo run…";
		// The loading scene opens in Single mode, which would otherwise destroy this object along
		// with the menu scene.
		DontDestroyOnLoad(gameObject);
		loadingCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
		var token = loadingCancellation.Token;
		try {
			preparation = PrepareGame(token);
			await preparation;
			// Preparation may finish even though cancellation was requested, so this check stops a
			// cancelled load from being marked prepared.
			token.ThrowIfCancellationRequested();
			prepared = true;
			loadingAt = Time.unscaledTime;
			if (online) {
				// Keep the visual loading screen, but keep Photon's client/run alive and
				// wait until every survivor finishes preparing instead of reconnecting offline.
				party.MarkLoaded();
				// In the online path, StartSession is triggered later by Update when the lobby
				// phase becomes "playing".
				ReportLoading(.94f, "Waiting for your crew…");
			} else await StartSession(false);
		} catch (OperationCanceledException) when (returning || quitting) {
		} catch (Exception e) {
			if (this != null && !quitting && !returning) await ReturnToMenu("Could not load the heist: " + e.Message);
		}
	}

	void ReportLoading(float progress, string message) {
		// Once returning or quitting, progress reports are dropped so they cannot overwrite the
		// exit message.
		if (returning || quitting) return;
		status = message;
		if (loadingScreen != null) loadingScreen.Report(progress, message);
	}

	async Task OpenLoadingScene(CancellationToken token) {
		var operation = SceneManager.LoadSceneAsync(LoadingScene, LoadSceneMode.Single);
		await operation;
		token.ThrowIfCancellationRequested();
		var opened = SceneManager.GetSceneByPath(LoadingScene);
		// Single() throws unless exactly one HeistLoadingScreen exists in the loading scene, which
		// sends LoadGame to its error path.
		loadingScreen = opened.GetRootGameObjects().SelectMany(x => x.GetComponentsInChildren<HeistLoadingScreen>(true)).Single();
		// Let Unity draw and process the first Loading frame before the main thread
		// starts preparing renderers or instantiates the playable level.
		int frame = Time.frameCount;
		// Yields until the frame counter moves past the one captured above, so at least one frame
		// renders.
		while (Time.frameCount <= frame) { token.ThrowIfCancellationRequested(); await Task.Yield(); }
	}

	async Task WatchLoad(AsyncOperation operation, float from, float to, string message, CancellationToken token) {
		// A null operation means Unity refused the load; it is turned into an error instead of a
		// null dereference.
		if (operation == null) throw new InvalidOperationException("Unity could not start loading.");
		while (!operation.isDone) {
			if (!token.IsCancellationRequested)
				ReportLoading(Mathf.Lerp(from, to, Mathf.Clamp01(operation.progress / .9f)), message);
			await Task.Yield();
		}
		token.ThrowIfCancellationRequested();
		ReportLoading(to, message);
	}

	/// <summary>
	/// Progress bands run 0–.08 unload, .08–.42 scene, .42–.88 session, .88–.94 audio; StartSession
	/// continues from .95.
	/// </summary>
	async Task PrepareGame(CancellationToken token) {
		// Keep the frontend alive beneath this scene so returning to the menu has no blank frame.
		await OpenLoadingScene(token);
		await WatchLoad(Resources.UnloadUnusedAssets(), 0, .08f, "Preparing your run…", token);
		await WatchLoad(SceneManager.LoadSceneAsync(GameplayScene, LoadSceneMode.Additive), .08f, .42f, "Loading the mall…", token);
		Scene scene = SceneManager.GetSceneByPath(GameplayScene);
		// Making the gameplay scene active puts objects created from here on into it rather than
		// into the loading scene.
		SceneManager.SetActiveScene(scene);
		// Exactly one HeistSession must exist in the gameplay scene; the profile is copied into it
		// before PrepareFrontendAsync runs.
		session = scene.GetRootGameObjects().SelectMany(x => x.GetComponentsInChildren<HeistSession>(true)).Single();
		if (loadingScreen.Listener != null) loadingScreen.Listener.enabled = false;
		session.FrontendOwnsMenu = true;
		session.SetLoadingPresentation(true);
		session.PlayerName = nickname;
		session.CleanRaccoonSkin = clean;
		session.RaccoonColor = color;
		session.PrimaryColor = primaryColor;
		session.SecondaryColor = secondaryColor;
		await session.PrepareFrontendAsync(token, (p, message) =>
			ReportLoading(Mathf.Lerp(.42f, .88f, p), message));
		await loadingScreen.PrepareAudioAsync(token, p =>
			ReportLoading(Mathf.Lerp(.88f, .94f, p), "Preparing sounds…"));
	}

	async Task StartSession(bool online) {
		// Returns early while already starting, and before PrepareGame has found a session.
		if (starting || session == null) return;
		starting = true;
		ReportLoading(.95f, online ? "Joining your crew…" : "Starting your run…");
		var startup = loadingCancellation.Token;
		try {
			// Taking the client moves ownership from the party to the session; Update stops
			// ticking the party once starting is set.
			RealtimeClient transferredClient = online ? party.TakeClient() : null;
			// This validation connection becomes the authoritative Quantum transport.
			if (online) await session.ConnectFromLobby(transferredClient);
			else await session.Connect(false, false, null, null);
			startup.ThrowIfCancellationRequested();
			// A missing runner means the connection failed, and the session's status carries the
			// reason into the menu message.
			if (session.Runner == null) throw new InvalidOperationException(session.Status);
			ReportLoading(.97f, "Getting you ready…");
			// Load/join already validated Quantum's context, so a fully created runner should
			// be enough to spawn. A short watchdog still protects against a stalled join.
			double deadline = Time.realtimeSinceStartupAsDouble + 30;
			while (session.LocalView == null) {
				startup.ThrowIfCancellationRequested();
				if (session.Runner == null || Time.realtimeSinceStartupAsDouble > deadline)
					throw new InvalidOperationException("Your player could not finish joining. Please try again.");
				await Task.Yield();
			}
			// Do not hide the loading screen until the immediate scenery is ready.
			if (session.Streaming != null) await session.Streaming.PrepareAsync(startup,
				p => ReportLoading(.97f + p * .02f, "Preparing nearby scenery…"));
			// Only the room's master client reopens the room to further joins, and only after its
			// own player has spawned and scenery is ready.
			if (transferredClient?.LocalPlayer.IsMasterClient == true) transferredClient.CurrentRoom.IsOpen = true;
			await loadingScreen.RevealAsync(startup);
			var loadingScene = loadingScreen.gameObject.scene;
			// The loading screen is revealed before its scene is unloaded, so the gameplay view
			// appears without a blank frame.
			await SceneManager.UnloadSceneAsync(loadingScene);
			startup.ThrowIfCancellationRequested();
			loadingScreen = null;
			session.SetLoadingPresentation(false);
			// The flags flip only after the loading scene is gone, so OnGUI and Update switch to
			// the running state together.
			loading = false;
			running = true;
			starting = false;
		} catch (OperationCanceledException) when (returning || quitting) {
		} catch (Exception e) {
			if (this != null && !quitting && !returning) await ReturnToMenu(e.Message);
		}
	}

	async Task ReturnToMenu(string message) {
		if (returning || quitting) return;
		// The flag makes Update, OnGUI and every catch block stand down from here on.
		returning = true;
		running = false;
		status = message;
		// Cancelling first lets LoadGame and StartSession unwind through their swallowed
		// cancellation path.
		loadingCancellation?.Cancel();
		// Preparation may be half-finished hidden under Loading; wait until its coroutines stop
		// before the shared lifetime is cancelled and the disposable session is torn down.
		if (preparation != null) try { await preparation; } catch {}
		// The party is left before the session, then the session is left again if a runner
		// survived the first leave.
		await party.Leave();
		if (session != null) {
			await session.Leave();
			while (session != null && session.Busy) await Task.Yield();
			if (session != null && session.Runner != null) await session.Leave();
		}
		// During application quit the scene change is skipped.
		if (quitting || this == null) return;
		// Show Loading again (adding it beside the Quit menu if needed), then replace it.
		// The singleton preserves its page, controller cache and Multiplayer lobby cast.
		if (loadingScreen == null) await OpenLoadingScene(lifetime.Token);
		loadingScreen.Report(0, "Returning to the main menu…");
		// Single mode creates a fresh HeistFrontend with the menu scene; this one survives through
		// DontDestroyOnLoad only long enough to hand it the message.
		var operation = SceneManager.LoadSceneAsync(MenuScene, LoadSceneMode.Single);
		while (!operation.isDone) { if (loadingScreen != null) loadingScreen.Report(operation.progress / .9f, "Returning to the main menu…"); await Task.Yield(); }
		var menu = SceneManager.GetSceneByPath(MenuScene);
		foreach (var root in menu.GetRootGameObjects()) {
			var frontend = root.GetComponent<HeistFrontend>();
			// Example: a failed join passes "Your player could not finish joining…" to the new
			// menu's status line, after which this object destroys itself.
			if (frontend != null && frontend != this) frontend.status = message;
		}
		Destroy(gameObject);
	}

	/// <summary>
	/// Marks quitting so pending async work stops, and cancels every token and connection before
	/// the scene is torn down.
	/// </summary>
	void OnApplicationQuit() { quitting = true; lifetime?.Cancel(); party.Cancel(); }
	async void OnDestroy() {
		loadingCancellation?.Cancel(); loadingCancellation?.Dispose();
		lifetime?.Cancel(); party.Cancel();
		// Leave failures during teardown are only logged, since the object is already going away.
		try { await party.Leave(); } catch (Exception e) { Debug.LogWarning(e.Message); }
		lifetime?.Dispose();
		controllerGui?.Dispose();
		colorPicker.Dispose();
		// These textures are created with HideAndDontSave, which Unity does not release
		// automatically, so they are destroyed by hand.
		if (fade != null) Destroy(fade);
		if (buttonFill != null) Destroy(buttonFill);
		if (buttonHover != null) Destroy(buttonHover);
	}

	void Styles() {
		// Built lazily inside OnGUI because GUI.skin is only available there; the null title marks
		// the first call.
		if (title != null) return;
		title = new GUIStyle(GUI.skin.label) { font = DisplayFont, fontSize = 64, fontStyle = FontStyle.Bold, richText = false };
		title.normal.textColor = new Color(.98f, .95f, .88f);
		lobbyTitle = new GUIStyle(title) { fontSize = 44 };
		subtitle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, richText = false };
		subtitle.normal.textColor = Gold;
		body = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true, richText = false };
		body.normal.textColor = new Color(.88f, .9f, .91f);
		small = new GUIStyle(body) { fontSize = 12 };
		small.normal.textColor = new Color(.66f, .72f, .77f);
		button = new GUIStyle(GUI.skin.button) { fontSize = 21, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(18, 16, 8, 8), richText = false };
		buttonFill = Solid(new Color(.055f, .07f, .09f, .83f));
		buttonHover = Solid(new Color(.19f, .16f, .11f, .94f));
		button.normal.background = buttonFill; button.hover.background = buttonHover; button.active.background = buttonHover; button.focused.background = buttonHover;
		button.border = new RectOffset(0, 0, 0, 0);
		button.normal.textColor = new Color(.92f, .93f, .94f); button.hover.textColor = Gold; button.focused.textColor = Gold;
		primary = new GUIStyle(button) { fontStyle = FontStyle.Bold };
		primary.normal.textColor = Gold;
		field = new GUIStyle(GUI.skin.textField) { fontSize = 19, padding = new RectOffset(12, 10, 8, 8) };
		crewName = new GUIStyle(body) { fontSize = 18, fontStyle = FontStyle.Bold };
		pedestalName = new GUIStyle(body) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
		// A 128-pixel gradient whose alpha falls from 0.94 to 0 on a smoothstep curve, stretched
		// across the left part of the screen behind the menu.
		fade = new Texture2D(128, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
		for (int x = 0; x < 128; x++) fade.SetPixel(x, 0, new Color(.018f, .025f, .035f, Mathf.Lerp(.94f, 0f, Mathf.SmoothStep(0, 1, x / 127f))));
		fade.Apply();
	}

	bool Button(string text, bool accent = false, float height = 46) {
		bool enabled = GUI.enabled;
		// Adds a stage-transition disable on top of the caller's GUI.enabled, then restores the
		// caller's value so page-level disabling still holds.
		GUI.enabled = enabled && (Stage == null || !Stage.Transitioning);
		var result = navigation.Button(text, accent ? primary : button, GUILayout.Height(height));
		GUI.enabled = enabled;
		return result;
	}
	/// <summary>
	/// Used for the button backgrounds; the caller owns the texture and must destroy it.
	/// </summary>
	static Texture2D Solid(Color color) { var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave }; t.SetPixel(0, 0, color); t.Apply(); return t; }

	void OnGUI() {
		if (running || quitting) return;
		// When the loading scene is up it draws the progress; this fallback only draws when that
		// screen is missing.
		if ((loading || returning) && loadingScreen != null) return;
		Styles();
		if (clearFocus) { GUI.FocusControl(null); clearFocus = false; }
		var oldMatrix = GUI.matrix;
		// Layout is in a 1600×900 design space scaled uniformly. At 1280×720 the scale is 0.8 and
		// the logical size is 1600×900; at 2560×1080 it is 1.2, giving a logical width of about
		// 2133.
		float scale = Mathf.Min(Screen.width / 1600f, Screen.height / 900f);
		// The floor avoids a zero scale in a minimised window, which would make the logical size
		// infinite.
		scale = Mathf.Max(.1f, scale);
		GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
		float w = Screen.width / scale, h = Screen.height / scale;
		if (loading || returning) {
			Fill(new Rect(0, 0, w, h), Color.black);
			GUI.Label(new Rect(80, h / 2 - 100, w - 160, 85), "LOADING", title);
			GUI.Label(new Rect(85, h / 2, w - 170, 80), status, body);
			GUI.matrix = oldMatrix;
			return;
		}
		if (page == Page.Controller) {
			if (controllerGui == null) controllerGui = new RaccoonHeist.Comic.ComicGui(DisplayFont);
			var panel = new Rect((w - 650f) * .5f, 45, 650, h - 90);
			Fill(new Rect(0, 0, w, h), new Color(.015f, .02f, .03f, .75f));
			RaccoonHeist.Comic.ComicGui.Panel(panel, RaccoonHeist.Comic.ComicGui.Paper, true);
			// Let the editor use the full comic panel instead of being wrapped in an
			// extra framed scroller.
			GUILayout.BeginArea(new Rect(panel.x + 24, panel.y + 18, panel.width - 48, panel.height - 36));
			controllerScroll = GUILayout.BeginScrollView(controllerScroll);
			// DrawSettings returns true when the editor is closed, which saves it like Back does.
			if (navigation.DrawSettings(controller, controllerGui)) { controller.Save(); ChangePage(Page.Settings); }
			GUILayout.EndScrollView(); GUILayout.EndArea(); GUI.matrix = oldMatrix; return;
		}
		// Lobby-related pages use a narrower column and shorter title so the 3D pedestals on the
		// right stay visible.
		bool onebar = page == Page.Multiplayer || page == Page.Lobby || page == Page.Appearance;
		GUI.DrawTexture(new Rect(0, 0, w * (onebar ? .43f : .72f), h), fade);
		GUI.Label(new Rect(68, onebar ? 65 : 88, 900, 90), "ANIMAPOCALYPSE", onebar ? lobbyTitle : title);
		GUILayout.BeginArea(new Rect(74, onebar ? 185 : 256, onebar ? 340 : 440, h - (onebar ? 265 : 342)));
		navigation.Begin();
		bool moving = Stage != null && Stage.Transitioning;
		// Every page control is disabled while connecting or during a stage transition; only the
		// cancel button below stays usable while connecting.
		GUI.enabled = !party.Busy && !moving;
		switch (page) {
			case Page.Home: if (Button("PLAY", true, 62)) ChangePage(Page.Play); if (Button("SETTINGS", false, 56)) { previousSettings = page; ChangePage(Page.Settings); } if (Button("QUIT", false, 56)) ChangePage(Page.Quit); break;
			case Page.Play:
				GUILayout.Label("CHOOSE YOUR RUN", subtitle); GUILayout.Space(18);
				GUILayout.Label("YOUR NAME", small);
				nickname = GUILayout.TextField(nickname, 24, field, GUILayout.Height(40));
				if (Button("CUSTOMIZE COLORS", false, 36)) OpenColors();
				GUILayout.Space(12);
				if (Button("SOLO", true, 60)) _ = LoadGame(false);
				GUILayout.Label("One raccoon. The same survival rules.", small);
				GUILayout.Space(14);
				if (Button("MULTIPLAYER", false, 60)) ChangePage(Page.Multiplayer);
				GUILayout.Label("A private crew of up to four survivors.", small);
				GUILayout.Space(22); if (Button("BACK", false, 46)) Back();
				break;
			case Page.Multiplayer:
				GUILayout.Label("BRING YOUR CREW", subtitle); GUILayout.Space(18);
				if (Button("CREATE LOBBY", true, 54)) _ = OpenParty(false);
				GUILayout.Space(18);
				GUILayout.Label("FRIEND'S INVITE CODE", small);
				joinCode = GUILayout.TextField(joinCode, 16, field, GUILayout.Height(42));
				if (Button("PASTE CODE", false, 35)) joinCode = GUIUtility.systemCopyBuffer.Trim();
				if (Button("JOIN LOBBY", false, 54)) _ = OpenParty(true);
				GUILayout.Space(16); if (Button("BACK", false, 46)) Back();
				break;
			case Page.Lobby: DrawLobby(); break;
			case Page.Appearance: DrawColors(); break;
			case Page.Settings: DrawSettings(); break;
			case Page.Quit: GUILayout.Label("CLOCK OUT?", subtitle); GUILayout.Space(12); if (Button("QUIT TO DESKTOP", true)) { SaveProfile(); Application.Quit(); } if (Button("STAY")) ChangePage(Page.Home); break;
		}
		GUI.enabled = true;
		GUI.enabled = !moving;
		if (party.Busy && Button("CANCEL CONNECTION", false)) party.Cancel();
		GUI.enabled = true;
		navigation.End();
		GUILayout.EndArea();
		// Name cards float over the pedestals when the stage lobby is showing; otherwise the Lobby
		// page falls back to the flat roster panel.
		if (onebar && Stage != null && Stage.LobbyVisible && Stage.Lobby != null) DrawPedestalRoster(w, h);
		else if (page == Page.Lobby) DrawRoster(w, h);
		GUI.Label(new Rect(74, h - 60, w - 148, 27), party.Busy ? "Connecting to Photon…" : status, small);
		// The overlay follows the stage's transition opacity so the GUI fades along with the
		// camera move.
		if (Stage != null && Stage.TransitionOpacity > 0) Fill(new Rect(0, 0, w, h), new Color(.008f, .012f, .02f, Stage.TransitionOpacity));
		GUI.matrix = oldMatrix;
	}

	/// <summary>Name, ready state and invite prompt floating over the shared pedestals.</summary>
	void DrawPedestalRoster(float w, float h) {
		var crew = party.Players; var anchors = Stage.Lobby.NameAnchors;
		for (int i = 0; i < anchors.Length; i++) {
			if (anchors[i] == null) continue;
			// Anchors behind the camera (z ≤ 0) or outside the viewport are skipped.
			var p = Stage.Camera.WorldToViewportPoint(anchors[i].position);
			if (p.z <= 0 || p.x < 0 || p.x > 1 || p.y < 0 || p.y > 1) continue;
			// A lobby with nobody in it still shows the local player on slot 0, matching the stage
			// cast in Update.
			var player = i < crew.Length ? crew[i] : null; bool open = player == null && crew.Length == 0 && i == 0;
			bool occupied = player != null || open; bool ready = player != null && HeistPartyLobby.Ready(player);
			const float cardWidth = 164, cardHeight = 52;
			// Viewport y grows upward while GUI y grows downward, hence 1 − y; w and h are logical
			// units, so the card lands right under the scaled matrix.
			float x = p.x * w - cardWidth * .5f, y = (1 - p.y) * h;
			var accent = !occupied ? new Color(.3f, .37f, .42f) : ready ? new Color(.35f, .9f, .52f) : Gold;
			Fill(new Rect(x, y, cardWidth, cardHeight), new Color(.02f, .028f, .04f, .85f));
			Fill(new Rect(x, y, cardWidth, 2), accent);
			GUI.Label(new Rect(x + 6, y + 4, cardWidth - 12, 25), player != null ? HeistPartyLobby.Name(player) : (open ? nickname : "OPEN SLOT"), pedestalName);
			string state = !occupied ? "INVITE A FRIEND" : (ready ? "READY" : "NOT READY");
			if (player?.IsMasterClient == true) state = "LEADER  ·  " + state;
			GUI.Label(new Rect(x + 8, y + 30, cardWidth - 16, 18), state, small);
		}
	}

	void DrawLobby() {
		GUILayout.Label(party.Phase == "playing" ? "RUN IN PROGRESS" : "PRIVATE CREW", subtitle);
		GUILayout.Label(party.Code, new GUIStyle(body) { fontSize = 23 }, GUILayout.Height(34));
		if (Button("COPY INVITE CODE", height: 34)) { GUIUtility.systemCopyBuffer = party.Code; status = "Invite code copied."; }
		GUILayout.Space(12);
		// Name, colours and skin are locked while ready, so a ready player's appearance cannot
		// change under the crew.
		bool editable = !party.LocalReady;
		GUI.enabled = editable;
		GUILayout.Label("YOUR NAME", small);
		string edited = GUILayout.TextField(nickname, 24, field, GUILayout.Height(40));
		if (edited != nickname) { nickname = edited; ProfileChanged(); }
		if (Button("CUSTOMIZE COLORS", false, 40)) OpenColors();
		if (Button(clean ? "SKIN  /  CLEAN SHAPES" : "SKIN  /  FLAT ARTWORK", false, 36)) { clean = !clean; ProfileChanged(); }
		GUI.enabled = true;
		GUILayout.Space(12);
		// Ready is blocked while a profile edit is still pending, so the ready state is never sent
		// ahead of the latest appearance.
		GUI.enabled = !profileDirty && party.Connected;
		if (Button(party.LocalReady ? "UNREADY" : (party.Phase == "playing" ? "READY & JOIN RUN" : "READY UP"), true, 52)) party.SetReady(!party.LocalReady);
		// Launching needs the host, every player ready, and the lobby still forming.
		GUI.enabled = party.Host && party.EveryoneReady && party.Phase == "forming";
		if (Button("START RUN", true, 46)) party.Launch();
		GUI.enabled = true;
		GUILayout.Label(party.Host ? "Every survivor must ready up before you launch." : "The crew leader launches when everyone is ready.", small);
		if (Button("LEAVE LOBBY", false, 34)) _ = LeaveLobby();
	}

	/// <summary>Defer identity/appearance replication briefly, coalescing slider changes into one update.</summary>
	void ProfileChanged() { profileDirty = true; profileAt = Time.unscaledTime + .3f; castAt = 0; }

	void OpenColors() {
		// Remembering the opener lets Back return there, and lets ChangePage keep the lobby
		// backdrop when colours were opened from the lobby.
		previousAppearance = page;
		colorChannel = 0;
		colorPicker.SetColor(HeistAppearance.Primary(primaryColor, color));
		ChangePage(Page.Appearance);
	}

	void DrawColors() {
		GUILayout.Label("RACCOON COLORS", subtitle); GUILayout.Space(10);
		GUILayout.BeginHorizontal();
		ColorTab("PRIMARY", 0, HeistAppearance.Primary(primaryColor, color));
		ColorTab("SECONDARY", 1, HeistAppearance.Secondary(secondaryColor));
		GUILayout.EndHorizontal();
		GUILayout.Label(colorChannel == 0 ? "Main coat" : "Light fur · cheeks and chest", small);
		GUILayout.Space(8);
		// Respects the outer disable (connecting or transitioning) and also locks editing while
		// ready.
		bool editable = GUI.enabled && !party.LocalReady;
		GUI.enabled = editable;
		if (colorPicker.Draw(navigation, small, field, out var selected)) {
			// The picked colour is packed and written to whichever channel tab is active; the
			// change replicates through the debounce.
			if (colorChannel == 0) primaryColor = HeistAppearance.Pack(selected);
			else secondaryColor = HeistAppearance.Pack(selected);
			ProfileChanged();
		}
		GUILayout.Space(12);
		if (Button("RESET COLORS", false, 36)) {
			// Resets the preset index and both packed colours, then re-seeds the picker with the
			// default of the active channel only.
			color = primaryColor = secondaryColor = 0;
			colorPicker.SetColor(colorChannel == 0 ? HeistAppearance.DefaultPrimary : HeistAppearance.DefaultSecondary);
			ProfileChanged();
		}
		// DONE stays usable when editing is locked, so a ready player can still leave the editor.
		GUI.enabled = Stage == null || !Stage.Transitioning;
		if (Button("DONE", true, 42)) Back();
	}

	void ColorTab(string label, int channel, Color swatch) {
		GUILayout.BeginVertical();
		// The active tab uses the accent style; choosing a tab loads its colour into the shared
		// picker.
		if (Button(label, colorChannel == channel, 36)) { colorChannel = channel; colorPicker.SetColor(swatch); }
		// A thin strip under each tab shows that channel's current colour.
		var rect = GUILayoutUtility.GetRect(1, 5, GUILayout.ExpandWidth(true));
		Fill(rect, swatch);
		GUILayout.EndVertical();
	}

	void DrawRoster(float w, float h) {
		var crew = party.Players; float x = w - 425;
		Fill(new Rect(x - 20, 270, 365, 335), new Color(.025f, .035f, .05f, .84f));
		GUI.Label(new Rect(x, 285, 325, 30), "YOUR CREW   " + crew.Count(HeistPartyLobby.Ready) + " / " + crew.Length + " READY", subtitle);
		// Always draws four rows; rows past the crew size show an open slot.
		for (int i = 0; i < 4; i++) {
			float y = 332 + i * 64; var player = i < crew.Length ? crew[i] : null;
			// The colour bar uses the same primary-colour resolution as the appearance editor.
			Fill(new Rect(x, y, 4, 42), player != null ? HeistAppearance.Primary(HeistPartyLobby.Primary(player), HeistPartyLobby.Color(player)) : new Color(.23f, .26f, .3f));
			GUI.Label(new Rect(x + 18, y - 2, 300, 27), player != null ? HeistPartyLobby.Name(player) : "OPEN SLOT", crewName);
			GUI.Label(new Rect(x + 18, y + 24, 300, 22), player == null ? "Invite a friend with your code" : ((player.IsMasterClient ? "LEADER  /  " : "") + (HeistPartyLobby.Ready(player) ? "READY" : "CHOOSING")), small);
		}
	}

	void DrawSettings() {
		GUILayout.Label("SETTINGS", subtitle); GUILayout.Space(14);
		float volume = GUILayout.HorizontalSlider(AudioListener.volume, 0, 1);
		// The button steps by tenths and wraps past 100%. Example: 0.7 rounds to 7, plus one gives
		// 0.8; 1.0 gives 11 % 11, back to 0.
		if (Button("MASTER VOLUME  /  " + Mathf.RoundToInt(volume * 100) + "%", height: 40)) volume = (Mathf.RoundToInt(volume * 10) + 1) % 11 / 10f;
		// Master volume is written to PlayerPrefs immediately; SAVE & BACK only flushes it to
		// disk.
		if (!Mathf.Approximately(volume, AudioListener.volume)) { AudioListener.volume = volume; PlayerPrefs.SetFloat("Heist.Volume", volume); }
		if (Music != null) {
			float music = GUILayout.HorizontalSlider(Music.Volume, 0, 1);
			if (Button("MUSIC VOLUME  /  " + Mathf.RoundToInt(music * 100) + "%", height: 40)) music = (Mathf.RoundToInt(music * 10) + 1) % 11 / 10f;
			if (!Mathf.Approximately(music, Music.Volume)) Music.Volume = music;
		}
		if (Button("DISPLAY  /  " + (Screen.fullScreen ? "FULLSCREEN" : "WINDOWED"), height: 46)) Screen.fullScreen = !Screen.fullScreen;
		// Cycles 60 → 90 → … → 240 → unlimited (−1) → 60 and applies the new limit at once.
		if (Button("FRAME LIMIT  /  " + (frameLimit < 0 ? "UNLIMITED" : frameLimit + " FPS"), height: 46)) { frameLimit = limits[(Array.IndexOf(limits, frameLimit) + 1) % limits.Length]; PlayerPrefs.SetInt("Heist.FrameRate", frameLimit); Application.targetFrameRate = frameLimit; }
		if (Button("CONTROLLER", false, 46)) ChangePage(Page.Controller);
		GUILayout.Space(18);
		if (Button("SAVE & BACK", true)) { PlayerPrefs.Save(); Back(); }
	}

	static void Fill(Rect rect, Color color) {
		// Tints Unity's white texture with GUI.color and then restores the previous colour, so
		// later controls are not tinted.
		var old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old;
	}
}
}
