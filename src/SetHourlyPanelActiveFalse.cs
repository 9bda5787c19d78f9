using UnityEngine;

public class SetHourlyPanelActiveFalse : StateMachineBehaviour {

	// OnStateExit is called when a transition ends and the state machine finishes evaluating this state
	override public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) 
	{
		// Hides the animated object once its state is exited.
		animator.gameObject.SetActive(false);
	}
}
