/*
 * Marks a grind segment by two endpoints in this object's local space and draws it in the editor
 * when the object is selected.
 */
using UnityEngine;

namespace RaccoonHeist
{
    public sealed class HeistGrindRail : MonoBehaviour
    {
        public Vector3 Start = new(0, 0.55f, -3);
        public Vector3 End = new(0, 0.55f, 3);
        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.cyan;
            // TransformPoint maps both local endpoints to world space, so the segment moves, turns
            // and scales with the object.
            Gizmos.DrawLine(transform.TransformPoint(Start), transform.TransformPoint(End));
            Gizmos.DrawWireSphere(transform.TransformPoint(Start), 0.2f);
            Gizmos.DrawWireSphere(transform.TransformPoint(End), 0.2f);
        }
    }
}
