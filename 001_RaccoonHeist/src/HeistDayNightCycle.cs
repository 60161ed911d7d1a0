/*
 * Drives a cosmetic day/night cycle. Each LateUpdate derives the hour from the verified Quantum
 * frame number times its delta time, so clients at the same verified frame get the same hour. It
 * then sets the sun, ambient light, fog, global shader values and a runtime sky material. On
 * enable it checks its references, snapshots the current render settings and sun state, installs
 * the runtime sky and hides the authored dome. On disable it restores what it captured and
 * destroys the material. Optional weather darkens the lighting and adds flashes. A street-lighting
 * helper, to which lamps register, receives the hour, elapsed time and a camera anchor.
 */
using Quantum;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaccoonHeist
{
    /// <summary>
    /// Purely visual, server-derived clock. It advances from the verified Quantum
    /// frame clock so late joiners agree, but writes no simulation state and owns
    /// no gameplay decisions.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-30)]
    public sealed class HeistDayNightCycle : MonoBehaviour
    {
        [Tooltip("Shared cycle, lighting and sky tuning. Scene objects remain assigned below.")]
        [SerializeField] private GameSettings settings;
        [Header("Scene references")]
        [SerializeField] private HeistSession session;
        [SerializeField] private Light sun;
        [SerializeField] private Shader skyShader;
        [Tooltip("Optional fixed daytime dome, hidden while the dynamic sky is active.")]
        [SerializeField] private Renderer authoredSkyDome;
        [Tooltip("Optional cosmetic weather owner in the same persistent scene.")]
        [SerializeField] private HeistWeather weather;

        private static readonly int NightLighting = Shader.PropertyToID("_HeistNightLighting");
        private static readonly int SkyTop = Shader.PropertyToID("_SkyTop");
        private static readonly int SkyHorizon = Shader.PropertyToID("_SkyHorizon");
        private static readonly int SunDirection = Shader.PropertyToID("_SunDirection");
        private static readonly int SunColor = Shader.PropertyToID("_SunColor");
        private static readonly int MoonColor = Shader.PropertyToID("_MoonColor");
        private static readonly int Stars = Shader.PropertyToID("_Stars");
        private Material sky;
        private HeistStreetLighting streetLighting;
        /// <summary>
        /// captured is set only by CaptureLighting and cleared by RestoreLighting. LateUpdate and
        /// RestoreLighting do nothing outside that window.
        /// </summary>
        private bool captured, domeWasEnabled, sunWasEnabled;
        private Material originalSkybox;
        private Light originalSun;
        private Quaternion originalRotation;
        private Color originalLightColor, originalAmbientSky, originalAmbientEquator;
        private Color originalAmbientGround, originalFog;
        private float originalIntensity, originalReflection;
        private AmbientMode originalAmbientMode;
        private Vector4 originalNightLighting;
        private Color originalWeatherSky, originalWeatherHorizon;

        public float Hour { get; private set; }

        private void OnEnable()
        {
            // When a reference is missing, the component turns itself off before capturing, so
            // captured stays false and no restore or sky cleanup has anything to undo.
            if (settings == null || settings.DayNight == null || session == null ||
                sun == null || sun.type != LightType.Directional || skyShader == null)
            {
                Debug.LogError("Day/night needs GameSettings, a session, directional light and sky shader in the persistent scene.", this);
                enabled = false;
                return;
            }
            CaptureLighting(new Material(skyShader)
            {
                name = "Heist Sky (runtime)",
                hideFlags = HideFlags.HideAndDontSave
            });
            streetLighting = new HeistStreetLighting(true);
            // Runs one update at once, so lighting is correct on the first rendered frame.
            LateUpdate();
        }

        private void CaptureLighting(Material targetSky)
        {
            // The snapshot is taken before anything below changes the scene, so RestoreLighting
            // returns the authored values.
            originalSkybox = RenderSettings.skybox;
            originalSun = RenderSettings.sun;
            originalRotation = sun.transform.rotation;
            originalLightColor = sun.color;
            originalIntensity = sun.intensity;
            sunWasEnabled = sun.enabled;
            originalAmbientMode = RenderSettings.ambientMode;
            originalAmbientSky = RenderSettings.ambientSkyColor;
            originalAmbientEquator = RenderSettings.ambientEquatorColor;
            originalAmbientGround = RenderSettings.ambientGroundColor;
            originalReflection = RenderSettings.reflectionIntensity;
            originalFog = RenderSettings.fogColor;
            originalNightLighting = Shader.GetGlobalVector(NightLighting);
            originalWeatherSky = Shader.GetGlobalColor("_HeistWeatherSky");
            originalWeatherHorizon = Shader.GetGlobalColor("_HeistWeatherHorizon");
            if (authoredSkyDome != null)
            {
                domeWasEnabled = authoredSkyDome.enabled;
                authoredSkyDome.enabled = false;
            }
            captured = true;
            sky = targetSky;
            RenderSettings.skybox = sky;
            RenderSettings.sun = sun;
            RenderSettings.ambientMode = AmbientMode.Trilight;
            sun.enabled = true;
        }

        private void LateUpdate()
        {
            if (!captured) return;
            var c = settings.DayNight;
            // With no runner, game or verified frame, elapsed stays 0 and the clock shows
            // StartingHour.
            var frame = session.Runner?.Game?.Frames.Verified;
            double elapsed = frame == null ? 0.0 :
                frame.Number * frame.DeltaTime.AsDouble;
            // With StartingHour 6, CycleMinutes 20 and 600 s elapsed, progress is 0.25 + 0.5 =
            // 0.75, giving Hour 18. Max(1f, …) keeps the divisor positive for a zero or negative
            // cycle length.
            double progress = c.StartingHour / 24.0 +
                elapsed / (Mathf.Max(1f, c.CycleMinutes) * 60.0);
            // Keeping only the fractional part wraps the clock into 0–24 across any number of
            // days.
            Hour = (float)((progress - System.Math.Floor(progress)) * 24.0);
            ApplyLighting(Hour);
            // Street lighting centres on the local player's view, else the menu camera, else this
            // object.
            var anchor = session.LocalView != null ? session.LocalView.transform.position :
                session.MenuCamera != null ? session.MenuCamera.transform.position :
                transform.position;
            streetLighting?.Present(Hour, elapsed, anchor);
        }

        public void RegisterStreetLamp(HeistStreetLamp lamp) => streetLighting?.Register(lamp);

        private void ApplyLighting(float hour)
        {
            var c = settings.DayNight;
            // The sun moves 15° per hour. Rotating Vector3.back gives the direction toward the
            // sun: altitude is -1 at hour 0, 0 at hour 6 and 1 at hour 12.
            float sunAngle = hour * 15f - 90f;
            var rotation = Quaternion.Euler(sunAngle, c.SunHeading, 0f);
            Vector3 direction = rotation * Vector3.back;
            float altitude = direction.y;
            // day rises from 0 at altitude -0.15 to 1 at 0.3. twilight is 1 up to 0.05 and falls
            // to 0 by 0.5. sunUp and moonUp ramp over the first 0.35 and 0.3 of altitude above or
            // below the horizon.
            float day = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.15f, 0.3f, altitude));
            float twilight = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.05f, 0.5f, altitude));
            float sunUp = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.35f, altitude));
            float moonUp = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.3f, -altitude));

            // With no active weather, a default-constructed sample is used.
            var w = weather != null && weather.isActiveAndEnabled ? weather.Current : new WeatherSample();
            var weatherSettings = settings.Weather;
            // Below the horizon the light is flipped 180° in pitch, so the moon shines down from
            // the opposite side.
            sun.transform.rotation = altitude >= 0f
                ? rotation : Quaternion.Euler(sunAngle + 180f, c.SunHeading, 0f);
            sun.color = altitude >= 0f ? Color.Lerp(c.Sunlight, c.Twilight, twilight) : c.Moonlight;
            sun.intensity = altitude >= 0f ? c.SunIntensity * sunUp : c.MoonIntensity * moonUp;
            // Cloud scales the light toward the storm multiplier. A flash adds 1.8 intensity per
            // unit and tints the light toward a pale blue.
            sun.intensity = sun.intensity * Mathf.Lerp(1f, weatherSettings.StormSunMultiplier, w.Cloud) + w.Flash * 1.8f;
            sun.color = Color.Lerp(sun.color, new Color(.73f, .83f, 1f), Mathf.Clamp01(w.Flash));
            // Blends from NightAmbient to the captured scene ambient, so full daylight uses the
            // authored colours.
            RenderSettings.ambientSkyColor = Color.Lerp(c.NightAmbient, originalAmbientSky, day);
            RenderSettings.ambientEquatorColor = Color.Lerp(c.NightAmbient * .7f,
                Color.Lerp(originalAmbientEquator, c.Twilight * .5f, twilight * .35f), day);
            RenderSettings.ambientGroundColor = Color.Lerp(c.NightAmbient * .35f, originalAmbientGround, day);
            float ambientWeather = Mathf.Lerp(1f, .68f, w.Cloud);
            RenderSettings.ambientSkyColor = RenderSettings.ambientSkyColor * ambientWeather
                + new Color(.2f, .25f, .35f) * w.Flash;
            RenderSettings.ambientEquatorColor *= ambientWeather;
            RenderSettings.reflectionIntensity = originalReflection * Mathf.Lerp(.2f, 1f, day);
            var horizon = Color.Lerp(c.NightHorizon, Color.Lerp(c.DayHorizon, c.TwilightHorizon, twilight), day);
            var zenith = Color.Lerp(c.NightSky, Color.Lerp(c.DaySky, c.TwilightSky, twilight), day);
            // Storm colours are darkened at night to 0.22 or 0.18 of their value. Cloud then pulls
            // the horizon and zenith toward them, with the horizon limited to 85%.
            horizon = Color.Lerp(horizon, weatherSettings.StormHorizon * Mathf.Lerp(.22f, 1f, day), w.Cloud * .85f);
            zenith = Color.Lerp(zenith, weatherSettings.StormSky * Mathf.Lerp(.18f, 1f, day), w.Cloud);
            RenderSettings.fogColor = horizon;
            var night = c.NightPaint.linear;
            // The fourth component is night strength, reduced by up to 65% during a flash.
            Shader.SetGlobalVector(NightLighting, new Vector4(
                night.r, night.g, night.b, (1f - day) * (1f - w.Flash * .65f)));
            // Global colours are written in linear space, while the sky material receives the
            // colours unconverted.
            Shader.SetGlobalColor("_HeistWeatherSky", zenith.linear);
            Shader.SetGlobalColor("_HeistWeatherHorizon", horizon.linear);
            sky.SetColor(SkyTop, zenith);
            sky.SetColor(SkyHorizon, horizon);
            sky.SetVector(SunDirection, direction);
            sky.SetColor(SunColor, Color.Lerp(c.Sunlight, c.Twilight, twilight));
            sky.SetColor(MoonColor, c.Moonlight);
            sky.SetFloat(Stars, 1f - day);
        }

        private void OnDisable()
        {
            // The lamp helper is disposed before lighting is restored. The skybox is pointed back
            // at the original before its runtime material is destroyed.
            streetLighting?.Dispose();
            streetLighting = null;
            RestoreLighting();
            if (sky != null) Destroy(sky);
            sky = null;
        }

        private void RestoreLighting()
        {
            if (!captured) return;
            RenderSettings.skybox = originalSkybox;
            RenderSettings.sun = originalSun;
            RenderSettings.ambientMode = originalAmbientMode;
            RenderSettings.ambientSkyColor = originalAmbientSky;
            RenderSettings.ambientEquatorColor = originalAmbientEquator;
            RenderSettings.ambientGroundColor = originalAmbientGround;
            RenderSettings.reflectionIntensity = originalReflection;
            RenderSettings.fogColor = originalFog;
            Shader.SetGlobalVector(NightLighting, originalNightLighting);
            Shader.SetGlobalColor("_HeistWeatherSky", originalWeatherSky);
            Shader.SetGlobalColor("_HeistWeatherHorizon", originalWeatherHorizon);
            // The sun may already be destroyed during teardown, so it is restored only if it still
            // exists.
            if (sun != null)
            {
                sun.transform.rotation = originalRotation;
                sun.color = originalLightColor;
                sun.intensity = originalIntensity;
                sun.enabled = sunWasEnabled;
            }
            if (authoredSkyDome != null)
                authoredSkyDome.enabled = domeWasEnabled;
            captured = false;
        }
    }
}
