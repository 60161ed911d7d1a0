using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Photon.Deterministic;
using Quantum;
using RaccoonHeist;
using RaccoonHeist.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Assert = Xunit.Assert;
using Object = UnityEngine.Object;

namespace RaccoonHeist.Tests {
  /// <summary>The program's menus and a running heist, played as a player does: buttons clicked by label, keys and pad pressed, screen text read.</summary>
  [Collection("Engine")]
  public class FrontendTests : IDisposable {
    readonly string folder = Path.Combine(Path.GetTempPath(), "heist-front-" + Guid.NewGuid().ToString("N"));
    readonly List<string> problems = new List<string>();

    public FrontendTests() {
      PlayerPrefs.Folder = folder;
      Program.Setup();
      Start();
    }

    public void Dispose() {
      Engine.Shutdown();
      AudioListener.volume = 1;
      PlayerPrefs.Folder = null;
      if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    // A fresh start of the program (a restart keeps only what was saved), at the main menu.
    void Start() {
      Engine.Reset();
      Application.logMessageReceived += (message, trace, type) => { if (type != LogType.Log) problems.Add(type + ": " + message); };
      Engine.LoadScene(0);
      Shows("PLAY");
    }

    static bool Drawn(string text) => Engine.ScreenLines.Any(l => l.Contains(text));
    static void Shows(string text, int frames = 600) =>
      Assert.True(Engine.StepUntil(() => Drawn(text), frames), "never drawn: " + text + "\n" + Engine.ScreenText);

    // Clicks a button once it is drawn enabled ("[ LABEL ]", a disabled one reads "( LABEL )"), then lets the menu react.
    static void Click(string label) {
      Assert.True(Engine.StepUntil(() => Drawn("[ " + label) || Drawn("[ >  " + label), 600), "no enabled button " + label + "\n" + Engine.ScreenText);
      Assert.True(Engine.Click(label));
      Engine.Step(3);
    }

    static void Press(Key key) { Engine.Press(key); Engine.Step(3); }

    static HeistSession Running() {
      HeistSession session = null;
      Assert.True(Engine.StepUntil(() => (session = Object.FindFirstObjectByType<HeistSession>()) != null && session.Runner != null
        && session.LocalView != null && !session.LoadingPresentation && !session.MenuOpen, 1200), "the heist never ran\n" + Engine.ScreenText);
      // Gameplay reads keys only after every key has been up once.
      Engine.Step(3);
      return session;
    }

    static HeistSession Solo() {
      Click("PLAY");
      Click("SOLO");
      return Running();
    }

    static Frame Verified(HeistSession session) => session.Runner.Game.Frames.Verified;

    /// <summary>Every main-menu page is reached with its buttons and keys; the name and colours picked on the appearance page are saved and shown again after a restart, and QUIT TO DESKTOP quits.</summary>
    [Fact]
    public void MainMenuPagesAreReachedAndTheLookIsSaved() {
      Click("SETTINGS");
      Shows("MASTER VOLUME");
      Click("CONTROLLER");
      Shows("Horizontal sensitivity");
      Click("SAVE & BACK");
      Shows("FRAME LIMIT");
      Click("SAVE & BACK");
      Click("QUIT");
      Shows("CLOCK OUT?");
      Click("STAY");
      Click("PLAY");
      Shows("CHOOSE YOUR RUN");
      Engine.TypeText("Bandit");
      Engine.Step(2);
      Click("CUSTOMIZE COLORS");
      Shows("RACCOON COLORS");
      Engine.TypeText("FF0000");
      Engine.Step(2);
      Click("SECONDARY");
      Engine.TypeText("00FF00");
      Engine.Step(2);
      Assert.Contains("GREEN  <1>  255", Engine.ScreenLines);
      Click("DONE");
      Click("MULTIPLAYER");
      // The stage camera turns to the lobby pedestals first; Esc then backs out page by page: Multiplayer, Play, Home, then the quit page.
      Shows("[ >  CREATE LOBBY ]");
      Press(Key.Escape);
      Shows("[ >  CUSTOMIZE COLORS ]");
      Press(Key.Escape);
      Press(Key.Escape);
      Shows("CLOCK OUT?");

      Start();
      Assert.Equal("Bandit", PlayerPrefs.GetString("Heist.Nickname"));
      Assert.Equal(HeistAppearance.Pack(Color.red), PlayerPrefs.GetInt("Heist.PrimaryColor"));
      Assert.Equal(HeistAppearance.Pack(Color.green), PlayerPrefs.GetInt("Heist.SecondaryColor"));
      Click("PLAY");
      Assert.Contains("{field 1: Bandit}", Engine.ScreenLines);
      Click("CUSTOMIZE COLORS");
      Assert.Contains("HEX #  {field 1: FF0000}", Engine.ScreenLines);
      Press(Key.Escape);
      Press(Key.Escape);
      Click("QUIT");
      Click("QUIT TO DESKTOP");
      Assert.True(Engine.QuitRequested);
      Assert.Empty(problems);
    }

    /// <summary>The settings page steps master and music volume, switches to windowed and raises the frame limit; each applies at once and SAVE &amp; BACK keeps them for the next run.</summary>
    [Fact]
    public void SettingsPageAppliesAndSavesVolumeDisplayAndFrameLimit() {
      Click("SETTINGS");
      Shows("MASTER VOLUME  /  100%");
      // A click steps by a tenth and wraps: 100% → 0% → 10%.
      Click("MASTER VOLUME");
      Click("MASTER VOLUME");
      Click("MUSIC VOLUME  /  80%");
      Click("DISPLAY  /  FULLSCREEN");
      Click("FRAME LIMIT  /  60 FPS");
      Shows("FRAME LIMIT  /  90 FPS");
      Assert.Equal(.1f, AudioListener.volume, 4);
      Assert.False(Screen.fullScreen);
      Assert.Equal(90, Application.targetFrameRate);
      Click("SAVE & BACK");
      Shows("PLAY");

      AudioListener.volume = 1;
      Start();
      Assert.Equal(.1f, AudioListener.volume, 4);
      Assert.Equal(90, Application.targetFrameRate);
      Assert.False(Screen.fullScreen);
      Click("SETTINGS");
      Assert.Contains(Engine.ScreenLines, l => l.Contains("MASTER VOLUME  /  10%"));
      Assert.Contains(Engine.ScreenLines, l => l.Contains("MUSIC VOLUME  /  90%"));
      Assert.Contains(Engine.ScreenLines, l => l.Contains("DISPLAY  /  WINDOWED"));
      Assert.Empty(problems);
    }

    /// <summary>A code without its region is refused with the format message; CREATE LOBBY shows the room code, and READY UP then START RUN take the crew into a running online heist in that room.</summary>
    [Fact]
    public void LobbyRefusesABadCodeThenCreatesReadiesAndStartsAnOnlineRun() {
      Click("PLAY");
      Click("MULTIPLAYER");
      Shows("[ >  CREATE LOBBY ]");
      Engine.TypeText("0A1B2C3D");
      Engine.Step(2);
      Click("JOIN LOBBY");
      Shows("Use the full room code, including the region prefix.");
      Assert.True(Drawn("BRING YOUR CREW"));
      Click("CREATE LOBBY");
      Shows("PRIVATE CREW");
      var party = Object.FindFirstObjectByType<HeistFrontend>().Party;
      string code = party.Code;
      Assert.Matches("^[A-Z]{2,5}-[0-9A-F]{8}$", code);
      Assert.Contains(code, Engine.ScreenLines);
      Assert.True(Drawn("( START RUN )"));
      Click("READY UP");
      Click("START RUN");
      var session = Running();
      Assert.Equal(DeterministicGameMode.Multiplayer, session.Runner.Game.Session.GameMode);
      Assert.Equal(code, session.RoomCode);
      Assert.True(session.Client.InRoom);
      Press(Key.Escape);
      Shows("ONLINE — THE SESSION CONTINUES");
      Assert.Contains("Invite code: " + code, Engine.ScreenLines);
      Assert.Empty(problems);
    }

    /// <summary>Esc pauses a solo heist and RETURN TO HEIST resumes it; the menu raises the frame limit, turns master volume down with the pad,
    /// and queues +1000 scraps that the simulation grants once play resumes; Leave heist goes back to the main menu with both settings saved.</summary>
    [Fact]
    public void InHeistMenuPausesChangesSettingsCheatsAndLeaves() {
      var session = Solo();
      Press(Key.Escape);
      Shows("PAUSED");
      int paused = Verified(session).Number;
      Engine.Step(30);
      Assert.Equal(paused, Verified(session).Number);
      Click("RETURN TO HEIST");
      Assert.False(session.MenuOpen);
      Engine.Step(30);
      Assert.True(Verified(session).Number > paused);

      Press(Key.Escape);
      Click("FRAME LIMIT: 60 FPS");
      Shows("FRAME LIMIT: 90 FPS");
      Assert.Equal(90, Application.targetFrameRate);
      Click("AUDIO SETTINGS");
      Shows("> MASTER");
      Engine.Press(GamepadButton.DpadLeft);
      Engine.Step(3);
      Assert.Equal(254 / 255f, AudioListener.volume, 4);
      Click("SAVE & BACK");

      var survivor = Verified(session).Get<HeistSurvivor>(session.LocalView.EntityRef);
      Click("+1000 SCRAPS");
      Shows("(pending changes)");
      Click("RETURN TO HEIST");
      Assert.True(Engine.StepUntil(() => Verified(session).Get<HeistSurvivor>(session.LocalView.EntityRef).LastCheatRequest == survivor.LastCheatRequest + 1, 120));
      Assert.Equal(survivor.Points + 1000, Verified(session).Get<HeistSurvivor>(session.LocalView.EntityRef).Points);

      Press(Key.Escape);
      Click("Leave heist");
      Shows("You left the heist.");
      Assert.True(Drawn("PLAY"));
      Assert.Null(Object.FindFirstObjectByType<HeistSession>());
      Assert.Empty(problems);

      Start();
      Assert.Equal(90, Application.targetFrameRate);
      Assert.Equal(254 / 255f, AudioListener.volume, 4);
    }

    /// <summary>In a running solo heist the local raccoon's view is bound, each spawned zombie gets its view, the HUD draws the wave, zombie count and ammo
    /// of the simulation, walking up to the skateboard shows its prompt, and weather, day and night and the heist music run from the game's clock without errors.</summary>
    [Fact]
    public void RunningSoloHeistPresentsItsEntitiesHudAndPrompt() {
      var session = Solo();
      var raccoon = session.LocalView;
      Assert.True(Verified(session).Has<HeistRaccoon>(raccoon.EntityRef));
      Assert.Same(raccoon.gameObject, session.ViewUpdater.GetView(raccoon.EntityRef).gameObject);
      var weather = Object.FindFirstObjectByType<HeistWeather>();
      var dayNight = Object.FindFirstObjectByType<HeistDayNightCycle>();
      float hour = dayNight.Hour;

      // Walk left to the skateboard's line, then up to it.
      Engine.Hold(Key.A);
      Engine.Hold(Key.LeftShift);
      Assert.True(Engine.StepUntil(() => raccoon.transform.position.x < -3, 600));
      Engine.Release(Key.A);
      Engine.Hold(Key.W);
      Shows("E  RIDE  ·  SKATEBOARD");
      Engine.Release(Key.W);
      Engine.Release(Key.LeftShift);

      Shows("Wave 1");
      Frame frame = null;
      Assert.True(Engine.StepUntil(() => {
        frame = session.Runner.Game.Frames.Predicted;
        var zombies = frame.Filter<HeistZombie>();
        int count = 0;
        while (zombies.Next(out var zombie, out _)) {
          var view = session.ViewUpdater.GetView(zombie);
          if (view == null || view.GetComponent<QuantumZombieView>() == null) return false;
          count++;
        }
        return count > 0;
      }, 600), "a zombie has no view");
      Engine.Step(1);
      frame = Verified(session);
      var survivor = frame.Get<HeistSurvivor>(raccoon.EntityRef);
      var round = frame.GetSingleton<HeistHorde>();
      Assert.Contains(survivor.Magazine.ToString("00"), Engine.ScreenLines);
      Assert.Contains("/ " + survivor.Reserve.ToString("000"), Engine.ScreenLines);
      Assert.Contains((round.Alive + round.ToSpawn).ToString(), Engine.ScreenLines);

      Assert.Equal(frame.Number * frame.DeltaTime.AsDouble, weather.Seconds, 6);
      Assert.NotEqual(hour, dayNight.Hour);
      Assert.True(dayNight.isActiveAndEnabled && weather.isActiveAndEnabled);
      // The street lamp is presented by the cycle each frame: in the morning it stays dark, its shadow strength at the near value this close to the raccoon.
      var lamp = Object.FindFirstObjectByType<HeistStreetLamp>();
      var bulb = lamp.GetComponentInChildren<Light>();
      Assert.True(lamp.isActiveAndEnabled && dayNight.Hour > 8 && dayNight.Hour < 9);
      Assert.False(bulb.enabled);
      Assert.Equal(.8f, bulb.shadowStrength, 4);
      Assert.Equal("Heist", Object.FindFirstObjectByType<HeistMusicPlayer>().CurrentPlaylist.name);
      Assert.Empty(problems);
    }

    /// <summary>The raccoon hides behind the long wall, where the zombies it draws stop on the far side out of sight; after 15 s unseen the HUD's
    /// indicator lays its trail dashes on the ground toward the nearest one.</summary>
    [Fact]
    public void ZombieTrailIsDrawnOnTheGroundWhileAZombieStaysOutOfSight() {
      var session = Solo();
      var raccoon = session.LocalView.transform;
      Engine.Hold(Key.LeftShift);
      foreach (var (key, arrived) in new (Key, Func<bool>)[] { (Key.S, () => raccoon.position.z < -13), (Key.A, () => raccoon.position.x < -26), (Key.W, () => raccoon.position.z > -8) }) {
        Engine.Hold(key);
        Assert.True(Engine.StepUntil(arrived, 600));
        Engine.Release(key);
      }
      Engine.Release(Key.LeftShift);
      var indicator = typeof(HeistSurvivalHud).GetField("zombieIndicator", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Object.FindFirstObjectByType<HeistSurvivalHud>());
      object Field(string name) => indicator.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(indicator);
      Assert.True(Engine.StepUntil(() => (int)Field("dashCount") > 0, 60 * 20), "no trail dashes");
      // Each dash lies 2.5 cm above the ground's top face (y 0.005).
      Assert.All(((Mesh)Field("mesh")).vertices, v => Assert.Equal(.03f, v.y, 3));
      Assert.Empty(problems);
    }

    /// <summary>The menu's music player starts a track of the menu playlist.</summary>
    [Fact]
    public void MenuMusicStartsATrack() {
      HeistMusicPlayer music = null;
      Assert.True(Engine.StepUntil(() => (music = Object.FindFirstObjectByType<HeistMusicPlayer>()) != null && music.CurrentTrack != null), "no track started");
      Assert.Equal("Menu theme", music.CurrentTrack.name);
    }

    /// <summary>Tab cycles the follow camera through third person, top down and isometric, and the next input tells the simulation to aim overhead.</summary>
    [Fact]
    public void TabCyclesTheCameraView() {
      var session = Solo();
      var camera = session.LocalView.FollowCamera;
      Assert.Equal(RaccoonCamera.CameraView.ThirdPerson, camera.View);
      Press(Key.Tab);
      Assert.Equal(RaccoonCamera.CameraView.TopDown, camera.View);
      Assert.True(camera.OverheadAim);
      Press(Key.Tab);
      Assert.Equal(RaccoonCamera.CameraView.Isometric, camera.View);
      Press(Key.Tab);
      Assert.Equal(RaccoonCamera.CameraView.ThirdPerson, camera.View);
    }
  }
}
