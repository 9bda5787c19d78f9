using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A row of the play panel's group list; "0" is the individual game.
/// </summary>
public class GroupComponent : MonoBehaviour {

	public Text groupName;
	public Text groupId;

	public void OnClick () {
		ApplicationController.GetInstance ().homePlayController.SetGroup (groupName.text, groupId.text);
	}
}
