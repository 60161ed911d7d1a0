/*
 * Loads and unloads additive area scenes by the planar distance from each area's bounds to the
 * local raccoon's vehicle, or to the menu camera or spawn points when no simulation is running.
 * The Start coroutine checks every area, binds scenes that are already loaded, then polls every
 * 0.2 real seconds. Each pass either loads the nearest eligible unbound area, or unloads at most
 * one area that has stayed outside its unload radius for UnloadDelay seconds. PrepareAsync reads
 * the same Views and in-flight load to report readiness, and OnDestroy sets stopping so the
 * coroutine ends and loaded scenes are released.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Quantum;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RaccoonHeist
{
    /// <summary>
    /// Streams baked co-op districts in and out by their distance to the local player's vehicle.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HeistSceneStreaming : MonoBehaviour
    {
        [Serializable]
        public sealed class Area
        {
            [Tooltip("Full path, for example Assets/Scenes/Areas/MallInterior.unity. Included by the co-op bake/build.")]
            public string ScenePath;
            public bool AlwaysLoaded;
            /// <summary>
            /// LoadRadius treats zero as the streamer default and clamps the result to at least one
            /// metre.
            /// </summary>
            [Tooltip("Metres from the area bounds. Zero uses the streamer's default; outdoor districts need more notice than interiors."), Min(0f)]
            public float LoadDistance;
            /// <summary>
            /// UnloadRadius never returns less than LoadRadius plus one, so with load 30 and unload
            /// 20 the area actually unloads beyond 31.
            /// </summary>
            [Tooltip("Zero uses the streamer's default. Must exceed this area's load distance to avoid repeated loading at the boundary."), Min(0f)]
            public float UnloadDistance;

            /// <summary>
            /// Bounds is the box every distance is measured to; Bind fails if DoorCount or
            /// CameraCount differ from the scene's HeistArea arrays.
            /// </summary>
            [HideInInspector] public Bounds Bounds;
            [HideInInspector] public int DoorCount;
            [HideInInspector] public int CameraCount;

            /// <summary>
            /// A non-null View marks the area as bound; OutsideSince is -1 while the area is inside
            /// its unload radius.
            /// </summary>
            [NonSerialized] internal HeistArea View;
            [NonSerialized] internal float OutsideSince = -1f;
        }

        public HeistSession Session;
        public Area[] Areas = Array.Empty<Area>();
        [Min(1f)] public float LoadDistance = 25f;
        [Min(1f)] public float UnloadDistance = 40f;
        [Min(0f)] public float UnloadDelay = 3f;
        [Tooltip("Seconds to reveal a newly loaded area during a heist. Zero disables the visual fade.")]
        [Min(0f)] public float FadeInDuration = 0.65f;
        [Tooltip("Area Unlit shader for fading legacy video screens and particle materials.")]
        public Shader UnlitFadeShader;
        public string Error { get; private set; }

        private bool stopping, quitting, reclaimAssets;
        /// <summary>
        /// The in-flight area and operation let PrepareAsync credit partial progress; they are
        /// cleared only after a successful bind.
        /// </summary>
        private Area loadingArea;
        private AsyncOperation loadingOperation;

        private IEnumerator Start()
        {
            if (Session == null || Session.World == null) { Fail("Assign the persistent HeistSession and baked world."); yield break; }
            Application.quitting += Quitting;
            foreach (var area in Areas)
            {
                // The streamer's own scene is accepted without the build-settings check.
                if (area == null || string.IsNullOrEmpty(area.ScenePath) ||
                    (area.ScenePath != gameObject.scene.path && !Application.CanStreamedLevelBeLoaded(area.ScenePath)))
                { Fail("A registered area is missing from Build Settings. Bake the co-op level."); yield break; }
                var scene = SceneManager.GetSceneByPath(area.ScenePath);
                // Scenes that are already loaded are bound here so the loop does not load them a
                // second time.
                if (scene.isLoaded && !Bind(area, scene)) yield break;
            }
            while (!stopping && Error == null)
            {
                Area closest = null;
                var best = float.MaxValue;
                foreach (var area in Areas)
                {
                    var distance = Distance(area);
                    // Once an always-loaded area is picked, best becomes -1, so no later area in
                    // this pass can replace it.
                    if (area.View == null && (area.AlwaysLoaded || distance <= LoadRadius(area)) && distance < best) { closest = area; best = area.AlwaysLoaded ? -1f : distance; }
                }
                if (closest != null)
                {
                    AsyncOperation operation;
                    string loadedPath = closest.ScenePath;
                    try { operation = SceneManager.LoadSceneAsync(closest.ScenePath, LoadSceneMode.Additive); }
                    catch (Exception exception) { Fail(exception.Message); yield break; }
                    if (operation == null) { Fail("Could not load " + closest.ScenePath); yield break; }
                    loadingArea = closest;
                    loadingOperation = operation;
                    // If the streamer is destroyed mid-load, OnDestroy could not unload the
                    // unfinished scene, so it is unloaded once loading completes, except while
                    // quitting or outside play mode.
                    operation.completed += _ => { if (stopping && !quitting && Application.isPlaying) Unload(loadedPath); };
                    yield return operation;
                    // After destruction the loaded scene is left unbound; the completion callback
                    // handles its unload.
                    if (stopping) yield break;
                    if (!Bind(closest, SceneManager.GetSceneByPath(loadedPath))) yield break;
                    loadingArea = null; loadingOperation = null;
                    // Skipping the unload pass and the wait lets the next in-range area start
                    // loading at once.
                    continue;
                }
                foreach (var area in Areas)
                {
                    if (area.View == null || area.AlwaysLoaded) continue;
                    // Coming back inside the unload radius resets the timer, so only a continuous
                    // absence counts.
                    if (Distance(area) <= UnloadRadius(area)) { area.OutsideSince = -1f; continue; }
                    if (area.OutsideSince < 0f) area.OutsideSince = Time.unscaledTime;
                    // With UnloadDelay 3 and the area first seen outside at t=10, it unloads at
                    // the first poll where t is at least 13.
                    if (Time.unscaledTime - area.OutsideSince < UnloadDelay) continue;
                    // The view is unbound before its scene is unloaded.
                    area.View.Unbind();
                    area.View = null; area.OutsideSince = -1f;
                    var unload = Unload(area.ScenePath);
                    if (unload != null) yield return unload;
                    if (LightmapSettings.lightProbes != null && LightmapSettings.lightProbes.count > 0) LightProbes.TetrahedralizeAsync();
                    reclaimAssets = true;
                    // Only one area unloads per pass; the rest wait for later polls.
                    break;
                }
                // The reclaim request persists until no runner exists and the session is not busy.
                if (reclaimAssets && Session.Runner == null && !Session.Busy) { reclaimAssets = false; yield return Resources.UnloadUnusedAssets(); }
                yield return new WaitForSecondsRealtime(0.2f);
            }
        }

        /// <summary>
        /// Completes once every area within load range is bound. The callback receives
        /// progress as an inclusive 0-1 fraction.
        /// </summary>
        public async Task PrepareAsync(CancellationToken token, Action<float> progress = null)
        {
            if (!isActiveAndEnabled) throw new InvalidOperationException("Enable the world streamer before starting a heist.");
            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (stopping) throw new OperationCanceledException(token);
                if (Error != null) throw new InvalidOperationException(Error);
                var ready = true;
                var needed = 0; var completed = 0f;
                foreach (var area in Areas)
                {
                    if (!area.AlwaysLoaded && Distance(area) > LoadRadius(area)) continue;
                    needed++;
                    if (area.View != null) completed++;
                    else
                    {
                        ready = false;
                        // Unity reports load progress up to 0.9 before activation; dividing by 0.9
                        // rescales it, and 0.95 keeps an unbound area below full, so 0.45 yields
                        // 0.475.
                        if (area == loadingArea && loadingOperation != null)
                            completed += Mathf.Clamp01(loadingOperation.progress / .9f) * .95f;
                    }
                }
                // With no area in range, progress reports 1 and the method returns straight away.
                progress?.Invoke(needed == 0 ? 1f : completed / needed);
                if (ready) return;
                await Task.Yield();
            }
        }

        private float Distance(Area area)
        {
            // The predicted frame is used when a runner exists; the raccoon's vehicle replaces the
            // raccoon entity only when valid.
            var predicted = Session.Runner?.Game.Frames.Predicted;
            if (predicted != null && Session.LocalView != null)
            {
                var entity = Session.LocalView.EntityRef;
                if (predicted.TryGet(entity, out HeistRaccoon raccoon) && raccoon.Vehicle.IsValid) entity = raccoon.Vehicle;
                if (predicted.TryGet(entity, out Transform3D body)) return PlanarDistance(area.Bounds, body.Position.ToUnityVector3());
            }
            // Without a simulation, the nearest of the menu camera and all spawn points counts;
            // with neither, the distance is float.MaxValue and nothing is in load range.
            var best = Session.MenuCamera != null ? PlanarDistance(area.Bounds, Session.MenuCamera.transform.position) : float.MaxValue;
            foreach (var spawn in Session.World.Spawns) best = Mathf.Min(best, PlanarDistance(area.Bounds, spawn.ToUnityVector3()));
            return best;
        }

        private static float PlanarDistance(Bounds bounds, Vector3 point)
        {
            // Moving the point to the bounds' centre height ignores vertical offset: for bounds of
            // extent 10 around the origin, point (20, 50, 0) gives 10.
            point.y = bounds.center.y;
            return Mathf.Sqrt(bounds.SqrDistance(point));
        }

        private float LoadRadius(Area area) => Mathf.Max(1f, area.LoadDistance > 0f ? area.LoadDistance : LoadDistance);
        private float UnloadRadius(Area area) => Mathf.Max(LoadRadius(area) + 1f, area.UnloadDistance > 0f ? area.UnloadDistance : UnloadDistance);

        private bool Bind(Area area, Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded) { Fail("Area did not finish loading: " + area.ScenePath); return false; }
            HeistArea view = null;
            foreach (var root in scene.GetRootGameObjects())
            {
                if (!root.TryGetComponent(out HeistArea candidate)) continue;
                // A second root HeistArea is an error instead of picking either one.
                if (view != null) { Fail("Area needs exactly one root HeistArea: " + area.ScenePath); return false; }
                view = candidate;
            }
            if (view == null || view.Doors.Length != area.DoorCount || view.Cameras.Length != area.CameraCount)
            { Fail("Area bindings are stale. Bake the co-op level: " + area.ScenePath); return false; }
            // Only areas streamed in during a session fade in; always-loaded and pre-session areas
            // appear at once.
            try { view.Bind(Session); view.Reveal(Session.Runner != null && !area.AlwaysLoaded ? FadeInDuration : 0f, UnlitFadeShader); }
            catch (Exception exception) { Fail(exception.Message); return false; }
            // View is set only after Bind and Reveal succeed, so a failure leaves the area
            // unbound.
            area.View = view; area.OutsideSince = -1f;
            if (LightmapSettings.lightProbes != null && LightmapSettings.lightProbes.count > 0) LightProbes.TetrahedralizeAsync();
            return true;
        }

        private void Fail(string message)
        {
            // A non-null Error ends the Start loop and makes PrepareAsync throw.
            Error = "World streaming: " + message;
            Debug.LogError(Error, this);
        }

        private void Quitting() { quitting = true; }

        private static AsyncOperation Unload(string path)
        {
            var scene = SceneManager.GetSceneByPath(path);
            // Returns null when the scene is not loaded, and callers then skip waiting.
            return scene.IsValid() && scene.isLoaded ? SceneManager.UnloadSceneAsync(scene) : null;
        }

        private void OnDestroy()
        {
            stopping = true;
            Application.quitting -= Quitting;
            if (quitting || !Application.isPlaying) return; // the final scene disposes these itself
            foreach (var area in Areas) if (area != null && !string.IsNullOrEmpty(area.ScenePath)) Unload(area.ScenePath);
        }
    }
}
