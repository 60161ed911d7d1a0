// The Unity player's part: the build's scene list, loading scene 0 and the player loop.
using UnityEngine;

namespace RaccoonHeist.Player {
  public static class Program {
    static bool registered;

    public static int Main(string[] args) {
      Setup();
      return Engine.Run();
    }

    /// <summary>Registers the build's scenes (MainMenu is scene 0).</summary>
    public static void Setup() {
      if (registered) return;
      registered = true;
      Scenes.Register();
    }
  }
}
