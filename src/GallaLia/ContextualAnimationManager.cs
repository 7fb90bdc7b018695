/*
 * Plays short scripted player animations, such as saving at a checkpoint. It looks up the
 * configured length for a requested animation type and runs a coroutine that takes control of the
 * player for that time. Awake keeps one live instance in the static instance field. PlayerReady
 * must run before ActivateAnimation, because every coroutine uses the player, transform and
 * animator references it caches. Each coroutine raises Player.ContextualAnimationInProgress and
 * animator layer 5 at the start and lowers them at the end.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GallaLia
{
    /// <summary>
    /// Inspector-set entry that pairs an animation type with how long, in seconds, its coroutine
    /// waits.
    /// </summary>
    [System.Serializable]
    public class ContextualInfo
    {
        public ContextualAnimationType animationType;
        public string animationID;
        public float animationLength;
    }

    public class ContextualAnimationManager : MonoBehaviour
    {
        private const float LerpDuration = 0.5f;
        private const float PlatformHeight = 1f;
        public ContextualInfo[] contextualInfo;
        private Player _player;
        private Transform _playerTransform;
        private Animator _playerAnimator;
        private Rigidbody2D _playerRB;
        public bool IsSaving { get; private set; }
        public static ContextualAnimationManager instance;
        void Awake()
        {
            Singleton();
        }
  
        /// <summary>
        /// A second manager destroys its whole GameObject, not just this component, and the first
        /// one stays as instance.
        /// </summary>
        private void Singleton()
        {
            if (instance == null)
                instance = this;
            else
                Destroy(gameObject);
        }

        public void PlayerReady()
        {
            _player = GameplayManager.instance.Player;
            _playerTransform = _player.transform;
            _playerRB = _player.GetComponent<Rigidbody2D>();
            _playerAnimator = _player.GetComponent<Animator>();
        }

        /// <summary>
        /// Scans contextualInfo in order and starts a coroutine for the first entry whose type
        /// matches, then returns. If no entry matches, or the type has no case below, nothing
        /// starts.
        /// </summary>
        public void ActivateAnimation(ContextualAnimationType animationType)
        {
            for (int i = 0; i < contextualInfo.Length; i++)
            {
                if (contextualInfo[i].animationType == animationType)
                {
                    switch (animationType)
                    {
                        case ContextualAnimationType.SAVING:
                            StartCoroutine(Animation_Saving(contextualInfo[i]));
                            return;
                        case ContextualAnimationType.EMERGE_FROM_CHECKPOINT:
                            StartCoroutine(Animation_EmergeFromCheckpoint(contextualInfo[i]));
                            return;
                        case ContextualAnimationType.ENTER_VIA_DOOR:
                            // ENTER_VIA_DOOR is handled by the exit-door coroutine.
                            StartCoroutine(Animation_EmergeFromExitDoor(contextualInfo[i]));
                            return;
                        default:
                            return;
                    }
                }
            }
        }

        private IEnumerator Animation_Saving(ContextualInfo animationInfo)
        {
            _player.ContextualAnimationInProgress = true;
            _playerAnimator.SetLayerWeight(5, 1);
            IsSaving = true;
            _playerAnimator.SetBool("IsSaving", true);
            _player.FreezeInPlace();
            // The player is frozen first and then tweened over LerpDuration to one PlatformHeight
            // above the interactable it is using.
            var target = _player.Interactable.transform.position + new Vector3( 0, PlatformHeight, 0);
            LeanTween.move(_player.gameObject, target, LerpDuration);
            // Waiting for the longer of the tween and the clip keeps the player frozen until the
            // move ends. A 0.3 s clip still waits 0.5 s.
            yield return new WaitForSeconds(Mathf.Max(LerpDuration, animationInfo.animationLength));
            _player.Unfreeze();
            _playerAnimator.SetLayerWeight(5, 0);
            _playerAnimator.SetBool("IsSaving", false);
            IsSaving = false;
            _player.ContextualAnimationInProgress = false;
        }
        
        private IEnumerator Animation_EmergeFromCheckpoint(ContextualInfo animationInfo)
        {
            _player.ContextualAnimationInProgress = true;
            IsSaving = true;
            _playerAnimator.SetLayerWeight(5, 1);
            _playerAnimator.SetBool("IsSaving", true);
            // Raises the player one unit instantly, with no tween, before freezing.
            var increaseHeight = _player.transform.position;
            increaseHeight.y += 1;
            _player.transform.position = increaseHeight;
            _player.FreezeInPlace();
            yield return new WaitForSeconds(Mathf.Max(animationInfo.animationLength));
            _player.Unfreeze();
            _playerAnimator.SetLayerWeight(5, 0);
            _playerAnimator.SetBool("IsSaving", false);
            IsSaving = false;
            _player.ContextualAnimationInProgress = false;
        }
        
        private IEnumerator Animation_EmergeFromExitDoor(ContextualInfo animationInfo)
        {
            _player.ContextualAnimationInProgress = true;
            _playerAnimator.SetLayerWeight(5, 1);
            _playerAnimator.SetBool("IsSaving", true);
            // Unlike the other two coroutines, this one neither freezes the player nor sets
            // IsSaving.
            yield return new WaitForSeconds(Mathf.Max(animationInfo.animationLength));
            _playerAnimator.SetLayerWeight(5, 0);
            _playerAnimator.SetBool("IsSaving", false);
            // The extra second keeps ContextualAnimationInProgress true after the animator layer
            // has already been released.
            yield return new WaitForSeconds(1);
            _player.ContextualAnimationInProgress = false;
        }
    }
}
