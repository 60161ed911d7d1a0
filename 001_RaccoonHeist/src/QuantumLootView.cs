/*
 * Drives the view of a loot entity. On each view update it reads the HeistLoot carrier from the
 * predicted frame and finds that raccoon's carry rig. While the item is carried, it disables the
 * item's own box collider and flags its renderers as protected from the occlusion reveal. In
 * LateUpdate the item snaps to the rig's socket, offset by the configured carry position, rotation
 * and, for mouth carries, the grip point.
 */
using UnityEngine;
using Quantum;

namespace RaccoonHeist
{
    /// <summary>
    /// Order 350 runs this LateUpdate after scripts with a lower execution order.
    /// </summary>
    [DefaultExecutionOrder(350)]
    public sealed class QuantumLootView : QuantumEntityViewComponent<HeistSession>
    {
        public Vector3 CarryOffset;
        public Vector3 CarryEuler;
        public Vector3 MouthGripPoint;
        public float MouthGripThickness = 0.035f;
        public HeistCarryMode CarryMode;
        public MeshRenderer[] OcclusionRenderers { get; private set; }

        private EntityRef carrier;
        private RaccoonCarryRig rig;
        private BoxCollider cosmeticCollider;
        private bool protectedFromReveal;
        private MaterialPropertyBlock revealProperties;

        public override void OnActivate(Frame frame)
        {
            revealProperties ??= new MaterialPropertyBlock();
            cosmeticCollider = GetComponent<BoxCollider>();
            OcclusionRenderers = GetComponentsInChildren<MeshRenderer>(true);
            OnUpdateView();
        }

        public override void OnUpdateView()
        {
            if (PredictedFrame == null || !PredictedFrame.TryGet<HeistLoot>(EntityRef, out HeistLoot loot)) return;
            // The rig is looked up again while still missing, since the carrier's view may not
            // exist yet when carrying begins.
            if (carrier != loot.Carrier || (loot.Carrier.IsValid && rig == null))
            {
                carrier = loot.Carrier;
                QuantumEntityView raccoon = carrier.IsValid ? ViewContext.ViewUpdater.GetView(carrier) : null;
                rig = raccoon != null ? raccoon.GetComponent<RaccoonCarryRig>() : null;
            }
            // Remove only the cosmetic item's independent collision while it is
            // socketed; the key, its parent raccoon, and its Quantum data remain.
            if (cosmeticCollider != null) cosmeticCollider.enabled = !carrier.IsValid;
            // Renderers are touched only when the carried state flips.
            if (protectedFromReveal != carrier.IsValid)
            {
                protectedFromReveal = carrier.IsValid;
                foreach (MeshRenderer renderer in OcclusionRenderers)
                {
                    // Reading the existing block keeps other per-renderer properties, and clearing
                    // it afterwards stops them leaking into the next renderer.
                    renderer.GetPropertyBlock(revealProperties);
                    revealProperties.SetFloat("_OcclusionProtected", protectedFromReveal ? 1f : 0f);
                    renderer.SetPropertyBlock(revealProperties);
                    revealProperties.Clear();
                }
            }
        }

        private void LateUpdate()
        {
            // Follow the carrier's socket; a mouth hold also offsets by the grip point.
            if (rig != null && rig.TrySocket(out Vector3 position, out Quaternion rotation))
            {
                Quaternion finalRotation = rotation * Quaternion.Euler(CarryEuler);
                // The grip point is rotated into the final orientation and subtracted: with
                // identity rotations and a grip of (0, 0, 0.1), the item shifts 0.1 back along z.
                Vector3 grip = CarryMode == HeistCarryMode.Mouth ? finalRotation * MouthGripPoint : Vector3.zero;
                transform.SetPositionAndRotation(position + rotation * CarryOffset - grip, finalRotation);
            }
        }
    }
}
