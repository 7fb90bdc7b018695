/*
 * When an animator state is entered, calls Play on layer 0 at a random normalized time between 0
 * and 1, so copies don't animate in step.
 */
using UnityEngine;

public class SetRandomAnimationFrame : StateMachineBehaviour {
    
    // OnStateEnter is called when a transition starts and the state machine starts to evaluate this state
    override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);
        animator.Play(0, 0, Random.Range(0f, 1f));
    }
}
