/*
 * Turns a simulated vehicle's damage state into visuals: reshaped body panel meshes, shader wear
 * and a short hit flash set through property blocks, and engine smoke, fire and a glow light made
 * only when first needed. Initialize must run first; it caches each panel and its transform into
 * vehicle space, then calls ResetPresentation. Present is then called with the vehicle state and
 * frame. It reshapes the panels only when DamageSequence changes while health is below full, and
 * then FitEngineSurface moves the effects onto the dented hull. ResetPresentation puts the source
 * meshes back and silences the effects, and OnDestroy frees the mesh copies.
 */
using System.Collections.Generic;
using Quantum;
using UnityEngine;

namespace RaccoonHeist
{
    public sealed class VehicleDamageView : MonoBehaviour
    {
        /// <summary>
        /// Each entry needs a readable shared mesh, or Initialize logs an error and disables the
        /// component; the empty default makes the build loop run zero times.
        /// </summary>
        public MeshFilter[] Panels = new MeshFilter[0];

        /// <summary>
        /// Given in this transform's local space; FitEngineSurface uses its x and z to find the
        /// hull below it and replaces only its y in engineSurface.
        /// </summary>
        public Vector3 EnginePosition;
        public Material SmokeMaterial;
        public Material FireMaterial;
        public VehicleExplosionView Explosion;

        private static readonly int Wear = Shader.PropertyToID("_VehicleWear");
        private static readonly int Flash = Shader.PropertyToID("_DamageFlash");

        /// <summary>
        /// ToVehicle maps the panel's mesh space into this transform's local space and is captured
        /// once in Initialize, so the panel is treated as fixed relative to the vehicle afterwards.
        /// </summary>
        private sealed class Panel
        {
            public MeshFilter Filter;
            public Renderer Renderer;
            public Mesh Source;
            /// <summary>
            /// Made on the first Deform and kept for reuse, including after ResetPresentation;
            /// OnDestroy frees it.
            /// </summary>
            public Mesh Copy;
            public Matrix4x4 ToVehicle;
            public Matrix4x4 FromVehicle;
            public Vector3[] Original;
            public Vector3[] Deformed;
            public int[] Triangles;
            /// <summary>
            /// Holds each vertex's vehicle-space position plus its dent amount in w, written to UV
            /// channel 2.
            /// </summary>
            public List<Vector4> Paint;
        }

        /// <summary>
        /// Stays null until the first Initialize and also acts as the built flag, so rebinding
        /// Panels later has no effect.
        /// </summary>
        private Panel[] panels;
        private HeistVehicleConfig config;
        private MaterialPropertyBlock properties;
        private ParticleSystem smoke;
        private ParticleSystem fire;
        private Light fireLight;
        private Vector3 engineSurface;
        /// <summary>
        /// -1 means no damage sequence seen yet, so the first one adopted does not flash.
        /// </summary>
        private int sequence = -1;
        /// <summary>
        /// Wear is always in 0..1, so -1 forces the first Present to write the property blocks.
        /// </summary>
        private float previousWear = -1f;
        private float flashUntil;

        public void Initialize(HeistVehicleConfig tuning)
        {
            config = tuning;
            engineSurface = EnginePosition;
            if (panels == null)
            {
                properties = new MaterialPropertyBlock();
                panels = new Panel[Panels.Length];
                for (int i = 0; i < Panels.Length; i++)
                {
                    MeshFilter filter = Panels[i];
                    // The early return skips ResetPresentation and leaves the remaining entries
                    // null; Present then does nothing because the component is disabled.
                    if (filter == null || filter.sharedMesh == null || !filter.sharedMesh.isReadable)
                    {
                        Debug.LogError("Vehicle damage needs explicitly bound readable body panels.", this);
                        enabled = false;
                        return;
                    }

                    // Composes panel local to world to vehicle local.
                    Matrix4x4 toVehicle = transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    panels[i] = new Panel
                    {
                        Filter = filter,
                        Renderer = filter.GetComponent<Renderer>(),
                        Source = filter.sharedMesh,
                        ToVehicle = toVehicle,
                        FromVehicle = toVehicle.inverse
                    };
                }
            }

            ResetPresentation();
        }

        public void Present(HeistVehicle state, int frame, float deltaTime)
        {
            if (!enabled || panels == null || config == null)
                return;

            // For example, 30 health out of a maximum of 120 gives 0.25.
            float healthFraction = Mathf.Clamp01(state.Health.AsFloat / config.Damage.MaximumHealth.AsFloat);
            if (sequence != state.DamageSequence)
            {
                // Flashes only when an earlier sequence was seen and the hit is under 0.25 s old.
                // For example, 10 frames at 1/60 s is 0.167 s, so it flashes, while a first sync
                // or a stale hit does not.
                if (sequence >= 0 && (frame - state.DamageFrame) * deltaTime < 0.25f)
                    flashUntil = Time.time + 0.09f;
                sequence = state.DamageSequence;
                // At full health the sequence is still recorded, but the meshes keep their shape.
                if (healthFraction < 1f)
                    Deform(state);
            }

            float wear = 1f - healthFraction;
            if (Explosion != null)
                Explosion.Present(state, frame, deltaTime);
            // Holds at 0.65 until the last 0.06 s, then fades linearly; with 0.03 s left it gives
            // 0.325.
            float flash = Mathf.Clamp01((flashUntil - Time.time) / 0.06f) * 0.65f;
            // Writes only when wear changed or a flash is running or pending. flashUntil > 0
            // forces one final write with flash 0 before it is cleared.
            if (!Mathf.Approximately(previousWear, wear) || flash > 0f || flashUntil > 0f)
            {
                previousWear = wear;
                // Rises from 0 at wear 0.7 to 1 at wear 1, so wear 0.85 gives 0.5.
                float scrape = Mathf.InverseLerp(0.7f, 1f, wear);
                foreach (Panel panel in panels)
                {
                    // Reading the block first keeps any other properties the renderer already
                    // carries.
                    panel.Renderer.GetPropertyBlock(properties);
                    properties.SetVector(Wear, new Vector4(wear, wear, scrape, 1f));
                    properties.SetFloat(Flash, flash);
                    panel.Renderer.SetPropertyBlock(properties);
                }
                if (flash == 0f)
                    flashUntil = 0f;
            }

            // Zero above SmokeHealthFraction and 1 at zero health. With a fraction of 0.5 and
            // healthFraction 0.25, this gives 0.5.
            float smokeAmount = Mathf.InverseLerp(config.Damage.SmokeHealthFraction.AsFloat, 0f, healthFraction);
            // With a FireHealthFraction of 0.2 and healthFraction 0.1, this gives 0.5.
            float fireAmount = healthFraction <= config.Damage.FireHealthFraction.AsFloat
                ? Mathf.InverseLerp(config.Damage.FireHealthFraction.AsFloat, 0f, healthFraction)
                : 0f;
            if (healthFraction <= 0f)
            {
                // Fire fades over the last 3 s before WreckBurnSeconds, and smoke over the 12 s
                // after it. With 10 s burn and 9 s elapsed, fire is scaled by 1/3; at 16 s, fire
                // is 0 and smoke is halved.
                float elapsed = (frame - state.WreckFrame) * deltaTime;
                fireAmount *= 1f - Mathf.InverseLerp(
                    config.Damage.WreckBurnSeconds.AsFloat - 3f,
                    config.Damage.WreckBurnSeconds.AsFloat,
                    elapsed);
                smokeAmount *= 1f - Mathf.InverseLerp(
                    config.Damage.WreckBurnSeconds.AsFloat,
                    config.Damage.WreckBurnSeconds.AsFloat + 12f,
                    elapsed);
            }

            // If CreateEffects fails, smoke stays null and the component disables itself.
            if (smokeAmount > 0f && smoke == null)
                CreateEffects();
            if (smoke == null)
                return;

            ParticleSystem.EmissionModule smokeEmission = smoke.emission;
            smokeEmission.rateOverTime = smokeAmount * 16f;
            ParticleSystem.EmissionModule fireEmission = fire.emission;
            // Jumps straight to 12 particles per second once fire starts and reaches 34 at full;
            // fireAmount 0.5 gives 23.
            fireEmission.rateOverTime = fireAmount > 0f ? 12f + fireAmount * 22f : 0f;
            ParticleSystem.MainModule smokeMain = smoke.main;
            // Shifts from thin pale grey to dense near-black as smokeAmount rises.
            smokeMain.startColor = Color.Lerp(
                new Color(0.47f, 0.48f, 0.47f, 0.45f),
                new Color(0.065f, 0.055f, 0.05f, 0.85f),
                smokeAmount);
            smokeMain.startSize = new ParticleSystem.MinMaxCurve(0.45f + smokeAmount * 0.4f, 0.7f + smokeAmount * 0.65f);
            // Floor steps the phase 12 times a second, so the glow jumps between steady levels of
            // about 2.15 to 3.45 times fireAmount.
            fireLight.intensity = fireAmount * (2.8f + Mathf.Sin(Mathf.Floor(Time.time * 12f) * 1.9f) * 0.65f);
        }

        /// <summary>
        /// Rebuilds every vertex from Original and the current dent values each time, so dents come
        /// from the state rather than piling up.
        /// </summary>
        private void Deform(HeistVehicle state)
        {
            Vector3 center = config.BodyCenter.ToUnityVector3();
            Vector3 extents = config.BodyExtents.ToUnityVector3();
            foreach (Panel panel in panels)
            {
                if (panel.Copy == null)
                {
                    // Copies the source so the shared asset is never edited; MarkDynamic suits the
                    // repeated vertex uploads.
                    panel.Copy = Object.Instantiate(panel.Source);
                    panel.Copy.name = panel.Source.name + " (hull damage instance)";
                    panel.Copy.MarkDynamic();
                    panel.Original = panel.Source.vertices;
                    panel.Deformed = new Vector3[panel.Original.Length];
                    panel.Triangles = panel.Source.triangles;
                    panel.Paint = new List<Vector4>(panel.Original.Length);
                }

                panel.Paint.Clear();
                for (int index = 0; index < panel.Original.Length; index++)
                {
                    Vector3 local = panel.ToVehicle.MultiplyPoint3x4(panel.Original[index]);
                    Vector3 normalised = local - center;
                    // Divides by the body extents so the box faces sit at ±1 on each axis.
                    normalised = new Vector3(normalised.x / extents.x, normalised.y / extents.y, normalised.z / extents.z);
                    // Front, rear and roof ramp in from 0.25 and the sides from 0.45 to the face.
                    // For example, normalised.z 0.625 gives InverseLerp 0.5, SmoothStep 0.5, so
                    // front is half of DentFront.
                    float front = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 1f, normalised.z)) * state.DentFront.AsFloat;
                    float rear = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 1f, -normalised.z)) * state.DentRear.AsFloat;
                    float left = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1f, -normalised.x)) * state.DentLeft.AsFloat;
                    float right = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1f, normalised.x)) * state.DentRight.AsFloat;
                    float roof = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 1f, normalised.y)) * state.DentRoof.AsFloat;
                    // Varies between 0.7 and 1 with position to break up uniform dents.
                    float uneven = 0.7f + 0.3f * Mathf.Abs(Mathf.Sin(local.x * 7f + local.z * 4f + local.y * 9f));
                    // Zero below normalised height -0.85 and full above -0.3, so the lowest part
                    // of the body stays in place.
                    float belt = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.85f, -0.3f, normalised.y));
                    // Front hits push back and down, rear hits push forward, left pushes +x, right
                    // pushes -x and roof pushes down, scaled by the vertex's unevenness and belt
                    // weight.
                    Vector3 offset = new Vector3((left - right) * 0.19f, -(front + rear) * 0.09f - roof * 0.16f, (rear - front) * 0.32f) * (uneven * belt);
                    // Maps the offset point back into the panel's own mesh space.
                    panel.Deformed[index] = panel.FromVehicle.MultiplyPoint3x4(local + offset);
                    // w is the strongest of front, rear, left and right plus roof, clamped to
                    // 0..1.
                    panel.Paint.Add(new Vector4(local.x, local.y, local.z, Mathf.Clamp01(Mathf.Max(Mathf.Max(front, rear), Mathf.Max(left, right)) + roof)));
                }

                panel.Copy.vertices = panel.Deformed;
                panel.Copy.SetUVs(2, panel.Paint);
                // Normals keep lighting correct on the dents, and bounds keep culling correct.
                panel.Copy.RecalculateNormals();
                panel.Copy.RecalculateBounds();
                panel.Filter.sharedMesh = panel.Copy;
            }
            FitEngineSurface();
        }

        /// <summary>
        /// Casts a vertical line through EnginePosition by projecting each deformed triangle onto
        /// the XZ plane. It solves the barycentric u and v with 2D Cramer's rule and keeps the
        /// highest hit height.
        /// </summary>
        private void FitEngineSurface()
        {
            float highest = float.NegativeInfinity;
            for (int panelIndex = 0; panelIndex < panels.Length; panelIndex++)
            {
                Panel panel = panels[panelIndex];
                // Skips panels whose deform buffers were never allocated.
                if (panel.Deformed == null)
                    continue;

                for (int index = 0; index < panel.Triangles.Length; index += 3)
                {
                    Vector3 origin = panel.ToVehicle.MultiplyPoint3x4(panel.Deformed[panel.Triangles[index]]);
                    Vector3 edgeOne = panel.ToVehicle.MultiplyPoint3x4(panel.Deformed[panel.Triangles[index + 1]]) - origin;
                    Vector3 edgeTwo = panel.ToVehicle.MultiplyPoint3x4(panel.Deformed[panel.Triangles[index + 2]]) - origin;
                    Vector3 probe = EnginePosition - origin;
                    // Near zero when the triangle is edge-on from above, such as a vertical wall,
                    // or degenerate.
                    float determinant = edgeOne.x * edgeTwo.z - edgeOne.z * edgeTwo.x;
                    if (Mathf.Abs(determinant) < 0.000001f)
                        continue;
                    float u = (probe.x * edgeTwo.z - probe.z * edgeTwo.x) / determinant;
                    float v = (edgeOne.x * probe.z - edgeOne.z * probe.x) / determinant;
                    // Counts points on the edges as inside and takes the height at u and v across
                    // the triangle.
                    if (u >= 0f && v >= 0f && u + v <= 1f)
                        highest = Mathf.Max(highest, origin.y + edgeOne.y * u + edgeTwo.y * v);
                }
            }

            engineSurface = EnginePosition;
            // When no triangle covers the point, the authored height is kept; otherwise the
            // effects sit 0.008 above the hull.
            if (!float.IsNegativeInfinity(highest))
                engineSurface.y = highest + 0.008f;
            // The effects may not exist yet; CreateEffects reads engineSurface when it places them
            // later.
            if (fire != null)
                fire.transform.localPosition = engineSurface;
            if (smoke != null)
                smoke.transform.localPosition = engineSurface + Vector3.up * 0.12f;
            if (fireLight != null)
                fireLight.transform.localPosition = engineSurface + Vector3.up * 0.45f;
        }

        /// <summary>
        /// Needs both materials; otherwise it disables the component, which stops Present.
        /// </summary>
        private void CreateEffects()
        {
            if (SmokeMaterial == null || FireMaterial == null)
            {
                Debug.LogError("Vehicle damage smoke/fire materials are unbound.", this);
                enabled = false;
                return;
            }

            smoke = CreateParticles("Damaged engine smoke", SmokeMaterial, false);
            fire = CreateParticles("Damaged engine fire", FireMaterial, true);
            // worldPositionStays false makes the position below local to the vehicle.
            fireLight = new GameObject("Engine fire glow").AddComponent<Light>();
            fireLight.transform.SetParent(transform, false);
            fireLight.transform.localPosition = engineSurface + Vector3.up * 0.45f;
            fireLight.type = LightType.Point;
            fireLight.color = new Color(1f, 0.29f, 0.055f);
            fireLight.range = 5f;
            fireLight.intensity = 0f;
            fireLight.shadows = LightShadows.None;
        }

        /// <summary>
        /// The flame flag switches between the fire and smoke settings on one shared setup.
        /// </summary>
        private ParticleSystem CreateParticles(string label, Material material, bool flame)
        {
            GameObject child = new GameObject(label);
            child.transform.SetParent(transform, false);
            child.transform.localPosition = engineSurface + Vector3.up * (flame ? 0f : 0.12f);
            ParticleSystem particles = child.AddComponent<ParticleSystem>();
            // Stopped and cleared before configuring, then played at the end with zero emission
            // until Present sets the rates.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = particles.main;
            main.playOnAwake = false;
            main.loop = true;
            main.maxParticles = flame ? 64 : 80;
            // Flames simulate in local space and follow the vehicle, while smoke stays in world
            // space and trails behind.
            main.simulationSpace = flame ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(flame ? 0.35f : 1.3f, flame ? 0.8f : 2.6f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(flame ? 0.5f : 0.7f, flame ? 0.95f : 1.2f);
            main.startRotation = flame ? 0f : new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 0f;
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A flat box, zero in y, so particles start on the engine surface plane.
            shape.scale = new Vector3(flame ? 0.5f : 0.7f, 0f, flame ? 0.4f : 0.7f);

            ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
            // Only smoke gets the world-space drift; flames also have zero start speed.
            velocity.enabled = !flame;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
            velocity.y = new ParticleSystem.MinMaxCurve(flame ? 1f : 0.7f, flame ? 2f : 1.5f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);

            ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime;
            size.enabled = true;
            // Smoke grows from 0.5 to 2.5 times its start size over its life, while flames shrink
            // from 0.65 to 0.1.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, flame ? 0.65f : 0.5f, 1f, flame ? 0.1f : 2.5f));
            ParticleSystem.ColorOverLifetimeModule colour = particles.colorOverLifetime;
            colour.enabled = true;
            Gradient fade = new Gradient();
            // Fades in by 12% of lifetime, holds 0.8 alpha at 60%, and fades out by the end.
            fade.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
            colour.color = fade;

            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            // The pivot shifts each flame quad up by half its size, so its base sits near the
            // emitter.
            renderer.renderMode = flame ? ParticleSystemRenderMode.VerticalBillboard : ParticleSystemRenderMode.Billboard;
            if (flame)
                renderer.pivot = new Vector3(0f, 0.5f, 0f);
            renderer.sortMode = ParticleSystemSortMode.Distance;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            particles.Play();
            return particles;
        }

        /// <summary>
        /// Swaps the source mesh back but keeps the damaged copy for reuse; the particle systems
        /// stay alive and playing with zero emission.
        /// </summary>
        public void ResetPresentation()
        {
            if (Explosion != null)
                Explosion.ResetPresentation();
            // After this reset, the next Present rewrites wear, and its first damage sequence does
            // not flash.
            sequence = -1;
            previousWear = -1f;
            flashUntil = 0f;
            if (panels != null)
                foreach (Panel panel in panels)
                {
                    // Skips null entries left by a failed Initialize.
                    if (panel == null)
                        continue;
                    panel.Filter.sharedMesh = panel.Source;
                    panel.Renderer.GetPropertyBlock(properties);
                    properties.SetVector(Wear, Vector4.zero);
                    properties.SetFloat(Flash, 0f);
                    panel.Renderer.SetPropertyBlock(properties);
                }
            if (smoke != null)
            {
                // Clear removes live particles immediately instead of letting them fade out.
                smoke.Clear();
                ParticleSystem.EmissionModule emission = smoke.emission;
                emission.rateOverTime = 0f;
            }
            if (fire != null)
            {
                fire.Clear();
                ParticleSystem.EmissionModule emission = fire.emission;
                emission.rateOverTime = 0f;
            }
            if (fireLight != null)
                fireLight.intensity = 0f;
        }

        private void OnDestroy()
        {
            if (panels != null)
                foreach (Panel panel in panels)
                    if (panel != null && panel.Copy != null)
                        Object.Destroy(panel.Copy);
        }
    }
}
