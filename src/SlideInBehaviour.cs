using UnityEngine;

/// <summary>
/// Clears the slide_in flag when its state is entered, so the trigger fires once and can be set
/// again.
/// </summary>
public class SlideInBehaviour : StateMachineBehaviour {

	// OnStateEnter is called when a transition starts and the state machine starts to evaluate this state
	override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
        animator.SetBool("slide_in", false);
	}
}
