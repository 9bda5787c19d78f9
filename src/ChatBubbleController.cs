/*
 * Holds UI references for one chat bubble's message, date, user and image.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChatBubbleController : MonoBehaviour {
	public Text chatMessage;
	public Text date;
	public Text user;
    public RawImage image;
}
