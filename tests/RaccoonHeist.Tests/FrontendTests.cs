using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

    static HeistSession Running(int frames = 1200) {
      HeistSession session = null;
      Assert.True(Engine.StepUntil(() => (session = Object.FindFirstObjectByType<HeistSession>()) != null && session.Runner != null
        && session.LocalView != null && !session.LoadingPresentation && !session.MenuOpen, frames), "the heist never ran\n" + Engine.ScreenText);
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

    /// <summary>Job 1: every main-menu page is reached with its buttons and keys; the name and colours picked on the appearance page are saved and shown again after a restart, and QUIT TO DESKTOP quits.</summary>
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
      Shows("BRING YOUR CREW");
      // Esc backs out page by page: Multiplayer, Play, Home, then the quit page.
      Press(Key.Escape);
      Shows("CHOOSE YOUR RUN");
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
  }
}
