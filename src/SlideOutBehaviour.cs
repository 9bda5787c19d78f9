using UnityEngine;

/// <summary>
/// Clears the slide_out flag when its state is entered, so the trigger fires once and can be set
/// again.
/// </summary>
public class SlideOutBehaviour : StateMachineBehaviour {

	// OnStateEnter is called when a transition starts and the state machine starts to evaluate this state
	override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
        animator.SetBool("slide_out", false);
	}
}
