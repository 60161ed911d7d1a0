using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>
    /// Posture the simulation's HeistTraversal works out around the raccoon (squeezing under low
    /// roofs, narrow gaps, walls beside it, steps and slopes), held for the rigs to read.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RaccoonTraversal : MonoBehaviour
    {
        [Tooltip("Matches HeistLocomotionData.MaximumStep; HeistTraversal counts rises up to 0.19 m as steps.")]
        [SerializeField, Min(0.01f)] private float maximumStep = 0.19f;

        private float stepHeight;

        public float Crouch { get; private set; }
        public float Narrowness { get; private set; }
        public float WallBias { get; private set; }
        public float BodyOffset { get; private set; }
        public Vector3 SupportNormal { get; private set; } = Vector3.up;

        /// <summary>
        /// The simulation's stride rule (HeistLocomotion.AfterMove): narrow spots, crouching or tall
        /// steps shorten the stride to as little as 72%.
        /// </summary>
        public float StrideScale => Mathf.Lerp(1f, 0.72f, Mathf.Clamp01(Mathf.Max(Mathf.Max(Narrowness, Crouch), stepHeight / maximumStep)));

        /// <summary>Height is the simulated capsule height; Crouch already carries what the rigs need from it.</summary>
        public void ApplyExternalPosture(float crouch, float narrowness, float wallBias, float bodyOffset, float stepHeight, Vector3 supportNormal, float height)
        {
            Crouch = crouch;
            Narrowness = narrowness;
            WallBias = wallBias;
            BodyOffset = bodyOffset;
            this.stepHeight = stepHeight;
            SupportNormal = supportNormal;
        }
    }
}
