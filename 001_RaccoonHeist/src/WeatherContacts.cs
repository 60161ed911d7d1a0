using System;
using System.Collections.Generic;
using Quantum;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaccoonHeist
{
    // Wetness belongs to a place, not an actor; splash belongs to the actor whose body meets it.
    internal sealed class WeatherExposure : IDisposable
    {
        /// <summary>
        /// Resolution must stay a power of two, because Index wraps world cell coordinates with a
        /// bit mask. With 1.25-unit cells the grid covers a 160-unit square around the focus.
        /// </summary>
        internal const int Resolution = 128;
        internal const float CellSize = 1.25f;
        internal const float Span = Resolution * CellSize;

        /// <summary>
        /// A height of 100000 marks a slot with no valid sample. cells records which world cell
        /// each slot now holds, so a slot can be reused as the window scrolls without moving any
        /// data.
        /// </summary>
        private readonly float[] heights = new float[Resolution * Resolution];
        private readonly Vector2Int[] cells = new Vector2Int[Resolution * Resolution];
        private readonly Vector3[] normals = new Vector3[Resolution * Resolution];
        // Near cells can change quickly while traveling; a full ring stays in view for
        // multiple frames, so it receives a bounded continuing refresh.
        private readonly Vector2Int[] nearFirst = new Vector2Int[Resolution * Resolution];
        private readonly int mask;
        private readonly Texture2D texture;
        private int cursor;
        private int refreshCursor = Resolution * Resolution;
        private Vector2Int center;
        private float castTop;
        private const int IncomingBudget = 1024;
        private const int RefreshBudget = 64;

        internal Texture2D Texture => texture;
        /// <summary>
        /// Holds the world position of the centre cell's corner, then the span and its reciprocal.
        /// World x divided by 160 and wrapped by the texture's Repeat mode lands on the same slot
        /// that Index picks.
        /// </summary>
        internal Vector4 Bounds => new Vector4(center.x * CellSize, center.y * CellSize, Span, 1f / Span);

        internal WeatherExposure(int layerMask)
        {
            mask = layerMask;
            // Fills offsets from -64 to 63 on both axes, matching the window that the rolling
            // refresh in Update rebuilds.
            for (int half = Resolution / 2, i = 0, z = -half; z < half; z++)
                for (var x = -half; x < half; x++)
                    nearFirst[i++] = new Vector2Int(x, z);
            // Sorts by squared distance, breaking ties by x and then y, for a fixed nearest-first
            // order. When the per-frame budget runs out, the cells closest to the focus have
            // already been sampled.
            Array.Sort(nearFirst, (a, b) =>
            {
                var distance = a.sqrMagnitude.CompareTo(b.sqrMagnitude);
                return distance != 0 ? distance : a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y);
            });
            // Single-channel float texture in linear space with no mipmaps. Point filtering keeps
            // the heights of neighbouring cells from blending.
            texture = new Texture2D(Resolution, Resolution, TextureFormat.RFloat, false, true)
            {
                name = "Weather shelter (runtime)",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Repeat,
                hideFlags = HideFlags.HideAndDontSave
            };
            Invalidate();
        }

        internal void Invalidate()
        {
            // Moving refreshCursor to the end cancels any pending refresh pass. Setting every slot
            // to an impossible cell makes Update treat every cell as newly entered and resample
            // it, nearest first, up to 1024 per frame.
            refreshCursor = nearFirst.Length;
            for (var i = 0; i < heights.Length; i++)
            {
                heights[i] = 100000f;
                cells[i] = new Vector2Int(int.MinValue, int.MinValue);
            }
            Upload();
        }

        internal void Refresh()
        {
            // Restarts a nearest-first resampling of the whole window. Update runs it with
            // whatever part of the 1024-ray budget the newly entered cells leave, so it can span
            // several frames.
            refreshCursor = 0;
        }

        /// <summary>
        /// Runs up to 1024 rays for newly entered and refreshed cells, then 64 rolling rays, then
        /// uploads the whole height array.
        /// </summary>
        internal void Update(Vector3 focus)
        {
            center = new Vector2Int(Mathf.FloorToInt(focus.x / CellSize), Mathf.FloorToInt(focus.z / CellSize));
            // Rays start 100 units above the focus and travel 220, so surfaces from 100 above to
            // 120 below the focus are found.
            castTop = focus.y + 100f;
            var nearUpdates = 0;
            // Move the window incrementally: only newly entered cells receive a ray.
            for (var i = 0; i < nearFirst.Length; i++)
            {
                var x = center.x + nearFirst[i].x;
                var z = center.y + nearFirst[i].y;
                var index = Index(x, z);
                // This slot already holds this exact world cell, so its height is current.
                if (cells[index].x == x && cells[index].y == z)
                    continue;
                // Clears the previous cell's height so the texture never shows it here. cells
                // keeps the old coordinates, so a slot skipped by the budget is found stale again
                // next frame.
                heights[index] = 100000f;
                // Because nearFirst is ordered nearest first, the cells skipped for budget are the
                // farthest ones.
                if (nearUpdates == IncomingBudget)
                    continue;
                Sample(index, x, z);
                nearUpdates++;
            }
            while (refreshCursor < nearFirst.Length && nearUpdates < IncomingBudget)
            {
                var cell = nearFirst[refreshCursor++];
                var x = center.x + cell.x;
                var z = center.y + cell.y;
                Sample(Index(x, z), x, z);
                nearUpdates++;
            }
            // Rolling refresh walks 64 slots per frame in slot order, so each slot is resampled
            // every 256 frames. This picks up changes inside cells that are already cached.
            for (var i = 0; i < RefreshBudget; i++)
            {
                var index = cursor;
                cursor = (cursor + 1) % heights.Length;
                var x = center.x - Resolution / 2;
                var z = center.y - Resolution / 2;
                // Picks the one coordinate in the range center-64 to center+63 whose slot column
                // equals index. Example: center.x 10 gives a start of -54, and slot 100 yields -54
                // + (154 % 128) = -28, with -28 & 127 = 100.
                x += ((index % Resolution - x) % Resolution + Resolution) % Resolution;
                z += ((index / Resolution - z) % Resolution + Resolution) % Resolution;
                Sample(index, x, z);
            }
            Upload();
        }

        /// <summary>
        /// The mask wraps negative coordinates too, e.g. x = -1 maps to column 127, so the grid
        /// behaves as a torus over world cells.
        /// </summary>
        private static int Index(int x, int z) => (z & Resolution - 1) * Resolution + (x & Resolution - 1);

        private void Sample(int index, int x, int z)
        {
            var origin = new Vector3((x + 0.5f) * CellSize, castTop, (z + 0.5f) * CellSize);
            // The slot is claimed even when the ray misses, so a miss counts as sampled and is not
            // retried as a new cell.
            cells[index] = new Vector2Int(x, z);
            if (Physics.Raycast(origin, Vector3.down, out var hit, 220f, mask, QueryTriggerInteraction.Ignore))
            {
                heights[index] = hit.point.y;
                normals[index] = hit.normal;
            }
            else
            {
                heights[index] = 100000f;
                normals[index] = Vector3.up;
            }
        }

        private void Upload()
        {
            // Writes the float array directly as the texture's RFloat texels. Apply then uploads
            // it without generating mipmaps and keeps the texture readable.
            texture.SetPixelData(heights, 0);
            texture.Apply(false, false);
        }

        /// <summary>
        /// Returns true only when the slot holds this exact cell and its ray hit something. The out
        /// values are filled either way, so callers must check the result first. The point keeps
        /// the queried x and z with the cell's height.
        /// </summary>
        internal bool Surface(float x, float z, out Vector3 point, out Vector3 normal)
        {
            var cellX = Mathf.FloorToInt(x / CellSize);
            var cellZ = Mathf.FloorToInt(z / CellSize);
            var index = Index(cellX, cellZ);
            var exact = cells[index].x == cellX && cells[index].y == cellZ && heights[index] < 90000f;
            point = new Vector3(x, heights[index], z);
            normal = normals[index];
            return exact;
        }

        internal bool IsExposed(Vector3 point)
        {
            // The point is exposed when it is at most 0.3 below the topmost surface of its cell.
            // With a roof at y 3 over a floor at 0, a foot at 0.05 is sheltered. Unsampled cells
            // count as not exposed.
            return Surface(point.x, point.z, out var surface, out _) && point.y >= surface.y - 0.3f;
        }

        internal bool HasPuddle(Vector3 point, Vector3 normal, WeatherSample weather, WeatherSettings settings)
        {
            // Puddles need weather enabled, a puddle amount of at least 0.01, nearly level ground
            // with normal.y of 0.98 or more, and exposure to the sky.
            if (!settings.Enabled || weather.Puddles < 0.01f || normal.y < 0.98f || !IsExposed(point))
                return false;
            // Two octaves of value noise, at scales 0.29 and 0.83, weighted 0.72 and 0.28 so the
            // sum stays between 0 and 1. The 12.1 offset shifts the second octave's lattice.
            var noise = Noise(new Vector2(point.x, point.z) * 0.29f) * 0.72f +
                Noise(new Vector2(point.x, point.z) * 0.83f + Vector2.one * 12.1f) * 0.28f;
            // Example: Puddles 0.5 and PuddleCoverage 0.6 give a threshold of 1 - 0.3 - 0.004 =
            // 0.696. Only spots whose noise exceeds it are water, and more rain lowers the
            // threshold. The result depends only on x and z, so every caller agrees.
            return noise > 1f - weather.Puddles * settings.PuddleCoverage - 0.004f;
        }

        /// <summary>
        /// Hashes the four lattice corners around the point and blends them bilinearly with
        /// smoothstep weights 3t² - 2t³, giving a continuous value between 0 and 1.
        /// </summary>
        private static float Noise(Vector2 point)
        {
            var cell = new Vector2(Mathf.Floor(point.x), Mathf.Floor(point.y));
            var local = point - cell;
            local = new Vector2(local.x * local.x * (3f - 2f * local.x), local.y * local.y * (3f - 2f * local.y));
            return Mathf.Lerp(Mathf.Lerp(Hash(cell), Hash(cell + Vector2.right), local.x),
                Mathf.Lerp(Hash(cell + Vector2.up), Hash(cell + Vector2.one), local.x), local.y);
        }

        private static float Hash(Vector2 point)
        {
            // Produces a pseudo-random value in [0, 1) from the lattice point alone, so the same
            // point always gives the same value across frames.
            var p3 = new Vector3(Mathf.Repeat(point.x * 0.1031f, 1f), Mathf.Repeat(point.y * 0.1031f, 1f), Mathf.Repeat(point.x * 0.1031f, 1f));
            var dot = Vector3.Dot(p3, new Vector3(p3.y, p3.z, p3.x) + Vector3.one * 33.33f);
            p3 += Vector3.one * dot;
            return Mathf.Repeat((p3.x + p3.y) * p3.z, 1f);
        }

        public void Dispose()
        {
            if (texture != null)
                UnityEngine.Object.Destroy(texture);
        }
    }

    internal sealed class WeatherGroundFog : IDisposable
    {
        /// <summary>
        /// A 13 by 13 grid of 12-unit cells follows the focus. Which cells hold a pocket is fixed
        /// by world cell, not by time.
        /// </summary>
        private const int Side = 13;
        private const float Spacing = 12f;
        private readonly GameObject root;
        private readonly Material material;
        private readonly Mesh mesh;
        private readonly Transform[] patches = new Transform[Side * Side];
        private readonly MeshRenderer[] renderers = new MeshRenderer[Side * Side];
        /// <summary>
        /// A single block is reused: it is filled with each patch's density just before being
        /// applied to that renderer.
        /// </summary>
        private readonly MaterialPropertyBlock properties = new();
        private static readonly int Density = Shader.PropertyToID("_Density");

        /// <summary>
        /// Creates 169 patch objects once, all sharing one mesh and one material, with shadows and
        /// probes turned off. Update only moves, scales and toggles them.
        /// </summary>
        internal WeatherGroundFog(Transform parent, Shader shader)
        {
            root = new GameObject("Ground mist pockets (runtime)") { hideFlags = HideFlags.DontSave };
            root.transform.SetParent(parent, false);
            material = new Material(shader)
            {
                name = "Ground mist (runtime)",
                hideFlags = HideFlags.HideAndDontSave
            };
            mesh = Box();
            for (var i = 0; i < patches.Length; i++)
            {
                var patch = new GameObject("Mist pocket " + i);
                patch.transform.SetParent(root.transform, false);
                patch.AddComponent<MeshFilter>().sharedMesh = mesh;
                patches[i] = patch.transform;
                var renderer = patch.AddComponent<MeshRenderer>();
                renderers[i] = renderer;
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = LightProbeUsage.Off;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
        }

        internal void Update(Vector3 focus, WeatherSample state, WeatherSettings settings, WeatherExposure exposure)
        {
            var gridX = Mathf.FloorToInt(focus.x / Spacing);
            var gridZ = Mathf.FloorToInt(focus.z / Spacing);
            for (var i = 0; i < patches.Length; i++)
            {
                // Each slot maps to the grid cell at the same offset from the focus cell.
                // Presence, jitter and size come from hashing that cell, so a pocket stays in
                // place in the world while different slots draw it.
                var gx = gridX + i % Side - Side / 2;
                var gz = gridZ + i / Side - Side / 2;
                // Puts gx in the upper 32 bits and gz, read as unsigned, in the lower bits, so
                // each cell pair gives a distinct key.
                var key = ((long)gx << 32) ^ (uint)gz;
                var present = WeatherSample.Hash(key, settings.Seed + 402);
                // The same hash value that decides presence also sets jitter and size below, so
                // those properties move together.
                if (present < 0.43f || !settings.Enabled)
                {
                    renderers[i].enabled = false;
                    continue;
                }
                // Jitter stays within ±2.5 units of the cell centre.
                var x = (gx + 0.5f) * Spacing + (present - 0.5f) * 5f;
                var z = (gz + 0.5f) * Spacing + (WeatherSample.Hash(key, 51) - 0.5f) * 5f;
                var distance = Vector2.Distance(new Vector2(x, z), new Vector2(focus.x, focus.z));
                // Fully visible within 48 units horizontally, fading smoothly to nothing at 64.
                var visible = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(48f, 64f, distance));
                // Also hidden where the shelter grid has no valid sample, where the ground is
                // steeper than normal.y 0.75, or where the ground is more than 3 units above or
                // below the focus.
                if (visible <= .001f || !exposure.Surface(x, z, out var point, out var normal) || normal.y < .75f || Mathf.Abs(point.y - focus.y) > 3f)
                {
                    renderers[i].enabled = false;
                    continue;
                }
                renderers[i].enabled = true;
                var height = settings.GroundFogHeight * Mathf.Lerp(.75f, 1.35f, present);
                // Centres the box half its height above the ground, sunk 0.08 so its base sits
                // just below the surface.
                patches[i].position = point + Vector3.up * (height * .5f - .08f);
                patches[i].localScale = new Vector3(10f + present * 4f, height, 9f + present * 6f);
                // Density fades with distance and scales with cloud cover, from 0.65 to 1.1 times
                // the setting.
                properties.SetFloat(Density, settings.GroundFogDensity * visible * Mathf.Lerp(.65f, 1.1f, state.Cloud));
                renderers[i].SetPropertyBlock(properties);
            }
        }

        /// <summary>
        /// Eight vertices and twelve triangles form a unit cube centred on the origin, with no
        /// normals or UVs. Each patch's scale stretches it into that pocket's box.
        /// </summary>
        private static Mesh Box()
        {
            var result = new Mesh
            {
                name = "Mist volume bounds",
                hideFlags = HideFlags.HideAndDontSave
            };
            result.vertices = new[]
            {
                new Vector3(-.5f,-.5f,-.5f), new Vector3(.5f,-.5f,-.5f), new Vector3(.5f,.5f,-.5f), new Vector3(-.5f,.5f,-.5f),
                new Vector3(-.5f,-.5f,.5f), new Vector3(.5f,-.5f,.5f), new Vector3(.5f,.5f,.5f), new Vector3(-.5f,.5f,.5f)
            };
            result.triangles = new[]
            {
                0,2,1,0,3,2, 5,6,4,6,7,4, 4,3,0,4,7,3, 1,2,5,2,6,5, 3,7,2,2,7,6, 4,0,5,5,0,1
            };
            result.RecalculateBounds();
            return result;
        }

        public void Dispose()
        {
            // Destroying root removes the patch objects parented under it. The mesh and material
            // are separate objects and need their own calls.
            UnityEngine.Object.Destroy(root);
            UnityEngine.Object.Destroy(mesh);
            UnityEngine.Object.Destroy(material);
        }
    }

    /// <summary>
    /// Turns nearby raccoon paws, vehicle wheels, ride wheels and drips into footprints, ripples,
    /// wakes and drops. Contact history is kept per transform, and at most 36 downward rays are
    /// cast per Update.
    /// </summary>
    internal sealed class WeatherContacts : IDisposable
    {
        private readonly WeatherContactParticles particles;
        private readonly WeatherActors coats;
        private readonly Dictionary<Transform, Track> tracks = new();
        private readonly List<Transform> expired = new();
        /// <summary>
        /// When this buffer fills, TryWater gives up, because the nearest hit might have been left
        /// out.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[20];
        /// <summary>
        /// The fixed seed makes the random sequence restart identically for every new instance.
        /// </summary>
        private readonly System.Random random = new System.Random(39271);
        /// <summary>
        /// Ring of pending drip landings. Once more than 32 are in flight, the oldest entry is
        /// overwritten and its ripple never fires.
        /// </summary>
        private readonly Impact[] impacts = new Impact[32];
        private int nextImpact;
        private int queryBudget;
        private int mask;
        private WeatherExposure exposure;
        private WeatherSample weather;
        private WeatherSettings tuning;

        internal WeatherContacts(Transform parent, Shader shader, WeatherActors wetActors)
        {
            particles = new WeatherContactParticles(parent, shader);
            coats = wetActors;
        }

        private float Random(float low, float high) => Mathf.Lerp(low, high, (float)random.NextDouble());

        internal void Update(HeistSession session, WeatherSample state, WeatherSettings settings,
            WeatherExposure shelter, Vector3 focus, int groundMask, float dt)
        {
            // These fields are read by TryWater, Wheel and Drip, so those helpers only work during
            // this call. The order of work is raccoons, then vehicles and rides, then due impacts,
            // then track expiry.
            weather = state;
            tuning = settings;
            exposure = shelter;
            mask = groundMask;
            // The ray budget resets each call and is spent by drips, paws and wheels in that
            // order, so a crowded scene starves wheel effects first.
            queryBudget = 36;
            if (!settings.Enabled)
            {
                Clear();
                return;
            }
            var frame = session.Runner?.Game?.Frames.Predicted;
            if (frame == null)
            {
                Clear();
                return;
            }
            foreach (var player in session.RaccoonViews)
            {
                // A player beyond 35 units gets no Get call this frame, so its track expires below
                // and starts unprimed when the player returns.
                if (player == null || (player.transform.position - focus).sqrMagnitude > 35f * 35f)
                    continue;
                var track = Get(player.transform, dt);
                if (track.Gun == null)
                {
                    track.Gun = player.GetComponent<QuantumTurretView>();
                    track.Rig = track.Gun != null ? track.Gun.BodyRig : null;
                }
                var wet = coats.Wetness(player.transform);
                // Feet dry linearly over 24 seconds, e.g. from 1 to 0.5 in 12 seconds, but never
                // below the coat's wetness.
                track.FeetWet = Mathf.Max(wet, track.FeetWet - dt / 24f);
                track.DripIn -= dt;
                if (wet > .3f && track.DripIn <= 0f && queryBudget > 0)
                {
                    Drip(player, track, wet);
                    // Wetter coats drip more often: at wetness 1 the gap is 0.75 to 1.65 seconds,
                    // and at 0.5 it doubles to 1.5 to 3.3.
                    track.DripIn = Random(.75f, 1.65f) / Mathf.Max(.3f, wet);
                }
                if (track.SampleIn > 0f)
                    continue;
                // Paw contact is sampled at most 30 times a second per player, whatever the frame
                // rate.
                track.SampleIn = 1f / 30f;
                if (!frame.TryGet<HeistRaccoon>(player.EntityRef, out var simulation) ||
                    simulation.Vehicle.IsValid || simulation.Ride.IsValid || !player.Motor.IsGrounded || track.Rig == null)
                {
                    // Clearing Touching makes the next landing count as a new touch; Primed is
                    // left as it was.
                    Array.Clear(track.Touching, 0, track.Touching.Length);
                    continue;
                }
                // Neither wet feet nor puddles could produce an effect here.
                if (track.FeetWet < .03f && weather.Puddles < .01f)
                    continue;
                for (var paw = 0;
                    paw < Mathf.Min(4, track.Rig.PawCount) && queryBudget > 0; paw++)
                {
                    if (!track.Rig.TryGetPawSole(paw, out var soleWorld))
                        continue;
                    // Hysteresis: a sole up to 0.045 above the ground starts a touch, a touch
                    // continues up to 0.075, and the sole may be at most 0.08 below. A sole 0.06
                    // above only continues an existing touch.
                    var on = TryWater(soleWorld, player.transform, .25f, .45f, out var ground)
                        && soleWorld.y - ground.point.y < (track.Touching[paw] ? .075f : .045f)
                        && soleWorld.y - ground.point.y > -.08f;
                    if (on)
                    {
                        var puddle = exposure.HasPuddle(ground.point, ground.normal, weather, tuning);
                        // A puddle fully soaks the feet, which then leave footprints as they dry.
                        if (puddle) track.FeetWet = 1f;
                        // Fires on a new touch or after moving more than 0.18 from the last
                        // recorded point, so a planted paw gives a single effect.
                        var moved = !track.Touching[paw] || (ground.point - track.Last[paw]).sqrMagnitude > .18f * .18f;
                        // Primed is false on the first sample of a new or teleported track, so a
                        // stale Last point never triggers an effect.
                        if (track.Primed[paw] && moved)
                        {
                            if (puddle && track.RippleIn <= 0f)
                            {
                                particles.Ripple(ground.point, ground.normal, .30f, .7f);
                                // The throttle lives on the track, not the paw, so each player
                                // makes at most one ripple every 0.24 seconds.
                                track.RippleIn = .24f;
                            }
                            else if (!puddle && track.FeetWet > .05f)
                                particles.Footprint(ground.point, ground.normal, player.transform.forward, track.FeetWet, paw >= 2);
                        }
                        // Last advances only when an effect could fire, so the distance is
                        // measured from the previous print.
                        if (moved || !track.Primed[paw]) track.Last[paw] = ground.point;
                    }
                    track.Touching[paw] = on;
                    track.Primed[paw] = true;
                }
            }
            // Wheels only make effects in puddles, so all vehicles and rides are skipped when
            // there are none.
            if (weather.Puddles > .01f)
            {
                foreach (var vehicle in session.VehicleViews)
                {
                    if (vehicle == null || (vehicle.transform.position - focus).sqrMagnitude > 35f * 35f
                        || !frame.TryGet<HeistVehicle>(vehicle.EntityRef, out var simulation))
                        continue;
                    var track = Get(vehicle.transform, dt);
                    if (track.SampleIn > 0f || Mathf.Abs(simulation.Speed.AsFloat) < .15f)
                        continue;
                    track.SampleIn = .12f;
                    var config = frame.FindAsset<HeistVehicleConfig>(simulation.Config);
                    for (var wheel = 0;
                        wheel < Mathf.Min(6, vehicle.Wheels.Length) && queryBudget > 0;
                        wheel++)
                    {
                        // A wheel whose suspension is within 0.01 of full length is treated as off
                        // the ground.
                        if (vehicle.Wheels[wheel] == null ||
                            simulation.Suspension[wheel].AsFloat >= config.SuspensionLength.AsFloat - .01f)
                            continue;
                        // Moves from the wheel centre down by its radius along the vehicle's up
                        // axis to get the contact point.
                        var hub = vehicle.Wheels[wheel].position - vehicle.transform.up * config.WheelRadius(wheel).AsFloat;
                        Wheel(track, wheel, hub, vehicle.transform, .28f, Mathf.Abs(simulation.Speed.AsFloat), true);
                    }
                }
                foreach (var ride in session.RideViews)
                {
                    if (ride == null || (ride.transform.position - focus).sqrMagnitude > 35f * 35f ||
                        !frame.TryGet<HeistRide>(ride.EntityRef, out var simulation))
                        continue;
                    var track = Get(ride.transform, dt);
                    // Rides use the simulation's grounded flag instead of per-wheel suspension,
                    // and their wheel positions serve as contact points with a tighter 0.12
                    // tolerance.
                    if (track.SampleIn > 0f || !simulation.Grounded ||
                        Mathf.Abs(simulation.Speed.AsFloat) < .15f)
                        continue;
                    track.SampleIn = .1f;
                    for (var wheel = 0; wheel < Mathf.Min(6, ride.Wheels.Length) && queryBudget > 0; wheel++)
                    {
                        if (ride.Wheels[wheel] != null)
                        {
                            Wheel(track, wheel, ride.Wheels[wheel].position, ride.transform,
                            .12f, Mathf.Abs(simulation.Speed.AsFloat), false);
                        }
                    }
                }
            }
            for (var i = 0; i < impacts.Length; i++)
            {
                // Landings are compared against unscaled time, the same clock Drip used to compute
                // Due. Each landing fires once and ripples only on a puddle.
                if (!impacts[i].Active || Time.unscaledTime < impacts[i].Due)
                    continue;
                var impact = impacts[i];
                impacts[i].Active = false;
                if (exposure.HasPuddle(impact.Point, impact.Normal, weather, tuning))
                    particles.Ripple(impact.Point, impact.Normal, .16f, .45f);
            }
            // Tracks not fetched this frame, including those whose transform was destroyed, are
            // dropped. They are collected first because the dictionary cannot change during
            // enumeration.
            expired.Clear();
            foreach (var pair in tracks)
                if (pair.Key == null || pair.Value.Seen != Time.frameCount) expired.Add(pair.Key);
            foreach (var transform in expired) tracks.Remove(transform);
        }

        /// <summary>
        /// Creates a track with a random first drip delay, then advances its timers by dt. A jump
        /// of more than 4 units since the last call resets contact history, so no effect bridges
        /// the gap.
        /// </summary>
        private Track Get(Transform root, float dt)
        {
            if (!tracks.TryGetValue(root, out var track))
            {
                track = new Track { Root = root.position, DripIn = Random(.5f, 1.7f) };
                tracks.Add(root, track);
            }
            if ((root.position - track.Root).sqrMagnitude > 4f * 4f)
            {
                Array.Clear(track.Primed, 0, track.Primed.Length);
                Array.Clear(track.Touching, 0, track.Touching.Length);
            }
            track.Root = root.position;
            track.Seen = Time.frameCount;
            track.SampleIn -= dt;
            track.RippleIn -= dt;
            return track;
        }

        private void Wheel(Track track, int wheel, Vector3 contact, Transform root, float tolerance,
            float speed, bool vehicle)
        {
            // The ray starts 0.2 above the contact and travels 0.65, so ground down to 0.45 below
            // can match within the tolerance.
            if (!TryWater(contact, root, .2f, .65f, out var ground) || Mathf.Abs(contact.y - ground.point.y) > tolerance)
                return;
            var minimum = vehicle ? .28f : .12f;
            // A wake needs a primed wheel that has moved more than 0.28 for vehicles or 0.12 for
            // rides; that movement vector becomes the wake direction.
            var moved = track.Primed[wheel] && (ground.point - track.Last[wheel]).sqrMagnitude > minimum * minimum;
            if (moved && exposure.HasPuddle(ground.point, ground.normal, weather, tuning))
            {
                particles.WheelWake(ground.point, ground.normal, ground.point - track.Last[wheel], speed, vehicle);
                // Above speed 2.5, a quarter of wakes also throw a drop sideways, from even wheel
                // indices to the left and odd ones to the right. Its sideways speed is speed ×
                // 0.12, capped at 1.5, plus 0.65 along the normal.
                if (speed > 2.5f && random.NextDouble() < .25)
                {
                    var side = root.right * (wheel % 2 == 0 ? -1f : 1f);
                    particles.Drop(ground.point + ground.normal * .025f,
                        side * Mathf.Min(speed * .12f, 1.5f) + ground.normal * .65f, .16f,
                        vehicle ? .025f : .014f, .35f);
                }
            }
            if (moved || !track.Primed[wheel]) track.Last[wheel] = ground.point;
            track.Primed[wheel] = true;
        }

        private void Drip(QuantumRaccoonView player, Track track, float wet)
        {
            var renderer = coats.VisibleSkin(player);
            if (renderer == null)
                return;
            var bounds = renderer.bounds;
            // The drip starts in the lower middle of the visible skin's bounds, spread across most
            // of its width and depth.
            var origin = bounds.center + new Vector3(Random(-.65f, .65f) * bounds.extents.x,
                -bounds.extents.y * .2f, Random(-.5f, .5f) * bounds.extents.z);
            // When the gun is presented, one drip in three falls from a random muzzle instead.
            if (track.Gun != null && track.Gun.IsPresented && random.Next(3) == 0)
            {
                var muzzle = track.Gun.Muzzles[random.Next(track.Gun.Muzzles.Length)];
                origin = muzzle.position - Vector3.up * .02f;
            }
            // Passing false lets a drip land on moving bodies too. With no ground within 4 units,
            // the drop gets a fixed 0.65 lifetime and no impact is scheduled.
            if (!TryWater(origin, player.transform, 0f, 4f, out var ground, false))
            {
                particles.Drop(origin, Vector3.down * .25f, .65f, .016f, .65f * wet);
                return;
            }
            var height = Mathf.Max(.02f, origin.y - ground.point.y);
            // Solves h = v0·t + g·t²/2 for a 0.25 starting speed and g = 9.81: t = (√(v0² + 2gh) -
            // v0) / g. A height of 1 gives about 0.43 seconds, used both as the drop's lifetime
            // and as the ripple delay.
            var fall = (Mathf.Sqrt(.0625f + 19.62f * height) - .25f) / 9.81f;
            particles.Drop(origin, Vector3.down * .25f, fall, Random(.012f, .02f), .65f * wet);
            impacts[nextImpact] = new Impact
            {
                Point = ground.point, Normal = ground.normal,
                Due = Time.unscaledTime + fall, Active = true
            };
            nextImpact = (nextImpact + 1) % impacts.Length;
        }

        private bool TryWater(Vector3 point, Transform self, float above, float distance,
            out RaycastHit nearest, bool staticOnly = true)
        {
            nearest = default;
            // Every call spends one unit of budget, even when it then fails.
            if (queryBudget-- <= 0)
                return false;
            int count = Physics.RaycastNonAlloc(point + Vector3.up * above, Vector3.down, hits,
                distance, mask, QueryTriggerInteraction.Ignore);
            if (count == hits.Length)
                return false;
            var best = float.MaxValue;
            for (var i = 0; i < count; i++)
            {
                var hit = hits[i];
                // Ignores hits on the caller's own hierarchy and surfaces steeper than normal.y
                // 0.8, keeping the nearest remaining hit.
                if (hit.transform.IsChildOf(self) || hit.normal.y < .8f || hit.distance >= best)
                    continue;
                nearest = hit;
                best = hit.distance;
            }
            // With staticOnly, a nearest hit on a rigidbody or an entity view rejects the whole
            // query instead of falling back to a farther hit.
            return best < float.MaxValue &&
                (!staticOnly || (nearest.collider.attachedRigidbody == null &&
                    nearest.collider.GetComponentInParent<QuantumEntityView>() == null));
        }

        internal void Clear()
        {
            // Drops live effects, all contact history and every pending landing, so the next
            // Update starts with unprimed tracks.
            particles.Clear();
            tracks.Clear();
            expired.Clear();
            Array.Clear(impacts, 0, impacts.Length);
        }

        public void Dispose()
        {
            Clear();
            particles.Dispose();
        }

        /// <summary>
        /// Arrays of six cover up to four paws or six wheels, indexed by paw or wheel number.
        /// </summary>
        private sealed class Track
        {
            internal Vector3 Root;
            internal float SampleIn;
            internal float FeetWet;
            internal float RippleIn;
            /// <summary>
            /// Holds the frame number from the last Get; Update removes the track when it differs
            /// from the current frame.
            /// </summary>
            internal int Seen;
            internal QuantumTurretView Gun;
            internal RaccoonRig Rig;
            internal readonly Vector3[] Last = new Vector3[6];
            internal readonly bool[] Touching = new bool[6];
            internal readonly bool[] Primed = new bool[6];
            /// <summary>
            /// Get replaces this default with a random delay when it creates the track.
            /// </summary>
            internal float DripIn = 1f;
        }

        private struct Impact
        {
            internal Vector3 Point;
            internal Vector3 Normal;
            /// <summary>
            /// Due is in unscaled time and marks when the drop reaches Point.
            /// </summary>
            internal float Due;
            internal bool Active;
        }
    }
}
