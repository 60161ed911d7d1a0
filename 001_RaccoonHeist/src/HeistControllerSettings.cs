/*
 * Holds the player's controller tuning, stores it in PlayerPrefs under keys sharing one prefix,
 * and turns raw stick input into usable values. Load starts from the field initial values and
 * clamps each stored value into the same ranges the settings menu keeps. Save writes every field
 * except LongPressSeconds, then flushes. Deadzone rescales a stick vector between an inner and
 * outer radius. LookDegrees turns a stick vector into this frame's turn in degrees, using the
 * response curve, the sensitivities, the aim blend and the invert flag.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace RaccoonHeist
{
    // Deterministic tuning for stick-rate aiming. Split horizontal/vertical
    // sensitivity gives independent control; Quantum remains unaware of pixels.
    public sealed class HeistControllerSettings
    {
        private const string Prefix = "Heist.Controller.";

        public float Horizontal = 240f;
        public float Vertical = 180f;
        public float Ads = .7f;
        public float MoveDeadzone = .1f;
        public float LookDeadzone = .06f;
        public float OuterDeadzone = .98f;
        public float TriggerThreshold = .12f;
        public float Assist = 1f;
        public float Vibration = .75f;
        /// <summary>
        /// 0 is responsive, 1 standard and 2 linear, matching the menu labels. Load clamps it to
        /// 0–2.
        /// </summary>
        public int Curve;
        public bool InvertY, ToggleSprint = true, ToggleCrouch;
        // Hold time on the west button before an exit press becomes a reload instead.
        public float LongPressSeconds = .4f;

        public static HeistControllerSettings Load()
        {
            var settings = new HeistControllerSettings();
            settings.Horizontal = Read("Horizontal", settings.Horizontal, 60f, 600f);
            settings.Vertical = Read("Vertical", settings.Vertical, 60f, 480f);
            settings.Ads = Read("ADS", settings.Ads, .2f, 1.5f);
            settings.MoveDeadzone = Read("MoveDeadzone", settings.MoveDeadzone, 0f, .3f);
            settings.LookDeadzone = Read("LookDeadzone", settings.LookDeadzone, 0f, .3f);
            settings.OuterDeadzone = Read("OuterDeadzone", settings.OuterDeadzone, .8f, 1f);
            settings.TriggerThreshold = Read("Trigger", settings.TriggerThreshold, .05f, .5f);
            settings.Assist = Read("Assist", settings.Assist, 0f, 1f);
            settings.Vibration = Read("Vibration", settings.Vibration, 0f, 1f);
            settings.Curve = Mathf.Clamp(PlayerPrefs.GetInt(Prefix + "Curve", 0), 0, 2);
            settings.InvertY = PlayerPrefs.GetInt(Prefix + "InvertY", 0) != 0;
            settings.ToggleSprint = PlayerPrefs.GetInt(Prefix + "ToggleSprint", 1) != 0;
            settings.ToggleCrouch = PlayerPrefs.GetInt(Prefix + "ToggleCrouch", 0) != 0;
            return settings;
        }

        private static float Read(string key, float fallback, float min, float max)
        {
            // A stored NaN or infinity falls back to the default instead of being clamped.
            float value = PlayerPrefs.GetFloat(Prefix + key, fallback);
            return float.IsNaN(value) || float.IsInfinity(value)
                ? fallback : Mathf.Clamp(value, min, max);
        }

        public void Save()
        {
            PlayerPrefs.SetFloat(Prefix + "Horizontal", Horizontal);
            PlayerPrefs.SetFloat(Prefix + "Vertical", Vertical);
            PlayerPrefs.SetFloat(Prefix + "ADS", Ads);
            PlayerPrefs.SetFloat(Prefix + "MoveDeadzone", MoveDeadzone);
            PlayerPrefs.SetFloat(Prefix + "LookDeadzone", LookDeadzone);
            PlayerPrefs.SetFloat(Prefix + "OuterDeadzone", OuterDeadzone);
            PlayerPrefs.SetFloat(Prefix + "Trigger", TriggerThreshold);
            PlayerPrefs.SetFloat(Prefix + "Assist", Assist);
            PlayerPrefs.SetFloat(Prefix + "Vibration", Vibration);
            PlayerPrefs.SetInt(Prefix + "Curve", Curve);
            PlayerPrefs.SetInt(Prefix + "InvertY", InvertY ? 1 : 0);
            PlayerPrefs.SetInt(Prefix + "ToggleSprint", ToggleSprint ? 1 : 0);
            PlayerPrefs.SetInt(Prefix + "ToggleCrouch", ToggleCrouch ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// A magnitude at or below inner gives zero. Above that, input maps linearly so inner
        /// becomes 0 and outer becomes 1, keeping the direction. With inner 0.1, outer 0.98 and
        /// magnitude 0.54, the result is 0.44 / 0.88 = 0.5. Max(.01) keeps the divisor positive if
        /// outer is not above inner.
        /// </summary>
        public static Vector2 Deadzone(Vector2 raw, float inner, float outer = 1f)
        {
            float m = raw.magnitude;
            if (m <= inner || m < .00001f) return Vector2.zero;
            return raw / m * Mathf.Clamp01((m - inner) / Mathf.Max(.01f, outer - inner));
        }

        // On foot the view button is free (it only works the windows in a vehicle), so it
        // recenters the camera.
        public bool RecenterPressed(Gamepad pad) => pad != null && pad.selectButton.wasPressedThisFrame;

        // Degrees for this frame. Quantum receives player-specific output deltas.
        public Vector2 LookDegrees(Vector2 stick, float adsBlend, float seconds)
        {
            // Capped at 1, so corner input on square stick ranges turns no faster than full tilt.
            float m = Mathf.Clamp01(stick.magnitude);
            if (m <= 0f) return Vector2.zero;
            // Every curve reaches 1 at full tilt. At half tilt, linear gives 0.5, standard gives
            // 0.5^1.8 ≈ 0.287, and responsive gives 0.325 + 0.044 ≈ 0.369.
            float response = Curve == 2 ? m : Curve == 1 ? Mathf.Pow(m, 1.8f) : .65f * m + .35f * m * m * m;
            var direction = stick / m * response;
            // Sensitivity blends from 1 toward Ads as adsBlend goes from 0 to 1. Frame time is
            // capped at 0.05 s so a hitch cannot cause a large jump. Full right at 240 °/s over
            // 1/60 s gives 4°.
            float scale = Mathf.Lerp(1f, Ads, adsBlend) * Mathf.Min(seconds, .05f);
            return new Vector2(direction.x * Horizontal, direction.y * Vertical * (InvertY ? -1f : 1f)) * scale;
        }
    }
}
