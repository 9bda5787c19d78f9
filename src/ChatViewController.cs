/*
 * Runs a chat screen backed by Kii Cloud groups, where each conversation is a KiiGroup whose
 * "chat" bucket holds the messages. OnEnable resolves that group in one of two ways: directly from
 * a "group_" prefixed ID, or, for two users, through a lookup in the app-level "Chats" bucket that
 * creates the group when none exists. RetrieveMessages redraws the newest thirty messages, marks
 * unread ones as read and then starts the notifications-topic checks, whose answers return through
 * KiiHelper events attached in OnEnable and detached in OnDisable. Sending text or a picture saves
 * an object in the chat bucket, then updates the group's "info" entry, each member's "groups_<user
 * ID>" list entry and the push topics. The group field is shared by the send, retrieve, topic and
 * member methods and stays null until resolution finishes, so sends and picks made before then are
 * ignored.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using KiiCorp.Cloud.Storage;
using KiiCorp.Cloud.Unity;
using System.IO;
using TMPro;
using I2.Loc;
using System;
using System.Globalization;

public class ChatViewController : GenericViewController
{

    /// <summary>
    /// Container the bubbles are laid out in. RetrieveMessages destroys all its children before
    /// redrawing, and EnableChat toggles its VerticalLayoutGroup.
    /// </summary>
    public Transform bubbleParent;
    /// <summary>
    /// Templates cloned for each bubble: the left ones for messages from others, the right ones for
    /// the user's own, and the Img variants for picture messages.
    /// </summary>
    public GameObject leftBubble, rightBubble, leftBubbleImg, rightBubbleImg;
    public InputField textToSend;
    
    /// <summary>
    /// Full-size viewer opened by LoadImage when a picture bubble is tapped.
    /// </summary>
    public GameObject imagePanel;
    public RawImage imageToShow;
    

    /// <summary>
    /// Only one of these two panels is shown at a time. ImagePicked sends a picture only while
    /// chatPanel is active.
    /// </summary>
    public GameObject chatPanel, membersPanel;
    public GameObject topMenu;
    /// <summary>
    /// Only the first three entries are used. OnDisable resets them so that only the first toggle
    /// is on.
    /// </summary>
    public GameObject[] buttons;
    /// <summary>
    /// One-shot flag that OnEnable reads when currentFriend is null. When true, it shows the top
    /// menu and treats the chat as a group, and then it is cleared, so the next opening starts
    /// without it.
    /// </summary>
    public bool showMenu;

    /// <summary>
    /// True for group chats. It decides whether sender names appear on others' bubbles and how
    /// group_name is filled in the members' list entries.
    /// </summary>
    private bool isGroup;

    /// <summary>
    /// List entry of the open conversation, or null. When set, its contact name becomes the screen
    /// title, and a sent message becomes its preview and moves the entry to the top of its list.
    /// </summary>
    public FriendChatPanelViewController currentFriend;

    /// <summary>
    /// Group whose "chat" bucket holds the conversation. It is reset to null on each OnEnable and
    /// set once the group is found or created.
    /// </summary>
    private KiiGroup group;
    private KiiPushPlugin kiiPushPlugin;

    /// <summary>
    /// Bubbles created by this view. OnEnable destroys each of them when the view opens again.
    /// </summary>
    public List<GameObject> messages;

    /// <summary>
    /// ID of the newest message drawn last time. RetrieveMessages skips the redraw when the newest
    /// ID matches it, and OnEnable clears it so the first retrieval always draws.
    /// </summary>
    private string lastid = string.Empty;

    private IEnumerator coroutine;

    /// <summary>
    /// Countdown for ReloadChat. It starts at the default 0, so the first tick triggers a
    /// retrieval.
    /// </summary>
    private int secondsToReload;

    /// <summary>
    /// Set when the last retrieval found an empty chat. While it is true, each send also notifies
    /// the other members one by one through their own topics, treating the message as the first in
    /// a new chat.
    /// </summary>
    private bool noMessages;

    private void Awake()
    {
        Initialize();
        // Start's push handler compares the current view's name with this value before reloading.
        viewName = "CHAT_VIEW";
        viewType = ViewTypes.CONTENT_PANEL;
    }

    /// <summary>
    /// Showing logs a screen view to Google Analytics, with twelve custom dimensions: user code,
    /// age, gender, app version, current and previous view names, platform, user ID and the three
    /// location fields. Hiding only deactivates the object. The base class always receives an empty
    /// previousScreenPath.
    /// </summary>
    public override void Show(bool value = true, string previousScreenPath="")
    {
        base.Show(value, string.Empty);

        if (value)
        {
            string code = string.Empty;
            string age= string.Empty;
            string gender = string.Empty;

            if (KiiUser.CurrentUser.Has("code"))
            {
                code = KiiUser.CurrentUser.GetString("code");
            }
            if (KiiUser.CurrentUser.Has("birthday"))
            {
                string format2 = "dd/MM/yyyy";
                DateTime today = DateTime.Now;
                DateTime birth;
                // A birthday containing "s" is cut to its first ten characters, so only a leading
                // dd/MM/yyyy part is parsed. Any other birthday must match dd/MM/yyyy exactly, or
                // ParseExact throws a FormatException.
                if (KiiUser.CurrentUser.GetString("birthday").Contains("s"))
                {
                    birth = DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday").Substring(0, 10), format2, System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    birth = DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday"), format2, System.Globalization.CultureInfo.InvariantCulture);
                }
                // Both dates become yyyyMMdd integers, and their difference divided by 10000 gives
                // whole years. The month-day part lowers the result only while this year's
                // birthday is still ahead: a difference of 259899 gives 25, and 260000 gives 26.
                int todayNum = (today.Year * 100 + today.Month) * 100 + today.Day;

                int birthNum = (birth.Year * 100 + birth.Month) * 100 + birth.Day;

                age = ((todayNum - birthNum) / 10000).ToString();
            }

            if (KiiUser.CurrentUser.Has("gender"))
            {
                gender = KiiUser.CurrentUser.GetString("gender");
            }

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
                .SetCustomDimension(12, applicationController.countryController.geoCountry)
            );
        }
        else
        {
            gameObject.SetActive(value);
        }
    }

    // Use this for initialization
    void Start()
    {
        // The plugin is looked up by object name, so the scene has to hold an object called
        // KiiPushPlugin carrying that component.
        kiiPushPlugin = GameObject.Find("KiiPushPlugin").GetComponent<KiiPushPlugin>();
        // Start runs once per component, so this handler is attached once. A push sent to this
        // user reloads the messages only while the chat view is current; other push types, and
        // pushes arriving while another view is shown, are ignored.
        kiiPushPlugin.OnPushMessageReceived += delegate (ReceivedMessage message)
        {
            if (message.PushMessageType == ReceivedMessage.MessageType.PUSH_TO_USER)
            {
                if (navigationController.currentView.GetComponent<GenericViewController>().viewName.Equals("CHAT_VIEW"))
                {
                    RetrieveMessages();
                }
            }
        };
    }

    void OnEnable()
    {
        // OnEnable resets the screen for the conversation named in
        // applicationController.currentFriend, attaches the event handlers and then resolves the
        // group, which may take an asynchronous lookup and a group creation.
        Resources.UnloadUnusedAssets();

        // Every handler attached in OnEnable is removed in OnDisable. Keeping them paired stops an
        // event from gaining another copy of the handler on each opening.
        NativeToolkit.OnImagePicked += ImagePicked;

        noMessages = false;

        if (currentFriend != null)
        {
            applicationController.topMenuViewController.SetTitle(currentFriend.contactName.text);
        }
        else
        {
            applicationController.topMenuViewController.SetTitle(LocalizationManager.GetTranslation("chats"));
        }

        // These KiiHelper events carry the answers to requests made from this class: a Chats
        // lookup, a created message, a created group, and the topic existence, creation and
        // subscription checks.
        KiiHelper.OnObjectRetrievedFromAppBucket += ObjectRetrieved;
        KiiHelper.OnObjectCreatedInGroupBucket += MessageCreated;
        KiiHelper.OnGroupCreated += GroupCreated;
        KiiHelper.OnTopicExistChecked += TopicExist;
        KiiHelper.OnGroupTopicCreated += TopicCreated;
        KiiHelper.OnTopicSubscriptionChecked += TopicSubscriptionChecked;

        // Clearing group here means a send or pick made before the new conversation resolves is
        // ignored, instead of going to the previous chat.
        group = null;

        textToSend.text = string.Empty;

        if (applicationController.userLogged)
        {
            lastid = string.Empty;
            chatPanel.SetActive(true);
            membersPanel.SetActive(false);

            // Group mode and the top menu follow currentFriend when there is one; otherwise they
            // follow the one-shot showMenu flag.
            if (currentFriend != null)
            {
                if (currentFriend.isGroup)
                {
                    topMenu.SetActive(true);
                    isGroup = true;
                }
                else
                {
                    topMenu.SetActive(false);
                    isGroup = false;
                }
            }
            else
            {
                if (showMenu)
                {
                    topMenu.SetActive(true);
                    showMenu = false;
                    isGroup = true;
                }
                else
                {
                    topMenu.SetActive(false);
                    isGroup = false;
                }
            }

            foreach (GameObject obj in messages)
            {
                Destroy(obj);
            }

            // applicationController.currentFriend holds either "group_" plus a group ID, or
            // another user's ID. For example, "group_abc" becomes group ID "abc", and that group's
            // messages load at once.
            if (applicationController.currentFriend.Contains("group"))
            {
                group = KiiGroup.GroupWithID(applicationController.currentFriend.Substring("group_".Length));
                RetrieveMessages();
            }
            else
            {
                string chatName;

                // The two user IDs are joined with the one that compares smaller first, so both
                // people compute the same chat_name. For IDs "b2" and "a1", either side gets
                // "a1b2". That name is the key looked up in the app's Chats bucket.
                if (string.Compare(KiiUser.CurrentUser.ID, applicationController.currentFriend) > 0)
                {
                    chatName = applicationController.currentFriend + KiiUser.CurrentUser.ID;
                }
                else
                {
                    chatName = KiiUser.CurrentUser.ID + applicationController.currentFriend;
                }

                KiiQuery query2 = new KiiQuery(KiiClause.Equals("chat_name", chatName));
                // A found row supplies the group URI. With no row, a group named with this user's
                // ID first is created with the friend as a member, and GroupCreated finishes the
                // setup. On a query error the message is logged and the chat stays without a
                // group.
                Kii.Bucket("Chats").Query(query2, delegate (KiiQueryResult<KiiObject> result2, Exception error2)
                {
                    if (error2 != null)
                    {
                        Debug.Log("METEO" + error2.Message);
                        return;
                    }

                    if (result2.Count > 0)
                    {
                        group = KiiGroup.CreateByUri(new Uri(result2[0].GetString("chat_uri")));
                        RetrieveMessages();
                    }
                    else
                    {
                        List<KiiUser> recipients = new List<KiiUser>();
                        recipients.Add(KiiUser.UserWithID(applicationController.currentFriend));
                        KiiHelper.CreateGroup(KiiUser.CurrentUser.ID + applicationController.currentFriend, recipients);
                    }
                });
            }
        }
    }

    void OnDisable()
    {
        // The chat is marked as read for this user here, before OnEnable clears group on the next
        // opening.
        MarkAsRead(KiiUser.CurrentUser);

        KiiHelper.OnObjectRetrievedFromAppBucket -= ObjectRetrieved;
        KiiHelper.OnGroupCreated -= GroupCreated;
        KiiHelper.OnObjectCreatedInGroupBucket -= MessageCreated;
        KiiHelper.OnTopicExistChecked -= TopicExist;
        KiiHelper.OnGroupTopicCreated -= TopicCreated;
        KiiHelper.OnTopicSubscriptionChecked -= TopicSubscriptionChecked;

        NativeToolkit.OnImagePicked -= ImagePicked;

        // UpdateGroupBucket names one-to-one entries from currentFriendNumber, so clearing it
        // keeps the next chat from reusing this friend's number.
        applicationController.currentFriendNumber = string.Empty;

        buttons[0].GetComponent<Toggle>().isOn = true;
        buttons[1].GetComponent<Toggle>().isOn = false;
        buttons[2].GetComponent<Toggle>().isOn = false;

        topMenu.SetActive(false);

        Resources.UnloadUnusedAssets();

        applicationController.chatListController.MarkCurrentChatAsUnread();
    }

    /// <summary>
    /// Opens the full-size viewer. AspectRatioFitter takes width over height, so a 1280 by 720
    /// picture gives about 1.78.
    /// </summary>
    public void LoadImage(Texture2D texture, float aspectRatio)
    {
        imagePanel.SetActive(true);
        imageToShow.texture = texture;
        imageToShow.GetComponent<AspectRatioFitter>().aspectRatio = aspectRatio;
    }

    public void CloseImagePanel()
    {
        imagePanel.SetActive(false);
    }

    /// <summary>
    /// StopCoroutine with a string stops only a coroutine that was started under the name
    /// "ReloadChat".
    /// </summary>
    public void StopReloadCoroutine()
    {
        print("Stopping reloading");
        StopCoroutine("ReloadChat");
    }

    /// <summary>
    /// Handles KiiHelper.OnGroupCreated after OnEnable or ObjectRetrieved found no chat. It adopts
    /// the new group, loads its messages and stores chat_name with the group URI in Chats, so both
    /// users find this group next time. chatName uses the same ID ordering as OnEnable.
    /// </summary>
    void GroupCreated(KiiGroup group)
    {
        print("entry2");
        string chatName;

        if (string.Compare(KiiUser.CurrentUser.ID, applicationController.currentFriend) > 0)
        {
            chatName = applicationController.currentFriend + KiiUser.CurrentUser.ID;
        }
        else
        {
            chatName = KiiUser.CurrentUser.ID + applicationController.currentFriend;
        }
        this.group = group;
        RetrieveMessages();

        KiiHelper.CreateObjectInAppBucket("Chats", new string[] { "chat_name", "chat_uri" }, new object[] { chatName, group.Uri });
    }

    /// <summary>
    /// Handles Chats lookups made through KiiHelper, with the same two branches as the query
    /// callback in OnEnable. bucketName is not checked, so any app-bucket result delivered while
    /// this view is enabled takes this path.
    /// </summary>
    void ObjectRetrieved(KiiQueryResult<KiiObject> result, string bucketName)
    {
        if(result.Count > 0)
        {
            group = KiiGroup.CreateByUri(new Uri(result[0].GetString("chat_uri")));
            RetrieveMessages();
        }
        else
        {
            List<KiiUser> recipients = new List<KiiUser>();
            recipients.Add(KiiUser.UserWithID(applicationController.currentFriend));
            KiiHelper.CreateGroup(KiiUser.CurrentUser.ID + applicationController.currentFriend, recipients);
        }
    }

    public void SendMessageToChat()
    {
        // Nothing happens until group is set and the text is non-blank. Whitespace-only input
        // stays in the field.
        if (group != null && textToSend.text.Trim() != string.Empty)
        {
            string text = textToSend.text;
            string displayName;
            if (string.IsNullOrEmpty(KiiUser.CurrentUser.Displayname))
            {
                displayName = string.Empty;
            }
            else
            {
                displayName = KiiUser.CurrentUser.Displayname;
            }

            if (currentFriend != null)
            {
                currentFriend.shortMessage.text = textToSend.text;
                currentFriend.gameObject.transform.SetAsFirstSibling();
            }

            // 0 logs the send as a MESSAGE event.
            RegisterAnalyticsBasics(0);

            // The bubble is drawn at once, with "..." as its date. The next retrieval that finds a
            // new message destroys it and draws the saved copy with its real time.
            GameObject bubble = Instantiate(rightBubble, bubbleParent);
            bubble.GetComponent<ChatBubbleController>().chatMessage.text = textToSend.text;
            bubble.GetComponent<ChatBubbleController>().date.text = "...";
            bubble.SetActive(true);
            bubble.transform.SetAsLastSibling();
            messages.Add(bubble);
            // Turning the layout group off and letting EnableChat turn it back on after the frame
            // ends lays out the new bubble before the view scrolls to the bottom.
            bubbleParent.GetComponent<VerticalLayoutGroup>().enabled = false;
            StartCoroutine(EnableChat());

            //Create KiiObject
            //Save KiiObject in the group bucket
            SendMessageF(displayName, text, bubble);

            // The input is cleared as soon as the save is requested; the text was already captured
            // for the save and any retry.
            textToSend.text = string.Empty;
        }
    }

    /// <summary>
    /// Saves one text message into the group's chat bucket. The retry button calls this again with
    /// the same bubble, so a success has to restore a bubble that may have turned grey.
    /// </summary>
    private void SendMessageF(string displayName, string text, GameObject bubble)
    {
        KiiBucket messages = group.Bucket("chat");
        KiiObject obj = messages.NewKiiObject();
        obj["message"] = text;
        obj["sender"] = KiiUser.CurrentUser.ID;
        obj["senderName"] = displayName;
        obj["senderPhone"] = KiiUser.CurrentUser.Phone;
        // A key equal to a user's ID marks the message as read by that user. RetrieveMessages
        // marks every message that lacks the current user's key.
        obj[KiiUser.CurrentUser.ID] = true;

        obj.Save(
            delegate (KiiObject savedObj, Exception error)
            {
                if (error != null)
                {
                    // On a failed save, the bubble turns grey and becomes a retry button that
                    // sends the same text again. The button is added only on failure, so its
                    // presence is how a later success recognises a retry. A retry that fails
                    // again replaces the button's listener, so one tap sends the text once.
                    bubble.GetComponentInChildren<Image>().color = new Color(0.3f, 0.3f, 0.3f);
                    bubble.GetComponent<ChatBubbleController>().date.text = LocalizationManager.GetTranslation("retry");
                    bubble.AddComponent<Button>();
                    bubble.GetComponent<Button>().onClick.RemoveAllListeners();
                    bubble.GetComponent<Button>().onClick.AddListener(() =>
                    {
                        SendMessageF(displayName, text, bubble);
                    });
                    return;
                }
                // On success after a retry, the Button component stays on the bubble, but with no
                // listeners a tap does nothing.
                if (bubble.GetComponent<Button>() != null)
                {
                    bubble.GetComponent<Button>().onClick.RemoveAllListeners();

                    bubble.GetComponentInChildren<Image>().color = new Color(1, 1, 1);

                    bubble.GetComponent<ChatBubbleController>().date.text = "...";
                }
                // MessageCreated writes this text and its creation time into the group's info
                // entry.
                MessageCreated(savedObj);

                // Send notifications
                if (string.IsNullOrEmpty(KiiUser.CurrentUser.Displayname))
                {
                    KiiHelper.SendMessageToTopic(group.Topic("notifications"), "Message", KiiUser.CurrentUser.Phone + ": " + text, "1", KiiUser.CurrentUser.ID);
                    if (noMessages)
                    {
                        SendIndependentMessageToTopic("Message", KiiUser.CurrentUser.Phone + ": " + text, "1", KiiUser.CurrentUser.ID);
                    }
                }
                else
                {
                    KiiHelper.SendMessageToTopic(group.Topic("notifications"), "Message", KiiUser.CurrentUser.Displayname + ": " + text, "1", KiiUser.CurrentUser.ID);
                    if (noMessages)
                    {
                        SendIndependentMessageToTopic("Message", KiiUser.CurrentUser.Displayname + ": " + text, "1", KiiUser.CurrentUser.ID);
                    }
                }
                // Every member's list entry gets this text as its last message.
                UpdateGroups(text);
            }
        );
    }

    /// <summary>
    /// Refreshes the group, then opens the home view and starts play with it. A refresh error stops
    /// the call without any message.
    /// </summary>
    public void PlayGroup()
    {
        group.Refresh(delegate (KiiGroup refreshedGroup, Exception error)
        {
            if (error != null)
            {
                return;
            }
            navigationController.GoTo("HOME_VIEW");
            // The group name starts with "group_", which is stripped before the name is passed on.
            applicationController.homePlayController.SetGroup(refreshedGroup.Name.Substring("group_".Length), refreshedGroup.Uri.ToString());
            applicationController.homePlayController.PlayButton();
        });
    }

    /// <summary>
    /// Opens the native picker. The picked image comes back through ImagePicked, which OnEnable
    /// attached to NativeToolkit.OnImagePicked.
    /// </summary>
    public void OnPickImagePress()
    {
        bool hasPermission = true;
        if (hasPermission)
        {
            NativeToolkit.PickImage();
        }
    }

    /// <summary>
    /// Sends a picture in steps. The metadata is saved first, with an empty message and image set
    /// to true. Then the picture is resized, uploaded as a JPEG body, announced, added to member
    /// lists, logged and written to the info entry, and its body is published. Each step stops
    /// quietly on error. RetrieveMessages draws the picture only once its _bodyType reads
    /// image/jpg.
    /// </summary>
    void ImagePicked(Texture2D img, string path)
    {
        // A picture picked in the members panel is the group's picture, not a message.
        if (group != null && chatPanel.activeSelf)
        {
            KiiBucket messages = group.Bucket("chat");
            KiiObject obj = messages.NewKiiObject();
            textToSend.text = string.Empty;

            string displayName;
            if (string.IsNullOrEmpty(KiiUser.CurrentUser.Displayname))
            {
                displayName = string.Empty;
            }
            else
            {
                displayName = KiiUser.CurrentUser.Displayname;
            }

            //save the picture in a kii object
            obj["message"] = string.Empty;
            obj["sender"] = KiiUser.CurrentUser.ID;
            obj["senderName"] = displayName;
            obj["senderPhone"] = KiiUser.CurrentUser.Phone;
            obj[KiiUser.CurrentUser.ID] = true;
            obj["image"] = true;

            obj.Save(
                delegate (KiiObject savedObj, Exception error)
                {
                    if (error != null)
                    {
                        return;
                    }
                    int imgWidth = img.width;
                    int imgHeight = img.height;

                    // A picture taller than 720 pixels is scaled to a height of 720 with the same
                    // ratio, so 1080 by 1440 becomes 540 by 720. Shorter pictures keep their size.
                    if(img.height > 720)
                    {
                        imgWidth = img.width * 720 / img.height;
                        imgHeight = 720;
                    }

                    TextureScale.Bilinear(img, imgWidth, imgHeight);

                    // The texture is encoded as it stands after the scaling call and uploaded as
                    // image/jpg, the body type RetrieveMessages checks before drawing a picture
                    // bubble.
                    MemoryStream reader = new MemoryStream(img.EncodeToJPG());
                    obj.UploadBody("image/jpg", reader, delegate (KiiObject uploadedObj, Exception error2)
                    {
                        if (error2 != null)
                        {
                            return;
                        }


                        // Send notifications
                        if (string.IsNullOrEmpty(KiiUser.CurrentUser.Displayname))
                        {
                            KiiHelper.SendMessageToTopic(group.Topic("notifications"), "Image", KiiUser.CurrentUser.Phone + ": " + LocalizationManager.GetTranslation("image"), "1", KiiUser.CurrentUser.ID);
                            if (noMessages)
                            {
                                SendIndependentMessageToTopic("Image", KiiUser.CurrentUser.Phone + ": " + LocalizationManager.GetTranslation("image"), "1", KiiUser.CurrentUser.ID);
                            }
                        }
                        else
                        {
                            KiiHelper.SendMessageToTopic(group.Topic("notifications"), "Image", KiiUser.CurrentUser.Displayname + ": " + LocalizationManager.GetTranslation("image"), "1", KiiUser.CurrentUser.ID);
                            if (noMessages)
                            {
                                SendIndependentMessageToTopic("Image", KiiUser.CurrentUser.Displayname + ": " + LocalizationManager.GetTranslation("image"), "1", KiiUser.CurrentUser.ID);
                            }
                        }
                        // Member list entries show the translated word for image as their last
                        // message.
                        UpdateGroups(LocalizationManager.GetTranslation("image"));


                        // 1 logs the send as a PICTURE event.
                        RegisterAnalyticsBasics(1);

                        MessageCreated(uploadedObj);

                        // Publishing returns a public URL, which a second save stores in the
                        // object's "url" field. DownloadBody fetches the body directly instead of
                        // using this URL.
                        uploadedObj.PublishBody(
                            delegate (KiiObject publishedObj, string url, Exception error3)
                            {
                                if (error3 != null)
                                {
                                    return;
                                }

                                publishedObj["url"] = url;

                                publishedObj.Save(
                                  delegate (KiiObject resavedObj, Exception error4)
                                  {
                                      if (error4 != null)
                                      {
                                          return;
                                      }
                                  }
                                );

                            }
                        );


                    }, delegate (KiiObject uploadingObj, float progress)
                    {
                    });
                }
            );
        }
    }

    /// <summary>
    /// Every listed member, the sender included, is refreshed, and their "groups_&lt;ID&gt;" list
    /// entry is then updated by UpdateGroupBucket. A failed listing stops everything, and a failed
    /// refresh skips only that member.
    /// </summary>
    private void UpdateGroups(string message)
    {
        group.ListMembers(delegate (IList<KiiUser> members, Exception e)
        {
            if (e != null)
            {
                return;
            }
            // set members in list
            foreach (KiiUser user in members)
            {

                // be ware of C# special specification about captured module variables.
                // To avoid side-effect, make it thread-local if you are dealing with multi-threading situation.
                // See http://kiicorp.atlassian.net/wiki/display/INTDOC/Unity+Client+Development%27s+Reference#UnityClientDevelopment%27sReference-Capturedvariables
                user.Refresh(
                delegate (KiiUser refreshedUser, Exception e2)
                {
                    if (e2 != null)
                    {
                        return;
                    }
                    print("lambda user id : " + refreshedUser.ID);
                    UpdateGroupBucket(message, "groups_" + refreshedUser.ID, refreshedUser);

                }
            );
            }
        });
    }

    /// <summary>
    /// Finds the entry with this group_id in the given bucket and updates it, or creates it when
    /// there is none. last_message is always written, and unread is set only in other members'
    /// entries. group_name is filled only when it is missing: groups use the group name, the
    /// sender's own one-to-one entry gets the friend's number, and the other person's entry gets
    /// the sender's phone, with user_id set to the sender.
    /// </summary>
    private void UpdateGroupBucket(string message, string bucket, KiiUser user)
    {
        print("bucket name: " + bucket);
        KiiQuery query = new KiiQuery(KiiClause.Equals("group_id", group.ID));
        Kii.Bucket(bucket).Query(query, delegate (KiiQueryResult<KiiObject> result, Exception error3)
        {
            if (error3 != null)
            {
                return;
            }
            if (result.Count > 0)
            {
                result[0]["last_message"] = message;
                if(!user.ID.Equals(KiiUser.CurrentUser.ID))
                {
                    result[0]["unread"] = true;
                }
                
                if (!result[0].Has("group_name"))
                {
                    if (isGroup)
                    {
                        result[0]["group_name"] = group.Name;
                    }
                    else
                    {
                        if (user.ID.Equals(KiiUser.CurrentUser.ID))
                        {
                            if (!string.IsNullOrEmpty(applicationController.currentFriendNumber))
                            {
                                string friendNumber = applicationController.currentFriendNumber.Replace(" ", string.Empty);
                                // A number without "+" gets the user's phone_code, or "+34" when
                                // phone_code is missing, as its prefix. Spaces are removed first,
                                // so "612 34 56" becomes "+346123456".
                                if (!friendNumber.Contains("+"))
                                {
                                    if(KiiUser.CurrentUser.Has("phone_code"))
                                    {
                                        friendNumber = KiiUser.CurrentUser.GetString("phone_code") + friendNumber;
                                    }
                                    else
                                    {
                                        friendNumber = "+34" + friendNumber;
                                    }
                                }
                                result[0]["group_name"] = friendNumber;
                            }
                        }
                        else
                        {
                            result[0]["group_name"] = KiiUser.CurrentUser.Phone;
                            result[0]["user_id"] = KiiUser.CurrentUser.ID;
                        }
                    }
                }

                // Another member's one-to-one entry that already has a name but no user_id gets
                // the sender's ID here. The block above writes user_id only together with a
                // missing name.
                if (!result[0].Has("user_id") && !isGroup && !user.ID.Equals(KiiUser.CurrentUser.ID))
                {
                    result[0]["user_id"] = KiiUser.CurrentUser.ID;
                }
                // Save errors are only printed, so a lost update shows up as a stale last_message
                // in that member's list.
                result[0].Save(
                  delegate (KiiObject savedObj, Exception error4) {
                      if(error4 != null)
                      {
                          print("error " + savedObj.GetString("group_name"));
                          return;
                      }
                      print("saved " + savedObj.GetString("group_name"));
                  }
                );
            }
            else
            {
                // With no entry yet, the same naming rules build a new one, and last_update starts
                // as an empty string.
                KiiObject obj = Kii.Bucket(bucket).NewKiiObject();
                obj["group_id"] = group.ID;
                if (isGroup)
                {
                    obj["group_name"] = group.Name;
                }
                else
                {
                    if (user.ID.Equals(KiiUser.CurrentUser.ID))
                    {
                        if (!string.IsNullOrEmpty(applicationController.currentFriendNumber))
                        {
                            // Same number normalisation as in the update branch above.
                            string friendNumber = applicationController.currentFriendNumber.Replace(" ", string.Empty);
                            if (!friendNumber.Contains("+"))
                            {
                                if (KiiUser.CurrentUser.Has("phone_code"))
                                {
                                    friendNumber = KiiUser.CurrentUser.GetString("phone_code") + friendNumber;
                                }
                                else
                                {
                                    friendNumber = "+34" + friendNumber;
                                }
                            }
                            obj["group_name"] = friendNumber;
                        }
                    }
                    else
                    {
                        obj["group_name"] = KiiUser.CurrentUser.Phone;
                        obj["user_id"] = KiiUser.CurrentUser.ID;
                    }
                }

                obj["last_update"] = string.Empty;
                obj["last_message"] = message;
                if (!user.ID.Equals(KiiUser.CurrentUser.ID))
                {
                    obj["unread"] = true;
                }
                
                obj.Save(
                  delegate (KiiObject savedObj, Exception error5) {
                      if (error5 != null)
                      {
                          print("error saving " + error5.Message);
                          return;
                      }
                      print("saved " + savedObj.GetString("group_name"));
                  }
                );
            }
        });
    }

    /// <summary>
    /// Sets unread to false on this group's entry in the given user's list. It does nothing without
    /// a group, and a query error stops it quietly.
    /// </summary>
    private void MarkAsRead(KiiUser user)
    {
        if (group == null)
        {
            return;
        }

        KiiQuery query = new KiiQuery(KiiClause.Equals("group_id", group.ID));
        Kii.Bucket("groups_" + user.ID).Query(query, delegate (KiiQueryResult<KiiObject> result, Exception error3)
        {
            if (error3 != null)
            {
                return;
            }
            if (result.Count > 0)
            {
                
                result[0]["unread"] = false;
                result[0].Save(
                  delegate (KiiObject savedObj, Exception error4) {
                      if (error4 != null)
                      {
                          print("error " + savedObj.GetString("group_name"));
                          return;
                      }
                      print("saved " + savedObj.GetString("group_name"));
                  }
                );
            }
        });
    }

    private void RetrieveMessages()
    {
        // Fetches at most the thirty newest messages, newest first, so older ones are never drawn.
        KiiQuery allItems = new KiiQuery();
        allItems.Limit = 30;
        allItems.SortByDesc("_created");

        group.Bucket("chat").Query(allItems, delegate (KiiQueryResult<KiiObject> result2, Exception e)
        {
            if (e != null)
            {
                // Retries after a pause, with no limit, while the query keeps failing.
                StartCoroutine(KiiHelper.RetryLater(RetrieveMessages));
                return;
            }

            if (result2.Count == 0)
            {
                noMessages = true;
                return;
            }
                

            noMessages = false;
            // A matching newest ID means nothing new has arrived since the last draw. The chats
            // badge is switched on, and the bubbles are left as they are.
            if (result2[0].GetString("_id").Equals(lastid))
            {
                applicationController.bottomMenuViewController.chatsBadge.SetActive(true);
                return;
            }

            lastid = result2[0].GetString("_id");

            // Destroy takes effect at the end of the frame, so childCount does not shrink during
            // this loop, and every old bubble is removed.
            for (int i = 0; i < bubbleParent.childCount; i++)
            {
                Destroy(bubbleParent.GetChild(i).gameObject);
            }

            // Results arrive newest first and each bubble is moved to the top, so the oldest of
            // the thirty ends at the top and the newest at the bottom. The user's own messages use
            // the right templates, and everyone else's use the left ones.
            foreach (KiiObject obj in result2)
            {

                if (obj.GetString("sender").Equals(KiiUser.CurrentUser.ID))
                {
                    if (obj.Has("image"))
                    {
                        // An image message whose body type is not image/jpg gets no bubble at all.
                        if(obj.Has("_bodyType") && obj.GetString("_bodyType").Equals("image/jpg"))
                        {
                            GameObject bubble = Instantiate(rightBubbleImg, bubbleParent);
                            DownloadBody(obj, bubble.GetComponent<ChatBubbleController>().image);
                            bubble.SetActive(true);
                            bubble.transform.SetAsFirstSibling();
                            // _created holds milliseconds since the Unix epoch. Adding them to the
                            // UTC epoch and then applicationController.timeOffset gives the time
                            // shown, formatted with "g" (short date and time) in the current
                            // language's culture, with "zh" mapped to zh-CN. The leading newline
                            // puts the time on its own line.
                            if (LocalizationManager.CurrentLanguageCode.Equals("zh"))
                            {
                                bubble.GetComponent<ChatBubbleController>().date.text = '\n' + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(Convert.ToDouble(obj.GetString("_created"))).Add(applicationController.timeOffset).ToString("g", new CultureInfo("zh-CN"));
                            }
                            else
                            {
                                bubble.GetComponent<ChatBubbleController>().date.text = '\n' + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(Convert.ToDouble(obj.GetString("_created"))).Add(applicationController.timeOffset).ToString("g", new CultureInfo(LocalizationManager.CurrentLanguageCode));
                            }
                            messages.Add(bubble);
                        }
                    }
                    else
                    {
                        GameObject bubble = Instantiate(rightBubble, bubbleParent);
                        bubble.GetComponent<ChatBubbleController>().chatMessage.text = obj.GetString("message");
                        if (LocalizationManager.CurrentLanguageCode.Equals("zh"))
                        {
                            bubble.GetComponent<ChatBubbleController>().date.text = '\n' + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(Convert.ToDouble(obj.GetString("_created"))).Add(applicationController.timeOffset).ToString("g", new CultureInfo("zh-CN"));
                        }
                        else
                        {
                            bubble.GetComponent<ChatBubbleController>().date.text = '\n' + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(Convert.ToDouble(obj.GetString("_created"))).Add(applicationController.timeOffset).ToString("g", new CultureInfo(LocalizationManager.CurrentLanguageCode));
                        }
                        bubble.SetActive(true);
                        bubble.transform.SetAsFirstSibling();
                        messages.Add(bubble);
                    }
                }
                else
                {
                    if(obj.Has("image"))
                    {
                        if (obj.Has("_bodyType") && obj.GetString("_bodyType").Equals("image/jpg"))
                        {
                            GameObject bubble = Instantiate(leftBubbleImg, bubbleParent);
                            DownloadBody(obj, bubble.GetComponent<ChatBubbleController>().image);
                            bubble.SetActive(true);
                            bubble.transform.SetAsFirstSibling();
                            if (LocalizationManager.CurrentLanguageCode.Equals("zh"))
                            {
                                bubble.GetComponent<ChatBubbleController>().date.text = '\n' + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(Convert.ToDouble(obj.GetString("_created"))).Add(applicationController.timeOffset).ToString("g", new CultureInfo("zh-CN"));
                            }
                            else
                            {
                                bubble.GetComponent<ChatBubbleController>().date.text = '\n' + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(Convert.ToDouble(obj.GetString("_created"))).Add(applicationController.timeOffset).ToString("g", new CultureInfo(LocalizationManager.CurrentLanguageCode));
                            }
                            // In groups, others' bubbles get a sender label: the name stored in
                            // contactsDictionary for their phone, or otherwise the phone when
                            // senderName is empty, or otherwise senderName.
                            if (isGroup && obj.Has("senderName"))
                            {
                                bubble.GetComponent<ChatBubbleController>().user.gameObject.SetActive(true);
                                if (applicationController.contactsDictionary.ContainsKey(obj.GetString("senderPhone")))
                                {
                                    bubble.GetComponent<ChatBubbleController>().user.text = applicationController.contactsDictionary[obj.GetString("senderPhone")];
                                }
                                else if (string.IsNullOrEmpty(obj.GetString("senderName")))
                                {
                                    bubble.GetComponent<ChatBubbleController>().user.text = obj.GetString("senderPhone");
                                }
                                else
                                {
                                    bubble.GetComponent<ChatBubbleController>().user.text = obj.GetString("senderName");
                                }
                            }
                            messages.Add(bubble);
                        }
                    }
                    else
                    {
                        GameObject bubble = Instantiate(leftBubble, bubbleParent);
                        bubble.GetComponent<ChatBubbleController>().chatMessage.text = obj.GetString("message");
                        if (LocalizationManager.CurrentLanguageCode.Equals("zh"))
                        {
                            bubble.GetComponent<ChatBubbleController>().date.text = '\n' + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(Convert.ToDouble(obj.GetString("_created"))).Add(applicationController.timeOffset).ToString("g", new CultureInfo("zh-CN"));
                        }
                        else
                        {
                            bubble.GetComponent<ChatBubbleController>().date.text = '\n' + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(Convert.ToDouble(obj.GetString("_created"))).Add(applicationController.timeOffset).ToString("g", new CultureInfo(LocalizationManager.CurrentLanguageCode));
                        }

                        if (isGroup && obj.Has("senderName"))
                        {
                            bubble.GetComponent<ChatBubbleController>().user.gameObject.SetActive(true);
                            if (applicationController.contactsDictionary.ContainsKey(obj.GetString("senderPhone")))
                            {
                                bubble.GetComponent<ChatBubbleController>().user.text = applicationController.contactsDictionary[obj.GetString("senderPhone")];
                            }
                            else if (string.IsNullOrEmpty(obj.GetString("senderName")))
                            {
                                bubble.GetComponent<ChatBubbleController>().user.text = obj.GetString("senderPhone");
                            }
                            else
                            {
                                bubble.GetComponent<ChatBubbleController>().user.text = obj.GetString("senderName");
                            }
                        }

                        bubble.SetActive(true);
                        bubble.transform.SetAsFirstSibling();
                        messages.Add(bubble);
                    }
                }

                // A message without the reader's ID key is unread by this user, so UpdateMessage
                // marks it. Each successful mark then clears unread in the user's list.
                if (!obj.Has(KiiUser.CurrentUser.ID))
                {
                    UpdateMessage(obj);
                }
            }

            // After the redraw, the layout is rebuilt and scrolled to the bottom. Then the topic
            // check starts, and its answer arrives in TopicExist.
            bubbleParent.GetComponent<VerticalLayoutGroup>().enabled = false;
            StartCoroutine(EnableChat());

            KiiTopic topic = group.Topic("notifications");
            KiiHelper.TopicExists(topic);
        });
    }

    private void UpdateMessage(KiiObject obj)
    {
        // Saving the reader's own ID key marks the message read by this user. On a failed save it
        // retries after a pause, with no limit, and each successful save triggers MarkAsRead.
        obj[KiiUser.CurrentUser.ID] = true;

        obj.Save(
            delegate (KiiObject savedObj, Exception error)
            {
                if (error != null)
                {
                    StartCoroutine(KiiHelper.RetryLater(() => UpdateMessage(obj)));
                    return;
                }
                MarkAsRead(KiiUser.CurrentUser);
            }
        );
    }

    /// <summary>
    /// Handles the answer to KiiHelper.TopicExists. An existing topic leads to a subscription check
    /// answered by TopicSubscriptionChecked, and a missing one is created and answered by
    /// TopicCreated. Both paths end by subscribing through KiiHelper when needed.
    /// </summary>
    private void TopicExist(bool exist)
    {
        print("Checking topic");
        if(exist)
        {
            KiiHelper.CheckSubscriptionToGroupTopic("notifications", group);
        }
        else
        {
            KiiHelper.CreateGroupTopic("notifications", group);
        }
    }

    /// <summary>
    /// Subscribes to the notifications topic right after it is created for the group.
    /// </summary>
    private void TopicCreated(KiiTopic obj)
    {
        KiiHelper.SubscribeToGroupTopic("notifications", group);
        print("Topic created");
    }

    /// <summary>
    /// Subscribes only when the check reports no subscription, so repeated retrievals do not
    /// subscribe again.
    /// </summary>
    private void TopicSubscriptionChecked(bool subscribed)
    {
        print("Checking topic subs");
        if (!subscribed)
        {
            KiiHelper.SubscribeToGroupTopic("notifications", group);
        }
    }

    /// <summary>
    /// Lists the group's members, refreshes each and subscribes that member's push subscription to
    /// the group's notifications topic. Errors are only printed.
    /// </summary>
    private void SubscribeToTopic()
    {
        group.ListMembers(delegate (IList<KiiUser> members, Exception error)
        {
            if (error != null)
            {
                print("Error listing : " + error.Message);
                return;
            }
            // set members in list
            foreach (KiiUser user in members)
            {

                // be ware of C# special specification about captured module variables.
                // To avoid side-effect, make it thread-local if you are dealing with multi-threading situation.
                // See http://kiicorp.atlassian.net/wiki/display/INTDOC/Unity+Client+Development%27s+Reference#UnityClientDevelopment%27sReference-Capturedvariables
                user.Refresh(
                delegate (KiiUser refreshedUser, Exception error0)
                {
                    if (error0 != null)
                    {
                        print("Error refresh : " + error0.Message);
                        return;
                    }

                    print("Subscribing " + refreshedUser.Email);

                    KiiTopic topic = group.Topic("notifications");
                    KiiPushSubscription pushSubscription = user.PushSubscription;

                    pushSubscription.Subscribe(topic, delegate (KiiSubscribable target, Exception error1)
                    {
                        if (error1 != null)
                        {
                            print(refreshedUser.Email + " could nor be subscribed : " + error1.Message);
                            return;
                        }
                    });
                }
            );
            }
        });
    }

    /// <summary>
    /// Sends title and text to the "newChatNotifications" user topic of every other member through
    /// KiiHelper, passing id and userid along. The current user is skipped by comparing IDs after
    /// each refresh.
    /// </summary>
    void SendIndependentMessageToTopic(string title, string text, string id, string userid)
    {
        print("sending message");
        group.ListMembers(delegate (IList<KiiUser> members, Exception error)
        {
            if (error != null)
            {
                print("Error listing : " + error.Message);
                return;
            }
            // set members in list
            foreach (KiiUser user in members)
            {

                // be ware of C# special specification about captured module variables.
                // To avoid side-effect, make it thread-local if you are dealing with multi-threading situation.
                // See http://kiicorp.atlassian.net/wiki/display/INTDOC/Unity+Client+Development%27s+Reference#UnityClientDevelopment%27sReference-Capturedvariables
                user.Refresh(
                delegate (KiiUser refreshedUser, Exception error0)
                {
                    if (error0 != null)
                    {
                        print("Error refresh : " + error0.Message);
                        return;
                    }

                    if (!refreshedUser.ID.Equals(KiiUser.CurrentUser.ID))
                    {
                        KiiHelper.SendMessageToUserTopicWithID("newChatNotifications", title, text, refreshedUser.ID, userid);
                    }
                });
            }
        });
    }

    /// <summary>
    /// Caches each picture body in a file under persistentDataPath named after the object's _id. A
    /// 100 by 100 placeholder is assigned at once and filled in place when the bytes load, so the
    /// bubble needs no second assignment.
    /// </summary>
    private void DownloadBody(KiiObject obj, RawImage image)
    {
        Texture2D texture = new Texture2D(100, 100);
        image.texture = texture;
        if (!File.Exists(Application.persistentDataPath + "/" + (obj.GetString("_id"))))
        {
            // The file is created before the download writes into it. A retry after a failed
            // download therefore finds the file and goes through the cached branch, where the
            // 8-by-8 test decides whether to delete it and download again.
            FileStream stream = new System.IO.FileStream(Application.persistentDataPath + "/" + (obj.GetString("_id")), System.IO.FileMode.Create);

            obj.DownloadBody(stream,
            delegate (KiiObject downloadedObj, Stream s, Exception error2)
            {
                s.Close();

                if (error2 != null)
                {
                    // Retries after a pause, with no limit, so a body that keeps failing is
                    // requested again every few seconds while the chat is open.
                    StartCoroutine(KiiHelper.RetryLater(() => DownloadBody(obj, image)));
                    return;
                }

                texture.LoadImage(File.ReadAllBytes(Application.persistentDataPath + "/" + (obj.GetString("_id"))));

                texture.Apply();
                
                // A texture that comes out 8 pixels wide and 8 high is treated as a failed decode,
                // so the cached file is deleted and the body fetched again. Because the test uses
                // &&, a texture with only one side equal to 8 is also treated as failed.
                if (texture.width != 8 && texture.height != 8)
                {
                    image.GetComponent<AspectRatioFitter>().aspectRatio = (float)texture.width / (float)texture.height;
                    // Tapping the picture opens it full size through LoadImage with its own ratio;
                    // for example, 540 by 720 gives 0.75.
                    image.gameObject.AddComponent<Button>().onClick.AddListener(() => LoadImage(texture, (float)texture.width / (float)texture.height));
                }
                else
                {
                    File.Delete(Application.persistentDataPath + "/" + (obj.GetString("_id")));
                    DownloadBody(obj, image);
                }
                applicationController.alertViewController.Hide();
            },
            delegate (KiiObject downloadingObj, float progress)
            {
            });
            // The alert is hidden right after the download starts and again when it ends.
            applicationController.alertViewController.Hide();
        }
        else
        {
            // A cached file is decoded with no network call, under the same 8-by-8 rule as a fresh
            // download.
            texture.LoadImage(File.ReadAllBytes(Application.persistentDataPath + "/" + (obj.GetString("_id"))));

            texture.Apply();

            if (texture.width != 8 && texture.height != 8)
            {
                image.GetComponent<AspectRatioFitter>().aspectRatio = (float)texture.width / (float)texture.height;
                image.gameObject.AddComponent<Button>().onClick.AddListener(() => LoadImage(texture, (float)texture.width / (float)texture.height));
            }
            else
            {
                File.Delete(Application.persistentDataPath + "/" + (obj.GetString("_id")));
                DownloadBody(obj, image);
            }

            applicationController.alertViewController.Hide();
        }
    }

    IEnumerator GetTexture(RawImage image, string url)
    {
        using (WWW www = new WWW(url))
        {
            yield return www;
            if (www != null && www.size > 0)
            {
                image.texture = www.texture;
            }
        }
    }

    /// <summary>
    /// Waits for the end of the frame and then re-enables the layout group. normalizedPosition (0,
    /// 0) is the bottom-left of the scroll area, so the newest message comes into view.
    /// </summary>
    IEnumerator EnableChat()
    {
        yield return new WaitForEndOfFrame();
        bubbleParent.GetComponent<VerticalLayoutGroup>().enabled = true;
        bubbleParent.GetComponentInParent<ScrollRect>().normalizedPosition = new Vector2(0, 0);
    }

    /// <summary>
    /// Also handles KiiHelper.OnObjectCreatedInGroupBucket. It refreshes the saved message to read
    /// its server _created value, then writes last_message and last_message_created into the first
    /// object of the group's "info" bucket. Nothing is written when info is empty, and any error
    /// stops it quietly.
    /// </summary>
    void MessageCreated(KiiObject obj)
    {
        // The saved message's text becomes the group info's last_message; a picture's is empty.
        // The input was cleared when the message was sent, so what is typed meanwhile stays.
        string textToSendAux = obj.Has("message") ? obj.GetString("message") : string.Empty;
        if (group != null)
        {
            obj.Refresh(
               delegate (KiiObject refreshedObj, Exception error)
               {
                   if (error != null)
                   {
                       return;
                   }
                   KiiQuery query = new KiiQuery();
                   group.Bucket("info").Query(query, delegate (KiiQueryResult<KiiObject> result, Exception e)
                   {
                       if (e != null)
                       {
                           return;
                       }
                       if (result.Count > 0)
                       {
                           result[0]["last_message"] = textToSendAux;
                           result[0]["last_message_created"] = refreshedObj.GetString("_created");
                           result[0].Save(
                             delegate (KiiObject savedObj, Exception error2)
                             {
                                 if (error2 != null)
                                 {
                                     return;
                                 }
                             }
                           );
                       }
                   });
               }
           );
        }

    }

    /// <summary>
    /// A data value of 1 logs PICTURE, and any other value logs MESSAGE. Both are logged as a CHAT
    /// event labelled SENT with value 1, carrying the same twelve dimensions and age rule as Show.
    /// </summary>
    void RegisterAnalyticsBasics(int data)
    {
        string type = string.Empty;
        string label = "SENT";
        if (data == 1)
        {
            type = "PICTURE";
        }
        else
        {
            type = "MESSAGE";
        }

        string code = string.Empty;
        string age = string.Empty;
        string gender = string.Empty;

        if (KiiUser.CurrentUser.Has("code"))
        {
            code = KiiUser.CurrentUser.GetString("code");
        }
        if (KiiUser.CurrentUser.Has("birthday"))
        {
            string format2 = "dd/MM/yyyy";
            DateTime today = DateTime.Now;
            DateTime birth;
            if (KiiUser.CurrentUser.GetString("birthday").Contains("s"))
            {
                birth = DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday").Substring(0, 10), format2, System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                birth = DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday"), format2, System.Globalization.CultureInfo.InvariantCulture);
            }
            int todayNum = (today.Year * 100 + today.Month) * 100 + today.Day;

            int birthNum = (birth.Year * 100 + birth.Month) * 100 + birth.Day;

            age = ((todayNum - birthNum) / 10000).ToString();
        }

        if (KiiUser.CurrentUser.Has("gender"))
        {
            gender = KiiUser.CurrentUser.GetString("gender");
        }

        applicationController.googleAnalytics.LogEvent(new EventHitBuilder()
                .SetEventCategory("CHAT")
                .SetEventAction(type)
                .SetEventLabel(label)
                .SetEventValue(1)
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
                .SetCustomDimension(12, applicationController.countryController.geoCountry)
            );
    }

    /// <summary>
    /// Counts down once per second. Starting from 0, the first tick retrieves and sets the count to
    /// 5, which the same tick lowers to 4. The next four ticks bring it to 0, and the sixth tick
    /// retrieves again, so messages reload every five seconds.
    /// </summary>
    IEnumerator ReloadChat()
    {
        while (true)
        {
            yield return new WaitForSeconds(1f);
            if (secondsToReload == 0)
            {
                RetrieveMessages();
                secondsToReload = 5;
            }
            secondsToReload--;
        }
    }

    /// <summary>
    /// Shows the messages. ImagePicked sends pictures only while this panel is active.
    /// </summary>
    public void SetChatView()
    {
        chatPanel.SetActive(true);
        membersPanel.SetActive(false);
    }

    /// <summary>
    /// Shows the members panel. A picture picked while it is open is not sent as a message.
    /// </summary>
    public void SetMembersView()
    {
        chatPanel.SetActive(false);
        membersPanel.SetActive(true);
    }
}
