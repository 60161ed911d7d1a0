using RaccoonHeist.Comic;
using UnityEngine;

namespace RaccoonHeist.Security
{
    /// <summary>
    /// Marks the raccoon that security cameras watch. With ExternalSimulation the simulation decides
    /// capture and this shows the verified result; the local HUD is used only in the stealth heist.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SecurityCameraTarget : MonoBehaviour
    {
        private bool caught;
        private GUIStyle caughtStyle;

        public bool ExternalSimulation { get; set; }
        public bool ShowLocalHud { get; set; }

        public void ApplyExternalCaught(bool value)
        {
            if (ExternalSimulation) caught = value;
        }

        void OnGUI()
        {
            if (!ShowLocalHud || !caught) return;
            caughtStyle ??= new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = ComicGui.Ink } };
            var panel = new Rect(Screen.width / 2f - 170f, 24f, 340f, 58f);
            ComicGui.Panel(panel, ComicGui.Yellow, true);
            GUI.Label(panel, "CAUGHT ON CAMERA", caughtStyle);
        }
    }
}
