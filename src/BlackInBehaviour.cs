using UnityEngine;

public class BlackInBehaviour : StateMachineBehaviour {

	// OnStateEnter is called when a transition starts and the state machine starts to evaluate this state
	override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
        // Clears the flag on entry so the fade runs once per request.
        animator.SetBool("black_in", false);
    }
}
