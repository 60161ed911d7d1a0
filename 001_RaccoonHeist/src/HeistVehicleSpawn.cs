/*
 * HeistVehicleSpawn marks a vehicle spawn with its prototype and config and hides its editor
 * preview at runtime. HeistVehicleStation reads its station's state from the Quantum predicted
 * frame. It keeps a world-space TextMesh naming the selected vehicle in step with that state. It
 * also draws an on-screen prompt with controls and feedback when the local raccoon stands in range
 * on foot with free hands. Choice names come from the HeistWorld asset's station entry at
 * BakedIndex, which must match the index held in the simulation state.
 */
using Photon.Deterministic;
using Quantum;
using UnityEngine;

namespace RaccoonHeist {
	public sealed class HeistVehicleSpawn : MonoBehaviour {
		public EntityPrototype Prototype;
		public HeistVehicleConfig Config;
		[Tooltip("Editor-only visual preview; hidden when the Quantum session supplies its own view.")]
		public GameObject Preview;

		private void Awake() {
			if (Preview != null) {
				Preview.SetActive(false);
			}
		}
	}

	public sealed class HeistVehicleStation : MonoBehaviour {
		[System.Serializable] public struct Choice {
			public string Name;
			public EntityPrototype Prototype;
			public HeistVehicleConfig Config;
		}
		public HeistSession Session;
		public Transform SpawnPoint;
		public Choice[] Choices = System.Array.Empty<Choice>();
		public int BakedIndex;
		public float Range = 1.8f;
		public TextMesh Display;
		private int displayedSelection = -1;
		private GUIStyle title;
		private GUIStyle controls;
		private GUIStyle detail;

		private bool State(out Frame frame, out HeistVehicleStationState state) {
			// Returns false when there is no session, runner, game or predicted frame, or when no
			// station state carries this BakedIndex.
			frame = Session != null ? Session.Runner?.Game?.Frames.Predicted : null;
			state = default;
			if (frame == null) {
				return false;
			}
			var query = frame.Filter<HeistVehicleStationState>();
			while (query.Next(out _, out var candidate)) {
				if (candidate.Index == BakedIndex) {
					state = candidate;
					return true;
				}
			}
			return false;
		}
		private void Update() {
			if (!State(out var frame, out var state)) {
				// Resetting forces the text to be rewritten once state is available again.
				displayedSelection = -1;
				return;
			}
			if (Display == null || displayedSelection == state.Selection) {
				return;
			}
			displayedSelection = state.Selection;
			var definition = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).VehicleStations[BakedIndex];
			Display.text = $"VEHICLE TEST\n{definition.Choices[state.Selection].Name.ToUpperInvariant()}";
		}
		private void OnGUI() {
			if (Session == null || Session.MenuOpen || Session.LocalView == null || !State(out var frame, out var state)) {
				return;
			}
			var local = Session.LocalView.EntityRef;
			// The prompt stays hidden while driving, when caught, while focused on something or
			// carrying an item, and outside the station's range.
			if (!frame.TryGet<HeistRaccoon>(local, out var raccoon) || raccoon.Vehicle.IsValid || raccoon.Caught) {
				return;
			}
			if (raccoon.Focus.IsValid || raccoon.CarriedItem.IsValid) {
				return;
			}
			var definition = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).VehicleStations[BakedIndex];
			if (!HeistVehicleStations.InRange(definition, frame.Get<Transform3D>(local).Position)) {
				return;
			}
			// Styles are built lazily here because GUI.skin can only be used inside OnGUI.
			title ??= new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Comic.ComicGui.Ink } };
			controls ??= new GUIStyle(title) { fontSize = 15 };
			detail ??= new GUIStyle(title) { fontSize = 12, fontStyle = FontStyle.Normal };
			// Scales a 900-pixel-high layout: at 1080 pixels ui is 1.2, and width and height
			// become the virtual canvas that the 540 by 136 panel is centred on.
			float ui = Mathf.Clamp(Screen.height / 900f, 0.75f, 1.4f);
			Matrix4x4 previousGui = GUI.matrix;
			GUI.matrix = Matrix4x4.Scale(new Vector3(ui, ui, 1f));
			float width = Screen.width / ui;
			float height = Screen.height / ui;
			float x = width / 2f - 270f;
			float y = height - 156f;
			Comic.ComicGui.Panel(new Rect(x, y, 540f, 136f), new Color(0.96f, 0.94f, 0.85f), true);
			GUI.Label(new Rect(x + 12f, y + 6f, 516f, 22f), "PARKING LOT  /  VEHICLE TEST", detail);
			GUI.Label(new Rect(x + 12f, y + 30f, 516f, 32f), $"{definition.Choices[state.Selection].Name}   {state.Selection + 1} / {definition.Choices.Length}", title);
			bool controller = Session.LocalView.Input.UsingController;
			GUI.Label(new Rect(x + 12f, y + 65f, 516f, 26f), controller ? $"D-PAD LEFT / RIGHT   CYCLE       TAP {Session.LocalView.Input.InteractButtonLabel.ToUpperInvariant()}   SPAWN" : "[ / ]   CYCLE VEHICLE       E   SPAWN", controls);
			// Feedback 1, 2 and 3 select the ready, occupied and blocked messages; any other value
			// shows the default hint.
			string message = state.Feedback == 2 ? "Step away from the test vehicle; everyone must exit first."
				: state.Feedback == 3 ? "Spawn space blocked. Clear the marked bay, then press E again."
				: state.Feedback == 1 ? "Vehicle ready in the marked bay. Walk over and press E to enter." : "Spawning replaces the previous test vehicle.";
			GUI.Label(new Rect(x + 10f, y + 100f, 520f, 24f), message, detail);
			// Restores the matrix so later GUI drawing is not scaled.
			GUI.matrix = previousGui;
		}
	}
}
