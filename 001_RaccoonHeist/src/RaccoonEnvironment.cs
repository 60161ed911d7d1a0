using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RaccoonHeist
{
    // Loads the City environment scene additively and activates the player rig
    // only once the scene is ready and its transforms are synced to physics
    [DefaultExecutionOrder(-300)]
    public sealed class RaccoonEnvironment : MonoBehaviour
    {
        [SerializeField]
        private string environmentScene = "Assets/Scenes/City.unity";

        [SerializeField]
        private GameObject playerRig;

        private void Awake()
        {
            // Keep the rig inactive from the first frame so none of its scripts run before the
            // environment exists; Start re-enables it.
            if (playerRig != null) playerRig.SetActive(false);
        }

        private IEnumerator Start()
        {
            if (playerRig == null || string.IsNullOrWhiteSpace(environmentScene))
            {
                Debug.LogError("RaccoonEnvironment requires an environment scene and a player rig.", this);
                yield break;
            }

            var environment = SceneManager.GetSceneByPath(environmentScene);
            if (!environment.isLoaded)
            {
                if (!Application.CanStreamedLevelBeLoaded(environmentScene))
                {
                    Debug.LogError($"Add the configured raccoon environment scene to Build Settings: {environmentScene}", this);
                    yield break;
                }
                // Additive load keeps this scene alive; the path must match Build Settings exactly
                // or the scene lookup below stays invalid.
                yield return SceneManager.LoadSceneAsync(environmentScene, LoadSceneMode.Additive);
                environment = SceneManager.GetSceneByPath(environmentScene);
            }
            foreach (var root in environment.GetRootGameObjects())
            {
                // City brings its own scene-level cameras and audio listeners;
                // disable them so the player rig's ones stay in charge.
                foreach (var camera in root.GetComponentsInChildren<Camera>(true)) camera.enabled = false;
                foreach (var listener in root.GetComponentsInChildren<AudioListener>(true)) listener.enabled = false;
            }
            // New objects instantiated after this point land in the City scene rather than the
            // bootstrap scene.
            SceneManager.SetActiveScene(environment);
            // Push any transform moves made during loading into physics before the rig's first
            // raycasts, so it does not fall through or snap.
            Physics.SyncTransforms();
            playerRig.SetActive(true);
        }
    }
}
