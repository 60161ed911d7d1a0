/*
 * Each frame, Update reads the predicted Quantum frame to learn what the raccoon carries and
 * whether it may sneak, fades the carry and sneak animator layers, and advances a gait phase and
 * cycle count shared by the feet, tail and spine. While any upright weight is present it turns off
 * the normal ground and stop rigs and LateUpdate takes over. LateUpdate layers procedural edits
 * over the animated pose: it opens the jaw for mouth carries, runs spring wobble on the spine and
 * head, sways the tail, plants the hind feet by raycasting, lifts the body within leg reach,
 * solves the leg and arm chains, and fits the paws to the loot's box. The animated rotations of
 * every edited bone are saved first and written back at the start of the next Update, so edits
 * never stack. The skin's upright blend is pushed only when the pose cadence reports a sampled
 * pose.
 */
using Quantum;
using UnityEngine;

namespace RaccoonHeist
{
    /// Drives the upright carry and sneak pose: plants the hind feet on the ground, fits the front
    /// paws to carried loot and adds spring wobble to the spine, head and tail.
    [DefaultExecutionOrder(250)]
    public sealed class RaccoonCarryRig : MonoBehaviour
    {
        /// <summary>
        /// Parameter IDs are hashed once. Update writes the smoothed gait speed, the 0–1 gait phase
        /// and the eased sneak motion to these every frame.
        /// </summary>
        static readonly int Speed = Animator.StringToHash("CarrySpeed");
        static readonly int Phase = Animator.StringToHash("CarryPhase");
        static readonly int SneakMotion = Animator.StringToHash("SneakMotion");
        public QuantumRaccoonView View;
        public Animator Animator;
        public RaccoonRig GroundRig;
        public RaccoonStopTransition StopRig;
        public Transform BodyRoot, MouthSocket, CarrySocket, OverheadSocket;
        /// <summary>
        /// Jaw local rotation treated as closed. The mouth opening is applied on top of it as a
        /// negative X rotation in degrees.
        /// </summary>
        public Quaternion ClosedJawRotation = Quaternion.identity;
        /// <summary>
        /// Upper bound, in degrees, of the search in OpeningForThickness.
        /// </summary>
        [Range(5, 60)] public float MaximumJawOpening = 45;
        [Header("Upright deformation")]
        [Tooltip("The original skin is restored exactly outside carry/sneak. The upright mesh shares its topology and bind poses.")]
        public SkinnedMeshRenderer Skin;
        public Mesh UprightMesh;
        [Header("Mouth grip")] public Transform Jaw;
        [Header("Mouth grip")] public Transform LowerBitePoint;
        /// <summary>
        /// Awake requires exactly three bones per arm. Solve uses elements 1 and 2 as shoulder and
        /// elbow with the paw as tip. Element 0 only has its rotation saved and restored.
        /// </summary>
        public Transform[] LeftArm, RightArm;
        public Transform LeftPaw, RightPaw;
        /// <summary>
        /// Multiplied after the socket rotation (and the overhead roll) to give each paw's final
        /// carry rotation.
        /// </summary>
        public Quaternion LeftGripOffset = Quaternion.identity, RightGripOffset = Quaternion.identity;
        [Tooltip("Palm contact points in paw-bone local space, calibrated to the skinned mesh.")]
        public Vector3 LeftPalmContact, RightPalmContact;
        /// <summary>
        /// Authored foot rotations relative to the turned-out body. Their inverses recover a clean
        /// foot frame for the toe-roll axis.
        /// </summary>
        public Quaternion LeftFootRotation = Quaternion.identity, RightFootRotation = Quaternion.identity;
        /// <summary>
        /// Planted feet yaw out by the full angle. The knee-bend direction in ApplyFootContacts
        /// uses half of it.
        /// </summary>
        [Range(0, 45)] public float FootTurnout = 14;
        [Header("Upright gait")] public RaccoonRig.Leg[] HindLegs;
        /// <summary>
        /// Stance plays several roles. It is the stance fraction at full upright carry (feet down
        /// for 60% of the cycle), the lowest ground normal y accepted as a contact, the floor used
        /// when dividing by normal y, and the steep-slope scale for stride and toe roll. The foot
        /// rests 0.15 m behind the body root and 0.13 m to each side.
        /// </summary>
        const float Stance = .6f, FootRestZ = -.15f, FootHalfWidth = .13f;
        /// <summary>
        /// cycles counts whole gait cycles since suppression began. Together with phase it detects
        /// per-leg cycle changes and wobble steps. Layer indices stay -1 until Awake resolves them,
        /// which is why OnDisable checks for &gt;= 0.
        /// </summary>
        int cycles, boxLayer = -1, overheadLayer = -1, sneakLayer = -1;
        float boxWeight, overheadWeight, phase, gaitSpeed, turnLean, sneakWeight, sneakBlend, sneakMotion;
        bool suppressing, groundEnabled, stopEnabled;
        /// <summary>
        /// The three weights are summed and clamped. sneakBlend is already scaled by 1 - max(box,
        /// overhead), so sneak fades out while a box or overhead carry fades in.
        /// </summary>
        float UprightWeight => Mathf.Clamp01(boxWeight + overheadWeight + sneakBlend);
        public bool IsUpright => UprightWeight > .01f;
        /// <summary>
        /// Fraction of the cycle each foot stays planted: 0.6 upright, 0.4 at full sneak, so sneak
        /// steps spend longer in the air. At half sneak it is 0.5.
        /// </summary>
        float StanceFraction => Mathf.Lerp(Stance, .4f, sneakBlend);
        /// <summary>
        /// Lateral foot offset from the body centre, narrowing from 0.13 m to 0.11 m as sneak
        /// blends in.
        /// </summary>
        float StanceWidth => Mathf.Lerp(FootHalfWidth, .11f, sneakBlend);
        HeistLootDefinition definition;
        QuantumLootView carriedShape;
        /// <summary>
        /// Every bone LateUpdate may rotate. animatedRotations is the parallel array of their
        /// animated local rotations, refilled each LateUpdate and written back by RestorePose.
        /// </summary>
        Transform[] modified;
        Quaternion[] animatedRotations;
        float[] tailAngles, tailVelocities;
        /// <summary>
        /// previousPosition detects jumps larger than a quarter metre. The visual rest pose is the
        /// animator transform's local pose captured in Awake, reapplied before any body offset is
        /// added.
        /// </summary>
        Vector3 previousPosition, visualRestPosition;
        Quaternion visualRestRotation;
        /// <summary>
        /// Smoothed vertical body offset carried across frames. FitBodyToSupport eases it and
        /// clamps it to leg reach.
        /// </summary>
        float bodyGroundOffset;
        /// <summary>
        /// True only after LateUpdate has overwritten bones whose animated rotations must be
        /// written back.
        /// </summary>
        bool hasPose, hasJawPose;
        /// <summary>
        /// Shared hit buffer for the clearance sphere cast and all ground raycasts. Hits beyond
        /// twelve are dropped.
        /// </summary>
        readonly RaycastHit[] groundHits = new RaycastHit[12];
        /// <summary>
        /// mouthOpening is in degrees and is recomputed only when the carried definition changes.
        /// </summary>
        float mouthWeight, mouthOpening;
        Quaternion animatedJawRotation;
        public Transform Chest;
        [Header("Upright spine wobble")]
        [Tooltip("Lower, middle and upper spine. Each segment follows the preceding spring with a delay.")]
        public Transform[] UprightSpine;
        [Tooltip("Head bone. The head follows the upper spine with a soft counter-rotation.")]
        public Transform Head;
        [Tooltip("Wobble strength for both sneaking and upright carrying. Zero disables the spine springs.")]
        [Range(0f, 1f)] public float CarryWobble = 1f;
        [Tooltip("Spring frequency in Hz. Lower values give a looser upper body.")]
        [Range(.6f, 3f)] public float WobbleFrequency = 1.35f;
        [Tooltip("Below one allows a little overshoot before the upper body settles.")]
        [Range(.15f, 1f)] public float WobbleDamping = .32f;
        [Tooltip("Maximum accumulated spine deviation from the authored pose, in degrees.")]
        [Range(0f, 24f)] public float WobbleLimit = 16f;
        [Header("Carry step shape")]
        public AnimationCurve SwingTravel = AnimationCurve.EaseInOut(0, 0, 1, 1);
        /// <summary>
        /// Default lift: zero at both ends of the swing, peaking at mid-swing. It is multiplied by
        /// the lift height.
        /// </summary>
        public AnimationCurve SwingLift = new AnimationCurve(new Keyframe(0, 0), new Keyframe(.5f, 1), new Keyframe(1, 0));
        /// <summary>
        /// The default curve is flat zero, so non-sneak steps get no toe roll unless the curve is
        /// authored.
        /// </summary>
        public AnimationCurve FootRoll = AnimationCurve.Linear(0, 0, 1, 0);
        [Header("Burglar sneak")]
        [Tooltip("Full stride is twice this distance in metres. Phase follows resolved movement, including turns.")]
        [Range(.06f, .24f)] public float SneakHalfStride = .11f;
        [Range(.03f, .2f)] public float SneakStepHeight = .16f;
        [Range(0, 35)] public float SneakToeAngle = 22;
        [Range(.15f, .5f)] public float SneakBlendTime = .32f;
        /// <summary>
        /// Spring state for the head, which chases a scaled copy of the top spine segment.
        /// </summary>
        Vector3 headAngles, headVelocity;
        /// <summary>
        /// Last frame's planar velocity, turn rate and body pose. AnimateCarryWobble differences
        /// against them for acceleration kicks and to detect discontinuities.
        /// </summary>
        Vector3 previousCarryVelocity, previousCarryPosition;
        Quaternion previousCarryRotation;
        float previousCarryTurn;
        bool hasCarryMotion;
        /// <summary>
        /// -1 means no previous footfall is known, so the first frame after a reset gives no step
        /// kick.
        /// </summary>
        int lastWobbleStep = -1;
        /// <summary>
        /// One spring per spine segment. Angles are cumulative down the chain, in body-root space,
        /// in degrees.
        /// </summary>
        readonly Vector3[] spineAngles = new Vector3[3], spineVelocities = new Vector3[3];
        RaccoonUprightSkin uprightSkin;

        [Header("Carry presentation")] public Transform[] Tail;
        public RaccoonGroundGeometry GroundGeometry;
        /// <summary>
        /// Validates every reference and chain shape and logs an error then disables the component
        /// on the first failure. It resolves the animator layers, builds the list of bones to save
        /// and restore, and creates the upright skin from the two meshes. An early return leaves
        /// later fields unset, and later methods guard against that with null checks.
        /// </summary>
        void Awake()
        {
            if (View == null || View.Motor == null || View.Traversal == null || Animator == null
                || GroundRig == null || StopRig == null || BodyRoot == null || MouthSocket == null
                || Jaw == null || LowerBitePoint == null || CarrySocket == null || OverheadSocket == null
                || LeftArm == null || LeftArm.Length != 3 || RightArm == null || RightArm.Length != 3
                || LeftPaw == null || RightPaw == null || Chest == null || Head == null
                || UprightSpine == null || UprightSpine.Length != 3 || UprightSpine[0] != Chest
                || UprightSpine[1] == null || UprightSpine[2] == null
                || UprightSpine[1].parent != UprightSpine[0] || UprightSpine[2].parent != UprightSpine[1]
                || PoseCadence == null
                || HindLegs == null || HindLegs.Length != 2 || Tail == null || Tail.Length < 3)
            {
                Debug.LogError("RaccoonCarryRig needs its animator, normal pose controllers, paw chains and carry sockets.", this);
                enabled = false;
                return;
            }
            boxLayer = Animator.GetLayerIndex("Box Carry");
            overheadLayer = Animator.GetLayerIndex("Overhead Carry");
            sneakLayer = Animator.GetLayerIndex("Burglar Sneak");
            if (boxLayer < 0 || overheadLayer < 0 || sneakLayer < 0)
            {
                Debug.LogError("RaccoonCarryRig needs the carry and Burglar Sneak animator layers.", this);
                enabled = false;
                return;
            }
            // The order is arbitrary but must stay parallel with animatedRotations. It covers
            // head, paws, spine, both arms, tail and then four bones per hind leg.
            var list = new System.Collections.Generic.List<Transform> { Head, LeftPaw, RightPaw };
            list.AddRange(UprightSpine);
            list.AddRange(LeftArm);
            list.AddRange(RightArm);
            list.AddRange(Tail);
            foreach (var leg in HindLegs)
            {
                if (leg == null || leg.upper == null || leg.middle == null || leg.lower == null || leg.paw == null)
                {
                    Debug.LogError("RaccoonCarryRig needs two complete hind-leg chains.", this);
                    enabled = false;
                    return;
                }
                list.Add(leg.upper);
                list.Add(leg.middle);
                list.Add(leg.lower);
                list.Add(leg.paw);
            }
            modified = list.ToArray();
            animatedRotations = new Quaternion[modified.Length];
            tailAngles = new float[Tail.Length];
            tailVelocities = new float[Tail.Length];
            // Seeded here so the first LateUpdate does not mistake the start position for a
            // teleport.
            previousPosition = BodyRoot.position;
            visualRestPosition = Animator.transform.localPosition;
            visualRestRotation = Animator.transform.localRotation;
            // The vertex counts must match because the upright skin blends the normal and upright
            // meshes vertex for vertex.
            if (Skin == null || UprightMesh == null || Skin.sharedMesh == null
                || Skin.sharedMesh.vertexCount != UprightMesh.vertexCount)
            {
                Debug.LogError("RaccoonCarryRig needs matching normal/upright skin meshes.", this);
                enabled = false;
                return;
            }
            uprightSkin = new RaccoonUprightSkin(Skin, UprightMesh);
        }

        public RaccoonPoseCadence PoseCadence;

        void OnEnable()
        {
            // Subscribed here and unsubscribed in OnDisable, so the skin updates only while the
            // component is enabled.
            if (PoseCadence != null) PoseCadence.PoseApplied += ApplySkin;
        }
        /// <summary>
        /// Runs on each PoseApplied event but changes the blend only on frames the cadence marks as
        /// sampled. uprightSkin is null if Awake stopped before creating it.
        /// </summary>
        void ApplySkin() { if (PoseCadence.SampledThisFrame) uprightSkin?.SetBlend(UprightWeight); }

        /// <summary>
        /// RestorePose runs first so the bones hold their animated rotations again before this
        /// frame's animation and edits. LateUpdate applies its rotations multiplicatively, so on a
        /// frame where the animator does not rewrite a bone the edits would otherwise stack.
        /// </summary>
        void Update()
        {
            RestorePose();
            Frame f = View.PredictedFrame;
            var previousDefinition = definition;
            // Null when there is no predicted frame or the entity has no HeistRaccoon component.
            definition = f != null && f.TryGet(View.EntityRef, out HeistRaccoon raccoon) ? HeistInteractions.CarriedDefinition(f, raccoon) : null;
            // The asset lookup and the jaw search run only when the carried definition changes,
            // not every frame.
            if (definition != previousDefinition)
            {
                carriedShape = definition != null ? f.FindAsset<EntityView>(definition.View).Prefab.GetComponent<QuantumLootView>() : null;
                // Falls back to a 0.035 m grip thickness when the loot prefab has no
                // QuantumLootView.
                if (definition?.CarryMode == HeistCarryMode.Mouth) mouthOpening = OpeningForThickness(carriedShape != null ? carriedShape.MouthGripThickness : .035f);
            }

            // Each carry weight moves 8 per second toward 1 for its own mode and 0 otherwise, so a
            // full switch takes 0.125 s.
            mouthWeight = Mathf.MoveTowards(mouthWeight, definition?.CarryMode == HeistCarryMode.Mouth ? 1 : 0, Time.deltaTime * 8);
            boxWeight = Mathf.MoveTowards(boxWeight, definition?.CarryMode == HeistCarryMode.ParallelArms ? 1 : 0, Time.deltaTime * 8);
            overheadWeight = Mathf.MoveTowards(overheadWeight, definition?.CarryMode == HeistCarryMode.Overhead ? 1 : 0, Time.deltaTime * 8);
            bool meleeActive = f != null && HeistMelee.Active(f, View.EntityRef);
            // Sneak is allowed only grounded, not melee, not preparing a jump, not crouched,
            // carrying nothing or a mouth item, and with headroom above the body.
            bool wantsSneak = !meleeActive && View.Motor.IsSneaking && View.Motor.IsGrounded && !View.Motor.PreparingJump
                && (definition == null || definition.CarryMode == HeistCarryMode.Mouth) && View.Traversal.Crouch < .05f
                && HasUprightClearance();
            // Fade-in takes SneakBlendTime seconds. Fade-out takes 0.06 s during melee and 0.2 s
            // otherwise. With SneakBlendTime 0.32 at 60 fps the weight rises by about 0.052 per
            // frame.
            sneakWeight = Mathf.MoveTowards(sneakWeight, wantsSneak ? 1 : 0,
                Time.deltaTime / (wantsSneak ? SneakBlendTime : meleeActive ? .06f : .2f));
            // The smoothstep eases both ends of the sneak fade. A box or overhead carry at full
            // weight forces sneakBlend to zero.
            sneakBlend = Mathf.SmoothStep(0, 1, sneakWeight) * (1 - Mathf.Max(boxWeight, overheadWeight));
            // Any upright weight above zero hands the pose to this component. The switch is
            // edge-triggered inside SuppressNormalPose.
            SuppressNormalPose(UprightWeight > 0f);
            Animator.SetLayerWeight(sneakLayer, sneakBlend);
            Animator.SetLayerWeight(boxLayer, boxWeight);
            Animator.SetLayerWeight(overheadLayer, overheadWeight);

            // Turning in place still advances the gait.
            float targetSpeed = Mathf.Max(View.Motor.Speed, Mathf.Abs(View.Motor.TurnRate) * Mathf.Deg2Rad * .18f);
            gaitSpeed = Mathf.MoveTowards(gaitSpeed, targetSpeed, Time.deltaTime * 8);
            float halfStride = HalfStride();
            // While sneaking, a foot caught mid-swing keeps the phase advancing so the step can
            // finish after the raccoon stops.
            bool sneakSettling = sneakBlend > .01f && (feet[0].swinging || feet[1].swinging);
            if (suppressing && (gaitSpeed > .025f || sneakSettling))
            {
                // A foot covers two half-strides during the stance fraction. Example: gait speed 1
                // m/s, stance 0.6, half stride 0.15 m gives 0.6 / 0.3 = 2 cycles per second.
                float cycleRate = gaitSpeed * StanceFraction / (halfStride * 2);
                // When settling a sneak at very low speed, the cycle runs at least 0.65 ×
                // sneakBlend per second so the swinging foot still lands.
                if (sneakSettling && gaitSpeed < .04f) cycleRate = Mathf.Max(cycleRate, .65f * sneakBlend);
                float advanced = phase + cycleRate * Time.deltaTime;
                // FloorToInt counts every wrap, so a long frame that advances more than one cycle
                // adds each one.
                cycles += Mathf.FloorToInt(advanced);
                phase = Mathf.Repeat(advanced, 1);
            }
            Animator.SetFloat(Speed, gaitSpeed);
            Animator.SetFloat(Phase, phase);
            // Moves toward 1 while settling, otherwise toward a smoothstep of speed that reaches 1
            // at 0.12 m/s, at 6 per second.
            sneakMotion = Mathf.MoveTowards(sneakMotion, sneakSettling ? 1 :
                Mathf.SmoothStep(0, 1, gaitSpeed / .12f), Time.deltaTime * 6);
            Animator.SetFloat(SneakMotion, sneakMotion);
        }

        bool HasUprightClearance()
        {
            // Casts a 0.18 m sphere upward for 0.42 m from 0.48 m above the body root. Any hit not
            // on the raccoon's own hierarchy blocks upright sneaking.
            int hitCount = Physics.SphereCastNonAlloc(BodyRoot.position + Vector3.up * .48f, .18f, Vector3.up,
                groundHits, .42f, View.Motor.GroundLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hitCount; i++) if (!groundHits[i].collider.transform.IsChildOf(BodyRoot)) return false;
            return true;
        }

        void RestorePose()
        {
            // The jaw is restored separately because it is edited for mouth carries even when the
            // normal pose is not suppressed.
            if (hasJawPose) { Jaw.localRotation = animatedJawRotation; hasJawPose = false; }
            if (!hasPose) return;
            for (int i = 0; i < modified.Length; i++) modified[i].localRotation = animatedRotations[i];
            // Undoes the height offset FitBodyToSupport added to the animator transform.
            Animator.transform.SetLocalPositionAndRotation(visualRestPosition, visualRestRotation);
            hasPose = false;
        }

        void SuppressNormalPose(bool suppress)
        {
            // Acts only on a change of state. On entry it snapshots whether the other rigs were
            // enabled, so leaving restores that state instead of force-enabling them.
            if (suppress == suppressing) return;
            suppressing = suppress;
            if (suppress)
            {
                groundEnabled = GroundRig.enabled;
                stopEnabled = StopRig.enabled;
                GroundRig.enabled = false;
                StopRig.enabled = false;
                // A fresh upright pose starts at phase zero with no cycles, and each foot
                // re-plants from its current animated paw.
                phase = 0;
                gaitSpeed = 0;
                cycles = 0;
                foreach (var foot in feet) foot.initialized = false;
                ResetCarryWobble();
            }
            else
            {
                GroundRig.enabled = groundEnabled;
                StopRig.enabled = stopEnabled;
            }
        }

        /// <summary>
        /// Undoes everything the component changed: restores bones, returns control to the other
        /// rigs, zeroes the animator layers and weights, clears the springs, and sets the skin
        /// blend to zero directly rather than waiting for a cadence event.
        /// </summary>
        void OnDisable()
        {
            if (PoseCadence != null) PoseCadence.PoseApplied -= ApplySkin;
            RestorePose();
            if (suppressing) SuppressNormalPose(false);
            if (Animator != null && Animator.isInitialized)
            {
                if (boxLayer >= 0) Animator.SetLayerWeight(boxLayer, 0);
                if (overheadLayer >= 0) Animator.SetLayerWeight(overheadLayer, 0);
                if (sneakLayer >= 0) Animator.SetLayerWeight(sneakLayer, 0);
            }
            mouthWeight = overheadWeight = boxWeight = 0;
            definition = null;
            sneakMotion = sneakBlend = sneakWeight = 0;
            ResetCarryWobble();
            uprightSkin?.SetBlend(0);
        }

        void OnDestroy()
        {
            uprightSkin?.Dispose();
        }

        void LateUpdate()
        {
            // The animated jaw rotation is saved before the edit so RestorePose can write it back.
            // The eased mouthWeight slerps toward the closed rotation opened by mouthOpening
            // degrees.
            if (mouthWeight > 0 && Jaw != null)
            {
                animatedJawRotation = Jaw.localRotation;
                hasJawPose = true;
                Jaw.localRotation = Quaternion.Slerp(animatedJawRotation, ClosedJawRotation *
                    Quaternion.Euler(-mouthOpening, 0, 0), Mathf.SmoothStep(0, 1, mouthWeight));
            }
            // Outside the upright pose only the jaw is edited. The springs are cleared so the next
            // upright pose starts from rest.
            if (!suppressing || modified == null) { ResetCarryWobble(); return; }
            // The transform is reset before the bones are sampled. ApplyFootContacts resets it
            // again and then adds the body offset.
            Animator.transform.SetLocalPositionAndRotation(visualRestPosition, visualRestRotation);
            // Animated rotations are captured before any edit so RestorePose can undo this whole
            // frame's work.
            for (int i = 0; i < modified.Length; i++) animatedRotations[i] = modified[i].localRotation;
            hasPose = true;
            float blend = UprightWeight;
            // 0.0625 is 0.25 squared. A body move of more than a quarter metre in one frame makes
            // both feet re-plant instead of stretching.
            if ((BodyRoot.position - previousPosition).sqrMagnitude > 0.0625f)
                foreach (var foot in feet) foot.initialized = false;
            previousPosition = BodyRoot.position;
            // Frame-rate independent smoothing at rate 7 toward -0.018° per °/s of turn, capped at
            // ±4°. Example: 200°/s turning gives a target of -3.6°.
            turnLean = Mathf.Lerp(turnLean,
                Mathf.Clamp(-View.Motor.TurnRate * .018f, -4, 4), 1 - Mathf.Exp(-7 * Time.deltaTime));
            // Only the share not covered by the wobble springs is applied here, since the wobble
            // target already includes a turn term.
            Chest.rotation = Quaternion.AngleAxis(turnLean * blend * (1 - CarryWobble), BodyRoot.forward) * Chest.rotation;
            AnimateCarryWobble(Time.deltaTime);
            if (sneakBlend > 0)
            {
                // Breathing pitches the chest ±0.65°. The head counter-pitches, drifts slowly in
                // yaw and looks toward the turn intent by up to ±12°.
                float breath = Mathf.Sin(Time.time * 2.1f);
                ApplyBodyRotation(Chest, new Vector3(breath * .65f, 0, 0) * sneakBlend);
                ApplyBodyRotation(Head, new Vector3(-breath * .45f,
                    Mathf.Sin(Time.time * .8f) * 2 + Mathf.Clamp(View.Motor.TurnIntent * .08f, -12, 12), 0) * sneakBlend);
            }
            AnimateTail(blend);
            ApplyFootContacts();
            // Paw fitting needs a carried item and a valid socket. Otherwise the pose ends after
            // the feet.
            if (definition == null || !TrySocket(out Vector3 socketPosition, out Quaternion socketRotation)) return;

            bool overhead = definition.CarryMode == HeistCarryMode.Overhead;
            var extents = definition.Extents.ToUnityVector3();
            var itemRotation = socketRotation * Quaternion.Euler(carriedShape != null ? carriedShape.CarryEuler : Vector3.zero);
            socketPosition += socketRotation * (carriedShape != null ? carriedShape.CarryOffset : Vector3.zero);
            // Mouth carries reach here with boxWeight as the blend, which fades to zero, so the
            // arms stay essentially animated.
            blend = overhead ? overheadWeight : boxWeight;
            FitPaw(LeftArm, LeftPaw, LeftPalmContact, LeftGripOffset, -1, socketPosition,
                socketRotation, itemRotation, extents, overhead, blend);
            FitPaw(RightArm, RightPaw, RightPalmContact, RightGripOffset, 1, socketPosition,
                socketRotation, itemRotation, extents, overhead, blend);
        }

        /// <summary>
        /// Drives three chained spine springs and a head spring from body acceleration, turn
        /// changes, stride rhythm and sneak footfalls, then applies them as parent-relative
        /// rotations. Its state persists across frames and is cleared by ResetCarryWobble.
        /// </summary>
        void AnimateCarryWobble(float dt)
        {
            if (UprightWeight <= 0 || CarryWobble <= 0) { ResetCarryWobble(); return; }
            if (dt <= 0) return;
            Vector3 velocity = View.Motor.PlanarVelocity;
            float turn = View.Motor.TurnRate;
            // The first frame, a frame longer than 0.1 s, a jump of more than 1 m, or a turn of
            // more than 75° counts as a break. The springs reset and the previous velocity and
            // turn are seeded so no false acceleration kick follows.
            bool discontinuous = !hasCarryMotion || dt > .1f ||
                (BodyRoot.position - previousCarryPosition).sqrMagnitude > 1 ||
                Quaternion.Angle(previousCarryRotation, BodyRoot.rotation) > 75;
            if (discontinuous)
            {
                ResetCarryWobble();
                hasCarryMotion = true;
                previousCarryVelocity = velocity;
                previousCarryTurn = turn;
            }
            // The velocity change is capped at 2 m/s and expressed in body space. The turn-rate
            // change is capped at ±180.
            Vector3 acceleration = BodyRoot.InverseTransformDirection(Vector3.ClampMagnitude(velocity - previousCarryVelocity, 2));
            float angularAcceleration = Mathf.Clamp(turn - previousCarryTurn, -180, 180);
            previousCarryVelocity = velocity;
            previousCarryTurn = turn;
            previousCarryPosition = BodyRoot.position;
            previousCarryRotation = BodyRoot.rotation;
            // Forward acceleration pitches the spine back, sideways acceleration rolls it, and a
            // change in turn rate yaws it.
            spineVelocities[0] += new Vector3(-acceleration.z * 44, -angularAcceleration * .11f, acceleration.x * 38);

            // Two steps per gait cycle. Example: cycles 3 with phase 0.6 gives step 7.
            int step = cycles * 2 + (phase >= .5f ? 1 : 0);
            // While sneaking, each new footfall, found as the step advancing by exactly one, kicks
            // pitch and a roll whose sign alternates between steps.
            if (sneakBlend > 0 && gaitSpeed > .04f && lastWobbleStep >= 0 && step == lastWobbleStep + 1)
                spineVelocities[0] += new Vector3(12, 0, step % 2 == 0 ? -8 : 8) * sneakBlend;
            lastWobbleStep = step;
            // Caps the spring velocity at 180 so stacked kicks stay bounded.
            spineVelocities[0] = Vector3.ClampMagnitude(spineVelocities[0], 180);

            // Scales the stride sway from zero at rest to full at 0.35 m/s, and to zero when
            // airborne.
            float grounded = View.Motor.IsGrounded ? Mathf.Clamp01(gaitSpeed / .35f) : 0;
            float strideRadians = phase * Mathf.PI * 2;
            // Pitch bobs twice per stride with a slow idle sway. Yaw and roll swing once per
            // stride, plus a turn bias capped at ±4° and ±5°.
            Vector3 target = new Vector3(
                Mathf.Sin(strideRadians * 2) * 2.4f * grounded + Mathf.Sin(Time.time * 1.7f) * .7f,
                Mathf.Sin(strideRadians) * 1.2f * grounded + Mathf.Clamp(-turn * .02f, -4, 4),
                Mathf.Sin(strideRadians) * 5 * grounded + Mathf.Clamp(-turn * .025f, -5, 5));
            float limit = Mathf.Clamp(WobbleLimit, 0, 24);
            // The target stays within 70% of the limit, leaving room for overshoot before the hard
            // clamp.
            target = Vector3.ClampMagnitude(target, limit * .7f);
            float frequency = Mathf.Clamp(WobbleFrequency, .6f, 3) * Mathf.PI * 2;
            float damping = Mathf.Clamp(WobbleDamping, .15f, 1);
            // The spring integrates in equal substeps of at most 1/120 s, with the frame capped at
            // 0.1 s. Example: dt 0.02 gives 3 substeps of about 0.0067 s.
            float remaining = Mathf.Min(dt, .1f);
            int substeps = Mathf.CeilToInt(remaining * 120);
            float fixedStep = remaining / substeps;
            for (int substep = 0; substep < substeps; substep++)
            {
                // The lowest segment chases the target. Each higher one chases 1.12 × the one
                // below at 0.8 × the frequency, and the head chases 0.65 × the top segment, which
                // produces the delayed whip up the body.
                StepWobble(ref spineAngles[0], ref spineVelocities[0], target, frequency, damping, limit, fixedStep);
                for (int i = 1; i < spineAngles.Length; i++)
                    StepWobble(ref spineAngles[i], ref spineVelocities[i], spineAngles[i - 1] * 1.12f,
                        frequency * .8f, Mathf.Min(1, damping + .04f), limit, fixedStep);
                StepWobble(ref headAngles, ref headVelocity, spineAngles[2] * .65f, frequency * .78f, .58f, limit * .65f, fixedStep);
            }
            // Angles are cumulative, so each bone receives only its difference from the segment
            // below. Because children inherit their parent's rotation, the top segment ends up at
            // spineAngles[2].
            float blend = Mathf.SmoothStep(0, 1, UprightWeight) * CarryWobble;
            for (int i = 0; i < UprightSpine.Length; i++)
                ApplyBodyRotation(UprightSpine[i], (spineAngles[i] - (i == 0 ? Vector3.zero : spineAngles[i - 1])) * blend);
            // The head gets the gap between its own lagging spring and the top segment, giving a
            // counter-rotation capped at 55% of the limit.
            ApplyBodyRotation(Head, Vector3.ClampMagnitude(headAngles - spineAngles[2], limit * .55f) * blend);
        }
        /// <summary>
        /// Advances a damped spring by semi-implicit Euler. When the angles pass the limit they are
        /// clamped onto the limit sphere and any outward velocity is removed, so the spring slides
        /// along the limit instead of pushing through it.
        /// </summary>
        static void StepWobble(ref Vector3 angles, ref Vector3 velocity, Vector3 target,
            float frequency, float damping, float limit, float dt)
        {
            velocity += ((target - angles) * (frequency * frequency) - velocity * (2 * damping * frequency)) * dt;
            angles += velocity * dt;
            if (angles.sqrMagnitude <= limit * limit) return;
            angles = Vector3.ClampMagnitude(angles, limit);
            Vector3 direction = angles.normalized;
            velocity -= direction * Mathf.Max(0, Vector3.Dot(velocity, direction));
        }
        /// <summary>
        /// Interprets the Euler angles in body-root axes and pre-multiplies them onto the bone's
        /// world rotation.
        /// </summary>
        void ApplyBodyRotation(Transform bone, Vector3 angles)
        {
            Quaternion local = Quaternion.Euler(angles);
            bone.rotation = BodyRoot.rotation * local * Quaternion.Inverse(BodyRoot.rotation) * bone.rotation;
        }
        void ResetCarryWobble()
        {
            for (int i = 0; i < spineAngles.Length; i++) spineAngles[i] = spineVelocities[i] = Vector3.zero;
            headAngles = headVelocity = Vector3.zero;
            hasCarryMotion = false;
            lastWobbleStep = -1;
        }

        /// <summary>
        /// Places one palm on the item's box face. Box carries use the socket's side direction, -1
        /// for left and 1 for right. Overhead carries first shift 55% toward the side along socket
        /// right, then go down to the bottom face. BoxExit on item-local directions gives the face
        /// distance. The palm offset and a 1 cm gap set the paw target before the two-bone solve,
        /// with the elbow hinted outward, down and slightly back.
        /// </summary>
        void FitPaw(Transform[] arm, Transform paw, Vector3 palm, Quaternion grip, float side,
            Vector3 center, Quaternion socketRotation, Quaternion itemRotation, Vector3 extents, bool overhead, float blend)
        {
            Vector3 worldOutward = socketRotation * (overhead ? Vector3.down : Vector3.right * side);
            Vector3 localOutward = Quaternion.Inverse(itemRotation) * worldOutward;
            Vector3 tangent = Vector3.zero;
            if (overhead)
            {
                Vector3 localTangent = Quaternion.Inverse(itemRotation) * (socketRotation * Vector3.right);
                tangent = localTangent * BoxExit(Vector3.zero, localTangent, extents) * side * .55f;
            }
            Vector3 targetPalm = center + itemRotation * (tangent + localOutward * BoxExit(tangent, localOutward, extents));
            Quaternion intended = socketRotation * (overhead ? Quaternion.Euler(0, 0, -side * 90) : Quaternion.identity) * grip;
            Vector3 target = targetPalm + worldOutward * .01f - intended * Vector3.Scale(palm, paw.lossyScale);
            Solve(arm, paw, target, BodyRoot.TransformDirection(new Vector3(side * .18f, -1, -.1f)), blend);
            paw.rotation = Quaternion.Slerp(paw.rotation, intended, blend);
        }

        /// <summary>
        /// Treats extents as half-sizes of an axis-aligned box around the origin and returns how
        /// far a ray from start (inside the box) travels to its nearest face. Axes the ray barely
        /// moves along are skipped. Example: start zero, direction (1,0,0), extents (0.2,0.1,0.3)
        /// gives 0.2.
        /// </summary>
        static float BoxExit(Vector3 start, Vector3 direction, Vector3 extents)
        {
            float length = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
                if (Mathf.Abs(direction[i]) > 0.0001f)
                    length = Mathf.Min(length, (Mathf.Sign(direction[i]) * extents[i] - start[i]) / direction[i]);
            return length;
        }

        /// <summary>
        /// When grounded on a slope or a moving surface, the target is the average height of the
        /// foot ground points relative to the body root, with swinging feet weighted 0.2. Otherwise
        /// the target is zero. It is clamped to −0.12..0.42 m and eased at rate 12, then clamped to
        /// the offsets both legs can reach.
        /// </summary>
        void FitBodyToSupport()
        {
            float targetOffset = 0;
            float minimumOffset = float.NegativeInfinity, maximumOffset = float.PositiveInfinity;
            if (View.Motor.IsGrounded)
            {
                bool applyPitch = View.Motor.GroundNormal.y < .97f || View.Motor.SurfaceVelocity.sqrMagnitude > .001f;
                float totalWeight = 0;
                for (int i = 0; i < 2; i++)
                {
                    var leg = HindLegs[i];
                    var foot = feet[i];
                    float support = foot.swinging ? .2f : 1;
                    Vector3 ground = GroundPoint(foot.lastTarget, leg, Quaternion.identity, out _, out _, alignRotation: false, includeSole: false);
                    if (applyPitch) targetOffset += (ground.y - BodyRoot.position.y) * support;
                    totalWeight += support;
                    BodyReach(leg, foot.lastTarget, out float minimum, out float maximum);
                    minimumOffset = Mathf.Max(minimumOffset, minimum);
                    maximumOffset = Mathf.Min(maximumOffset, maximum);
                }
                targetOffset /= totalWeight;
            }
            targetOffset = Mathf.Clamp(targetOffset, -.12f, .42f);
            bodyGroundOffset = Mathf.Lerp(bodyGroundOffset, targetOffset, 1 - Mathf.Exp(-12 * Time.deltaTime));
            if (minimumOffset <= maximumOffset) bodyGroundOffset = Mathf.Clamp(bodyGroundOffset, minimumOffset, maximumOffset);
            else
            {
                // No offset suits both legs; settle midway between the limits.
                bodyGroundOffset = Mathf.Lerp(bodyGroundOffset, (minimumOffset + maximumOffset) * .5f,
                    1 - Mathf.Exp(-20 * Time.deltaTime));
            }
            // Scaled by UprightWeight so the offset fades with the upright pose.
            Animator.transform.position += Vector3.up * (bodyGroundOffset * UprightWeight);
        }

        /// <summary>
        /// Feet are planted first, then the span is corrected and the body lifted. Leg IK runs last
        /// because moving the animator transform moves the hips it measures from.
        /// </summary>
        void ApplyFootContacts()
        {
            if (!suppressing || modified == null) return;
            float worldBlend = UprightWeight;
            Animator.transform.SetLocalPositionAndRotation(visualRestPosition, visualRestRotation);
            for (int i = 0; i < 2; i++) PlantFoot(i, worldBlend);
            FitTreadSpan();
            FitBodyToSupport();
            if (!View.Motor.IsGrounded) return;
            for (int i = 0; i < 2; i++)
            {
                Vector3 legForward = BodyRoot.rotation * Quaternion.Euler(0,
                    (i == 0 ? -1 : 1) * FootTurnout * .5f, 0) * Vector3.forward;
                FitLeg(HindLegs[i], feet[i].lastTarget, legForward, worldBlend, sneakBlend);
                HindLegs[i].paw.rotation = Quaternion.Slerp(HindLegs[i].paw.rotation,
                    feet[i].targetRotation, worldBlend);
            }
        }

        /// <summary>
        /// Returns the range of vertical body offsets that keeps the hip-to-target distance between
        /// the folded minimum and 98.5% of full leg length, using h as the horizontal distance.
        /// Example: target 0.4 m below the hip, h² 0.01, minimum reach 0.2 gives minimum −0.4 +
        /// √0.03 ≈ −0.23. A vertical gap of at least the margin (0.12 m, or 0.045 m sneaking) is
        /// always kept.
        /// </summary>
        void BodyReach(RaccoonRig.Leg leg, Vector3 target, out float minimum, out float maximum)
        {
            Vector3 hip = leg.upper.position;
            float thigh = Vector3.Distance(hip, leg.middle.position) + Vector3.Distance(leg.middle.position, leg.lower.position);
            float shin = Vector3.Distance(leg.lower.position, leg.paw.position);
            float horizontal = Vector3.ProjectOnPlane(target - hip, Vector3.up).sqrMagnitude;
            float minimumReach = MinimumLegReach(thigh, shin, sneakBlend);
            float maximumReach = (thigh + shin) * .985f, margin = Mathf.Lerp(.12f, .045f, sneakBlend);
            minimum = target.y - hip.y + Mathf.Sqrt(Mathf.Max(margin * margin, minimumReach * minimumReach - horizontal));
            maximum = target.y - hip.y + Mathf.Sqrt(Mathf.Max(0, maximumReach * maximumReach - horizontal));
        }

        /// <summary>
        /// Runs only on slopes (normal y below 0.9) with a foot on a moving surface. If no body
        /// offset fits both legs, it slides the higher foot toward the other along the horizontal
        /// part of the ground normal in four quarter steps of at most ±0.25 m, and keeps the first
        /// candidate that lets both legs reach.
        /// </summary>
        void FitTreadSpan()
        {
            if (!View.Motor.IsGrounded || View.Motor.GroundNormal.y >= .9f ||
                (feet[0].surfaceMotion == null && feet[1].surfaceMotion == null)) return;
            BodyReach(HindLegs[0], feet[0].lastTarget, out float leftMinimum, out float leftMaximum);
            BodyReach(HindLegs[1], feet[1].lastTarget, out float rightMinimum, out float rightMaximum);
            if (Mathf.Max(leftMinimum, rightMinimum) <= Mathf.Min(leftMaximum, rightMaximum)) return;

            int higherFoot = feet[0].lastTarget.y > feet[1].lastTarget.y ? 0 : 1;
            var foot = feet[higherFoot];
            var other = feet[1 - higherFoot];
            Vector3 uphill = Vector3.ProjectOnPlane(View.Motor.GroundNormal, Vector3.up).normalized;
            float available = Mathf.Clamp(Vector3.Dot(other.lastTarget - foot.lastTarget, uphill), -.25f, .25f);
            BodyReach(HindLegs[1 - higherFoot], other.lastTarget, out float otherMinimum, out float otherMaximum);
            for (int iteration = 1; iteration <= 4; iteration++)
            {
                Vector3 candidate = GroundPoint(foot.lastTarget + uphill * (available * iteration / 4),
                    HindLegs[higherFoot], foot.targetRotation, out var surface, out _, alignRotation: false);
                BodyReach(HindLegs[higherFoot], candidate, out float minimum, out float maximum);
                if (Mathf.Max(minimum, otherMinimum) > Mathf.Min(maximum, otherMaximum)) continue;
                foot.lastTarget = candidate;
                if (!foot.swinging) SetPlant(foot, surface, candidate);
                return;
            }
        }

        /// <summary>
        /// Each tail segment has its own spring (stiffness 95, damping 13) toward a yaw set by
        /// turning, a stride wave delayed 0.65 rad per segment, and a wind wave. It is applied
        /// around body up at 55% strength, with a small pitch ripple twice per cycle.
        /// </summary>
        void AnimateTail(float blend)
        {
            // The timestep is capped at 0.05 s so a long frame cannot make the stiff tail spring
            // overshoot.
            float dt = Mathf.Min(Time.deltaTime, .05f);
            for (int i = 0; i < Tail.Length; i++)
            {
                float step = Mathf.Sin(phase * Mathf.PI * 2 - i * .65f) * Mathf.Clamp01(gaitSpeed * 2) * 7;
                float wind = Mathf.Sin(Time.time * 2.3f - i * .6f) * 2;
                float target = Mathf.Clamp(-View.Motor.TurnRate * .055f, -14, 14) + step + wind;
                tailVelocities[i] += ((target - tailAngles[i]) * 95 - tailVelocities[i] * 13) * dt;
                tailAngles[i] += tailVelocities[i] * dt;
                Tail[i].rotation = Quaternion.AngleAxis(tailAngles[i] * blend * .55f, BodyRoot.up) *
                    Quaternion.AngleAxis(Mathf.Sin(phase * Mathf.PI * 4 - i * .6f) * Mathf.Clamp01(gaitSpeed) * 2 * blend, BodyRoot.right) *
                    Tail[i].rotation;
            }
        }

        /// <summary>
        /// Decides whether one hind foot is planted or swinging and computes its target position
        /// and rotation in foot's lastTarget and targetRotation. The two legs run half a cycle
        /// apart, and planted points are stored relative to the surface they stand on.
        /// </summary>
        void PlantFoot(int index, float blend)
        {
            var leg = HindLegs[index];
            Foot foot = feet[index];
            if (!View.Motor.IsGrounded) { foot.initialized = false; return; }
            // Below 95% upright, the foot re-plants from the animated paw every frame, so it
            // follows the animation during the blend.
            if (blend < .95f) foot.initialized = false;

            float legPhase = Mathf.Repeat(phase + index * .5f, 1);
            // The right leg (index 1) enters its next cycle when phase + 0.5 wraps. Example:
            // cycles 2 with phase 0.7 gives 3.
            int legCycle = cycles + (phase + index * .5f >= 1 ? 1 : 0);
            // Moving into the next cycle is expected only from a swing. Any other cycle change
            // forces a re-plant.
            if (legCycle != foot.cycle && (!foot.swinging || legCycle != foot.cycle + 1)) foot.initialized = false;
            foot.cycle = legCycle;
            float stance = StanceFraction;
            float halfWidth = StanceWidth;
            // A foot swings in the last part of its cycle, past the stance fraction, when moving
            // or while a sneak step is still mid-swing.
            bool wantsSwing = (gaitSpeed > .04f || (sneakBlend > .01f && foot.swinging)) && legPhase >= stance;
            // 0 on slopes with normal y at or below 0.75, 1 at 0.98 and above. Steeper ground
            // shortens roll, lift and stride.
            float slopeHold = Mathf.InverseLerp(.75f, .98f, View.Motor.GroundNormal.y);
            float rollIntention = FootRoll.Evaluate(legPhase) * Mathf.Clamp01(gaitSpeed / .2f);
            rollIntention = Mathf.Lerp(rollIntention * .3f, rollIntention, slopeHold);
            float stanceLead = Mathf.Clamp01((legPhase - stance) / (1 - stance));
            // Sneak toe curl. Example: SneakToeAngle 22 at mid-swing gives 22 + 5 + 24 = 51°. When
            // planted, the curl rises from the base angle to base + 10 between phase 0.35 and the
            // stance fraction.
            float sneakToeCurl = wantsSwing ? SneakToeAngle + 10 * (1 - SmootherStep(stanceLead)) +
                24 * Mathf.Pow(Mathf.Sin(stanceLead * Mathf.PI), 2) :
                SneakToeAngle + 10 * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.35f, stance, legPhase));
            // Blends the normal roll toward the sneak curl, scaled down to 60% on steep ground.
            rollIntention = Mathf.Lerp(rollIntention, sneakToeCurl * Mathf.Lerp(Stance, 1, slopeHold), sneakBlend);
            Quaternion normalBody = BodyRoot.rotation * Quaternion.Euler(0,
                (index == 0 ? -1 : 1) * FootTurnout, 0);
            Quaternion authorModel = normalBody * (index == 0 ? LeftFootRotation : RightFootRotation);

            // A planted foot on a moving surface is carried by that surface's velocity, converted
            // into the surface's local space.
            if (foot.initialized && foot.surface != null && foot.surfaceMotion != null)
                foot.plant += foot.surface.InverseTransformVector(foot.surfaceMotion.GetVelocity(
                    View.Motor.GroundNormal) * Time.deltaTime);
            if (!foot.initialized)
            {
                // The first plant takes the ground under the current animated paw.
                Vector3 p = GroundPoint(leg.paw.position, leg, authorModel, out var surface, out var r);
                SetPlant(foot, surface, p);
                foot.rotation = r;
                foot.lastTarget = p;
                foot.initialized = true;
                foot.swinging = false;
            }

            Vector3 surfacePoint = foot.surface != null ? foot.surface.TransformPoint(foot.plant) : foot.plant;
            // The foot's rest position beside and behind the body, used to spot a drifted plant.
            Vector3 restXZ = BodyRoot.TransformPoint(new Vector3(index == 0 ? -halfWidth : halfWidth, 0, FootRestZ));
            // Estimated ground height under the plant, taken from the plane through the body root
            // along the ground normal.
            float restY = BodyRoot.position.y - Vector3.Dot(View.Motor.GroundNormal,
                new Vector3(surfacePoint.x - BodyRoot.position.x, 0, surfacePoint.z - BodyRoot.position.z)) /
                Mathf.Max(Stance, View.Motor.GroundNormal.y);
            // FootHalfWidth is compared against a squared distance, so a horizontal drift beyond
            // about 0.36 m, or a height error beyond 0.5 m, re-plants under the paw.
            if (Vector3.ProjectOnPlane(surfacePoint - restXZ, Vector3.up).sqrMagnitude > FootHalfWidth ||
                Mathf.Abs(surfacePoint.y - restY) > .5f)
            {
                surfacePoint = GroundPoint(leg.paw.position, leg, authorModel, out var surface, out var r);
                SetPlant(foot, surface, surfacePoint);
                foot.rotation = r;
                foot.lastTarget = surfacePoint;
                foot.swinging = false;
            }
            // Records where the swing starts so the swing interpolates from it to the landing.
            if (wantsSwing && !foot.swinging)
            {
                foot.liftOff = foot.lastTarget;
                foot.liftRotation = foot.rotation;
            }

            Vector3 target;
            Quaternion targetRotation;
            if (wantsSwing)
            {
                // 0 at lift-off to 1 at landing.
                float cycleStep = (legPhase - stance) / (1 - stance);
                float strideHalf = HalfStride();
                Vector3 stanceBodyOffset = new Vector3(index == 0 ? -halfWidth : halfWidth, 0, FootRestZ);
                // The landing spot is the rest offset yawed by turn rate × 0.12 (capped at ±24°),
                // plus half a stride along the planar velocity. With zero velocity the normalized
                // vector is zero and the foot lands at the turned rest spot.
                Vector3 turnedOffset = Quaternion.Euler(0,
                    Mathf.Clamp(View.Motor.TurnRate * .12f, -24, 24), 0) * stanceBodyOffset;
                Vector3 local = BodyRoot.InverseTransformPoint(BodyRoot.TransformPoint(turnedOffset) +
                    View.Motor.PlanarVelocity.normalized * strideHalf);
                // Keep each foot on its own lateral side during sharp turns instead of mirroring it.
                local.x = index == 0 ? Mathf.Min(local.x, -halfWidth) : Mathf.Max(local.x, halfWidth);
                Vector3 landing = GroundPoint(BodyRoot.TransformPoint(local), leg, authorModel,
                    out _, out Quaternion landingRotation);
                // Lift height grows from 0.04 to 0.075 m as speed rises from 0.65 to 3 m/s and
                // shrinks to 65% on steep slopes. Sneaking replaces it with SneakStepHeight.
                float liftHeight = Mathf.Lerp(.04f, .075f, Mathf.InverseLerp(.65f, 3, gaitSpeed)) *
                    Mathf.Lerp(.65f, 1, slopeHold);
                liftHeight = Mathf.Lerp(liftHeight, SneakStepHeight * Mathf.Lerp(.65f, 1, slopeHold), sneakBlend);
                // Sneaking swaps the authored travel curve for a smootherstep, which starts and
                // ends with zero velocity and acceleration.
                float t = Mathf.Lerp(SwingTravel.Evaluate(cycleStep), SmootherStep(cycleStep), sneakBlend);
                target = Vector3.Lerp(foot.liftOff, landing, t);
                Quaternion targetBase = Quaternion.Slerp(foot.liftRotation, landingRotation, t);
                // Removing the authored foot rotation gives the foot's own frame, whose x axis is
                // the toe-roll axis.
                Quaternion swingFootFrame = targetBase * Quaternion.Inverse(index == 0 ? LeftFootRotation : RightFootRotation);
                targetBase = Quaternion.AngleAxis(rollIntention, swingFootFrame * Vector3.right) * targetBase;
                targetRotation = targetBase;
                // Lift envelope for sneaking: rises over the first 35% of the swing, holds at 1
                // until halfway, then falls to zero at landing.
                float footfall = SmootherStep(Mathf.Clamp01(cycleStep / .35f)) *
                    (1 - SmootherStep(Mathf.Clamp01((cycleStep - .5f) / .5f)));
                // Adds a bump of up to 3.5 cm near the end of each half-cycle of phase while
                // sneaking.
                float sneakScrape = .035f * Mathf.Sin(Mathf.PI * Mathf.InverseLerp(.8f, 1, Mathf.Repeat(phase * 2, 1))) * sneakBlend;
                target.y += Mathf.Lerp(SwingLift.Evaluate(cycleStep), footfall, sneakBlend) * liftHeight + sneakScrape;
                Vector3 groundUnderSwing = GroundPoint(target, leg, targetBase,
                    out _, out Quaternion normalizedRotation, alignRotation: false);
                // The swing foot never drops below the ground under it plus the sneak lift.
                target.y = Mathf.Max(target.y, groundUnderSwing.y + footfall * liftHeight * sneakBlend + sneakScrape);
            }
            else
            {
                // On the frame a swing ends, the foot is re-planted at its last target, taking on
                // the surface found there.
                if (foot.swinging)
                {
                    var restingPoint = GroundPoint(foot.lastTarget, leg, authorModel, out var surface, out var r);
                    SetPlant(foot, surface, restingPoint);
                    surfacePoint = restingPoint;
                    foot.rotation = r;
                }
                Quaternion plantedFootFrame = foot.rotation * Quaternion.Inverse(index == 0 ? LeftFootRotation : RightFootRotation);
                Quaternion rollOnlyBase = Quaternion.AngleAxis(rollIntention, plantedFootFrame * Vector3.right);
                // The planted foot rolls about a point 0.19 m along its frame's z axis, so the
                // rolled foot pivots there instead of at the plant.
                Vector3 pivotPoint = surfacePoint + plantedFootFrame * new Vector3(0, 0, .19f);
                target = pivotPoint + rollOnlyBase * (surfacePoint - pivotPoint);
                targetRotation = rollOnlyBase * foot.rotation;
                // Snaps the rolled foot back to the ground height without changing its rotation.
                target = GroundPoint(target, leg, targetRotation,
                    out _, out _, alignRotation: false);
            }
            foot.swinging = wantsSwing;
            foot.lastTarget = target;
            foot.targetRotation = targetRotation;
        }

        /// <summary>
        /// Stores the plant in the surface's local space when there is a surface, so it moves with
        /// that surface, and in world space otherwise.
        /// </summary>
        static void SetPlant(Foot foot, Transform surface, Vector3 point)
        {
            foot.surface = surface;
            foot.surfaceMotion = surface != null ? surface.GetComponentInParent<RaccoonSurfaceMotion>() : null;
            foot.plant = surface != null ? surface.InverseTransformPoint(point) : point;
        }

        /// <summary>
        /// Casts down 0.65 m from 0.28 m above the estimated floor. It skips the raccoon's own
        /// colliders, normals with y below 0.6 and contacts GroundGeometry rejects. It keeps the
        /// nearest hit within 0.24 m of the floor (0.36 m on moving surfaces). With no hit the
        /// estimated floor is used. The paw is then raised so its lowest sole point clears the
        /// surface.
        /// </summary>
        Vector3 GroundPoint(Vector3 point, RaccoonRig.Leg leg, Quaternion rotation,
            out Transform surface, out Quaternion groundedRotation, bool alignRotation = true, bool includeSole = true)
        {
            surface = null;
            float nearest = float.MaxValue;
            var normal = View.Motor.GroundNormal;
            // The estimated floor is the ground-normal plane through the body root. Dividing by at
            // least 0.6 keeps steep normals from blowing up the offset.
            float bodyPlanarOffset = Vector3.Dot(normal, new Vector3(point.x - BodyRoot.position.x, 0, point.z - BodyRoot.position.z)) /
                Mathf.Max(Stance, normal.y);
            float floorY = BodyRoot.position.y - bodyPlanarOffset;
            float supportY = floorY;
            var up = Vector3.up;
            var origin = new Vector3(point.x, floorY + .28f, point.z);
            int count = Physics.RaycastNonAlloc(origin, Vector3.down, groundHits, .65f, View.Motor.GroundLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var candidate = groundHits[i];
                if (candidate.collider.transform.IsChildOf(BodyRoot) || candidate.normal.y < Stance ||
                    (GroundGeometry != null && !GroundGeometry.TryResolveContact(ref candidate))) continue;
                var motion = candidate.collider.GetComponentInParent<RaccoonSurfaceMotion>();
                // Tread contacts replace the hit point and count as flat ground.
                if (motion != null && motion.TryGetTreadContact(candidate.point, out var featurePoint))
                {
                    candidate.point = featurePoint;
                    candidate.normal = Vector3.up;
                }
                float width = motion != null ? .36f : .24f;
                if (Mathf.Abs(candidate.point.y - floorY) > width || candidate.distance >= nearest) continue;
                nearest = candidate.distance;
                surface = candidate.collider.transform;
                supportY = candidate.point.y;
                up = candidate.normal;
            }
            // The foot tilts toward the surface normal by at most 30°.
            var stand = Quaternion.RotateTowards(Quaternion.identity, Quaternion.FromToRotation(Vector3.up, up), 30);
            groundedRotation = alignRotation ? stand * rotation : rotation;
            if (!includeSole) { point.y = supportY; return point; }

            // Lowest sole support point relative to the paw bone.
            float minimumClearance = float.MaxValue;
            // Sole points are measured as if the paw already had groundedRotation. The smallest
            // height along up is the lowest sole point relative to the paw bone.
            var soleRotation = groundedRotation * Quaternion.Inverse(leg.paw.rotation);
            if (leg.soleSupports != null)
                foreach (var support in leg.soleSupports)
                    if (support.bone != null && support.localPoints != null)
                        foreach (var localPoint in support.localPoints)
                            minimumClearance = Mathf.Min(minimumClearance,
                                Vector3.Dot(up, soleRotation * (support.bone.TransformPoint(localPoint) - leg.paw.position)));
            // Lifts the paw so the lowest sole point sits 2 mm above the surface. Without sole
            // support points, the leg's soleHeight is used instead.
            float penetration = minimumClearance < float.MaxValue ? Mathf.Max(0, .002f - minimumClearance) : leg.soleHeight;
            point.y = supportY + penetration / Mathf.Max(Stance, up.y);
            return point;
        }
        /// <summary>
        /// 6t⁵ − 15t⁴ + 10t³: zero slope and curvature at 0 and 1.
        /// </summary>
        static float SmootherStep(float t) => t * t * t * (t * (t * 6 - 15) + 10);

        /// <summary>
        /// 0.12 to 0.21 m as speed goes from 0.65 to 3 m/s, or SneakHalfStride when sneaking,
        /// scaled to 60% on steep ground. Example: 1.825 m/s gives 0.165 m on flat ground.
        /// </summary>
        float HalfStride() => Mathf.Lerp(Mathf.Lerp(.12f, .21f, Mathf.InverseLerp(.65f, 3, gaitSpeed)), SneakHalfStride, sneakBlend) *
            Mathf.Lerp(Stance, 1, Mathf.InverseLerp(.75f, .98f, View.Motor.GroundNormal.y));

        /// <summary>
        /// Three-segment hind-leg IK. The target is kept below the hip and within reach. The ankle
        /// is placed with the hip-to-ankle span clamped so both triangles can form, then the knee
        /// is bent backward, or downward when tucked. Bones are rotated parent first, because each
        /// FromToRotation reads child positions the previous rotation moved.
        /// </summary>
        static void FitLeg(RaccoonRig.Leg leg, Vector3 target, Vector3 forward, float blend, float tuck = 0)
        {
            target = Vector3.Lerp(leg.paw.position, target, blend);
            Vector3 hip = leg.upper.position;
            float thigh = Vector3.Distance(hip, leg.middle.position);
            float shin = Vector3.Distance(leg.middle.position, leg.lower.position);
            float limb = thigh + shin;
            float sole = Vector3.Distance(leg.lower.position, leg.paw.position);

            // The target stays at least 0.12 m (0.045 m fully tucked) below the hip.
            target.y = Mathf.Min(target.y, hip.y - Mathf.Lerp(.12f, .045f, tuck));
            Vector3 toTarget = (target - hip).normalized;
            float minimumReach = MinimumLegReach(limb, sole, tuck);
            // The hip-to-target distance is clamped between the folded minimum and 98.5% of full
            // length, which keeps the leg out of a fully straight pose.
            float reach = Mathf.Clamp(Vector3.Distance(hip, target), minimumReach, (limb + sole) * .985f);
            target = hip + toTarget * reach;
            // Keep the ankle off the stifle-locked minimum; it otherwise reads as a high-knee step.
            float footAxis = Mathf.Clamp(Mathf.Max(limb * .76f, reach - sole + .012f),
                Mathf.Max(Mathf.Abs(thigh - shin) + .001f, Mathf.Abs(reach - sole) + .001f),
                Mathf.Min(limb - .001f, reach + sole - .001f));
            Vector3 ankle = BendPoint(hip, target, footAxis, sole, forward);
            Vector3 knee = BendPoint(hip, ankle, thigh, shin, Vector3.Lerp(-forward, Vector3.down, tuck));
            leg.upper.rotation = Quaternion.FromToRotation(leg.middle.position - hip, knee - hip) * leg.upper.rotation;
            leg.middle.rotation = Quaternion.FromToRotation(leg.lower.position - leg.middle.position,
                ankle - leg.middle.position) * leg.middle.rotation;
            leg.lower.rotation = Quaternion.FromToRotation(leg.paw.position - leg.lower.position,
                target - leg.lower.position) * leg.lower.rotation;
        }

        /// <summary>
        /// Law of cosines for the hip-to-paw distance when the joint is folded to 120° (155°
        /// tucked), with the upper segment shortened to 76% when tucked. Example: 0.3 and 0.2 m at
        /// tuck 0 gives √(0.09 + 0.04 − 0.06) ≈ 0.265 m.
        /// </summary>
        static float MinimumLegReach(float thigh, float shin, float tuck)
        {
            float upperLength = thigh * Mathf.Lerp(1, .76f, tuck);
            float angle = Mathf.Lerp(120, 155, tuck) * Mathf.Deg2Rad;
            return Mathf.Sqrt(upperLength * upperLength + shin * shin + 2 * upperLength * shin * Mathf.Cos(angle));
        }

        /// <summary>
        /// Intersects a circle of radius first around start with one of radius second around end.
        /// It returns the joint point on the side that forward points to, perpendicular to the
        /// start–end line. Max(0) places the joint on the line when the lengths cannot meet.
        /// </summary>
        static Vector3 BendPoint(Vector3 start, Vector3 end, float first, float second, Vector3 forward)
        {
            var direction = (end - start).normalized;
            float span = Vector3.Distance(start, end);
            var lateral = Vector3.ProjectOnPlane(forward, direction).normalized;
            float along = (first * first - second * second + span * span) / (2 * span);
            float above = Mathf.Sqrt(Mathf.Max(0, first * first - along * along));
            return start + direction * along + lateral * above;
        }

        /// <summary>
        /// Two-bone arm IK on chain[1] and chain[2] toward a target blended by amount. It returns
        /// when the target coincides with the shoulder and clamps reach to the reachable band, then
        /// rotates shoulder and elbow so each child lands on the solved point.
        /// </summary>
        static void Solve(Transform[] chain, Transform tip, Vector3 target, Vector3 elbowHint, float amount)
        {
            target = Vector3.Lerp(tip.position, target, amount);
            var shoulder = chain[1];
            var elbow = chain[2];
            float upper = Vector3.Distance(shoulder.position, elbow.position);
            float lower = Vector3.Distance(elbow.position, tip.position);
            Vector3 current = target - shoulder.position;
            if (current.sqrMagnitude < 1e-6f) return;
            float reach = Mathf.Clamp(current.magnitude, Mathf.Abs(upper - lower) + .005f, (upper + lower) * .985f);
            target = shoulder.position + current.normalized * reach;
            Vector3 elbowPosition = BendPoint(shoulder.position, target, upper, lower, elbowHint);
            shoulder.rotation = Quaternion.FromToRotation(elbow.position - shoulder.position, elbowPosition - shoulder.position) * shoulder.rotation;
            elbow.rotation = Quaternion.FromToRotation(tip.position - elbow.position, target - elbow.position) * elbow.rotation;
        }

        /// <summary>
        /// Bisects the jaw angle over [0, MaximumJawOpening] for ten rounds, about
        /// MaximumJawOpening/1024 precision. It compares the gap between the rotated lower bite
        /// point and the mouth socket plane, measured along the socket's up axis in world units,
        /// with the wanted thickness. A gap below the thickness opens further.
        /// </summary>
        float OpeningForThickness(float thickness)
        {
            Vector3 socket = Jaw.parent.InverseTransformPoint(MouthSocket.position);
            Vector3 normal = Jaw.parent.InverseTransformDirection(MouthSocket.up).normalized;
            Vector3 grip = Vector3.Scale(LowerBitePoint.localPosition, Jaw.localScale);
            float scale = Jaw.parent.TransformVector(normal).magnitude;
            float low = 0, high = MaximumJawOpening;
            for (int i = 0; i < 10; i++)
            {
                float mid = (low + high) * .5f;
                Vector3 gripNow = Jaw.localPosition + ClosedJawRotation * Quaternion.Euler(-mid, 0, 0) * grip;
                float gap = Vector3.Dot(socket - gripNow, normal) * scale;
                if (gap < thickness) low = mid; else high = mid;
            }
            return (low + high) * .5f;
        }

        /// <summary>
        /// Per-hind-foot state kept across frames. Index 0 is the left foot and 1 the right,
        /// matching the sign of the lateral offsets and foot rotations.
        /// </summary>
        sealed class Foot
        {
            public bool initialized, swinging;
            public int cycle;
            /// <summary>
            /// plant is surface-local when a surface exists, world otherwise. liftOff is the world
            /// start of the current swing.
            /// </summary>
            public Vector3 plant, liftOff;
            public Vector3 lastTarget;
            public Quaternion rotation, liftRotation;
            public Quaternion targetRotation;
            public Transform surface;
            public RaccoonSurfaceMotion surfaceMotion;
        }
        readonly Foot[] feet = { new Foot(), new Foot() };

        /// <summary>
        /// Chooses the mouth, overhead or box socket from the carry mode. With nothing carried it
        /// uses the box socket, and with a missing socket the component's own transform. It returns
        /// true only when an item is carried and the socket exists.
        /// </summary>
        public bool TrySocket(out Vector3 position, out Quaternion rotation)
        {
            Transform socket = definition?.CarryMode == HeistCarryMode.Mouth ? MouthSocket
                : definition?.CarryMode == HeistCarryMode.Overhead ? OverheadSocket : CarrySocket;
            position = socket != null ? socket.position : transform.position;
            rotation = socket != null ? socket.rotation : transform.rotation;
            // Mouth carries sit midway between the mouth socket and the lower bite point.
            if (definition?.CarryMode == HeistCarryMode.Mouth && LowerBitePoint != null)
                position = (MouthSocket.position + LowerBitePoint.position) * .5f;
            // Overhead carries rest on top of the socket instead of being centred on it.
            if (definition?.CarryMode == HeistCarryMode.Overhead)
                position += rotation * Vector3.up * definition.Extents.Y.AsFloat;
            return definition != null && socket != null;
        }
    }
}
