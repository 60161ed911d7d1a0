/*
 * Drives a Cinemachine rig that shows the character from one of three views: a third-person orbit,
 * a top-down view or an isometric view. Update runs only in play mode and turns input into view
 * cycling, shoulder swaps, yaw and pitch, recentering and the overhead crosshair. LateUpdate
 * reconfigures the virtual cameras when settings change, places the shared tracking pivot and
 * steps the brain by hand. It then eases in any pending return blend and adds the decaying shot
 * kick after capturing a clean aim ray. Render callbacks shift global fog and URP shadow cascade
 * splits for orthographic output and restore them after that camera renders. Raycasts from the
 * camera toward probe bones decide when scenery around the player should dissolve.
 */
using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace RaccoonHeist
{
    /// <summary>
    /// ExecuteAlways lets LateUpdate configure and place the rig in edit mode too. Update returns
    /// early unless the application is playing, so input is read only in play mode.
    /// </summary>
    [ExecuteAlways]
    [DefaultExecutionOrder(-150)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera), typeof(CinemachineBrain))]
    public sealed class RaccoonCamera : MonoBehaviour
    {
        /// <summary>
        /// Update cycles views with ((int)view + 1) % 3, so member order sets the cycle order and
        /// the modulus must match the member count.
        /// </summary>
        public enum CameraView { ThirdPerson, TopDown, Isometric }

        [Header("View")]
        [Tooltip("Switch at edit time or during play. Only one view is active at a time.")]
        [SerializeField] private CameraView view = CameraView.ThirdPerson;
        /// <summary>
        /// Read only in Configure, which runs again after OnValidate marks settings dirty or after
        /// the view changes.
        /// </summary>
        [SerializeField, Min(0f)] private float blendTime = 0.45f;

        [Header("Third person")]
        [SerializeField] private Vector3 pivotOffset = new(0f, 0.72f, 0f);
        /// <summary>
        /// Base arm length. UpdateCombatFraming adds 0.22 at full sprint and 0.4 at full riding,
        /// then blends toward 1.4 as interiorBlend rises.
        /// </summary>
        [SerializeField, Min(0.2f)] private float distance = 2.65f;
        /// <summary>
        /// Pitch used by SnapToTarget and as the goal of recentering. Positive pitch tilts the
        /// orbit downward because it is the Euler X angle.
        /// </summary>
        [SerializeField] private float startingPitch = 8f;
        /// <summary>
        /// x is the minimum and y the maximum pitch, applied at the end of each Update.
        /// </summary>
        [SerializeField] private Vector2 pitchLimits = new(-65f, 70f);
        /// <summary>
        /// Damping for the third-person follow and the overhead trackers. The aimed damping in
        /// UpdateCombatFraming starts from twice this value on the vertical axis.
        /// </summary>
        [SerializeField, Min(0.01f)] private float followTime = 0.055f;
        /// <summary>
        /// Base perspective field of view. It is also the reference in the aim sensitivity ratio in
        /// Update.
        /// </summary>
        [SerializeField, Range(30f, 100f)] private float fieldOfView = 65f;
        /// <summary>
        /// Degrees added at full sprint; the sprint factor is forced to zero while combatHold is
        /// active.
        /// </summary>
        [SerializeField, Range(0f, 15f)] private float sprintFov = 5f;

        [Header("Combat framing")]
        [SerializeField, Min(0f)] private float shoulderOffset = 0.48f, verticalArmLength = 0.12f;
        /// <summary>
        /// Copied into rightShoulder on each OnEnable.
        /// </summary>
        [SerializeField] private bool startOnRightShoulder = true;
        [SerializeField, Min(0.01f)] private float shoulderSwapTime = 0.18f;
        /// <summary>
        /// Aiming blends toward the smaller of this and the current gameplay distance, so aiming
        /// never pushes the camera farther out.
        /// </summary>
        [SerializeField, Min(0.2f)] private float aimDistance = 1.75f;
        [SerializeField, Min(0f)] private float aimShoulderOffset = 0.4f;
        /// <summary>
        /// Field of view reached at full aimBlend, replacing sprint, riding and interior widening.
        /// </summary>
        [SerializeField, Range(30f, 100f)] private float aimFieldOfView = 50f;
        /// <summary>
        /// SmoothDamp time for aimBlend moving between 0 and 1.
        /// </summary>
        [SerializeField, Min(0.01f)] private float aimBlendTime = 0.16f;
        [Tooltip("Additional sensitivity multiplier while aiming, after matching the zoom's screen-space scale.")]
        [SerializeField, Range(0.25f, 1f)] private float aimSensitivity = 0.85f;
        [Tooltip("Keeps the lens steady between shots instead of pulsing with movement speed.")]
        [SerializeField, Min(0f)] private float combatHoldTime = 0.3f;

        [Header("Camera collision")]
        [SerializeField] private bool avoidObstacles = true;
        /// <summary>
        /// The default mask includes every layer except 2 and 5.
        /// </summary>
        [SerializeField] private LayerMask obstacleLayers = ~((1 << 2) | (1 << 5));
        [SerializeField, Range(0.05f, 0.5f)] private float cameraRadius = 0.16f;
        [SerializeField, Min(0f)] private float collisionReturnTime = 0.3f;

        [Header("Top down")]
        [SerializeField, Min(1f)] private float topDownHeight = 12f;
        /// <summary>
        /// Orthographic size, multiplied down toward overheadAimZoom while aiming.
        /// </summary>
        [SerializeField, Min(1f)] private float topDownSize = 5.5f;

        [Header("Isometric")]
        [SerializeField, Min(1f)] private float isometricDistance = 14f;
        [SerializeField, Min(1f)] private float isometricSize = 4.5f;
        /// <summary>
        /// Also used as the heading for PlanarRight while the isometric view is settled.
        /// </summary>
        [SerializeField] private float isometricHeading = 45f;
        [SerializeField, Range(15f, 75f)] private float isometricPitch = 35.264f;

        [Header("Overhead aiming")]
        [Tooltip("Mouse movement controls a single virtual crosshair while the OS cursor stays hidden.")]
        [SerializeField, Range(0.25f, 3f)] private float overheadPointerSensitivity = 1f;
        /// <summary>
        /// Distance along the stick direction from the weapon aim height to the world point that
        /// the stick crosshair tracks.
        /// </summary>
        [SerializeField, Min(1f)] private float overheadStickAimDistance = 4f;
        /// <summary>
        /// Orthographic size multiplier at full aim; for example, 5.5 × 0.85 = 4.675.
        /// </summary>
        [SerializeField, Range(0.65f, 1f)] private float overheadAimZoom = 0.85f;

        [Header("Overhead visibility")]
        [Tooltip("Extends the orthographic view behind the camera so nearby roofs and walls are not sliced by its near plane.")]
        [SerializeField, Min(1f)] private float overheadClipClearance = 150f;

        [Header("Scenery reveal")]
        [Tooltip("Dissolve scenery around the player in every camera view, including third person.")]
        [SerializeField] private bool showOccludedPlayer = true;
        [Tooltip("Player meshes protected from the dissolve and used to center its opening.")]
        [SerializeField] private SkinnedMeshRenderer[] visibilityRenderers;
        [Tooltip("Head and torso bones tested for camera obstruction. These trigger the circular reveal; they do not shape it.")]
        [SerializeField] private Transform[] visibilityProbes;
        [Tooltip("Seconds for the circular opening to expand and fade obstructing scenery.")]
        [SerializeField, Min(0f)] private float revealInDuration = 0.30f;
        [Tooltip("Seconds for the opening to shrink and restore scenery when the view clears.")]
        [SerializeField, Min(0f)] private float revealOutDuration = 0.22f;

        [Header("Look")]
        [SerializeField] private bool invertY;
        /// <summary>
        /// Mouse deltas are multiplied by mouseSensitivity without deltaTime. Stick input is
        /// multiplied by stickDegreesPerSecond × deltaTime.
        /// </summary>
        [SerializeField, Min(0f)] private float mouseSensitivity = 0.12f, stickDegreesPerSecond = 155f;
        /// <summary>
        /// Stick deflection is raised to this power; half deflection gives 0.5^1.6 ≈ 0.33 of full
        /// rate.
        /// </summary>
        [SerializeField, Range(1f, 3f)] private float stickResponsePower = 1.6f;
        [Tooltip("Automatically turns the camera behind the animal while moving. Leave off for independent manual orbit.")]
        [SerializeField] private bool autoRecenter;
        /// <summary>
        /// Seconds since the last look input before auto recentering may begin.
        /// </summary>
        [SerializeField, Min(0f)] private float recenterDelay = 1.6f;

        [Header("References")]
        [SerializeField] private Transform target;
        [SerializeField] private RaccoonMotor motor;
        [SerializeField] private RaccoonInput input;
        /// <summary>
        /// All three virtual cameras follow this transform, and its pose is overwritten in every
        /// LateUpdate and in SnapToTarget.
        /// </summary>
        [SerializeField] private Transform trackingPivot;
        [SerializeField] private CinemachineBrain brain;
        [SerializeField] private CinemachineCamera thirdPersonCamera, topDownCamera, isometricCamera;
        /// <summary>
        /// Heading for the top-down camera rotation and for the planar input axes in that view.
        /// </summary>
        [SerializeField] private float topDownHeading;

        /// <summary>
        /// settingsDirty forces Configure in the next LateUpdate. riding and armedRide come from
        /// SetRidingMode.
        /// </summary>
        private bool settingsDirty = true, riding, armedRide;
        /// <summary>
        /// yaw and pitch are the orbit angles in degrees, owned by Update. lastLook is the
        /// Time.time of the last look input, used for the recenter delay.
        /// </summary>
        private float ridingSpeed, ridingBlend, yaw, pitch, lastLook;
        /// <summary>
        /// Cached by Configure and may be null; UpdateCombatFraming then stops after the lens
        /// changes.
        /// </summary>
        private CinemachineThirdPersonFollow thirdPersonBody;
        /// <summary>
        /// Used to detect large target jumps and to carry the clean aim ray along with target
        /// movement in GetAimRay.
        /// </summary>
        private Vector3 lastTargetPosition;
        private bool initialized;
        /// <summary>
        /// The view whose priorities Configure last applied. A mismatch with view means a
        /// reconfigure is pending, and aim and axis queries fall back.
        /// </summary>
        private CameraView appliedView;
        /// <summary>
        /// Fog and cascade values captured before a render adjustment and written back when that
        /// camera finishes rendering.
        /// </summary>
        private bool fogAdjusted;
        private float savedFogStart, savedFogEnd;
        private UniversalRenderPipelineAsset adjustedShadowPipeline;
        private float savedCascade2Split;
        private Vector2 savedCascade3Split;
        private Vector3 savedCascade4Split;
        /// <summary>
        /// While returnDuration is above zero a BlendFrom is running; aim, kicks and planar axes
        /// treat that as unsettled.
        /// </summary>
        private float returnElapsed, returnDuration;
        private Vector3 returnPosition;
        private Quaternion returnRotation;
        private Matrix4x4 returnProjection;
        private bool interiorMode;
        private float interiorBlend, interiorHold;
        /// <summary>
        /// Normalized position within the camera pixel rect, measured from the bottom-left corner,
        /// and clamped to 0.02 to 0.98.
        /// </summary>
        private Vector2 overheadPointer = new(0.5f, 0.7f);
        private float weaponAimHeight = 0.677f;
        private float aimBlend, aimVelocity, shoulderSide, shoulderVelocity, fovVelocity, distanceVelocity;
        private float combatHold;
        private bool rightShoulder;
        private bool recentering;
        /// <summary>
        /// The output camera's ray captured in LateUpdate before the shot kick rotates the camera,
        /// so recoil does not move the aim.
        /// </summary>
        private Ray cleanAimRay;
        private bool hasCleanAim;
        private Vector3 overheadStickDirection;
        private bool overheadAimInitialized;
        private bool overheadStickMode;
        /// <summary>
        /// Kick angles in degrees: x adds to pitch, where negative tilts upward, and y adds to yaw.
        /// </summary>
        private Vector2 shotKick, shotKickVelocity;
        private float shotRecovery = 0.075f;
        /// <summary>
        /// Set by other code; each entry is asked whether it blocks a reveal ray after the physics
        /// hits are checked.
        /// </summary>
        internal IReadOnlyList<QuantumVehicleView> VehicleOccluders;
        internal HeistAimAssist ControllerAimAssist;
        /// <summary>
        /// Linear progress from 0 to 1; revealFrame guards it so it advances once per frame.
        /// </summary>
        private float revealProgress;
        private int revealFrame = -1;

        /// <summary>
        /// Riding blocks shoulder swaps, kicks and combat framing unless armed is true. Riding
        /// speed widens the field of view by up to 7 degrees at speed 10.
        /// </summary>
        public void SetRidingMode(bool active, float speed, bool armed = false)
        {
            // armed is ignored when active is false, and speed is stored as zero then.
            riding = active;
            armedRide = active && armed;
            ridingSpeed = active ? speed : 0f;
        }

        /// <summary>
        /// Enables a small close-range addition only; the outside preset remains the base.
        /// A short hold keeps the interior framing briefly after leaving.
        /// </summary>
        public void SetInteriorMode(bool value)
        {
            // The 0.25 second hold counts down in UpdateCombatFraming only once the mode is false.
            // Each true call restarts it.
            interiorMode = value;
            if (value) interiorHold = 0.25f;
        }
        /// <summary>
        /// The source pose and projection are applied to this camera at once. LateUpdate then eases
        /// from those values toward the Cinemachine result over the given seconds. A value of zero
        /// or less starts no blend.
        /// </summary>
        public void BlendFrom(Camera source, float seconds)
        {
            returnPosition = source.transform.position; returnRotation = source.transform.rotation;
            returnProjection = source.projectionMatrix; returnElapsed = 0f; returnDuration = seconds;
            transform.SetPositionAndRotation(returnPosition, returnRotation);
            // Assigning projectionMatrix makes it custom; LateUpdate resets it before each frame's
            // blend.
            GetComponent<Camera>().projectionMatrix = returnProjection;
        }

        public CameraView View
        {
            get => view;
            // Clearing overheadAimInitialized recenters the overhead pointer and reseeds the stick
            // direction on the next overhead update. Priorities change in the next LateUpdate.
            set { if (view == value) return; view = value; settingsDirty = true; overheadAimInitialized = false; }
        }
        public float AimBlend => aimBlend;
        /// <summary>
        /// True for both the top-down and isometric views.
        /// </summary>
        public bool OverheadAim => view != CameraView.ThirdPerson;

        /// <summary>True once the applied view is settled, with no Cinemachine or return blend in progress.</summary>
        public bool AimReady => initialized && appliedView == view && !brain.IsBlending && returnDuration <= 0f;
        /// <summary>
        /// A squared magnitude of 0.04 means stick deflection must exceed 0.2.
        /// </summary>
        public bool StickAiming => OverheadAim && overheadStickMode && input.AimStick.sqrMagnitude > 0.04f;
        /// <summary>
        /// Pixel coordinates with a bottom-left origin. Stick mode projects a world point; pointer
        /// mode scales the normalized pointer into the pixel rect.
        /// </summary>
        private Vector2 OverheadScreenPoint
        {
            get
            {
                Camera camera = brain.OutputCamera;
                Rect pixels = camera.pixelRect;
                if (overheadStickMode)
                {
                    Vector3 screen = camera.WorldToScreenPoint(target.position + Vector3.up * weaponAimHeight + overheadStickDirection * overheadStickAimDistance);
                    // Keeps the stick crosshair at least 12 pixels inside the camera rect.
                    return new Vector2(Mathf.Clamp(screen.x, pixels.xMin + 12f, pixels.xMax - 12f), Mathf.Clamp(screen.y, pixels.yMin + 12f, pixels.yMax - 12f));
                }
                return new Vector2(pixels.x + overheadPointer.x * pixels.width, pixels.y + overheadPointer.y * pixels.height);
            }
        }
        /// <summary>
        /// Called from Update only in overhead views. A pointer delta in a frame takes precedence
        /// over the stick.
        /// </summary>
        private void UpdateOverheadAim()
        {
            Rect pixels = brain.OutputCamera.pixelRect;
            // First use after enabling or a view change: the pointer starts at (0.5, 0.7) and the
            // stick direction follows the target's flattened forward.
            if (!overheadAimInitialized)
            {
                overheadAimInitialized = true;
                overheadPointer = new Vector2(0.5f, 0.7f);
                overheadStickDirection = Vector3.ProjectOnPlane(target.forward, Vector3.up).normalized;
            }
            if (input.AimPointerDelta.sqrMagnitude > 0.01f)
            {
                // When switching from stick to pointer, the stick's screen point becomes the
                // pointer position so the crosshair does not jump.
                if (overheadStickMode)
                {
                    Vector2 current = OverheadScreenPoint;
                    overheadPointer = new Vector2((current.x - pixels.x) / Mathf.Max(1f, pixels.width), (current.y - pixels.y) / Mathf.Max(1f, pixels.height));
                }
                overheadStickMode = false;
                // For example, a 96 pixel delta on a 1920 pixel wide camera moves the pointer 0.05
                // in x at sensitivity 1.
                overheadPointer += new Vector2(input.AimPointerDelta.x / Mathf.Max(1f, pixels.width), input.AimPointerDelta.y / Mathf.Max(1f, pixels.height)) * overheadPointerSensitivity;
                overheadPointer.x = Mathf.Clamp(overheadPointer.x, 0.02f, 0.98f);
                overheadPointer.y = Mathf.Clamp(overheadPointer.y, 0.02f, 0.98f);
            }
            else if (input.AimStick.sqrMagnitude > 0.04f)
            {
                overheadStickMode = true;
                // Stick axes are mapped onto the camera's ground-plane axes, so pushing up aims
                // away from the camera.
                overheadStickDirection = (PlanarRight * input.AimStick.x + PlanarForward * input.AimStick.y).normalized;
            }
        }

        /// <summary>
        /// Adds a small camera kick for a shot. LateUpdate applies it to the rendered camera
        /// and damps it out; the clean aim ray is taken before the kick is applied.
        /// </summary>
        public void ReactToShot(WeaponFeedback feedback, int sequence)
        {
            // Kicks apply only in a settled third-person view during active gameplay, when not
            // riding or when riding armed, and when the feedback requests a kick.
            if (!(isActiveAndEnabled && input.GameplayActive && (!riding || armedRide) && view == CameraView.ThirdPerson && feedback.CameraKick && !brain.IsBlending) || returnDuration > 0f) return;
            float kickScale = Mathf.Lerp(1f, feedback.AimedKickScale, aimBlend);
            // Negative x pitches upward. Even sequence numbers kick yaw negative and odd ones
            // positive. For example, 1.5 degrees at full aim with an aimed scale of 0.5 adds
            // -0.75.
            shotKick += new Vector2(-feedback.CameraKickDegrees, (sequence % 2 == 0 ? -1f : 1f) * feedback.CameraSideKick) * kickScale;
            // Repeated shots add up, but the total kick is capped at 2 degrees.
            shotKick = Vector2.ClampMagnitude(shotKick, 2f);
            // Zeroing velocity makes the decay in LateUpdate start from rest at the new offset.
            shotKickVelocity = Vector2.zero;
            // Recovery time feeds the SmoothDamp in LateUpdate, with a floor of 0.03 seconds.
            shotRecovery = Mathf.Max(0.03f, feedback.CameraRecovery);
        }


        public void ReactToMelee(bool contact, int sequence)
        {
            // Unlike shots, melee kicks are blocked during any ride, armed or not.
            if (!(isActiveAndEnabled && input.GameplayActive && !riding && view == CameraView.ThirdPerson && !brain.IsBlending) || returnDuration > 0f) return;
            // Contact pitches 0.65 degrees upward; a miss dips 0.22 degrees downward. The side
            // direction alternates with sequence parity as for shots.
            shotKick += new Vector2(contact ? -0.65f : 0.22f, (sequence % 2 == 0 ? -1f : 1f) * (contact ? 0.18f : 0.1f));
            shotKick = Vector2.ClampMagnitude(shotKick, 1.2f);
            shotKickVelocity = Vector2.zero;
            shotRecovery = contact ? 0.075f : 0.12f;
        }
        public void SetWeaponAimHeight(float height) => weaponAimHeight = height;

        /// <summary>Crosshair position derived from the same clean ray used for aiming.</summary>
        public Vector2 AimScreenPosition
        {
            // Results use a top-left origin, so y is flipped against Screen.height.
            get
            {
                if (OverheadAim && initialized)
                {
                    Vector2 p = OverheadScreenPoint;
                    return new Vector2(p.x, Screen.height - p.y);
                }
                // Before any clean ray exists, the result is the screen center.
                if (!hasCleanAim || brain == null || brain.OutputCamera == null) return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                // A point 100 units along the clean ray is projected back to screen space.
                Vector3 screen = brain.OutputCamera.WorldToScreenPoint(cleanAimRay.GetPoint(100f));
                return new Vector2(screen.x, Screen.height - screen.y);
            }
        }

        /// <summary>
        /// Returns the output-camera aiming ray. In third person the last clean ray is carried to the
        /// current yaw, pitch and target position, so aim does not lag behind camera damping.
        /// </summary>
        public Ray GetAimRay()
        {
            // Overhead views cast from the crosshair pixel, so no rotation carry is needed.
            Camera camera = brain.OutputCamera;
            if (OverheadAim && initialized) return camera.ScreenPointToRay(OverheadScreenPoint);
            Ray ray = hasCleanAim ? cleanAimRay : camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            // While a view or return blend is running, the stored ray is returned unchanged.
            if (!(initialized && view == CameraView.ThirdPerson && appliedView == view && !brain.IsBlending) || returnDuration > 0f) return ray;

            // This rotation turns the pivot's orientation from the last LateUpdate into the
            // current yaw and pitch. Look input applied in Update since then is included, and
            // GetAimRay is called from Update for aim assist.
            Quaternion borrowedRotation = Quaternion.Euler(pitch, yaw, 0f) * Quaternion.Inverse(trackingPivot.rotation);
            // The origin rotates about the pivot and then shifts by how far the target has moved
            // since LateUpdate last recorded it.
            ray.origin = trackingPivot.position + borrowedRotation * (ray.origin - trackingPivot.position) + (target.position - lastTargetPosition);
            ray.direction = borrowedRotation * ray.direction;
            return ray;
        }
        public bool ShowOccludedPlayer => showOccludedPlayer;
        public SkinnedMeshRenderer[] VisibilityRenderers => visibilityRenderers;
        /// <summary>Eases the circular opening in or out, advancing once per frame.</summary>
        internal float UpdateSceneryReveal(bool obstructed)
        {
            // The frame guard lets several callers in one frame share one step. Unscaled time
            // capped at 0.05 seconds keeps the reveal moving while paused and limits jumps after
            // hitches.
            if (revealFrame != Time.frameCount)
            {
                revealFrame = Time.frameCount;
                float duration = obstructed ? revealInDuration : revealOutDuration;
                // With the default 0.30 second reveal at 60 frames per second, each frame steps
                // about 0.056, so a full opening takes roughly 18 frames.
                revealProgress = Mathf.MoveTowards(revealProgress, obstructed ? 1f : 0f, duration > 0f ? Mathf.Min(Time.unscaledDeltaTime, 0.05f) / duration : 1f);
            }
            // SmoothStep eases the linear progress at both ends.
            return Mathf.SmoothStep(0f, 1f, revealProgress);
        }
        private void ResetSceneryReveal()
        {
            revealProgress = 0f;
            revealFrame = -1;
        }
        public bool IsViewObstructed(Camera camera, Vector3 fallbackPoint)
        {
            // Without probes, the caller's fallback point is tested instead.
            if (visibilityProbes == null || visibilityProbes.Length == 0) return RevealProbeBlocked(camera, fallbackPoint);
            // Any single blocked probe is enough to report obstruction.
            for (int i = 0; i < Mathf.Min(visibilityProbes.Length, 4); i++) if (visibilityProbes[i] != null && RevealProbeBlocked(camera, visibilityProbes[i].position)) return true;
            return false;
        }
        /// <summary>
        /// Shared buffer; RaycastNonAlloc ignores hits beyond its 32 slots.
        /// </summary>
        private readonly RaycastHit[] revealHits = new RaycastHit[32];
        private bool RevealProbeBlocked(Camera camera, Vector3 point)
        {
            Vector3 viewport = camera.WorldToViewportPoint(point);
            // Points outside the viewport, or behind a perspective camera, never count as
            // obstructed. Orthographic cameras skip the depth test because their near plane is
            // negative.
            if (!(camera.orthographic || viewport.z > 0f) || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f) return false;

            Ray ray = camera.ViewportPointToRay(viewport);
            // Stop just short of the probe so surfaces at the point itself do not count.
            float rayDistance = Vector3.Dot(point - ray.origin, ray.direction) - 0.06f;
            // A probe within 0.06 units of the ray origin along the ray cannot be blocked.
            if (rayDistance <= 0f) return false;
            // Only layers the camera renders can block; trigger colliders are ignored.
            int hitCount = Physics.RaycastNonAlloc(ray, revealHits, rayDistance, camera.cullingMask, QueryTriggerInteraction.Ignore);
            Vector4 groundPlane = RevealGroundPlane;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = revealHits[i];
                // Colliders under the motor's hierarchy are the player's own and never block.
                if (hit.collider == null || motor != null && hit.collider.transform.IsChildOf(motor.transform)) continue;
                // Vehicle colliders are skipped here and handled by VehicleOccluders. Hits no more
                // than 0.1 units above the ground plane are floor, not obstruction.
                bool blocking = hit.collider.GetComponentInParent<QuantumVehicleView>() == null && Vector4.Dot(groundPlane, new Vector4(hit.point.x, hit.point.y, hit.point.z, 1f)) > 0.1f;
                if (blocking) return true;
            }
            if (VehicleOccluders != null)
                for (int i = 0; i < VehicleOccluders.Count; i++) if (VehicleOccluders[i] != null && VehicleOccluders[i].BlocksSceneryReveal(ray, rayDistance, camera.cullingMask, groundPlane)) return true;
            return false;
        }
        public Vector4 RevealGroundPlane
        {
            get
            {
                // The plane passes through the motor if present, otherwise the target, otherwise
                // this transform.
                Vector3 point = motor != null ? motor.transform.position : target != null ? target.position : transform.position;
                // The ground normal is used only when grounded on a slope under 60 degrees
                // (normal.y above 0.5); otherwise the plane is horizontal.
                Vector3 normal = motor != null && motor.IsGrounded && motor.GroundNormal.y > 0.5f ? motor.GroundNormal.normalized : Vector3.up;
                // Packed as (n, -n·p), so the dot with (point, 1) gives signed height above the
                // plane.
                return new Vector4(normal.x, normal.y, normal.z, -Vector3.Dot(normal, point));
            }
        }
        /// <summary>The active camera's ground-parallel right axis, shared by input and movement.</summary>
        public Vector3 PlanarRight
        {
            get
            {
                // A settled view uses its configured heading instead of the rendered transform, so
                // shot kick and damping do not bend movement input.
                if (initialized && appliedView == view && brain != null && !brain.IsBlending && returnDuration <= 0f)
                {
                    float heading = view == CameraView.ThirdPerson ? yaw : view == CameraView.TopDown ? topDownHeading : isometricHeading;
                    return Quaternion.Euler(0f, heading, 0f) * Vector3.right;
                }
                Vector3 planarRight = Vector3.ProjectOnPlane(transform.right, Vector3.up);
                // During blends the flattened camera right is used. If that projection is near
                // zero, the axis falls back to yaw.
                return planarRight.sqrMagnitude > 0.001f ? planarRight.normalized : Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
            }
        }
        /// <summary>
        /// Cross(right, up) gives the horizontal forward; for example, right (1,0,0) gives forward
        /// (0,0,1).
        /// </summary>
        public Vector3 PlanarForward => Vector3.Cross(PlanarRight, Vector3.up);

        private bool HasReferences =>
            target != null && motor != null && input != null && trackingPivot != null && brain != null &&
            thirdPersonCamera != null && topDownCamera != null && isometricCamera != null;

        /// <summary>
        /// Subscribing comes before the reference check, so the unsubscribe in OnDisable always
        /// pairs with it even when Configure is skipped.
        /// </summary>
        private void OnEnable()
        {
            hasCleanAim = false; shotKick = shotKickVelocity = Vector2.zero; initialized = false; rightShoulder = startOnRightShoulder; shoulderSide = rightShoulder ? 1f : 0f; aimBlend = aimVelocity = shoulderVelocity = fovVelocity = distanceVelocity = combatHold = 0f; recentering = false;
            ResetSceneryReveal();

            // Keep players unobscured no matter which priority camera is currently live.
            if (visibilityRenderers != null)
            {
                var block = new MaterialPropertyBlock();
                foreach (SkinnedMeshRenderer renderer in visibilityRenderers)
                {
                    if (renderer == null) continue;
                    // Reading the existing block first keeps other per-renderer properties. Clear
                    // stops values carrying over to the next renderer.
                    renderer.GetPropertyBlock(block); block.SetFloat("_OcclusionProtected", 1f); renderer.SetPropertyBlock(block); block.Clear();
                }
            }

            RenderPipelineManager.beginCameraRendering += BeginCameraRendering;
            RenderPipelineManager.endCameraRendering += EndCameraRendering;
            settingsDirty = true;
            if (!HasReferences) return;
            Configure();
            SnapToTarget();
        }

        /// <summary>
        /// Inspector edits mark settings dirty, so the next LateUpdate reconfigures.
        /// </summary>
        private void OnValidate() => settingsDirty = true;

        /// <summary>
        /// Adjustments apply only when the brain's output camera is orthographic with a negative
        /// near plane, which is what the overhead lenses set.
        /// </summary>
        private void BeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            // Only the output game camera sees adjusted shadows or fog.
            if (brain == null || camera != brain.OutputCamera || !camera.orthographic || camera.nearClipPlane >= 0f) return;

            AdjustShadowCascades(camera);
            if (!RenderSettings.fog || RenderSettings.fogMode != FogMode.Linear) return;
            savedFogStart = RenderSettings.fogStartDistance;
            savedFogEnd = RenderSettings.fogEndDistance;
            // Fog distances shift by the extra depth between the negative near plane and 0.06. For
            // example, a start of 20 with a near plane of -150 becomes 170.06.
            float intervening = 0.06f - camera.nearClipPlane;
            RenderSettings.fogStartDistance = savedFogStart + intervening;
            RenderSettings.fogEndDistance = savedFogEnd + intervening;
            // The flag ensures RestoreFog writes values back only once per adjustment.
            fogAdjusted = true;
        }

        private void EndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            // Restoring right after the output camera renders means other cameras and the next
            // frame see the original global settings.
            if (brain == null || camera != brain.OutputCamera) return;
            RestoreFog();
            RestoreShadowCascades();
        }

        private void AdjustShadowCascades(Camera camera)
        {
            // Shift the cascade splits to account for the negative near plane. The pipeline
            // asset is global, so only one adjustment is held until it is restored.
            if (!(GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset pipeline) || pipeline.shadowCascadeCount < 2 || adjustedShadowPipeline != null)
                return;
            // Splits are fractions of the shadow range; they are rescaled so each still lands at
            // the same world distance measured from the shifted near plane.
            float shadowRange = Mathf.Min(pipeline.shadowDistance, camera.farClipPlane);
            if (shadowRange <= 0f) return;

            // The stored pipeline also marks an adjustment as held, which blocks a second one
            // until RestoreShadowCascades clears it.
            adjustedShadowPipeline = pipeline;
            savedCascade2Split = pipeline.cascade2Split;
            savedCascade3Split = pipeline.cascade3Split;
            savedCascade4Split = pipeline.cascade4Split;

            // Example with shadow distance 50 and near plane -150: range 200, nearStart 0.75,
            // scale 0.25. A 0.25 split becomes 0.8125, and 0.8125 × 200 − 150 = 12.5 units, as
            // before.
            float range = shadowRange - camera.nearClipPlane;
            float nearStart = -camera.nearClipPlane / range;
            float scale = shadowRange / range;
            switch (pipeline.shadowCascadeCount)
            {
                case 2: pipeline.cascade2Split = nearStart + savedCascade2Split * scale; break;
                case 3: pipeline.cascade3Split = Vector2.one * nearStart + savedCascade3Split * scale; break;
                case 4: pipeline.cascade4Split = Vector3.one * nearStart + savedCascade4Split * scale; break;
            }
        }

        private void RestoreShadowCascades()
        {
            if (adjustedShadowPipeline == null) return;
            // All three split fields are written back whatever the cascade count, matching the
            // values saved together.
            adjustedShadowPipeline.cascade2Split = savedCascade2Split;
            adjustedShadowPipeline.cascade3Split = savedCascade3Split;
            adjustedShadowPipeline.cascade4Split = savedCascade4Split;
            adjustedShadowPipeline = null;
        }

        private void RestoreFog()
        {
            if (!fogAdjusted) return;
            RenderSettings.fogStartDistance = savedFogStart;
            RenderSettings.fogEndDistance = savedFogEnd;
            fogAdjusted = false;
        }

        private void OnDisable()
        {
            // Unsubscribes, restores global fog and shadows, clears transient state and drops any
            // custom projection left by a return blend.
            hasCleanAim = false; overheadAimInitialized = overheadStickMode = false; shotKick = shotKickVelocity = Vector2.zero; ResetSceneryReveal(); RenderPipelineManager.beginCameraRendering -= BeginCameraRendering; RenderPipelineManager.endCameraRendering -= EndCameraRendering; RestoreFog(); RestoreShadowCascades(); returnDuration = 0f; initialized = false; aimBlend = aimVelocity = shoulderVelocity = fovVelocity = distanceVelocity = combatHold = 0f; recentering = riding = armedRide = interiorMode = false; ridingBlend = ridingSpeed = interiorBlend = interiorHold = 0f; GetComponent<Camera>().ResetProjectionMatrix();
        }

        /// <summary>Returns the third-person view directly behind the character.</summary>
        public void SnapToTarget()
        {
            // Drops kick and reveal state, puts yaw behind the target at startingPitch and clears
            // damping velocities.
            if (!HasReferences) return;
            hasCleanAim = false; shotKick = shotKickVelocity = Vector2.zero; ResetSceneryReveal();
            yaw = target.eulerAngles.y;
            pitch = startingPitch;
            lastLook = Time.time;
            recentering = false;
            distanceVelocity = fovVelocity = shoulderVelocity = aimVelocity = 0f;
            lastTargetPosition = target.position;
            // Riding framing snaps fully on or off instead of easing.
            ridingBlend = riding ? 1f : 0f;

            // Uses the same pivot formula as LateUpdate, so the snapped pose matches the next
            // frame.
            trackingPivot.SetPositionAndRotation(target.position + pivotOffset + Vector3.up * (ridingBlend * 0.18f), Quaternion.Euler(pitch, yaw, 0f));
            // Invalidating previous state and resetting the brain makes every camera jump to the
            // new pose without damping or blending.
            thirdPersonCamera.PreviousStateIsValid = false;
            topDownCamera.PreviousStateIsValid = false;
            isometricCamera.PreviousStateIsValid = false;
            brain.ResetState();

            // Setting initialized lets Update process input and marks aim queries as available.
            initialized = true;
        }

        private void Configure()
        {
            // Manual updates let LateUpdate step the brain only after the pivot and overhead
            // rotations for this frame are in place.
            brain.UpdateMethod = CinemachineBrain.UpdateMethods.ManualUpdate;
            brain.BlendUpdateMethod = CinemachineBrain.BrainUpdateMethods.LateUpdate;
            // Enabling the lens mode override on the brain is what lets the overhead cameras
            // switch to orthographic through their own ModeOverride.
            brain.LensModeOverride = new CinemachineBrain.LensModeOverrideSettings
            {
                Enabled = true, DefaultMode = LensSettings.OverrideModes.Perspective
            };
            brain.DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, blendTime);

            ConfigureLens(thirdPersonCamera, orthographic: false, size: 5f);
            thirdPersonBody = thirdPersonCamera.GetComponent<CinemachineThirdPersonFollow>();
            if (thirdPersonBody != null)
            {
                thirdPersonBody.ShoulderOffset = Vector3.right * shoulderOffset;
                thirdPersonBody.VerticalArmLength = verticalArmLength;
                // Starting from the current shoulderSide keeps a reconfigure during a swap from
                // jumping sides.
                thirdPersonBody.CameraSide = shoulderSide;
                thirdPersonBody.CameraDistance = distance;
                thirdPersonBody.Damping = new Vector3(followTime, followTime * 1.5f, followTime);
                thirdPersonBody.AvoidObstacles = new CinemachineThirdPersonFollow.ObstacleSettings
                {
                    Enabled = avoidObstacles, CollisionFilter = obstacleLayers,
                    IgnoreTag = target.tag, CameraRadius = cameraRadius,
                    DampingIntoCollision = 0f, DampingFromCollision = collisionReturnTime
                };
            }
            // Disabling these extensions leaves the follow's obstacle settings as the only
            // collision handling on the third-person camera.
            CinemachineDeoccluder deoccluder = thirdPersonCamera.GetComponent<CinemachineDeoccluder>();
            if (deoccluder != null) deoccluder.enabled = false;
            CinemachineDecollider decollider = thirdPersonCamera.GetComponent<CinemachineDecollider>();
            if (decollider != null) decollider.enabled = false;

            ConfigureOverhead(topDownCamera, Quaternion.Euler(90f, topDownHeading, 0f), topDownHeight, topDownSize);
            ConfigureOverhead(isometricCamera, Quaternion.Euler(isometricPitch, isometricHeading, 0f), isometricDistance, isometricSize);

            // The brain blends between priority changes using DefaultBlend.
            thirdPersonCamera.Priority = view == CameraView.ThirdPerson ? 100 : 0;
            topDownCamera.Priority = view == CameraView.TopDown ? 100 : 0;
            isometricCamera.Priority = view == CameraView.Isometric ? 100 : 0;
            appliedView = view;
            settingsDirty = false;
        }

        private void ConfigureLens(CinemachineCamera camera, bool orthographic, float size)
        {
            // Every camera follows the shared pivot and uses no LookAt target, so rotation comes
            // from the pivot or a fixed transform rotation.
            camera.Follow = trackingPivot;
            camera.LookAt = null;
            // Standby cameras keep updating, so a blend starts from where the incoming camera
            // already is.
            camera.StandbyUpdate = CinemachineVirtualCameraBase.StandbyUpdateMode.Always;
            camera.Lens.ModeOverride = orthographic ? LensSettings.OverrideModes.Orthographic : LensSettings.OverrideModes.Perspective;
            camera.Lens.FieldOfView = fieldOfView;
            camera.Lens.OrthographicSize = size;
            // Negative near clipping extends the orthographic frustum backwards from
            // the overhead camera so nearby roofs and walls are not sliced.
            camera.Lens.NearClipPlane = orthographic ? -overheadClipClearance : 0.06f;
            camera.Lens.FarClipPlane = 1000f;
        }

        private void ConfigureOverhead(CinemachineCamera camera, Quaternion rotation, float offset, float size)
        {
            ConfigureLens(camera, orthographic: true, size: size);
            camera.transform.rotation = rotation;
            CinemachineFollow tracker = camera.GetComponent<CinemachineFollow>();
            if (tracker == null) return;
            // World-space binding keeps the overhead offset from turning with the pivot's yaw.
            tracker.TrackerSettings.BindingMode = Unity.Cinemachine.TargetTracking.BindingMode.WorldSpace;
            tracker.TrackerSettings.PositionDamping = new Vector3(followTime, followTime, followTime);
            // The offset runs along the rotation's back axis. For top-down, a 90 degree pitch
            // points it straight up, putting the camera 12 units above the pivot by default.
            tracker.FollowOffset = rotation * Vector3.back * offset;
        }

        private void Update()
        {
            // Nothing is read until SnapToTarget has initialized the rig and gameplay input is
            // active.
            if (!Application.isPlaying || !initialized || Time.deltaTime <= 0f || !input.GameplayActive) return;
            // Going through the View setter marks settings dirty and resets the overhead aim.
            if (input.CycleCameraPressed) View = (CameraView)(((int)view + 1) % 3);
            // Overhead views skip orbit input, so yaw and pitch keep their values for the return
            // to third person.
            if (view != CameraView.ThirdPerson) { UpdateOverheadAim(); return; }
            // Shoulder swaps are allowed when not riding, or when riding armed.
            if (input.SwapShoulderPressed && (!riding || armedRide)) rightShoulder = !rightShoulder;

            Vector2 look = input.Look;
            if (input.UsingController)
            {
                // Controller settings return degrees for this frame, so no further rate is
                // applied. invertY is not used on this path.
                look = input.ControllerSettings.LookDegrees(look, aimBlend, Time.deltaTime);
                // Aim assist receives the ray built from yaw and pitch before this frame's
                // controller look is added.
                if (ControllerAimAssist != null) look = ControllerAimAssist.Apply(GetAimRay(), look, Time.deltaTime);
                yaw += look.x;
                pitch -= look.y;
                if (look.sqrMagnitude > 1e-6f) { lastLook = Time.time; recentering = false; }
            }
            else if (look.sqrMagnitude > 0.001f)
            {
                if (!input.LookIsPointer)
                {
                    // Non-pointer look gets the response curve; direction is kept and only the
                    // magnitude is reshaped.
                    float magnitude = Mathf.Clamp01(look.magnitude);
                    look = look.normalized * Mathf.Pow(magnitude, stickResponsePower);
                }
                float aimScale = Mathf.Tan(thirdPersonCamera.Lens.FieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                // Example stick rate at 60 frames per second: 155 × 0.0167 ≈ 2.6 degrees per frame
                // at full deflection, reduced toward about 0.62 of that at full aim.
                float rate = (input.LookIsPointer ? mouseSensitivity : stickDegreesPerSecond * Time.deltaTime) * Mathf.Lerp(1f, aimScale * aimSensitivity, aimBlend);
                yaw += look.x * rate;
                pitch += look.y * rate * (invertY ? 1f : -1f);
                lastLook = Time.time;
                recentering = false;
            }
            // A recenter press eases the camera back behind the animal until look input interrupts it.
            if (input.RecenterPressed) { recentering = true; lastLook = Time.time; }
            if (recentering)
            {
                // Frame-rate independent easing; at 60 frames per second each frame closes about
                // 23 percent of the remaining angle.
                float blend = 1f - Mathf.Exp(-16f * Time.deltaTime);
                yaw = Mathf.LerpAngle(yaw, target.eulerAngles.y, blend);
                pitch = Mathf.Lerp(pitch, startingPitch, blend);
                // Recentering stops once both angles are within 0.1 degrees, or earlier when new
                // look input clears the flag.
                if (Mathf.Abs(Mathf.DeltaAngle(yaw, target.eulerAngles.y)) < 0.1f && Mathf.Abs(pitch - startingPitch) < 0.1f)
                    recentering = false;
            }
            else if (autoRecenter && !input.AimHeld && !input.FireHeld && combatHold <= 0f &&
                     Time.time - lastLook > recenterDelay && input.Move.y > 0.7f &&
                     Mathf.Abs(input.Move.x) < 0.2f && motor.Speed > 1.5f)
                yaw = Mathf.LerpAngle(yaw, target.eulerAngles.y, 1f - Mathf.Exp(-1.2f * Time.deltaTime));
            // Yaw wraps into 0 to 360 and pitch is clamped every frame, including after
            // recentering.
            yaw = Mathf.Repeat(yaw, 360f);
            pitch = Mathf.Clamp(pitch, pitchLimits.x, pitchLimits.y);
        }

        /// <summary>
        /// Order matters: reconfigure, snap on a jump of more than 5 units, update framing, place
        /// the pivot, step the brain, reset the projection, ease any return blend, capture the
        /// clean ray and finally add the kick.
        /// </summary>
        private void LateUpdate()
        {
            if (!HasReferences) return;

            // Reconfigure only when settings or the view changed.
            if (settingsDirty || appliedView != view) Configure();

            // A large jump of the target snaps the camera back behind it.
            if (!initialized || (target.position - lastTargetPosition).sqrMagnitude > 25f) SnapToTarget();
            // Recorded after the jump check; GetAimRay measures target movement against this value
            // during the next Update.
            lastTargetPosition = target.position;

            // Advance gameplay-aware framing before Cinemachine evaluates the rig.
            if (Application.isPlaying) UpdateCombatFraming();
            trackingPivot.SetPositionAndRotation(target.position + pivotOffset + Vector3.up * (ridingBlend * 0.18f), Quaternion.Euler(pitch, yaw, 0f));

            // Overhead rotations are reapplied every frame, so heading and pitch edits take effect
            // without a full reconfigure.
            topDownCamera.transform.rotation = Quaternion.Euler(90f, topDownHeading, 0f);
            isometricCamera.transform.rotation = Quaternion.Euler(isometricPitch, isometricHeading, 0f);
            brain.ManualUpdate();
            Camera cam = brain.OutputCamera;
            // Resetting the projection each frame drops the blended matrix written in the previous
            // frame so the lerp below starts from the camera's own projection.
            if (cam != null) { cam.nearClipPlane = cam.orthographic ? -overheadClipClearance : 0.06f; cam.ResetProjectionMatrix(); }
            if (cam != null && returnDuration > 0f)
            {
                // Return blend time is capped at 0.05 seconds per frame so a hitch cannot skip
                // most of the transition.
                returnElapsed += Mathf.Min(Time.deltaTime, 0.05f);
                float t = Mathf.Clamp01(returnElapsed / returnDuration);
                // Preserve perfect speed continuity but make the soft capture
                // and landing visibly deliberate.
                t = t * t * t * (t * (t * 6f - 15f) + 10f);
                // Lerps from the captured pose toward the pose Cinemachine just produced this
                // frame.
                transform.SetPositionAndRotation(Vector3.Lerp(returnPosition, transform.position, t), Quaternion.Slerp(returnRotation, transform.rotation, t));
                Matrix4x4 projection = cam.projectionMatrix;
                // Element-wise lerp of all 16 entries, which also lets a perspective source ease
                // into an orthographic result.
                for (int i = 0; i < 16; i++) projection[i] = Mathf.Lerp(returnProjection[i], projection[i], t);
                cam.projectionMatrix = projection;
                // Once elapsed reaches the duration, the blend ends and the camera returns to its
                // computed projection.
                if (returnElapsed >= returnDuration) { returnDuration = 0f; cam.ResetProjectionMatrix(); }
            }
            // The clean ray is captured before the kick. The kick is zeroed whenever kicks are not
            // allowed, applied to the rendered rotation, then damped toward zero over
            // shotRecovery.
            if (cam != null) { cleanAimRay = OverheadAim ? cam.ScreenPointToRay(OverheadScreenPoint) : cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)); hasCleanAim = true; if (!(Application.isPlaying && input.GameplayActive && (!riding || armedRide) && view == CameraView.ThirdPerson && !brain.IsBlending) || returnDuration > 0f) shotKick = shotKickVelocity = Vector2.zero; cam.transform.rotation *= Quaternion.Euler(shotKick.x, shotKick.y, 0f); if (Time.deltaTime > 0f) shotKick = Vector2.SmoothDamp(shotKick, Vector2.zero, ref shotKickVelocity, shotRecovery, Mathf.Infinity, Mathf.Min(Time.deltaTime, 0.05f)); }
        }

        private void UpdateCombatFraming()
        {
            // Steps are capped at 0.05 seconds; a zero step leaves all framing values untouched.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0f) return;
            bool gameplay = (!riding || armedRide) && input.GameplayActive;
            bool aiming = gameplay && input.AimHeld;
            // Holding fire or aim refreshes the hold; otherwise it counts down to zero.
            if (gameplay && (input.FireHeld || aiming)) combatHold = combatHoldTime;
            else combatHold = Mathf.Max(0f, combatHold - dt);
            aimBlend = Mathf.SmoothDamp(aimBlend, aiming ? 1f : 0f, ref aimVelocity, aimBlendTime, Mathf.Infinity, dt);
            // Overhead zoom follows the same aimBlend as the third-person framing.
            topDownCamera.Lens.OrthographicSize = topDownSize * Mathf.Lerp(1f, overheadAimZoom, aimBlend);
            isometricCamera.Lens.OrthographicSize = isometricSize * Mathf.Lerp(1f, overheadAimZoom, aimBlend);

            shoulderSide = Mathf.SmoothDamp(shoulderSide, rightShoulder ? 1f : 0f, ref shoulderVelocity, shoulderSwapTime, Mathf.Infinity, dt);
            // Riding and interior blends move linearly at 4 per second, taking 0.25 seconds from 0
            // to 1.
            ridingBlend = Mathf.MoveTowards(ridingBlend, riding ? 1f : 0f, dt * 4f);
            if (!interiorMode) interiorHold = Mathf.Max(0f, interiorHold - dt);
            interiorBlend = Mathf.MoveTowards(interiorBlend, interiorMode || interiorHold > 0f ? 1f : 0f, dt * 4f);
            // The sprint factor is 0 at speed 1.8, rises to 1 at the motor's sprint speed and is
            // clamped between.
            float sprint = input.GameplayActive && input.SprintHeld && combatHold <= 0f ? Mathf.InverseLerp(1.8f, motor.SprintSpeed, motor.Speed) : 0f;
            // Example: 65 + 5 at full sprint + 7 at riding speed 10 or more + 6 fully inside gives
            // 83 degrees. Aiming then blends toward 50.
            float targetFov = fieldOfView + sprintFov * sprint + Mathf.Clamp01(ridingSpeed / 10f) * 7f + interiorBlend * 6f;
            thirdPersonCamera.Lens.FieldOfView = Mathf.SmoothDamp(thirdPersonCamera.Lens.FieldOfView, Mathf.Lerp(targetFov, aimFieldOfView, aimBlend), ref fovVelocity, 0.1f, Mathf.Infinity, dt);
            if (thirdPersonBody == null) return;

            thirdPersonBody.CameraSide = shoulderSide;
            // Riding shrinks the shoulder offset to zero unless aiming restores it, and full
            // interior framing halves it.
            thirdPersonBody.ShoulderOffset = Vector3.right * Mathf.Lerp(shoulderOffset, aimShoulderOffset, aimBlend) * (1f - ridingBlend * (1f - aimBlend)) * (1f - 0.5f * interiorBlend);
            float gameplayDistance = Mathf.Lerp(distance + sprint * 0.22f + ridingBlend * 0.4f, 1.4f, interiorBlend);
            // Distance eases over 0.1 seconds toward the gameplay distance, or toward the smaller
            // aim distance as aimBlend rises.
            thirdPersonBody.CameraDistance = Mathf.SmoothDamp(thirdPersonBody.CameraDistance, Mathf.Lerp(gameplayDistance, Mathf.Min(aimDistance, gameplayDistance), aimBlend), ref distanceVelocity, 0.1f, Mathf.Infinity, dt);
            float aimedFollow = Mathf.Lerp(followTime, 0.025f, aimBlend);
            // Aiming tightens damping toward 0.025 horizontally and 0.045 vertically so the camera
            // tracks the target closely.
            thirdPersonBody.Damping = new Vector3(aimedFollow, Mathf.Lerp(followTime * 2f, 0.045f, aimBlend), aimedFollow);
        }
    }
}
