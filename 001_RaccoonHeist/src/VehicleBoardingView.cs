using Quantum;
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>
    /// Cosmetic occupant of one seat getting in and out. The simulation (HeistVehicleSeats) moves
    /// the hidden raccoon along the boarding path; this puts the vehicle's own driver figure where
    /// that raccoon is, samples the walk or idle clip by hand while it is on its feet, and swings
    /// the door it uses. Seated, the figure keeps its authored pose for RaccoonDriverRig.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VehicleBoardingView : MonoBehaviour
    {
        [Tooltip("Root of the driver figure; its Animator stays disabled and is sampled by hand.")]
        public Transform DriverRoot;
        public SkinnedMeshRenderer DriverMesh;
        public AnimationClip IdleClip;
        public AnimationClip WalkClip;
        [Tooltip("Hinged at their front edge; the left door serves side -1, the right door side +1.")]
        [SerializeField] private Transform leftDoor, rightDoor;
        [SerializeField, Range(30f, 90f)] private float doorOpenAngle = 65f;
        [SerializeField, Min(0.05f)] private float doorSeconds = 0.3f;

        /// <summary>Set by the vehicle view when it activates.</summary>
        [HideInInspector] public HeistVehicleConfig Config;
        /// <summary>Door bits (1 left, 2 right, as HeldDoorMask) that another seat's view animates.</summary>
        [HideInInspector] public int IgnoreDoorMask;

        private Transform[] bones;
        private Vector3[] seatedPositions;
        private Quaternion[] seatedRotations;
        private Vector3 rootPosition;
        private Quaternion rootRotation, leftDoorRest, rightDoorRest;
        private float leftDoorOpen, rightDoorOpen, walkTime, idleTime;
        private Vector3 lastOccupantPosition;
        private int lastSequence = -1;
        private bool posed, initialized, invalid;

        private bool Initialize()
        {
            if (initialized || invalid) return initialized;
            if (DriverRoot == null || DriverMesh == null || IdleClip == null || WalkClip == null)
            {
                invalid = true;
                Debug.LogError("VehicleBoardingView needs its driver root, driver mesh, idle clip and walk clip.", this);
                return false;
            }
            // Sampling by hand only works while no Animator writes the same bones.
            if (DriverRoot.TryGetComponent(out Animator animator))
            {
                animator.enabled = false;
                animator.applyRootMotion = false;
            }
            bones = DriverMesh.bones;
            seatedPositions = new Vector3[bones.Length];
            seatedRotations = new Quaternion[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null) continue;
                seatedPositions[i] = bones[i].localPosition;
                seatedRotations[i] = bones[i].localRotation;
            }
            rootPosition = DriverRoot.localPosition;
            rootRotation = DriverRoot.localRotation;
            if (leftDoor != null) leftDoorRest = leftDoor.localRotation;
            if (rightDoor != null) rightDoorRest = rightDoor.localRotation;
            initialized = true;
            return true;
        }

        void Awake() => Initialize();

        /// <summary>Puts the figure back in its seat in the authored pose it had at start.</summary>
        public void RestoreDriver()
        {
            if (!posed || !Initialize()) return;
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null) bones[i].SetLocalPositionAndRotation(seatedPositions[i], seatedRotations[i]);
            DriverRoot.SetLocalPositionAndRotation(rootPosition, rootRotation);
            posed = false;
        }

        /// <summary>
        /// State is the seat's view of the car (HeistVehicles.GunnerState for the gunner); occupant
        /// is the raccoon in that seat, whose own renderers are hidden from the start of entering.
        /// </summary>
        public void Present(HeistVehicle state, QuantumRaccoonView occupant, float dt)
        {
            if (!Initialize() || Config == null) return;
            int phase = state.TransferPhase;
            bool transferring = state.Driver.IsValid && phase != TransferPhase.Idle;
            PresentDoor(leftDoor, leftDoorRest, ref leftDoorOpen, -1, state, transferring, dt);
            PresentDoor(rightDoor, rightDoorRest, ref rightDoorOpen, 1, state, transferring, dt);
            if (!transferring || occupant == null) return;

            Transform body = occupant.transform;
            if (state.TransferSequence != lastSequence)
            {
                lastSequence = state.TransferSequence;
                lastOccupantPosition = body.position;
                walkTime = idleTime = 0f;
            }
            float progress = HeistVehicles.TransferProgress(state.TransferElapsed, state.DoorSide, phase, Config).AsFloat;
            if (!InSeat(phase, progress, state.DoorSide))
            {
                Vector3 step = body.position - lastOccupantPosition;
                step.y = 0f;
                // Under 0.15 m/s the raccoon is waiting at the door or the latch, so it stands.
                if (dt > 0f && step.magnitude / dt > 0.15f)
                {
                    walkTime += dt;
                    WalkClip.SampleAnimation(DriverRoot.gameObject, Mathf.Repeat(walkTime, WalkClip.length));
                }
                else
                {
                    idleTime += dt;
                    IdleClip.SampleAnimation(DriverRoot.gameObject, Mathf.Repeat(idleTime, IdleClip.length));
                }
            }
            lastOccupantPosition = body.position;
            // Placed after sampling, so a clip's root curves cannot pull the figure off the path.
            DriverRoot.SetPositionAndRotation(body.position, body.rotation);
            posed = true;
        }

        /// <summary>
        /// The parts of HeistVehicleSeats' path where the raccoon slides in its seated pose: a car
        /// enters through its interior point from 0.37 and exits sliding out until the handoff; a cab
        /// takes its seat from 0.7 of the climb. Walk-in interiors are walked all the way.
        /// </summary>
        private bool InSeat(int phase, float progress, int side)
        {
            if (Config.WalkableInterior) return false;
            if (Config.UsesSteps) return (phase == TransferPhase.Entering ? progress : 1f - progress) >= 0.7f;
            if (phase == TransferPhase.Entering) return progress >= 0.37f;
            return progress < (side == 1 ? 0.82f : 0.78f);
        }

        /// <summary>
        /// A door opens while its side's transfer runs or while the simulation holds it open, and
        /// swings outward about its front hinge.
        /// </summary>
        private void PresentDoor(Transform door, Quaternion rest, ref float open, int side, HeistVehicle state, bool transferring, float dt)
        {
            int bit = side < 0 ? 1 : 2;
            if (door == null || (IgnoreDoorMask & bit) != 0) return;
            bool target = transferring && state.DoorSide == side || (state.HeldDoorMask & bit) != 0;
            open = Mathf.MoveTowards(open, target ? 1f : 0f, dt / doorSeconds);
            door.localRotation = rest * Quaternion.Euler(0f, -side * doorOpenAngle * Mathf.SmoothStep(0f, 1f, open), 0f);
        }
    }
}
