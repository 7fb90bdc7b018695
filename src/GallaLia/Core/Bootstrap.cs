/*
 * Before the first scene loads, adds the Core scene additively unless it is already present, so
 * any scene the game starts in gets the core systems. The component itself disables itself in
 * Awake.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaLia.Core
{
    public sealed class Bootstrap : MonoBehaviour
    {
        private const string CORE_MODULE = "Core";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void LoadCoreScene()
        {
            if (!UnityEngine.SceneManagement.SceneManager.GetSceneByName(CORE_MODULE).IsValid())
            {
                Debug.LogFormat("Bootstrap: Loading core scene");
                UnityEngine.SceneManagement.SceneManager.LoadScene(CORE_MODULE, LoadSceneMode.Additive);
            }
        }
        
        private void Awake()
        {
            enabled = false;
        }
    }
}
