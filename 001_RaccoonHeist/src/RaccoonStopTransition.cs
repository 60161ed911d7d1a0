/*
 * Smooths the raccoon's pose when it stops, releases a stop or blends to a new pose, and holds the
 * four paws on the ground while a stop lasts. Each LateUpdate it copies the Animator's local bone
 * pose. When a blend is pending, it takes the difference between the last recorded pose and that
 * copy, along with the recorded velocity, and fades both out with cubic curves over the blend
 * duration. Pose history is recorded after the blend in LateUpdate, or through the pose cadence's
 * PoseApplied event under hybrid locomotion. Update puts the copied Animator pose back, so each
 * frame's offset starts from a clean pose.
 */
using System;
using UnityEngine;

namespace RaccoonHeist
{
    [DefaultExecutionOrder(200), DisallowMultipleComponent]
    public sealed class RaccoonStopTransition : MonoBehaviour
    {
        /// <summary>
        /// A stop's blend length is interpolated by speed between walkStopTime and runStopTime.
        /// releaseTime is the length of the release blend and also the time contactWeight needs to
        /// fall from 1 to 0.
        /// </summary>
        [Header("Stop response"), SerializeField, Range(0.1f, 0.4f)] private float walkStopTime = 0.18f;
        [SerializeField, Range(0.1f, 0.4f)] private float runStopTime = 0.26f;
        [SerializeField, Range(0.02f, 0.2f)] private float releaseTime = 0.08f;
        [SerializeField, Range(0.05f, 0.3f)] private float maximumPawReach = 0.18f;
        [SerializeField] private RaccoonMotor motor;
        [SerializeField] private Animator animator;
        /// <summary>
        /// Every per-bone array below is indexed in step with this array.
        /// </summary>
        [SerializeField] private Transform[] bones;
        [Serializable] public sealed class Paw
        {
            public Transform upper, middle, lower, tip;
            /// <summary>
            /// previousWorld is the tip position at the last displayed pose, and
            /// previousSampleWorld and previousVelocity come from history samples. start, velocity,
            /// localTarget, planted and lift are fixed when a stop captures contacts.
            /// </summary>
            [NonSerialized] public Vector3 previousWorld, previousSampleWorld, previousVelocity, start, velocity, localTarget;
            [NonSerialized] public Transform surface;
            [NonSerialized] public bool planted, active;
            [NonSerialized] public float lift;
            [Min(0)] public float soleHeight = 0.02f;
        }
        [SerializeField] private Paw[] paws;
        [SerializeField] private RaccoonGroundGeometry groundGeometry;
        /// <summary>
        /// Shared raycast buffer for Ground.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[16];
        private Vector3[] previousPositions, positionVelocity, positionOffset, offsetVelocity, rawPositions;
        private Quaternion[] previousRotations, rawRotations;
        private Vector3[] angularVelocity, rotationOffset, rotationVelocity;
        private float elapsed, duration, contactWeight;
        private bool pending, stopping, hasRawPose;
        /// <summary>
        /// Counts history captures up to 2. After the second capture the velocities are real
        /// differences between samples, which HasHistory requires.
        /// </summary>
        private int historyFrames;
        private Vector3 lastRootPosition;
        private RaccoonPoseCadence poseCadence;
        private float historyElapsed;
        private bool authoredStop;
        private Vector3 authoredStopDisplacement;
        public bool ActionPose { get; set; }
        public bool HasHistory => historyFrames >= 2;
        public bool IsStopping => stopping;
        private static readonly int IdleTag = Animator.StringToHash("Idle");

        private void Awake()
        { if (motor == null || animator == null || bones == null || bones.Length == 0 || paws == null || paws.Length != 4)
            { Debug.LogError("RaccoonStopTransition needs its motor, Animator, ordered bones and four paw chains.", this); enabled = false; return; }
            foreach (Transform bone in bones) if (bone == null) { Debug.LogError("RaccoonStopTransition has a missing bone.", this); enabled = false; return; }
            foreach (Paw paw in paws) if (paw == null || paw.upper == null || paw.middle == null || paw.lower == null || paw.tip == null) { Debug.LogError("RaccoonStopTransition has an incomplete paw chain.", this); enabled = false; return; }
            int count = bones.Length; previousPositions = new Vector3[count]; positionVelocity = new Vector3[count]; positionOffset = new Vector3[count]; offsetVelocity = new Vector3[count]; rawPositions = new Vector3[count];
            previousRotations = new Quaternion[count]; rawRotations = new Quaternion[count]; angularVelocity = new Vector3[count]; rotationOffset = new Vector3[count]; rotationVelocity = new Vector3[count];
            lastRootPosition = transform.position; poseCadence = GetComponent<RaccoonRig>()?.PoseCadence;
        }
        private void OnEnable() { if (poseCadence != null) poseCadence.PoseApplied += CaptureDisplayedPose; }
        /// <summary>
        /// Example: a speed of 2.8 gives InverseLerp 0.5, so the blend lasts 0.22 s with the
        /// default times. Speeds below 1.4 use walkStopTime. Without two history frames the call
        /// does nothing. contactWeight starts at 1, so the paws are pinned fully.
        /// </summary>
        public void BeginStop(float speed)
        { if (!HasHistory) return;
            authoredStop = false;
        duration = Mathf.Lerp(walkStopTime, runStopTime, Mathf.InverseLerp(1.4f, 4.2f, speed));
        elapsed = 0; pending = stopping = true; contactWeight = 1f;
        }
        public void BeginAuthoredStop(float seconds, float remainingTravel)
        { if (!HasHistory) return;
        authoredStop = true;
        // The remaining travel runs along the current planar velocity. A zero velocity normalizes
        // to zero, which means no shift.
        authoredStopDisplacement = motor.PlanarVelocity.normalized * Mathf.Max(0, remainingTravel);
        duration = seconds; elapsed = 0; pending = stopping = true; contactWeight = 1f;
        }
        /// <summary>
        /// Blends out of a held stop over releaseTime. pending is set only when history exists,
        /// because the offsets are measured from the history pose.
        /// </summary>
        public void Release() { if (!stopping) return; stopping = false; duration = releaseTime; elapsed = 0; pending = HasHistory; }
        /// <summary>
        /// Same blend over the given length, but paw contacts are dropped at once.
        /// </summary>
        public void BlendPose(float seconds) { stopping = false; contactWeight = 0; duration = seconds; elapsed = 0; pending = HasHistory; }
        private void Update() { RestorePose(); }
        /// <summary>
        /// Without this restore, a bone the Animator does not write would keep last frame's offset,
        /// and the next raw copy would compound it.
        /// </summary>
        private void RestorePose() { if (!hasRawPose) return; for (int i = 0; i < bones.Length; i++) { bones[i].localPosition = rawPositions[i]; bones[i].localRotation = rawRotations[i]; } hasRawPose = false; }
        private void LateUpdate()
        { float dt = Time.deltaTime; if (dt <= 0 || previousPositions == null) return;
            // A root jump of more than 1 m in one frame counts as a teleport. The blend is
            // cancelled and history is cleared, so no offset spans the jump.
            if ((transform.position - lastRootPosition).sqrMagnitude > 1f) { stopping = pending = false; contactWeight = 0; elapsed = duration; historyFrames = 0; }
            lastRootPosition = transform.position;
            for (int i = 0; i < bones.Length; i++) { rawPositions[i] = bones[i].localPosition; rawRotations[i] = bones[i].localRotation; }
            hasRawPose = true;
            if (ActionPose) { stopping = pending = false; contactWeight = 0; elapsed = duration; }
            if (pending)
            { for (int i = 0; i < bones.Length; i++)
              { positionOffset[i] = previousPositions[i] - rawPositions[i]; offsetVelocity[i] = Vector3.ClampMagnitude(positionVelocity[i], 1.5f);
                rotationOffset[i] = RotationVector(previousRotations[i] * Quaternion.Inverse(rawRotations[i]));
                rotationVelocity[i] = Vector3.ClampMagnitude(angularVelocity[i], 8);
              }
                // Contacts are captured only for stops, not for releases or pose blends.
                if (stopping) CaptureContacts(); pending = false;
            }
            if (elapsed < duration)
            { float u = Mathf.Clamp01(elapsed / duration), weight = (2*u-3) * u*u + 1;
              float velocityWeight = ((u-2) * u + 1) * u * duration;
                for (int i = 0; i < bones.Length; i++)
                { bones[i].localPosition += positionOffset[i] * weight + offsetVelocity[i] * velocityWeight;
                  Vector3 rotation = rotationOffset[i] * weight + rotationVelocity[i] * velocityWeight;
                  bones[i].localRotation = FromRotationVector(rotation) * bones[i].localRotation;
                }
            }
            if (motor.CombatFacing) contactWeight = 0;
            // Support needs all of these: a stop in progress, grounded, no move input (or an
            // authored stop still in the Stopping motion state), no jump preparation, a still
            // surface, and layer 0 in a state tagged Idle.
            bool support = !motor.CombatFacing && stopping && motor.IsGrounded && (!motor.HasMoveInput || authoredStop && motor.Motion == RaccoonMotor.MotionState.Stopping) && !motor.PreparingJump && motor.SurfaceVelocity.sqrMagnitude < 0.001f && animator.GetCurrentAnimatorStateInfo(0).tagHash == IdleTag;
            // While unsupported, contactWeight falls at 1/releaseTime per second; with 0.08 s it
            // goes from 1 to 0 in 0.08 s. Only the Begin methods raise it again.
            if (!support) contactWeight = Mathf.MoveTowards(contactWeight, 0, dt / Mathf.Max(0.01f, releaseTime));
            if (contactWeight > 0) ApplyContacts(Mathf.Clamp01(elapsed / Mathf.Max(0.01f, duration)));
            elapsed += dt;
            // Here history records the blended, displayed pose. Under an active cadence,
            // CaptureDisplayedPose records it instead.
            if (!motor.HybridLocomotion || poseCadence == null || !poseCadence.isActiveAndEnabled) CaptureHistory(dt);
        }
        private void CaptureDisplayedPose()
        { if (!motor.HybridLocomotion || previousPositions == null || Time.deltaTime <= 0) return;
            historyElapsed += Time.deltaTime;
            // History is sampled only on cadence-sampled frames. dt is the time accumulated since
            // the last sample, so velocities span the real interval, and the 0.001 floor guards
            // the division. previousWorld still follows every applied pose.
            if (poseCadence.SampledThisFrame) { CaptureHistory(Mathf.Max(0.001f, historyElapsed)); historyElapsed = 0; }
            foreach (Paw paw in paws) paw.previousWorld = paw.tip.position;
        }
        private void CaptureHistory(float dt)
        { for (int i = 0; i < bones.Length; i++)
            { Vector3 position = bones[i].localPosition; Quaternion rotation = bones[i].localRotation;
                // The first capture has no earlier sample, so its velocities are zero.
                positionVelocity[i] = historyFrames > 0 ? (position - previousPositions[i]) / dt : Vector3.zero;
                angularVelocity[i] = historyFrames > 0 ? RotationVector(rotation * Quaternion.Inverse(previousRotations[i])) / dt : Vector3.zero;
                previousPositions[i] = position; previousRotations[i] = rotation; } foreach (Paw paw in paws) { paw.previousVelocity = historyFrames > 0 ? (paw.tip.position - paw.previousSampleWorld) / dt : Vector3.zero; paw.previousWorld = paw.previousSampleWorld = paw.tip.position; }
            historyFrames = Mathf.Min(2, historyFrames + 1);
        }
        private void CaptureContacts()
        { foreach (Paw paw in paws)
            { if (motor.SurfaceVelocity.sqrMagnitude > 0.001f) { paw.active = false; continue; }
                paw.start = paw.previousWorld;
                paw.velocity = Vector3.ClampMagnitude(paw.previousVelocity, 3f);
                Vector3 target = paw.tip.position + (authoredStop ? authoredStopDisplacement : motor.StoppingDisplacement);
                // A paw counts as planted when ground lies under its start, its sole is within
                // 0.035 of that ground, and the horizontal distance to the predicted stop point is
                // under maximumPawReach. Planted paws hold where they were; the others travel to
                // the target.
                bool planted = Ground(paw.start, out RaycastHit startMove) && paw.start.y - startMove.point.y - paw.soleHeight < 0.035f && Vector3.ProjectOnPlane(target - paw.start, Vector3.up).magnitude < maximumPawReach;
                Vector3 reference = planted ? paw.start : target;
                paw.active = Ground(reference, out RaycastHit hit);
                // The target is stored in the surface's local space, so it follows the collider. A
                // 0.025 lift applies only to unplanted paws that start less than 0.035 above the
                // target, giving them an arc instead of a slide.
                if (!paw.active) continue; reference.y = hit.point.y + paw.soleHeight; paw.surface = hit.collider.transform; paw.localTarget = paw.surface.InverseTransformPoint(reference); paw.planted = planted; paw.lift = !planted && paw.start.y - reference.y < 0.035f ? 0.025f : 0;
            }
        }
        private void ApplyContacts(float progress)
        { foreach (Paw paw in paws)
            { if (!paw.active || paw.surface == null) continue;
                Vector3 desired = paw.surface.TransformPoint(paw.localTarget);
                // Once the blend is done, a paw whose animated tip sits more than 0.065 above its
                // target is released for the rest of the stop.
                if (progress >= 1 && paw.tip.position.y - desired.y > 0.065f) { paw.active = false; continue; }
                if (!paw.planted && progress < 1)
                { float eased = (2*progress-3) * progress * progress + 1;
                    float velocityWeight = ((progress-2) * progress + 1) * progress * duration;
                  // Uses the same cubic curves as the pose blend, from start to target with the
                  // captured tip velocity. The height never drops below the target, and a sine arc
                  // adds the lift, peaking at mid-progress.
                  desired = paw.start * eased + desired * (1 - eased) + paw.velocity * velocityWeight;
                  desired.y = Mathf.Max(desired.y, paw.surface.TransformPoint(paw.localTarget).y) + Mathf.Sin(progress * Mathf.PI) * paw.lift;
                }
                // The correction is capped at maximumPawReach and scaled by contactWeight; at a
                // weight of 0.5 the tip moves halfway.
                desired = paw.tip.position + Vector3.ClampMagnitude(desired - paw.tip.position, maximumPawReach) * contactWeight;
                Quaternion upper = paw.upper.localRotation, middle = paw.middle.localRotation, lower = paw.lower.localRotation, tip = paw.tip.rotation;
                // Six passes aim lower, middle and upper in turn, keeping each within 50, 40 and
                // 25 degrees of its pre-IK local rotation. The tip's world rotation is then
                // restored, so the paw keeps its animated orientation.
                for (int i = 0; i < 6; i++) { Aim(paw.lower, paw.tip, desired, lower, 50); Aim(paw.middle, paw.tip, desired, middle, 40); Aim(paw.upper, paw.tip, desired, upper, 25); }
                paw.tip.rotation = tip;
            }
        }
        private bool Ground(Vector3 position, out RaycastHit result)
        { int count = Physics.RaycastNonAlloc(position + Vector3.up * 0.2f, Vector3.down, hits, 1, motor.GroundLayers, QueryTriggerInteraction.Ignore);
            // A full buffer of 16 hits returns no ground.
            result = new RaycastHit(); float closest = Mathf.Infinity; if (count == hits.Length) return false;
            for (int i = 0; i < count; i++)
            { RaycastHit candidate = hits[i]; if (candidate.collider.transform.IsChildOf(transform)) continue;
                if (groundGeometry != null && !groundGeometry.TryResolveContact(ref candidate)) continue;
                // The raccoon's own colliders are skipped, and groundGeometry may adjust or reject
                // a hit. A normal with y of at least 0.7 admits slopes up to about 45.6 degrees,
                // and the nearest hit wins.
                if (candidate.normal.y >= 0.7f && candidate.distance < closest) { result = candidate; closest = candidate.distance; } }
            return closest < Mathf.Infinity;
        }
        private static void Aim(Transform joint, Transform tip, Vector3 target, Quaternion authored, float limit)
        { Vector3 current = tip.position - joint.position, desired = target - joint.position;
            if (current.sqrMagnitude < 1e-6f || desired.sqrMagnitude < 1e-6f) return;
            joint.rotation = Quaternion.FromToRotation(current, desired) * joint.rotation;
            // First turns the joint so the tip points at the target, then limits its local
            // rotation to within limit degrees of the authored one.
            joint.localRotation = Quaternion.RotateTowards(authored, joint.localRotation, limit);
        }
        /// <summary>
        /// Flipping to w &gt;= 0 picks the shorter arc. Returns axis times angle in radians, or
        /// zero for a tiny angle or a non-finite axis.
        /// </summary>
        private static Vector3 RotationVector(Quaternion q) { if (q.w < 0) q = new Quaternion(-q.x, -q.y, -q.z, -q.w); q.ToAngleAxis(out float angle, out Vector3 axis); return angle < 0.001f || !float.IsFinite(axis.x) ? Vector3.zero : axis * (angle * Mathf.Deg2Rad); }
        private static Quaternion FromRotationVector(Vector3 v) => v.sqrMagnitude < 1e-6f ? Quaternion.identity : Quaternion.AngleAxis(v.magnitude * Mathf.Rad2Deg, v.normalized);
        /// <summary>
        /// Restores the Animator pose and clears all blend, contact and history state, so the next
        /// enable starts fresh.
        /// </summary>
        private void OnDisable() { if (poseCadence != null) poseCadence.PoseApplied -= CaptureDisplayedPose; RestorePose(); pending = stopping = false; contactWeight = 0; historyFrames = 0; historyElapsed = 0; elapsed = duration; }
    }
}
