/*
 * Procedurally poses a quadruped skeleton on top of its captured rest pose each frame, for a
 * skating stance. Present is the per-frame entry: it validates bindings and captures rest
 * transforms once through Initialize, then restores the rest pose and layers on pelvis offset and
 * rotation, a spring chain along spine and head, a scripted path for the right rear paw, two-bone
 * fitting of all four legs, tail springs and a periodic ear twitch. Phase, blend weights and
 * spring angles and velocities persist between calls. ResetMotion clears them, and OnDisable calls
 * it.
 */
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>
    /// Procedural skating pose for the quadruped rig: balance and lean, the rear-paw push stroke,
    /// spring follow-through of spine and head, and tail and ear motion.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RaccoonSkateRig : MonoBehaviour
    {
        [Header("Balance")]
        [Range(0f, 20f)] public float BodyLean = 11f;
        /// <summary>
        /// Sideways pelvis shift, in support-space metres, per unit of smoothed steering.
        /// </summary>
        [Range(0f, 0.08f)] public float WeightShift = 0.035f;
        /// <summary>
        /// Pelvis drop per unit of crouch, where crouch is the smoothed charge input.
        /// </summary>
        [Range(0f, 0.12f)] public float CrouchDepth = 0.075f;
        [Tooltip("Lower the haunches before the pushing paw reaches the road, then rise through the stroke.")]
        [Range(0.03f, 0.14f)] public float PushCompression = 0.13f;
        /// <summary>
        /// Degrees of pelvis roll per unit of rear-paw contact weight.
        /// </summary>
        [Range(0f, 20f)] public float PushRoll = 15f;
        [Header("Body follow-through")]
        [Range(1.2f, 4f)] public float FollowFrequency = 2.4f;
        /// <summary>
        /// Damping ratio of the lower spine spring; upper links use this plus 0.06.
        /// </summary>
        [Range(0.3f, 1f)] public float FollowDamping = 0.52f;
        /// <summary>
        /// Lateral x of the pushing paw in support space during the stroke and while braking.
        /// </summary>
        [Range(0.18f, 0.35f)] public float PushWidth = 0.2f;
        [Tooltip("Full forward reach to rearward toe-off, not an increase in leg length.")]
        [Range(0.15f, 0.38f)] public float PushTravel = 0.32f;
        /// <summary>
        /// Height above the rest contact of the point the paw returns through before settling.
        /// </summary>
        [Range(0.04f, 0.18f)] public float RecoveryLift = 0.065f;
        /// <summary>
        /// Ankle pitch reached at the end of toe-off, eased back to 24 degrees during recovery.
        /// </summary>
        [Range(30f, 95f)] public float FollowThroughPitch = 85f;
        [Range(0f, 50f)] public float ToeCurl = 32f;

        [System.Serializable]
        public sealed class Paw
        {
            /// <summary>
            /// Contact's support-space position is the leg's resting anchor; the chain from Middle
            /// through Lower to Ankle is fitted to it.
            /// </summary>
            public Transform Upper, Middle, Lower, Ankle, Toe, Contact;
            public RaccoonRig.SoleSupport[] SoleSupports;
            /// <summary>
            /// Ankle world rotation relative to Support's rotation, captured once so later frames
            /// can rebuild it under a moved Support.
            /// </summary>
            [System.NonSerialized] public Quaternion RestRotation;
            /// <summary>
            /// Rest distance from ankle to the lowest sole point along support up, plus 2 mm.
            /// </summary>
            [System.NonSerialized] public float SoleHeight;
            /// <summary>
            /// Support's right axis expressed in the toe parent's local space, so the curl rotation
            /// can be applied in local rotation.
            /// </summary>
            [System.NonSerialized] public Vector3 ToeCurlAxis;
        }

        public Transform Support, Body, Pelvis, Chest, Head;
        [Tooltip("Lower, middle and upper spine, from pelvis toward the head.")]
        public Transform[] Spine;
        /// <summary>
        /// Order matters: indices 0 and 1 bend toward -forward, and index 3 follows the push path.
        /// </summary>
        [Tooltip("Front left, front right, rear left, rear right. The right rear paw pushes.")]
        public Paw[] Paws;
        /// <summary>
        /// At least two bones; each bone is aimed at the next, so the last one is only an aim
        /// point.
        /// </summary>
        public Transform[] Tail;
        public Transform LeftEar, RightEar;

        /// <summary>
        /// GroundHeight raises the road plane used by GroundAnkleHeight.
        /// </summary>
        [Header("Rear-paw push (metres in support space)")]
        public float GroundHeight;

        /// <summary>
        /// Every transform under Body, inactive included, with its rest values at the same index in
        /// the next two arrays.
        /// </summary>
        private Transform[] bones;
        private Vector3[] restPositions;
        private Quaternion[] restRotations;
        private Vector3 bodyPosition, bodyScale;
        private Quaternion bodyRotation;
        /// <summary>
        /// phase runs 0 to 1 over one push cycle.
        /// </summary>
        private float phase, pushWeight, steering, steerVelocity, crouch;
        private float brakeWeight;
        private float airWeight, tailSteering, lastSpeed, acceleration, landingWeight, previousPhase;
        /// <summary>
        /// Phase at which rear-paw ground contact ends; recomputed only at the start of each cycle.
        /// </summary>
        private float strokeEnd = 0.52f;
        /// <summary>
        /// Phase at which the pushing paw lands.
        /// </summary>
        private const float TouchPhase = 0.18f;
        private Vector3 groundNormal = Vector3.up;
        private readonly Vector3[] spineAngles = new Vector3[3];
        private readonly Vector3[] spineVelocities = new Vector3[3];
        private Vector3 headAngles, headVelocity;
        private Vector3[] tailAngles, tailVelocities;
        private bool initialized, wasPushing, wasGrounded;

        /// <summary>
        /// Idempotent: later calls return true at once. The checks require Spine[1] to be Chest and
        /// each spine joint to be the direct child of the previous one.
        /// </summary>
        public bool Initialize()
        {
            if (initialized) return true;
            if (Support == null || Body == null || Pelvis == null || Chest == null || Head == null ||
                Paws == null || Paws.Length != 4 || Tail == null || Tail.Length < 2 ||
                Spine == null || Spine.Length != 3 || Spine[0] == null || Spine[1] != Chest || Spine[2] == null ||
                Spine[1].parent != Spine[0] || Spine[2].parent != Spine[1]) return InvalidBindings();
            foreach (Paw paw in Paws)
            {
                if (paw == null || paw.Upper == null || paw.Middle == null || paw.Lower == null ||
                    paw.Ankle == null || paw.Toe == null || paw.Contact == null) return InvalidBindings();
            }
            // Rest values come from whatever pose the rig holds on the first call.
            bones = Body.GetComponentsInChildren<Transform>(true);
            restPositions = new Vector3[bones.Length];
            restRotations = new Quaternion[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                restPositions[i] = bones[i].localPosition;
                restRotations[i] = bones[i].localRotation;
            }
            bodyPosition = Body.localPosition;
            bodyRotation = Body.localRotation;
            bodyScale = Body.localScale;
            tailAngles = new Vector3[Tail.Length];
            tailVelocities = new Vector3[Tail.Length];
            foreach (Paw paw in Paws)
            {
                paw.RestRotation = Quaternion.Inverse(Support.rotation) * paw.Ankle.rotation;
                // Passing the ankle's own rotation makes the extra rotation in SoleHeight
                // identity, so this is the unrotated rest height.
                paw.SoleHeight = SoleHeight(paw, paw.Ankle.rotation, Support.up);
                paw.ToeCurlAxis = paw.Toe.parent.InverseTransformDirection(Support.right).normalized;
            }
            initialized = true;
            // Runs after initialized is set so RestorePose is not skipped.
            ResetMotion();
            return true;
        }

        /// <summary>
        /// Disabling the component makes Present return at its enabled check, so validation is not
        /// retried every frame.
        /// </summary>
        private bool InvalidBindings()
        {
            Debug.LogError("RaccoonSkateRig needs its support, natural quadruped skeleton, three spine joints, tail and four complete paw/contact bindings.", this);
            enabled = false;
            return false;
        }

        /// <summary>
        /// Safe before Initialize: tailAngles may still be null, and RestorePose returns early.
        /// wasGrounded starts true so the first grounded frame gives no landing impulse.
        /// </summary>
        public void ResetMotion()
        {
            phase = pushWeight = steering = steerVelocity = crouch = brakeWeight = airWeight = 0f;
            tailSteering = lastSpeed = acceleration = landingWeight = 0f;
            previousPhase = 0f;
            strokeEnd = 0.52f;
            for (int i = 0; i < spineAngles.Length; i++)
                spineAngles[i] = spineVelocities[i] = Vector3.zero;
            headAngles = headVelocity = Vector3.zero;
            if (tailAngles != null)
            {
                for (int i = 0; i < tailAngles.Length; i++)
                    tailAngles[i] = tailVelocities[i] = Vector3.zero;
            }
            wasPushing = false;
            wasGrounded = true;
            RestorePose();
        }

        private void OnDisable() => ResetMotion();

        /// <summary>
        /// Kicks the middle spine's velocity. Example: a direction along support forward at
        /// strength 1 adds (-14, 0, 0). Strength is clamped to 0–2, and the result is capped at 45
        /// in magnitude.
        /// </summary>
        public void ReactToWeaponShot(Vector3 direction, float strength)
        {
            if (!initialized) return;
            Vector3 local = Support.InverseTransformDirection(direction);
            spineVelocities[1] += new Vector3(-local.z * 14f, 0f, local.x * 8f) * Mathf.Clamp(strength, 0f, 2f);
            spineVelocities[1] = Vector3.ClampMagnitude(spineVelocities[1], 45f);
        }

        private void RestorePose()
        {
            if (!initialized) return;
            // Every later change in Present is additive to the current pose, so it must start from
            // rest each frame.
            for (int i = 0; i < bones.Length; i++) bones[i].SetLocalPositionAndRotation(restPositions[i], restRotations[i]);
            Body.SetLocalPositionAndRotation(bodyPosition, bodyRotation);
            Body.localScale = bodyScale;
        }

        public void Present(float time, float dt, float pushPhase, float pushPeriod, float speed, float turn, bool pushing, bool grounded, bool braking, float charge, float recovery, float airTime, bool flipping, Vector3 surfaceNormal, bool shuvit = false, float trickProgress = -1f, float roadBodyOffset = 0f, Vector3 roadBodyAngles = default)
        {
            // Validation happens lazily here, so no separate setup call is needed.
            if (!enabled || !Initialize()) return;
            RestorePose();
            groundNormal = surfaceNormal.normalized;
            // A 0.05 s cap keeps a frame hitch from overshooting the springs; dt 0 freezes them.
            dt = Mathf.Clamp(dt, 0f, 0.05f);
            // Frame-rate independent smoothing factor: at dt = 1/60 it is about 0.18 per frame.
            float blend = 1f - Mathf.Exp(-12f * dt);
            // Turn only reaches full strength at speed 2 or more; at speed 1 it is halved.
            steering = Mathf.SmoothDamp(steering, turn * Mathf.Clamp01(speed / 2f), ref steerVelocity, 0.16f, float.PositiveInfinity, dt);
            tailSteering = Mathf.Lerp(tailSteering, steering, 1f - Mathf.Exp(-5f * dt));

            // Pushing, braking and turning immediately set the natural posture.  The spring chain
            // then follows through from the hips along the back to the head.
            float speedChange = Mathf.Clamp(speed - lastSpeed, -1f, 1f);
            float rawAcceleration = dt > 0.0001f ? Mathf.Clamp(speedChange / dt, -8f, 8f) : 0f;
            // A speed gain pushes the lower spine's pitch velocity negative, and a loss pushes it
            // positive, before the spring chain settles it.
            spineVelocities[0].x -= speedChange * 8f;
            acceleration = Mathf.Lerp(acceleration, rawAcceleration, blend);
            lastSpeed = speed;
            brakeWeight = Mathf.Lerp(brakeWeight, grounded && braking ? 1f : 0f, blend);
            crouch = Mathf.Lerp(crouch, charge, blend);
            // Reaches full air weight in about 1/12 s.
            airWeight = Mathf.MoveTowards(airWeight, grounded ? 0f : 1f, dt * 12f);

            // Touchdown collapses until the feet settle, then returns through a crisp ground recovery.
            if (grounded && !wasGrounded)
            {
                landingWeight = 1f;
                spineVelocities[0].x += 16f;
            }
            // The landing impulse decays from 1 to 0 in about 0.22 s.
            landingWeight = Mathf.MoveTowards(landingWeight, 0f, dt * 4.5f);
            wasGrounded = grounded;

            // While pushing on the ground, the phase is driven entirely by the caller's pushPhase.
            if (pushing && grounded)
            {
                phase = pushPhase;
                pushWeight = Mathf.MoveTowards(pushWeight, 1f, dt * 10f);
            }
            else if (grounded && !braking && charge < 0.05f && wasPushing && phase < 0.999f)
            {
                // Release completes the current contact touch from its true phase; a new stroke starts
                // automatically from the preload only on a later held input.
                phase = pushPhase > 0f ? pushPhase : 1f;
            }
            else pushWeight = Mathf.MoveTowards(pushWeight, 0f, dt * 9f);
            // A finished cycle with no held input ends the stroke and fades the push weight.
            if (phase >= 0.999f && !pushing)
            {
                wasPushing = false;
                pushWeight = Mathf.MoveTowards(pushWeight, 0f, dt * 9f);
            }
            if (pushing) wasPushing = true;
            // Leaving the ground, braking or charging cancels any pending release completion.
            if (!grounded || braking || charge > 0.05f) wasPushing = false;
            // The push pose vanishes as the rig leaves the ground.
            float push = pushWeight * (1f - airWeight);
            // strokeEnd is fixed at cycle start, or when the phase wraps, so it cannot jump
            // mid-contact. Example: travel 0.32, speed 4 and period 0.8 give 0.32 / 3.2 = 0.1, so
            // strokeEnd is 0.28. Speeds below 1.1 count as 1.1.
            if (phase < TouchPhase || phase < previousPhase)
                strokeEnd = TouchPhase + Mathf.Clamp(PushTravel / (Mathf.Max(1.1f, speed) * pushPeriod), 0.045f, 0.34f);
            previousPhase = phase;
            // These windows shape the pelvis weights and rear pitch; PushTarget keeps its own
            // narrower toe and recovery windows.
            float toeEnd = strokeEnd + 0.20f, recoveryEnd = toeEnd + 0.20f;
            float descend = Pulse(phase, 0f, 0.14f, strokeEnd + 0.03f, recoveryEnd) * push;
            float contact = Pulse(phase, 0.07f, TouchPhase, strokeEnd, toeEnd) * push;
            // Rises through the stroke and falls only after toe-off, so the body stays loaded
            // while the paw recovers.
            float load = Ease(Mathf.InverseLerp(TouchPhase, strokeEnd, phase)) * (1f - Ease(Mathf.InverseLerp(toeEnd, recoveryEnd, phase))) * push;
            float compression = descend * (1f - load * 0.1f);
            // Compression is prepared before touchdown and held through the whole support phase.
            float preload = Pulse(phase, 0f, 0.07f, 0.09f, TouchPhase) * push;
            float breath = Mathf.Sin(time * 2.25f) * 0.003f;
            // Whichever is larger wins: the landing collapse or the caller's recovery, which
            // reaches full at 0.22.
            float recover = Mathf.Max(landingWeight, Mathf.Clamp01(recovery / 0.22f));
            // Steering is reduced by up to 65% while the haunches descend for the push.
            float directedSteering = steering * (1f - descend * 0.65f);
            // Without explicit trick progress, the flip is timed by air time, complete at 0.58 s.
            float flipProgress = trickProgress >= 0f ? Mathf.Clamp01(trickProgress) : Mathf.Clamp01(airTime / 0.58f);
            float shuvitOpen = !grounded && flipping ? shuvit ? Pulse(flipProgress, 0f, 0.16f, 0.68f, 1f) : Mathf.Sin(flipProgress * Mathf.PI) : 0f;
            float shuvitCarry = shuvit && !grounded && flipping ? Mathf.Sin(flipProgress * Mathf.PI) : 0f;
            // Offsets in support space: x is sideways, y is height, z is forward.
            Vector3 pelvisOffset = new Vector3(directedSteering * WeightShift - preload * 0.025f + contact * 0.025f,
                breath - crouch * CrouchDepth - compression * PushCompression - recover * 0.045f - brakeWeight * 0.065f + roadBodyOffset,
                load * 0.045f - preload * 0.018f - brakeWeight * 0.025f);
            // TransformVector converts the support-space offset to world while keeping Support's
            // scale.
            Pelvis.position += Support.TransformVector(pelvisOffset);
            Vector3 pelvisAngles = new Vector3(acceleration * 0.2f - compression * 8f + load * 9f - brakeWeight * 4f,
                steering * 2f - contact * 4f + load * 5f - shuvitCarry * 7f,
                -directedSteering * BodyLean + preload * 4f - (contact - load * 0.25f) * PushRoll - shuvitCarry * 3f) + roadBodyAngles;
            Rotate(Pelvis, pelvisAngles);
            // Crouch, not raw charge, drives the spring chain.
            FollowBody(pelvisAngles, compression, crouch, dt);
            // Idle head drift fades out fully by speed 1.
            float neutralGaze = Mathf.Sin(time * 0.72f) * 2f * (1f - Mathf.Clamp01(speed));
            Rotate(Head, new Vector3(-crouch * 5f - airWeight * 5f + Mathf.Sin(time * 1.8f) * 0.7f,
                steering * 13f + neutralGaze + shuvitCarry * 5f, 0f));

            // Applied after the spine and head are posed and before the legs are fitted, so the
            // feet are fitted from the raised body.
            Pelvis.position += Support.up * shuvitOpen * 0.1f;

            float pushEnd = strokeEnd + 0.08f;
            // Piecewise pitch of the pushing upper leg: it reaches back before touch, swings
            // forward through the stroke, holds, then swings back and returns to zero.
            float rawRearPitch = phase < TouchPhase ? -14f * Ease(phase / 0.09f) :
                phase < strokeEnd ? Mathf.Lerp(-14f, 10f, Ease(Mathf.InverseLerp(TouchPhase, strokeEnd, phase))) :
                phase < pushEnd ? 10f : phase < toeEnd ? Mathf.Lerp(10f, -16f, Ease(Mathf.InverseLerp(pushEnd, toeEnd, phase))) :
                Mathf.Lerp(-16f, 0f, Ease(Mathf.InverseLerp(toeEnd, recoveryEnd, phase)));
            float rearPitch = rawRearPitch * push;
            Rotate(Paws[3].Upper, new Vector3(rearPitch, 0f, -descend * 5f));
            for (int i = 0; i < Paws.Length; i++)
            {
                Paw paw = Paws[i];
                // Each paw starts from its rest contact in support space; only paw 3 is moved
                // along the push path.
                Vector3 anchor = Support.InverseTransformPoint(paw.Contact.position);
                float orientPitch = 0f, curl = 0f, roadContact = 0f;
                if (i == 3)
                {
                    Vector3 pushTarget = PushTarget(anchor, phase, strokeEnd, out orientPitch, out curl);
                    anchor = Vector3.Lerp(anchor, pushTarget, push);
                    orientPitch *= push;
                    curl *= push;
                    roadContact = Pulse(phase, 0.09f, TouchPhase, pushEnd, toeEnd) * push;
                    // Braking plants the pushing paw 8 cm rearward on the road at push width.
                    if (brakeWeight > 0f)
                    {
                        float z = anchor.z - 0.08f;
                        Vector3 settled = new Vector3(PushWidth, GroundAnkleHeight(PushWidth, z), z);
                        anchor = Vector3.Lerp(anchor, settled, brakeWeight);
                        roadContact = Mathf.Max(roadContact, brakeWeight);
                    }
                }
                anchor.y += shuvitOpen * 0.16f;
                anchor.z += (i < 2 ? -0.04f : 0.035f) * shuvitOpen;
                // The toe curls, and at road contact the whole paw rotates to the road tilt, then releases.
                paw.Toe.localRotation = Quaternion.AngleAxis(curl, paw.ToeCurlAxis) * paw.Toe.localRotation;
                // Tilts the paw to the road only as far as it is in contact.
                Quaternion roadLayout = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(Support.up, groundNormal), roadContact);
                Quaternion target = roadLayout * Support.rotation * Quaternion.Euler(orientPitch, 0f, 0f) * paw.RestRotation;
                // The pad has its own measured thickness and follows the road distance-for-distance.
                float slopeCompensation = Mathf.Max(0.5f, Vector3.Dot(Support.up, groundNormal));
                // Raises the anchor by how much the tilted sole reaches lower than at rest.
                anchor.y += (SoleHeight(paw, target, groundNormal) - paw.SoleHeight) * roadContact / slopeCompensation;
                // Front legs bend toward -forward and rear legs toward forward.
                Fit(paw, Support.TransformPoint(anchor), i < 2 ? -Support.forward : Support.forward);
                // Set after Fit, because fitting the upper bones moves the ankle's inherited
                // rotation.
                paw.Ankle.rotation = target;
            }

            // Each pass aims bone i at bone i + 1, so the last bone is never rotated here.
            for (int i = 0; i + 1 < Tail.Length; i++)
            {
                float sway = Mathf.Sin(time * 2.6f - i * 0.55f) * 0.04f;
                // Only the first link is driven; each later one chases the previous link's angles,
                // delaying the swing down the tail.
                Vector3 tailTarget = i == 0 ? new Vector3(compression * 10f, -tailSteering * 12f + pelvisAngles.z * 0.55f, 0f) : tailAngles[i - 1];
                // Frequency falls by one per link, and unlike FollowBody it is used directly, not
                // multiplied by 2π.
                StepSpring(ref tailAngles[i], ref tailVelocities[i], tailTarget, 11f - i, 0.58f, 20f, dt);
                // Support-space aim direction: mostly rearward, rising further along the tail and
                // with braking or a shuvit.
                Vector3 worldFlex = Support.TransformDirection(new Vector3(tailAngles[i].y * 0.025f + sway, 0.12f + i * 0.13f + tailAngles[i].x * 0.022f + brakeWeight * 0.18f + shuvitOpen * 0.25f, -1f));
                Tail[i].rotation = Quaternion.FromToRotation(Tail[i + 1].position - Tail[i].position, worldFlex) * Tail[i].rotation;
            }

            // A brief ear flick once every 7 seconds, between 3 and 3.34 s into each cycle.
            float attention = Pulse(Mathf.Repeat(time, 7f), 3f, 3.1f, 3.14f, 3.34f);
            if (LeftEar != null) Rotate(LeftEar, new Vector3(0f, attention * 8f, attention * 5f));
            if (RightEar != null) Rotate(RightEar, new Vector3(0f, -attention * 4f, -attention * 3f));
        }

        /// <summary>
        /// Drives the lower spine from the pelvis angles, then lets each link and the head chase
        /// the one before.
        /// </summary>
        private void FollowBody(Vector3 pelvisAngles, float compression, float charge, float dt)
        {
            Vector3 drive = pelvisAngles * 0.65f + new Vector3(compression * 2f + charge * 3f, steering * 2f, 0f);
            float freq = FollowFrequency * Mathf.PI * 2f;
            // Substeps at about 120 Hz: dt = 0.05 gives 6 steps of 1/120 s.
            int steps = Mathf.Max(1, Mathf.CeilToInt(dt * 120f));
            float step = dt / steps;
            for (int n = 0; n < steps; n++)
            {
                StepSpring(ref spineAngles[0], ref spineVelocities[0], drive, freq, FollowDamping, 20f, step);
                for (int i = 1; i < spineAngles.Length; i++) StepSpring(ref spineAngles[i], ref spineVelocities[i], spineAngles[i - 1] * 0.9f, freq * 0.88f, FollowDamping + 0.06f, 20f, step);
                StepSpring(ref headAngles, ref headVelocity, spineAngles[2] * 0.45f, freq * 0.8f, 0.7f, 12f, step);
            }
            for (int i = 0; i < Spine.Length; i++)
                Rotate(Spine[i], spineAngles[i] - (i == 0 ? pelvisAngles : spineAngles[i - 1]));
            Rotate(Head, headAngles - spineAngles[2]);
        }

        /// <summary>
        /// Damped spring toward target with natural frequency in radians per second and a damping
        /// ratio.
        /// </summary>
        private static void StepSpring(ref Vector3 angles, ref Vector3 velocity, Vector3 target, float frequency, float damping, float limit, float dt)
        {
            // Semi-implicit Euler is stable for this small clamped second-order follow.
            velocity += ((target - angles) * (frequency * frequency) - velocity * (2f * damping * frequency)) * dt;
            angles += velocity * dt;
            // Within the limit nothing else is needed.
            if (angles.sqrMagnitude <= limit * limit) return;
            angles = Vector3.ClampMagnitude(angles, limit);
            Vector3 normal = angles.normalized;
            // At the limit, only outward velocity is removed, so the spring can still return.
            velocity -= normal * Mathf.Max(0f, Vector3.Dot(velocity, normal));
        }
        // Local push path picks up from the rest contact and travels rearwards to the real toe-off.
        private Vector3 PushTarget(Vector3 rest, float t, float strokeEnd, out float pitch, out float curl)
        {
            // Reach forward to the landing point, then pull back to toe-off.
            float landing = rest.z + PushTravel * 0.44f;
            // Sits 3.5 cm above rest height, at the forward landing z.
            Vector3 preload = new Vector3(PushWidth, rest.y + 0.035f, landing);
            Vector3 contact = new Vector3(PushWidth, GroundAnkleHeight(PushWidth, landing), landing);
            // Toe-off lies exactly PushTravel behind contact, dropped to the road height there.
            Vector3 toeOff = contact + Vector3.back * PushTravel;
            toeOff.y = GroundAnkleHeight(toeOff.x, toeOff.z);
            Vector3 recovery = toeOff + new Vector3(0.01f, 0.045f, -0.025f);
            // Recovery passes beside and slightly ahead of rest, raised by RecoveryLift.
            Vector3 restart = new Vector3(PushWidth + 0.015f, rest.y + RecoveryLift, rest.z + 0.045f);
            pitch = curl = 0f;
            // Segments by phase: reach and lift, set down, stroke back, toe-off, arc over, return
            // to rest.
            if (t < 0.09f)
            {
                float tt = Ease(t / 0.09f);
                pitch = tt * 14f;
                return Arc(rest, preload, tt, 0.025f);
            }
            if (t < TouchPhase) { float tt = Ease(Mathf.InverseLerp(0.09f, TouchPhase, t)); pitch = (1f - tt) * 14f; return Vector3.Lerp(preload, contact, tt); }
            // Linear in phase, so the paw slides at constant speed; pitch rises only in the last
            // 35% of the stroke.
            if (t < strokeEnd) { float tt = Mathf.InverseLerp(TouchPhase, strokeEnd, t); pitch = 28f * Ease(Mathf.InverseLerp(0.65f, 1f, tt)); return Vector3.Lerp(contact, toeOff, tt); }
            float toeEnd = strokeEnd + 0.08f, recoveryEnd = strokeEnd + 0.2f;
            if (t < toeEnd) { float tt = Ease(Mathf.InverseLerp(strokeEnd, toeEnd, t)); pitch = Mathf.Lerp(28f, FollowThroughPitch, tt); curl = ToeCurl * tt * tt; return Vector3.Lerp(toeOff, recovery, tt); }
            if (t < recoveryEnd) { float tt = Ease(Mathf.InverseLerp(toeEnd, recoveryEnd, t)); pitch = Mathf.Lerp(FollowThroughPitch, 24f, Ease(Mathf.InverseLerp(0.35f, 1f, tt))); curl = ToeCurl; return Arc(recovery, restart, tt, 0.025f); }
            if (t < recoveryEnd + 0.2f) { float tt = Ease((t - recoveryEnd) / 0.2f); pitch = 24f * (1f - tt); curl = ToeCurl * (1f - tt); return Vector3.Lerp(restart, rest, tt); }
            // Beyond recoveryEnd + 0.2 the paw stays at rest.
            return rest;
        }
        /// <summary>
        /// Linear blend plus a sine bump that peaks at height halfway.
        /// </summary>
        private static Vector3 Arc(Vector3 from, Vector3 to, float t, float height) => Vector3.Lerp(from, to, t) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * height);
        /// <summary>
        /// Clamped smoothstep: 0.25 gives about 0.156, and 0.5 gives 0.5.
        /// </summary>
        private static float Ease(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }
        /// <summary>
        /// Ramps up from start to up, holds at 1, then ramps down from down to end. Example:
        /// Pulse(0.5, 0, 0.1, 0.8, 1) is 1.
        /// </summary>
        private static float Pulse(float t, float start, float up, float down, float end) => Ease(Mathf.InverseLerp(start, up, t)) * (1f - Ease(Mathf.InverseLerp(down, end, t)));
        /// <summary>
        /// Solves the road plane n·p = d for y at support-space x and z, so the sole lands on the
        /// road.
        /// </summary>
        private float GroundAnkleHeight(float x, float z)
        {
            Vector3 n = Support.InverseTransformDirection(groundNormal);
            // Distance of this object's origin from Support along the road normal.
            float plane = Vector3.Dot(groundNormal, transform.position - Support.position);
            // The n.y floor at 0.5 limits how tall steep slopes can make the result.
            return (plane + GroundHeight + Paws[3].SoleHeight - n.x * x - n.z * z) / Mathf.Max(0.5f, n.y);
        }
        private static float SoleHeight(Paw paw, Quaternion rotation, Vector3 normal)
        {
            float least = float.MaxValue;
            // Rotation added on top of the ankle's current one, applied to every sole point about
            // the ankle.
            Quaternion extra = rotation * Quaternion.Inverse(paw.Ankle.rotation);
            if (paw.SoleSupports != null)
                foreach (RaccoonRig.SoleSupport e in paw.SoleSupports)
                    if (e.bone != null && e.localPoints != null)
                        foreach (Vector3 p in e.localPoints) least = Mathf.Min(least, Vector3.Dot(normal, extra * (e.bone.TransformPoint(p) - paw.Ankle.position)));
            // Keeps 2 mm of clearance below the lowest point; without sole points it falls back to
            // 0.058.
            return least < float.MaxValue ? 0.002f - least : 0.058f;
        }
        /// <summary>
        /// Angles are Euler degrees in Support's frame, pre-multiplied onto the bone's current
        /// world rotation.
        /// </summary>
        private void Rotate(Transform bone, Vector3 angles) => bone.rotation = Support.rotation * Quaternion.Euler(angles) * Quaternion.Inverse(Support.rotation) * bone.rotation;

        /// <summary>Analytic two-bone fit; the bend hint chooses the side the knee bends toward.</summary>
        private static void Fit(Paw paw, Vector3 target, Vector3 bendHint)
        {
            Vector3 root = paw.Middle.position;
            // Despite the names, these are the Middle→Lower and Lower→Ankle lengths; Upper is not
            // moved by Fit.
            float upper = Vector3.Distance(root, paw.Lower.position);
            float lower = Vector3.Distance(paw.Lower.position, paw.Ankle.position);
            Vector3 toTarget = target - root;
            // The target is clamped between the folded and the 95.5% straightened length, so the
            // knee never locks or inverts.
            float reach = Mathf.Clamp(toTarget.magnitude,
                Mathf.Abs(upper - lower) + 0.002f,
                (upper + lower) * 0.955f);
            Vector3 direction = toTarget.normalized;
            target = root + direction * reach;
            Vector3 bendDirection = Vector3.ProjectOnPlane(bendHint, direction).normalized;
            // Law of cosines: with bone lengths 0.2 and 0.2 and a reach of 0.3, along is 0.15 and
            // across is about 0.132.
            float along = (upper * upper - lower * lower + reach * reach) / (2f * reach);
            float across = Mathf.Sqrt(Mathf.Max(0f, upper * upper - along * along));
            Vector3 knee = root + direction * along + bendDirection * across;
            // First swing the upper segment onto the knee, then aim the lower segment at the
            // target.
            paw.Middle.rotation = Quaternion.FromToRotation(paw.Lower.position - root, knee - root) * paw.Middle.rotation;
            paw.Lower.rotation = Quaternion.FromToRotation(paw.Ankle.position - paw.Lower.position, target - paw.Lower.position) * paw.Lower.rotation;
        }
    }
}
