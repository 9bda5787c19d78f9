/*
 * Drives a chat list screen backed by the Kii Cloud SDK. When enabled for a logged-in user, it
 * first fills the list from a binary cache file. Once the user's phone is set and verified, it
 * asks for the user's groups and builds one panel per group. Each panel is filled by chains of
 * asynchronous queries (members, latest "chat" message, "info" object, picture download) that set
 * its configured and photoSetted flags; the WaitSort coroutine polls those flags before pruning,
 * ordering and caching the panels. A separate chain makes sure the user's "newChatNotifications"
 * topic exists, is subscribed and accepts messages from other users, while handlers on KiiHelper
 * events live only between OnEnable and OnDisable.
 */
using UnityEngine.UI;
using UnityEngine;
using KiiCorp.Cloud.Storage;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Linq;
using KiiCorp.Cloud.Unity;
using I2.Loc;

/// <summary>
/// Chat lists view controller.
/// </summary>
public class ChatListsViewController : GenericViewController
{

    /// <summary>
    /// Scene references set in the editor; chatPanel and contactPanel are templates that are cloned
    /// under chatPanelParent and contactPanelParent, and each clone is shown with SetActive(true).
    /// </summary>
    public GameObject       chatPanel;
    public Transform        chatPanelParent;
    public GameObject       contactPanel;
    public Transform        contactPanelParent;
    public GameObject       contactListPanel;
    public GameObject       addContactButton;
    public GameObject       loadingPanel;
    public InputField       searchField;
    public GameObject       enterPhonePanel;
    public GameObject       verificatePhonePanel;
    public InputField       phoneNumber;
    public InputField       phoneVerification;
    public InputField       phoneCode;
    //v1.4.0
    public GameObject       loadIcon;

    /// <summary>
    /// True until the first OnEnable with a logged-in user, so the cached chat file is read at most
    /// once per instance.
    /// </summary>
    private bool            first;
    private bool            startQueue;
    /// <summary>
    /// Contact panels currently built in the contact overlay; LoadContactView destroys and rebuilds
    /// them and SearchContact toggles their visibility.
    /// </summary>
    private List<GameObject>listOfContacts = new List<GameObject>();
    /// <summary>
    /// The panels last ordered by WaitSort, plus any added by AddChatToList; SaveLocalChat
    /// serializes exactly this list, and OnEnable replaces it with an empty list on each
    /// activation.
    /// </summary>
    private List<GameObject>listOfChats = new List<GameObject>();
    private KiiPushPlugin   kiiPushPlugin;
    /// <summary>
    /// OnDisable destroys every panel held in these dictionaries and then empties the queue.
    /// </summary>
    private Queue<Dictionary<KiiGroup, GameObject>> queueOfGroups = new Queue<Dictionary<KiiGroup, GameObject>>();
    /// <summary>
    /// Panels built for the current group listing. A new list is made per GroupListed call,
    /// SetChatInfo removes one-to-one chats with no messages, and WaitSort destroys any child of
    /// chatPanelParent not in it.
    /// </summary>
    private List<GameObject> sortedListOfChats;

    /// <summary>
    /// Raises the awake event.
    /// </summary>
    void Awake()
    {
        // Initialize runs before viewName is set; "CHAT_LISTS_VIEW" is the value the push handler
        // in Start compares with the current view before refreshing.
        Initialize();

        viewName    = "CHAT_LISTS_VIEW";
        viewType    = ViewTypes.CONTENT_PANEL;

        first       = true;
    }

    /// <summary>
    /// Show the specified value and previousScreenPath.
    /// </summary>
    /// <param name="value">If set to <c>true</c> value.</param>
    /// <param name="previousScreenPath">Previous screen path.</param>
    public override void Show(bool value = true, string previousScreenPath = "")
    {
        // The previous path argument is ignored; base.Show always receives an empty string.
        base.Show(value, string.Empty);

        // Showing logs a screen hit with twelve custom dimensions; hiding only deactivates the
        // object, which in turn runs OnDisable.
        if (value)
        {
            //Analytics.
            string code     = string.Empty;
            // Each dimension stays an empty string when the user record lacks the matching field.
            string age      = string.Empty;
            string gender   = string.Empty;
            if (KiiUser.CurrentUser.Has("code"))
            {
                code    = KiiUser.CurrentUser.GetString("code");
            }

            if (KiiUser.CurrentUser.Has("birthday"))
            {
                var frmt = "dd/MM/yyyy";
                var today = DateTime.Now;
                DateTime birth;
                // A stored birthday containing "s" is cut to its first ten characters, the length
                // of a dd/MM/yyyy value, before parsing; otherwise the whole string must match
                // dd/MM/yyyy or ParseExact throws.
                if (KiiUser.CurrentUser.GetString("birthday").Contains("s"))
                {
                    birth = DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday").Substring(0, 10), frmt, System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    birth = DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday"), frmt, System.Globalization.CultureInfo.InvariantCulture);
                }
                // Dates are packed as yyyyMMdd integers, so one subtraction and a division by
                // 10000 give whole years, counting a year only once this year's birthday is
                // reached. Example: 23 years apart, with today's month-day part 0315 and the
                // birthday's 0316, gives 230000 + 315 - 316 = 229999, and 229999 / 10000 = 22.
                int todayNum = ((today.Year * 100) + today.Month) * 100 + today.Day;
                int birthNum = ((birth.Year * 100) + birth.Month) * 100 + birth.Day;
                age     = ((todayNum - birthNum)/10000).ToString();
            }

            if (KiiUser.CurrentUser.Has("gender"))
            {
                gender  = KiiUser.CurrentUser.GetString("gender");
            }
            // Dimensions 6 and 7 read the navigation controller's current and previous views, so
            // both must be set whenever this screen is shown.
            applicationController.googleAnalytics.LogScreen(new AppViewHitBuilder()
                                                    .SetScreenName(viewName)
                                                    .SetCustomDimension(1, "User")
                                                    .SetCustomDimension(2, code)
                                                    .SetCustomDimension(3, age)
                                                    .SetCustomDimension(4, gender)
                                                    .SetCustomDimension(5, Application.version)
                                                    .SetCustomDimension(6, navigationController.currentView.GetComponent<GenericViewController>().viewName)
                                                    .SetCustomDimension(7, navigationController.previousView.GetComponent<GenericViewController>().viewName)
                                                    .SetCustomDimension(8, Application.platform.ToString())
                                                    .SetCustomDimension(9, KiiUser.CurrentUser.ID)
                                                    .SetCustomDimension(10, applicationController.countryController.geoCity)
                                                    .SetCustomDimension(11, applicationController.countryController.geoAdArea)
                                                    .SetCustomDimension(12, applicationController.countryController.geoCountry));
        }
        else
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Raises the enable event.
    /// </summary>
    void OnEnable()
    {
        //v1.4.0
        if (listOfChats.Count > 0)
        {
            // Checked before listOfChats is reset below, so the icon is hidden when panels from an
            // earlier listing exist.
            loadIcon.SetActive(false);
        }
        applicationController.topMenuViewController.SetTitle(LocalizationManager.GetTranslation("chats"));
        applicationController.topMenuViewController.bannerController.UpdateBannerViews();
        // Each handler added here is removed in OnDisable; keeping the two sets paired stops
        // handlers from stacking up across repeated activations.
        KiiHelper.OnUserGroupsListed            += GroupListed;
        KiiHelper.OnTopicExistChecked           += TopicExist;
        KiiHelper.OnUserTopicCreated            += TopicCreated;
        KiiHelper.OnTopicSubscriptionChecked    += TopicSubscriptionChecked;
        KiiHelper.OnTopicSubscribed             += TopicSubscribed;

        if (applicationController.userLogged)
        {
            // Starts the topic chain. On success, TopicExist leads either through TopicCreated or
            // straight to TopicSubscriptionChecked, and every branch ends with the send grant on
            // the user's topic.
            KiiHelper.TopicExists(KiiUser.CurrentUser.Topic("newChatNotifications"));

            // The tutorial alert appears once per device; the PlayerPrefs key is written
            // immediately, before the user taps OK.
            if (!PlayerPrefs.HasKey("chat_tutorial"))
            {
                ApplicationController.GetInstance().alertViewController.SetDescription(LocalizationManager.GetTranslation("chat_tutorial"));
                ApplicationController.GetInstance().alertViewController.SetButton1(LocalizationManager.GetTranslation("ok"), () => 
                {
                    ApplicationController.GetInstance().alertViewController.Hide();
                });
                ApplicationController.GetInstance().alertViewController.Show();
                PlayerPrefs.SetInt("chat_tutorial", 1);
            }

            listOfChats = new List<GameObject>();
            // Cached panels are loaded only on the first enable; later enables rely on the fresh
            // group listing.
            if (first)
            {
                first   = false;
                GetLocalChats();
            }

            // Phone gating: no phone shows the entry panel, an unverified phone shows the
            // verification panel, and only a verified phone loads chats and contacts.
            if (String.IsNullOrEmpty(KiiUser.CurrentUser.Phone))
            {
                enterPhonePanel.SetActive(true);
            }
            else if (!KiiUser.CurrentUser.PhoneVerified)
            {
                verificatePhonePanel.SetActive(true);
            }
            else
            {
                // The group list arrives later through the GroupListed handler added above.
                applicationController.chatListController.ListChats();

                addContactButton.SetActive(true);
                Contacts.LoadContactList(applicationController.contactController.FindUsers, onFailed);
            }
        }
    }

    /// <summary>
    /// Lists the chats.
    /// </summary>
    public void ListChats()
    {
        // The result comes back through KiiHelper.OnUserGroupsListed and is handled by GroupListed
        // only while this view is enabled.
        KiiHelper.ListGroupsFromUser();
    }

    /// <summary>
    /// Start this instance.
    /// </summary>
    void Start()
    { 
        // Expects a scene object named "KiiPushPlugin" carrying that component; GameObject.Find
        // returns null when it is absent.
        kiiPushPlugin = GameObject.Find("KiiPushPlugin").GetComponent<KiiPushPlugin> ();
        kiiPushPlugin.OnPushMessageReceived += delegate(ReceivedMessage message) 
        {
            var type = message.PushMessageType;
            // Only user-targeted pushes trigger a refresh, and only while this screen is the
            // current view; other push types are ignored here.
            if (type == ReceivedMessage.MessageType.PUSH_TO_USER)
            {
                if (navigationController.currentView.GetComponent<GenericViewController>().viewName.Equals("CHAT_LISTS_VIEW"))
                {
                    applicationController.chatListController.ListChats();
                }
            }
        };
    }

    /// <summary>
    /// Topics the exist.
    /// </summary>
    /// <param name="exist">If set to <c>true</c> exist.</param>
    void TopicExist(bool exist)
    {
        // Receives the result of KiiHelper.TopicExists: an existing topic moves on to the
        // subscription check, and a missing one is created first.
        if (exist)
        {
            Debug.Log("topic exist");
            KiiHelper.CheckSubscriptionToUserTopic("newChatNotifications", KiiUser.CurrentUser);
        }
        else
        {
            Debug.Log("topic doesnt exist");
            KiiHelper.CreateUserTopic("newChatNotifications");
        }
    }

    /// <summary>
    /// Topics the created.
    /// </summary>
    /// <param name="obj">topic.</param>
    void TopicCreated(KiiTopic obj)
    {
        Debug.Log("creado");
        // A newly created topic still needs a subscription; that leads to TopicSubscribed and the
        // grant.
        KiiHelper.SubscribeToUserTopic("newChatNotifications");
    }

    /// <summary>
    /// Topics the subscription checked.
    /// </summary>
    /// <param name="subscribed">If set to <c>true</c> subscribed.</param>
    void TopicSubscriptionChecked(bool subscribed)
    {
        // Both branches end in GrantTopicSendMessageToAnyAuthenticatedUser, either directly or
        // through TopicSubscribed once the subscription completes.
        if (!subscribed)
        {
            KiiHelper.SubscribeToUserTopic("newChatNotifications");
            Debug.Log("sucribo");
        }
        else
        {
            KiiHelper.GrantTopicSendMessageToAnyAuthenticatedUser(KiiUser.CurrentUser.Topic("newChatNotifications"));
            Debug.Log("Ya suscrito");
        }
    }

    /// <summary>
    /// Topics the subscribed.
    /// </summary>
    void TopicSubscribed()
    {
        Debug.Log("Privilegios");
        // Lets any authenticated user send to this user's "newChatNotifications" topic.
        KiiHelper.GrantTopicSendMessageToAnyAuthenticatedUser(KiiUser.CurrentUser.Topic("newChatNotifications"));
    }

    /// <summary>
    /// Gets the local chats.
    /// </summary>
    void GetLocalChats()
    {
        List<ChatInfo> chats    = new List<ChatInfo>();

        // The cache is read only when no chat panels exist yet, so panels are never duplicated.
        // With no cache file, a verified user sees the loading icon until WaitSort hides it.
        if (File.Exists(Application.persistentDataPath + "/chats"))
        {
            if (chatPanelParent.childCount == 0)
            {
                chats   = ReadFromBinaryFile<List<ChatInfo>>(Application.persistentDataPath + "/chats");
                SetLocalChats(chats);
            }
        }
        else if (KiiUser.CurrentUser.PhoneVerified)
        {
            //v1.4.0
            loadIcon.SetActive(true);
        }
    }

    /// <summary>
    /// Sets the local chats.
    /// </summary>
    /// <param name="chats">Chats.</param>
    void SetLocalChats(List<ChatInfo> chats)
    {
        foreach (ChatInfo chat in chats)
        {
            // Each cached ChatInfo restores its fields into a fresh clone. These panels are not in
            // sortedListOfChats, so the next WaitSort destroys them once the live listing is
            // configured.
            GameObject chatPanelClone           = Instantiate(chatPanel, chatPanelParent);
            chat.SetInfo(chatPanelClone.GetComponent<FriendChatPanelViewController>());
            chatPanelClone.SetActive(true);
        }
    }

    /// <summary>
    /// Raises the disable event.
    /// </summary>
    void OnDisable()
    {
        // Frees assets no longer referenced, such as textures of destroyed panels.
        Resources.UnloadUnusedAssets();
        //Clear groups queue
        foreach (Dictionary<KiiGroup, GameObject> groups in queueOfGroups)
        {
            foreach (var group in groups)
            {
                Destroy(group.Value);
            }
            groups.Clear();
        }
        queueOfGroups.Clear();

        // Mirrors the subscriptions in OnEnable so group and topic callbacks stop while the view
        // is hidden.
        KiiHelper.OnUserGroupsListed            -= GroupListed;
        KiiHelper.OnTopicExistChecked           -= TopicExist;
        KiiHelper.OnUserTopicCreated            -= TopicCreated;
        KiiHelper.OnTopicSubscriptionChecked    -= TopicSubscriptionChecked;
        KiiHelper.OnTopicSubscribed             -= TopicSubscribed;

        // The contact overlay is closed whenever the view goes away, so it starts hidden on the
        // next activation.
        this.CloseContactView();
    }

    /// <summary>
    /// Loads the contact view.
    /// </summary>
    public void LoadContactView()
    {
        contactListPanel.SetActive(true);
        // Clearing the search text first means the rebuilt list starts unfiltered.
        searchField.text                    = string.Empty;

        // Old contact panels are destroyed before AddContacts rebuilds the list from
        // contactController.contactList, so repeated opens never duplicate entries.
        foreach (GameObject contact in listOfContacts)
        {
            Destroy(contact);
        }
        listOfContacts.Clear();

        AddContacts();
    }

    /// <summary>
    /// Closes the contact view.
    /// </summary>
    public void CloseContactView()
    {
        contactListPanel.SetActive(false);
    }

    /// <summary>
    /// Groups the listed.
    /// </summary>
    /// <param name="groups">Groups.</param>
    void GroupListed (IList<KiiGroup> groups)
    {
        // A null list is ignored. A non-null list, even an empty one, starts WaitSort; with no
        // panels, WaitSort finishes after one half-second wait, destroys every existing chat panel
        // and saves an empty cache.
        if (groups != null)
        {
            sortedListOfChats = new List<GameObject>();
            foreach (KiiGroup group in groups)
            {
                // Names without "Group" are one-to-one chats, named later from the other member.
                // Names containing it are group chats shown without their first six characters, so
                // "Group Team" displays as "Team".
                if (!group.Name.Contains("Group"))
                {
                    GameObject go               = Instantiate(chatPanel, chatPanelParent);
                    sortedListOfChats.Add(go);
                    FriendChatPanelViewController currentPanel = go.GetComponent<FriendChatPanelViewController>();
                    // configured starts false; WaitSort waits until every panel in
                    // sortedListOfChats turns it true, and only WaitSort activates the panels.
                    currentPanel.configured     = false;
                    currentPanel.isGroup        = false;

                    ListGroupMembers(group, currentPanel);
                }
                else
                {
                    GameObject go               = Instantiate(chatPanel, chatPanelParent);
                    sortedListOfChats.Add(go);
                    FriendChatPanelViewController currentPanel = go.GetComponent<FriendChatPanelViewController>();
                    currentPanel.configured     = false;
                    currentPanel.contactName.text   = group.Name.Substring(6);
                    currentPanel.shortMessage.text  = string.Empty;
                    currentPanel.id.text        = group.ID;
                    currentPanel.isGroup        = true;

                    GetGroupInfo(group, go, currentPanel);
                }
            }
            // Ordering waits for the asynchronous queries started above to finish.
            StartCoroutine(WaitSort());
        }

        if (groups != null && groups.Count == 0)
        {
            // With no groups, the notification topic is checked and the loading icon hidden right
            // away.
            KiiHelper.TopicExists(KiiUser.CurrentUser.Topic("newChatNotifications"));
            loadIcon.SetActive(false);
        }
    }

    /// <summary>
    /// Gets the group info.
    /// </summary>
    /// <param name="group">Group.</param>
    /// <param name="panel">Panel.</param>
    /// <param name="currentPanel">Current panel.</param>
    void GetGroupInfo(KiiGroup group, GameObject panel, FriendChatPanelViewController currentPanel)
    {
        // Sorted newest first by "_created", so result[0] is the latest message in the group's
        // "chat" bucket.
        KiiQuery query              = new KiiQuery();
        query.SortByDesc("_created");
        group.Bucket("chat").Query(query, delegate(KiiQueryResult<KiiObject> result, Exception e2)
        {
            if (e2 != null)
            {
                // Any error causes a retry after a pause, with no limit, so this repeats for as
                // long as the request keeps failing.
                StartCoroutine(KiiHelper.RetryLater(() => GetGroupInfo(group, panel, currentPanel)));
                return;
            }

            // A latest message with a "message" field names the panel by its "_created" value,
            // which WaitSort uses as the sort key.
            if (result.Count > 0)
            {
                if (result[0].Has("message"))
                {
                    currentPanel.shortMessage.text      = result[0].GetString("message");
                    currentPanel.gameObject.name        = result[0].GetString("_created");
                    currentPanel.configured             = true;
                }

                // If the latest message lacks a field keyed by the current user's ID, the chat is
                // marked pending and the pending circle is shown.
                if (!result[0].Has(KiiUser.CurrentUser.ID))
                {
                    currentPanel.pending                = true;
                    currentPanel.pendingCircle.SetActive(true);
                }
            }
            else
            {
                currentPanel.shortMessage.text          = string.Empty;
            }
            // The info query runs even when the chat bucket is empty; for groups without messages,
            // it is what sets configured and photoSetted.
            GetInfo(result, group, currentPanel);
        });
    }

    /// <summary>
    /// Gets the info.
    /// </summary>
    /// <param name="result">Result.</param>
    /// <param name="group">Group.</param>
    /// <param name="currentPanel">Current panel.</param>
    void GetInfo(KiiQueryResult<KiiObject> result, KiiGroup group, FriendChatPanelViewController currentPanel)
    {
        // Reads the group's "info" bucket and uses only its first object; result is passed along
        // only so a retry repeats the same call.
        KiiQuery query  = new KiiQuery();
        group.Bucket("info").Query(query, delegate(KiiQueryResult<KiiObject> result_two, Exception e3)
        {
            if (e3 != null)
            {
                // Retries after a pause, without limit, on error.
                StartCoroutine(KiiHelper.RetryLater(() => GetInfo(result, group, currentPanel)));
            }
            else
            {
                if (result_two.Count > 0)
                {
                    // A name already set from a chat message takes priority; the info object's
                    // "_created" serves only as the fallback sort key.
                    if (!currentPanel.configured)
                    {
                        currentPanel.gameObject.name    = result_two[0].GetString("_created");
                        currentPanel.configured         = true;
                    }

                    // Only "image/jpg" bodies are downloaded. Any other type or a missing type
                    // sets photoSetted here.
                    if (result_two[0].Has("_bodyType"))
                    {
                        if (result_two[0].GetString("_bodyType").Equals("image/jpg"))
                        {
                            DownloadBody(currentPanel, result_two[0]);
                        }
                        else
                        {
                            currentPanel.photoSetted = true;
                        }
                    }
                    else
                    {
                        currentPanel.photoSetted = true;
                    }
                }
                else
                {
                    // No "info" object: a group with no message either sorts last, as an empty
                    // chat, and has no photo to wait for, so WaitSort can finish.
                    if (!currentPanel.configured)
                    {
                        currentPanel.gameObject.name    = "0";
                        currentPanel.configured         = true;
                    }
                    currentPanel.photoSetted = true;
                }
            }
        });
    }

    /// <summary>
    /// Coroutines the waiting sort.
    /// </summary>
    IEnumerator WaitSort()
    {
        // Phase one checks every half second whether all panels are configured.
        bool sorted = false;
        float time  = 0f;
        while (!sorted)
        {
            yield return new WaitForSeconds(0.5f);
            sorted = true;
            foreach(GameObject chatPanel in sortedListOfChats)
            {
                if (!sorted)
                {
                    break;
                }
                // The scan stops at the first panel that is not configured yet.
                sorted = chatPanel.GetComponent<FriendChatPanelViewController>().configured;
            }
        }

        // Array slots match child indexes, so children are collected first and destroyed
        // afterwards, without shifting positions during the scan.
        GameObject[] chatsToBeDeleted = new GameObject[chatPanelParent.transform.childCount];
        if (chatPanelParent.transform.childCount >= 0)
        {
            for (int i = 0; i < chatPanelParent.transform.childCount; i++)
            {
                // Any child not in this listing is dropped: panels restored from the cache, panels
                // from an earlier listing, or empty one-to-one chats removed by SetChatInfo.
                if (!sortedListOfChats.Contains(chatPanelParent.GetChild(i).gameObject))
                {
                    chatsToBeDeleted[i]  = chatPanelParent.GetChild(i).gameObject;
                }
                else
                {
                    chatsToBeDeleted[i]  = null;
                }
            }

            for (int i = 0; i < chatsToBeDeleted.Length; i++)
            {
                if (chatsToBeDeleted[i] != null)
                {
                    Destroy(chatsToBeDeleted[i]);
                }
            }
        }


        // Panel names hold "_created" values or "0" and are sorted descending. Digit strings of
        // equal length compare like numbers, so the newest chat comes first and "0" panels come
        // last; names "20", "35" and "0" end up as "35", "20", "0".
        sortedListOfChats               = sortedListOfChats.OrderByDescending(x => x.name).ToList();
        listOfChats                     = sortedListOfChats;

        //Reorder
        foreach (GameObject go in sortedListOfChats)
        {
            // Moving each panel to the end in list order makes the sibling order match the sorted
            // list.
            go.transform.SetAsLastSibling();
            go.SetActive(true);
        }

        // Phase two waits until every panel reports photoSetted before the cache is written, so
        // saved entries carry their photo ids.
        sorted  = false;
        while (!sorted)
        {
            yield return new WaitForSeconds(0.5f);
            sorted = true;
            foreach(GameObject chatPanel in sortedListOfChats)
            {
                if (!sorted)
                {
                    break;
                }
                sorted  = chatPanel.GetComponent<FriendChatPanelViewController>().photoSetted;
            }
        }

        // The loading icon is hidden only after both phases finish.
        loadIcon.SetActive(false);
        //Save Chats
        SaveLocalChat();
    }

    /// <summary>
    /// Save local chat.
    /// </summary>
    void SaveLocalChat()
    {
        // Each save also restarts the topic chain, checking the notification topic again.
        KiiHelper.TopicExists(KiiUser.CurrentUser.Topic("newChatNotifications"));

        List<ChatInfo> chats    = new List<ChatInfo>();

        foreach (GameObject chat in listOfChats)
        {
            ChatInfo chatInfo   = new ChatInfo();
            // ChatInfo.GetInfo copies the panel's state into a serializable object.
            chatInfo.GetInfo(chat.GetComponent<FriendChatPanelViewController>());
            chats.Add(chatInfo);
        }

        Resources.UnloadUnusedAssets();
        // WriteToBinaryFile runs in create mode here, so the cache file is replaced, not appended
        // to.
        WriteToBinaryFile(Application.persistentDataPath + "/chats", chats);
    }

    /// <summary>
    /// Save local chat.
    /// </summary>
    /// <param name="listOfChats">List of chats.</param>
    public void SaveLocalChat(List<GameObject> listOfChats)
    {
        // Same conversion for a list supplied by the caller, writing to the same cache file but
        // without the topic check or asset unload.
        List<ChatInfo> chats    = new List<ChatInfo>();

        foreach (GameObject chat in listOfChats)
        {
            ChatInfo chatInfo   = new ChatInfo();
            chatInfo.GetInfo(chat.GetComponent<FriendChatPanelViewController>());
            chats.Add(chatInfo);
        }

        WriteToBinaryFile(Application.persistentDataPath + "/chats", chats);
    }

    /// <summary>
    /// Reload this instance.
    /// </summary>
    void Reload()
    {
        // Resets listOfChats and requests a new group listing, which GroupListed processes.
        listOfChats = new List<GameObject>();
        KiiHelper.ListGroupsFromUser();
    }

    /// <summary>
    /// Lists the group members.
    /// </summary>
    /// <param name="group">Group.</param>
    /// <param name="currentPanel">Current panel.</param>
    void ListGroupMembers(KiiGroup group, FriendChatPanelViewController currentPanel)
    {
        // On error, the member listing is retried after a pause.
        group.ListMembers(delegate(IList<KiiUser> members, Exception e) 
        { 
            if (e != null)
            {
                StartCoroutine(KiiHelper.RetryLater(() => ListGroupMembers(group, currentPanel)));
                return;
            }

            startQueue  = true;

            foreach (KiiUser u in members)
            {
                // Each member other than the current user fills the same panel, so when there are
                // several other members the last refresh to finish sets the name and photo.
                if (!u.ID.Equals(KiiUser.CurrentUser.ID))
                {
                    GetUser(group, currentPanel, u);
                }
            }
        });
    }

    /// <summary>
    /// Gets the user info.
    /// </summary>
    /// <param name="group">Group.</param>
    /// <param name="currentPanel">Current panel.</param>
    /// <param name="user">User.</param>
    void GetUser(KiiGroup group, FriendChatPanelViewController currentPanel, KiiUser user)
    {
        // Retries the refresh after a pause, without limit, on error.
        user.Refresh(delegate(KiiUser usr, Exception e1) 
        {
            if (e1 != null)
            {
                StartCoroutine(KiiHelper.RetryLater(() => GetUser(group, currentPanel, user)));
            }
            else
            {
                // Name preference: the local contact name stored for the user's phone, then the
                // display name, then the phone number itself.
                if (applicationController.contactsDictionary.ContainsKey(user.Phone))
                {
                    currentPanel.contactName.text   = applicationController.contactsDictionary[user.Phone];
                    currentPanel.shortMessage.text  = string.Empty;
                }
                else
                {
                    if (String.IsNullOrEmpty(user.Displayname))
                    {
                        currentPanel.contactName.text = user.Phone;
                    }
                    else
                    {
                        currentPanel.contactName.text = user.Displayname;
                    }
                    currentPanel.shortMessage.text  = string.Empty;
                }

                //Set image
                if (user.Has("picture_object_uri"))
                {
                    // The picture object is fetched by its stored URI; DownloadBody sets
                    // photoSetted once the texture is applied.
                    DownloadBody(currentPanel, KiiObject.CreateByUri(new Uri(user.GetString("picture_object_uri"))));
                }
                else
                {
                    //No image
                    currentPanel.photoSetted          = true;
                }

                // The panel's id holds the group ID, not the user's ID.
                currentPanel.id.text                = group.ID;

                // The chat query starts only after the user refresh succeeds, so configured on
                // one-to-one panels depends on both steps.
                SetChatInfo(group, currentPanel);

                startQueue  = false;
            }
        });
    }

    /// <summary>
    /// Sets the chat info.
    /// </summary>
    /// <param name="group">Group.</param>
    /// <param name="currentPanel">Current panel.</param>
    void SetChatInfo(KiiGroup group, FriendChatPanelViewController currentPanel)
    {
        // Same newest-first query as GetGroupInfo.
        KiiQuery query              = new KiiQuery();
        query.SortByDesc("_created");
        group.Bucket("chat").Query(query, delegate(KiiQueryResult<KiiObject> result, Exception e2)
        {
            if (e2 != null)
            {
                StartCoroutine(KiiHelper.RetryLater(() => SetChatInfo(group, currentPanel)));
                return;
            }

            if (result.Count > 0)
            {
                if (result[0].Has("message"))
                {
                    currentPanel.shortMessage.text      = result[0].GetString("message");
                    currentPanel.gameObject.name        = result[0].GetString("_created");
                    currentPanel.configured             = true;
                }

                // Unlike GetGroupInfo, only the circle is shown; the pending flag is left
                // unchanged.
                if (!result[0].Has(KiiUser.CurrentUser.ID))
                {
                    currentPanel.pendingCircle.SetActive(true);
                }
            }
            else
            {
                // An empty one-to-one chat leaves the sorted list so WaitSort destroys its panel;
                // it is still marked configured so the wait can finish.
                sortedListOfChats.Remove(currentPanel.gameObject);
                currentPanel.shortMessage.text          = string.Empty;
                currentPanel.gameObject.name            = "0";
                currentPanel.configured                 = true;
            }
        });
    }

    /// <summary>
    /// Adds the chat to list.
    /// </summary>
    /// <param name="name">Name.</param>
    /// <param name="id">Id.</param>
    public void AddChatToList(string name, string id)
    {
        // Adds a group chat panel directly at the top and appends it to listOfChats, so the next
        // SaveLocalChat includes it.
        GameObject go                       = Instantiate(chatPanel, chatPanelParent);
        listOfChats.Add(go);
        go.transform.SetAsFirstSibling();

        FriendChatPanelViewController currentPanel = go.GetComponent<FriendChatPanelViewController>();
        // As in GroupListed, the first six characters of the name are dropped.
        currentPanel.contactName.text = name.Substring(6);
        currentPanel.id.text            = id;
        currentPanel.shortMessage.text  = string.Empty;
        currentPanel.isGroup            = true;

        // The new panel becomes the chat controller's current friend.
        applicationController.chat.currentFriend = currentPanel;

        go.SetActive(true);
    }

    /// <summary>
    /// Downloads the body.
    /// </summary>
    /// <param name="currentPanel">Current panel.</param>
    /// <param name="obj">Object.</param>
    void DownloadBody(FriendChatPanelViewController currentPanel, KiiObject obj)
    {
        // The refresh loads the object's fields, so "_id" is available; the body is cached in a
        // file named by that id under persistentDataPath.
        obj.Refresh(delegate(KiiObject refreshedObj, Exception e) 
        {
            if (e != null)
            {
                StartCoroutine(KiiHelper.RetryLater(() => DownloadBody(currentPanel, obj)));
                return;
            }

            // LoadImage replaces this starting size with the image's own size.
            Texture2D texture   = new Texture2D(100,100);

            // A missing file is downloaded into a new FileStream; an existing file is read from
            // disk without a download.
            if (!File.Exists(Application.persistentDataPath + "/" +obj.GetString("_id")))
            {
                FileStream file     = new FileStream(Application.persistentDataPath + "/" + obj.GetString("_id"), FileMode.Create);

                obj.DownloadBody (file, delegate(KiiObject downloadedObj, Stream s, Exception e2) 
                    {
                        // The returned stream is closed before reading, so the written bytes are
                        // flushed to the file when ReadAllBytes runs.
                        s.Close();

                        if(e2 != null)
                        {
                            StartCoroutine(KiiHelper.RetryLater(() => DownloadBody(currentPanel, obj)));
                            return;
                        }

                        texture.LoadImage(File.ReadAllBytes(Application.persistentDataPath + "/" +obj.GetString("_id")));
                        texture.Apply();

                        // A texture with a width or height of 8 is rejected: its file is deleted
                        // and the whole download repeated. Any other size sets the texture, photo
                        // id and photoSetted on the panel.
                        if (texture.width != 8 && texture.height != 8)
                        {
                            currentPanel.photo.texture  = texture;
                            currentPanel.photoId        = obj.GetString("_id");
                            currentPanel.photoSetted    = true;
                        }
                        else
                        {
                            File.Delete(Application.persistentDataPath + "/" +obj.GetString("_id"));
                            DownloadBody(currentPanel, obj);
                        }
                }, delegate(KiiObject downloadingObj, float progress) 
                    {
                    });
            }
            else
            {
                texture.LoadImage(File.ReadAllBytes(Application.persistentDataPath + "/" +obj.GetString("_id")));
                texture.Apply();

                if (texture.width != 8 && texture.height != 8)
                {
                    currentPanel.photo.texture  = texture;
                    currentPanel.photoId        = obj.GetString("_id");
                    currentPanel.photoSetted    = true;
                }
                else
                {
                    File.Delete(Application.persistentDataPath + "/" +obj.GetString("_id"));
                    DownloadBody(currentPanel, obj);
                }
            }
        });
    }

    /// <summary>
    /// Sets the phone.
    /// </summary>
    public void SetPhone()
    {
        // Both fields must be filled; each empty field shows its own alert and stops the method.
        if (string.IsNullOrEmpty(phoneCode.text))
        {
            applicationController.alertViewController.SetDescription(LocalizationManager.GetTranslation("missing_country_code"));
            applicationController.alertViewController.SetButton1(LocalizationManager.GetTranslation("ok"), () => 
            {
                ApplicationController.GetInstance().alertViewController.Hide();
            });
            applicationController.alertViewController.Show();
            return;
        }
        if (string.IsNullOrEmpty(phoneNumber.text))
        {
            applicationController.alertViewController.SetDescription(LocalizationManager.GetTranslation("missing_phone"));
            applicationController.alertViewController.SetButton1(LocalizationManager.GetTranslation("ok"), () => 
            {
                ApplicationController.GetInstance().alertViewController.Hide();
            });
            applicationController.alertViewController.Show();
            return;
        }

        // The code is trimmed and gets a leading "+" when missing, then the trimmed number is
        // appended; code " 34 " and number "123456789" become "+34123456789".
        string phoneCodeFix = phoneCode.text.Trim();
        if (!phoneCodeFix.StartsWith("+"))
        {
            phoneCodeFix = "+" + phoneCodeFix;
        }

        KiiUser.ChangePhone(phoneCodeFix + phoneNumber.text.Trim(), delegate(Exception e) 
        {
            if (e != null) 
            {
                applicationController.alertViewController.SetDescription(LocalizationManager.GetTranslation("error_phone_register"));
                applicationController.alertViewController.SetButton1(LocalizationManager.GetTranslation("ok"), () => 
                {
                    ApplicationController.GetInstance().alertViewController.Hide();
                });
                applicationController.alertViewController.Show();
                return;
            }

            // On success, the verification panel replaces the entry panel.
            enterPhonePanel.SetActive(false);
            verificatePhonePanel.SetActive(true);

            //Set custom fields for user
            KiiHelper.CustomFields(new string[]{"phone_code"}, new object[]{phoneCodeFix});
        });
    }

    /// <summary>
    /// Verifies the phone.
    /// </summary>
    public void VerifyPhone()
    {
        // The typed code is sent without trimming.
        KiiUser.CurrentUser.VerifyPhone(phoneVerification.text, delegate(KiiUser verifiedUser, Exception e) 
        {
            if (e != null) 
            {
                applicationController.alertViewController.SetDescription(LocalizationManager.GetTranslation("error_phone_validation"));
                applicationController.alertViewController.SetButton1(LocalizationManager.GetTranslation("ok"), () => 
                {
                    ApplicationController.GetInstance().alertViewController.Hide();
                });
                applicationController.alertViewController.Show();
                return;
            }
            verificatePhonePanel.SetActive(false);

            // After verification, the same loading as OnEnable's verified branch runs: group
            // listing, the add-contact button and the contact list.
            KiiHelper.ListGroupsFromUser();

            addContactButton.SetActive(true);
            Contacts.LoadContactList(applicationController.contactController.FindUsers, onFailed);

            // Refreshing reloads the current user's fields from the server.
            KiiUser.CurrentUser.Refresh();
        });
    }

    /// <summary>
    /// Changes the phone number.
    /// </summary>
    public void ChangePhoneNumber()
    {
        // Lets the user leave verification and enter a different number.
        enterPhonePanel.SetActive(true);
        verificatePhonePanel.SetActive(false);
    }

    /// <summary>
    /// Resends the verification code.
    /// </summary>
    public void ResendVerificationCode()
    {
        // On error, nothing is shown to the user.
        KiiUser.RequestResendPhoneVerificationCode(delegate(Exception e) 
        {
            if (e != null)
            {
                return;
            }
            applicationController.alertViewController.SetDescription(LocalizationManager.GetTranslation("phone_verification_resent"));
            applicationController.alertViewController.SetButton1(LocalizationManager.GetTranslation("ok"), () => 
            {
                ApplicationController.GetInstance().alertViewController.Hide();
            });
            applicationController.alertViewController.Show();
        });
    }

    /// <summary>
    /// Adds the phone to app bucket.
    /// </summary>
    void AddPhoneToAppBucket()
    {
        // Finds the app-scope "Usrs" object whose "userid" is the current user's ID and copies the
        // phone into its "phone_number" field; only the first match is updated, and errors end the
        // call silently.
        KiiQuery query  = new KiiQuery(KiiClause.Equals("userid", KiiUser.CurrentUser.ID));
        Kii.Bucket("Usrs").Query(query, delegate(KiiQueryResult<KiiObject> result, Exception e)
        {
            if (e != null)
            {
                return;
            }

            if (result.Count == 0)
            {
                Debug.Log("User not found");
            }
            else
            {
                KiiObject user          = result[0];

                user["phone_number"]    = KiiUser.CurrentUser.Phone;
                user.Save();
            }
        });
    }

    /// <summary>
    /// Raises the failed event.
    /// </summary>
    /// <param name="error">Error.</param>
    void onFailed(string error)
    {
        Debug.Log(error);
    }

    /// <summary>
    /// Raises the done event.
    /// </summary>
    void onDone()
    {
        // Runs the lookup coroutine over the device contact list.
        StartCoroutine(CoroutineFindUser());
    }

    /// <summary>
    /// Coroutines the find user.
    /// </summary>
    IEnumerator CoroutineFindUser()
    {
        // The loading panel stays up while lookups are issued.
        loadingPanel.SetActive(true);
        foreach (Contact contact in Contacts.ContactsList)
        {
            if (contact.Phones.Count > 0)
            {
                // A 0.1 second pause before each lookup spreads the requests out; contacts without
                // phones are skipped without a pause.
                yield return new WaitForSeconds(0.1f);
                FindUser(contact);
            }
        }
        yield return new WaitForSeconds(0.1f);
        loadingPanel.SetActive(false);
    }

    /// <summary>
    /// Finds the user.
    /// </summary>
    /// <param name="contact">Contact.</param>
    void FindUser(Contact contact)
    {
        // Only the first phone of a contact is used, with spaces removed.
        string phoneNumber  = contact.Phones[0].Number.Replace(" ", string.Empty); 
        // A number without "+" gets the user's stored "phone_code", which SetPhone saves, or "+34"
        // when none is stored.
        if (!phoneNumber.Contains("+"))
        {
            if (KiiUser.CurrentUser.Has("phone_code"))
            {
                phoneNumber   = KiiUser.CurrentUser.GetString("phone_code") + phoneNumber;
            }
            else
            {
                phoneNumber   = "+34" + phoneNumber;
            }
        }

        KiiUser.FindUserByPhone(phoneNumber, delegate(KiiUser foundUser, Exception e) 
        {
            if (e != null)
            {
                return;
            }
            // The current user is never added to the contact list.
            if (!foundUser.ID.Equals(KiiUser.CurrentUser.ID))
            {
                GameObject go                       = Instantiate(contactPanel, contactPanelParent);
                ContactListDataController contactController = go.GetComponent<ContactListDataController>();
                contactController.contactName.text  = contact.Name;
                // The displayed phone is the space-stripped number, without any added prefix.
                contactController.phone.text        = contact.Phones[0].Number.Replace(" ", string.Empty);
                contactController.id.text           = foundUser.ID;
                go.SetActive(true);
                listOfContacts.Add(go);
            }
        });
    }

    /// <summary>
    /// Adds the contacts.
    /// </summary>
    void AddContacts()
    {
        // Builds one contact panel per entry in contactController.contactList, with no filtering.
        foreach (ContactData contact in applicationController.contactController.contactList)
        {
            GameObject go                       = Instantiate(contactPanel, contactPanelParent);
            ContactListDataController contactController = go.GetComponent<ContactListDataController>();
            contactController.contactName.text  = contact.contactName;
            contactController.phone.text        = contact.contactPhone;
            contactController.id.text           = contact.contactKiiID;
            go.SetActive(true);
            listOfContacts.Add(go);
        }
    }

    /// <summary>
    /// Searchs the contact.
    /// </summary>
    public void SearchContact()
    {
        foreach(GameObject contact in listOfContacts)
        {
            // Case-insensitive substring match on contact names; an empty search matches every
            // contact.
            if (contact.GetComponent<ContactListDataController>().contactName.text.ToLower().Contains(searchField.text.ToLower()))
            {
                contact.SetActive(true);
            }
            else
            {
                contact.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Writes to binary file.
    /// </summary>
    /// <param name="filePath">File path.</param>
    /// <param name="objectToWrite">Object to write.</param>
    /// <param name="append">If set to <c>true</c> append.</param>
    /// <typeparam name="T"></typeparam>
    public static void WriteToBinaryFile<T>(string filePath, T objectToWrite, bool append = false)
    {
        // With append false, FileMode.Create replaces any existing file; with append true, a new
        // serialized object is added after the existing contents.
        using (Stream stream = File.Open(filePath, append ? FileMode.Append : FileMode.Create))
        {
            var binaryFormatter = new BinaryFormatter();
            binaryFormatter.Serialize(stream, objectToWrite);
        }
    }

    /// <summary>
    /// Reads from binary file.
    /// </summary>
    /// <returns>The from binary file.</returns>
    /// <param name="filePath">File path.</param>
    /// <typeparam name="T"></typeparam>
    public static T ReadFromBinaryFile<T>(string filePath)
    {
        using (Stream stream = File.Open(filePath, FileMode.Open))
        {
            var binaryFormatter = new BinaryFormatter();
            // The binder limits which types the cache may produce.
            binaryFormatter.Binder = new ChatCacheBinder();
            return (T)binaryFormatter.Deserialize(stream);
        }
    }

    /// <summary>
    /// Restricts deserialization of the local chat cache to known types.
    /// </summary>
    sealed class ChatCacheBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Resolves the type from "typeName, assemblyName". An unresolvable or disallowed type
            // throws SerializationException, which aborts the Deserialize call.
            Type type = Type.GetType(typeName + ", " + assemblyName);
            if (type == null || !IsAllowed(type))
            {
                throw new SerializationException("Type not allowed: " + typeName);
            }
            return type;
        }

        /// <summary>
        /// Arrays are judged by their element type, recursively.
        /// </summary>
        static bool IsAllowed(Type type)
        {
            if (type.IsArray)
            {
                return IsAllowed(type.GetElementType());
            }
            // Generic types pass only as List<> with allowed arguments: List<ChatInfo> passes,
            // Dictionary<string, string> fails.
            if (type.IsGenericType)
            {
                if (type.GetGenericTypeDefinition() != typeof(List<>))
                {
                    return false;
                }
                return type.GetGenericArguments().All(IsAllowed);
            }
            // Non-generic types pass when primitive, enum, string, DateTime, decimal, or defined
            // in the same assembly as ChatInfo.
            return type.IsPrimitive
                || type.IsEnum
                || type == typeof(string)
                || type == typeof(DateTime)
                || type == typeof(decimal)
                || type.Assembly == typeof(ChatInfo).Assembly;
        }
    }
}
