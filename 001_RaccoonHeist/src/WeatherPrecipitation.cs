/*
 * Builds runtime-only rain and splash-ring particle systems under a parent and feeds them by hand
 * each frame. The constructor creates a hidden root, two materials from one shader, and two
 * looping world-space systems with emission off, so particles appear only through Emit calls in
 * Update. Update turns rain intensity and elapsed time into fractional credits. It emits whole
 * drops in a box above the focus and rings on near-flat surfaces nearby, skipping points the
 * exposure query rejects. Clear empties both systems and their credits; Dispose destroys the root
 * and both materials.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaccoonHeist
{
    /// <summary>Runtime-only rain and local surface rings. No presets or textures.</summary>
    sealed class WeatherPrecipitation : IDisposable
    {
        readonly GameObject root;
        readonly ParticleSystem rain, splash;
        readonly Material rainMaterial, splashMaterial;
        /// <summary>
        /// Fractional particle counts carried between frames, so that low rates still emit over
        /// time.
        /// </summary>
        float rainCredit, splashCredit;
        /// <summary>
        /// A fixed seed makes placement follow the same random sequence for the same sequence of
        /// calls.
        /// </summary>
        readonly System.Random random = new System.Random(0x1E79);

        internal WeatherPrecipitation(Transform parent, Shader shader)
        {
            root = new GameObject("Rain and surface splashes (runtime)")
            {
                hideFlags = HideFlags.DontSave
            };
            root.transform.SetParent(parent, false);

            rainMaterial = new Material(shader)
            {
                name = "Rain (runtime)", hideFlags = HideFlags.HideAndDontSave
            };
            splashMaterial = new Material(shader)
            {
                name = "Splashes (runtime)", hideFlags = HideFlags.HideAndDontSave
            };
            // Setting _Splash to 1 on the splash material is the only difference between the two
            // materials.
            splashMaterial.SetFloat("_Splash", 1f);

            rain = Create("Rain", rainMaterial, 3200, rings: false);
            splash = Create("Surface rings", splashMaterial, 256, rings: true);
        }

        ParticleSystem Create(string name, Material material, int count, bool rings)
        {
            var child = new GameObject(name);
            child.transform.SetParent(root.transform, false);
            var particles = child.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before configuration; Play is called only once
            // all settings are applied.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = particles.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = count;
            main.startSpeed = 0f;
            main.startLifetime = 2f;
            // AlwaysSimulate keeps emitted particles ageing even when the system is off screen.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

            var emission = particles.emission;
            // With emission and shape off, every particle comes from an explicit Emit that carries
            // its own position and velocity.
            emission.enabled = false;
            var shape = particles.shape;
            shape.enabled = false;

            var fade = particles.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            // Alpha fades in by 12% of life, eases to 0.7 at 65%, then fades out. The colour stays
            // white, so startColor sets the tint.
            gradient.SetKeys(new[]
            {
                new GradientColorKey(Color.white, 0),
                new GradientColorKey(Color.white, 1)
            }, new[]
            {
                new GradientAlphaKey(0, 0),
                new GradientAlphaKey(1, 0.12f),
                new GradientAlphaKey(0.7f, 0.65f),
                new GradientAlphaKey(0, 1)
            });
            fade.color = gradient;

            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Rings lie flat as horizontal billboards, while drops are stretched along their
            // velocity using velocityScale and lengthScale.
            renderer.renderMode = rings
                ? ParticleSystemRenderMode.HorizontalBillboard
                : ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.018f;
            renderer.lengthScale = 3f;
            renderer.sortMode = ParticleSystemSortMode.Distance;

            if (rings)
            {
                var grow = particles.sizeOverLifetime;
                grow.enabled = true;
                // Rings grow linearly from 15% to full start size over their life.
                grow.size = new ParticleSystem.MinMaxCurve(1f,
                    AnimationCurve.Linear(0f, 0.15f, 1f, 1f));
            }

            particles.Play();
            return particles;
        }

        float Random(float low, float high)
        {
            return Mathf.Lerp(low, high, (float)random.NextDouble());
        }

        internal void Update(Vector3 focus, WeatherSample state,
            WeatherSettings tuning, WeatherExposure exposure, float dt)
        {
            // Credit is capped at 100 so a long frame cannot release a huge burst. For example,
            // rain 0.5 at 1400 drops per second with dt 0.02 gives 14 credits, so 14 drops are
            // emitted and nothing carries over.
            rainCredit = Mathf.Min(100f, rainCredit + state.Rain * tuning.RainDropsPerSecond * dt);
            int drops = (int)rainCredit;
            rainCredit -= drops;

            for (int i = 0; i < drops; i++)
            {
                // Drops start 7 to 13 units above the focus, within a 40 by 40 square around it.
                var point = focus + new Vector3(Random(-20f, 20f), Random(7f, 13f), Random(-20f, 20f));
                // A point is skipped when no surface is found there or when the point sits within
                // 0.1 above that surface. Skipped drops still consume their credit.
                if (!exposure.Surface(point.x, point.z, out var surface, out _) || point.y < surface.y + 0.1f)
                    continue;
                float speed = 14f + Random(0f, 4f);
                // Wind x and y become the drop's x and z velocity. Lifetime is the fall time to
                // 0.2 below the surface, clamped to 0.05 to 2.2 seconds. A drop 10 units up
                // falling at 16 units per second lives 10.2 / 16, about 0.64 seconds.
                rain.Emit(new ParticleSystem.EmitParams
                {
                    position = point,
                    velocity = new Vector3(tuning.Wind.x, -speed, tuning.Wind.y),
                    startLifetime = Mathf.Clamp((point.y - surface.y + 0.2f) / speed, 0.05f, 2.2f),
                    startSize = Random(0.012f, 0.023f),
                    startColor = new Color(0.72f, 0.83f, 0.9f, Random(0.22f, 0.42f))
                }, 1);
            }

            // Rings accrue at 85 per second times rain intensity, capped at 12 credits.
            splashCredit = Mathf.Min(12f, splashCredit + state.Rain * 85f * dt);
            int strikes = (int)splashCredit;
            splashCredit -= strikes;
            for (int i = 0; i < strikes; i++)
            {
                var around = focus + new Vector3(Random(-13f, 13f), 0f, Random(-13f, 13f));
                // Rings land only where the surface normal has y of at least 0.96, about 16
                // degrees from vertical, and where the surface lies within 8 units of the focus
                // height.
                if (!exposure.Surface(around.x, around.z, out var surface, out var normal) || normal.y < 0.96f
                    || Mathf.Abs(surface.y - focus.y) > 8f)
                    continue;
                splash.Emit(new ParticleSystem.EmitParams
                {
                    position = surface + Vector3.up * 0.035f,
                    startLifetime = Random(0.22f, 0.42f),
                    startSize = Random(0.13f, 0.3f),
                    startColor = new Color(0.68f, 0.82f, 0.87f, 0.34f)
                }, 1);
            }
        }

        internal void Clear()
        {
            // Credits are reset as well, so no backlog bursts out on the next Update.
            rain.Clear();
            splash.Clear();
            rainCredit = splashCredit = 0f;
        }

        public void Dispose()
        {
            // Destroying the root does not destroy materials created with new Material, so each
            // material is destroyed explicitly.
            UnityEngine.Object.Destroy(root);
            UnityEngine.Object.Destroy(rainMaterial);
            UnityEngine.Object.Destroy(splashMaterial);
        }
    }
}
