/*
 * Draws an immediate-mode heads-up display for the local survivor of a Quantum-simulated horde
 * round. Update reads the verified frame each tick, caches the round singleton, the survivor and
 * the config, eases the health and weapon-icon animation values, detects wave changes and gate
 * unlocks, and preformats every string. LateUpdate picks the active camera and drives the
 * lost-zombie ground trail. OnGUI then draws everything in a virtual space at least 1440x900 that
 * is scaled to the screen. Drawing depends on state that Update sets and is skipped until `ready`
 * is true, and ResetPresentation clears that state whenever the game, the local entity or a
 * required component goes away.
 */
using Photon.Realtime;
using Quantum;
using UnityEngine;
using RaccoonHeist.Comic;

namespace RaccoonHeist
{
	public sealed class HeistSurvivalHud : MonoBehaviour
	{
		public HeistSession Session;
		public Font DisplayFont;
		public AudioClip WaveCue;
		[Header("HUD artwork")] public Icon Portrait, Swap, Ammo, Scrap, Locked, Unlocked, Zombie;
		[Tooltip("Same ID order as HeistHordeConfig.Weapons: pistol, shotgun, rifle, machine gun.")]
		public Icon[] Weapons = new Icon[4];
		[Header("Lost zombie hint")]
		[Min(0)] [Tooltip("Seconds without seeing a living zombie before showing its ground trail.")] public float ZombieHintDelay = 15f;
		[Min(1)] [Tooltip("Hide the hint when the nearest living zombie is closer than this many metres.")] public float ZombieHintMinDistance = 15f;

		[Tooltip("Depth-tested, translucent ground dash material. Only drawn for the local camera.")]
		public Material ZombieTrailMaterial;

		/// <summary>
		/// Reset on every wave change and whenever the HUD hides, and disposed in OnDisable.
		/// </summary>
		private readonly HeistZombieIndicator zombieIndicator = new HeistZombieIndicator();

		private AudioSource audioSource;
		private GUIStyle text, detail, digits, reserveStyle, splash, key;
		private Frame frame;
		private HeistHorde round;
		private HeistSurvivor survivor;
		private HeistHordeConfig config;
		private QuantumGame game;
		private EntityRef owner;
		private Camera promptCamera;
		private bool ready;
		private bool initialized;
		private bool mounted;
		/// <summary>
		/// -1 means no wave seen yet, so the first wave observed sets the value without playing the
		/// cue.
		/// </summary>
		private int observedWave = -1;
		/// <summary>
		/// -1 for unlockSequence means the first value seen is only recorded and never starts an
		/// unlock animation.
		/// </summary>
		private int unlockSequence = -1, damageSequence = -1;
		/// <summary>
		/// lastFocus is the survivor's station from the previous Update; unlockedStation is the
		/// gate whose unlock animation is playing.
		/// </summary>
		private int lastFocus = -1, unlockedStation = -1;
		/// <summary>
		/// Starting far in the past makes the unlock age exceed 1.25 s, so no animation shows.
		/// </summary>
		private float unlockStarted = -10f;
		private float hurtUntil;
		/// <summary>
		/// healthFill eases toward true health; healthTrail lags behind it after damage;
		/// healthVelocity is SmoothDamp state; trailDelay is the time after which the trail may
		/// drain.
		/// </summary>
		private float healthFill, healthTrail, healthVelocity, trailDelay;
		/// <summary>
		/// Per weapon id: prominence runs 0 to 1 toward the active slot, iconVelocity is its
		/// SmoothDamp state, and iconAlpha is visibility.
		/// </summary>
		private readonly float[] prominence = new float[4];
		private readonly float[] iconVelocity = new float[4];
		private readonly float[] iconAlpha = new float[4];
		private string moneyText = "", magazineText = "", reserveText = "", zombiesText = "";
		private string promptTitle = "", promptDetail = "";
		private static readonly Color Red = new Color(1f, .18f, .16f);
		private static readonly Color Dim = new Color(.26f, .28f, .31f, .75f);

		[System.Serializable]
		public struct Icon
		{
			public Texture2D Texture;
			public Rect Crop;
			public float Rotation;
			[Range(.5f, 1.5f)] public float Size;
		}

		/// <summary>
		/// Adds a non-spatial AudioSource at half volume for the wave cue; a missing trail material
		/// only logs a warning, and null is still passed to the indicator.
		/// </summary>
		private void Awake()
		{
			if (ZombieTrailMaterial == null)
				Debug.LogWarning("Bind the zombie ground trail material on HeistSurvivalHud to enable the lost-zombie hint.", this);
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0f;
            audioSource.volume = .5f;
        }

		private void OnDisable()
		{
			ResetPresentation();
			zombieIndicator.Dispose();
		}

		/// <summary>
		/// With initialized false, the next valid Update snaps health and icons to current values
		/// instead of animating from a previous survivor. Text strings are left as they are and get
		/// rewritten on that Update.
		/// </summary>
		private void ResetPresentation()
		{
			zombieIndicator.Reset();
			ready = initialized = false;
			observedWave = unlockSequence = damageSequence = lastFocus = unlockedStation = -1;
			unlockStarted = -10f;
			hurtUntil = 0f;
			promptCamera = null;
			game = null;
			frame = null;
			owner = default;
			System.Array.Clear(prominence, 0, prominence.Length);
			System.Array.Clear(iconVelocity, 0, iconVelocity.Length);
			System.Array.Clear(iconAlpha, 0, iconAlpha.Length);
		}

		private void Update()
		{
			// Reads the verified frame, not a predicted one.
			var activeGame = Session?.Runner?.Game;
			var activeFrame = activeGame?.Frames.Verified;
			var view = Session?.LocalView;
			// Any missing piece (session, view, round singleton or survivor component) resets and
			// hides the HUD.
			if (activeFrame == null || view == null || !activeFrame.TryGetSingleton(out HeistHorde activeRound)
				|| !activeFrame.TryGet(view.EntityRef, out HeistSurvivor activeSurvivor)) { ResetPresentation(); return; }
			// A new game or a new local entity resets the HUD so animations don't carry over.
			if (game != activeGame || owner != view.EntityRef) ResetPresentation();
			game = activeGame;
			owner = view.EntityRef;
			frame = activeFrame;
			round = activeRound;
			survivor = activeSurvivor;
			config = HeistHordeSystem.Config(frame);
			// Without a config, drawing stops but the cached frame, round and survivor stay in
			// place.
			if (config == null) { ready = false; return; }
			ready = true;
			// deltaTime is capped at 0.1 s so a hitch can't jump the easing. Example: 45 health of
			// a 150 maximum gives fraction 0.3.
			float deltaTime = Mathf.Min(Time.unscaledDeltaTime, .1f), fraction = Mathf.Clamp01(survivor.Health.AsFloat / HeistSurvival.MaxHealth(config, survivor).AsFloat);
			mounted = frame.TryGet<HeistRaccoon>(owner, out var raccoon) && raccoon.Vehicle.IsValid;
			if (!initialized)
			{
				healthFill = healthTrail = fraction;
				damageSequence = survivor.DamageSequence;
				for (int i = 0; i < prominence.Length; i++) { prominence[i] = survivor.Weapon == i ? 1 : 0; iconAlpha[i] = survivor.Weapon == i || survivor.HolsteredWeapon == i ? 1 : 0; }
				initialized = true;
			}
			// A new DamageSequence shakes the portrait for 0.4 s and holds the red trail for 0.35
			// s.
			if (survivor.DamageSequence != damageSequence) { damageSequence = survivor.DamageSequence; hurtUntil = Time.unscaledTime + .4f; trailDelay = Time.unscaledTime + .35f; }
			// Example: health drops from 1 to 0.5; the fill eases there with a 0.11 s smooth time,
			// while the trail stays at 1 for 0.35 s and then drains at 0.65 per second, taking
			// about 0.77 s. On healing, the trail follows the fill directly.
			healthFill = Mathf.SmoothDamp(healthFill, fraction, ref healthVelocity, .11f, float.PositiveInfinity, deltaTime);
			if (fraction >= healthTrail) healthTrail = healthFill;
			else if (Time.unscaledTime > trailDelay) healthTrail = Mathf.MoveTowards(healthTrail, healthFill, deltaTime * .65f);
			for (int i = 0; i < prominence.Length; i++)
			{
				// The active weapon eases toward 1; icons for the active or holstered weapon fade
				// in at 5 per second (0.2 s from zero), and all others fade out.
				prominence[i] = Mathf.SmoothDamp(prominence[i], survivor.Weapon == i ? 1 : 0, ref iconVelocity[i], .14f, float.PositiveInfinity, deltaTime);
				iconAlpha[i] = Mathf.MoveTowards(iconAlpha[i], survivor.Weapon == i || survivor.HolsteredWeapon == i ? 1 : 0, deltaTime * 5f);
			}
			// lastFocus still holds the previous update's station here, since it is overwritten
			// only after this block. If that station was a gate for the route just unlocked, its
			// unlock animation starts.
			if (round.UnlockSequence != unlockSequence)
			{
				if (unlockSequence >= 0 && lastFocus >= 0 && lastFocus < config.Supplies.Length)
				{
					var definition = config.Supplies[lastFocus];
					if (definition.Kind == HeistSupplyKind.Gate && definition.Route == round.LastUnlock)
					{
						unlockedStation = lastFocus;
						unlockStarted = Time.unscaledTime;
					}
				}
				unlockSequence = round.UnlockSequence;
			}
			lastFocus = survivor.Station;
			if (round.Wave != observedWave)
			{
				zombieIndicator.Reset();
				// The cue plays only when the wave number rises above one already seen.
				if (observedWave >= 0 && round.Wave > observedWave && WaveCue != null) audioSource.PlayOneShot(WaveCue);
				observedWave = round.Wave;
			}
			// N0 adds group separators. Magazine pads to two digits (7 gives "07") and reserve to
			// three (45 gives "/ 045"). The zombie count is alive plus still to spawn, with each
			// clamped at zero.
			moneyText = survivor.Points.ToString("N0");
			magazineText = (mounted ? survivor.VehicleMagazine : survivor.Magazine).ToString("00");
			reserveText = "/ " + (mounted ? survivor.VehicleReserve : survivor.Reserve).ToString("000");
			zombiesText = (Mathf.Max(0, round.Alive) + Mathf.Max(0, round.ToSpawn)).ToString();
			CachePurchaseText();
		}

		private void LateUpdate()
		{
			// The trail shows only during a wave while alive and with no menu open.
			if (!ready || Session == null || Session.MenuOpen || survivor.Health <= 0
				|| round.Phase != HeistPhase.Wave || Session.LocalView == null)
			{
				zombieIndicator.Reset();
				return;
			}
			// Chase camera lives on the driver's vehicle view, not the raccoon prefab.
			var vehicle = Session.LocalVehicle;
			// The chase camera is preferred every frame; otherwise an active camera is kept, or
			// the follow camera's Camera component is fetched.
			if (vehicle != null)
				promptCamera = vehicle.ChaseCamera;
			else if (promptCamera == null || !promptCamera.isActiveAndEnabled)
				promptCamera = Session.LocalView.FollowCamera.GetComponent<Camera>();
			if (promptCamera == null || !promptCamera.isActiveAndEnabled) { zombieIndicator.Reset(); return; }
			zombieIndicator.Update(frame, Session, promptCamera, ZombieTrailMaterial,
				ZombieHintDelay, ZombieHintMinDistance, Time.unscaledDeltaTime);
		}

		private void CachePurchaseText()
		{
			// With no station, or one out of range, the previous prompt strings are left
			// unchanged; DrawPurchases checks the same range, so they aren't shown.
			if (survivor.Station < 0 || survivor.Station >= config.Supplies.Length) return;
			var supply = config.Supplies[survivor.Station];
			var kind = supply.Kind;
			var weapon = config.Weapon(survivor.Weapon);
			// Full means a tactical supply with the Fire upgrade already owned, or armor with
			// ThickFur.
			bool full = (kind == HeistSupplyKind.Tactical && survivor.Upgrade == HeistSurvivalUpgrade.Fire)
				|| (kind == HeistSupplyKind.Armor && survivor.Armor == HeistArmor.ThickFur);
			// A vending weapon already carried, active or holstered, is sold as ammo.
			bool stockWeapon = kind == HeistSupplyKind.Vending && (survivor.Weapon == supply.Weapon || survivor.HolsteredWeapon == supply.Weapon);
			promptTitle = kind == HeistSupplyKind.Vending ? config.Weapon(supply.Weapon).Name + (stockWeapon ? " ammo" : "") : kind == HeistSupplyKind.Gate ? config.Routes[supply.Route].Name : kind == HeistSupplyKind.Tactical ? weapon.Name + " upgrade" : kind == HeistSupplyKind.Armor ? "Armor" : weapon.Name + " ammo";
			int price = HeistSurvival.Price(supply, survivor, config);
			string interactLabel = Session.LocalView != null && Session.LocalView.Input.UsingController ? Session.LocalView.Input.InteractButtonLabel : "E";
			// The first match wins: fully upgraded, then the locked-gate hint, then ammo full
			// (affordable but CanPurchase refuses), then the shortfall (price 1500 with 1200
			// points gives "Need 300 more scrap"), then release while latched, and otherwise the
			// hold prompt with its price.
			promptDetail = full ? "Fully upgraded" : (kind == HeistSupplyKind.Gate && !HeistProgression.RequirementsMet(round, config.Routes[supply.Route])) ? config.Routes[supply.Route].LockedHint : (!HeistSurvival.CanPurchase(supply, survivor, config) && survivor.Points >= price) ? "Ammo full" : survivor.Points < price ? "Need " + (price - survivor.Points).ToString("N0") + " more scrap" : survivor.PurchaseLatched ? "Release " + interactLabel : "Hold " + interactLabel + "  ·  " + price.ToString("N0") + " scrap";
		}

		private void Styles()
		{
			// Styles are built once, on the first OnGUI call, because GUI.skin is only usable
			// inside OnGUI.
			if (text != null) return;
			text = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Normal, normal = { textColor = Color.white }, padding = new RectOffset() };
			detail = new GUIStyle(text) { fontSize = 14 };
			digits = new GUIStyle(text) { fontSize = 38, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
			reserveStyle = new GUIStyle(text) { fontSize = 20, alignment = TextAnchor.MiddleLeft };
			splash = new GUIStyle(text) { font = DisplayFont, fontSize = 62, alignment = TextAnchor.MiddleCenter };
			key = new GUIStyle(detail) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
		}

		private void OnGUI()
		{
			// Only Repaint events are handled, so the HUD takes no input.
			if (!ready || Session == null || Session.MenuOpen || Event.current.type != EventType.Repaint) return;
			Styles();
			var matrix = GUI.matrix;
			var color = GUI.color;
			// Example: 1920x1080 gives scale min(1.333, 1.2) = 1.2 and a virtual area of 1600x900;
			// all layout uses those virtual units.
			float scale = Mathf.Min(Screen.width / 1440f, Screen.height / 900f);
			GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
			GUI.color = Color.white;
			float width = Screen.width / scale, height = Screen.height / scale;
			DrawIcon(new Rect(32, 32, 44, 44), Zombie, Color.white);
			ShadowLabel(new Rect(87, 27, 140, 54), zombiesText, digits);
			DrawHealth(height);
			DrawWeapons(width, height);
			DrawRound(width, height);
			DrawPurchases(width, height);
			DrawContext(width, height);
			GUI.matrix = matrix;
			GUI.color = color;
		}

		private void DrawHealth(float height)
		{
			// Low health pulses the tint alpha between 0.68 and 1 and shakes by 1.7 units, even
			// during the hurt window; otherwise the hurt window alone shakes by 2.8.
			bool low = survivor.Health > 0 && healthFill <= .3f;
			float pulse = .84f + .16f * Mathf.Sin(Time.unscaledTime * 8f);
			float shake = !low && Time.unscaledTime >= hurtUntil ? 0f : low ? 1.7f : 2.8f;
			Vector2 offset = new Vector2(Mathf.Sin(Time.unscaledTime * 53f), Mathf.Sin(Time.unscaledTime * 67f)) * shake;
			Rect rect = new Rect(32 + offset.x, height - 122 + offset.y, 88, 88);
			Color tint = low || survivor.Health <= 0 ? new Color(Red.r, Red.g, Red.b, pulse) : Color.white;
			// Layers from back to front: a dim full portrait, the red trail, then the tinted
			// current health; the bar below repeats the same order.
			DrawIcon(rect, Portrait, Dim);
			DrawPortraitFill(rect, healthTrail, new Color(Red.r, Red.g, Red.b, .7f));
			DrawPortraitFill(rect, healthFill, tint);
			DrawIcon(new Rect(139, height - 106, 23, 23), Scrap, Color.white);
			ShadowLabel(new Rect(174, height - 112, 200, 40), moneyText, reserveStyle);
			Rect bar = new Rect(139, height - 57, 143, 4);
			ComicGui.Fill(new Rect(bar.x + 2, bar.y + 2, bar.width, 4), new Color(0, 0, 0, .7f));
			ComicGui.Fill(bar, new Color(1, 1, 1, .2f));
			ComicGui.Fill(new Rect(bar.x, bar.y, bar.width * healthTrail, bar.height), Red);
			ComicGui.Fill(new Rect(bar.x, bar.y, bar.width * healthFill, bar.height), tint);
		}

		private void DrawPortraitFill(Rect rect, float amount, Color tint)
		{
			// Reveals only the bottom part of the portrait. Texture coordinates start at the
			// bottom, so shrinking source.height keeps the bottom slice. Example: an amount of
			// 0.25 moves the screen rect down by 75% of its height and draws the bottom quarter.
			// No rotation is applied here, unlike in DrawIcon.
			if (amount <= .001f || Portrait.Texture == null) return;
			var bounds = Fit(rect, Portrait);
			var source = Crop(Portrait);
			amount = Mathf.Clamp01(amount);
			bounds.y += bounds.height * (1f - amount);
			bounds.height *= amount;
			source.height *= amount;
			var previous = GUI.color;
			GUI.color = tint;
			GUI.DrawTextureWithTexCoords(bounds, Portrait.Texture, source, true);
			GUI.color = previous;
		}

		private void DrawWeapons(float width, float height)
		{
			// Inactive icons are drawn first so the active one lands on top.
			for (int id = 0; id < prominence.Length; id++) if (id != survivor.Weapon) DrawWeapon(id, width, height);
			DrawWeapon(survivor.Weapon, width, height);
			// The swap icon and the Q key dim to 35% when nothing is holstered; the four 1-unit
			// fills box the key.
			float swap = survivor.HolsteredWeapon >= 0 ? 1 : .35f;
			DrawIcon(new Rect(width - 195, height - 143, 25, 25), Swap, new Color(1, 1, 1, swap));
			ShadowLabel(new Rect(width - 197, height - 110, 29, 24), "Q", key, swap);
			var line = new Color(1, 1, 1, swap * .65f);
			ComicGui.Fill(new Rect(width - 197, height - 110, 29, 1), line);
			ComicGui.Fill(new Rect(width - 197, height - 87, 29, 1), line);
			ComicGui.Fill(new Rect(width - 197, height - 110, 1, 24), line);
			ComicGui.Fill(new Rect(width - 169, height - 110, 1, 24), line);
			DrawIcon(new Rect(width - 221, height - 66, 24, 26), Ammo, Color.white);
			ShadowLabel(new Rect(width - 184, height - 83, 86, 57), magazineText, digits);
			ShadowLabel(new Rect(width - 100, height - 65, 80, 30), reserveText, reserveStyle, .72f);
		}

		private void DrawWeapon(int id, float width, float height)
		{
			if (id < 0 || id >= Weapons.Length || id >= iconAlpha.Length || iconAlpha[id] <= .001f) return;
			// Prominence 0 gives a 58-unit icon centred at (width-266, height-132); prominence 1
			// gives 92 units at (width-83, height-151).
			float value = prominence[id], size = Mathf.Lerp(58, 92, value);
			// sin(value·π) peaks halfway, lifting the icon 78 units on its path for the active
			// weapon and 45 for the others, so icons arc past each other.
			float curve = Mathf.Sin(value * Mathf.PI) * (id == survivor.Weapon ? -78 : -45);
			Vector2 center = new Vector2(Mathf.Lerp(width - 266, width - 83, value), Mathf.Lerp(height - 132, height - 151, value) + curve);
			DrawIcon(new Rect(center.x - size / 2, center.y - size / 2, size, size), Weapons[id], new Color(1, 1, 1, iconAlpha[id] * Mathf.Lerp(.43f, 1, value)));
		}

		private void DrawRound(float width, float height)
		{
			// Age comes from simulation frames since the wave began, not from real time.
			float age = (frame.Number - round.WaveStartFrame) * frame.DeltaTime.AsFloat;
			if (round.Phase == HeistPhase.Wave && age >= 0f && age < 3.2f)
			{
				// The splash lasts 3.2 s: it fades in over 0.2 s, fades out over the last 0.65 s,
				// and settles 18 units down with a cubic ease over 0.45 s.
				float fade = Mathf.Clamp01(age / .2f) * Mathf.Clamp01((3.2f - age) / .65f);
				float slide = -18f * Mathf.Pow(1f - Mathf.Clamp01(age / .45f), 3f);
				ShadowLabel(new Rect(width / 2 - 350, height * .22f + slide, 700, 92), "Wave " + round.Wave, splash, fade);
			}
			else if ((round.Phase == HeistPhase.Preview || round.Phase == HeistPhase.Shop) && round.Clock > 0 && round.Clock.AsFloat <= 5f)
			{
				// Example: clock 3.4 gives count 3 and elapsed 0.6, so fade stays 1; at 3.1,
				// elapsed 0.9 gives fade 0.36. Each new number pops to 1.17x and eases back,
				// scaled about its centre.
				int count = Mathf.CeilToInt(round.Clock.AsFloat);
				float elapsed = count - round.Clock.AsFloat;
				float fade = Mathf.Clamp01((1f - elapsed) / .28f);
				var matrix = GUI.matrix;
				float scale = 1f + .17f * Mathf.Pow(1f - Mathf.Clamp01(elapsed / .45f), 3f);
				var center = new Vector2(width / 2, height * .22f + 46f);
				GUI.matrix = matrix * Matrix4x4.Translate(center) * Matrix4x4.Scale(new Vector3(scale, scale, 1)) * Matrix4x4.Translate(-center);
				ShadowLabel(new Rect(center.x - 200, center.y - 46, 400, 92), count.ToString(), splash, fade);
				GUI.matrix = matrix;
			}
		}

		private void DrawPurchases(float width, float height)
		{
			if (survivor.Health <= 0) return;
			// The current station's prompt takes precedence over a recent unlock animation.
			if (survivor.Station >= 0 && survivor.Station < config.Supplies.Length && PromptPosition(config.Supplies[survivor.Station], width, height, out Vector2 position))
			{
				var definition = config.Supplies[survivor.Station];
				if (definition.Kind == HeistSupplyKind.Gate) DrawIcon(new Rect(position.x - 36, position.y + 4, 23, 29), Locked, Color.white);
				ShadowLabel(new Rect(position.x, position.y, 330, 25), promptTitle, text);
				ShadowLabel(new Rect(position.x, position.y + 27, 330, 22), promptDetail, detail);
				// The bar fills as PurchaseHold approaches the config's PurchaseHoldTime.
				float hold = Mathf.Clamp01(survivor.PurchaseHold.AsFloat / config.PurchaseHoldTime.AsFloat);
				if (hold > 0) Progress(position.x, position.y + 54, 72, hold);
			}
			else if (unlockedStation >= 0 && unlockedStation < config.Supplies.Length)
			{
				float age = Time.unscaledTime - unlockStarted;
				if (age < 1.25f && PromptPosition(config.Supplies[unlockedStation], width, height, out Vector2 unlockedPosition))
				{
					var definition = config.Supplies[unlockedStation];
					// Over 1.25 s the lock cross-fades to unlocked across 0.3 s, bobs up by 6
					// units, grows up to 1.2x and back, and everything fades over the last 0.35 s.
					float reveal = Mathf.SmoothStep(0, 1, Mathf.Clamp01(age / .3f));
					float visible = Mathf.Clamp01((1.25f - age) / .35f);
					float settle = Mathf.Sin(Mathf.Clamp01(age / .55f) * Mathf.PI) * 6f;
					float pop = 1f + Mathf.Sin(Mathf.Clamp01(age / .45f) * Mathf.PI) * .2f;
					Rect icon = new Rect(unlockedPosition.x - 36 - (pop - 1) * 12, unlockedPosition.y + 4 - settle, 23 * pop, 29 * pop);
					DrawIcon(icon, Locked, new Color(1, 1, 1, (1 - reveal) * visible));
					DrawIcon(icon, Unlocked, new Color(1, 1, 1, reveal * visible));
					ShadowLabel(new Rect(unlockedPosition.x, unlockedPosition.y, 330, 25), config.Routes[definition.Route].Name, text, visible);
					ShadowLabel(new Rect(unlockedPosition.x, unlockedPosition.y + 27, 330, 22), "Unlocked", detail, visible);
				}
			}
		}

		private bool PromptPosition(HeistSupplyDefinition supply, float width, float height, out Vector2 position)
		{
			position = default;
			// Falls back to a Camera found in the follow camera's children if none is cached yet.
			if (promptCamera == null) promptCamera = Session.LocalView.FollowCamera.GetComponentInChildren<Camera>();
			if (promptCamera == null) return false;
			Vector3 world = supply.FocusCenter.ToUnityVector3();
			if (supply.Kind == HeistSupplyKind.Gate && supply.Route >= 0 && supply.Route < config.Routes.Length && config.Routes[supply.Route].PlacedGate)
			{
				// For a placed gate the anchor is capped one unit above the gate's ground
				// position.
				world.y = Mathf.Min(world.y, supply.Position.Y.AsFloat + 1f);
			}
			Vector3 view = promptCamera.WorldToViewportPoint(world);
			// Hidden when behind the camera or more than 5% outside the viewport.
			if (view.z <= 0 || view.x < -.05f || view.x > 1.05f || view.y < -.05f || view.y > 1.05f) return false;
			// Clamped so the 330-unit-wide label stays on screen: x within [60, width-350] and y
			// within [120, height-215].
			position = new Vector2(Mathf.Clamp(view.x * width + 24, 60, width - 350), Mathf.Clamp((1 - view.y) * height + 20, 120, height - 215));
			return true;
		}

		private void DrawContext(float width, float height)
		{
			if (round.Phase == HeistPhase.GameOver)
			{
				ShadowLabel(new Rect(width / 2 - 350, height * .3f, 700, 90), "Run over", splash);
				Rect rect = new Rect(width / 2 - 140, height * .3f + 92, 280, 25);
				ShadowLabel(rect, "Esc to leave the run", key);
			}
			else
			{
				if (survivor.Health <= 0)
				{
					// The downed countdown rounds up, so 2.1 s of bleedout shows "3s".
					string status = survivor.Eliminated ? "Return next wave" : "Downed · " + Mathf.CeilToInt(survivor.Bleedout.AsFloat) + "s";
					ShadowLabel(new Rect(width / 2 - 180, height - 100, 360, 26), status, key);
				}
				var query = frame.Filter<HeistRaccoon, HeistSurvivor, Transform3D>();
				while (query.Next(out var entity, out _, out var other, out var transform))
				{
					// Revive prompts are drawn only over other players who are down but not
					// eliminated, one unit above their position.
					if (entity == owner || other.Health > 0 || other.Eliminated) continue;
					if (promptCamera == null) promptCamera = Session.LocalView.FollowCamera.GetComponentInChildren<Camera>();
					if (promptCamera == null) continue;
					Vector3 view = promptCamera.WorldToViewportPoint(transform.Position.ToUnityVector3() + Vector3.up);
					if (view.z > 0) ShadowLabel(new Rect(view.x * width - 110, (1 - view.y) * height - 30, 220, 25), "Hold " + (Session.LocalView.Input.UsingController ? Session.LocalView.Input.InteractButtonLabel : "E") + " to revive", key);
				}
				if (survivor.Reviving.IsValid && frame.TryGet(survivor.Reviving, out HeistSurvivor target))
				{
					ShadowLabel(new Rect(width / 2 - 180, height - 100, 360, 26), "Reviving", key);
					// The bar is full once the target's Revive value reaches 3.
					Progress(width / 2 - 60, height - 67, 120, Mathf.Clamp01(target.Revive.AsFloat / 3f));
				}
			}
		}

		private static void Progress(float x, float y, float width, float value)
		{
			// Draws a black shadow offset by 2 units, a faint track, then a white fill
			// proportional to value.
			ComicGui.Fill(new Rect(x + 2, y + 2, width, 3), new Color(0, 0, 0, .7f));
			ComicGui.Fill(new Rect(x, y, width, 2), new Color(1, 1, 1, .25f));
			ComicGui.Fill(new Rect(x, y, width * value, 2), Color.white);
		}

		/// <summary>
		/// A crop with zero or negative size means the whole texture.
		/// </summary>
		private static Rect Crop(Icon icon) => icon.Crop.width > 0 && icon.Crop.height > 0 ? icon.Crop : new Rect(0, 0, 1, 1);
		/// <summary>
		/// Scales the texture so its rotated bounding box fits the bounds, then applies Size.
		/// Example: a 100x50 crop at 90° in a 44x44 box gives a rotated box of 50x100, scale
		/// min(0.88, 0.44) = 0.44, and an unrotated rect of 44x22. The texture must be non-null.
		/// </summary>
		private static Rect Fit(Rect bounds, Icon icon)
		{
			Rect source = Crop(icon);
			float width = source.width * icon.Texture.width, height = source.height * icon.Texture.height;
			float sin = Mathf.Abs(Mathf.Sin(icon.Rotation * Mathf.Deg2Rad)), cos = Mathf.Abs(Mathf.Cos(icon.Rotation * Mathf.Deg2Rad));
			float scale = Mathf.Min(bounds.width / (width * cos + height * sin), bounds.height / (width * sin + height * cos));
			scale *= icon.Size > 0 ? icon.Size : 1f;
			return new Rect(bounds.center.x - width * scale / 2, bounds.center.y - height * scale / 2, width * scale, height * scale);
		}
		private static void DrawIcon(Rect bounds, Icon icon, Color tint)
		{
			if (icon.Texture == null || tint.a <= .001f) return;
			Rect rect = Fit(bounds, icon);
			var previous = GUI.color;
			var matrix = GUI.matrix;
			// Rotation pivots on the bounds centre; the shadow is offset by 2 units at 80% of the
			// tint's alpha.
			GUI.matrix = matrix * Matrix4x4.Translate(bounds.center) * Matrix4x4.Rotate(Quaternion.Euler(0, 0, icon.Rotation)) * Matrix4x4.Translate(-bounds.center);
			GUI.color = new Color(0, 0, 0, tint.a * .8f);
			GUI.DrawTextureWithTexCoords(new Rect(rect.x + 2, rect.y + 2, rect.width, rect.height), icon.Texture, Crop(icon), true);
			GUI.color = tint;
			GUI.DrawTextureWithTexCoords(rect, icon.Texture, Crop(icon), true);
			GUI.color = previous;
			GUI.matrix = matrix;
		}
		private static void ShadowLabel(Rect rect, string value, GUIStyle style, float alpha = 1)
		{
			var previous = GUI.color;
			// Draws a black copy offset by 2 units at 80% alpha beneath a white-tinted label, both
			// scaled by alpha.
			GUI.color = new Color(0, 0, 0, .8f * alpha);
			GUI.Label(new Rect(rect.x + 2, rect.y + 2, rect.width, rect.height), value, style);
			GUI.color = new Color(1, 1, 1, alpha);
			GUI.Label(rect, value, style);
			GUI.color = previous;
		}
	}
}
