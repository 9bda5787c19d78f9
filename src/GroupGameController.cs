using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A row of the games screen's group list; a click opens that group's games.
/// </summary>
public class GroupGameController : MonoBehaviour {

	public Text groupName;
	public Text groupId;
	public Text league;
	public Text lastPlayed;

	public void OnClick () {
		ApplicationController.GetInstance ().gamesGroup.GoToGame (this);
	}
}
