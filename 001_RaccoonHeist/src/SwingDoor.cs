/*
 * Drives a door leaf as a kinematic rigidbody turning by a signed yaw about a hinge point, which
 * is stored in the parent's space during initialization. Unless ExternalSimulation is set, each
 * FixedUpdate runs Tick. In Tick, a hold timer and a pusher scan every 0.06 seconds pick the
 * target angle through RequestSwing, SmoothDamp proposes a step, and WouldBlock checks that step
 * in slices of at most 1.5 degrees before the body moves. With ExternalSimulation set,
 * ApplyExternalState writes the pose directly instead. Both paths share the latched flag, whose
 * changes play the unlatch and latch sounds. Initialize runs lazily from Awake, Tick,
 * ApplyExternalState and OpenAwayFrom.
 */
using UnityEngine;
using UnityEngine.Events;

namespace RaccoonHeist
{
    /// <summary>Kinematic swing door with player pushing, weight response, a closing helper arm and optional locking.</summary>
    [DisallowMultipleComponent, RequireComponent(typeof(BoxCollider), typeof(Rigidbody))]
    public sealed class SwingDoor : MonoBehaviour
    {
        [Header("Leaf references")]
        [SerializeField] private BoxCollider leafCollider;
        [SerializeField] private Rigidbody body;
        /// <summary>
        /// Colliders listed here are set to ignore the leaf in Initialize and are also skipped by
        /// WouldBlock.
        /// </summary>
        [Tooltip("Stationary jamb/header colliders belonging to this hinge assembly, never other doors or walls.")]
        [SerializeField] private Collider[] hingeFrame = new Collider[0];
        [Tooltip("Hinge position in the leaf's local space. Keeps imported mesh pivots and prefab hierarchies intact.")]
        [SerializeField] private Vector3 hingeOffset;
        /// <summary>
        /// Local rotation at yaw 0; every pose is this rotation followed by a turn of angle degrees
        /// about the local up axis.
        /// </summary>
        [SerializeField] private Quaternion closedLocalRotation = Quaternion.identity;
        /// <summary>
        /// The pusher scan and the blocking test both use this mask.
        /// </summary>
        [SerializeField] private LayerMask obstacleLayers = ~0;

        [Header("Weight and closer")]
        [SerializeField, Range(30f, 120f)] private float openingAngle = 100f;
        /// <summary>
        /// Both speeds are SmoothDamp caps in degrees per second; the opening cap is multiplied by
        /// pushStrength.
        /// </summary>
        [SerializeField, Min(1f)] private float openingSpeed = 125f;
        [SerializeField, Min(1f)] private float closingSpeed = 38f;
        /// <summary>
        /// SmoothDamp smoothing time; closing uses 1.6 times this value.
        /// </summary>
        [SerializeField, Min(0.05f)] private float responseTime = 0.2f;
        /// <summary>
        /// Seconds after the last push or nearby body before the target returns to closed.
        /// </summary>
        [SerializeField, Min(0f)] private float holdOpenTime = 1.2f;
        [Tooltip("Extra reach beyond the solid leaf. Covers the motor's wall anticipation buffer.")]
        [SerializeField, Range(0.05f, 0.5f)] private float pushReach = 0.24f;
        [SerializeField, Range(0f, 1f)] private float soundVolume = 0.55f;
        [SerializeField] private bool locked;

        [Header("Spatial sound")]
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip unlatchSound;
        [SerializeField] private AudioClip latchSound;

        [Header("Optional hooks")]
        [SerializeField] private UnityEvent onOpened = new();
        [SerializeField] private UnityEvent onClosed = new();
        [SerializeField] private UnityEvent onObstructed = new();

        /// <summary>
        /// Fixed buffers for the non-allocating overlap queries; a query that fills one is handled
        /// as a special case.
        /// </summary>
        private readonly Collider[] neighbours = new Collider[48];
        private readonly Collider[] pushers = new Collider[24];
        /// <summary>
        /// Signed yaw in degrees from the closed pose; positive and negative values swing to
        /// opposite sides.
        /// </summary>
        private float angle;
        private float targetAngle;
        private float angularVelocity;
        private float holdRemaining;
        /// <summary>
        /// Countdown to the next pusher scan; its starting value of 0 makes the first Tick scan.
        /// </summary>
        private float scanRemaining;
        /// <summary>
        /// Clamped strength from the last RequestSwing, scaling the opening speed cap.
        /// </summary>
        private float pushStrength = 1f;
        private float volumeMultiplier = 1f;
        private bool initialized;
        /// <summary>
        /// Initialize recomputes this flag. It turns false past 0.5 degrees and true again only at
        /// the closed pose.
        /// </summary>
        private bool latched = true;
        /// <summary>
        /// Limits onOpened to one call per opening; it is reset when the door latches.
        /// </summary>
        private bool reportedOpen;
        /// <summary>
        /// Absolute world scale, used only to size the overlap boxes.
        /// </summary>
        private Vector3 scale;
        private Vector3 closedHingeLocalPosition;
        /// <summary>
        /// Ignore states found before Initialize changed them, indexed like hingeFrame.
        /// </summary>
        private bool[] previousFrameIgnores;

        public float Angle => angle;
        public bool IsLocked => locked;
        public bool IsBlocked { get; private set; }

        /// <summary>True when a networked room owns this door's timeline.</summary>
        public bool ExternalSimulation { get; set; }

        /// <summary>Hinge position in leaf-local coordinates.</summary>
        public Vector3 HingeOffset => hingeOffset;

        /// <summary>True when the authored leaf width runs along the wall.</summary>
        public bool WidthAlongZ => leafCollider != null && leafCollider.size.z > leafCollider.size.x;

        private void Awake() => Initialize();

        private bool Initialize()
        {
            if (initialized) return true;
            if (leafCollider == null) leafCollider = GetComponent<BoxCollider>();
            if (body == null) body = GetComponent<Rigidbody>();

            // The BoxCollider and Rigidbody must sit on this object itself, because the door moves
            // this transform as the leaf.
            if (leafCollider == null || body == null || leafCollider.isTrigger ||
                leafCollider.transform != transform || body.transform != transform)
            {
                Debug.LogError("SwingDoor needs a solid BoxCollider and Rigidbody on its hinge object.", this);
                enabled = false;
                return false;
            }

            // Kinematic, so the leaf moves only through MovePosition and MoveRotation in Tick or
            // through direct writes in ApplyExternalState, not through forces.
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

            previousFrameIgnores = new bool[hingeFrame.Length];
            for (int i = 0; i < hingeFrame.Length; i++)
            {
                if (hingeFrame[i] == null) continue;
                previousFrameIgnores[i] = Physics.GetIgnoreCollision(leafCollider, hingeFrame[i]);
                Physics.IgnoreCollision(leafCollider, hingeFrame[i], true);
            }

            // Absolute world scale is used for box queries, so a mirrored
            // (negative) scale still yields positive half extents.
            scale = transform.lossyScale;
            scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            // Hinge point in parent space. With localPosition (2, 0, 0), no rotation, unit scale
            // and hingeOffset (-0.5, 0, 0) it is (1.5, 0, 0), and it stays there while the leaf
            // turns.
            closedHingeLocalPosition = transform.localPosition +
                transform.localRotation * Vector3.Scale(hingeOffset, transform.localScale);

            // Adopt authored poses as their nearest native yaw. This keeps stock blockout doors interactive even
            // when their scenes were arranged directly in Unity rather than through a generator.
            angle = Mathf.DeltaAngle(0f, (Quaternion.Inverse(closedLocalRotation) * transform.localRotation).eulerAngles.y);
            // DeltaAngle wraps the yaw into -180 to 180, so a yaw of 350 degrees becomes -10. The
            // target starts equal to it, so an authored open door holds that pose for holdOpenTime
            // before closing.
            targetAngle = angle;
            holdRemaining = holdOpenTime;
            // Only a pose within 0.3 degrees of closed counts as latched.
            latched = Mathf.Abs(angle) < 0.3f;
            initialized = true;
            return true;
        }

        private void FixedUpdate()
        {
            if (!ExternalSimulation) Tick(Time.fixedDeltaTime);
        }

        /// <summary>Applies the host's signed yaw and outcomes without creating local lock authority.</summary>
        public void ApplyExternalState(float yaw, bool isLocked, bool isBlocked, bool playAudio = true)
        {
            // Does nothing unless ExternalSimulation is set. The pose is written straight to the
            // transform and body, with no block test and no opened, closed or obstructed event.
            if (!ExternalSimulation || !Initialize()) return;
            locked = isLocked;
            IsBlocked = isBlocked;
            angle = yaw;
            transform.SetPositionAndRotation(WorldPosition(yaw), WorldRotation(yaw));
            body.position = transform.position;
            body.rotation = transform.rotation;

            // Unlatching needs more than 0.5 degrees and relatching less than 0.15, so small
            // jitter in the host yaw does not replay sounds.
            if (latched && Mathf.Abs(angle) > 0.5f)
            {
                latched = false;
                if (playAudio) PlaySound(unlatchSound);
            }
            else if (!latched && Mathf.Abs(angle) < 0.15f)
            {
                latched = true;
                if (playAudio) PlaySound(latchSound);
            }
        }

        private void Tick(float dt)
        {
            // A zero or negative step does nothing.
            if (!Initialize() || dt <= 0f) return;

            holdRemaining = Mathf.Max(0f, holdRemaining - dt);
            scanRemaining -= dt;
            if (scanRemaining <= 0f)
            {
                SamplePushers();
                scanRemaining = 0.06f;
            }

            // Once the hold expires the target is closed even while a push is still requested; a
            // push refreshes the hold at the next scan.
            if (holdRemaining <= 0f) targetAngle = 0f;
            // Already at rest on the target, so the motion work is skipped.
            if (Mathf.Abs(angle - targetAngle) < 0.001f && Mathf.Abs(angularVelocity) < 0.01f) return;

            bool closing = Mathf.Abs(targetAngle) < 0.01f;
            // While closing, the cap grows from 14 degrees per second at the closed pose to
            // closingSpeed at 18 degrees or more; at 9 degrees with the default 38 it is 26.
            // Opening uses openingSpeed × pushStrength, for example 125 × 1.55 = 193.75.
            float localMaximumSpeed = closing
                ? Mathf.Lerp(14f, closingSpeed, Mathf.InverseLerp(0f, 18f, Mathf.Abs(angle)))
                : openingSpeed * pushStrength;
            float requestedAngle = Mathf.SmoothDamp(angle, targetAngle, ref angularVelocity,
                closing ? responseTime * 1.6f : responseTime, localMaximumSpeed, dt);
            // Snapping to exactly 0 is what lets the angle == 0f check below finish the close and
            // latch.
            if (closing && Mathf.Abs(requestedAngle) < 0.15f) requestedAngle = 0f;

            // Sample the arc in small steps so opening cannot skip through intervening blockers.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(requestedAngle - angle) / 1.5f));
            // Moving from 10 to 14.5 degrees gives 3 steps probing 11.5, 13 and 14.5, each tested
            // from the last allowed angle; the door stops at the last clear probe.
            float allowedAngle = angle;
            bool blocked = false;
            for (int step = 1; step <= steps; step++)
            {
                float probe = Mathf.Lerp(angle, requestedAngle, (float)step / steps);
                if (WouldBlock(allowedAngle, probe))
                {
                    blocked = true;
                    break;
                }
                allowedAngle = probe;
            }

            // A block zeroes the velocity, and onObstructed fires only when a block begins, not on
            // every blocked tick.
            if (blocked)
            {
                angularVelocity = 0f;
                if (!IsBlocked) onObstructed.Invoke();
            }
            IsBlocked = blocked;
            // With no progress, the move and all latch and event checks are skipped.
            if (Mathf.Abs(allowedAngle - angle) < 0.0001f) return;

            angle = allowedAngle;
            body.MovePosition(WorldPosition(angle));
            body.MoveRotation(WorldRotation(angle));

            if (latched && Mathf.Abs(angle) > 0.5f)
            {
                latched = false;
                PlaySound(unlatchSound);
            }
            if (!reportedOpen && Mathf.Abs(angle) >= openingAngle - 2f)
            {
                reportedOpen = true;
                onOpened.Invoke();
            }
            // The door latches, rearms onOpened and reports closed here.
            if (angle == 0f && !latched)
            {
                angularVelocity = 0f;
                latched = true;
                reportedOpen = false;
                PlaySound(latchSound);
                onClosed.Invoke();
            }
        }

        /// <summary>
        /// Each qualifying pusher calls RequestSwing, so the last one found in a scan sets the
        /// swing direction and strength.
        /// </summary>
        private void SamplePushers()
        {
            Quaternion rotation = WorldRotation(angle);
            Vector3 boxCenter = WorldPosition(angle) + rotation * Vector3.Scale(leafCollider.center, scale);
            Vector3 halfExtents = Vector3.Scale(leafCollider.size, scale) * 0.5f +
                (WidthAlongZ ? new Vector3(pushReach, 0.025f, 0.035f) : new Vector3(0.035f, 0.025f, pushReach));
            // The leaf box is widened by pushReach along the leaf's face normal only, so pushers are found just
            // in front of or behind the leaf face.
            int found = Physics.OverlapBoxNonAlloc(boxCenter, halfExtents, pushers, rotation,
                obstacleLayers, QueryTriggerInteraction.Ignore);
            if (found == pushers.Length) holdRemaining = holdOpenTime; // Crowded doorway is never a reason to close.

            for (int i = 0; i < found; i++)
            {
                Collider pusher = pushers[i];
                if (pusher.attachedRigidbody == body) continue;
                RaccoonMotor raccoon = pusher.GetComponentInParent<RaccoonMotor>();
                CharacterController npc = pusher as CharacterController;
                Rigidbody otherBody = pusher.attachedRigidbody;
                // Only raccoons, character controllers and non-kinematic rigidbodies count; static
                // and kinematic colliders are ignored.
                if (raccoon == null && npc == null && (otherBody == null || otherBody.isKinematic)) continue;
                // Any such body beside a door that is open past 2 degrees keeps it open, even when
                // the door is locked or the body is not pushing.
                if (Mathf.Abs(angle) > 2f) holdRemaining = holdOpenTime;
                if (locked) continue;

                Vector3 moveDirection;
                float intentMultiplier = 1f;
                bool sneaking = false;
                if (raccoon != null)
                {
                    // A raccoon pushes only while it has move input. Sneaking gives 0.6 and a
                    // quiet swing; otherwise the multiplier grows from 1 at rest to 1.55 at sprint
                    // speed, with Lerp clamping above that.
                    if (!raccoon.isActiveAndEnabled || !raccoon.HasMoveInput) continue;
                    moveDirection = raccoon.MoveDirection;
                    sneaking = raccoon.IsSneaking;
                    intentMultiplier = sneaking ? 0.6f : Mathf.Lerp(1f, 1.55f, raccoon.Speed / raccoon.SprintSpeed);
                }
                else
                {
                    // Other bodies push with their velocity and are ignored below 0.2 units per
                    // second.
                    moveDirection = npc != null ? npc.velocity : otherBody.linearVelocity;
                    if (moveDirection.sqrMagnitude < 0.04f) continue;
                    moveDirection.Normalize();
                }

                Vector3 leafNormal = rotation * (WidthAlongZ ? Vector3.right : Vector3.forward);
                // sideSign tells which face the pusher is on. The pusher's motion along the face
                // normal must point into the leaf by more than 0.2.
                float sideSign = Mathf.Sign(Vector3.Dot(pusher.bounds.center - boxCenter, leafNormal));
                if (Vector3.Dot(moveDirection, leafNormal) * sideSign > -0.2f) continue;

                // The vertical part of lever × direction gives the swing sign; a push aimed close
                // to the hinge gives too little torque and is ignored.
                Vector3 lever = boxCenter - WorldHinge;
                float torque = Vector3.Dot(Vector3.Cross(lever, moveDirection), rotation * Vector3.up);
                if (Mathf.Abs(torque) < 0.05f) continue;

                RequestSwing(Mathf.Sign(torque), intentMultiplier, sneaking);
            }
        }

        /// <summary>
        /// Acts as if a pusher at worldPosition moved straight into the leaf, so the door swings
        /// away from that point. Does nothing while externally simulated, disabled or locked.
        /// </summary>
        public void OpenAwayFrom(Vector3 worldPosition, float strength = 1f)
        {
            if (ExternalSimulation || !isActiveAndEnabled || !Initialize() || locked) return;
            Quaternion rotation = WorldRotation(angle);
            Vector3 boxCenter = WorldPosition(angle) + rotation * Vector3.Scale(leafCollider.center, scale);
            Vector3 leafNormal = rotation * (WidthAlongZ ? Vector3.right : Vector3.forward);
            float sideSign = Mathf.Sign(Vector3.Dot(worldPosition - boxCenter, leafNormal));
            float pushSign = Mathf.Sign(Vector3.Dot(Vector3.Cross(boxCenter - WorldHinge, -leafNormal * sideSign),
                rotation * Vector3.up));
            RequestSwing(pushSign, strength, false);
        }

        private void RequestSwing(float direction, float strength, bool quiet)
        {
            targetAngle = direction * openingAngle;
            // Volume scales from 0.75 at strength 1 or less up to 0.925 at the 1.7 cap, so 1.55
            // gives about 0.89; quiet swings use 0.3. Each request also restarts the hold timer.
            pushStrength = Mathf.Clamp(strength, 0.4f, 1.7f);
            volumeMultiplier = quiet ? 0.3f : Mathf.Lerp(0.75f, 1f, pushStrength - 1f);
            holdRemaining = holdOpenTime;
        }

        /// <summary>Releases the door to its closer. The normal helper-arm animation then decides whether the leaf is unobstructed enough to finish closing.</summary>
        public void Close()
        {
            if (ExternalSimulation) return;
            // Zeroing the hold keeps Tick's target at closed until a new push.
            targetAngle = 0f;
            holdRemaining = 0f;
        }

        public void SetLocked(bool value)
        {
            if (ExternalSimulation) return;
            // Locking also starts closing; a locked door still closes but ignores pushes and
            // OpenAwayFrom.
            locked = value;
            if (value) Close();
        }

        private Quaternion WorldRotation(float yaw)
        {
            // Using the parent's current rotation keeps the door aligned with a rotated parent.
            Quaternion parent = transform.parent != null ? transform.parent.rotation : Quaternion.identity;
            return parent * closedLocalRotation * Quaternion.AngleAxis(yaw, Vector3.up);
        }

        private Vector3 WorldHinge => transform.parent != null
            ? transform.parent.TransformPoint(closedHingeLocalPosition)
            : closedHingeLocalPosition;

        /// <summary>
        /// Leaf origin that keeps the hinge fixed: with the hinge at (1.5, 0, 0), hingeOffset
        /// (-0.5, 0, 0), unit scale and yaw 0 it is (2, 0, 0), and at other yaws it circles the
        /// hinge.
        /// </summary>
        private Vector3 WorldPosition(float yaw) =>
            WorldHinge - WorldRotation(yaw) * Vector3.Scale(hingeOffset, transform.lossyScale);

        /// <summary>
        /// Tests the leaf at yaw to, using a 0.01 margin, and skips itself, the hinge frame and
        /// colliders that physics settings ignore. It blocks only when a collider would overlap by
        /// more than 0.0005 and deeper than at yaw from, so a leaf already touching something can
        /// still move out of it.
        /// </summary>
        private bool WouldBlock(float from, float to)
        {
            Quaternion rotation = WorldRotation(to);
            Vector3 boxCenter = WorldPosition(to) + rotation * Vector3.Scale(leafCollider.center, scale);
            Vector3 halfExtents = Vector3.Scale(leafCollider.size, scale) * 0.5f + Vector3.one * 0.01f;
            int found = Physics.OverlapBoxNonAlloc(boxCenter, halfExtents, neighbours, rotation,
                obstacleLayers, QueryTriggerInteraction.Ignore);
            if (found == neighbours.Length) return true; // Ambiguous crowding is treated as unsafe, then retried.

            for (int i = 0; i < found; i++)
            {
                Collider other = neighbours[i];
                if (other == leafCollider || other.attachedRigidbody == body ||
                    System.Array.IndexOf(hingeFrame, other) >= 0 ||
                    Physics.GetIgnoreLayerCollision(gameObject.layer, other.gameObject.layer) ||
                    Physics.GetIgnoreCollision(leafCollider, other)) continue;

                if (!Physics.ComputePenetration(leafCollider, WorldPosition(to), rotation, other,
                        other.transform.position, other.transform.rotation,
                        out Vector3 _, out float targetDepth))
                    continue;
                if (!Physics.ComputePenetration(leafCollider, WorldPosition(from), WorldRotation(from),
                        other, other.transform.position, other.transform.rotation,
                        out Vector3 _, out float currentDepth))
                    currentDepth = 0f;
                const float Epsilon = 0.0005f;
                if (targetDepth > Epsilon && targetDepth > currentDepth + 0.00005f) return true;
            }
            return false;
        }

        private void PlaySound(AudioClip clip)
        {
            if (audioSource == null || clip == null) return;
            // Pitch varies by up to 4% on each play, and the volume uses the multiplier from the
            // last RequestSwing, latch sounds included.
            audioSource.pitch = Random.Range(0.96f, 1.04f);
            audioSource.PlayOneShot(clip, soundVolume * volumeMultiplier);
        }

        private void OnDestroy()
        {
            // Restores the ignore states found in Initialize, but only while the leaf and each
            // frame collider still belong to a valid scene.
            if (!initialized || leafCollider == null || previousFrameIgnores == null ||
                !leafCollider.gameObject.scene.IsValid()) return;
            for (int i = 0; i < Mathf.Min(hingeFrame.Length, previousFrameIgnores.Length); i++)
                if (hingeFrame[i] != null && hingeFrame[i].gameObject.scene.IsValid())
                    Physics.IgnoreCollision(leafCollider, hingeFrame[i], previousFrameIgnores[i]);
        }
    }
}
