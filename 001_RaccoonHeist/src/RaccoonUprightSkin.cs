/*
 * Blends a skinned mesh between its original shape and an upright variant. The constructor caches
 * positions, normals and bone weights from both meshes, and indexes the upright arrays by the
 * original's vertex count, so the two meshes must correspond vertex for vertex. SetBlend assigns
 * one of the source meshes at the exact ends of the range. For values in between, it writes
 * interpolated data into a lazily created transition mesh, merging both sources' bone influences
 * and keeping the strongest four. Dispose puts the original mesh back and destroys the transition
 * copy.
 */
using UnityEngine;

namespace RaccoonHeist
{
    internal sealed class RaccoonUprightSkin
    {
        private readonly SkinnedMeshRenderer renderer;
        private readonly Mesh normal, upright;
        /// <summary>
        /// These scratch buffers hold up to eight merged influences (four per source) during
        /// BlendWeights, and are reused between calls.
        /// </summary>
        private readonly int[] indices = new int[8];
        private readonly float[] influences = new float[8];
        private readonly Vector3[] normalVertices, uprightVertices, normalNormals, uprightNormals, vertices, normals;
        private readonly BoneWeight[] normalWeights, uprightWeights, weights;
        private Mesh transition;
        /// <summary>
        /// The value -1 means nothing has been applied yet, so the first call always does work.
        /// </summary>
        private float applied = -1;

        public RaccoonUprightSkin(SkinnedMeshRenderer renderer, Mesh upright)
        {
            this.renderer = renderer; normal = renderer.sharedMesh; this.upright = upright;
            normalVertices = normal.vertices; uprightVertices = upright.vertices;
            normalNormals = normal.normals; uprightNormals = upright.normals;
            normalWeights = normal.boneWeights; uprightWeights = upright.boneWeights;
            vertices = new Vector3[normal.vertexCount]; normals = new Vector3[normal.vertexCount]; weights = new BoneWeight[normal.vertexCount];
        }

        public void SetBlend(float value)
        {
            value = Mathf.Clamp01(value);
            if (Mathf.Approximately(applied, value)) return;
            if (value == 0)
            {
                renderer.sharedMesh = normal;
                applied = 0;
                return;
            }

            if (value == 1)
            {
                renderer.sharedMesh = upright;
                applied = 1;
                return;
            }

            // Interior changes smaller than 0.025 are ignored, so slow blends update in steps;
            // with 0.5 applied, a request for 0.52 does nothing.
            if (Mathf.Abs(applied - value) < 0.025f)
                return;

            if (transition == null)
            {
                // The transition mesh is copied from the original once and then rewritten in
                // place. MarkDynamic flags it for frequent updates.
                transition = Object.Instantiate(normal);
                transition.name = "Raccoon upright transition";
                transition.MarkDynamic();
            }

            for (var i = 0; i < vertices.Length; i++)
            {
                vertices[i] = Vector3.LerpUnclamped(normalVertices[i], uprightVertices[i], value);
                // Normals are renormalised because interpolating between two unit vectors shortens
                // the result.
                normals[i] = Vector3.LerpUnclamped(normalNormals[i], uprightNormals[i], value).normalized;
                weights[i] = BlendWeights(normalWeights[i], uprightWeights[i], value);
            }

            transition.vertices = vertices;
            transition.normals = normals;
            transition.boneWeights = weights;
            // The bounds cover both poses, so culling stays valid at any blend value.
            var bounds = normal.bounds;
            bounds.Encapsulate(upright.bounds);
            transition.bounds = bounds;
            renderer.sharedMesh = transition;
            applied = value;
        }

        private BoneWeight BlendWeights(BoneWeight a, BoneWeight b, float t)
        {
            var count = 0;
            Add(a.boneIndex0, a.weight0 * (1 - t), ref count);
            Add(a.boneIndex1, a.weight1 * (1 - t), ref count);
            Add(a.boneIndex2, a.weight2 * (1 - t), ref count);
            Add(a.boneIndex3, a.weight3 * (1 - t), ref count);
            Add(b.boneIndex0, b.weight0 * t, ref count);
            Add(b.boneIndex1, b.weight1 * t, ref count);
            Add(b.boneIndex2, b.weight2 * t, ref count);
            Add(b.boneIndex3, b.weight3 * t, ref count);
            for (var i = count; i < 8; i++)
            {
                indices[i] = 0;
                influences[i] = 0;
            }

            // This partial selection sort moves the four largest influences into slots 0–3 in
            // descending order; any beyond four are dropped.
            for (var i = 0; i < 4; i++)
                for (var j = i + 1; j < count; j++)
                    if (influences[j] > influences[i])
                    {
                        (influences[i], influences[j]) = (influences[j], influences[i]);
                        (indices[i], indices[j]) = (indices[j], indices[i]);
                    }

            // The kept four are rescaled to sum to 1. For example, 0.5, 0.3, 0.1 and 0.05 (with
            // 0.05 dropped) total 0.95 and give ≈0.526, 0.316, 0.105 and 0.053.
            var total = influences[0] + influences[1] + influences[2] + influences[3];
            return new BoneWeight
            {
                boneIndex0 = indices[0], boneIndex1 = indices[1], boneIndex2 = indices[2], boneIndex3 = indices[3],
                weight0 = influences[0] / total, weight1 = influences[1] / total,
                weight2 = influences[2] / total, weight3 = influences[3] / total
            };
        }

        private void Add(int index, float weight, ref int count)
        {
            // Zero weights are skipped so empty source slots take no space among the eight.
            if (weight <= 0)
                return;
            // A bone present in both sources merges into one entry: bone 3 at 0.6 in a and 0.8 in
            // b, at t = 0.5, gives 0.3 + 0.4 = 0.7.
            for (var i = 0; i < count; i++)
                if (indices[i] == index)
                {
                    influences[i] += weight;
                    return;
                }

            indices[count] = index;
            influences[count++] = weight;
        }

        public void Dispose()
        {
            // The shared mesh is restored before the transition mesh is destroyed, so the renderer
            // is never left pointing at a destroyed mesh.
            if (renderer != null)
                renderer.sharedMesh = normal;
            if (transition != null)
                Object.Destroy(transition);
        }
    }
}
