/*
 * Runs only when the active scene is Core. It then loads Splashes additively, waits one more
 * frame, and makes Splashes the active scene, so objects created later go there.
 */
using System.Collections;
using GallaLia.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaLia.Assets.Modules.Scripts
{
    using SceneManager = UnityEngine.SceneManagement.SceneManager;

    internal class CoreScene : MonoBehaviour
    {
        const string CORE_SCENE = "Core";
        const string START_SCENE = "Splashes";

        void Start()
        {
            if (SceneManager.GetActiveScene().name == CORE_SCENE)
            {
                StartCoroutine(LoadStartScene());
            }
        }

        IEnumerator LoadStartScene()
        {
            var loadOp = SceneManager.LoadSceneAsync(START_SCENE, LoadSceneMode.Additive);
            yield return loadOp;
            loadOp.allowSceneActivation = true;
            
            // Waits a frame so the scene is fully loaded before SetActiveScene, which requires a
            // loaded scene.
            yield return null;

            SceneManager.SetActiveScene(SceneManager.GetSceneByName(START_SCENE));
        }
    }
}
