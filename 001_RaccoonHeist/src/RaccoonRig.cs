/*
 * Layers procedural adjustments over whatever pose the animator produced each frame, then undoes
 * them so the next animation pass starts from the authored clip. Update restores the bone
 * rotations and visual-root transform that LateUpdate changed. LateUpdate snapshots the freshly
 * animated rotations, then writes body tilt, lean and crouch offsets, paw IK, gaze, tail sway and
 * the weapon brace on top. Paws are placed with downward raycasts, optionally pinned in the local
 * space of the collider they stand on, and reached by repeatedly rotating three joints within
 * angle limits of the animated pose. External weapon calls only set brace, aim and recoil fields,
 * which LateUpdate consumes.
 */
using UnityEngine;

namespace RaccoonHeist
{
    /// Non-destructive character layer. Quantum owns every movement decision; this component owns
    /// presentation. Authored guard stances and locomotion clips remain in effect until the
    /// relevant adaptation is deliberately invoked.
    ///
    /// The explicit bone references make swapping meshes or skeletons a one-component operation,
    /// avoiding brittle naming assumptions inside the motion code.
    [DefaultExecutionOrder(100), DisallowMultipleComponent]
    public sealed class RaccoonRig : MonoBehaviour
    {
        /// <summary>
        /// Bindings for one leg plus its runtime plant state. The joint chain runs upper, middle,
        /// lower, paw, and the IK solver walks it from the lower joint up. The non-serialized
        /// fields are rebuilt at runtime and reset by ClearPlants or by AdaptPaw.
        /// </summary>
        [System.Serializable]
        public sealed class Leg
        {
            public Transform upper;
            public Transform middle;
            public Transform lower;
            public Transform paw;
            [Tooltip("World-space height of this paw joint above its sole. Rear paws have a higher joint than front paws."), Min(0)]
            public float soleHeight;
            [Tooltip("Bone-local sole/toe support points measured from the foot mesh. Optional; otherwise Sole Height is used.")]
            public SoleSupport[] soleSupports = new SoleSupport[0];
            /// <summary>
            /// True while the paw is pinned to localPlant on surface; AdaptPaw sets it only when
            /// support exceeds 0.8.
            /// </summary>
            [System.NonSerialized] public bool planted;
            [System.NonSerialized] public Transform surface;
            [System.NonSerialized] public RaccoonSurfaceMotion surfaceMotion;
            /// <summary>
            /// Plant point in the surface's local space, so the paw follows a moving collider;
            /// surfaceMotion velocity advances it further each frame.
            /// </summary>
            [System.NonSerialized] public Vector3 localPlant;
            /// <summary>
            /// Smoothed world offset from the animated paw to its target, never longer than
            /// maxPawCorrection.
            /// </summary>
            [System.NonSerialized] public Vector3 correction;
            /// <summary>
            /// Paw position in rig-local space captured in Awake; stride warping and weapon stance
            /// placement both measure from it.
            /// </summary>
            [System.NonSerialized] public Vector3 restPaw;
            /// <summary>
            /// Body yaw when the plant was made; the plant is released once the body has turned
            /// more than 32 degrees from it.
            /// </summary>
            [System.NonSerialized] public float plantedYaw;
            /// <summary>
            /// Under hybrid locomotion, blocks replanting after a drift release until support drops
            /// below 0.6, that is, until the paw actually swings.
            /// </summary>
            [System.NonSerialized] public bool releasedUntilSwing;
        }

        [System.Serializable]
        public struct SoleSupport { public Transform bone; public Vector3[] localPoints; }

        [Header("Explicit skeleton bindings"), SerializeField] RaccoonMotor motor;
        [SerializeField] RaccoonTraversal traversal;
        [SerializeField] Transform visual;
        [SerializeField] Transform head;
        [SerializeField] Transform jaw;
        [SerializeField] Transform lookReference;
        [SerializeField] Transform[] spine;
        [SerializeField] Transform[] tail;
        /// <summary>
        /// Awake requires exactly four. Even indices are left paws and indices below 2 are front
        /// paws, which sets the weapon stance offsets. Pairs 0/3 and 1/2 step half a cycle apart.
        /// </summary>
        [Tooltip("Front left, front right, rear left, rear right."), SerializeField] Leg[] legs;

        [Header("Adaptive layers"), Tooltip("Enables terrain/stride warping, paw planting, squeeze posture and procedural pivot steps. Off keeps only basic body, gaze and tail motion."), SerializeField] bool adaptiveAnimation;
        [SerializeField] bool terrainAdaptation = true;
        [SerializeField] bool strideAdaptation = true;
        [SerializeField] bool turnAnticipation = true;
        [SerializeField] bool pivotSteps = true;
        /// <summary>
        /// Scales how much of the smoothed correction reaches the paw; 0 makes AdaptPaw drop all
        /// plant state.
        /// </summary>
        [SerializeField, Range(0, 1)] float pawIK = 0.9f;
        [Tooltip("Minimum paw joint clearance. Each leg's Sole Height takes precedence when larger."), SerializeField, Min(0)] float pawClearance = 0.022f;
        [Tooltip("Small clearance for skin blending around the measured sole support points."), SerializeField, Range(0,0.01f)] float soleMargin = 0.002f;
        [SerializeField, Min(0.01f)] float maxPawCorrection = 0.22f;
        [SerializeField, Range(0, 50)] float slopeTilt = 42f;
        /// <summary>
        /// Horizontal drift allowed before a planted paw lets go; it shrinks by up to 35% as turn
        /// rate approaches 300 degrees per second.
        /// </summary>
        [SerializeField, Min(0.01f)] float pawPlantDistance = 0.12f;

        [Header("Grounding"), SerializeField] RaccoonGroundGeometry groundGeometry;
        [SerializeField] RaccoonPoseCadence poseCadence;

        [Header("Body and gaze"), SerializeField, Range(0, 15)] float turnLean = 8f;
        [SerializeField, Range(0, 25)] float spineTurn = 12f;
        [SerializeField, Range(0, 0.15f)] float crouchDepth = 0.085f;
        [SerializeField, Range(0, 1)] float gazeWeight = 0.55f;
        [SerializeField, Range(0, 20)] float tailResponse = 9f;

        /// <summary>
        /// Shared buffer for ProbePaw; RaycastNonAlloc discards any hits beyond 16.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[16];
        /// <summary>
        /// Animated paw positions and their rig-local heights, captured each LateUpdate before any
        /// IK moves the legs.
        /// </summary>
        readonly Vector3[] pawPositions = new Vector3[4];
        readonly float[] pawHeights = new float[4];
        Quaternion groundTilt = Quaternion.identity;
        /// <summary>
        /// Every bone whose local rotation this component overwrites. RestorePose resets exactly
        /// these, while the visual root is reset separately through restPosition and restRotation.
        /// </summary>
        Transform[] modified;
        Quaternion[] animatedRotations;
        Vector3 restPosition;
        Vector3 previousVelocity;
        Vector3 lastPosition;
        Quaternion restRotation;
        /// <summary>
        /// Set only after LateUpdate has snapshotted the pose, so RestorePose never writes a stale
        /// snapshot over a frame that was not adapted.
        /// </summary>
        bool hasPose;
        float lean;
        float pitch;
        float landing;
        float tailLag;
        float gazeYaw;
        float gazePitch;
        float anticipation;
        float pivotPhase;
        float groundedWeight;

        bool weaponBracing;
        /// <summary>
        /// Eased 0..1 blend of the brace pose, separate from the weaponBracing request so the pose
        /// fades in and out.
        /// </summary>
        float weaponBrace;
        /// <summary>
        /// Accumulated recoil in 0..2, decayed exponentially in ApplyWeaponPose.
        /// </summary>
        float weaponKick;
        readonly Vector3[] weaponPaws = new Vector3[4];
        readonly Quaternion[] weaponPawRotations = new Quaternion[4];
        readonly float[] weaponPawLifts = new float[4];
        Vector3 weaponDirection = Vector3.forward;

        public bool WeaponBracing => weaponBracing;
        public float MeleePoseWeight { get; set; }
        public float HurtPoseWeight { get; set; }
        public int PawCount => legs?.Length ?? 0;

        /// <summary>
        /// Sole position lies below the paw joint by the sole support height measured along world
        /// up. Returns false for an out-of-range index or an unbound paw.
        /// </summary>
        public bool TryGetPawSole(int index, out Vector3 position)
        {
            position = default;
            if (legs == null || index < 0 || index >= legs.Length || legs[index].paw == null) return false;
            var leg = legs[index];
            position = leg.paw.position - Vector3.up * SoleSupportHeight(leg, Vector3.up, Mathf.Max(pawClearance, leg.soleHeight));
            return true;
        }
        /// <summary>
        /// Bracing counts as a stance only when grounded, slower than 0.18, with no move input and
        /// no jump being prepared.
        /// </summary>
        public bool StationaryWeaponStance => weaponBracing && motor.IsGrounded && motor.Speed < 0.18f && !motor.HasMoveInput && !motor.PreparingJump;

        /// Client-local presentation requested by the weapon visual. This never rewrites the
        /// deterministic Quantum state.
        public void SetWeaponPresentation(bool brace, Vector3 aim)
        {
            weaponBracing = brace;
            // An aim vector shorter than about 0.32 (squared length 0.1) keeps the previous
            // direction instead of normalising noise.
            if (aim.sqrMagnitude > 0.1f) weaponDirection = aim.normalized;
        }

        /// Strength is normally 0..1, while striking/jumping stances can apply a stronger recoil
        /// of up to 2. Reactions overlap rather than restarting an animator transition.
        public void ReactToWeaponShot(Vector3 direction, float strength = 1f)
        {
            if (direction.sqrMagnitude > 0.1f) weaponDirection = direction.normalized;
            // Kicks add up but saturate: two shots of strength 1.5 give min(2, 3) = 2, and
            // negative strength counts as 0.
            weaponKick = Mathf.Min(2f, weaponKick + Mathf.Clamp(strength, 0f, 2f));
        }
        /// <summary>
        /// Traversal data is read only while adaptive animation is on, so turning it off also
        /// zeroes crouch, narrowness and wall bias.
        /// </summary>
        bool HasTraversal => adaptiveAnimation && traversal != null && traversal.isActiveAndEnabled;
        /// Locomotion phase that stabilises synchronized observer visuals.
        public RaccoonPoseCadence PoseCadence => poseCadence;

        void Awake()
        {
            // Missing bindings disable the component; OnDisable then finds no snapshot to restore.
            if (motor == null || visual == null || head == null || legs == null || legs.Length != 4)
            {
                Debug.LogError("RaccoonRig needs a motor, visual root, head and four bound leg chains.", this);
                enabled = false;
                return;
            }
            // The head comes first and the jaw and leg bones are added directly. Spine and tail
            // bones are added only when not already listed, so each is snapshotted once.
            var list = new System.Collections.Generic.List<Transform> { head };
            if (jaw != null) list.Add(jaw);
            foreach (var leg in legs)
            {
                if (leg == null || leg.upper == null || leg.middle == null || leg.lower == null || leg.paw == null)
                {
                    Debug.LogError("RaccoonRig has an incomplete paw chain.", this);
                    enabled = false;
                    return;
                }
                list.Add(leg.upper); list.Add(leg.middle); list.Add(leg.lower); list.Add(leg.paw);
                // Rest paw positions are taken from whatever pose the skeleton holds at Awake.
                leg.restPaw = transform.InverseTransformPoint(leg.paw.position);
            }
            if (spine != null) foreach (var bone in spine) if (bone != null && !list.Contains(bone)) list.Add(bone);
            if (tail != null) foreach (var bone in tail) if (bone != null && !list.Contains(bone)) list.Add(bone);
            modified = list.ToArray();
            animatedRotations = new Quaternion[modified.Length];
            // The visual root's rest values are captured once here, and RestorePose returns to
            // these rather than to per-frame animated values.
            restPosition = visual.localPosition;
            restRotation = visual.localRotation;
            lastPosition = transform.position;
        }

        // The animated pose snapshot is restored at the start of every frame, so the authored clip
        // is what the next animation pass builds on.
        void Update() => RestorePose();

        void RestorePose()
        {
            if (!hasPose) return;
            for (int i = 0; i < modified.Length; i++) if (modified[i] != null) modified[i].localRotation = animatedRotations[i];
            visual.localPosition = restPosition;
            visual.localRotation = restRotation;
            hasPose = false;
        }

        /// <summary>
        /// Runs after the animator has written the frame's pose; the execution order of 100 places
        /// it after default-order scripts.
        /// </summary>
        void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (dt <= 0 || modified == null) return;
            // Moving more than 2 units in one frame is treated as a teleport. Plants are dropped,
            // the velocity baseline is reset so acceleration does not spike, and the body tilt
            // snaps to level.
            if ((transform.position - lastPosition).sqrMagnitude > 4f)
            {
                ClearPlants();
                previousVelocity = motor.PlanarVelocity;
                groundTilt = Quaternion.identity;
            }
            lastPosition = transform.position;

            // Snapshot after animation and before writing the overlay. Restoring these in the next
            // frame allows the authored stance to win whenever adaptation is dormant or disabled.
            for (int i = 0; i < modified.Length; i++) animatedRotations[i] = modified[i].localRotation;

            // First-frame paw centres are the measured authored support heights.
            for (int i = 0; i < legs.Length; i++)
            {
                pawPositions[i] = legs[i].paw.position;
                pawHeights[i] = transform.InverseTransformPoint(pawPositions[i]).y;
            }
            hasPose = true;
            // Explicit locomotion animations retain their movement attitude (and remain alive
            // mid-air). In-place guard clips are near-zero motion and stay neutral unless adapted.
            float smoothing = 1f - Mathf.Exp(-12f * dt);
            // Reaches fully grounded or fully airborne within 0.1 s, fading every grounded-only
            // effect.
            groundedWeight = Mathf.MoveTowards(groundedWeight, motor.IsGrounded ? 1f : 0f, dt * 10f);
            // Acceleration in rig space, so z is forward acceleration.
            Vector3 acceleration = transform.InverseTransformDirection((motor.PlanarVelocity - previousVelocity) / dt);
            previousVelocity = motor.PlanarVelocity;
            float signedRate = motor.Speed * motor.TurnRate * Mathf.Deg2Rad;
            // Lean uses speed times turn rate in radians. Speed 2 at 90 degrees per second gives
            // 3.14; divided by 14 that is 0.224, so with turnLean 8 the lean is about -1.8
            // degrees, opposite the turn.
            lean = Mathf.Lerp(lean, -Mathf.Clamp(signedRate / 14f, -1f, 1f) * turnLean, smoothing);
            // Forward acceleration of 10 gives 2.2 degrees of pitch, limited to -5..4.
            pitch = Mathf.Lerp(pitch, Mathf.Clamp(acceleration.z * 0.22f, -5f, 4f), smoothing);
            // Turn intent of 45 degrees gives half anticipation; a stationary weapon stance zeroes
            // it at once instead of easing.
            anticipation = StationaryWeaponStance ? 0f : Mathf.Lerp(anticipation, adaptiveAnimation && turnAnticipation ? Mathf.Clamp(motor.TurnIntent / 90f, -1f, 1f) : 0f, smoothing);
            // A landing speed of 5 dips the body 0.03, capped at 0.065; the dip then decays each
            // frame.
            if (motor.LandedThisFrame) landing = Mathf.Clamp(motor.LandingSpeed * 0.006f, 0f, 0.065f);
            landing = Mathf.Lerp(landing, 0f, smoothing);
            float squeeze = HasTraversal ? traversal.Crouch : 0f;
            float narrow = HasTraversal ? traversal.Narrowness : 0f;

            Vector3 support = terrainAdaptation && HasTraversal ? traversal.SupportNormal : motor.GroundNormal;
            Vector3 localSupport = transform.InverseTransformDirection(support);
            // Tilt toward the support normal is built in rig-local space, limited to slopeTilt
            // degrees, then slerped so slope changes ease in.
            Quaternion targetTilt = motor.IsGrounded && adaptiveAnimation && terrainAdaptation ? Quaternion.FromToRotation(Vector3.up, localSupport) : Quaternion.identity;
            targetTilt = Quaternion.RotateTowards(Quaternion.identity, targetTilt, slopeTilt);
            groundTilt = Quaternion.Slerp(groundTilt, targetTilt, smoothing);
            float offset = terrainAdaptation && HasTraversal ? traversal.BodyOffset : 0f;
            // Half-sine dip that peaks at 0.025 when JumpPose is 0.16 and returns to zero from
            // 0.32 onward.
            float jump = motor.PreparingJump ? Mathf.Sin(Mathf.Clamp01(motor.JumpPose / 0.32f) * Mathf.PI) * 0.025f : 0f;
            // Ground tilt is applied outside pitch and lean, and both are scaled by groundedWeight
            // so the body straightens in the air.
            visual.localRotation = groundTilt * Quaternion.Euler(pitch * groundedWeight, 0, lean * groundedWeight) * restRotation;
            // Every term lowers the body from its rest height except the traversal body offset.
            visual.localPosition = restPosition + Vector3.up * (offset - landing - jump - squeeze * crouchDepth - narrow * 0.025f - motor.BrakingAmount * 0.012f - (motor.IsSneaking ? 0.025f : 0f));

            if (spine != null)
            {
                for (int i = 0; i < spine.Length; i++)
                {
                    if (spine[i] == null) continue;
                    // The total bend is split evenly over the array length, null entries included,
                    // so adding spine bones does not increase the overall twist.
                    float share = 1f / Mathf.Max(1, spine.Length);
                    // Premultiplied world rotations about the rig's up and right axes add onto the
                    // animated spine rotation instead of replacing it.
                    spine[i].rotation = Quaternion.AngleAxis(anticipation * spineTurn * share * groundedWeight, transform.up) * Quaternion.AngleAxis(squeeze * 9f * share, transform.right) * spine[i].rotation;
                }
            }
            // Pivot stepping applies when almost stationary and turning faster than 25 degrees per
            // second, except while climbing in hybrid locomotion.
            bool stepping = pivotSteps && motor.IsGrounded && motor.Speed < 0.5f && Mathf.Abs(motor.TurnRate) > 25f && (!motor.HybridLocomotion || motor.Motion != RaccoonMotor.MotionMode.Climb);
            // One full step cycle per 110 degrees turned.
            if (stepping) pivotPhase = Mathf.Repeat(pivotPhase + Mathf.Abs(motor.TurnRate) * dt / 110f, 1f);
            if (StationaryWeaponStance || MeleePoseWeight > 0.01f) ClearPlants();
            if (adaptiveAnimation)
            {
                // While a melee pose is active only the rear paws (indices 2 and 3) are adapted.
                for (int i = 0; i < legs.Length; i++)
                    if (MeleePoseWeight < 0.01f || i >= 2) AdaptPaw(legs[i], i, stepping && !StationaryWeaponStance, dt); else ClearPlants();
            }
            // Order matters: gaze and tail add onto the adapted pose, the weapon pose adds on top
            // of those, and the tail ground check runs last so it corrects the final tail.
            if (MeleePoseWeight < 0.01f && HurtPoseWeight < 0.01f) ApplyGaze(dt, squeeze);
            ApplyTail(dt, narrow);
            if (MeleePoseWeight < 0.01f) ApplyWeaponPose(dt);
            if (motor.IsGrounded && terrainAdaptation) KeepTailAboveGround();
        }

        /// <summary>
        /// Blends a braced crouch and recoil into the pose. Each paw is moved toward a widened
        /// stance around its rest position, settled onto the ground by a probe, and reached with
        /// the same joint-aiming loop as AdaptPaw but with wider limits.
        /// </summary>
        void ApplyWeaponPose(float dt)
        {
            bool stance = StationaryWeaponStance;
            // Brace blends in over about 0.17 s and out over about 0.11 s.
            weaponBrace = Mathf.MoveTowards(weaponBrace, stance ? 1f : 0f, dt * (stance ? 6f : 9f));
            // Recoil halves roughly every 0.039 s (ln 2 / 18).
            weaponKick *= Mathf.Exp(-18f * dt);
            bool stepping = stance && pivotSteps && Mathf.Abs(motor.TurnRate) > 25f;
            for (int index = 0; index < weaponPawLifts.Length; index++)
            {
                // Diagonal pairs 0/3 and 1/2 are half a cycle apart, so two paws stay down while
                // the other two lift.
                float offset = index == 0 || index == 3 ? 0f : 0.5f;
                float phase = Mathf.Repeat(pivotPhase + offset, 1f);
                // Lift follows a sine over the last 40% of the cycle, peaking at 0.045 at phase
                // 0.8.
                float target = stepping ? Mathf.Sin(Mathf.Clamp01((phase - 0.6f) / 0.4f) * Mathf.PI) * 0.045f : 0f;
                // Lifts are rate-limited to 0.7 per second, so a full 0.045 lift takes about 64
                // ms.
                weaponPawLifts[index] = Mathf.MoveTowards(weaponPawLifts[index], target, dt * 0.7f);
            }
            // The lifts are updated before this early exit so they keep easing back to zero even
            // when no pose is drawn.
            if (weaponBrace < 0.001f && weaponKick < 0.001f) return;
            float w = Mathf.SmoothStep(0f, 1f, weaponBrace);
            // Paw positions and rotations are captured before the body offset below, so the stance
            // blend starts from where the paws were.
            for (int i = 0; i < legs.Length; i++) { weaponPaws[i] = legs[i].paw.position; weaponPawRotations[i] = legs[i].paw.rotation; }
            // Measured crouch while keeping the body directly over all four supports. The recoil is
            // fast and tapers through the body; the paws resolve back onto their authored supports.
            visual.localPosition += Vector3.down * (0.055f * w) + transform.InverseTransformDirection(-weaponDirection * (0.008f * weaponKick));
            visual.rotation = Quaternion.AngleAxis(12f * w - 1.4f * weaponKick, transform.right) * visual.rotation;
            head.rotation = Quaternion.AngleAxis(-7f * w + weaponKick, transform.right) * head.rotation;
            if (jaw != null) jaw.rotation = Quaternion.AngleAxis(22f * w, transform.right) * jaw.rotation;
            if (tail != null) for (int i = 0; i < tail.Length; i++) if (tail[i] != null) tail[i].rotation = Quaternion.AngleAxis((i == 0 ? 48f : 7f) * w, transform.right) * tail[i].rotation;
            for (int i = 0; i < legs.Length; i++)
            {
                var leg = legs[i];
                Vector3 target = leg.restPaw;
                // Left paws move toward -x and right paws toward +x, front paws by 0.055 and rear
                // by 0.035. Front paws move forward 0.115 and rear paws back 0.06.
                target.x += (i % 2 == 0 ? -1 : 1) * (i < 2 ? 0.055f : 0.035f);
                target.z += i < 2 ? 0.115f : -0.06f;
                Vector3 pos = Vector3.Lerp(weaponPaws[i], transform.TransformPoint(target), w);
                Quaternion rot = weaponPawRotations[i];
                if (w > 0.001f && ProbePaw(pos, out var hit))
                {
                    var tread = hit.collider.GetComponentInParent<RaccoonSurfaceMotion>();
                    if (tread != null && tread.TryGetTreadContact(hit.point, out var exactContact)) hit.point = exactContact;
                    rot = Quaternion.Slerp(rot, Quaternion.FromToRotation(Vector3.up, hit.normal) * rot, w);
                    leg.paw.rotation = rot;
                    float clearance = SoleSupportHeight(leg, hit.normal, Mathf.Max(pawClearance, leg.soleHeight));
                    // Paw height blends toward the ground plus sole clearance by the same weight
                    // as the stance.
                    pos.y = Mathf.Lerp(pos.y, hit.point.y + clearance, w);
                }
                pos.y += weaponPawLifts[i] * w;
                var up = leg.upper.localRotation; var mid = leg.middle.localRotation; var low = leg.lower.localRotation;
                // Up to 16 passes, stopping once the paw is within 0.5 mm. Each joint is clamped
                // against its local rotation before the solve, not the previous pass.
                for (int pass = 0; pass < 16 && (leg.paw.position - pos).sqrMagnitude > 0.0005f * 0.0005f; pass++)
                {
                    AimJoint(leg.lower, leg.paw, pos, low, 65f);
                    AimJoint(leg.middle, leg.paw, pos, mid, 55f);
                    AimJoint(leg.upper, leg.paw, pos, up, 45f);
                }
                // Joint rotations carry the paw's orientation with them, so it is reapplied
                // afterward.
                leg.paw.rotation = rot;
            }
        }

        void AdaptPaw(Leg leg, int index, bool pivot, float dt)
        {
            // Airborne or with IK off, all contact state is dropped so the paw follows the
            // animation.
            if (!motor.IsGrounded || pawIK <= 0)
            {
                leg.planted = false;
                leg.releasedUntilSwing = false;
                leg.correction = Vector3.zero;
                return;
            }
            Vector3 original = pawPositions[index];
            Vector3 target = original;
            // Foot height clearance is unrelated to contact strength. Release a small blend over a
            // larger height band than the lateral stride so slope steps begin before a paw lifts.
            float support = 1f - Mathf.InverseLerp(0.045f, 0.14f, pawHeights[index] - Mathf.Max(pawClearance, leg.soleHeight) + pawClearance);
            float pivotLift = 0f;
            if (pivot)
            {
                float phase = Mathf.Repeat(pivotPhase + (index == 0 || index == 3 ? 0 : 0.5f), 1f);
                float swing = Mathf.Clamp01((phase - 0.6f) / 0.4f);
                pivotLift = Mathf.Sin(swing * Mathf.PI) * 0.045f;
                // Pivot stepping overrides support: fully supported for the first 60% of the cycle
                // and unsupported while swinging.
                support = phase < 0.6f ? 1 : 0;
            }

            // Measured travel alone warps the paw target through the traversal curve; the surface
            // ray below positions it on recorded heading/slope guides without detaching the limb.
            if (strideAdaptation && HasTraversal && motor.Speed > 0.05f)
            {
                Vector3 local = transform.InverseTransformPoint(original);
                // Scales the forward offset from rest. With rest z 0.2, animated z 0.3 and stride
                // scale 1.5, the target z is 0.35.
                local.z = leg.restPaw.z + (local.z - leg.restPaw.z) * traversal.StrideScale;
                // Full narrowness pulls paws 22% closer to the midline.
                local.x *= Mathf.Lerp(1f, 0.78f, traversal.Narrowness);
                target = transform.TransformPoint(local);
            }
            if (!ProbePaw(target, out var hit))
            {
                leg.planted = false;
                // With no ground found the correction eases out quickly rather than snapping.
                leg.correction = Vector3.Lerp(leg.correction, Vector3.zero, 1f - Mathf.Exp(-20f * dt));
                return;
            }
            var contactTread = hit.collider.GetComponentInParent<RaccoonSurfaceMotion>();
            if (contactTread != null && contactTread.TryGetTreadContact(hit.point, out var treadContact))
            {
                hit.point = treadContact;
                // A tread contact replaces the hit point and treats the surface as level.
                hit.normal = Vector3.up;
            }

            Quaternion planted = leg.paw.rotation;
            if (terrainAdaptation)
            {
                Quaternion toSurface = Quaternion.FromToRotation(Vector3.up, hit.normal);
                // Paw alignment to the surface is limited to 30 degrees and weighted by support,
                // IK strength and grounded weight.
                toSurface = Quaternion.RotateTowards(Quaternion.identity, toSurface, 30f);
                planted = Quaternion.Slerp(planted, toSurface * planted, support * pawIK * groundedWeight);
                leg.paw.rotation = planted;
            }

            float clearance = SoleSupportHeight(leg, hit.normal, Mathf.Max(pawClearance, leg.soleHeight));
            if (terrainAdaptation)
            {
                float surfaceY = hit.point.y + clearance;
                // Blend with an upcoming edge instead of pulling the whole body down a cliff. If
                // the measured forward edge is much lower, the centre stays on supported ground and
                // the rear paw deliberately changes the loss into an edge/stair pose.
                target.y = Mathf.Lerp(target.y, surfaceY, support);
                if (support < 0.8f)
                {
                    // Looks 0.04 to 0.18 ahead along the move direction, scaling with speed.
                    Vector3 ahead = motor.MoveDirection * Mathf.Clamp(motor.Speed * 0.1f, 0.04f, 0.18f);
                    float edgeY = surfaceY;
                    if (ProbePaw(target + ahead, out var goal) && goal.point.y - transform.position.y < 0.23f)
                        edgeY = Mathf.Max(edgeY, goal.point.y + clearance);
                    // A lifting paw is held slightly above the higher edge, by up to 0.025 at zero
                    // support.
                    target.y = Mathf.Max(target.y, edgeY + (1f - support) * 0.025f);
                }
            }
            target.y += pivotLift;

            float plantDistance = pawPlantDistance * Mathf.Lerp(1f, 0.65f, Mathf.Clamp01(Mathf.Abs(motor.TurnRate) / 300f));
            // A clearly lifted paw ends the swing lock, so the next firm contact may plant again.
            if (support < 0.6f) leg.releasedUntilSwing = false;
            if (support < 0.6f || leg.surface == null || motor.JumpedThisFrame) leg.planted = false;
            if (leg.planted)
            {
                // Carries the plant along with a moving surface by converting its velocity step
                // into the surface's local space.
                if (leg.surfaceMotion != null) leg.localPlant += leg.surface.InverseTransformVector(leg.surfaceMotion.GetVelocity(motor.GroundNormal) * dt);
                Vector3 plantedWorld = leg.surface.TransformPoint(leg.localPlant);
                float drift = Vector3.ProjectOnPlane(plantedWorld - target, Vector3.up).magnitude;
                float release = motor.HybridLocomotion ? plantDistance * 1.3f : plantDistance;
                // The plant is released on too much horizontal drift, a body turn over 32 degrees,
                // a change of supporting collider, or a height mismatch over 0.08 against the
                // current ground.
                if (drift > release || Mathf.Abs(Mathf.DeltaAngle(leg.plantedYaw, transform.eulerAngles.y)) > 32 || leg.surface != hit.collider.transform || Mathf.Abs(plantedWorld.y - hit.point.y - clearance) > 0.08f)
                {
                    leg.planted = false;
                    leg.releasedUntilSwing = motor.HybridLocomotion;
                }
                else if (motor.HybridLocomotion)
                {
                    // Let an external scramble authority translate the anchored limb toward its
                    // animator-driven goal, but release the contact before the limb must stretch.
                    float pullWeight = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(plantDistance * 0.65f, release, drift));
                    // Pull stays at 1 until drift reaches 65% of plantDistance and falls smoothly
                    // to 0 at the release distance. Support weight is 0 below 0.6 and 1 above 0.9.
                    float supportWeight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 0.9f, support));
                    target = Vector3.Lerp(target, plantedWorld, pullWeight * supportWeight);
                }
                else target = plantedWorld;
            }
            // Plant only firmly supported paws; swinging rear paws may become authoritative behind a
            // moving scramble goal, but cannot inherit a plant released by that goal.
            if (!leg.planted && support > 0.8f && (!motor.HybridLocomotion || !leg.releasedUntilSwing))
            {
                leg.surface = hit.collider.transform;
                leg.surfaceMotion = contactTread;
                // The new plant is stored in the surface's local space so later frames can follow
                // that collider.
                leg.localPlant = leg.surface.InverseTransformPoint(target);
                leg.plantedYaw = transform.eulerAngles.y;
                leg.planted = true;
            }

            Vector3 pawPosition = leg.paw.position;
            // The correction is capped at maxPawCorrection, then smoothed at about 0.39 per frame
            // at 60 fps.
            Vector3 requestedCorrection = Vector3.ClampMagnitude(target - pawPosition, maxPawCorrection);
            leg.correction = Vector3.Lerp(leg.correction, requestedCorrection, 1f - Mathf.Exp(-30f * dt));
            Vector3 desired = pawPosition + leg.correction * pawIK * groundedWeight;
            if (terrainAdaptation)
            {
                // Keep the measured ray candidate able to lift through overhangs, but do not permit
                // the paw IK to leave its support on a surface panel that ends beside it.
                float planeY = hit.point.y + clearance - (hit.normal.x * (desired.x - hit.point.x) + hit.normal.z * (desired.z - hit.point.z)) / Mathf.Max(0.55f, hit.normal.y);
                // Full support places the paw exactly on the plane; no support only stops it from
                // sinking below the plane.
                desired.y = Mathf.Lerp(Mathf.Max(desired.y, planeY), planeY, support);
            }
            var up = leg.upper.localRotation; var mid = leg.middle.localRotation; var low = leg.lower.localRotation;
            for (int pass = 0; pass < 16 && (leg.paw.position - desired).sqrMagnitude > 0.0005f * 0.0005f; pass++)
            {
                // Limits are tighter than in the weapon pose, so normal locomotion stays closer to
                // the animation.
                AimJoint(leg.lower, leg.paw, desired, low, 48f);
                AimJoint(leg.middle, leg.paw, desired, mid, 38f);
                AimJoint(leg.upper, leg.paw, desired, up, 22f);
            }
            // Joint rotations moved the paw, so its planted orientation is reapplied.
            leg.paw.rotation = planted;
        }

        /// <summary>
        /// Finds the support point lying lowest along the normal relative to the paw joint, then
        /// returns how high the joint must sit so that point clears the surface by soleMargin. The
        /// height is converted to vertical by dividing by normal.y, floored at 0.55. For a point
        /// 0.03 below the joint on flat ground with margin 0.002, the result is 0.032.
        /// </summary>
        float SoleSupportHeight(Leg leg, Vector3 normal, float fallback)
        {
            if (leg.soleSupports == null || leg.soleSupports.Length == 0) return fallback;
            float lowest = float.PositiveInfinity;
            foreach (var pad in leg.soleSupports)
            {
                if (pad.bone == null || pad.localPoints == null) continue;
                var matrix = pad.bone.localToWorldMatrix;
                foreach (var local in pad.localPoints) lowest = Mathf.Min(lowest, Vector3.Dot(normal, matrix.MultiplyPoint3x4(local) - leg.paw.position));
            }
            // Falls back when no bone had usable points; a result that would be negative becomes
            // 0.
            return float.IsPositiveInfinity(lowest) ? fallback : Mathf.Max(0f, soleMargin - lowest) / Mathf.Max(0.55f, normal.y);
        }

        /// <summary>
        /// Casts from 0.32 above the point down 0.7, covering 0.32 above to 0.38 below. It ignores
        /// the rig's own colliders and lets groundGeometry reject or adjust each hit. Only surfaces
        /// with normal y of at least 0.55, about 57 degrees of slope, count. The nearest remaining
        /// hit, which is the highest, wins.
        /// </summary>
        bool ProbePaw(Vector3 position, out RaycastHit nearest)
        {
            int count = Physics.RaycastNonAlloc(position + Vector3.up * 0.32f, Vector3.down, hits, 0.7f, motor.GroundLayers, QueryTriggerInteraction.Ignore);
            nearest = default;
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                var hit = hits[i];
                if (hit.collider.transform.IsChildOf(transform)) continue;
                if (groundGeometry != null && !groundGeometry.TryResolveContact(ref hit)) continue;
                if (hit.normal.y >= 0.55f && hit.distance < nearestDistance) { nearest = hit; nearestDistance = nearest.distance; }
            }
            return nearestDistance < float.MaxValue;
        }

        /// <summary>
        /// One cyclic-coordinate-descent step: the joint rotates so the tip direction points at the
        /// target, then its local rotation is pulled back to within limit degrees of the authored
        /// rotation. Near-zero vectors are skipped to avoid an undefined rotation.
        /// </summary>
        static void AimJoint(Transform joint, Transform tip, Vector3 target, Quaternion authored, float limit)
        {
            Vector3 from = tip.position - joint.position, to = target - joint.position;
            if (from.sqrMagnitude < 0.000001f || to.sqrMagnitude < 0.000001f) return;
            joint.rotation = Quaternion.FromToRotation(from, to) * joint.rotation;
            joint.localRotation = Quaternion.RotateTowards(authored, joint.localRotation, limit);
        }

        void ApplyGaze(float dt, float crouch)
        {
            if (lookReference == null) return;
            Vector3 local = transform.InverseTransformDirection(lookReference.forward);
            // Yaw is ignored when the look direction is nearly vertical (squared horizontal length
            // below 0.05) and is limited to ±32 degrees. Pitch is limited to ±14 and dropped when
            // |y| reaches 0.85.
            float yaw = local.x * local.x + local.z * local.z < 0.05f ? 0 : Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -32, 32);
            float pitch = Mathf.Abs(local.y) < 0.85f ? Mathf.Clamp(-Mathf.Asin(local.y) * Mathf.Rad2Deg, -14, 14) : 0;
            // At speed 1 or more the head turns with anticipation (up to 28 degrees) instead of
            // following the look reference.
            yaw = Mathf.Lerp(yaw, anticipation * 28, Mathf.Clamp01(motor.Speed + Mathf.Abs(anticipation)));
            // In the air only 30% of the gaze weight applies.
            float weight = gazeWeight * (motor.IsGrounded ? 1 : 0.3f);
            gazeYaw = Mathf.Lerp(gazeYaw, yaw * weight, 1 - Mathf.Exp(-9 * dt));
            // Crouching tips the head by up to 8 degrees.
            gazePitch = Mathf.Lerp(gazePitch, pitch * weight + crouch * 8, 1 - Mathf.Exp(-7 * dt));
            head.rotation = Quaternion.AngleAxis(gazeYaw, transform.up) * Quaternion.AngleAxis(gazePitch, transform.right) * head.rotation;
        }

        /// <summary>
        /// LateUpdate passes narrowness as the second argument; it damps the idle flick.
        /// </summary>
        void ApplyTail(float dt, float squeeze)
        {
            if (tail == null) return;
            float wall = HasTraversal ? traversal.WallBias : 0;
            // Turning at 100 degrees per second gives -0.5 times tailResponse, which is -4.5
            // degrees at the default, plus 10 degrees per unit of wall bias.
            tailLag = Mathf.Lerp(tailLag, Mathf.Clamp(-motor.TurnRate / 200f, -1, 1) * tailResponse + wall * 10, 1 - Mathf.Exp(-5 * dt));
            for (int i = 0; i < tail.Length; i++)
            {
                if (tail[i] == null) continue;
                // Each joint lags the previous one by 0.65 radians, so the flick travels down the
                // tail.
                float flick = Mathf.Sin(Time.time * 2.1f - i * 0.65f) * 1.2f * (1f - squeeze);
                // Joint weights grow toward the tip, from 0.3 at the root by 0.12 per joint.
                tail[i].rotation = Quaternion.AngleAxis((tailLag + flick) * (0.3f + i * 0.12f), transform.up) * tail[i].rotation;
            }
        }

        // Raise each tail joint whose child would sink below the supporting ground.
        void KeepTailAboveGround()
        {
            if (tail == null) return;
            // Runs from root to tip, so each check sees children already moved by earlier
            // corrections. Each child is kept 0.09 above the probed ground, with at most 35
            // degrees of correction per joint.
            for (int i = 0; i + 1 < tail.Length; i++)
            {
                if (tail[i] == null || tail[i+1] == null || !ProbePaw(tail[i+1].position, out var hit)) continue;
                Vector3 point = hit.point;
                var motion = hit.collider.GetComponentInParent<RaccoonSurfaceMotion>();
                if (motion != null && motion.TryGetTreadContact(point, out var tailTread)) point = tailTread;
                float needed = point.y + 0.09f - tail[i+1].position.y;
                if (needed <= 0) continue;
                Vector3 from = tail[i+1].position - tail[i].position;
                Quaternion fix = Quaternion.FromToRotation(from, from + Vector3.up * needed);
                tail[i].rotation = Quaternion.RotateTowards(Quaternion.identity, fix, 35f) * tail[i].rotation;
            }
        }

        /// Releases every paw plant so the paws rejoin the animated pose.
        void ClearPlants()
        {
            if (legs == null) return;
            foreach (var leg in legs) if (leg != null)
            {
                leg.planted = false; leg.releasedUntilSwing = false; leg.surface = null; leg.surfaceMotion = null; leg.correction = Vector3.zero;
            }
        }

        /// <summary>
        /// Undoes the current overlay and resets plants and weapon state, so the animator's pose
        /// stands alone and re-enabling starts from neutral.
        /// </summary>
        void OnDisable()
        {
            RestorePose();
            ClearPlants();
            weaponBracing = false;
            weaponBrace = weaponKick = 0f;
            System.Array.Clear(weaponPawLifts, 0, weaponPawLifts.Length);
        }
    }
}
