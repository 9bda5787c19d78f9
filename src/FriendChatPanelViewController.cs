using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row of the chat list. Every chat, one-to-one or group, is a Kii group whose ID the row
/// holds, so a click opens it as "group_" + ID.
/// </summary>
public class FriendChatPanelViewController : MonoBehaviour {

	public Text shortMessage;
	public Text contactName;
	public Text id;
	public RawImage photo;
	public GameObject pendingCircle;
	public string photoId;
	public bool configured;
	public bool isGroup;
	public bool pending;
	public bool photoSetted;

	public void OnClick () {
		ApplicationController app = ApplicationController.GetInstance ();
		app.currentFriend = "group_" + id.text;
		app.currentFriendNumber = string.Empty;
		app.chat.currentFriend = this;
		app.navigationController.GoTo ("CHAT_VIEW");
	}
}
