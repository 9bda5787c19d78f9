/*
 * Shows one contact in a list and, when tapped, stores that contact's id and phone as the current
 * friend before opening the chat view.
 */
using UnityEngine.UI;
using UnityEngine;

public class ContactListDataController : MonoBehaviour {

	//Campos de nuestro elemento de la lista
	public Text contactName;
	public Text phone;
    public Text id;

	public void GoToChat(){

        // Without a navigation controller nothing is stored, so the previous friend and number are
        // kept.
        if (ApplicationController.GetInstance().navigationController != null)
        {
            ApplicationController.GetInstance().currentFriend = id.text;
            ApplicationController.GetInstance().currentFriendNumber = phone.text;
            ApplicationController.GetInstance().navigationController.GoTo("CHAT_VIEW");  
        }
		
	}

    public void GoToGroup()
    {
        ApplicationController.GetInstance().games.SetGroupPanel();
    }

}
