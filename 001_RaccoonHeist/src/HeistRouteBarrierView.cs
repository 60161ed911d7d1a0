/*
 * Drives the visible panel of a route gate from the verified Quantum frame. Awake records the
 * panel's closed pose, or disables the component when the session, panel or bake index is missing.
 * LateUpdate finds the simulation entity whose barrier index equals BakedIndex, caches it, and
 * copies its position onto the panel. For retracting gates it shrinks the panel along one axis as
 * progress rises and turns the collider off once progress reaches one. When no verified frame
 * exists, the panel returns to its closed pose.
 */
using Photon.Deterministic;
using Quantum;
using UnityEngine;

namespace RaccoonHeist
{
    [DisallowMultipleComponent]
    public sealed class HeistRouteBarrierView : MonoBehaviour
    {
        public HeistSession Session;
        public BoxCollider Panel;
        [Min(0)] public int Route;
        [Tooltip("Retract the shutter into its receiving rail without needing space beyond the opening.")]
        public bool Retract;

        [Tooltip("Direction in the gate's local space. Save and bake after changing it.")]
        public HeistGateOpening OpeningDirection;

        [Header("Gate placer")]
        public bool PlacedGate;
        public Vector3 OpenOffset = Vector3.up * 5;
        [Min(0.5f)] public float OpenSeconds = 2.5f;
        public string GateName = "Gate";
        [Min(0)] public int Price = 1000;
        [Tooltip("Reserved objective bits. Zero means a normal scrap purchase. Nonzero stays locked until Quantum grants every bit.")]
        public int RequiredFlags;
        public string LockedHint = "Special requirement needed";
        public Vector3 Size = new Vector3(3, 2.6f, 0.22f);

        [HideInInspector] public int BakedIndex = -1;
        [HideInInspector] public Transform FrameVisual;
        [HideInInspector] public HeistSupplyStation Purchase;

        EntityRef entity;
        Vector3 closedPosition;
        Vector3 closedScale;

        void Awake()
        {
            if (Session == null || Panel == null || BakedIndex < 0)
            {
                Debug.LogError("Route gate needs a session, panel and completed co-op bake.", this);
                enabled = false;
                return;
            }

            closedPosition = Panel.transform.position;
            closedScale = Panel.transform.localScale;
        }

        void LateUpdate()
        {
            var frame = Session.Runner?.Game?.Frames.Verified;
            // With no runner, game or verified frame, the cached entity is dropped and the gate is
            // shown closed with its collider on.
            if (frame == null)
            {
                entity = default;
                Panel.transform.position = closedPosition;
                Panel.transform.localScale = closedScale;
                Panel.enabled = true;
                return;
            }
            // The entity is looked up again whenever it is invalid or no longer has a barrier, by
            // a linear scan for the matching baked index. If nothing matches, entity stays default
            // and the panel keeps its last pose.
            if (!entity.IsValid || !frame.Has<HeistRouteBarrier>(entity))
            {
                entity = default;
                ComponentFilter<HeistRouteBarrier> filter =
                    frame.Filter<HeistRouteBarrier>(default, default);
                while (filter.Next(out var candidate, out var barrier))
                    if (barrier.Index == BakedIndex)
                    {
                        entity = candidate;
                        break;
                    }
            }
            if (entity.IsValid && frame.TryGet<Quantum.Transform3D>(entity, out var transform))
            {
                Panel.transform.position = transform.Position.ToUnityVector3();
                if (!frame.TryGet<HeistRouteBarrier>(entity, out var dynamicBarrier))
                    return;
                // Retract and direction come from the config entry indexed by the barrier's own
                // Index, not from this component's inspector fields.
                HeistRouteBarrierDefinition definition = HeistHordeSystem.Config(frame).Barriers[dynamicBarrier.Index];
                if (definition.Retract)
                {
                    Vector3 scale = closedScale;
                    // Remaining size is floored at 0.001 so the scale never reaches zero. At
                    // progress 0.25 an east or west gate keeps 75% of its x scale; any other
                    // direction shrinks y instead.
                    float remaining = Mathf.Max(0.001f, 1 - dynamicBarrier.Progress.AsFloat);
                    if (definition.OpeningDirection == HeistGateOpening.East
                        || definition.OpeningDirection == HeistGateOpening.West)
                        scale.x *= remaining;
                    else scale.y *= remaining;
                    Panel.transform.localScale = scale;
                    // The collider stays on until progress reaches exactly one.
                    Panel.enabled = dynamicBarrier.Progress < FP._1;
                }
            }
        }
    }
}
