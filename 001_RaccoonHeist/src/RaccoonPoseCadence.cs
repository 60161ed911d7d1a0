using System;
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>
    /// Comic pose cadence: the displayed skeleton takes a new pose only at a fixed number of poses
    /// per second and holds it in between, while the body itself keeps moving smoothly. It runs
    /// after every rig (stop transition 200, carry rig 250, ride rigs 260), so what it samples and
    /// holds is the final pose, and PoseApplied then reports that pose once per displayed frame.
    /// </summary>
    [DefaultExecutionOrder(300), DisallowMultipleComponent]
    public sealed class RaccoonPoseCadence : MonoBehaviour
    {
        [Tooltip("Root bone of the skeleton whose displayed pose steps at the cadence.")]
        [SerializeField] private Transform skeleton;
        [SerializeField, Range(1, 30)] private int posesPerSecond = 12;

        private Transform[] bones;
        private Vector3[] heldPositions;
        private Quaternion[] heldRotations;
        private int lastSample = -1, sampledFrame = -1;

        public event Action PoseApplied;

        /// <summary>True on frames where a new pose was sampled rather than the previous one held.</summary>
        public bool SampledThisFrame => sampledFrame == Time.frameCount;

        void Awake()
        {
            if (skeleton == null || skeleton == transform)
            {
                Debug.LogError("RaccoonPoseCadence needs the skeleton's root bone, below the raccoon root.", this);
                enabled = false;
                return;
            }
            bones = skeleton.GetComponentsInChildren<Transform>(true);
            heldPositions = new Vector3[bones.Length];
            heldRotations = new Quaternion[bones.Length];
        }

        // Sampling restarts after a pause, so a re-enabled raccoon never shows a stale pose.
        void OnEnable() => lastSample = -1;

        void LateUpdate()
        {
            // The step index comes from the shared clock, so every raccoon on screen changes pose
            // on the same frames.
            int sample = Mathf.FloorToInt(Time.time * posesPerSecond);
            if (sample != lastSample)
            {
                lastSample = sample;
                sampledFrame = Time.frameCount;
                for (int i = 0; i < bones.Length; i++)
                {
                    heldPositions[i] = bones[i].localPosition;
                    heldRotations[i] = bones[i].localRotation;
                }
            }
            else
            {
                for (int i = 0; i < bones.Length; i++) bones[i].SetLocalPositionAndRotation(heldPositions[i], heldRotations[i]);
            }
            PoseApplied?.Invoke();
        }
    }
}
