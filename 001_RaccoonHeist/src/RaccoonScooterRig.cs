/*
 * Poses a raccoon riding a scooter directly on its transforms each frame. Initialize checks the
 * bindings, snapshots the local pose of every transform under Body, and records per-limb contact
 * data. Present restores that snapshot and smooths its inputs into persistent state such as
 * steering, push weight, crouch, brake, air and landing, plus a push phase clock. It then offsets
 * the pelvis, spine and head, and runs a damped follower. Each limb gets a two-bone fit to its
 * contact, with the right rear paw blended onto a push path and lifted clear of the road. Present
 * does nothing until Initialize succeeds, and ResetMotion clears the smoothed state.
 */
using System;
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>
    /// Direct scooter riding pose. The front paws hold the grips and the rear paws stand on the deck,
    /// while the right rear foot pushes: it prepares, engages the road, drives through the stroke,
    /// releases, and recovers beside the deck. A damped follower then smooths the spine and head.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RaccoonScooterRig : MonoBehaviour
    {
        public Transform Support, Body, Pelvis, Head;
        public Transform[] Spine, Tail;
        [Serializable] public sealed class Limb
        {
            public Transform Middle, Lower, Ankle, Toe, Contact;
            /// <summary>
            /// Read only by ClearRoad, which tests each support's localPoints through its bone;
            /// null entries are skipped.
            /// </summary>
            public RaccoonRig.SoleSupport[] SoleSupports;
            /// <summary>Ankle rotation relative to the contact transform.</summary>
            [HideInInspector] public Quaternion ContactRotation;
            /// <summary>Authored middle-to-lower bone direction, stored in the support's local frame.</summary>
            [HideInInspector] public Vector3 Bend;
            /// <summary>The support's right axis expressed in the toe parent's local space.</summary>
            [HideInInspector] public Vector3 ToeAxis;
        }
        [Tooltip("Front left/right gripping paws, then rear left/right deck paws. Right rear pushes.")]
        public Limb[] Limbs;
        [Header("Whole-body balance")]
        [Range(0f, .1f)] public float PushCompression = .065f;
        [Range(0f, 15f)] public float PushRoll = 7f;
        [Range(0f, 10f)] public float TurnLean = 5f;
        [Range(1f, 4f)] public float FollowFrequency = 2.6f;
        [Range(.4f, 1f)] public float FollowDamping = .65f;
        [Header("Right rear push")]
        public float GroundAnkleHeight = .057f;
        [Range(.12f, .25f)] public float PushWidth = .17f;
        [Range(.16f, .32f)] public float PushTravel = .25f;

        /// <summary>
        /// Every transform under Body, inactive ones and Body itself included, index-aligned with
        /// positions and rotations.
        /// </summary>
        Transform[] bones;
        Vector3[] positions;
        Quaternion[] rotations;
        Vector3 bodyScale;
        Vector3 follow, followVelocity;
        /// <summary>
        /// phaseClock is the push phase in 0..1; it keeps advancing after pushing stops so a
        /// started stroke can finish.
        /// </summary>
        float steering, pushWeight, crouch, brake, airborne, landing, phaseClock;
        bool initialized, wasGrounded;

        public bool Initialize()
        {
            if (initialized) return true;
            if (Support == null || Body == null || Pelvis == null || Head == null || Spine == null || Spine.Length != 3 ||
                Tail == null || Tail.Length < 2 || Limbs == null || Limbs.Length != 4) return InvalidBindings();
            foreach (var bone in Spine) if (bone == null) return InvalidBindings();
            foreach (var bone in Tail) if (bone == null) return InvalidBindings();
            // Each limb needs all five transforms; SoleSupports may be absent.
            foreach (var limb in Limbs) if (limb == null || limb.Middle == null || limb.Lower == null ||
                                            limb.Ankle == null || limb.Toe == null || limb.Contact == null)
                                         return InvalidBindings();
            bones = Body.GetComponentsInChildren<Transform>(true);
            positions = new Vector3[bones.Length]; rotations = new Quaternion[bones.Length];
            for (var i = 0; i < bones.Length; i++)
            {
                positions[i] = bones[i].localPosition;
                rotations[i] = bones[i].localRotation;
            }
            bodyScale = Body.localScale;
            foreach (var limb in Limbs)
            {
                limb.ContactRotation = Quaternion.Inverse(limb.Contact.rotation) * limb.Ankle.rotation;
                // Kept in Support's frame so the knee hint turns with the scooter.
                limb.Bend = Support.InverseTransformDirection(limb.Lower.position - limb.Middle.position);
                // In the toe parent's space, so curl can be applied as a local rotation about the
                // support's right axis.
                limb.ToeAxis = limb.Toe.parent.InverseTransformDirection(Support.right).normalized;
            }
            initialized = true;
            // Runs after initialized is set, otherwise RestorePose inside it would return early.
            ResetMotion();
            return true;
        }

        bool InvalidBindings()
        {
            Debug.LogError("RaccoonScooterRig requires a native riding stance, support, spine, head, tail and four complete limb/contact bindings.", this);
            // Disables the component but keeps no failure flag, so a later Initialize call checks
            // the bindings again.
            enabled = false;
            return false;
        }

        public void ResetMotion()
        {
            // wasGrounded starts true so the first grounded frame is not read as a landing.
            steering = pushWeight = crouch = brake = airborne = landing = phaseClock = 0f;
            follow = followVelocity = Vector3.zero;
            wasGrounded = true;
            RestorePose();
        }

        void RestorePose()
        {
            if (!initialized) return;
            for (var i = 0; i < bones.Length; i++)
                bones[i].SetLocalPositionAndRotation(positions[i], rotations[i]);
            Body.localScale = bodyScale;
        }

        public void Present(float time, float dt, float phase, float pushPeriod, float speed,
                            float steer, bool pushing, bool grounded, bool braking, float charge,
                            float recovery, float airTime, bool tailwhip, float trickProgress,
                            Vector3 groundNormal)
        {
            if (!initialized) return;
            RestorePose();
            // Caps dt at 0.05 so a hitch cannot jump the smoothing; smoothing is frame-rate
            // independent, e.g. dt 1/60 gives 1 - e^-0.233 ≈ 0.21.
            dt = Mathf.Clamp(dt, 0f, .05f);
            var smoothing = 1f - Mathf.Exp(-dt * 14f);
            steering = Mathf.Lerp(steering, steer, smoothing);
            // While actively pushing the caller's phase is used; otherwise the clock advances by
            // dt / pushPeriod, with the period at least 0.3, capped at 1 (pushPeriod 0.6 at dt
            // 0.02 adds 0.033), and only while pushWeight is above zero.
            if (pushing && grounded && !braking) phaseClock = phase;
            else if (pushWeight > 0f) phaseClock = Mathf.Min(1f, phaseClock + dt / Mathf.Max(.3f, pushPeriod));
            phase = phaseClock;
            // Ramps at 10 per second, a full fade in 0.1 s; the target is 1 while grounded, not
            // braking, and either pushing or mid-stroke.
            pushWeight = Mathf.MoveTowards(pushWeight, grounded && !braking && (pushing || (phase > 0f && phase < .999f)) ? 1f : 0f, dt * 10f);
            crouch = Mathf.Lerp(crouch, grounded ? Mathf.Clamp01(charge) : 0f, smoothing);
            brake = Mathf.Lerp(brake, braking ? Mathf.Clamp01(speed / 2f) : 0f, smoothing);
            airborne = Mathf.MoveTowards(airborne, grounded ? 0f : 1f, dt * 12f);
            // Set to 1 on the touchdown edge and decays at 5 per second, so the dip lasts 0.2 s.
            if (grounded && !wasGrounded) landing = 1f;
            wasGrounded = grounded;
            landing = Mathf.MoveTowards(landing, 0f, dt * 5f);
            // recovery of 0.22 or more saturates settle.
            var settle = Mathf.Max(landing, Mathf.Clamp01(recovery / .22f));
            // Phase envelopes: drivePulse rises 0.04–0.18, holds to 0.48 and is gone by 0.72;
            // drive ramps 0.18–0.5 inside it; brakePulse is a short bump over 0–0.18.
            var drivePulse = Pulse(phase, .04f, .18f, .48f, .72f) * pushWeight;
            var drive = Ease(Mathf.InverseLerp(.18f, .5f, phase)) * drivePulse;
            var brakePulse = Pulse(phase, 0f, .07f, .09f, .18f) * pushWeight;
            // With tailwhip the trick progress shapes the lift; otherwise a sine arc peaks at 0.3
            // when airTime is 0.31.
            var trickAir = airborne * (tailwhip ? Pulse(trickProgress, 0f, .13f, .76f, 1f) : Mathf.Sin(Mathf.Clamp01(airTime / .62f) * Mathf.PI) * .3f);
            // Offsets in Support's local axes in metres: push shifts the hips sideways and down,
            // crouch, landing and brake lower them, and trick air raises them.
            Pelvis.position += Support.TransformVector(new Vector3(drivePulse * .022f - brakePulse * .013f + steering * .012f,
                -drivePulse * PushCompression - crouch * .045f - settle * .03f - brake * .018f + trickAir * .035f + Mathf.Sin(time * 2.2f) * .002f,
                drive * .018f - brake * .015f));
            var bodyAngles = new Vector3(drivePulse * 4f - drive * 2f + crouch * 3f - brake * 3f,
                                         steering * 3f - drivePulse * 2f,
                                         -drivePulse * PushRoll - steering * TurnLean + brakePulse * 2f);
            Rotate(Pelvis, bodyAngles);
            // Runs after the pelvis turn; FollowBody then counter-rotates the spine so the upper
            // body lags the hips.
            FollowBody(bodyAngles, dt);
            Rotate(Spine[2], new Vector3(-drivePulse * 6f - crouch * 3f, 0f, 0f));
            Rotate(Head, new Vector3(-drivePulse * 14f - crouch * 10f - settle * 8f, steering * 9f + Mathf.Sin(time * .7f) * (speed < .2f ? 1.5f : 0f), 0f));

            for (var i = 0; i < 4; i++)
            {
                var limb = Limbs[i];
                // Front limbs 0 and 1 also tip the bone above Middle forward with the push and
                // crouch.
                if (i < 2) Rotate(limb.Middle.parent, new Vector3(-drivePulse * 6f - crouch * 2f, 0f, 0f));
                var target = limb.Contact.position;
                var blendedPitch = 0f;
                var blendedCurl = 0f;
                if (i >= 2)
                {
                    // In trick air both rear paws rise up to 0.18 and spread apart.
                    target += Support.TransformVector(new Vector3(i == 2 ? -trickAir * .03f : trickAir * .045f, trickAir * .18f, -trickAir * .035f));
                    if (i == 3 && pushWeight > 0f)
                    {
                        var rest = Support.InverseTransformPoint(limb.Contact.position);
                        // PushTarget works in Support's local space, so the contact point is
                        // converted in and the result back out.
                        var push = PushTarget(rest, phase, groundNormal, out var pitch, out var curl);
                        // pushWeight blends from the deck stance into the push path, so turning the push
                        // on or off causes no pop.
                        target = Vector3.Lerp(target, Support.TransformPoint(push), pushWeight);
                        blendedPitch = pitch * pushWeight;
                        blendedCurl = curl * pushWeight;
                    }
                }
                Fit(limb, target, Support.TransformDirection(limb.Bend));
                // The ankle is rebuilt from the contact's current rotation and the stored offset,
                // then pitched about the support's right axis.
                limb.Ankle.rotation = Quaternion.AngleAxis(blendedPitch, Support.right) * limb.Contact.rotation * limb.ContactRotation;
                // The toe was reset to its snapshot, so curl is measured from rest.
                limb.Toe.localRotation = Quaternion.AngleAxis(blendedCurl, limb.ToeAxis) * limb.Toe.localRotation;
                // Only the pushing paw while grounded is checked against the road.
                if (i == 3 && pushWeight > 0f && grounded) ClearRoad(limb, groundNormal);
            }
            for (var i = 0; i < Tail.Length; i++)
                Rotate(Tail[i], new Vector3(-drive * 1.1f + trickAir * 2f, -follow.y * .2f - steering * 2f + Mathf.Sin(time * 2.5f - i * .55f) * .7f, -follow.z * .2f));
        }

        void ClearRoad(Limb limb, Vector3 normal)
        {
            // Finds the lowest sole point's signed height along the normal above a plane through
            // the rig root; with no points it stays at MaxValue and the method returns.
            var lowest = float.MaxValue;
            if (limb.SoleSupports != null)
                foreach (var support in limb.SoleSupports)
                    if (support.bone != null && support.localPoints != null)
                        foreach (var point in support.localPoints)
                            lowest = Mathf.Min(lowest, Vector3.Dot(normal, support.bone.TransformPoint(point) - transform.position));
            // Anything at least 2 mm above the plane is left alone.
            if (lowest >= .002f) return;
            var before = limb.Ankle.rotation;
            // Lifts the ankle by the shortfall, capped at 0.15; lowest -0.01 gives a 0.012 lift.
            // The ankle rotation is put back because refitting the leg turns it.
            Fit(limb, limb.Ankle.position + normal * Mathf.Min(.15f, .002f - lowest),
                Support.TransformDirection(limb.Bend));
            limb.Ankle.rotation = before;
        }

        void FollowBody(Vector3 hips, float dt)
        {
            var frequency = FollowFrequency * Mathf.PI * 2f;
            // Substeps at about 120 Hz for stability; dt 0.05 gives 6 steps.
            var steps = Mathf.Max(1, Mathf.CeilToInt(dt * 120f));
            var stepDt = dt / steps;
            for (var i = 0; i < steps; i++)
            {
                // Damped second-order follower toward a fraction of the hip angles.
                followVelocity += ((hips * .55f - follow) * (frequency * frequency) -
                                   followVelocity * (2f * FollowDamping * frequency)) * stepDt;
                follow += followVelocity * stepDt;
                // Caps the follower at 12 degrees of total angle.
                follow = Vector3.ClampMagnitude(follow, 12f);
            }
            // The three spine bones share follow minus hips, so together they roughly undo the
            // pelvis turn and leave the chest at the lagging follow angles.
            for (var i = 0; i < Spine.Length; i++) Rotate(Spine[i], (follow - hips) / Spine.Length);
            // The head counter-turns against 0.6 of the follower to stay steadier.
            Rotate(Head, -follow * .6f);
        }

        Vector3 PushTarget(Vector3 rest, float t, Vector3 normal, out float pitch, out float curl)
        {
            // Builds the stroke's key points: ready above and behind rest, engage on the road, end
            // PushTravel further back, release slightly lifted, and reach forward above rest.
            var height = rest.y + .025f;
            var back = rest.z + PushTravel * .35f;
            var ready = new Vector3(PushWidth, height, back);
            var localNormal = Support.InverseTransformDirection(normal);
            // Signed distance from Support to the road plane through the rig root, measured along
            // the normal.
            var distance = Vector3.Dot(normal, transform.position - Support.position);
            var engage = new Vector3(PushWidth, 0f, back);
            // Solves the plane equation for y in Support's frame so the ankle sits
            // GroundAnkleHeight above the road. localNormal.y is floored at 0.5, so the division
            // stays bounded on steep normals. On flat ground y is distance + GroundAnkleHeight.
            engage.y = (distance + GroundAnkleHeight - localNormal.x * engage.x - localNormal.z * engage.z) / Mathf.Max(.5f, localNormal.y);
            var end = engage + Vector3.back * PushTravel;
            end.y = (distance + GroundAnkleHeight - localNormal.x * end.x - localNormal.z * end.z) / Mathf.Max(.5f, localNormal.y);
            var release = end + new Vector3(.005f, .04f, -.015f);
            var reach = new Vector3(PushWidth, rest.y + .075f, rest.z + .025f);
            pitch = curl = 0f;
            // Phase segments: 0–0.09 arcs to ready, 0.09–0.18 plants, 0.18–0.5 strokes, 0.5–0.59
            // releases, 0.59–0.75 arcs to reach, then settles to rest by 0.95.
            if (t < .09f) return Arc(rest, ready, Ease(t / .09f), .025f);
            if (t < .18f) return Vector3.Lerp(ready, engage, Ease((t - .09f) / .09f));
            if (t < .5f)
            {
                var s = (t - .18f) / .32f;
                // Pitch the ankle up over the last part of the stroke.
                pitch = 24f * Ease((s - .65f) / .35f);
                return Vector3.Lerp(engage, end, s);
            }
            if (t < .59f)
            {
                var s = Ease((t - .5f) / .09f);
                // Release continues the pitch from 24 to 72 degrees while the toe curls to 28.
                pitch = Mathf.Lerp(24f, 72f, s);
                curl = s * 28f;
                return Vector3.Lerp(end, release, s);
            }
            if (t < .75f)
            {
                var s = Ease((t - .59f) / .16f);
                pitch = Mathf.Lerp(72f, 18f, s); curl = 28f;
                return Arc(release, reach, s, .025f);
            }
            var settle = Ease((t - .75f) / .2f);
            pitch = 18f * (1f - settle); curl = 28f * (1f - settle);
            // Beyond 0.95 Ease clamps to 1, so the foot holds at rest with no pitch or curl.
            return Vector3.Lerp(reach, rest, settle);
        }

        /// <summary>Two-bone leg solve: bends the middle joint toward the hint and aims the lower bone at the target.</summary>
        static void Fit(Limb limb, Vector3 target, Vector3 bendHint)
        {
            var top = limb.Middle.position;
            var a = Vector3.Distance(top, limb.Lower.position);
            var b = Vector3.Distance(limb.Lower.position, limb.Ankle.position);
            var delta = target - top;
            // Reach is clamped between |a - b| + 2 mm and 95.5% of a + b, so the knee never locks
            // straight, and the target is pulled onto that distance.
            var distance = Mathf.Clamp(delta.magnitude, Mathf.Abs(a - b) + .002f, (a + b) * .955f);
            var dir = delta.normalized;
            target = top + dir * distance;
            // Law of cosines: along is the knee's projection onto the hip-target line and height
            // its offset from it; a = b = 0.1 at distance 0.1 gives along 0.05 and height ≈ 0.087.
            var along = (a * a - b * b + distance * distance) / (2f * distance);
            var height = Mathf.Sqrt(Mathf.Max(0f, a * a - along * along));
            // The hint is flattened onto the plane across the line; a hint parallel to the line
            // normalizes to zero and puts the knee on the line.
            var hint = Vector3.ProjectOnPlane(bendHint, dir).normalized;
            var knee = top + dir * along + hint * height;
            // Middle is aimed first because turning it moves Lower and Ankle; Lower is then aimed
            // from its new position.
            limb.Middle.rotation = Quaternion.FromToRotation(limb.Lower.position - top, knee - top) * limb.Middle.rotation;
            limb.Lower.rotation = Quaternion.FromToRotation(limb.Ankle.position - limb.Lower.position, target - limb.Lower.position) * limb.Lower.rotation;
        }

        void Rotate(Transform bone, Vector3 angles) =>
            bone.rotation = Support.rotation * Quaternion.Euler(angles) * Quaternion.Inverse(Support.rotation) * bone.rotation;
        /// <summary>
        /// Smoothstep on a clamped input.
        /// </summary>
        static float Ease(float t) { t = Mathf.Clamp01(t); return t*t*(3f-2f*t); }
        /// <summary>
        /// Eases up from start to up, holds at 1, eases down from down to end; zero outside.
        /// </summary>
        static float Pulse(float t,float start,float up,float down,float end)=>Ease(Mathf.InverseLerp(start,up,t))*(1f-Ease(Mathf.InverseLerp(down,end,t)));
        /// <summary>
        /// Adds a sine hump of height lift along +y in whatever space a and b are given, peaking at
        /// t = 0.5.
        /// </summary>
        static Vector3 Arc(Vector3 a,Vector3 b,float t,float lift)=>Vector3.Lerp(a,b,t)+Vector3.up*(Mathf.Sin(t*Mathf.PI)*lift);
    }

}
