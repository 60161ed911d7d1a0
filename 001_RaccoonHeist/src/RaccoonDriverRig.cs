/*
 * Layers timed presentation gestures over a fixed set of rest rotations on a driver rig. On the
 * first successful Initialize, the rig stores those rest rotations and each paw's orientation
 * relative to its wheel grip. Each Present call restores that rest pose, then adds the gestures.
 * Gestures come from an 18-second loop plus speed, steering and acceleration inputs. Finally each
 * arm is re-solved so the paw reaches its grip. OnDisable puts the rest pose back, and a failed
 * binding check is latched so Present stays inert afterwards.
 */
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>
    /// Readable presentation gestures layered over the authored steering pose:
    /// conversation, thinking, reactions, anticipation, and a surprised head/jaw/ear lift.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RaccoonDriverRig : MonoBehaviour
    {
        [SerializeField] Transform spine, head, jaw, leftEar, rightEar, tail;
        [SerializeField] Transform[] leftArm = new Transform[3], rightArm = new Transform[3];
        [SerializeField] Transform leftPaw, rightPaw, leftGrip, rightGrip;

        /// <summary>
        /// Index-aligned with restRotations; RestorePose touches only these fourteen bones, which
        /// include every arm joint that FollowGrip rotates.
        /// </summary>
        Transform[] posedBones;
        Quaternion[] restRotations;
        /// <summary>
        /// World-space rotation from grip to paw captured at setup, reapplied after each arm solve
        /// so the paw keeps its authored hold on the grip.
        /// </summary>
        Quaternion leftPawOffset, rightPawOffset;
        bool initialized;
        bool invalid;

        bool Initialize()
        {
            // Returns the cached outcome; once bindings have failed, invalid stays set, so the
            // error is logged a single time and every later call returns false.
            if (initialized || invalid) return initialized;
            if (spine == null || head == null || jaw == null || leftEar == null || rightEar == null ||
                tail == null || leftPaw == null || rightPaw == null || leftGrip == null || rightGrip == null ||
                leftArm == null || rightArm == null || leftArm.Length != 3 || rightArm.Length != 3)
                return MissingBindings();
            for (var i = 0; i < 3; i++)
                if (leftArm[i] == null || rightArm[i] == null) return MissingBindings();
            posedBones = new[] { spine, head, jaw, leftEar, rightEar, tail, leftArm[0], leftArm[1], leftArm[2], leftPaw,
                                 rightArm[0], rightArm[1], rightArm[2], rightPaw };
            restRotations = new Quaternion[posedBones.Length];
            for (var i = 0; i < posedBones.Length; i++) restRotations[i] = posedBones[i].localRotation;
            // Chosen so that grip.rotation * leftPawOffset reproduces the paw's world rotation at
            // setup.
            leftPawOffset = Quaternion.Inverse(leftGrip.rotation) * leftPaw.rotation;
            rightPawOffset = Quaternion.Inverse(rightGrip.rotation) * rightPaw.rotation;
            initialized = true;
            return true;
        }

        bool MissingBindings()
        {
            invalid = true;
            Debug.LogError("RaccoonDriverRig needs its posed skeleton, two three-joint arms, paws and wheel grips.", this);
            return false;
        }

        void Awake() => Initialize();
        void OnDisable() => RestorePose();

        void RestorePose()
        {
            // Before a successful Initialize the arrays are null.
            if (!initialized) return;
            for (var i = 0; i < posedBones.Length; i++)
                if (posedBones[i] != null) posedBones[i].localRotation = restRotations[i];
        }

        public void Present(float time, float speed, float steering, float acceleration, bool handbraking)
        {
            if (!isActiveAndEnabled || !Initialize()) return;
            // Every offset below multiplies onto the current rotation, so the pose must start from
            // rest each call or gestures would accumulate frame over frame.
            RestorePose();
            // Gesture windows are seconds within the 18-second loop; at time 21.5 the cycle is
            // 3.5, the middle of the talk window, so talk is 1.
            var cycle = Mathf.Repeat(time, 18f);
            var talk = Gesture(cycle, 2f, 5f);
            var think = Gesture(cycle, 7f, 10f);
            var react = Gesture(cycle, 11f, 14.5f);
            var anticipate = Gesture(cycle, 15.3f, 16.5f);
            var surprise = Gesture(cycle, 16.5f, 17.1f);
            // Saturates at an absolute speed of 5.
            var motion = Mathf.Clamp01(Mathf.Abs(speed) / 5f);
            var seat = Mathf.Sin(time * 9f) * react * (0.35f + motion * 0.65f);
            // For steering 30 and speed 10 this gives -30 * 10 * 0.004 = -1.2 degrees, clamped to
            // ±2.
            var sway = Mathf.Clamp(-steering * Mathf.Abs(speed) * 0.004f, -2f, 2f);
            var breath = Mathf.Sin(time * 2.6f) * 0.65f;

            Offset(spine, new Vector3(Mathf.Clamp(acceleration * 0.12f, -2f, 2f) + breath,
                                      0f, sway + seat * 2f));
            // Only reversing turns the head: zero at forward speeds, reaching 38 degrees at speed
            // -2 or below.
            var reverseGaze = Mathf.Clamp01(-speed / 2f) * 38f;
            var gazeYaw = steering * 0.28f - talk * 32f + think * 28f + reverseGaze;
            var gazePitch = seat * 7f - anticipate * 7f + surprise * 24f;
            Offset(head, new Vector3(gazePitch, Mathf.Clamp(gazeYaw, -42f, 48f),
                                     talk * -7f + think * 6f + seat * 3f));
            // Jaw and ears use *= so these angles are in each bone's own local axes, unlike
            // Offset.
            jaw.localRotation *= Quaternion.Euler(-12f * anticipate - 5f * surprise, 0f, 0f);
            // Flicks the ears rapidly during the 5.5–6.1 window; surprise adds a steady lift on
            // top.
            var ear = Mathf.Sin(time * 24f) * Gesture(cycle, 5.5f, 6.1f) + surprise;
            leftEar.localRotation *= Quaternion.Euler(ear * 12f, 0f, -ear * 7f);
            rightEar.localRotation *= Quaternion.Euler(ear * 9f, 0f, ear * 7f);
            tail.localRotation *= Quaternion.Euler(0f, 0f, Mathf.Sin(time * 3.5f) * (handbraking ? 10 : 4));
            // Arms are solved last so they reach from the final spine and head pose.
            FollowGrip(leftArm, leftPaw, leftGrip, leftPawOffset);
            FollowGrip(rightArm, rightPaw, rightGrip, rightPawOffset);
        }

        void Offset(Transform bone, Vector3 angles)
        {
            // Conjugating by the rig root's rotation makes the Euler angles turn about the root's
            // axes rather than the bone's own.
            var parentDelta = transform.rotation * Quaternion.Euler(angles) * Quaternion.Inverse(transform.rotation);
            bone.rotation = parentDelta * bone.rotation;
        }

        static float Gesture(float time, float start, float end)
        {
            // Zero outside the window; inside, sin² gives a smooth bump peaking at 1 at the
            // midpoint with zero slope at both ends.
            if (time <= start || time >= end) return 0f;
            var t = Mathf.Sin((time - start) / (end - start) * Mathf.PI);
            return t * t;
        }

        static void FollowGrip(Transform[] arm, Transform paw, Transform grip, Quaternion rotationOffset)
        {
            // Cyclic coordinate descent, from the outermost joint inward, aiming each joint's paw
            // direction at the grip; up to 20 passes, stopping once the paw is within 1 mm
            // (squared distance 1e-6).
            for (var iteration = 0; iteration < 20; iteration++)
            {
                if ((paw.position - grip.position).sqrMagnitude < 0.000001f) break;
                for (var i = arm.Length - 1; i >= 0; i--)
                {
                    var bone = arm[i];
                    bone.rotation = Quaternion.FromToRotation(paw.position - bone.position,
                                                              grip.position - bone.position) * bone.rotation;
                }
            }
            // Only the paw's rotation is set here; its position is whatever the arm solve reached.
            paw.rotation = grip.rotation * rotationOffset;
        }
    }
}
