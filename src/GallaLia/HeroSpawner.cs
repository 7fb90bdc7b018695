/*
 * Marks a spawn point for the hero. It is tied to a source scene and also holds the facing to
 * spawn in and whether it may serve as a default spawn.
 */
using UnityEngine;

namespace GallaLia
{
    public class HeroSpawner : MonoBehaviour
    {
        [Header("Instance Properties")]
        [SerializeField]
        [Tooltip("The name of the source scene that uses this marker.")]
        private string _sourceScene;
        [SerializeField]
        [Tooltip("Spawn in facing left.")]
        private bool _faceLeft;

        [SerializeField]
        [Tooltip("Can this be used as a default spawn location")]
        public bool ValidDefault = false;

        public string SourceScene
        {
            get { return _sourceScene; }
        }

        public bool FaceLeft
        {
            get { return _faceLeft; }
        }

        // Start is called before the first frame update
        private void Start()
        {
            // An empty source scene falls back to the DestinationLevel of a LevelExitBehavior on
            // this object, so an exit also counts as the spawn for the scene it leads to.
            if (string.IsNullOrEmpty(_sourceScene))
            {
                LevelExitBehavior exit = GetComponent<LevelExitBehavior>();
                if (exit != null)
                {
                    _sourceScene = exit.DestinationLevel;
                }
            }
        }
    }
}
