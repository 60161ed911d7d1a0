/*
 * Mixes timed rumble pulses, one slot per channel, into a single pair of gamepad motor speeds.
 * Callers record pulses with Pulse at any moment and call Update every frame. Update takes the
 * strongest faded value per motor across all slots, scales it by the player's intensity, and
 * writes to the pad only when the output changes. Stop silences the motors, forgets the device and
 * empties every slot, and Update calls it whenever haptics are inactive.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RaccoonHeist
{
    // Small, explicit vibration mixer. Higher layers supply meaningful events;
    // this class only limits the motors to the player's chosen intensity.
    public sealed class HeistControllerHaptics
    {
        public enum Channel
        {
            Shot,
            Hurt,
            Contact,
            Landing,
            Reload
        }

        private struct PulseState
        {
            public float Low;
            public float High;
            public float Start;
            public float Duration;
        }

        /// <summary>
        /// Indexed by the Channel enum value, with one entry for each of the five channels. A new
        /// pulse on a channel replaces the old one, and a slot with Duration 0 counts as empty.
        /// </summary>
        private readonly PulseState[] pulses = new PulseState[5];
        private Gamepad device;
        private float lastLow, lastHigh;

        public void Pulse(Channel channel, float low, float high, float duration)
        {
            // A zero or negative duration still gives a 0.02 s pulse, and a 1 s request is cut to
            // 0.5 s.
            pulses[(int)channel] = new PulseState
            {
                Low = low,
                High = high,
                Start = Time.unscaledTime,
                Duration = Mathf.Clamp(duration, .02f, .5f)
            };
        }

        public void Update(Gamepad pad, bool active, float intensity)
        {
            if (!active || pad == null || !pad.added || intensity <= 0f)
            {
                Stop();
                return;
            }

            // Zeroing the old pad keeps it from rumbling on. Resetting the last values stops the
            // change check from skipping the first write to the new pad.
            if (device != pad)
            {
                if (device != null && device.added) device.SetMotorSpeeds(0f, 0f);
                device = pad;
                lastLow = lastHigh = 0f;
            }

            float low = 0f, high = 0f;
            for (int i = 0; i < pulses.Length; i++)
            {
                var pulse = pulses[i];
                if (pulse.Duration <= 0f) continue;
                // Holds full strength for the first half of the duration, then fades linearly to
                // zero. With Duration 0.2 and 0.15 s elapsed, remaining is 0.25 and envelope is
                // 0.5. Expired pulses stay in their slot but add nothing.
                float remaining = 1f - (Time.unscaledTime - pulse.Start) / pulse.Duration;
                float envelope = Mathf.Clamp01(remaining * 2f);
                low = Mathf.Max(low, pulse.Low * envelope);
                high = Mathf.Max(high, pulse.High * envelope);
            }

            low = Mathf.Clamp01(low * intensity);
            high = Mathf.Clamp01(high * intensity);
            // Skips the motor call when neither speed moved by 0.001 or more.
            if (Mathf.Abs(low - lastLow) < .001f && Mathf.Abs(high - lastHigh) < .001f) return;
            device.SetMotorSpeeds(low, high);
            lastLow = low;
            lastHigh = high;
        }

        public void Stop()
        {
            if (device != null && device.added) device.SetMotorSpeeds(0f, 0f);
            device = null;
            lastLow = lastHigh = 0f;
            Array.Clear(pulses, 0, pulses.Length);
        }
    }
}
