/*
 * Computes the weather at a given time as a pure function of elapsed seconds and settings, so any
 * machine with the same inputs gets the same sample. Evaluate divides time into repeating cycles
 * of clear, gathering, rain, clearing and drying phases. It hashes the cycle number for storm
 * strength and storm chance, and blends each channel with smoothstep ramps. Lightning strikes are
 * scheduled in fixed 17-second slots counted from the start of the rain phase.
 */
using System;
using UnityEngine;

namespace RaccoonHeist
{
    public readonly struct WeatherSample
    {
        public readonly float Rain, Cloud, Wetness, Puddles, Storm, Flash;
        public readonly float StrikeAge, StrikeBearing;
        public readonly long StrikeId;

        WeatherSample(float rain, float cloud, float wetness, float puddles, float storm,
            float flash, float age, float bearing, long strikeId)
        {
            Rain = rain;
            Cloud = cloud;
            Wetness = wetness;
            Puddles = puddles;
            Storm = storm;
            Flash = flash;
            StrikeAge = age;
            StrikeBearing = bearing;
            StrikeId = strikeId;
        }

        public static WeatherSample Evaluate(double seconds, WeatherSettings s)
        {
            if (!s.Enabled)
                return default;

            // Each phase length is floored in the same way as the inspector minimums. The defaults
            // give a cycle of 150 + 35 + 100 + 30 + 120 = 435 seconds.
            double clear = Math.Max(10f, s.ClearSeconds);
            double gather = Math.Max(5f, s.GatheringSeconds);
            double rain = Math.Max(15f, s.RainSeconds);
            double breaks = Math.Max(5f, s.ClearingSeconds);
            double dry = Math.Max(10f, s.DryingSeconds);
            double cycle = clear + gather + rain + breaks + dry;
            double elapsed = Math.Max(0d, seconds + s.StartingOffsetSeconds);
            // block numbers the cycle, and local is the time since rain began, negative before
            // that. With the defaults, elapsed 500 gives block 1, phase 65 and local -120.
            long block = (long)Math.Floor(elapsed / cycle);
            double phase = elapsed - block * cycle;
            double local = phase - clear - gather;
            float storm = 0.55f + 0.45f * Hash(block, s.Seed);
            // Storm strength ranges from 0.55 to 1 per cycle and always scales rain. The storm
            // channel is nonzero only when a second hash falls below StormChance.
            float stormy = Hash(block, s.Seed + 37) < s.StormChance ? storm : 0f;
            float cloudy = Smooth((float)((phase - clear) / gather))
                * (1f - Smooth((float)((local - rain) / breaks)));
            // Rain ramps in over the first 16 seconds of the rain phase and ramps out over the
            // clearing phase.
            float precipitation = Smooth((float)(local / 16d))
                * (1f - Smooth((float)((local - rain) / breaks))) * storm;
            float drying = 1f - Smooth((float)((local - rain - breaks) / dry));
            float wet = Smooth((float)(local / 28d)) * drying;
            // Puddles start forming 10 seconds into rain, take 65 seconds to fill, and fade with
            // the square of the drying factor.
            float puddles = Smooth((float)((local - 10d) / 65d)) * drying * drying;

            // Schedule strikes per fixed interval so independent machines light together.
            long flashBlock = (long)Math.Floor(Math.Max(0d, local) / 17d);
            // Scaling block by 2^20 keeps ids from different cycles apart, and the +1 keeps ids
            // positive, so -1 can mean no strike.
            long strikeId = block * 1048576L + flashBlock + 1L;
            // Each stroke starts 5 to 12 seconds into its slot, with the offset hashed from the
            // strike id.
            float strokeStart = (float)(flashBlock * 17L) + 5f + Hash(strikeId, s.Seed + 11) * 7f;
            float age = (float)local - strokeStart;
            // A strike needs a stormy cycle, a start more than 3 seconds before rain ends, and
            // local time at or after the start of rain.
            bool strike = stormy > 0f && strokeStart < rain - 3d && local >= 0d;
            // The flash is a fast decay plus a second pulse near 0.17 seconds, and it is cut off
            // after 0.48 seconds.
            float flashCurve = strike && age >= 0f && age < 0.48f
                ? Mathf.Exp(-age * 23f) + 0.65f * Mathf.Exp(-Mathf.Abs(age - 0.17f) * 65f)
                : 0f;
            return new WeatherSample(precipitation, cloudy, wet, puddles, stormy,
                flashCurve * s.LightningIntensity,
                strike ? age : -1f, Hash(strikeId, s.Seed + 71) * 360f,
                strike ? strikeId : -1L);
        }

        static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Folds the 64-bit value and the seed into 32 bits, mixes them with multiply and xor-shift
        /// rounds, and scales the result into the 0 to 1 range.
        /// </summary>
        internal static float Hash(long value, int seed)
        {
            uint h = (uint)value ^ (uint)(value >> 32) ^ (uint)(seed * 747796405);
            h = (h ^ (h >> 16)) * 0x85ebca77u;
            h = (h ^ (h >> 13)) * 0xc2b2ae3du;
            return (h ^ (h >> 16)) / 4294967296f;
        }
    }
}
