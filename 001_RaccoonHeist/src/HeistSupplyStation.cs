/*
 * Scene component that describes a supply point by kind, weapon index, route, required region
 * bits, use range and a local-space focus box. While selected it draws its range sphere and its
 * focus box, unless the same object carries a route gate marked as placed.
 */
using Quantum;
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>Scene authoring for special gates, weapon racks and other supplies.</summary>
    public sealed class HeistSupplyStation : MonoBehaviour
    {
        [HideInInspector] public string DoorId;
        public HeistSupplyKind Kind;

        [Tooltip("Index into HeistHordeConfig.Weapons. Used only by weapon racks.")]
        public int Weapon;

        [Tooltip("Route index for a door/gate purchase. Shared by every entrance in that group.")]
        public int Route;

        [Tooltip("Region bits required to use this station: mall 1, streets 2, town 4.")]
        public int RequiredRegions = 1;

        [Range(1, 4)] public float Range = 2.5f;

        [Header("Aim target (local space; baked into Quantum)")]
        [Tooltip("Fit this box to the closed door or cache, including its visible lid. No cross-scene references are needed.")]
        public Vector3 FocusCenter = new Vector3(0, 0.5f, 0);
        public Vector3 FocusExtents = new Vector3(0.6f, 0.5f, 0.4f);

        void OnDrawGizmosSelected()
        {
            if (TryGetComponent(out HeistRouteBarrierView placer) && placer.PlacedGate)
            {
                return;
            }
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(transform.position, Range);
            var saved = Gizmos.matrix;
            // Drawing under the local-to-world matrix makes the box follow the object's rotation
            // and scale. The saved matrix is restored afterwards so later gizmos are unaffected.
            Gizmos.matrix = transform.localToWorldMatrix;
            // Extents are half sizes, so doubling them gives the full box, 1.2 by 1 by 0.8 with
            // the defaults.
            Gizmos.DrawWireCube(FocusCenter, FocusExtents * 2f);
            Gizmos.matrix = saved;
        }
    }
}
