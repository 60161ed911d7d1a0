using UnityEngine;

namespace RaccoonHeist.Security
{
    /// <summary>
    /// A security camera in the scene. The simulation (HeistSecurity) sweeps it and measures each
    /// raccoon's exposure; this view turns the camera head to that yaw and shows the local raccoon's
    /// exposure on the recording lamp and view cone, plus the overlay while that raccoon is caught.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SecurityCameraSensor : MonoBehaviour
    {
        static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        [Tooltip("Turns about its local up by the simulated sweep yaw; its authored pose is the sweep's zero.")]
        [SerializeField] private Transform head;
        [SerializeField] private Renderer recordingLamp;
        [SerializeField] private Light viewCone;
        [Tooltip("Shown while the local raccoon is caught.")]
        [SerializeField] private GameObject blindOverlay;
        [SerializeField] private Color calmColor = new Color(0.3f, 1f, 0.45f);
        [SerializeField] private Color alertColor = new Color(1f, 0.12f, 0.08f);
        [SerializeField, Min(0.1f)] private float blinksPerSecond = 2f;

        private Quaternion restRotation;
        private float coneIntensity;
        private MaterialPropertyBlock lampProperties;
        private bool initialized;

        /// <summary>True when the simulation owns this camera's sweep and detection.</summary>
        public bool ExternalSimulation { get; set; }

        void Awake() => Initialize();

        void Initialize()
        {
            if (initialized) return;
            if (head == null) head = transform;
            restRotation = head.localRotation;
            if (viewCone != null) coneIntensity = viewCone.intensity;
            lampProperties = new MaterialPropertyBlock();
            if (blindOverlay != null) blindOverlay.SetActive(false);
            initialized = true;
        }

        /// <summary>
        /// Time is simulation seconds, so every client blinks the lamp in step. Exposure runs 0..1
        /// as the local raccoon fills its slot; yaw is HeistSecurity.Sweep in degrees.
        /// </summary>
        public void ApplyExternalState(float time, float exposure, bool blind, float yaw)
        {
            if (!ExternalSimulation) return;
            Initialize();
            head.localRotation = restRotation * Quaternion.Euler(0f, yaw, 0f);
            Color color = Color.Lerp(calmColor, alertColor, Mathf.Clamp01(exposure));
            // The lamp blinks on for the first half of each cycle; an exposed raccoon keeps it lit.
            bool lit = exposure > 0f || Mathf.Repeat(time * blinksPerSecond, 1f) < 0.5f;
            if (recordingLamp != null)
            {
                recordingLamp.GetPropertyBlock(lampProperties);
                lampProperties.SetColor(EmissionColorId, lit ? color : Color.black);
                recordingLamp.SetPropertyBlock(lampProperties);
                lampProperties.Clear();
            }
            if (viewCone != null)
            {
                viewCone.color = color;
                // The cone brightens by half again at full exposure.
                viewCone.intensity = coneIntensity * (1f + 0.5f * Mathf.Clamp01(exposure));
            }
            if (blindOverlay != null && blindOverlay.activeSelf != blind) blindOverlay.SetActive(blind);
        }
    }
}
