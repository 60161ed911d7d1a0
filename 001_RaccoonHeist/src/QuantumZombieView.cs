/*
 * Drives each zombie's rendered humanoid from Quantum simulation state with a manually stepped
 * Playables graph instead of an Animator controller. Build wires every clip in the animation set
 * into one mixer and caches leg bones, sole sample points and a contact shadow quad. OnActivate
 * resets per-entity state, OnUpdateView copies the latest predicted component, and LateUpdate
 * picks a clip group from that state and from observed travel speed, samples it at a fixed pose
 * rate, then corrects the pose against the ground. Verified frames separately drive the corpse
 * fade and the vehicle impacts handed to ZombieRagdoll, which owns the pose while it is active.
 * Hit events add a damage flash, and nearby zombies play spatial voice lines.
 */
using System.Collections.Generic;
using Quantum;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace RaccoonHeist
{
    /// <summary>
    /// Idle, walk, run and attack clips transplanted onto each enemy's humanoid
    /// avatar. Quantum owns who attacks; the authored clips own body language.
    /// </summary>
    [DefaultExecutionOrder(320)]
    public sealed class QuantumZombieView : QuantumEntityViewComponent<HeistSession>
    {
        /// <summary>
        /// Must be a humanoid with a valid avatar, or Build logs an error and disables this
        /// component.
        /// </summary>
        public Animator Animator;
        /// <summary>
        /// Re-zeroed locally after each sampled pose, then raised during emergence and sunk by the
        /// corpse fade; its child renderers receive the flash and fade values.
        /// </summary>
        public Transform VisualRoot;
        /// <summary>
        /// Every clip group must be non-empty and contain no null clip, or Build disables the view.
        /// </summary>
        public ZombieAnimationSet Animations;
        [Tooltip("Mesh-specific correction to the humanoid avatar's shoe-bottom estimate, in metres.")]
        public float SoleOffset = -0.028f;
        /// <summary>
        /// When null, no contact shadow quad is created and every shadow step is skipped.
        /// </summary>
        public Material ContactMaterial;
        public AudioClip[] Voices;
        /// <summary>
        /// Added by Build and played in LateUpdate, only while the local view is within 18 m.
        /// </summary>
        private AudioSource voice;
        /// <summary>
        /// Time.time at which the next voice line may start; staggered per serial so a group does
        /// not speak in unison.
        /// </summary>
        private float nextVoice;
        /// <summary>
        /// True between OnActivate and OnDeactivate; gates hit flashes and all LateUpdate work.
        /// </summary>
        private bool presenting;
        private static readonly int DamageFlash = Shader.PropertyToID("_DamageFlash");
        private static readonly int CorpseFade = Shader.PropertyToID("_CorpseFade");
        /// <summary>
        /// With the lead below, the fade runs from 0 while the cleanup clock is at 1.5 or more to 1
        /// once it reaches 0.25.
        /// </summary>
        const float CorpseFadeDuration = 1.25f;
        const float CorpseCleanupLead = 0.25f;
        /// <summary>
        /// Scaled by humanScale and by corpseFade, so a fully faded corpse sits this far below its
        /// fitted pose.
        /// </summary>
        const float CorpseSinkDepth = 0.45f;
        /// <summary>
        /// Last value sent to the renderers, 0 to 1; also drives the sink depth and the ragdoll
        /// pose offset.
        /// </summary>
        float corpseFade;
        Renderer[] characterRenderers;
        /// <summary>
        /// One block is shared by flash and fade: each write reads the renderer's block first so
        /// the other property already set there survives.
        /// </summary>
        MaterialPropertyBlock flashProperties;
        HeistZombie state;
        /// <summary>
        /// Runs in manual mode, so poses change only when Evaluate is called here or in FitGround.
        /// </summary>
        PlayableGraph graph;
        AnimationMixerPlayable mixer;
        /// <summary>
        /// Playables and clips share the flattened index built from offsets.
        /// </summary>
        AnimationClipPlayable[] playables;
        AnimationClip[] clips;
        Transform hips, chest, leftUpper, leftLower, leftFoot, leftToes;
        Transform rightUpper, rightLower, rightFoot, rightToes;
        /// <summary>
        /// Up to eight skinned sole points per foot, used by ExcludeFloor to keep the mesh above
        /// the floor.
        /// </summary>
        SoleMarker[] leftSoleMarkers, rightSoleMarkers;
        /// <summary>
        /// VisualRoot.up expressed in each foot's local space at build time; FitLeg rotates this
        /// axis onto the ground normal.
        /// </summary>
        Vector3 leftSoleUp, rightSoleUp;
        Transform shadow;
        MeshRenderer shadowRenderer;
        /// <summary>
        /// Prefix table of group starts: group g occupies flattened indices offsets[g] to offsets[g
        /// + 1] - 1.
        /// </summary>
        int[] offsets;
        /// <summary>
        /// activeClip fades in over previousClip; lastSample is the pose tick last evaluated, and
        /// -1 forces the next frame to re-evaluate.
        /// </summary>
        int activeClip = -1, previousClip = -1, lastHit, lastSample = -1;
        /// <summary>
        /// visualClock is the per-view animation clock, locomotionPhase the distance-driven cycle
        /// position, hitUntil the end of the hit reaction window, and previousTime the clock value
        /// when the active clip was switched.
        /// </summary>
        float blend, visualClock, locomotionPhase, hitUntil, speed, previousTime;
        /// <summary>
        /// Ratio of observed speed to the clip's authored stride speed; FitGround stretches foot
        /// placement along the facing by it.
        /// </summary>
        float strideWarp = 1f;
        Vector3 previousPosition;
        /// <summary>
        /// flashUntil uses unscaled time, so the flash still ends while game time is paused or
        /// scaled.
        /// </summary>
        float flashUntil, lastFlash;
        bool initialized;
        ZombieRagdoll ragdoll;
        int lastVehicleImpact;        // ring sequence; 0 on a fresh spawn
        bool reconstructingImpact;    // true only for the first activation of a late join
        float spawnProgress;          // progress through the emerge pose

        sealed class SoleMarker
        {
            /// <summary>
            /// Four skin influences of one vertex: bone, vertex position in that bone's bind space,
            /// and weight.
            /// </summary>
            public Transform[] Bones;
            public Vector3[] Points;
            public float[] Weights;

            /// <summary>
            /// Reproduces linear blend skinning for the vertex: each influence's bind-space point
            /// is taken to world space through its bone's current transform and summed by weight,
            /// so it follows the current pose.
            /// </summary>
            public Vector3 Position()
            {
                Vector3 point = Vector3.zero;
                for (int index = 0; index < 4; index++)
                    if (Weights[index] > 0f)
                        point += Bones[index].TransformPoint(Points[index]) * Weights[index];
                return point;
            }
        }

        // A planted foot keeps its support point while the body translates over it. When
        // the support leaves the sole/floor envelope or the body rotates away, it is
        // ended and may not be captured again until the skinned foot lifts.
        sealed class FootPlant
        {
            /// <summary>
            /// Released stays true after a plant breaks and blocks re-planting until Clear runs,
            /// which FitContact does once the foot is unsupported or lifts more than 0.045 above
            /// the floor.
            /// </summary>
            public bool Planted, Released;
            public Vector3 Position;
            public float Yaw;
            public Collider Surface;

            public void Clear()
            {
                Planted = Released = false;
                Surface = null;
            }
        }

        readonly FootPlant leftPlant = new FootPlant(), rightPlant = new FootPlant();
        /// <summary>
        /// Reused buffer for RaycastNonAlloc; at most 16 hits per probe are examined.
        /// </summary>
        readonly RaycastHit[] groundHits = new RaycastHit[16];
        /// <summary>
        /// Runs the one-time setup ahead of the first activation; Build returns at once after it
        /// has succeeded.
        /// </summary>
        internal void WarmUp() => Build();

        /// <summary>
        /// One-time setup: validates inputs, builds the graph and caches bones, sole markers and
        /// the shadow. Each failure path disables the component and leaves initialized as set, so a
        /// partial build is not retried.
        /// </summary>
        void Build()
        {
            if (initialized) return;
            if (Animator == null || VisualRoot == null || Animations == null || !Animator.isHuman || !Animator.avatar.isValid)
            {
                Debug.LogError("Zombie view needs a valid humanoid, visual root and animation set.", this);
                enabled = false;
                return;
            }
            initialized = true;
            characterRenderers = VisualRoot.GetComponentsInChildren<Renderer>();
            foreach (var renderer in characterRenderers)
                if (renderer is SkinnedMeshRenderer skinned) skinned.forceMatrixRecalculationPerRender = true;
            flashProperties = new MaterialPropertyBlock();

            // Subscribed once per component and released in OnDestroy; OnZombieHit filters out
            // events for other entities and games.
            QuantumEvent.Subscribe<EventHeistZombieHit>(this, OnZombieHit);

            voice = gameObject.AddComponent<AudioSource>();
            voice.playOnAwake = false; voice.spatialBlend = 1f; voice.minDistance = 2f;
            voice.maxDistance = 22f; voice.dopplerLevel = 0f; voice.priority = 150; voice.volume = 0.38f;
            // World and facing position are authored by the predicted simulation.
            // Root fields in comic clips must never become extra movement steps.
            Animator.applyRootMotion = false;
            // Keeps the avatar written while offscreen, since ground fitting reads bone positions
            // every frame.
            Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // With no controller, the playable graph below is the only source of poses.
            Animator.runtimeAnimatorController = null;

            // Group order fixes the clip-group numbers used in LateUpdate: 0 idle, 1 walk, 2 run,
            // 3 attack, 4 hit, 5 death, 6 emerge, 7 spawn stand.
            var all = new[] { Animations.Idle, Animations.Walk, Animations.Run, Animations.Attack,
                              Animations.Hit, Animations.Death, new[] { Animations.Emerge }, new[] { Animations.SpawnStand } };
            // Example: two idle clips and three walk clips give offsets 0, 2, 5 for the first
            // three entries, so walk clips are indices 2 to 4.
            offsets = new int[all.Length + 1];
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null || all[i].Length == 0) { Debug.LogError("Zombie animation group is empty.", this); enabled = false; return; }
                offsets[i + 1] = offsets[i] + all[i].Length;
                foreach (var clip in all[i]) if (clip == null) { Debug.LogError("Zombie animation set has an unbound clip.", this); enabled = false; return; }
            }
            clips = new AnimationClip[offsets[all.Length]];
            playables = new AnimationClipPlayable[clips.Length];
            graph = PlayableGraph.Create("Zombie comic poses");
            // Manual mode stops the graph from advancing on its own, so stepped poses stay on
            // their sampled times.
            graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            mixer = AnimationMixerPlayable.Create(graph, clips.Length);
            for (int group = 0; group < all.Length; group++)
            {
                var list = all[group];
                for (int item = 0; item < list.Length; item++)
                {
                    int index = offsets[group] + item;
                    clips[index] = list[item];
                    playables[index] = AnimationClipPlayable.Create(graph, clips[index]);
                    // Foot IK is off because FitGround does its own ground contact after each
                    // evaluation.
                    playables[index].SetApplyFootIK(false);
                    // Zero speed means a clip's time moves only through SetTime in LateUpdate.
                    playables[index].SetSpeed(0.0);
                    // Mixer input numbers match the flattened clip index, so weights can be
                    // addressed by the same index.
                    graph.Connect(playables[index], 0, mixer, index);
                }
            }
            AnimationPlayableOutput.Create(graph, "Humanoid", Animator).SetSourcePlayable(mixer);
            graph.Play();

            hips = Animator.GetBoneTransform(HumanBodyBones.Hips);
            // Falls back to Chest when the avatar maps no UpperChest bone; used only for the hit
            // flinch.
            chest = Animator.GetBoneTransform(HumanBodyBones.UpperChest) ?? Animator.GetBoneTransform(HumanBodyBones.Chest);
            leftUpper = Animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            leftLower = Animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            leftFoot = Animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            rightUpper = Animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            rightLower = Animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
            rightFoot = Animator.GetBoneTransform(HumanBodyBones.RightFoot);
            leftToes = Animator.GetBoneTransform(HumanBodyBones.LeftToes);
            rightToes = Animator.GetBoneTransform(HumanBodyBones.RightToes);
            // Cache both foot calibrations in the same bind-test standing cast so the
            // planting solve reproduces the deployment-validated ground distribution.
            leftSoleUp = leftFoot.InverseTransformDirection(VisualRoot.up);
            rightSoleUp = rightFoot.InverseTransformDirection(VisualRoot.up);
            leftSoleMarkers = CacheSole(leftFoot, leftToes);
            rightSoleMarkers = CacheSole(rightFoot, rightToes);

            if (ContactMaterial != null)
            {
                // Child of this object, so it moves with the entity; FitGround repositions it on
                // the ground each frame.
                var plane = new GameObject("Shoe contact shadow", typeof(MeshFilter), typeof(MeshRenderer));
                plane.transform.SetParent(transform, false);
                shadow = plane.transform;
                var mesh = new Mesh { name = "Zombie shadow plane" };
                // Unit quad in the XZ plane centred on the origin; FitGround scales it and aligns
                // it to the ground normal.
                mesh.vertices = new[] { new Vector3(-0.5f,0,-0.5f), new Vector3(-0.5f,0,0.5f), new Vector3(0.5f,0,0.5f), new Vector3(0.5f,0,-0.5f) };
                mesh.uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
                mesh.triangles = new[] { 0,1,2, 0,2,3 }; mesh.RecalculateBounds();
                plane.GetComponent<MeshFilter>().sharedMesh = mesh;
                shadowRenderer = plane.GetComponent<MeshRenderer>();
                shadowRenderer.sharedMaterial = ContactMaterial;
                shadowRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                shadowRenderer.receiveShadows = false;
            }
        }

        void OnZombieHit(EventHeistZombieHit e)
        {
            // Comparing the game and entity keeps other entities' hits, and events from another
            // game, from flashing this view; the flash lasts 0.13 unscaled seconds.
            if (presenting && e.Game == ViewContext.Runner?.Game && e.Zombie == EntityRef) flashUntil = Time.unscaledTime + 0.13f;
        }

        // Each side is sampled on a ring just above its skinned soles. The vertical
        // span is capped at a few millimetres, so an elevated hip/sock mesh cannot create a
        // side marker, and farthest-point selection provides up to eight candidates.
        SoleMarker[] CacheSole(Transform foot, Transform toes)
        {
            // Returns an empty array when no vertex is weighted at least half to the foot and
            // toes, and ExcludeFloor then does nothing.
            var markers = new List<SoleMarker>();
            float lowestSoleY = float.MaxValue;
            foreach (var renderer in VisualRoot.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                var mesh = renderer.sharedMesh;
                var v = mesh.vertices;
                var w = mesh.boneWeights;
                var bind = mesh.bindposes;
                var bones = renderer.bones;
                for (int i = 0; i < v.Length; i++)
                {
                    var bw = w[i];
                    float sole = Weight(bw.boneIndex0, bw.weight0, foot, toes, bones)
                               + Weight(bw.boneIndex1, bw.weight1, foot, toes, bones)
                               + Weight(bw.boneIndex2, bw.weight2, foot, toes, bones)
                               + Weight(bw.boneIndex3, bw.weight3, foot, toes, bones);
                    // A vertex qualifies only if its foot and toe weights sum to at least 0.5,
                    // e.g. 0.6 foot plus 0.1 toes.
                    if (sole < 0.5f) continue;
                    int[] index = { bw.boneIndex0, bw.boneIndex1, bw.boneIndex2, bw.boneIndex3 };
                    var marker = new SoleMarker {
                        Bones = new Transform[4], Points = new Vector3[4],
                        Weights = new[] { bw.weight0, bw.weight1, bw.weight2, bw.weight3 }
                    };
                    for (int j = 0; j < 4; j++)
                    {
                        marker.Bones[j] = bones[index[j]];
                        // The bind pose matrix takes the mesh vertex into the bone's local space,
                        // which Position later takes back to world space.
                        marker.Points[j] = bind[index[j]].MultiplyPoint3x4(v[i]);
                    }
                    // Positions come from the current pose, so lowestSoleY is the lowest foot
                    // vertex in that pose.
                    lowestSoleY = Mathf.Min(lowestSoleY, marker.Position().y);
                    markers.Add(marker);
                }
            }
            var ring = new List<SoleMarker>(8);
            for (int sample = 0; sample < 8; sample++)
            {
                // Eight directions 45 degrees apart in VisualRoot's horizontal plane.
                float angle = sample * Mathf.PI * 0.25f;
                float best = float.MinValue;
                Vector3 axis = VisualRoot.right * Mathf.Cos(angle) + VisualRoot.forward * Mathf.Sin(angle);
                SoleMarker support = null;
                foreach (var marker in markers)
                {
                    var point = marker.Position();
                    // Only vertices within 18 mm of the lowest sole vertex can be chosen, which
                    // keeps ankle and upper foot points out of the ring.
                    if (point.y > lowestSoleY + 0.018f) continue;
                    float distance = Vector3.Dot(point - foot.position, axis);
                    // Keeps the marker reaching farthest from the foot bone along this direction.
                    if (distance <= best) continue;
                    best = distance;
                    support = marker;
                }
                // One vertex can be farthest in two directions, so duplicates are dropped and the
                // ring may hold fewer than eight markers.
                if (support != null && !ring.Contains(support)) ring.Add(support);
            }
            return ring.ToArray();
        }

        /// <summary>
        /// Returns the influence's weight when its bone is the foot or the toes, otherwise 0.
        /// </summary>
        static float Weight(int bone, float weight, Transform foot, Transform toes, Transform[] bones)
            => bones[bone] == foot || bones[bone] == toes ? weight : 0f;

        /// <summary>
        /// Casts down from 0.5 above the point over 1.4, so floors from 0.5 above to 0.9 below are
        /// found; returns the nearest walkable hit.
        /// </summary>
        bool Probe(Vector3 point, out RaycastHit nearest)
        {
            nearest = default;
            float best = float.MaxValue;
            int count = Physics.RaycastNonAlloc(point + Vector3.up * 0.5f, Vector3.down, groundHits, 1.4f, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var hit = groundHits[i];
                // Skips surfaces steeper than a normal.y of 0.65, about 49 degrees, any collider
                // under this view's own hierarchy, and hits farther than the best so far.
                if (hit.normal.y < 0.65f || hit.collider.transform.IsChildOf(transform) || hit.distance >= best) continue;
                nearest = hit; best = hit.distance;
            }
            // Distance only drops below MaxValue when some hit passed the filters.
            return best < float.MaxValue;
        }

        void SetFlash(float value)
        {
            // Before Build has run there are no renderers to write to.
            if (characterRenderers == null) return;
            // Recorded so LateUpdate only rewrites property blocks when the flash value changes.
            lastFlash = value;
            foreach (var renderer in characterRenderers)
            {
                renderer.GetPropertyBlock(flashProperties);
                flashProperties.SetFloat(DamageFlash, value);
                renderer.SetPropertyBlock(flashProperties);
            }
        }

        void SetCorpseFade(float value)
        {
            // Stored before the renderer check so the sink and ragdoll offsets still follow the
            // value even before Build.
            corpseFade = value;
            if (characterRenderers == null) return;
            foreach (var renderer in characterRenderers)
            {
                renderer.GetPropertyBlock(flashProperties);
                flashProperties.SetFloat(CorpseFade, value);
                renderer.SetPropertyBlock(flashProperties);
            }
            // The shadow fades with the body.
            if (shadowRenderer != null)
            {
                shadowRenderer.GetPropertyBlock(flashProperties);
                flashProperties.SetFloat(CorpseFade, value);
                shadowRenderer.SetPropertyBlock(flashProperties);
            }
        }

        /// <summary>
        /// Finds the support height under the foot bone, taking the highest of a direct probe and
        /// four offset probes around the foot, so a foot over a step edge or a gap still finds the
        /// higher surface.
        /// </summary>
        bool ProbeFoot(Transform foot, Transform toes, Vector3 soleUp, out RaycastHit support)
        {
            bool found = Probe(foot.position, out support);
            // MinValue makes any offset probe win when the direct probe misses.
            float supportY = found ? support.point.y : float.MinValue;
            // Project the anatomical heel->toe axis after its current final rotation.
            var upright = Quaternion.FromToRotation(foot.rotation * soleUp, Vector3.up);
            var aim = toes != null
                ? Vector3.ProjectOnPlane(upright * (toes.position - foot.position), Vector3.up)
                : transform.forward * 0.12f;
            // Side offset is half the foot's horizontal length but never less than 0.05.
            var side = Vector3.Cross(Vector3.up, aim).normalized * Mathf.Max(0.05f, aim.magnitude * 0.5f);
            for (int probe = 0; probe < 4; probe++)
            {
                // Probes 0 and 1 sit 1.6 foot lengths ahead, 2 and 3 sit 0.65 behind; even probes
                // go to one side, odd to the other.
                var sample = foot.position + aim * (probe < 2 ? 1.6f : -0.65f)
                    + side * (probe % 2 == 0 ? 1f : -1f);
                RaycastHit candidate;
                if (!Probe(sample, out candidate))
                    continue;
                var local = foot.position - candidate.point;
                // Extends the hit's plane to the foot's horizontal position: height = hit.y -
                // (nx*dx + nz*dz)/ny. Example: on a slope with normal (0, 0.8, 0.6) and the foot
                // 0.1 farther along z than the hit, the plane is 0.075 lower at the foot.
                float centre = candidate.point.y
                    - (candidate.normal.x * local.x + candidate.normal.z * local.z) / candidate.normal.y;
                // A lower candidate plane never replaces a higher support.
                if (found && centre <= supportY) continue;
                found = true; supportY = centre;
                support = candidate;
                // The returned point is moved under the foot bone while the normal and collider
                // come from the winning probe.
                support.point = new Vector3(foot.position.x, centre, foot.position.z);
            }
            return found;
        }

        // Pose clips own body language. One authored root rotation only ever becomes
        // one humanoid bone; ground contact is a final bounded pelvis/limb delta.
        void FitGround()
        {
            // Re-evaluates the pose sampled in LateUpdate so corrections from the previous frame
            // do not accumulate; the graph time is unchanged.
            graph.Evaluate(0f);
            VisualRoot.localPosition = Vector3.zero; VisualRoot.localRotation = Quaternion.identity;
            // appearing ramps from 0 to 1 over the last tenth of the spawn; e.g. spawnProgress
            // 0.95 gives 0.5.
            float appearing = state.State == HeistHordeSystem.Emerging ? Mathf.InverseLerp(0.9f, 1f, spawnProgress) : 1f;
            if (appearing < 1f)
                VisualRoot.position += Vector3.up * (0.05f * Animator.humanScale * (1f - appearing));
            if (state.State != HeistHordeSystem.Dead && !Mathf.Approximately(strideWarp, 1f))
            {
                var forward = transform.forward;
                // Pushes each foot along the facing in proportion to its distance ahead of or
                // behind the hips; a foot 0.3 ahead with strideWarp 1.2 moves 0.06 farther
                // forward.
                var left = leftFoot.position + forward * Vector3.Dot(leftFoot.position - hips.position, forward) * (strideWarp - 1f);
                var right = rightFoot.position + forward * Vector3.Dot(rightFoot.position - hips.position, forward) * (strideWarp - 1f);
                // A zero normal keeps the foot's sampled rotation.
                FitLeg(leftUpper, leftLower, leftFoot, left, Vector3.zero, leftSoleUp);
                FitLeg(rightUpper, rightLower, rightFoot, right, Vector3.zero, rightSoleUp);
            }
            if (shadow != null)
            {
                bool found = Probe(transform.position, out var support);
                // Hidden when no walkable ground lies under the entity.
                shadowRenderer.enabled = found;
                if (found)
                {
                    // Lifted 9 mm along the normal so it does not depth-fight with the floor.
                    shadow.position = support.point + support.normal * 0.009f;
                    shadow.rotation = Quaternion.FromToRotation(Vector3.up, support.normal);
                    // Boss shadows are wider, and every shadow is 0.78 times as deep as it is
                    // wide.
                    float wider = state.Kind == (int)HeistZombie.Kinds.Boss ? 1.15f : 0.82f;
                    shadow.localScale = new Vector3(wider, 1f, wider * 0.78f);
                }
            }
            // Only the body offset and shadow apply before the body begins to appear or to a dead
            // body; missing leg bones also stop here.
            if (appearing <= 0f || state.State == HeistHordeSystem.Dead || hips == null || leftFoot == null || rightFoot == null) return;

            bool leftSupported = ProbeFoot(leftFoot, leftToes, leftSoleUp, out var leftSupport);
            bool rightSupported = ProbeFoot(rightFoot, rightToes, rightSoleUp, out var rightSupport);
            float leftSole = Animator.leftFeetBottomHeight + SoleOffset;
            float rightSole = Animator.rightFeetBottomHeight + SoleOffset;
            // An unsupported foot gets a gap of 1, so it never sets the pelvis drop while the
            // other foot is supported.
            float leftGap = leftSupported ? leftFoot.position.y - leftSole - leftSupport.point.y : 1f;
            float rightGap = rightSupported ? rightFoot.position.y - rightSole - rightSupport.point.y : 1f;
            // The hips move down by the smaller gap, clamped from -0.25 to 0.65. Example: gaps
            // 0.03 and 0.10 lower the hips 0.03, leaving 0 and 0.07; the second exceeds 0.045, so
            // that foot is treated as airborne.
            float lift = Mathf.Clamp(Mathf.Min(leftGap, rightGap), -0.25f, 0.65f);
            // A negative lift raises the hips when a sole is below its support.
            if (leftSupported || rightSupported) hips.position -= Vector3.up * (lift * appearing);

            // Gaps are passed after the pelvis drop, so FitContact sees each foot's remaining
            // distance.
            FitContact(leftUpper, leftLower, leftFoot, leftPlant, leftSupported, leftSupport, leftSole,
                leftGap - lift, leftSoleUp, appearing);
            FitContact(rightUpper, rightLower, rightFoot, rightPlant, rightSupported, rightSupport, rightSole,
                rightGap - lift, rightSoleUp, appearing);

            // Keep this validated final solve last-in-stack. It removes any residual
            // marker below the support plane; it never lowers an airborne sole.
            if (leftSupported && appearing >= 1f) ExcludeFloor(leftUpper, leftLower, leftFoot, leftSoleMarkers, leftSupport, leftSoleUp);
            // Only runs once the body has fully appeared, so it never fights the emerge pose.
            if (rightSupported && appearing >= 1f) ExcludeFloor(rightUpper, rightLower, rightFoot, rightSoleMarkers, rightSupport, rightSoleUp);
        }

        /// <summary>
        /// Places one foot on its support and holds it still while it stays planted; weight blends
        /// the target and the normal for partially appeared bodies.
        /// </summary>
        void FitContact(Transform upper, Transform lower, Transform foot, FootPlant plant, bool supported,
            RaycastHit hit, float sole, float gap, Vector3 soleUp, float weight)
        {
            // An unsupported foot, or one more than 0.045 above its floor, is airborne: its plant
            // and release latch are cleared and the leg is left as sampled.
            if (!supported || gap > 0.045f)
            {
                plant.Clear();
                return;
            }
            // contact is where the foot bone sits when the sole touches the support point.
            var contact = hit.point + Vector3.up * sole;
            if (plant.Planted)
            {
                // The plant breaks when the collider changes, the floor height moves more than
                // 0.06, the foot drifts more than 0.22 horizontally, or the body turns more than
                // 32 degrees from the yaw stored at planting.
                bool released = plant.Surface != hit.collider
                    || Mathf.Abs(contact.y - plant.Position.y) > 0.06f
                    || Vector3.ProjectOnPlane(contact - plant.Position, Vector3.up).sqrMagnitude > 0.22f * 0.22f
                    || Mathf.Abs(Mathf.DeltaAngle(plant.Yaw, transform.eulerAngles.y)) > 32f;
                // While held, only the horizontal position is pinned; the height follows the
                // current floor.
                if (released) { plant.Planted = false; plant.Released = true; }
                else { contact.x = plant.Position.x; contact.z = plant.Position.z; }
            }
            // A fresh plant starts only after an airborne clear, never straight after a release.
            if (!plant.Planted && !plant.Released)
            {
                plant.Planted = true; plant.Position = contact;
                plant.Yaw = transform.eulerAngles.y; plant.Surface = hit.collider;
            }
            // At weight 0.5 the foot goes halfway to the contact and the normal is halved, which
            // still passes FitLeg's threshold of 0.1 on its squared length, so the foot is still
            // tilted.
            FitLeg(upper, lower, foot, Vector3.Lerp(foot.position, contact, weight), hit.normal * weight, soleUp);
        }

        /// <summary>
        /// Raises the foot until no sole marker lies below the support plane, extended to each
        /// marker's position with the same plane formula as ProbeFoot.
        /// </summary>
        static void ExcludeFloor(Transform upper, Transform lower, Transform foot, SoleMarker[] sole,
            RaycastHit support, Vector3 soleUp)
        {
            // A second pass corrects the residual left because the leg solve also changes the
            // foot's orientation.
            for (int pass = 0; pass < 2; pass++)
            {
                float lift = 0f;
                foreach (var marker in sole)
                {
                    var point = marker.Position();
                    var local = point - support.point;
                    float plane = support.point.y - (support.normal.x * local.x + support.normal.z * local.z) / support.normal.y;
                    lift = Mathf.Max(lift, plane - point.y);
                }
                // Under half a millimetre of penetration is accepted and ends the passes.
                if (lift < 0.0005f) return;
                // Lifts by the deepest penetration plus 2 mm; only upward targets are given, so an
                // airborne sole is never pulled down.
                FitLeg(upper, lower, foot, foot.position + Vector3.up * (lift + 0.002f), Vector3.zero, soleUp);
            }
        }

        /// <summary>
        /// Two-bone leg solve: bends the knee in its current plane so the ankle reaches the target,
        /// then optionally tilts the foot onto a surface normal.
        /// </summary>
        static void FitLeg(Transform upper, Transform lower, Transform foot, Vector3 target, Vector3 normal, Vector3 soleUp)
        {
            var originalFoot = foot.rotation;
            var hip = upper.position;
            var to = target - hip;
            var upperLength = Vector3.Distance(hip, lower.position);
            var lowerLength = Vector3.Distance(lower.position, foot.position);
            // Reach is kept just short of the summed bone lengths so the knee triangle never
            // degenerates.
            var clamped = Mathf.Clamp(to.magnitude, 0.001f, upperLength + lowerLength - 0.001f);
            var direction = to.normalized;
            var bend = Vector3.ProjectOnPlane(lower.position - hip, direction).normalized;
            // When the knee lies almost on the hip-to-target line, the thigh's forward axis sets
            // the bend side.
            if (bend.sqrMagnitude < 0.1f) bend = Vector3.ProjectOnPlane(upper.forward, direction).normalized;
            // Law of cosines gives the knee's distance along the hip-to-target line. Example: both
            // bones 0.45 and a reach of 0.6 give 0.3 along and a sideways offset of sqrt(0.2025 -
            // 0.09), about 0.335.
            float along = (upperLength * upperLength + clamped * clamped - lowerLength * lowerLength) / (2f * clamped);
            var knee = hip + direction * along + bend * Mathf.Sqrt(Mathf.Max(0, upperLength * upperLength - along * along));
            // The thigh is rotated before the shin so the shin solve measures from the moved knee.
            upper.rotation = Quaternion.FromToRotation(lower.position - hip, knee - hip) * upper.rotation;
            lower.rotation = Quaternion.FromToRotation(foot.position - lower.position, target - lower.position) * lower.rotation;
            // Restores the foot's world rotation, then tilts its calibrated up axis onto the
            // normal when one is given.
            foot.rotation = normal.sqrMagnitude > 0.1f ? Quaternion.FromToRotation(originalFoot * soleUp, normal) * originalFoot : originalFoot;
        }

        // Horde owns intent. Every visible action is mapped from serialised action state,
        // observed travel speed or hit timing—never a client random source.
        public override void OnActivate(Frame frame)
        {
            // Every field below is reset so values from an earlier activation of this component do
            // not carry over.
            Build();
            state = frame.Get<HeistZombie>(EntityRef);
            for (int i = 0; i < playables.Length; i++)
            {
                mixer.SetInputWeight(i, 0f);
                playables[i].SetTime(0.0);
            }
            // speed and strideWarp restart neutral, so the first frame after activation counts as
            // standing.
            spawnProgress = speed = previousTime = hitUntil = 0f;
            strideWarp = 1f;
            // Clock and locomotion phase start offset by serial, so zombies spawned together do
            // not step in sync.
            visualClock = state.Serial * 0.173f;
            previousPosition = transform.position;
            locomotionPhase = Mathf.Repeat(state.Serial * 0.173f, 1f);
            leftPlant.Clear(); rightPlant.Clear();
            lastFlash = flashUntil = 0f;
            // The current hit count is taken as already seen, so older hits do not replay a
            // reaction.
            lastHit = state.HitSequence;
            lastSample = activeClip = previousClip = -1;
            // blend starts at 1 because the first clip has no previous clip to fade from.
            blend = 1f;
            // The first voice comes 1 to 7 seconds after activation depending on serial.
            presenting = true; nextVoice = Time.time + 1f + state.Serial % 7;
            // Only Verified reveals a late-join vehicle hit. Do not key off the
            // predicted corpse timer, whose nearby local confirmation is provisional.
            lastVehicleImpact = 0;
            // Marks that LateUpdate's first verified frame should start any recorded impact
            // partway through rather than from its start.
            reconstructingImpact = state.VehicleImpactSequence > 0;
            ragdoll?.Reset();
            SetCorpseFade(0f);
            SetFlash(0f);
            VisualRoot.localPosition = Vector3.zero; VisualRoot.localRotation = Quaternion.identity;
            // Shown again after ragdoll frames, which hide it.
            if (shadowRenderer != null) shadowRenderer.enabled = true;
        }

        public override void OnDeactivate()
        {
            // Stops LateUpdate and hit flashes until the next activation.
            presenting = false;
            if (voice != null) voice.Stop();
            SetFlash(0f);
            SetCorpseFade(0f);
            leftPlant.Clear(); rightPlant.Clear();
            ragdoll?.Reset();
            // Undoes the emerge lift and corpse sink offset.
            if (VisualRoot != null) VisualRoot.localPosition = Vector3.zero;
        }

        /// <summary>
        /// Refreshes the cached component copy from the predicted frame; the state stays unchanged
        /// when the entity is missing there.
        /// </summary>
        public override void OnUpdateView()
        {
            if (PredictedFrame != null && PredictedFrame.TryGet<HeistZombie>(EntityRef, out var latest))
                state = latest;
        }

        /// <summary>
        /// Runs every rendered frame: voice, speed estimate, flash, verified fade and impact
        /// handling, then either the ragdoll pose or clip selection, sampling, ground fitting and
        /// the corpse sink.
        /// </summary>
        void LateUpdate()
        {
            if (!presenting || !initialized || !graph.IsValid() || !enabled) return;
            if (Time.time >= nextVoice && state.State != HeistHordeSystem.Dead && ViewContext.LocalView != null
                && (ViewContext.LocalView.transform.position - transform.position).sqrMagnitude < 18f * 18f
                && Voices != null && Voices.Length > 0)
            {
                // Bosses use a lower base pitch; serial adds up to 0.18 more in 0.045 steps.
                voice.pitch = (state.Kind == (int)HeistZombie.Kinds.Boss ? 0.72f : 0.92f) + state.Serial % 5 * 0.045f;
                voice.PlayOneShot(Voices[state.Serial % Voices.Length]);
                // Later lines follow 7 to 12 seconds apart depending on serial.
                nextVoice = Time.time + 7f + state.Serial % 6;
            }
            float deltaTime = Time.deltaTime;
            // Horizontal distance travelled since last frame drives speed, stride warp and
            // locomotion phase.
            float horizontal = Vector3.ProjectOnPlane(transform.position - previousPosition, Vector3.up).magnitude;
            previousPosition = transform.position;
            // A mapped rebinding or respawn/level warp is not foot travel.
            if (horizontal >= 2f)
            {
                horizontal = 0f; leftPlant.Clear(); rightPlant.Clear();
            }
            // Exponential smoothing; at 60 fps each frame moves speed about 18 percent of the way
            // to the new measurement.
            speed = Mathf.Lerp(speed, deltaTime > 0.0001f && horizontal < 2f ? horizontal / deltaTime : 0f, 1f - Mathf.Exp(-deltaTime * 12f));
            visualClock += deltaTime;
            // Full flash for the first 0.08 of the 0.13 second window, then a linear ramp to 0
            // over the last 0.05.
            float targetFlash = Mathf.Clamp01((flashUntil - Time.unscaledTime) / 0.05f);
            if (!Mathf.Approximately(targetFlash, lastFlash)) SetFlash(targetFlash);
            // Fade and vehicle impacts follow only the verified frame.
            if (VerifiedFrame != null && VerifiedFrame.TryGet<HeistZombie>(EntityRef, out var verifiedState))
            {
                float targetFade = 0f;
                if (verifiedState.State == HeistHordeSystem.Dead)
                {
                    var cleanupSeconds = verifiedState.Clock.AsFloat;
                    // When the predicted death is the same one as the verified death, the lower
                    // remaining clock is used, so the fade does not step back.
                    if (state.State == HeistHordeSystem.Dead && state.StateFrame == verifiedState.StateFrame)
                        cleanupSeconds = Mathf.Min(cleanupSeconds, state.Clock.AsFloat);
                    // Example: a cleanup clock of 0.875 gives SmoothStep of 0.5, so the body is
                    // half faded.
                    targetFade = Mathf.SmoothStep(
                        0f, 1f, 1f - (cleanupSeconds - CorpseCleanupLead) / CorpseFadeDuration);
                }
                if (!Mathf.Approximately(targetFade, corpseFade)) SetCorpseFade(targetFade);
                // A Verified late join may already contain this hit. Push its remaining
                // impulse into the same host-owned pelvis instead of replaying an old hit.
                if (verifiedState.VehicleImpactSequence != lastVehicleImpact)
                {
                    lastVehicleImpact = verifiedState.VehicleImpactSequence;
                    // Only knocked-down, getting-up or dead zombies start the ragdoll; other
                    // sequence changes are just recorded.
                    if ((verifiedState.State == HeistHordeSystem.KnockedDown || verifiedState.State == HeistHordeSystem.GettingUp)
                        || verifiedState.State == HeistHordeSystem.Dead)
                    {
                        // Created on the first qualifying impact and kept for later activations.
                        ragdoll ??= new ZombieRagdoll(Animator, Animations.PosesPerSecond);
                        // Example: on the first activation with the impact 30 frames before the
                        // verified frame at 1/60 s steps, the ragdoll starts 0.5 s into the
                        // impact.
                        var elapsed = reconstructingImpact
                            ? (VerifiedFrame.Number - verifiedState.VehicleImpactFrame)
                              * VerifiedFrame.DeltaTime.AsFloat : 0f;
                        ragdoll.Begin(verifiedState.ImpactVelocity.ToUnityVector3(),
                            transform.position + verifiedState.ImpactOffset.ToUnityVector3(), elapsed,
                            verifiedState.ImpactSpeed.AsFloat, verifiedState.ImpactOverHood);
                        // Planted feet are dropped so they do not pin the body when animation
                        // resumes.
                        leftPlant.Clear(); rightPlant.Clear();
                    }
                }
                // Cleared after the first verified frame, so later impacts always start from their
                // beginning.
                reconstructingImpact = false;
                // A new vehicle impact during recovery naturally restarts the physical
                // segment above. If the impulse instead disappears while this client is
                // still eased back to its pose, blend the current state as one segment
                // over the vehicle get-up duration.
                if (ragdoll != null && ragdoll.Active
                    && verifiedState.State != HeistHordeSystem.KnockedDown
                    && verifiedState.State != HeistHordeSystem.Dead)
                {
                    // Called on every verified frame that meets the condition while the ragdoll
                    // stays active, with the configured vehicle get-up time.
                    ragdoll.BeginRecovery(
                        HeistHordeSystem.Config(VerifiedFrame).VehicleGetUpTime.AsFloat);
                    lastSample = -1;        // switch the graph when control returns
                    // Zeroed so the first animated frame chooses idle rather than a moving clip.
                    speed = 0f;
                }
                // A zombie that dies while recovering returns to a ragdoll at the hips with no
                // impulse.
                if (ragdoll != null && ragdoll.Recovering
                    && verifiedState.State == HeistHordeSystem.Dead)
                    ragdoll.Begin(Vector3.zero, hips.position, 0f, 0f, false);
            }
            // While active, the ragdoll's pose replaces clip sampling and ground fitting, and the
            // sink depth is passed in as an offset.
            if (ragdoll != null && ragdoll.Active)
            {
                // Pose the host replay into the rendered body. Survivors recover into
                // the ordinary animated path below.
                ragdoll.ApplyPose(corpseFade * CorpseSinkDepth * Animator.humanScale);
                if (shadowRenderer != null) shadowRenderer.enabled = false;
                return;
            }
            // A new hit opens a 0.23 second reaction window on the visual clock.
            if (state.HitSequence != lastHit) { lastHit = state.HitSequence; hitUntil = visualClock + 0.23f; }
            var config = HeistHordeSystem.Config(PredictedFrame);
            // Progress through the spawn, 0 to 1; e.g. a clock of 0.5 with a spawn duration of 2
            // gives 0.75.
            spawnProgress = state.State == HeistHordeSystem.Emerging ? Mathf.Clamp01(1f - state.Clock.AsFloat / Mathf.Max(0.1f, config.SpawnDuration.AsFloat)) : 1f;
            // Clip groups are tested in order, so a recovering ragdoll forces idle and the hit
            // reaction plays only while nearly still; moving hits use the chest flinch after
            // FitGround.
            int target = ragdoll != null && ragdoll.Recovering ? 0
                : state.State == HeistHordeSystem.Dead ? 5
                : state.State == HeistHordeSystem.Emerging ? (spawnProgress < Animations.EmergenceFraction ? 6 : 7) // emerge, then visibly stopped
                : state.State == HeistHordeSystem.Attacking || state.State == HeistHordeSystem.Recovering ? 3
                : visualClock < hitUntil && speed < 0.12f ? 4
                : speed < 0.12f ? 0
                : state.Kind == 1 || speed > 1.85f ? 2 : 1;
            // Hit variants change with each hit through HitSequence; other groups keep one variant
            // per serial.
            int variantKey = target == 3 ? state.Serial + state.AttackSequence
                : target == 4 ? state.HitSequence : state.Serial;
            int count = offsets[target + 1] - offsets[target];
            // Abs keeps a negative key from producing a negative clip index.
            int index = offsets[target] + (target == 3 ? config.AttackIndex(state) : Mathf.Abs(variantKey) % count);
            strideWarp = 1f;
            if (target == 1 || target == 2)
            {
                var speeds = target == 1 ? Animations.WalkClipSpeeds : Animations.RunClipSpeeds;
                int item = index - offsets[target];
                // A per-clip speed is used when it is set and above 0.05; otherwise the group's
                // stride speed applies.
                float clipSpeed = speeds != null && item < speeds.Length && speeds[item] > 0.05f
                    ? speeds[item] : target == 1 ? Animations.WalkStrideSpeed : Animations.RunStrideSpeed;
                // Scales the authored speed from the reference avatar to this one, e.g. humanScale
                // 1.1 on reference 1.0 makes a 1.2 stride 1.32.
                clipSpeed *= Animator.humanScale / Mathf.Max(0.1f, Animations.ReferenceHumanScale);
                // Example: speed 1.5 over clip speed 1.0 gives a warp of 1.5, clamped to 0.65 to
                // 1.8.
                strideWarp = Mathf.Clamp(speed / Mathf.Max(0.1f, clipSpeed), 0.65f, 1.8f);
                clipSpeed *= strideWarp;
                // Phase advances by distance over one cycle's travel, e.g. 0.02 m on a 1.2 speed,
                // 1 s clip adds about 0.017.
                locomotionPhase += horizontal / Mathf.Max(0.1f, clipSpeed * clips[index].length);
            }
            // On a clip change the oldest clip is silenced, the outgoing clip becomes
            // previousClip, the blend restarts, and a fresh sample is forced.
            if (index != activeClip) { if (previousClip >= 0) mixer.SetInputWeight(previousClip, 0); previousClip = activeClip; activeClip = index; blend = previousClip < 0 ? 1 : 0; previousTime = visualClock; lastSample = -1; leftPlant.Clear(); rightPlant.Clear(); }
            // A crossfade takes 0.12 seconds, but weights only reach the mixer on sample ticks.
            blend = Mathf.Min(1f, blend + deltaTime / 0.12f);
            // Poses are stepped: e.g. with 12 poses per second, a clock of 1.30 gives tick 15 and
            // a sample time of 1.25.
            int sample = Mathf.FloorToInt(visualClock * Animations.PosesPerSecond);
            if (sample != lastSample)
            {
                lastSample = sample;
                float sampleTime = (float)sample / Animations.PosesPerSecond;
                // Per-serial playback rate from 0.93 to 1.08 for death and idle clips.
                float variant = 0.93f + state.Serial % 7 * 0.025f;
                // Server prediction time is not HeistSession.Now; using a rendered
                // predicted time here would phase-shift the shared sway and recovery.
                float actionTime = target == 3 || target == 5
                    ? (PredictedFrame.Number - state.StateFrame) * PredictedFrame.DeltaTime.AsFloat
                    : sampleTime;
                // Attack follows simulated attack progress; walk and run follow phase; the hit
                // plays at 1.5 times speed from the clip switch; death follows frames since the
                // state began; emerge and spawn stand snap to pose ticks. Example emerge: progress
                // 0.3, fraction 0.6, length 2, 12 poses per second gives 1.0 s.
                float t = target == 3 ? Mathf.Min(config.AttackProgress(state).AsFloat * clips[activeClip].length, clips[activeClip].length - 0.01f)
                    : target == 1 || target == 2 ? Mathf.Repeat(locomotionPhase, 1f) * clips[activeClip].length
                    : target == 4 ? Mathf.Min((visualClock - previousTime) * 1.5f, clips[activeClip].length - 0.01f)
                    : target == 5 ? Mathf.Min(actionTime * variant, clips[activeClip].length - 0.01f)
                    : target == 6 || target == 7 ? Mathf.Min(clips[activeClip].length - 0.01f,
                        Mathf.Floor((target == 6 ? spawnProgress / Animations.EmergenceFraction
                            : (spawnProgress - Animations.EmergenceFraction) / (1f - Animations.EmergenceFraction))
                            * clips[activeClip].length * Animations.PosesPerSecond)
                            / Animations.PosesPerSecond)
                    : Mathf.Repeat(sampleTime * variant, clips[activeClip].length);
                playables[activeClip].SetTime(t);
                mixer.SetInputWeight(activeClip, blend);
                if (previousClip >= 0) mixer.SetInputWeight(previousClip, 1f - blend);
                // Evaluated here so the new pose takes effect; FitGround evaluates again before
                // fitting.
                graph.Evaluate(0f);
                // Root motion is disabled above, but re-zero the graph-owned root before
                // FitGround so the mesh-derived scale can never become a translation.
                VisualRoot.localPosition = Vector3.zero; VisualRoot.localRotation = Quaternion.identity;
            }
            // Runs every frame even between sample ticks, so the body follows ground changes while
            // poses stay stepped.
            FitGround();
            if (chest != null && speed >= 0.12f && visualClock < hitUntil)
                chest.rotation = Quaternion.AngleAxis(-9f * Mathf.Sin(Mathf.Clamp01((hitUntil - visualClock) / 0.23f) * Mathf.PI), transform.right) * chest.rotation;
            ragdoll?.BlendRecovery();
            // The sink is applied after ground fitting, so it lowers the fitted body without
            // affecting foot contact.
            VisualRoot.position += Vector3.down * (corpseFade * CorpseSinkDepth * Animator.humanScale);
        }

        void OnDestroy()
        {
            ragdoll?.Dispose();
            QuantumEvent.UnsubscribeListener(this);
            if (graph.IsValid()) graph.Destroy();
            // The quad mesh was created in Build and is owned by this view, so it is destroyed
            // here with it.
            if (shadow != null) Destroy(shadow.GetComponent<MeshFilter>().sharedMesh);
        }
    }
}
