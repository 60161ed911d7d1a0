/*
 * Pools the Unity views of Quantum entities whose prefab carries a QuantumZombieView; all other
 * views go through the base updater. Views are grouped in one bucket per prefab, and a second
 * dictionary maps each pooled instance back to its bucket so that destruction can tell pooled
 * views apart. PrepareAsync can fill buckets ahead of play. Creation takes an idle copy or builds
 * a new one, and destruction parks the view again unless its bucket already holds the idle limit.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Quantum;
using UnityEngine;

namespace RaccoonHeist
{
    public sealed class HeistEntityViewUpdater : QuantumEntityViewUpdater
    {
        private sealed class Bucket
        {
            public QuantumEntityView Prefab;
            public readonly Stack<QuantumEntityView> Idle = new Stack<QuantumEntityView>();
        }

        [SerializeField, Min(1)] private int warmRegularCopies = 2;
        [SerializeField, Min(1)] private int maximumIdleCopies = 4;
        /// <summary>
        /// Keyed by the prefab GameObject, so every EntityView asset pointing at the same prefab
        /// shares one bucket.
        /// </summary>
        private readonly Dictionary<GameObject, Bucket> buckets = new Dictionary<GameObject, Bucket>();
        private readonly Dictionary<QuantumEntityView, Bucket> owners = new Dictionary<QuantumEntityView, Bucket>();
        private Transform storage;

        private Bucket GetBucket(EntityView asset)
        {
            if (buckets.TryGetValue(asset.Prefab, out var bucket))
                return bucket;
            bucket = new Bucket { Prefab = asset.Prefab.GetComponent<QuantumEntityView>() };
            buckets.Add(asset.Prefab, bucket);
            return bucket;
        }

        private QuantumEntityView CreateInactive(Bucket bucket)
        {
            if (storage == null)
            {
                // Built on first use and left inactive, so copies instantiated under it stay
                // inactive in the hierarchy until they are moved out and switched on.
                var root = new GameObject("Inactive zombie views");
                root.SetActive(false);
                root.transform.SetParent(transform, false);
                storage = root.transform;
            }
            var view = Instantiate(bucket.Prefab, storage);
            view.gameObject.SetActive(false);
            // This registration is what lets DestroyEntityViewInstance recognise the view later
            // and recycle it.
            owners.Add(view, bucket);
            view.GetComponent<QuantumZombieView>().WarmUp();
            return view;
        }

        public async Task PrepareAsync(HeistHordeConfig config, CancellationToken token, System.Action<float> progress = null)
        {
            if (config == null || !config.Enabled) { progress?.Invoke(1f); return; }
            for (var i = 0; i < config.ZombieViews.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                var asset = QuantumUnityDB.GetGlobalAsset<EntityView>(config.ZombieViews[i]);
                var bucket = GetBucket(asset);
                // The first RegularVariants entries get warmRegularCopies copies and the rest get
                // one, all capped by the idle limit. With values 2 and 4 a regular variant gets 2;
                // with 6 and 4 it gets 4.
                var count = i < config.RegularVariants ? Mathf.Max(1, warmRegularCopies) : 1;
                count = Mathf.Min(count, Mathf.Max(1, maximumIdleCopies));
                // Copies that are already idle count toward the target, so a second call tops
                // buckets up rather than doubling them.
                while (bucket.Idle.Count < count)
                {
                    token.ThrowIfCancellationRequested();
                    bucket.Idle.Push(CreateInactive(bucket));
                    await Task.Yield();
                }
                // Progress is reported per asset: with three assets it is about 0.33, 0.67 and 1.
                // An empty list reports only the final 1.
                progress?.Invoke((i + 1f) / config.ZombieViews.Length);
            }
            progress?.Invoke(1f);
        }

        protected override QuantumEntityView CreateEntityViewInstance(EntityView asset, Vector3? position = default, Quaternion? rotation = default)
        {
            if (!asset.Prefab.TryGetComponent<QuantumZombieView>(out _))
                return base.CreateEntityViewInstance(asset, position, rotation);
            var bucket = GetBucket(asset);
            var view = bucket.Idle.Count > 0 ? bucket.Idle.Pop() : CreateInactive(bucket);
            // The parent is set without keeping the world position and the spawn pose is applied
            // after it, so the copy's old placement under storage does not carry over.
            view.transform.SetParent(ViewParentTransform != null ? ViewParentTransform : transform, false);
            view.transform.SetPositionAndRotation(position ?? Vector3.zero, rotation ?? Quaternion.identity);
            view.gameObject.SetActive(true);
            return view;
        }

        protected override void DestroyEntityViewInstance(QuantumEntityView instance)
        {
            if (!owners.TryGetValue(instance, out var bucket)) { base.DestroyEntityViewInstance(instance); return; }
            // Once the bucket already holds the limit (at least 1), the returned copy is destroyed
            // and dropped from owners instead of pooled.
            if (bucket.Idle.Count >= Mathf.Max(1, maximumIdleCopies))
            {
                owners.Remove(instance);
                Destroy(instance.gameObject);
                return;
            }
            instance.gameObject.SetActive(false);
            instance.transform.SetParent(storage, false);
            bucket.Idle.Push(instance);
        }
    }
}
