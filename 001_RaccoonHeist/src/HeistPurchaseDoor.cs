/*
 * Marker component that gives a swing door a non-negative route index and a hidden station id.
 */
using UnityEngine;

namespace RaccoonHeist
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SwingDoor))]
    public sealed class HeistPurchaseDoor : MonoBehaviour
    {
        [Min(0)] public int Route;
        [HideInInspector] public string StationId;
    }
}
