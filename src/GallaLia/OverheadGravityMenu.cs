/*
 * Shows the current gameplay gravity as one of four levels on an overhead sprite, hiding the up or
 * down arrow at either end of the range. It refreshes in Start and on each later enable.
 */
using GallaLia.Core;
using UnityEngine;

namespace GallaLia
{
    public class OverheadGravityMenu : MonoBehaviour
    {
        [SerializeField] private GameObject _upArrow;
        [SerializeField] private GameObject _downArrow;
        [SerializeField] private SpriteRenderer _gravityLabel;
        [SerializeField] private Sprite[] _gravityLabelSprites = new Sprite[4];
        
        private bool _started;
        
        private void OnEnable()
        {
            if(_started)
            {
                UpdateGravity();
            }
        }
        
        private void Start()
        {
            _started = true;
            UpdateGravity();
        }
        
        public void UpdateGravity()
        {
            int gravityLevelIndex = 1;
            float gravity = GameplayManager.instance.Gravity;
            // Above 1.25 gives level 0, below 0.01 gives 3, below 0.5 gives 2, otherwise 1; e.g.
            // gravity 0.3 gives level 2 with both arrows shown. Level 0 hides the down arrow and
            // level 3 hides the up arrow.
            if(gravity > 1.25f)
            {
                gravityLevelIndex = 0;
            }
            else if(gravity < 0.01f)
            {
                gravityLevelIndex = 3;
            }
            else if(gravity < 0.5f)
            {
                gravityLevelIndex = 2;
            }
            
            _downArrow.SetActive(gravityLevelIndex != 0);
            _upArrow.SetActive(gravityLevelIndex != 3);
            
            _gravityLabel.sprite = _gravityLabelSprites[gravityLevelIndex];
        }
    }
}
