/*
 * Turns a replicated vehicle's explosion state into a one-time visual wreck. Present is fed each
 * vehicle state; the first time a new nonzero ExplosionFrame appears, Prepare builds the pooled
 * debris once, the original renderers are hidden, and Begin may start the effect. Begin places one
 * rigid assembly per breakaway root at the recorded explosion pose, gives it velocity and spin,
 * and emits burst, smoke and spark particles with a sound. LateUpdate then advances the assemblies
 * in fixed 1/12 s steps with sphere-cast bounces, fades them out between 8 and 10 seconds and
 * stops. ResetPresentation undoes the hiding so a later Present can replay.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Quantum;

namespace RaccoonHeist
{
    // Presentation-only physical explosion of one vehicle. Detached parts are
    // pooled copies of the same meshes and no simulation state is written.
    public sealed class VehicleExplosionView : MonoBehaviour
    {
        /// <summary>
        /// Shader property IDs are resolved once so the per-frame property block writes in
        /// LateUpdate avoid string lookups.
        /// </summary>
        static readonly int Fade = Shader.PropertyToID("_CorpseFade");
        static readonly int Wear = Shader.PropertyToID("_VehicleWear");
        static readonly int DamageFlash = Shader.PropertyToID("_DamageFlash");

        /// <summary>
        /// One breakaway renderer paired with its pooled copy; WasHidden is read in Prepare, before
        /// Present hides the original, so ResetPresentation can restore the flag it found.
        /// </summary>
        sealed class Part
        {
            public MeshFilter Source;
            public Renderer Original;
            public Renderer Copy;
            public MeshFilter Filter;
            public Transform Transform;
            public bool WasHidden;
            public Assembly Assembly;
        }

        /// <summary>
        /// One rigid debris body per distinct root transform: all parts sharing a root ride on the
        /// same Transform. Position, Velocity, Spin (degrees per second) and Rotation are the
        /// simulated state that Pose writes to Transform, and Radius sizes the sphere cast in
        /// Simulate.
        /// </summary>
        sealed class Assembly
        {
            public Transform Source;
            public Transform Transform;
            public Vector3 Position;
            public Vector3 Velocity;
            public Vector3 Spin;
            public Quaternion Rotation;
            public float Radius;
        }

        /// <summary>
        /// Parallel to BreakawayRoots: Prepare rejects the setup unless both arrays hold 1 to 24
        /// entries of equal length and each mesh sits under its root.
        /// </summary>
        public MeshFilter[] BreakawayParts = new MeshFilter[0];
        [Tooltip("One assembly root per mesh above. Door skins, linings and glass share their door pivot; wheels use their own pivot.")]
        public Transform[] BreakawayRoots = new Transform[0];
        public WeaponFeedback Feedback;
        public Mesh BurstMesh;
        /// <summary>
        /// Every layer except layer 2, Unity's built-in Ignore Raycast layer.
        /// </summary>
        public LayerMask GroundMask = ~(1 << 2);

        /// <summary>
        /// One two-sided clone per source material, shared by every part that uses it and destroyed
        /// in OnDestroy.
        /// </summary>
        readonly Dictionary<Material, Material> debrisMaterials =
            new Dictionary<Material, Material>();

        /// <summary>
        /// Holds at most 12 hits per sphere cast; SphereCastNonAlloc drops any beyond that.
        /// </summary>
        readonly RaycastHit[] contacts = new RaycastHit[12];
        Part[] parts;
        Assembly[] assemblies;
        Transform pool;
        ParticleSystem burst;
        ParticleSystem sparks;
        ParticleSystem smoke;
        Light flash;
        AudioSource sound;
        MaterialPropertyBlock properties;
        /// <summary>
        /// observedExplosion is the last ExplosionFrame handled, 0 meaning none; sawLiveVehicle
        /// records that an intact state (frame 0) was seen since the last reset.
        /// </summary>
        int observedExplosion;
        int simulatedSteps;
        bool active;
        bool sawLiveVehicle;
        float age;
        float started;
        /// <summary>
        /// Matches the 12 steps per second that LateUpdate targets.
        /// </summary>
        const float Step = 1f / 12f;

        /// <summary>
        /// Called with each presented state. Example: ExplosionFrame 100, frame 130, deltaTime 1/60
        /// gives elapsed 0.5 s; without sawLiveVehicle that is not below 0.5, so the wreck is
        /// hidden and swapped but Begin does not run.
        /// </summary>
        public void Present(HeistVehicle state, int frame, float deltaTime)
        {
            // An ExplosionFrame of 0 means the vehicle is intact.
            if (state.ExplosionFrame == 0) { sawLiveVehicle = true; return; }

            // Clamped at zero so a frame earlier than the explosion frame still counts as
            // immediate.
            float elapsed = Mathf.Max(0f,
                                      (frame - state.ExplosionFrame) *
                                      deltaTime);
            // The frame is marked as observed before Prepare runs, so a failing Prepare is not
            // attempted again for this same explosion frame.
            if (observedExplosion == state.ExplosionFrame) return;
            observedExplosion = state.ExplosionFrame;
            if (!Prepare()) return;
            // The original vehicle is hidden from its first destroyed
            // presentation on.
            foreach (Part part in parts)
                part.Original.forceRenderingOff = true;

            // Only the first destroyed state owns the normal moment: the
            // vehicle was intact in this session, or the wreck first appeared
            // imminently after a join/load. A late wreck plays silently.
            if (sawLiveVehicle || elapsed < 0.5f) Begin(state);
        }

        /// <summary>
        /// Builds the pooled debris, particles, light and audio on the first successful call; later
        /// calls return true at once because parts is set. On invalid bindings it logs and returns
        /// false with parts still null.
        /// </summary>
        bool Prepare()
        {
            if (parts != null) return true;
            if (Feedback == null || Feedback.ExplosionMaterial == null ||
                BurstMesh == null || BreakawayParts == null ||
                BreakawayParts.Length == 0 || BreakawayParts.Length > 24 ||
                BreakawayRoots == null ||
                BreakawayRoots.Length != BreakawayParts.Length)
            {
                Debug.LogError("Vehicle explosion needs feedback, burst mesh and " +
                               "1-24 explicit breakaway mesh bindings.", this);
                return false;
            }
            for (int i = 0; i < BreakawayParts.Length; i++)
            {
                if (BreakawayParts[i] == null ||
                    BreakawayParts[i].sharedMesh == null ||
                    BreakawayParts[i].GetComponent<Renderer>() == null ||
                    BreakawayRoots[i] == null ||
                    !BreakawayParts[i].transform.IsChildOf(BreakawayRoots[i]))
                {
                    Debug.LogError("Vehicle explosion needs a mesh, renderer and " +
                                   "containing assembly root for every breakaway part.", this);
                    return false;
                }
            }
            // Nothing is allocated until every binding has passed the checks above.
            properties = new MaterialPropertyBlock();
            // The pool is a root object, not parented to this view, so it must be destroyed
            // explicitly in OnDestroy.
            pool = new GameObject("Vehicle wreck debris and burst").transform;
            parts = new Part[BreakawayParts.Length];
            var assemblyList = new List<Assembly>();
            for (int i = 0; i < parts.Length; i++)
            {
                MeshFilter source = BreakawayParts[i];
                // Parts bound to the same root transform share one Assembly; a linear search is
                // enough for at most 24 entries.
                Assembly assembly = assemblyList.Find(a =>
                    a.Source == BreakawayRoots[i]);
                if (assembly == null)
                {
                    assembly = new Assembly
                    {
                        Source = BreakawayRoots[i],
                        Transform = new GameObject(
                            "Detached " + BreakawayRoots[i].name).transform
                    };
                    // Passing false keeps the new object's local pose rather than preserving its
                    // world pose under the pool.
                    assembly.Transform.SetParent(pool, false);
                    assemblyList.Add(assembly);
                }
                var copyTransform = new GameObject(source.name).transform;
                copyTransform.SetParent(assembly.Transform, false);
                var filter = copyTransform.gameObject.AddComponent<MeshFilter>();
                var renderer = copyTransform.gameObject.AddComponent<MeshRenderer>();
                Renderer original = source.GetComponent<Renderer>();
                // The array is edited and assigned only to the copy renderer below, so the
                // original renderer keeps its own materials.
                Material[] shared = original.sharedMaterials;
                for (int materialIndex = 0; materialIndex < shared.Length; materialIndex++)
                {
                    Material material = shared[materialIndex];
                    // Materials without a _Cull property are used unchanged.
                    if (material == null || !material.HasProperty("_Cull")) continue;
                    if (!debrisMaterials.TryGetValue(material, out var detached))
                    {
                        detached = new Material(material)
                        {
                            name = material.name + " (detached, two sided)"
                        };
                        // Triangle order is not always trustworthy around
                        // rerigged thin panels; detached chassis must remain
                        // visible from positions inside its former bounds.
                        detached.SetFloat("_Cull", 0f);
                        debrisMaterials.Add(material, detached);
                    }
                    shared[materialIndex] = detached;
                }
                renderer.sharedMaterials = shared;
                // Two-sided shadow casting matches the two-sided drawing of the detached panels.
                renderer.shadowCastingMode = ShadowCastingMode.TwoSided;
                renderer.receiveShadows = original.receiveShadows;
                // Copies stay invisible until Begin enables them.
                renderer.enabled = false;
                parts[i] = new Part
                {
                    Source = source, Original = original,
                    WasHidden = original.forceRenderingOff,
                    Copy = renderer, Filter = filter,
                    Transform = copyTransform, Assembly = assembly
                };
            }
            // Assemblies keep the order in which their roots first appear; Begin uses that index
            // for its speed and spin variation.
            assemblies = assemblyList.ToArray();

            // Particle caps hold each burst in full: 12 burst, 12 smoke and 36 spark particles are
            // emitted against limits of 32, 24 and 60.
            burst = Particles("Vehicle explosion", Feedback.ExplosionMaterial, 32);
            var burstRenderer = burst.GetComponent<ParticleSystemRenderer>();
            // The burst draws BurstMesh instead of billboards.
            burstRenderer.renderMode = ParticleSystemRenderMode.Mesh;
            burstRenderer.mesh = BurstMesh;
            sparks = Particles("Vehicle explosion sparks", Feedback.SparkMaterial, 60);
            smoke = Particles("Vehicle explosion smoke", Feedback.SmokeMaterial, 24);
            flash = new GameObject("Vehicle explosion light").AddComponent<Light>();
            flash.transform.SetParent(pool, false);
            flash.type = LightType.Point;
            flash.color = Feedback.LightColor;
            flash.range = Feedback.ExplosionLightRange;
            flash.shadows = LightShadows.None;
            // The light starts dark; LateUpdate drives its intensity only while the effect is
            // active.
            flash.intensity = 0f;
            // The AudioSource lives on the pool root, which Begin moves to the burst point;
            // spatialBlend 1 makes it fully 3D.
            sound = pool.gameObject.AddComponent<AudioSource>();
            sound.playOnAwake = false;
            sound.spatialBlend = 1f;
            sound.outputAudioMixerGroup = Feedback.Mixer;
            sound.minDistance = Feedback.MinDistance;
            sound.maxDistance = Feedback.MaxDistance;
            return true;
        }

        /// <summary>
        /// Builds a non-looping world-space system that only emits through explicit Emit calls,
        /// since emission and shape are off. Size rises from 0.25 to 1 over the first fifth of a
        /// particle's life and shrinks to 0.1, while alpha holds until half-life, then fades.
        /// </summary>
        ParticleSystem Particles(string label, Material material, int count)
        {
            var holder = new GameObject(label);
            holder.transform.SetParent(pool, false);
            var system = holder.AddComponent<ParticleSystem>();
            // AddComponent starts a ParticleSystem; stop and clear it so the
            // pooled resources never appear as a spurious explosion at startup.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.playOnAwake = false;
            main.loop = false;
            main.maxParticles = count;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Zero because every Emit call supplies its own velocity.
            main.startSpeed = 0f;
            main.startRotation3D = true;
            var emission = system.emission; emission.enabled = false;
            var shape = system.shape; shape.enabled = false;
            var size = system.sizeOverLifetime; size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, .25f), new Keyframe(.2f, 1f),
                                   new Keyframe(1f, .1f)));
            var color = system.colorOverLifetime; color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, .5f),
                        new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
            var renderer = holder.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return system;
        }

        /// <summary>
        /// The simulated Position comes from the replicated explosion pose, while the first
        /// Transform placement uses this view's current pose to fix each child's offset within its
        /// assembly.
        /// </summary>
        void Begin(HeistVehicle state)
        {
            // started is the time base for LateUpdate's age.
            active = true; simulatedSteps = 0; age = 0f; started = Time.time;
            Vector3 origin = state.ExplosionPosition.ToUnityVector3();
            Quaternion attitude = state.ExplosionRotation.ToUnityQuaternion();
            // Inherited vehicle velocity is capped at 12 units per second.
            Vector3 inherited = Vector3.ClampMagnitude(
                state.ExplosionVelocity.ToUnityVector3(), 12f);
            // One unit above the explosion position along the vehicle's own up axis.
            Vector3 topCenter = origin + attitude * Vector3.up;
            pool.position = topCenter; flash.transform.position = topCenter;
            for (int i = 0; i < assemblies.Length; i++)
            {
                Assembly assembly = assemblies[i];
                // Bounds of the whole assembly (a door, for example), not
                // merely of one panel.
                Bounds assemblyBounds = new Bounds(assembly.Source.position,
                                                   Vector3.zero);
                foreach (Part child in parts)
                    if (child.Assembly == assembly)
                        assemblyBounds.Encapsulate(child.Original.bounds);
                // The centre is expressed relative to this view and remapped into the explosion
                // pose. Example: a door centred at local (0.9, 0.5, 0) starts at origin + attitude
                // * (0.9, 0.5, 0).
                Vector3 localCenter = base.transform.InverseTransformPoint(
                    assemblyBounds.center);
                assembly.Position = origin + attitude * localCenter;
                assembly.Rotation = attitude;
                // Placing the assembly at the current world bounds centre before posing the
                // children fixes their offsets; Pose at the end of the loop then moves the whole
                // group to the simulated pose.
                assembly.Transform.SetPositionAndRotation(
                    assemblyBounds.center, base.transform.rotation);
                foreach (Part child in parts)
                    if (child.Assembly == assembly)
                    {
                        // Copy the original mesh and its world pose.
                        child.Filter.sharedMesh = child.Source.sharedMesh;
                        child.Transform.SetPositionAndRotation(
                            child.Source.transform.position,
                            child.Source.transform.rotation);
                        // lossyScale works as a local scale here because the pool and assembly
                        // objects are created with unit scale.
                        child.Transform.localScale =
                            child.Source.transform.lossyScale;
                    }
                // Push panels outward from the burst centre with small
                // deterministic variation by index.
                Vector3 outward = attitude * new Vector3(localCenter.x, 0f,
                                                         localCenter.z).normalized;
                if (outward.sqrMagnitude < .1f) outward = attitude * Vector3.forward;
                // Example for i = 4: outward speed 3.5 + 1 = 4.5 and upward speed 5 + 0 = 5, added
                // to the inherited velocity.
                assembly.Velocity = inherited + outward * (3.5f + i % 3) +
                                Vector3.up * (5f + i % 4);
                // Degrees per second; for i = 2 the spin is (174, 22, 174).
                assembly.Spin = new Vector3(100f + i * 37f, 80f - i * 29f,
                                        140f + i * 17f);
                // Example: extents of length 0.8 give 0.36, inside the 0.15 to 0.55 clamp.
                assembly.Radius = Mathf.Clamp(assemblyBounds.extents.magnitude *
                                          .45f, .15f, .55f);
                Pose(assembly);
            }
            foreach (Part part in parts)
            {
                // The original's property block is copied so the copy keeps its per-renderer
                // values, then fade and damage flash are zeroed and wear is forced to full.
                part.Original.GetPropertyBlock(properties);
                properties.SetFloat(Fade, 0f); properties.SetFloat(DamageFlash, 0f);
                properties.SetVector(Wear, new Vector4(1f, 1f, 1f, 1f));
                part.Copy.SetPropertyBlock(properties);
                part.Copy.enabled = true;
            }

            // Twelve directions spread by stepping the Euler angles; each pass emits one burst,
            // one smoke and three spark particles, and the first three burst particles are pale
            // yellow rather than orange.
            for (int i = 0; i < 12; i++)
            {
                Vector3 direction = Quaternion.Euler(
                    i * 47f, i * 137f, 0f) * Vector3.up;
                Vector3 offset = direction * .6f;
                burst.Emit(new ParticleSystem.EmitParams
                {
                    position = topCenter + offset, velocity = offset * 3f,
                    startSize = Feedback.ExplosionSize *
                                (.7f + .1f * (i % 4)),
                    startLifetime = Feedback.ExplosionDuration *
                                    (.8f + .1f * (i % 4)),
                    startColor = i < 3
                        ? new Color(1f, .9f, .35f)
                        : new Color(1f, .3f, .025f),
                    rotation3D = direction * 180f
                }, 1);
                smoke.Emit(new ParticleSystem.EmitParams
                {
                    position = topCenter + offset, velocity = Vector3.up + offset * 2f,
                    startSize = Feedback.ExplosionSize * .65f, startLifetime = 1.3f,
                    startColor = new Color(.12f, .105f, .09f, .8f)
                }, 1);
                sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = topCenter,
                    velocity = direction * 9f + Vector3.up * 3f,
                    startSize = .065f, startLifetime = .7f,
                    startColor = new Color(1f, .7f, .15f)
                }, 3);
            }
            sound.clip = Feedback.ExplosionClip;
            sound.volume = Feedback.ExplosionVolume;
            // The midpoint of the pitch range, e.g. (0.9, 1.06) gives 0.98.
            sound.pitch = .5f * (Feedback.ExplosionPitch.x +
                                 Feedback.ExplosionPitch.y);
            if (sound.clip != null) sound.Play();
        }

        /// <summary>
        /// Runs on wall-clock time since Begin, not on simulation frames.
        /// </summary>
        void LateUpdate()
        {
            if (!active) return;
            age = Time.time - started;
            // The light fades linearly to zero over ExplosionLightDuration seconds.
            flash.intensity = Feedback.ExplosionLightIntensity *
                              Mathf.Clamp01(1f - age /
                                            Feedback.ExplosionLightDuration);
            // Advance in fixed steps toward the elapsed time, at most twelve
            // per frame, so the debris path does not depend on frame rate.
            int targetSteps = Mathf.FloorToInt(Mathf.Min(age, 10f) * 12f);
            int stepBudget = 12;
            while (simulatedSteps < targetSteps && stepBudget-- > 0)
            {
                foreach (Assembly assembly in assemblies) Simulate(assembly);
                simulatedSteps++;
            }
            // Zero until 8 s, then eases to 1 at 10 s.
            float faded = Mathf.SmoothStep(0f, 1f,
                                           Mathf.InverseLerp(8f, 10f, age));
            foreach (Assembly assembly in assemblies) Pose(assembly);
            foreach (Part part in parts)
            {
                part.Copy.GetPropertyBlock(properties);
                properties.SetFloat(Fade, faded);
                part.Copy.SetPropertyBlock(properties);
                // Copies are disabled once fully faded; the originals stay hidden until
                // ResetPresentation.
                if (faded >= 1f) part.Copy.enabled = false;
            }
            // Deactivation stops further updates; the debris is already invisible because faded is
            // 1 at this age.
            if (age >= 10f) { active = false; flash.intensity = 0f; }
        }

        /// <summary>
        /// One fixed step of gravity, sphere-cast collision and rotation. A body with squared speed
        /// below 0.005 is treated as at rest and skips the step entirely, rotation included.
        /// </summary>
        void Simulate(Assembly assembly)
        {
            if (assembly.Velocity.sqrMagnitude < .005f) return;
            assembly.Velocity += Vector3.down * (9.81f * Step);
            Vector3 motion = assembly.Velocity * Step;
            int count = Physics.SphereCastNonAlloc(
                assembly.Position, assembly.Radius, motion.normalized, contacts,
                motion.magnitude, GroundMask, QueryTriggerInteraction.Ignore);
            int nearest = -1;
            float nearestDistance = float.PositiveInfinity;
            // Hits on colliders inside this vehicle's own hierarchy are ignored; the nearest
            // remaining hit wins.
            for (int i = 0; i < count; i++)
                if (!contacts[i].transform.IsChildOf(transform) &&
                    contacts[i].distance < nearestDistance)
                {
                    nearest = i;
                    nearestDistance = contacts[i].distance;
                }
            if (nearest >= 0)
            {
                // Stops 1 cm short of the contact. Example: landing at 6 m/s on flat ground
                // reflects to 6 m/s up, scaled to 1.8 m/s; a later, weaker bounce falls below
                // about 0.71 m/s and is zeroed, so the piece settles.
                assembly.Position += motion.normalized *
                                 Mathf.Max(0f, nearestDistance - .01f);
                assembly.Velocity = Vector3.Reflect(
                    assembly.Velocity, contacts[nearest].normal) * .3f;
                assembly.Spin *= .45f;
                if (assembly.Velocity.sqrMagnitude < .5f) assembly.Velocity = Vector3.zero;
            }
            else assembly.Position += motion;
            // Rotation advances on bounce steps as well, with the reduced spin.
            assembly.Rotation = Quaternion.Euler(assembly.Spin * Step) * assembly.Rotation;
        }

        static void Pose(Assembly assembly)
        {
            assembly.Transform.SetPositionAndRotation(assembly.Position, assembly.Rotation);
        }

        /// <summary>
        /// Returns to the pre-explosion view: observedExplosion is zeroed so the same
        /// ExplosionFrame counts as new, originals regain the hidden flag recorded in Prepare, and
        /// effects stop. The pool and materials are kept for reuse.
        /// </summary>
        public void ResetPresentation()
        {
            observedExplosion = 0; active = false; sawLiveVehicle = false;
            age = 0f;
            if (parts == null) return;
            foreach (Part part in parts)
            {
                part.Original.forceRenderingOff = part.WasHidden;
                part.Copy.enabled = false;
            }
            burst.Clear(); sparks.Clear(); smoke.Clear();
            sound.Stop(); flash.intensity = 0f;
        }

        /// <summary>
        /// The pool holds every copy, particle system, light and the AudioSource.
        /// </summary>
        void OnDestroy()
        {
            if (pool != null) Object.Destroy(pool.gameObject);
            foreach (Material material in debrisMaterials.Values)
                Object.Destroy(material);
        }
    }
}
