using Quantum;
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>
    /// One view update of the simulated raccoon (HeistRaccoon and its KCC), as QuantumRaccoonView
    /// reads it for the motor.
    /// </summary>
    public struct RaccoonMotionState
    {
        public bool hybridLocomotion, combatFacing, grounded, sneaking, moving, preparing, pivoting, assisted;
        public int motion, motionVariant, jumpSequence, anticipationSequence, landingSequence;
        public float motionPhase, motionDuration, motionRemainingTravel, gaitPhase, gaitRate, verticalSpeed;
        public float turnRate, turnIntent, braking, jumpPose, landingSpeed, landingApproach, jumpTravel;
        public Vector3 velocity, direction, groundNormal, surfaceVelocity;
    }

    /// <summary>
    /// The raccoon's motion as the animation, rigs, camera and doors read it. With
    /// ExternalSimulation the simulation moves the raccoon and this mirrors each state it is given.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RaccoonMotor : MonoBehaviour
    {
        /// <summary>Motion codes of HeistLocomotion, under the names the stop transition uses.</summary>
        public static class MotionState
        {
            public const int Stopping = HeistLocomotion.Stop;
        }

        /// <summary>
        /// Climb is the rig's name for the authored pivot: its clip steps the paws round by itself,
        /// so the procedural pivot steps stand down while it plays.
        /// </summary>
        public static class MotionMode
        {
            public const int Climb = HeistLocomotion.Pivot;
        }

        public LayerMask GroundLayers = Physics.DefaultRaycastLayers;
        [Tooltip("Matches HeistMotor.SprintSpeed (metres / second).")]
        public float SprintSpeed = 4.2f;
        [Tooltip("Matches HeistMotor.Braking (metres / second squared); predicts where a stop comes to rest.")]
        [SerializeField, Min(0.1f)] private float braking = 22f;

        private RaccoonMotionState state;
        private bool mirrored;
        private int jumpFrame = -1, anticipationFrame = -1, landingFrame = -1;

        public bool ExternalSimulation { get; set; }
        public bool HybridLocomotion => state.hybridLocomotion;
        public bool CombatFacing => state.combatFacing;
        public bool IsGrounded => state.grounded;
        public bool IsSneaking => state.sneaking;
        public bool HasMoveInput => state.moving;
        public bool PreparingJump => state.preparing;
        public int Motion => state.motion;
        public int MotionVariant => state.motionVariant;
        public float MotionPhase => state.motionPhase;
        public float MotionDuration => state.motionDuration;
        public float MotionRemainingTravel => state.motionRemainingTravel;
        public float GaitPhase => state.gaitPhase;
        public float GaitRate => state.gaitRate;
        public Vector3 PlanarVelocity => new Vector3(state.velocity.x, 0f, state.velocity.z);
        public float Speed => PlanarVelocity.magnitude;
        public float VerticalSpeed => state.verticalSpeed;
        public Vector3 MoveDirection => state.direction;
        public Vector3 GroundNormal => state.groundNormal;
        public Vector3 SurfaceVelocity => state.surfaceVelocity;
        public float TurnRate => state.turnRate;
        public float TurnIntent => state.turnIntent;
        public float BrakingAmount => state.braking;
        public float JumpPose => state.jumpPose;
        public float LandingSpeed => state.landingSpeed;
        public float LandingApproach => state.landingApproach;
        public float JumpTravel => state.jumpTravel;

        // Each flag holds for the frame whose state carried a new sequence number. The motor is
        // disabled while mirrored, so the flags are stamped by frame instead of cleared in Update.
        public bool JumpedThisFrame => jumpFrame == Time.frameCount;
        public bool JumpAnticipatedThisFrame => anticipationFrame == Time.frameCount;
        public bool LandedThisFrame => landingFrame == Time.frameCount;

        /// <summary>
        /// Planar distance the body still covers braking to rest from its current speed,
        /// v² / 2a along the velocity.
        /// </summary>
        public Vector3 StoppingDisplacement
        {
            get
            {
                float speed = Speed;
                return speed > 0.0001f ? PlanarVelocity / speed * (speed * speed / (2f * braking)) : Vector3.zero;
            }
        }

        public void ApplyExternalState(RaccoonMotionState next)
        {
            if (!ExternalSimulation) return;
            // The first state only sets the sequence baselines, so a raccoon that appears
            // mid-jump does not replay its take-off.
            if (mirrored)
            {
                if (next.jumpSequence != state.jumpSequence) jumpFrame = Time.frameCount;
                if (next.anticipationSequence != state.anticipationSequence) anticipationFrame = Time.frameCount;
                if (next.landingSequence != state.landingSequence) landingFrame = Time.frameCount;
            }
            state = next;
            mirrored = true;
        }
    }
}
