/*
 * A ScriptableObject asset of tunable values for gunshot and impact sound, barrel flashlight,
 * recoil, reload display, muzzle effects, tracers, impacts, the heavy explosion and local hit
 * feedback. Consumers read its public fields directly; VehicleExplosionView takes its explosion
 * settings, spark and smoke materials, LightColor, Mixer and audio distances from here. OnValidate
 * keeps the shot and impact pitch ranges ordered and the maximum audio distance above the minimum.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace RaccoonHeist
{
    // All intensities and colours are authored here so the gun, camera, reload
    // readout, hit marker, tracer and impact share one consistent style.
    [CreateAssetMenu(menuName = "Raccoon Heist/Weapon Feedback", fileName = "TurretFeedback")]
    public sealed class WeaponFeedback : ScriptableObject
    {
        [Header("Gunshot audio")]
        public bool ShotSound = true;
        [Tooltip("Random selection avoids immediate repeats when multiple clips are assigned.")]
        public AudioClip[] ShotClips;
        /// <summary>
        /// Also the output group of the vehicle explosion's AudioSource.
        /// </summary>
        public AudioMixerGroup Mixer;
        [Range(0f, 1f)] public float ShotVolume = .8f;
        /// <summary>
        /// A min/max pair with x as the lower bound; OnValidate keeps both between 0.5 and 2 with y
        /// never below x.
        /// </summary>
        public Vector2 ShotPitch = new Vector2(.94f, 1.04f);
        [Range(0f, .3f)] public float VolumeVariation = .06f;
        [Tooltip("Local gun presence. Remote shots remain fully spatial.")]
        [Range(0f, 1f)] public float LocalSpatialBlend = .2f;
        /// <summary>
        /// Also applied as the vehicle explosion AudioSource's min and max distance.
        /// </summary>
        [Min(.1f)] public float MinDistance = 3f;
        [Min(1f)] public float MaxDistance = 65f;

        [Header("Impact audio")]
        public bool ImpactSound = true;
        public AudioClip ImpactClip;
        [Range(0f, 1f)] public float ImpactVolume = .32f;
        public Vector2 ImpactPitch = new Vector2(.88f, 1.14f);

        [Header("Barrel flashlight")]
        public AudioClip FlashlightClick;
        [Range(0f, 1f)] public float FlashlightClickVolume = .3f;
        [ColorUsage(false)] public Color FlashlightColor =
            new Color(1f, .95f, .82f);
        [Range(1f, 250f)] public float FlashlightIntensity = 140f;
        [Range(3f, 50f)] public float FlashlightRange = 32f;
        [Range(20f, 90f)] public float FlashlightAngle = 64f;
        [Tooltip("Depth-clipped atmospheric beam and the small luminous barrel aperture.")]
        public Shader FlashlightBeamShader;
        [Range(0f, .15f)] public float FlashlightBeamOpacity = .075f;

        [Header("Recoil")]
        public bool MechanicalRecoil = true;
        [Range(0f, .3f)] public float BarrelTravel = .048f;
        [Range(.025f, 1f)] public float RecoilRecovery = .095f;
        [Range(0f, .15f)] public float HousingTravel = .022f;
        [Range(0f, 2f)] public float BodyRecoil = 1.7f;
        public bool CameraKick = true;
        [Range(0f, 5f)] public float CameraKickDegrees = .7f;
        [Range(0f, 2f)] public float CameraSideKick = .12f;
        [Range(.03f, 1f)] public float CameraRecovery = .075f;
        [Range(0f, 1f)] public float AimedKickScale = .55f;

        [Header("Reload presentation")]
        public bool ReloadPresentation = true;
        public Material ReloadVaporMaterial;
        [Range(35f, 85f)] public float ReloadElevation = 65f;
        [Range(-70f, 70f)] public float ReloadYaw = 22f;
        [ColorUsage(false, true)] public Color ReloadColor =
            new Color(.08f, .85f, .24f, 1f);

        [Header("Muzzle effects")]
        public bool MuzzleFlash = true;
        public Material FlashMaterial;
        [ColorUsage(false)] public Color FlashColor = new Color(1f, .7f, .2f);
        [Range(.05f, 1.5f)] public float FlashSize = .24f;
        [Range(.02f, .15f)] public float FlashDuration = .055f;
        public bool MuzzleLight = true;
        /// <summary>
        /// The vehicle explosion light reuses this colour rather than a separate explosion colour.
        /// </summary>
        [ColorUsage(false)] public Color LightColor = new Color(1f, .64f, .16f);
        [Range(0f, 30f)] public float LightIntensity = 6f;
        [Range(.25f, 10f)] public float LightRange = 2.5f;
        [Range(.03f, .15f)] public float LightDuration = .065f;
        public bool MuzzleSmoke = true;
        public bool EjectCasings = true;

        [Header("Tracers and impacts")]
        public bool Tracers = true;
        public Material TracerMaterial;
        [Range(.005f, .3f)] public float TracerWidth = .045f;
        [Range(.005f, .06f)] public float TracerSeconds = .028f;
        public bool ImpactParticles = true;
        /// <summary>
        /// The vehicle explosion also uses both materials for its spark and smoke particles.
        /// </summary>
        public Material SparkMaterial;
        public Material SmokeMaterial;
        [Range(0, 24)] public int SparkCount = 14;
        [Range(.01f, .08f)] public float SparkSize = .035f;
        [Range(0, 8)] public int DustCount = 4;
        [Range(.03f, .4f)] public float DustSize = .16f;
        [ColorUsage(false)] public Color ImpactColor = new Color(1f, .74f, .3f);

        [Header("Heavy impact explosion (presentation only)")]
        public bool Explosion = true;
        /// <summary>
        /// VehicleExplosionView's Prepare refuses to build without this material.
        /// </summary>
        public Material ExplosionMaterial;
        public AudioClip ExplosionClip;
        [Range(0f, 1f)] public float ExplosionVolume = .85f;
        /// <summary>
        /// VehicleExplosionView plays the midpoint of this range.
        /// </summary>
        public Vector2 ExplosionPitch = new Vector2(.9f, 1.06f);
        /// <summary>
        /// Scales the vehicle explosion's burst and smoke start sizes.
        /// </summary>
        [Min(.1f)] public float ExplosionSize = 1.4f;
        /// <summary>
        /// Scales burst particle lifetimes, from 0.8 to 1.1 times this value.
        /// </summary>
        [Range(.1f, 1f)] public float ExplosionDuration = .32f;
        [Range(0f, 30f)] public float ExplosionLightIntensity = 12f;
        [Range(0f, 12f)] public float ExplosionLightRange = 5f;
        /// <summary>
        /// Seconds for the explosion light to fade linearly from ExplosionLightIntensity to zero.
        /// </summary>
        [Range(.03f, .5f)] public float ExplosionLightDuration = .18f;

        [Header("Local hit feedback")]
        public bool HitMarker = true;
        [Range(.05f, .4f)] public float HitMarkerDuration = .18f;
        [Range(0f, 15f)] public float ReticleKick = 5f;
        public bool ControllerRumble = true;
        [Range(0f, 1f)] public float LowRumble = .22f;
        [Range(0f, 1f)] public float HighRumble = .38f;
        [Range(.02f, .15f)] public float RumbleDuration = .065f;

        /// <summary>
        /// Unity calls this in the editor when values change or the asset loads. Example: ShotPitch
        /// (1.2, 1.0) becomes (1.2, 1.2); MinDistance 70 with MaxDistance 65 raises MaxDistance to
        /// 70.1.
        /// </summary>
        void OnValidate()
        {
            ShotPitch.x = Mathf.Clamp(ShotPitch.x, .5f, 2f);
            ShotPitch.y = Mathf.Clamp(ShotPitch.y, ShotPitch.x, 2f);
            ImpactPitch.x = Mathf.Clamp(ImpactPitch.x, .5f, 2f);
            ImpactPitch.y = Mathf.Clamp(ImpactPitch.y, ImpactPitch.x, 2f);
            MaxDistance = Mathf.Max(MinDistance + .1f, MaxDistance);
        }
    }
}
