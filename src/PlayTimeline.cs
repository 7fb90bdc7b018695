/*
 * When HeroInScene is set, looks each frame for a Player-tagged object that has a Player component
 * and binds it once to the director's output named "Player Track". The director is played on every
 * frame.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/// <summary>
/// Used by Director components. Sets the bindings between tracks
/// and specific objects in the scene.
/// </summary>
public class PlayTimeline : MonoBehaviour
{
    public bool HeroInScene;

    PlayableDirector _playableDirector;
    GameObject _heroGameObject;

    private bool _heroNotAssigned = true;

    void Awake()
    {
        _playableDirector = GetComponent<PlayableDirector>();
    }

    private void Update()
    {
        if (HeroInScene && _heroNotAssigned && GameObject.FindWithTag("Player"))
        {
            var heroObject = GameObject.FindWithTag("Player");

            // The component is looked up by its type name as a string. If it is missing, a message
            // is logged and the search repeats on the next frame.
            if (heroObject.GetComponent("Player") != null)
            {
                _heroGameObject = heroObject;
                var timeline = (TimelineAsset)_playableDirector.playableAsset;

                foreach (PlayableBinding playableBinding in _playableDirector.playableAsset.outputs)
                {
                    // Outputs are matched by stream name, so the track must be named exactly
                    // "Player Track". After a match, later frames skip the search.
                    if (playableBinding.streamName == "Player Track")
                    {
                        _playableDirector.SetGenericBinding(playableBinding.sourceObject, _heroGameObject);
                        _heroNotAssigned = false;
                    }
                }
            }
            else
                Debug.Log("PlayTimeline script cannot find the Player-tagged object.");
        }
        _playableDirector.Play();
    }
}
