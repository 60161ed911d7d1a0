/*
 * Holds the scene references that author a horde arena: session, config, supply stations, crew
 * starts, spawn regions and route barriers. It also holds a navigation volume, drawn as a
 * translucent wire box while the object is selected. Each spawn region groups bounding volumes
 * with a mask and a minimum distance.
 */
using Quantum;
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>
    /// Author the arena: crew starts, spawn regions, route gates and supply stations.
    /// </summary>
    public sealed class HeistHordeAuthoring : MonoBehaviour
    {
        public HeistSession Session;
        public Quantum.HeistHordeConfig Config;
        public HeistSupplyStation[] Supplies;

        [Tooltip("Four explicit crew starts inside the initial playable area. Grounded and checked during the co-op bake.")]
        public Transform[] PlayerStarts;

        public HeistSpawnRegionAuthoring[] SpawnRegions;
        public HeistRouteBarrierView[] Barriers;

        /// <summary>
        /// The default volume is centred at (-100, 10, 0) and spans 600 by 80 by 600, so it covers
        /// -400 to 200 in x, -30 to 50 in y and -300 to 300 in z.
        /// </summary>
        public Bounds NavigationBounds = new Bounds(new Vector3(-100, 10, 0), new Vector3(600, 80, 600));

        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.8f, 0.3f, 0.2f, 0.4f);
            Gizmos.DrawWireCube(NavigationBounds.center, NavigationBounds.size);
        }
    }

    [System.Serializable]
    public class HeistSpawnRegionAuthoring
    {
        public string Name;
        public Bounds[] Volumes;
        [Tooltip("Use this region for remaining reachable points outside the explicitly bounded regions. Place last.")]
        public bool RemainingWorld;
        public int Mask = 1;
        [Min(3)] public float MinimumDistance = 8;
    }
}
