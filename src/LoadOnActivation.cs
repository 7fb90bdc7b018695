/*
 * On Start, fires OnCompletion if it has listeners assigned in the inspector. Otherwise it loads
 * OnCompletionScene through the shared scene manager, either as a game level or with a fade.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting;

[Preserve]
public class LoadOnActivation : MonoBehaviour
{
    public bool IsGameLevel;
    public UnityEvent OnCompletion = new UnityEvent();
    public string OnCompletionScene;

    private void Start()
    {
        // GetPersistentEventCount counts only listeners assigned in the inspector, so an event
        // whose listeners were added only in code falls through to the scene name.
        if (OnCompletion != null && OnCompletion.GetPersistentEventCount() > 0)
        {
            OnCompletion.Invoke();
        }
        else if (!string.IsNullOrEmpty(OnCompletionScene))
        {
            // If OnCompletionScene is empty as well, Start does nothing.
            if(IsGameLevel)
            {
                GallaLia.SceneManager.instance.LoadAndStartGameLevel(OnCompletionScene);
            }
            else
            {
                GallaLia.SceneManager.instance.FadeToScene(OnCompletionScene);
            }
        }
    }
}
