/*
 * A ScriptableObject asset holding the match's shared day/night and weather settings, created from
 * the Raccoon Heist asset menu. The nested serializable class keeps inspector-edited fields
 * private and exposes them only through read-only properties.
 */
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>Shared non-scoring match defaults, including time and weather.</summary>
    [CreateAssetMenu(fileName = "GameSettings", menuName = "Raccoon Heist/Game Settings")]
    public sealed class GameSettings : ScriptableObject
    {
        [System.Serializable]
        public sealed class DayNightSettings
        {
            /// <summary>
            /// Min(1) keeps the cycle length above zero. At the default 20 real minutes per 24
            /// in-game hours, one in-game hour lasts 50 real seconds.
            /// </summary>
            [Header("Cycle"),
             Tooltip("Real minutes for a full 24-hour cycle. Every client uses the same baked settings."),
             SerializeField, Min(1f)] private float cycleMinutes = 20f;
            /// <summary>
            /// Clamped to 0–24 in the inspector. The default of 8 is two hours after the sunrise
            /// hour given in the tooltip.
            /// </summary>
            [Tooltip("Hour at the beginning of a new heist and on the menu. 6 = sunrise, 18 = sunset."),
             SerializeField, Range(0f, 24f)] private float startingHour = 8f;
            [Tooltip("Compass heading of the sun's path, in degrees."),
             SerializeField, Range(0f, 360f)] private float sunHeading = 330f;

            /// <summary>
            /// Min(0) stops either light intensity from going negative in the inspector, though
            /// zero is still allowed.
            /// </summary>
            [Header("Lighting"),
             SerializeField, Min(0f)] private float sunIntensity = 1.35f;
            [SerializeField, Min(0f)] private float moonIntensity = 0.24f;
            [SerializeField] private Color sunlight = new Color(1f, 0.957f, 0.839f);
            [SerializeField] private Color twilight = new Color(1f, 0.52f, 0.28f);
            [SerializeField] private Color moonlight = new Color(0.48f, 0.62f, 1f);
            [Tooltip("Night multiplier for the comic paint. Local lights and emission remain bright."),
             SerializeField] private Color nightPaint = new Color(0.53f, 0.63f, 0.83f);
            [SerializeField] private Color nightAmbient = new Color(0.09f, 0.13f, 0.24f);
            [Header("Sky"),
             SerializeField] private Color daySky = new Color(0.25f, 0.52f, 0.8f);
            [SerializeField] private Color dayHorizon = new Color(0.7f, 0.82f, 0.91f);
            [SerializeField] private Color twilightSky = new Color(0.24f, 0.19f, 0.39f);
            [SerializeField] private Color twilightHorizon = new Color(0.95f, 0.43f, 0.22f);
            [SerializeField] private Color nightSky = new Color(0.018f, 0.027f, 0.075f);
            [SerializeField] private Color nightHorizon = new Color(0.07f, 0.11f, 0.21f);

            /// <summary>
            /// Getters only, so runtime code can read the baked values but cannot change the asset
            /// through these properties.
            /// </summary>
            public float CycleMinutes => cycleMinutes;
            public float StartingHour => startingHour;
            public float SunHeading => sunHeading;
            public float SunIntensity => sunIntensity;
            public float MoonIntensity => moonIntensity;
            public Color Sunlight => sunlight;
            public Color Twilight => twilight;
            public Color Moonlight => moonlight;
            public Color NightPaint => nightPaint;
            public Color NightAmbient => nightAmbient;
            public Color DaySky => daySky;
            public Color DayHorizon => dayHorizon;
            public Color TwilightSky => twilightSky;
            public Color TwilightHorizon => twilightHorizon;
            public Color NightSky => nightSky;
            public Color NightHorizon => nightHorizon;
        }

        /// <summary>
        /// Both groups are created with `new`, so a freshly created asset already has every default
        /// above before anything is serialized.
        /// </summary>
        [Tooltip("Shared visual time and lighting. Edit outside Play Mode, then bake the active co-op level."),
         SerializeField] private DayNightSettings dayNight = new DayNightSettings();
        [Tooltip("Shared cosmetic weather. Edit outside Play Mode, then bake the active co-op level."),
         SerializeField] private WeatherSettings weather = new WeatherSettings();

        public DayNightSettings DayNight => dayNight;
        public WeatherSettings Weather => weather;
    }
}
