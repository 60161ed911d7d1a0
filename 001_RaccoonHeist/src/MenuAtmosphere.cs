/*
 * Drives the menu scene's sky, sun, ambient light, fog and weather shader globals from an hour of
 * day and a forecast, and spawns rain, snow and ground-mist particles around Focus. Apply records
 * the prior RenderSettings and global shader values on first use, creates the sky material, then
 * calls PresentLighting and BuildWeather. OnDisable writes those recorded values back and destroys
 * the effects object and the materials. Update reapplies after inspector edits; with live weather
 * it advances weatherTime, steps the paused particle systems by a clamped delta and re-presents
 * the lighting with any storm flash. Street lamps are handed to a HeistStreetLighting instance,
 * which PresentLighting drives with the hour, weatherTime and focus position.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaccoonHeist
{
    /// <summary>
    /// Lighting and weather preview for the main-menu scene. The render settings and weather
    /// shader globals are captured on the first Apply and restored in OnDisable. Weather
    /// particles are emitted once and held paused; with live weather they are stepped each
    /// frame and a storm adds lightning flashes on a 13-second cycle.
    /// </summary>
    [ExecuteAlways, DisallowMultipleComponent]
    public sealed class MenuAtmosphere : MonoBehaviour
    {
        public Light Sun;
        public Transform Focus;
        /// <summary>
        /// Apply returns without effect unless both shaders are assigned; the sky material and both
        /// particle materials are created from them.
        /// </summary>
        public Shader SkyShader;
        public Shader ParticleShader;

        /// <summary>
        /// Shared day/night and weather settings. Built-in defaults are used when it is not assigned.
        /// </summary>
        public GameSettings LightingSettings;

        // Serialized fallbacks for the daytime ambient colours.
        [HideInInspector] public Color DayAmbientSky = new Color(0.39844075f, 0.40057388f, 0.4037736f);
        [HideInInspector] public Color DayAmbientEquator = new Color(0.7433963f, 0.7433963f, 0.7433963f);
        [HideInInspector] public Color DayAmbientGround = new Color(0.23773581f, 0.23773581f, 0.23773581f);
        /// <summary>
        /// Full-day reflection intensity; PresentLighting scales it from 20% at night to 100% in
        /// full day through day01.
        /// </summary>
        [HideInInspector] public float DayReflection = 1f;

        /// <summary>
        /// When set, the fog takes the computed horizon colour; otherwise FogColor is used.
        /// </summary>
        public bool UseGameplayFogColor = true;

        /// <summary>
        /// Read only by RefreshStreetLights, which PresentLighting calls only while no street
        /// lighting exists, so later edits take effect after a disable or an explicit refresh.
        /// </summary>
        [HideInInspector] public HeistStreetLamp[] StreetLamps = Array.Empty<HeistStreetLamp>();
        public enum Weather { Clear, Overcast, Rain, Storm, Snow }
        // Steps the held particles and the storm lightning over time.
        public bool LiveWeather = true;
        /// <summary>
        /// Also read by BuildWeather: when set, the mist gets a slow drift and rain or snow becomes
        /// a looping emitter instead of a held snapshot.
        /// </summary>
        [Range(0.1f, 3f)]
        public float WeatherSpeed = 1f;
        /// <summary>
        /// Fallbacks used wherever LightingSettings is null.
        /// </summary>
        readonly GameSettings.DayNightSettings defaultDay = new();
        readonly WeatherSettings defaultWeather = new();

        /// <summary>
        /// Chooses the precipitation particles (Rain, Storm and Snow), lightning (Storm only) and
        /// the storm blend weight used in PresentLighting.
        /// </summary>
        public Weather Forecast = Weather.Overcast;
        /// <summary>
        /// Each hour is 15 degrees of sun pitch, so 6 and 18 put the sun on the horizon and 12 puts
        /// it overhead.
        /// </summary>
        [Range(0f, 24f)] public float Hour = 18.5f;
        [Range(0f, 360f)] public float SunHeading = 330f;

        /// <summary>Overall multiplier for the sun intensity and the ambient colours.</summary>
        [Range(0f, 3f)] public float Exposure = 1f;

        /// <summary>
        /// Constant flash floor; Update presents the larger of this and the storm strike.
        /// </summary>
        [Range(0f, 1f)] public float Lightning;
        [Range(0f, 0.08f)] public float FogDensity = 0.018f;
        public Color FogColor = new Color(0.24f, 0.3f, 0.39f);
        /// <summary>
        /// Multiplied by 80 for the mist particle count, so 0.28 gives 22 puffs.
        /// </summary>
        [Range(0f, 1f)] public float GroundMist = 0.28f;
        /// <summary>
        /// Multiplied by 1200 for the held drop count (0.65 gives 780), and feeds the live emission
        /// rate and, for Rain or Storm, the first _HeistWeather channel.
        /// </summary>
        [Range(0f, 1f)] public float Precipitation = 0.65f;
        /// <summary>
        /// Feeds only the second and third _HeistWeather channels; the storm weight used for colour
        /// and sun dimming comes from Forecast instead.
        /// </summary>
        [Range(0f, 1f)] public float Wetness = 0.65f;
        /// <summary>
        /// Added to the rounded WeatherMoment × 100 to seed the particle layout, so 123 and 2 give
        /// seed 323.
        /// </summary>
        [Min(0)] public int Seed = 123;
        [Tooltip("Starting weather moment. With Animate Weather off, this becomes a held composition snapshot.")]
        [Range(0f, 10f)] public float WeatherMoment = 2f;
        /// <summary>
        /// Lets Update animate weather in edit mode.
        /// </summary>
        [HideInInspector] public bool PreviewWeather;

        /// <summary>
        /// Both stay null until BuildWeather runs; rainSystem stays null for Clear and Overcast.
        /// </summary>
        ParticleSystem rainSystem, mistSystem;
        HeistStreetLighting streetLighting;
        /// <summary>
        /// Realtime seconds at the previous Update, reset by BuildWeather so the first step after a
        /// rebuild is short.
        /// </summary>
        double lastUpdate;
        float weatherTime;
        Material sky, rainMaterial, mistMaterial;
        GameObject effects;
        /// <summary>
        /// captured guards the one-time save of scene settings; refresh defers Apply to Update;
        /// interior hides the effects and disables fog.
        /// </summary>
        bool captured, refresh, interior;
        /// <summary>
        /// Values saved by Apply before its first change and written back in OnDisable.
        /// </summary>
        Material oldSky;
        Light oldSun;
        bool oldFog;
        FogMode oldMode;
        float oldDensity;
        float oldReflection;
        Color oldFogColor, oldAmbient, oldEquator, oldGround;
        AmbientMode oldAmbientMode;
        Vector4 oldNight;
        Vector4 oldWeather, oldWet;
        Color oldWeatherSky, oldWeatherHorizon;

        /// <summary>
        /// Only Sun and Focus are checked here; Apply also requires both shaders.
        /// </summary>
        void OnEnable() { if (Sun != null && Focus != null) Apply(); }
        /// <summary>
        /// Only flags the change; the rebuild runs at the next Update.
        /// </summary>
        void OnValidate() => refresh = true;

        void Update()
        {
            if (refresh) { refresh = false; Apply(); }
            double now = Time.realtimeSinceStartupAsDouble;
            // Real time keeps this advancing in edit mode; the 0.05 s cap stops a long gap since
            // lastUpdate from jumping particles or the lightning phase.
            float dt = Mathf.Min(0.05f, (float) (now - lastUpdate)); lastUpdate = now;
            // lastUpdate is still refreshed when returning here, so turning weather on later does
            // not produce one large step.
            if (!LiveWeather || (!Application.isPlaying && !PreviewWeather)) return;
            dt *= WeatherSpeed;
            weatherTime += dt;
            // Advance by dt without restarting, then pause so the systems move only through these
            // manual steps.
            if (rainSystem != null) { rainSystem.Simulate(dt, false, false, false); rainSystem.Pause(); }
            if (mistSystem != null) { mistSystem.Simulate(dt, false, false, false); mistSystem.Pause(); }
            if (Sun != null)
            {
                // phase repeats every 13 s; a sharp pulse peaks at 4.1 and falls to zero 1/22 s
                // either side, and a weaker 0.65 pulse peaks at 4.37 with a 0.1 s half-width. At
                // phase 4.12 the first gives 1 − 0.02 × 22 = 0.56 and the second 0, so strike is
                // 0.56 before LightningIntensity scales it.
                float phase = Mathf.Repeat(weatherTime, 13f);
                float strike = Forecast == Weather.Storm
                    ? Mathf.Max(Mathf.Clamp01(1f - Mathf.Abs(phase - 4.1f) * 22f), Mathf.Clamp01(1f - Mathf.Abs(phase - 4.37f) * 10f) * 0.65f)
                    : 0f;
                var weather = LightingSettings != null ? LightingSettings.Weather : defaultWeather;
                PresentLighting(Mathf.Max(Lightning, strike * weather.LightningIntensity));
            }
        }

        /// <summary>
        /// Captures the current render settings and weather globals once, then presents the
        /// lighting and rebuilds the weather effects.
        /// </summary>
        public void Apply()
        {
            // Missing references leave the scene untouched and nothing is recorded.
            if (Sun == null || Focus == null || SkyShader == null || ParticleShader == null) return;
            // Saving only once keeps the scene's values from before any change here, so later
            // Apply calls do not record this component's own output as the state to restore.
            if (!captured)
            {
                oldSky = RenderSettings.skybox; oldSun = RenderSettings.sun; oldFog = RenderSettings.fog;
                oldMode = RenderSettings.fogMode; oldDensity = RenderSettings.fogDensity; oldFogColor = RenderSettings.fogColor;
                oldAmbientMode = RenderSettings.ambientMode; oldAmbient = RenderSettings.ambientSkyColor;
                oldEquator = RenderSettings.ambientEquatorColor; oldGround = RenderSettings.ambientGroundColor;
                oldReflection = RenderSettings.reflectionIntensity;
                oldNight = Shader.GetGlobalVector("_HeistNightLighting");
                oldWeather = Shader.GetGlobalVector("_HeistWeather");
                oldWet = Shader.GetGlobalVector("_HeistWetSurface");
                oldWeatherSky = Shader.GetGlobalColor("_HeistWeatherSky");
                oldWeatherHorizon = Shader.GetGlobalColor("_HeistWeatherHorizon");
                captured = true;
                // Created only alongside the save; OnDisable destroys it and clears captured, so
                // the next Apply creates a new one.
                sky = new Material(SkyShader) { hideFlags = HideFlags.HideAndDontSave };
            }
            PresentLighting(Lightning);
            BuildWeather();
        }

        /// <summary>
        /// Repeating the current value does nothing. Going indoors hides the effects; coming back
        /// rebuilds them, which also resets weatherTime to WeatherMoment.
        /// </summary>
        public void SetInterior(bool value)
        {
            if (interior == value) return;
            interior = value;
            if (effects != null) { if (interior) effects.SetActive(false); else BuildWeather(); }
            PresentLighting(Lightning);
        }

        public void PresentLighting(float flashAmount)
        {
            // Nothing happens before Apply has created the sky material.
            if (sky == null || Sun == null) return;
            var day = LightingSettings != null ? LightingSettings.DayNight : defaultDay;
            var weather = LightingSettings != null ? LightingSettings.Weather : defaultWeather;
            // Storm blend weight: 0 for Clear, 1 for Storm, and 0.65 for every other forecast
            // including Snow.
            float wetness = Forecast switch {
                Weather.Clear => 0f,
                Weather.Overcast => 0.65f,
                Weather.Rain => 0.65f,
                Weather.Storm => 1f,
                _ => 0.65f,
            };
            // sunHeight works out to the sine of Hour × 15 − 90 degrees: 1 at 12, 0 at 6 and 18,
            // and about −0.13 at the default 18.5.
            Quaternion sunRotation = Quaternion.Euler(Hour * 15f - 90f, SunHeading, 0f);
            Vector3 sunDirection = sunRotation * Vector3.back;
            float sunHeight = sunDirection.y;
            // At sunHeight −0.13, day01 ≈ 0.006, twilight = 1, sunUp = 0 and moonUp ≈ 0.40, so the
            // scene is almost fully night with the moon at 40% intensity.
            float day01 = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.15f, 0.30f, sunHeight));
            float twilight = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.05f, 0.5f, sunHeight));
            float sunUp = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.35f, sunHeight));
            float moonUp = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.30f, -sunHeight));
            // Below the horizon the light's pitch is offset by 180 degrees, so it shines from the
            // opposite side of the sky as moonlight.
            Sun.transform.rotation = sunDirection.y >= 0f ? sunRotation : Quaternion.Euler(Hour * 15f + 90f, SunHeading, 0f);
            Sun.color = sunHeight >= 0f ? Color.Lerp(day.Sunlight, day.Twilight, twilight) : day.Moonlight;
            Sun.intensity = sunHeight >= 0f ? day.SunIntensity * sunUp : day.MoonIntensity * moonUp;
            // The storm weight dims the base light toward StormSunMultiplier, a flash adds 1.8 per
            // unit, and Exposure scales the sum.
            Sun.intensity = (Sun.intensity * Mathf.Lerp(1f, weather.StormSunMultiplier, wetness) + flashAmount * 1.8f) * Exposure;
            // A full flash tints the light fully to pale blue; partial flashes blend
            // proportionally.
            Sun.color = Color.Lerp(Sun.color, new Color(0.73f, 0.83f, 1f), Mathf.Clamp01(flashAmount));
            RenderSettings.sun = Sun; RenderSettings.skybox = sky;
            RenderSettings.ambientMode = AmbientMode.Trilight;
            // Ambient darkening factor: 1 for Clear, about 0.79 at 0.65 storm weight, 0.68 for
            // Storm.
            float weatherDarken = Mathf.Lerp(1f, 0.68f, wetness);
            RenderSettings.ambientSkyColor = (Color.Lerp(day.NightAmbient, DayAmbientSky, day01) * weatherDarken + new Color(0.2f, 0.25f, 0.35f) * flashAmount) * Exposure;
            RenderSettings.ambientEquatorColor = Color.Lerp(day.NightAmbient * 0.7f, Color.Lerp(DayAmbientEquator, day.Twilight * 0.5f, twilight * 0.35f), day01) * weatherDarken * Exposure;
            // The ground colour gets no weather darkening or flash.
            RenderSettings.ambientGroundColor = Color.Lerp(day.NightAmbient * 0.35f, DayAmbientGround, day01) * Exposure;
            RenderSettings.reflectionIntensity = DayReflection * Mathf.Lerp(0.2f, 1f, day01);
            Color horizon = Color.Lerp(day.NightHorizon, Color.Lerp(day.DayHorizon, day.TwilightHorizon, twilight), day01);
            Color skyColor = Color.Lerp(day.NightSky, Color.Lerp(day.DaySky, day.TwilightSky, twilight), day01);
            // Storm colours are dimmed at night (to 22% and 18%) before blending, so stormy nights
            // stay dark.
            horizon = Color.Lerp(horizon, weather.StormHorizon * Mathf.Lerp(0.22f, 1f, day01), wetness * 0.85f);
            skyColor = Color.Lerp(skyColor, weather.StormSky * Mathf.Lerp(0.18f, 1f, day01), wetness);
            // Fog is off indoors or whenever density is zero.
            RenderSettings.fog = !interior && FogDensity > 0f;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogDensity = FogDensity;
            RenderSettings.fogColor = UseGameplayFogColor ? horizon : FogColor;
            sky.SetColor("_SkyTop", skyColor); sky.SetColor("_SkyHorizon", horizon);
            sky.SetVector("_SunDirection", sunDirection);
            sky.SetColor("_SunColor", Color.Lerp(day.Sunlight, day.Twilight, twilight));
            sky.SetColor("_MoonColor", day.Moonlight); sky.SetFloat("_Stars", 1f - day01);
            Color nightPaint = day.NightPaint.linear;
            // The w channel is the night weight, cut by up to 65% during a full flash.
            Shader.SetGlobalVector("_HeistNightLighting", new Vector4(nightPaint.r, nightPaint.g, nightPaint.b, (1f - day01) * (1f - flashAmount * 0.65f)));
            Shader.SetGlobalColor("_HeistWeatherSky", skyColor.linear);
            Shader.SetGlobalColor("_HeistWeatherHorizon", horizon.linear);
            // x is precipitation only for Rain or Storm, y and z come from the Wetness field, w is
            // the storm weight.
            Shader.SetGlobalVector("_HeistWeather", new Vector4(Forecast == Weather.Rain || Forecast == Weather.Storm ? Precipitation : 0f, Wetness, Wetness * 0.6f, wetness));
            Shader.SetGlobalVector("_HeistWetSurface", new Vector4(weather.WetDarkening, weather.PuddleCoverage, weather.WetHighlights, weather.Enabled ? 1f : 0f));
            // Street lighting is built lazily on the first presentation and after OnDisable has
            // disposed it.
            if (streetLighting == null) RefreshStreetLights();
            streetLighting.Present(Hour, weatherTime, Focus != null ? Focus.position : transform.position);
        }

        /// <summary>Rebuilds the street lighting from the assigned lamps.</summary>
        public void RefreshStreetLights()
        {
            // Disposes the previous instance before replacing it.
            streetLighting?.Dispose();
            streetLighting = new HeistStreetLighting(false);
            foreach (var lamp in StreetLamps) if (lamp != null) streetLighting.Register(lamp);
        }

        /// <summary>
        /// Resets weatherTime to WeatherMoment, destroys the previous effects object and both
        /// particle materials, and rebuilds them from a seeded generator, so the same Seed and
        /// WeatherMoment reproduce the same layout.
        /// </summary>
        void BuildWeather()
        {
            weatherTime = WeatherMoment;
            lastUpdate = Time.realtimeSinceStartupAsDouble;
            DestroyOwned(effects); DestroyOwned(rainMaterial); DestroyOwned(mistMaterial);
            // Hidden and unsaved, parented under this object; inactive while indoors.
            effects = new GameObject("Frozen atmosphere (preview)") { hideFlags = HideFlags.HideAndDontSave };
            effects.transform.SetParent(transform, false); effects.SetActive(!interior);
            var random = new System.Random(Seed + Mathf.RoundToInt(WeatherMoment * 100f));
            mistMaterial = new Material(ParticleShader) { hideFlags = HideFlags.HideAndDontSave };
            mistMaterial.SetFloat("_Streak", 0f);
            var mist = Particles("Ground mist", mistMaterial);
            mistSystem = mist; rainSystem = null;
            int mistCount = Mathf.RoundToInt(GroundMist * 80f);
            // Each puff is placed within a 44 m square around Focus, tinted 0.15 brighter than
            // FogColor at 0.18 alpha, with a 10000 s lifetime so it never expires while held.
            for (int i = 0; i < mistCount; i++) mist.Emit(new ParticleSystem.EmitParams {
                position = Focus.position + new Vector3(Range(-22f, 22f, ref random), -0.8f + Range(0f, 0.6f, ref random), Range(-22f, 22f, ref random)),
                startSize3D = new Vector3(Range(4f, 9f, ref random), Range(0.4f, 1.1f, ref random), 1f), startColor = new Color(FogColor.r + 0.15f, FogColor.g + 0.15f, FogColor.b + 0.15f, 0.18f),
                startLifetime = 10000f, velocity = Vector3.zero}, 1);
            // A tiny step makes the emitted particles present before the system is frozen.
            mist.Simulate(0.001f, false, false, false); mist.Pause();
            if (LiveWeather) {
                var drift = mist.velocityOverLifetime; drift.enabled = true;
                drift.x = new ParticleSystem.MinMaxCurve(0.035f); drift.y = new ParticleSystem.MinMaxCurve(0f); drift.z = new ParticleSystem.MinMaxCurve(0.015f);
            }
            // Clear and Overcast end here with mist only.
            if (Forecast == Weather.Clear || Forecast == Weather.Overcast) return;
            rainMaterial = new Material(ParticleShader) { hideFlags = HideFlags.HideAndDontSave };
            bool snow = Forecast == Weather.Snow;
            rainMaterial.SetFloat("_Streak", snow ? 0f : 1f);
            var rain = Particles(snow ? "Held snow" : "Held rain", rainMaterial);
            rainSystem = rain;
            int count = Mathf.RoundToInt(Precipitation * 1200f);
            for (int i = 0; i < count; i++) rain.Emit(new ParticleSystem.EmitParams {
                position = Focus.position + new Vector3(Range(-22f, 22f, ref random), Range(-0.6f, 12f, ref random), Range(-22f, 22f, ref random)),
                startSize3D = snow ? Vector3.one * Range(0.04f, 0.1f, ref random) : new Vector3(0.025f, Range(0.2f, 0.5f, ref random), 1f),
                startColor = new Color(0.75f, 0.85f, 1f, snow ? 0.8f : 0.42f), startLifetime = 10000f, velocity = Vector3.zero}, 1);
            // Without live weather this frozen layout is the final state.
            rain.Simulate(0.001f, false, false, false); rain.Pause();
            if (LiveWeather) {
                // Live mode discards the held drops and turns the system into a looping box
                // emitter 10 m above Focus.
                rain.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                rain.transform.position = Focus.position + Vector3.up * 10f;
                var main = rain.main; main.loop = true; main.duration = 8f; main.startLifetime = snow ? 14f : 1.5f;
                main.startSize3D = true; main.startSizeX = snow ? 0.065f : 0.018f; main.startSizeY = snow ? 0.065f : 0.35f; main.startSizeZ = 0.065f;
                // Overrides the 1400 cap set in Particles; at 0.65 precipitation, rain emits about
                // 812 drops a second and keeps around 1220 alive over its 1.5 s life.
                main.startColor = new Color(0.6f, 0.75f, 0.82f, snow ? 0.75f : 0.33f); main.maxParticles = 3200;
                var shape = rain.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Box; shape.scale = new Vector3(30f, 0.1f, 30f);
                var velocity = rain.velocityOverLifetime; velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.World;
                velocity.x = new ParticleSystem.MinMaxCurve(snow ? 0.22f : 0.8f); velocity.y = new ParticleSystem.MinMaxCurve(snow ? -0.85f : -8.5f); velocity.z = new ParticleSystem.MinMaxCurve(0.13f);
                var emission = rain.emission; emission.enabled = true; emission.rateOverTime = Precipitation * (snow ? 180f : 1250f);
                // Pre-warm for about one lifetime so the fall column is already full: rain falls
                // 8.5 m/s × 1.4 s ≈ 12 m, and snow 0.85 m/s × 12 s ≈ 10 m.
                rain.Simulate(snow ? 12f : 1.4f, false, true, false); rain.Pause();
            }
        }

        /// <summary>
        /// Requires effects to exist. Emission and shape are turned off so particles appear only
        /// through explicit Emit calls; world space keeps them fixed if the parent moves.
        /// </summary>
        ParticleSystem Particles(string label, Material material)
        {
            var go = new GameObject(label); go.transform.SetParent(effects.transform, false);
            var system = go.AddComponent<ParticleSystem>(); system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main; main.playOnAwake = false; main.startSpeed = 0f; main.startSize3D = true; main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 1400; main.cullingMode = ParticleSystemCullingMode.PauseAndCatchup;
            var emission = system.emission; emission.enabled = false; var shape = system.shape; shape.enabled = false;
            var renderer = go.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.Off;
            system.Play(); return system;
        }

        /// <summary>
        /// Deferred Destroy is used in play mode and DestroyImmediate in edit mode, where deferred
        /// destruction cannot run.
        /// </summary>
        static void DestroyOwned(UnityEngine.Object value) { if (value == null) return; if (Application.isPlaying) Destroy(value); else DestroyImmediate(value); }

        /// <summary>
        /// Restores the saved scene state only if Apply recorded it.
        /// </summary>
        void OnDisable()
        {
            streetLighting?.Dispose();
            streetLighting = null;
            if (captured)
            {
                RenderSettings.skybox = oldSky; RenderSettings.sun = oldSun; RenderSettings.fog = oldFog; RenderSettings.fogMode = oldMode;
                RenderSettings.fogDensity = oldDensity; RenderSettings.fogColor = oldFogColor; RenderSettings.ambientMode = oldAmbientMode;
                RenderSettings.ambientSkyColor = oldAmbient; RenderSettings.ambientEquatorColor = oldEquator; RenderSettings.ambientGroundColor = oldGround;
                RenderSettings.reflectionIntensity = oldReflection;
                Shader.SetGlobalVector("_HeistNightLighting", oldNight);
                Shader.SetGlobalVector("_HeistWeather", oldWeather);
                Shader.SetGlobalVector("_HeistWetSurface", oldWet);
                Shader.SetGlobalColor("_HeistWeatherSky", oldWeatherSky);
                Shader.SetGlobalColor("_HeistWeatherHorizon", oldWeatherHorizon);
            }
            // Cleared so the next Apply saves the scene state again.
            captured = false;
            DestroyOwned(effects); DestroyOwned(sky); DestroyOwned(rainMaterial); DestroyOwned(mistMaterial);
        }

        /// <summary>
        /// Draws a uniform value between min and max from the shared seeded generator, so the order
        /// of calls determines the layout.
        /// </summary>
        static float Range(float min, float max, ref System.Random random) => Mathf.Lerp(min, max, (float) random.NextDouble());
    }
}
