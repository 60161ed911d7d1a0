// The Unity player's part: the command line, the build's scene list, loading scene 0 and the player loop.
using System;
using System.Reflection;
using UnityEngine;

namespace RaccoonHeist.Player {
  public static class Program {
    static bool registered;

    public static int Main(string[] args) {
      Setup(args);
      return Engine.Run();
    }

    /// <summary>Sets the command line the game reads and registers the build's scenes (MainMenu is scene 0).</summary>
    public static void Setup(params string[] args) {
      var line = new string[args.Length + 1];
      line[0] = Environment.ProcessPath ?? "RaccoonHeist.Player";
      args.CopyTo(line, 1);
      // The player hands its own arguments to Environment.GetCommandLineArgs, as Unity's does.
      typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, line);
      if (registered) return;
      registered = true;
      Scenes.Register();
    }
  }
}
