/*
 * Drives a looping rolling sound and one-shot landing sounds for a skateboard. Initialize checks
 * for a rolling source with a clip, a low-pass filter on that same object, and a landing source
 * and clip, then sets the loop up silent at slow pitch. Present turns speed, steering, sliding,
 * braking, pushing, road texture and grinding into a target volume, pitch and filter cutoff. It
 * eases the source toward these and starts or stops playback. PlayLanding plays an impact and sets
 * a landing weight that Present uses to briefly boost the loop while decaying it.
 */
using UnityEngine;

namespace RaccoonHeist
{
    [DisallowMultipleComponent]
    public sealed class SkateRollingAudio : MonoBehaviour
    {
        public AudioSource Rolling;
        public AudioSource Landing;
        public AudioLowPassFilter Tone;
        public AudioClip LandingClip;
        [Range(0, 1)] public float MaximumVolume = .65f;
        [Range(.3f, 1)] public float SlowPitch = .68f;
        [Range(1, 2)] public float FastPitch = 1.42f;
        private float landingWeight;
        private int cursor;
        private bool initialized;

        public bool Initialize()
        {
            if (initialized) return true;
            if (Rolling == null || Rolling.clip == null || Tone == null || Tone.gameObject != Rolling.gameObject || Landing == null || LandingClip == null)
            {
                Debug.LogError("SkateRollingAudio needs a rolling clip/source/filter and separate landing source/clip.", this);
                enabled = false;
                return false;
            }
            Rolling.loop = true;
            Rolling.playOnAwake = false;
            // Doppler is turned off so pitch depends only on the values set here.
            Rolling.dopplerLevel = Landing.dopplerLevel = 0;
            Rolling.volume = 0;
            Rolling.pitch = SlowPitch;
            Tone.cutoffFrequency = 1800;
            initialized = true;
            return true;
        }

        public void Present(float dt, bool occupied, bool grounded, float speed, float topSpeed, float steering, bool braking,
            float sidewaysSpeed, bool pushing, float pushPhase, float roadTexture, bool grinding = false)
        {
            if (!enabled || !Initialize()) return;
            dt = Mathf.Clamp(dt, 0, .1f);
            speed = Mathf.Max(0, speed);
            // Top speed is floored at 1, so a zero or tiny top speed cannot inflate the ratio.
            var speedAmount = Mathf.Clamp01(speed / Mathf.Max(1, topSpeed));
            var motion = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.08f, .65f, speed));
            var corner = Mathf.Abs(steering) * Mathf.Clamp01(speed / 3);
            // This is sideways speed against forward speed, floored at 0.5; sideways 1 at speed 4
            // gives 0.5.
            var slide = Mathf.Clamp01(sidewaysSpeed / Mathf.Max(.5f, speed) * 2);
            var brake = braking ? motion : 0;
            // This is a triangular pulse peaking at push phase 0.2 and zero outside 0.1–0.3.
            var push = pushing ? Mathf.Max(0, 1 - Mathf.Abs(pushPhase - .2f) / .1f) : 0;
            var texture = Mathf.Clamp01(roadTexture);
            // A full landing boost decays to zero in about 1/6 s.
            landingWeight = Mathf.MoveTowards(landingWeight, 0, dt * 6);
            var target = occupied && grounded
                ? MaximumVolume * motion * Mathf.Pow(speedAmount, .65f) * (1 + corner * .18f + slide * .22f + brake * .28f +
                    texture * .1f + push * .08f + landingWeight * .16f)
                : 0;
            // Volume is capped at 0.85 here and again after the grind boost.
            target = Mathf.Min(.85f, target);
            var pitch = Mathf.Lerp(SlowPitch, FastPitch, Mathf.Sqrt(speedAmount)) + corner * .045f + slide * .04f - brake * .06f +
                texture * .012f;
            if (grinding)
            {
                target = Mathf.Min(.85f, target * 1.22f);
                pitch *= .84f;
            }
            // The fade time constant is 60 ms when unoccupied, 20 ms airborne and 85 ms when
            // grounded.
            Rolling.volume = Mathf.Lerp(Rolling.volume, target, 1 - Mathf.Exp(-dt / (!occupied ? .06f : !grounded ? .02f : .085f)));
            Rolling.pitch = Mathf.Lerp(Rolling.pitch, pitch, 1 - Mathf.Exp(-dt / .12f));
            var toneAmount = Mathf.Clamp01(Mathf.Sqrt(speedAmount) + corner * .1f + slide * .18f + brake * .12f);
            if (grinding) toneAmount = 1;
            // The cutoff eases from 1800 Hz toward 10000 Hz as speed, cornering, sliding and
            // braking rise; grinding opens it fully.
            Tone.cutoffFrequency = Mathf.Lerp(Tone.cutoffFrequency, Mathf.Lerp(1800, 10000, toneAmount), 1 - Mathf.Exp(-dt * 12));
            if (!Rolling.isPlaying && target > .001f)
            {
                // Playback resumes from the saved sample position, wrapped by clip length so it
                // stays in range.
                Rolling.timeSamples = cursor % Rolling.clip.samples;
                Rolling.Play();
            }
            // The loop stops only when it is near silent and the board is empty or almost still on
            // the ground; while airborne it keeps playing at low volume.
            if (Rolling.isPlaying && Rolling.volume < .0002f && (!occupied || (grounded && speed < .08f)))
            {
                cursor = Rolling.timeSamples;
                Rolling.Stop();
                Rolling.volume = 0;
            }
        }

        public void PlayLanding(float impactSpeed, float travelSpeed, int quality)
        {
            if (!enabled || !Initialize()) return;
            // Impact speeds 1..10 map to 0..1. For example, 5.5 gives 0.5, which means pitch 0.99
            // and base loudness 0.34 before the travel term.
            var impact = Mathf.InverseLerp(1, 10, impactSpeed);
            landingWeight = impact;
            // Quality 0 lowers the pitch by 0.08 and adds 0.1 to the loudness.
            Landing.pitch = Mathf.Lerp(1.08f, .9f, impact) - (quality == 0 ? .08f : 0);
            var loudness = Mathf.Lerp(.16f, .52f, impact) + Mathf.Clamp01(travelSpeed / 10) * .06f + (quality == 0 ? .1f : 0);
            Landing.PlayOneShot(LandingClip, loudness);
        }

        public void ResetAudio()
        {
            // The cursor is cleared so the next rolling loop starts from the beginning of the
            // clip.
            cursor = 0;
            landingWeight = 0;
            if (Rolling != null)
            {
                Rolling.Stop();
                Rolling.volume = 0;
            }
            if (Landing != null) Landing.Stop();
        }

        private void OnDisable() => ResetAudio();
    }
}
