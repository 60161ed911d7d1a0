/*
 * Builds the on-screen interaction prompt and outline target for the local raccoon each frame from
 * the predicted Quantum frame. LateUpdate clears its flags and then fills prompt, secondary and
 * ridingDetails for whichever case applies: riding a board or scooter, carrying loot, or facing
 * loot, a ride or a vehicle. OnGUI draws these strings, and TryOutline hands the renderers cached
 * for the focused entity to whoever draws outlines. Local exposes the enabled instance.
 */
using Photon.Deterministic;
using Quantum;
using RaccoonHeist.Comic;
using UnityEngine;

namespace RaccoonHeist
{
    [DefaultExecutionOrder(400)]
    public sealed class HeistInteractionView : MonoBehaviour
    {
        public static HeistInteractionView Local { get; private set; }
        public HeistSession Session;
        public Material OutlineMaterial;
        private MeshRenderer[] renderers = System.Array.Empty<MeshRenderer>();
        private int[] submeshes = System.Array.Empty<int>();
        private EntityRef focused;
        private string prompt, secondary;
        private GUIStyle label, detail;
        private bool active, suppressVehicleOutline;
        private bool riding;
        private string ridingDetails;
        private void OnEnable() => Local = this;
        private void OnDisable() { if (Local == this) Local = null; active = false; }
        /// <summary>
        /// The arrays are returned even when the result is false; callers should only use them on
        /// true. The result is true only for the local follow camera, while a focus is shown and
        /// the vehicle outline is not suppressed.
        /// </summary>
        public bool TryOutline(Camera camera, out MeshRenderer[] targets, out int[] counts, out Material material)
        {
            targets = renderers; counts = submeshes; material = OutlineMaterial;
            return active && !suppressVehicleOutline && focused.IsValid && material != null && Session.LocalView != null &&
                Session.LocalView.FollowCamera.GetComponent<Camera>() == camera;
        }
        private void LateUpdate()
        {
            // Flags are reset every frame, so any early return below leaves nothing drawn and
            // nothing outlined.
            active = false;
            riding = false;
            suppressVehicleOutline = false;
            var view = Session.LocalView;
            var frame = Session.Runner?.Game?.Frames.Predicted;
            if (view == null || frame == null || Session.MenuOpen || !view.Input.GameplayActive ||
                !frame.TryGet<HeistRaccoon>(view.EntityRef, out var raccoon) || raccoon.Vehicle.IsValid || raccoon.Caught)
            {
                focused = EntityRef.None;
                return;
            }
            active = true;
            // On a controller the prompt names the interact button, for example "TAP X"; on a
            // keyboard it is "E".
            var key = view.Input.UsingController
                ? "TAP " + view.Input.InteractButtonLabel.ToUpperInvariant()
                : "E";
            if (raccoon.Ride.IsValid && frame.TryGet<HeistRide>(raccoon.Ride, out var ride))
            {
                riding = true;
                focused = EntityRef.None;
                var riderConfig = HeistRides.Config(frame, ride);
                prompt = (riderConfig.Kind == HeistRideKind.Skateboard ? "SKATEBOARD" : "SCOOTER") +
                    "  ·  " + (ride.Speed.AsFloat * 3.6f).ToString("0") + " KM/H";
                var controller = view.Input.UsingController;
                secondary = controller
                    ? "STICK / TRIGGERS RIDE · HOLD / RELEASE A JUMP · TAP " + view.Input.InteractButtonLabel.ToUpperInvariant() + " DISMOUNT"
                    : "W PUSH · A/D CARVE · S / C BRAKE · HOLD / RELEASE SPACE JUMP";
                if (ride.Grinding)
                {
                    prompt = "GRIND  ·  " + (ride.Speed.AsFloat * 3.6f).ToString("0") + " KM/H";
                    secondary = controller ? "HOLD / RELEASE A TO POP OFF · STICK TO CHOOSE SIDE" : "HOLD / RELEASE SPACE TO POP OFF · A/D TO CHOOSE SIDE";
                }
                var score = 0;
                var combo = 0;
                // Score and combo come from the verified frame, not the predicted one. If the ride
                // is absent there, they stay 0 and no combo is shown.
                if (Session.Runner.Game.Frames.Verified.TryGet<HeistRide>(raccoon.Ride, out var scoredRide))
                {
                    score = scoredRide.Score;
                    combo = scoredRide.Combo;
                }
                var tricks = riderConfig.Kind == HeistRideKind.Skateboard ? "FLIP / POP SHUVIT" : "TAILWHIP";
                ridingDetails = (controller
                    ? "LEFT STICK CLICK + A " + tricks + " · B BRAKE · HOLD " + view.Input.InteractButtonLabel.ToUpperInvariant() + " RELOAD"
                    : "SHIFT + JUMP " + tricks + " · E DISMOUNT AT LOW SPEED") +
                    "    |    " + score + " PTS" + (combo > 1 ? "  ×" + combo : "");
                return;
            }
            var carried = HeistInteractions.CarriedDefinition(frame, raccoon);
            // prompt is reassigned here on every non-riding frame, so nothing from an earlier
            // frame survives. A focus target below overrides this carry prompt.
            prompt = carried != null ? key + "  PUT DOWN  ·  " + carried.Name.ToUpperInvariant() : null;
            secondary = carried != null ? (carried.CarryMode == HeistCarryMode.Mouth ? "MOUTH CARRY" : carried.CarryMode == HeistCarryMode.Overhead ? "OVERHEAD CARRY" : "TWO-PAW CARRY") + "  /  " + carried.Weight.AsFloat.ToString("0.#") + " KG" : null;
            if (!raccoon.Focus.IsValid) { focused = EntityRef.None; return; }
            var target = Session.ViewUpdater.GetView(raccoon.Focus);
            if (target == null) { focused = EntityRef.None; return; }
            // The renderer list is rebuilt only when the focus changes, including inactive
            // children. Meshes that are missing count as 0 submeshes.
            if (focused != raccoon.Focus)
            {
                focused = raccoon.Focus;
                var filters = target.GetComponentsInChildren<MeshFilter>(true);
                renderers = new MeshRenderer[filters.Length];
                submeshes = new int[filters.Length];
                for (var i = 0; i < filters.Length; i++)
                {
                    renderers[i] = filters[i].GetComponent<MeshRenderer>();
                    submeshes[i] = filters[i].sharedMesh != null ? filters[i].sharedMesh.subMeshCount : 0;
                }
            }
            if (frame.TryGet<HeistLoot>(focused, out var loot))
            {
                var definition = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Loot[loot.Index];
                prompt = key + "  STEAL  ·  " + definition.Name.ToUpperInvariant();
                secondary = definition.Weight.AsFloat.ToString("0.#") + " KG";
            }
            else if (frame.TryGet<HeistRide>(focused, out var focusedRide))
            {
                var kind = HeistRides.Config(frame, focusedRide).Kind;
                prompt = key + "  RIDE  ·  " + (kind == HeistRideKind.Skateboard ? "SKATEBOARD" : "SCOOTER");
                secondary = "PUSH · CARVE · JUMP · TRICK";
            }
            else if (frame.TryGet<HeistVehicle>(focused, out var vehicle))
            {
                var vehicleView = target.GetComponent<QuantumVehicleView>();
                var raccoonPosition = frame.Get<Transform3D>(view.EntityRef).Position;
                var vehicleConfig = frame.FindAsset<HeistVehicleConfig>(vehicle.Config);
                var vehicleTransform = frame.Get<Transform3D>(focused);
                // Moves the raccoon into the vehicle's local frame by undoing its rotation, then
                // measures from the body centre. With an X extent of 1, a local X of 0.8 counts as
                // inside on that axis.
                var localOnWorld = FPQuaternion.Inverse(vehicleTransform.Rotation) * (raccoonPosition - vehicleTransform.Position);
                var local = localOnWorld - vehicleConfig.BodyCenter;
                // No outline is drawn while the raccoon stands on this vehicle or is within the
                // box of a walkable interior.
                suppressVehicleOutline = raccoon.SupportVehicle == focused ||
                    vehicleConfig.WalkableInterior && FPMath.Abs(local.X) <= vehicleConfig.BodyExtents.X &&
                    FPMath.Abs(local.Y) <= vehicleConfig.BodyExtents.Y && FPMath.Abs(local.Z) <= vehicleConfig.BodyExtents.Z;
                var interactionPoint = default(FPVector3);
                var interactionSeat = 0;
                var door = false;
                HeistVehicles.TryInteraction(frame, view.EntityRef, focused, raccoonPosition, out interactionPoint, out interactionSeat, out door);
                // A door takes priority: it shows CLOSE when any bit of HeldDoorMask is set,
                // otherwise OPEN. Without a door, a vehicle that has a driver and armament offers
                // the gunner seat.
                prompt = key + (door ? (vehicle.HeldDoorMask != 0 ? "  CLOSE ENTRANCE" : "  OPEN ENTRANCE") : vehicle.Driver.IsValid && vehicleConfig.Armament.Enabled ? "  ENTER GUNNER SEAT" : "  ENTER VEHICLE");
                secondary = vehicleView != null ? vehicleView.DisplayName : "VEHICLE";
            }
        }
        private void OnGUI()
        {
            if (!active || Session.MenuOpen || Session.LocalView == null || prompt == null) return;
            // In horde mode the prompt is a plain label with a black copy 2 pixels down and right
            // as its shadow, and riding shows nothing.
            if (Session.World.Horde.IsValid)
            {
                if (riding) return;
                // label is created once and shared by both branches, so whichever branch runs
                // first fixes its style.
                label ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerCenter, fontSize = 17, normal = { textColor = Color.white } };
                var shadow = new Color(0, 0, 0, 0.8f);
                var old = GUI.color;
                var rect = new Rect(Screen.width / 2f - 250, Screen.height - 112, 500, 30);
                GUI.color = shadow; GUI.Label(new Rect(rect.x + 2, rect.y + 2, rect.width, rect.height), prompt, label);
                GUI.color = Color.white; GUI.Label(rect, prompt, label);
                GUI.color = old;
                return;
            }
            label ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerCenter, fontSize = 17, fontStyle = FontStyle.Bold, normal = { textColor = ComicGui.Ink } };
            detail ??= new GUIStyle(label) { fontSize = 12, fontStyle = FontStyle.Normal };
            // Riding adds a third line, so the panel grows to 670 by 94 and is placed 138 pixels
            // above the bottom edge, leaving 44 pixels below it.
            var width = riding ? 670 : 420;
            var height = riding ? 94 : 68;
            var panel = new Rect(Screen.width / 2f - width / 2f, Screen.height - (riding ? 138 : 118), width, height);
            ComicGui.Panel(panel, ComicGui.Paper, true);
            GUI.Label(new Rect(panel.x + 8, panel.y + 10, panel.width - 16, 25), prompt, label);
            GUI.Label(new Rect(panel.x + 8, panel.y + 37, panel.width - 16, 20), secondary, detail);
            if (riding)
                GUI.Label(new Rect(panel.x + 8, panel.y + 62, panel.width - 16, 20), ridingDetails, detail);
        }
    }
}
