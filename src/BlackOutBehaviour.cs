using UnityEngine;

public class BlackOutBehaviour : StateMachineBehaviour {

	// OnStateEnter is called when a transition starts and the state machine starts to evaluate this state
	override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
        // Clears the flag on entry so the fade runs once per request.
        animator.SetBool("black_out", false);
    }
}
