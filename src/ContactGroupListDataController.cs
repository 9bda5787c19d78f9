/*
 * Holds the name, phone and id texts and the add button of one contact row, and passes the whole
 * row to a panel controller when an add action fires. Each add method looks the panel up by object
 * name on every call, so the panel's own AddContactToGroup decides what is read from the row.
 */
using UnityEngine;
using UnityEngine.UI;
using KiiCorp.Cloud.Storage;

public class ContactGroupListDataController : MonoBehaviour
{
    public Text contactName;
	public Text phone;
    public Text id;
    public Button addButon;

    GamesViewGroupController gamesViewGroupController;
    GamesGroupViewController gamesGroupViewController;
    ChatMemberViewController chatMemberViewController;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void AddUserToGroup()
    {
        // GameObject.Find returns null when no active object has this name, so the GetComponent
        // call then throws.
        gamesViewGroupController = GameObject.Find("GroupPanel").GetComponent<GamesViewGroupController>();

        gamesViewGroupController.AddContactToGroup(this);
    }

    public void AddNewUserToGroup()
    {
        gamesGroupViewController = GameObject.Find("GroupPanel").GetComponent<GamesGroupViewController>();

        gamesGroupViewController.AddContactToGroup(this);
    }

    public void AddNewUserToGroupFromChat()
    {
        chatMemberViewController = GameObject.Find("MembersPanel").GetComponent<ChatMemberViewController>();

        chatMemberViewController.AddContactToGroup(this);
    }

    /// <summary>
    /// This turns off the Button component itself rather than its interactable flag, which stops it
    /// from handling clicks.
    /// </summary>
    public void DisableButtonAdd()
    {
        addButon.enabled = false;
    }

}
