using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RaccoonHeist.Player;
using UnityEngine;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests {
  /// <summary>The program started in-process as the player would: its command line, scene 0, then the game's own smoke command.</summary>
  [Collection("Engine")]
  public class ProgramTests {
    /// <summary>Sets what Environment.GetCommandLineArgs returns to the program's path followed by args.</summary>
    internal static void CommandLine(params string[] args) {
      var line = new string[args.Length + 1];
      line[0] = Environment.ProcessPath ?? "RaccoonHeist.Player";
      args.CopyTo(line, 1);
      typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, line);
    }

    /// <summary>The level as the program's ShopCoop scene (scene 2 of the build) hands it to its session, run without the session.</summary>
    internal static RaccoonLevel ShopCoop() {
      Program.Setup();
      Engine.Reset();
      Engine.LoadScene(2);
      HeistSession session = null;
      Assert.True(Engine.StepUntil(() => (session = UnityEngine.Object.FindFirstObjectByType<HeistSession>()) != null));
      return new RaccoonLevel(session.World, session.Map.Asset);
    }

    static (int code, List<string> log) Run(params string[] args) {
      PlayerPrefs.Folder = Path.Combine(Path.GetTempPath(), "heist-program-" + Guid.NewGuid().ToString("N"));
      CommandLine(args);
      Program.Setup();
      Engine.Reset();
      var log = new List<string>();
      Application.logMessageReceived += (message, trace, type) => log.Add(message);
      Engine.LoadScene(0);
      Engine.StepUntil(() => Engine.QuitRequested, 60 * 20);
      Engine.Shutdown();
      CommandLine();
      return (Engine.ExitCode, log);
    }

    /// <summary>Solo: the raccoon moves, the first wave spawns and dies to the scripted fire, and the run ends clean.</summary>
    [Fact]
    public void SoloSmokeRunMovesKillsAndEndsWithoutErrors() {
      var (code, log) = Run("-heist-smoke", "solo", "-heist-seconds", "9");
      Assert.Equal(0, code);
      Assert.Contains(log, l => l.StartsWith("HEIST_SMOKE_RESULT mode=solo errors=0"));
      Assert.True(log.Where(l => l.StartsWith("HEIST_PLAYER")).Select(l => l.Split(" position=")[1].Split(" jumps")[0]).Distinct().Count() > 1);
      Assert.Contains(log, l => l.StartsWith("HEIST_HORDE") && !l.EndsWith("kills=0"));
    }

    /// <summary>Joining a room nobody created is refused, and the session is left with no runner or client.</summary>
    [Fact]
    public void JoiningAnUnknownRoomIsRejected() {
      var (code, log) = Run("-heist-smoke", "join", "-heist-room", "US-0A1B2C3D", "-heist-expect-reject");
      Assert.Equal(0, code);
      Assert.Contains("HEIST_REJECTION_TEST passed=True status=The room does not exist.", log);
    }
  }
}
