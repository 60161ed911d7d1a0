/*
 * Serializable inspector block of weather tuning, read by the forecast evaluation and by the rain
 * particles. The forecast phase minimums are enforced again in WeatherSample.Evaluate, so shorter
 * values are raised rather than rejected.
 */
using System;
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>Inspector-authored weather tuning, with no data files or generated presets.</summary>
    [Serializable]
    public sealed class WeatherSettings
    {
        [Header("Forecast")]
        public bool Enabled = true;
        /// <summary>
        /// The seed feeds every forecast hash, so changing it changes which cycles are stormy and
        /// when strikes land.
        /// </summary>
        public int Seed = 173;

        /// <summary>
        /// With the defaults, rain starts 185 seconds into each 435-second cycle, after 150 seconds
        /// of clear sky and 35 of gathering.
        /// </summary>
        [Min(10f)] public float ClearSeconds = 150f;

        [Min(5f)] public float GatheringSeconds = 35f;
        [Min(15f)] public float RainSeconds = 100f;
        [Min(5f)] public float ClearingSeconds = 30f;
        [Min(10f)] public float DryingSeconds = 120f;
        [Tooltip("Offset into the repeating forecast. Zero starts dry, with rain after the clear/gathering periods.")]
        [Min(0f)] public float StartingOffsetSeconds;

        /// <summary>
        /// Compared once per cycle against a hash, so roughly this share of cycles becomes stormy.
        /// </summary>
        [Range(0f, 1f)] public float StormChance = 0.65f;

        [Header("Atmosphere")]
        [Range(0f, 0.03f)] public float ClearFogDensity = 0.0025f;
        [Range(0f, 0.06f)] public float RainFogDensity = 0.012f;
        [Range(0f, 1f)] public float GroundFogDensity = 0.22f;
        [Range(0.3f, 3f)] public float GroundFogHeight = 0.85f;
        public Color StormSky = new Color(0.22f, 0.29f, 0.39f);
        public Color StormHorizon = new Color(0.48f, 0.57f, 0.64f);
        public Color MistColor = new Color(0.67f, 0.77f, 0.79f);
        [Range(0f, 1f)] public float StormSunMultiplier = 0.38f;
        /// <summary>
        /// x and y become the horizontal x and z velocity of every rain drop.
        /// </summary>
        public Vector2 Wind = new Vector2(0.65f, 0.22f);

        [Header("Solid clouds")]
        [Range(0.1f, 0.8f)] public float CloudCoverage = 0.46f;
        [Range(40f, 200f)] public float CloudHeight = 62f;
        public Color CloudLight = new Color(0.96f, 0.97f, 1f);
        public Color CloudShade = new Color(0.68f, 0.75f, 0.85f);

        [Header("Water")]
        [Range(0f, 1f)] public float WetDarkening = 0.22f;
        [Range(0f, 1f)] public float PuddleCoverage = 0.38f;
        [Range(0f, 1f)] public float WetHighlights = 0.4f;
        /// <summary>
        /// Scaled by rain intensity and storm strength, and limited by a 100-drop credit cap per
        /// frame. Drops that fail the surface checks are still counted.
        /// </summary>
        [Range(100, 3000)] public int RainDropsPerSecond = 1400;

        [Header("Storm feedback")]
        [Range(0f, 1f)] public float LightningIntensity = 0.55f;
        [Range(0f, 1f)] public float RainVolume = 0.32f;
        [Range(0f, 1f)] public float ThunderVolume = 0.55f;
    }
}
