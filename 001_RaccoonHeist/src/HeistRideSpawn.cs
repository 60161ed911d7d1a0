/*
 * Marks a spot where a ride is set up from a prototype and config, and hides its editor preview
 * object at startup.
 */
using Quantum;
using UnityEngine;

namespace RaccoonHeist
{
    public sealed class HeistRideSpawn : MonoBehaviour
    {
        public EntityPrototype Prototype;
        public HeistRideConfig Config;
        [Tooltip("Authoring preview only. Quantum creates and owns the live vehicle.")]
        public GameObject Preview;
        private void Awake()
        {
            // Hidden in Awake, so the preview never shows beside the live ride.
            if (Preview != null) Preview.SetActive(false);
        }
    }
}
