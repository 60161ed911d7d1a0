/*
 * Lets the local player queue cheat grants in an IMGUI menu and sends them as HeistCheatCommands.
 * Only one command is in flight at a time. Update reads the survivor from the verified frame. It
 * clears the submitted command once the survivor's LastCheatRequest reaches its RequestId, then
 * sends any pending command. Draw previews the result by applying the unconfirmed submitted and
 * pending commands to a local survivor copy. DrawGuns is the gun-picking page, and its choices
 * also land in the pending command.
 */
using UnityEngine;
using RaccoonHeist.Comic;
using Quantum;

namespace RaccoonHeist
{
    /// <summary>Local player-only cheat controls.</summary>
    public sealed class HeistCheatMenu
    {
        private readonly HeistSession session;
        /// <summary>
        /// pending collects new choices; submitted is the command that was sent but not yet
        /// confirmed by the simulation.
        /// </summary>
        private HeistCheatCommand pending, submitted;
        private int primary, secondary;
        private string error;
        public bool GunsOpen { get; private set; }
        public HeistCheatMenu(HeistSession session) { this.session = session; }
        public void Reset() { pending = submitted = null; error = null; GunsOpen = false; }
        public void CloseGuns() { GunsOpen = false; }
        /// <summary>
        /// Returns false if there is no verified frame, no local view, no survivor on that entity,
        /// or no horde config.
        /// </summary>
        private bool Read(out HeistSurvivor survivor, out HeistHordeConfig config) {
            survivor = default; config = null;
            var frame = session.Runner?.Game?.Frames.Verified;
            if (frame == null || session.LocalView == null ||
                !frame.TryGet(session.LocalView.EntityRef, out survivor)) return false;
            config = HeistHordeSystem.Config(frame);
            return config != null;
        }
        public void Update() {
            if (!Read(out var survivor, out _)) return;
            if (submitted != null && survivor.LastCheatRequest >= submitted.RequestId) submitted = null;
            // Pending grants accumulate locally and are sent as one exact command.
            if (pending == null || submitted != null || (session.MenuOpen && session.Runner.Game.Session.GameMode != Photon.Deterministic.DeterministicGameMode.Multiplayer)) return;
            // If the last confirmed request is 4, this sends 5, and submitted clears once the
            // survivor reports 5.
            pending.RequestId = survivor.LastCheatRequest + 1;
            // Keep the command queued if it cannot be sent yet.
            if (session.Runner.Game.SendCommand(pending) == Photon.Deterministic.DeterministicCommandSendResult.Success) { submitted = pending; pending = null; error = null; }
            else error = "Could not apply cheats yet. Your choices are still queued.";
        }
        private HeistCheatCommand Pending => pending ?? (pending = new HeistCheatCommand());
        private static void Preview(ref HeistSurvivor survivor, HeistCheatCommand command) {
            if (command == null) return;
            // Each grant adds 1000 scraps, capped at 999999. For example, three grants on 998500
            // show 999999.
            survivor.Points = System.Math.Min(999999, survivor.Points + command.ScrapGrants * 1000);
            // A negative Primary or Invincibility leaves that part unchanged. Only the local
            // survivor value is modified.
            if (command.Primary >= 0) { survivor.Weapon = command.Primary; survivor.HolsteredWeapon = command.Secondary; }
            if (command.Invincibility >= 0) survivor.Invincible = command.Invincibility == 1;
        }
        private bool Preview(out HeistSurvivor survivor, out HeistHordeConfig config) {
            if (!Read(out survivor, out config)) return false;
            // The submitted command is previewed only while unconfirmed, and pending is layered on
            // top of it.
            if (submitted != null && survivor.LastCheatRequest < submitted.RequestId) Preview(ref survivor, submitted);
            Preview(ref survivor, pending); return true;
        }
        public void Draw(HeistControllerMenu menu, ComicGui gui) {
            if (!Preview(out var survivor, out var config)) return;
            GUILayout.Space(6f);
            GUILayout.Label("CHEATS  /  YOUR PLAYER", gui.Caption, GUILayout.Height(22f));
            bool enabled = GUI.enabled;
            // The grant buttons are disabled while the horde singleton's Phase equals 3.
            GUI.enabled = enabled && session.Runner.Game.Frames.Verified.GetSingleton<HeistHorde>().Phase != 3;
            if (menu.Button("+1000 SCRAPS", gui.Secondary, GUILayout.Height(32f))) Pending.ScrapGrants = System.Math.Min(1000, Pending.ScrapGrants + 1);
            GUILayout.Label($"Scraps: {survivor.Points:N0}" + (pending != null || submitted != null ? "  (pending changes)" : ""), gui.Caption, GUILayout.Height(22f));
            // With no holstered gun, the secondary defaults to gun 0, or to gun 1 if the primary
            // is 0.
            if (menu.Button("SELECT CURRENT GUNS", gui.Secondary, GUILayout.Height(32f))) { primary = survivor.Weapon; secondary = survivor.HolsteredWeapon < 0 ? (primary == 0 ? 1 : 0) : survivor.HolsteredWeapon; GunsOpen = true; menu.Reset(); }
            // The toggle flips the previewed state, so pressing twice before sending returns the
            // pending value to the current one.
            if (menu.Button("MAKE INVINCIBLE: " + (survivor.Invincible ? "ON" : "OFF"), gui.Secondary, GUILayout.Height(32f))) Pending.Invincibility = survivor.Invincible ? 0 : 1;
            GUI.enabled = enabled;
            GUILayout.Label(error ?? (session.RoomCode == null ? "Cheats apply when you return to the heist." : "Cheats affect only your player."), gui.Caption, GUILayout.Height(26f));
        }
        public bool DrawGuns(HeistControllerMenu menu, ComicGui gui) {
            menu.Begin();
            GUILayout.Label("SELECT GUNS", gui.Title, GUILayout.Height(58f));
            GUILayout.Label("Choose two different guns. Both receive full ammo.", gui.Body, GUILayout.Height(32f));
            if (Read(out _, out var config)) {
                GUILayout.Label("PRIMARY", gui.Caption, GUILayout.Height(24f));
                // Picking the secondary's gun as primary swaps the two, so the two choices never
                // match.
                for (int i = 0; i < config.Weapons.Length; i++) if (menu.Button((primary == i ? "[X]  " : "") + config.Weapons[i].Name, gui.Secondary, GUILayout.Height(30f))) { if (secondary == i) secondary = primary; primary = i; }
                GUILayout.Space(8f); GUILayout.Label("SECONDARY", gui.Caption, GUILayout.Height(24f));
                for (int i = 0; i < config.Weapons.Length; i++) if (menu.Button((secondary == i ? "[X]  " : "") + config.Weapons[i].Name, gui.Secondary, GUILayout.Height(30f))) { if (primary == i) primary = secondary; secondary = i; }
                GUILayout.Space(12f);
                // Equipping only fills the pending command; Update sends it.
                if (menu.Button("EQUIP & BACK", gui.Button, GUILayout.Height(38f))) { Pending.Primary = primary; Pending.Secondary = secondary; GunsOpen = false; }
            }
            if (menu.Button("BACK", gui.Secondary, GUILayout.Height(32f))) GunsOpen = false;
            GUILayout.Label("A: select   B: back", gui.Caption, GUILayout.Height(24f));
            menu.End();
            // Returns true once the gun page has closed.
            return !GunsOpen;
        }
    }
}
