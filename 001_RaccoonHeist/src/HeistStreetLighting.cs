/*
 * Tracks every HeistStreetLamp in the loaded scenes, and on each Present call lets only the six
 * lamps nearest a focus point run as lit point lights. Lamps are collected from all scenes open at
 * construction and from scenes loaded later. They are dropped when their scene unloads or they are
 * destroyed, and Register adds lamps directly. Dispose unhooks the scene events and switches every
 * remaining lamp off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RaccoonHeist {
	// Single owner of street lamps across all loaded subscenes.
	internal sealed class HeistStreetLighting : IDisposable {
		private readonly List<HeistStreetLamp> lamps = new List<HeistStreetLamp>();
		private readonly List<HeistStreetLamp> scratch = new List<HeistStreetLamp>();
		private readonly List<GameObject> roots = new List<GameObject>();
		private readonly HeistStreetLamp[] nearest = new HeistStreetLamp[6];
		private readonly float[] distances = new float[6];

		internal HeistStreetLighting(bool discoverScenes = true) {
			// Without discovery, no scene events are hooked and lamps arrive only through
			// Register.
			if (!discoverScenes) {
				return;
			}
			for (int index = 0; index < SceneManager.sceneCount; index++) {
				AddScene(SceneManager.GetSceneAt(index), LoadSceneMode.Additive);
			}
			SceneManager.sceneLoaded += AddScene;
			SceneManager.sceneUnloaded += RemoveScene;
		}

		internal void Register(HeistStreetLamp lamp) {
			if (lamp != null && !lamps.Contains(lamp)) {
				lamps.Add(lamp);
			}
		}

		private void AddScene(Scene scene, LoadSceneMode mode) {
			if (!scene.isLoaded) {
				return;
			}
			scene.GetRootGameObjects(roots);
			for (int root = 0; root < roots.Count; root++) {
				// Passing true includes inactive lamps, so they are known before they are enabled.
				roots[root].GetComponentsInChildren(true, scratch);
				for (int index = 0; index < scratch.Count; index++) {
					Register(scratch[index]);
				}
			}
			roots.Clear();
			scratch.Clear();
		}
		private void RemoveScene(Scene scene) {
			for (int index = lamps.Count - 1; index >= 0; index--) {
				// Also removes lamps destroyed since registration, which compare equal to null.
				if (lamps[index] == null || lamps[index].gameObject.scene == scene) {
					lamps.RemoveAt(index);
				}
			}
		}

		internal void Present(float hour, double seconds, Vector3 focus) {
			Array.Clear(nearest, 0, nearest.Length);
			for (int slot = 0; slot < distances.Length; slot++) {
				distances[slot] = float.MaxValue;
			}
			// Only a handful of expensive point lights are allowed at once.
			foreach (HeistStreetLamp lamp in lamps) {
				if (lamp == null || !lamp.isActiveAndEnabled) {
					continue;
				}
				float distance = (lamp.transform.position - focus).sqrMagnitude;
				int slot = 0;
				while (slot < nearest.Length) {
					// Insertion into a sorted top six by squared distance: with [1, 4, 9, ...] a
					// lamp at 3 shifts 4 and 9 right and takes slot 1, and the sixth entry drops
					// off; on a tie the earlier lamp keeps its slot.
					if (distance < distances[slot]) {
						for (int moved = nearest.Length - 1; moved > slot; moved--) {
							nearest[moved] = nearest[moved - 1];
							distances[moved] = distances[moved - 1];
						}
						nearest[slot] = lamp;
						distances[slot] = distance;
						break;
					}
					slot++;
				}
			}
			foreach (HeistStreetLamp lamp in lamps) {
				if (lamp == null || !lamp.isActiveAndEnabled) {
					continue;
				}
				bool allowed = false;
				for (int slot = 0; slot < nearest.Length; slot++) {
					if (nearest[slot] == lamp) {
						allowed = true;
						break;
					}
				}
				// Each active lamp is presented on every call, with allowed true only for the
				// nearest six.
				lamp.Present(hour, seconds, focus, allowed);
			}
		}

		public void Dispose() {
			SceneManager.sceneLoaded -= AddScene;
			SceneManager.sceneUnloaded -= RemoveScene;
			foreach (HeistStreetLamp lamp in lamps) {
				if (lamp != null) {
					lamp.SwitchOff();
				}
			}
			lamps.Clear();
			roots.Clear();
			scratch.Clear();
		}
	}
}
