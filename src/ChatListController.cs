/*
 * Builds the chat list screen as one panel per chat and keeps each panel's name, preview text,
 * unread marker and photo current from Kii Cloud. The main path, ListChats, reads the per-user
 * index bucket "groups_<user ID>" and draws a panel for each index object through SetChat. An
 * older path, OldListChats, starts from the user's group memberships instead. Its callbacks fill
 * panels asynchronously, and the WaitSort coroutine then orders them by name and saves the list
 * locally. The Prepare* methods create or complete the index objects that ListChats reads. Push
 * messages on the notification topics trigger a fresh ListChats while the chat list view is not
 * the current view.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using KiiCorp.Cloud.Storage;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using KiiCorp.Cloud.Unity;

public class ChatListController : MonoBehaviour {
    public ChatListsViewController chatListViewController;
    public GameObject chatPanel;
    public Transform chatPanelParent;
    public GameObject loadIcon;
    private KiiPushPlugin kiiPushPlugin;
    private ApplicationController appController;
    private NavigationController navigationController;
    /// <summary>
    /// Panels currently shown, in display order. ListChats rebuilds it, WaitSort replaces it with
    /// its sorted list, and MarkCurrentChatAsUnread and SaveLocalChat read it.
    /// </summary>
    private List<GameObject> listOfChats = new List<GameObject>();
    private bool startQueue;
    /// <summary>
    /// Number of consecutive ListChats retries after a failed query. It is reset to 0 once the
    /// limit is reached.
    /// </summary>
    private int count = 0;
    /// <summary>
    /// Panels created by OldListChats. WaitSort polls them, SetChatInfo drops the ones whose chat
    /// is empty, and any child of chatPanelParent missing from this list is destroyed.
    /// </summary>
    private List<GameObject> sortedListOfChats;

    /// <summary>
    /// Serializable snapshot of one panel's visible state, so a panel can be stored with
    /// BinaryFormatter and rebuilt later.
    /// </summary>
    [System.Serializable]
    internal class ChatInfo {
        private string gameObjectName;
        private string shortMessage;
        private bool configured;
        private string contactName;
        private bool pending;
        public string photoId;
        private string id;
        private bool isGroup;

        /// <summary>
        /// Copies the snapshot back onto a fresh panel: the GameObject name (used as the sort key),
        /// texts, flags and pending marker. It then loads the cached photo, if any.
        /// </summary>
        public void SetInfo(FriendChatPanelViewController currentPanel) {
            currentPanel.gameObject.name = gameObjectName;
            currentPanel.shortMessage.text = shortMessage;
            currentPanel.configured = configured;
            currentPanel.contactName.text = contactName;
            currentPanel.id.text = id;
            currentPanel.isGroup = isGroup;
            currentPanel.contactName.text = contactName;
            currentPanel.pendingCircle.SetActive(pending);
            currentPanel.photoId = photoId;
            SetPhoto(currentPanel);
        }

        /// <summary>
        /// Reads the cached photo file named by photoId under persistentDataPath. If no file
        /// exists, the panel keeps its current texture.
        /// </summary>
        private void SetPhoto(FriendChatPanelViewController currentPanel) {
            if (File.Exists(Application.persistentDataPath + "/" + currentPanel.photoId)) {
                Texture2D photo = new Texture2D(100, 100);
                photo.LoadImage(File.ReadAllBytes(Application.persistentDataPath + "/" + currentPanel.photoId));
                photo.Apply();
                // Avoid corrupted images
                if (photo.width != 8 && photo.height != 8) {
                    currentPanel.photo.texture = photo;
                }
                else {
                    File.Delete(Application.persistentDataPath + "/" + currentPanel.photoId);
                }
            }
        }

        /// <summary>
        /// Inverse of SetInfo: reads the same fields from a live panel into this snapshot,
        /// including whether the pending marker is active.
        /// </summary>
        public void GetInfo(FriendChatPanelViewController currentPanel) {
            gameObjectName = currentPanel.gameObject.name;
            shortMessage = currentPanel.shortMessage.text;
            configured = currentPanel.configured;
            contactName = currentPanel.contactName.text;
            id = currentPanel.id.text;
            isGroup = currentPanel.isGroup;
            contactName = currentPanel.contactName.text;
            pending = currentPanel.pendingCircle.activeSelf;
            photoId = currentPanel.photoId;
        }
    }

	/// <summary>
	/// Resolves the ApplicationController singleton once. Without it, the method returns before any
	/// push handler is attached, so this controller never reacts to pushes.
	/// </summary>
	private void Start() {
        if (ApplicationController.GetInstance() != null) {
            appController = ApplicationController.GetInstance();
            navigationController = appController.navigationController;
        }
        else {
            return;
        }
        // The plugin is looked up by the exact GameObject name "KiiPushPlugin", so that object
        // must exist in the scene when Start runs.
        kiiPushPlugin = GameObject.Find("KiiPushPlugin").GetComponent<KiiPushPlugin>();
        // Only PUSH_TO_USER messages on the "notifications" or "newChatNotifications" topics are
        // handled. Every other type or topic is ignored.
        kiiPushPlugin.OnPushMessageReceived += update => {
            ReceivedMessage.MessageType type = update.PushMessageType;
            switch (type) {
                case ReceivedMessage.MessageType.PUSH_TO_USER: {
                    PushToUserMessage msg = (PushToUserMessage)update;
                    if (msg.KiiTopic.Name.Equals("notifications") || msg.KiiTopic.Name.Equals("newChatNotifications") ) {
                        // Refreshes only while the current view is not CHAT_LISTS_VIEW.
                        if (!navigationController.currentView.GetComponent<GenericViewController>().viewName.Equals("CHAT_LISTS_VIEW") ) {
                            ListChats();
                        }

                    }
                    break;
                }
            }
        };
	}

	/// <summary>
	/// Lists chats from the user's group memberships. Each group becomes a panel that stays
	/// unconfigured until its asynchronous lookups finish. WaitSort then orders the panels and
	/// hides the load icon. Nothing happens if no user is logged in, and a failed membership query
	/// simply returns.
	/// </summary>
	public void OldListChats() {
        Debug.Log("METEO Listing chats");
        if (KiiUser.CurrentUser != null) {
            KiiUser.CurrentUser.MemberOfGroups((IList<KiiGroup> groups, Exception e) => {
                if (e != null) {
                    return;
                }

                if (groups != null) {
                    sortedListOfChats = new List<GameObject>();
                    foreach (KiiGroup group in groups) {
                        // Group names without "Group" are handled as one-to-one chats. The other
                        // member is resolved through ListGroupMembers and GetUser.
                        if (!group.Name.Contains("Group")) {
                            GameObject instanceCopy = Instantiate(chatPanel, chatPanelParent);
                            sortedListOfChats.Add(instanceCopy);
                            FriendChatPanelViewController currentPanel = instanceCopy.GetComponent<FriendChatPanelViewController>();
                            currentPanel.configured = false;
                            currentPanel.isGroup = false;
                            ListGroupMembers(group, currentPanel);
                        }
                        else {
                            GameObject instanceCopy = Instantiate(chatPanel, chatPanelParent);
                            sortedListOfChats.Add(instanceCopy);
                            FriendChatPanelViewController currentPanel = instanceCopy.GetComponent<FriendChatPanelViewController>();
                            currentPanel.configured = false;
                            // The displayed name drops the first six characters of the group name,
                            // so a group name shorter than six characters would make Substring
                            // throw.
                            currentPanel.contactName.text = group.Name.Substring(6);
                            currentPanel.shortMessage.text = string.Empty;
                            currentPanel.id.text = group.ID;
                            currentPanel.isGroup = true;
                            GetGroupInfo(group, instanceCopy, currentPanel);
                        }
                    }
                    // Starts only after every panel has been created and added to
                    // sortedListOfChats. The coroutine then waits for all their callbacks to set
                    // configured.
                    StartCoroutine(WaitSort());
                }

                // With no groups, no panel is created, so the load icon is hidden here.
                if (groups.Count == 0) {
                    // No new message
                    loadIcon.SetActive(false);
                }
            });
        }
    }

    /// <summary>
    /// Main listing path. It queries the per-user index bucket with the most recently modified
    /// entries first and builds one panel per entry in that order. No later sort is applied.
    /// </summary>
    public void ListChats() {
        KiiQuery query = new KiiQuery();
        query.SortByDesc("_modified");


        // KiiUser.CurrentUser is used without a null check, so a user must be logged in before
        // this is called.
        Kii.Bucket("groups_" + KiiUser.CurrentUser.ID).Query(query, (KiiQueryResult<KiiObject> result, Exception e) => {
            if (e != null) {
                Debug.Log(e.Message);
                // Each failed query calls ListChats again and increments count. Starting from 0,
                // the fifth consecutive failure still retries. The sixth sets count back to 0 and
                // stops, leaving the load icon as it was.
                if (count < 5) {
                    ListChats();
                    count++;
                }
                else {
                    count = 0;
                }
                return;
            }
            else {
                // An empty result keeps whatever panels are already under chatPanelParent, such as
                // those restored from the local save, instead of clearing the list.
                if (result.Count > 0) {
                    Debug.Log("Destroying chats");
                    // Clear chats, those restored from the disk cache too
                    foreach (Transform chat in chatPanelParent) {
                        // Destroy takes effect at the end of the frame, so the new panels are
                        // added next to the old ones for the rest of this frame.
                        Destroy(chat.gameObject);
                    }
                    listOfChats.Clear();
                    Debug.Log("Setting chats");
                    foreach (var item in result) {
                        SetChat(item);
                    }
                }
                loadIcon.SetActive(false);
            }
        });
    }

    /// <summary>
    /// Walks the groups one at a time with a 2-second pause before each, writing or completing each
    /// group's index entry. One-to-one groups go through PrepareUserGroup, and named groups go
    /// through PrepareGetGroupInfo.
    /// </summary>
    private IEnumerator WaitToAddChats(IList<KiiGroup> groups) {
        // Wait until all the chats are added
        foreach (KiiGroup group in groups) {
            yield return new WaitForSeconds(2);
            if (!group.Name.Contains("Group")) {
                PrepareUserGroup(group);
            }
            else {
                PrepareGetGroupInfo(group);
            }
        }
    }

    /// <summary>
    /// Errors are retried after a pause, with no limit.
    /// </summary>
    private void PrepareUserGroup(KiiGroup group) {
        // Calls PrepareGetUser for every member except the current user. The resulting index entry
        // is keyed by the other member's phone and ID.
        group.ListMembers((IList<KiiUser> members, Exception e) => {
            if (e != null) {
                StartCoroutine(KiiHelper.RetryLater(() => PrepareUserGroup(group)));
                return;
            }

            // Queue delivery
            startQueue = true;
            foreach (KiiUser member in members) {
                if (!member.ID.Equals(KiiUser.CurrentUser.ID)) {
                    PrepareGetUser(group, member);
                }
            }
        });
    }

    /// <summary>
    /// Fills the given panel from every member other than the current user. In a two-member chat,
    /// that is the one contact whose name and photo the panel shows.
    /// </summary>
    private void ListGroupMembers(KiiGroup group, FriendChatPanelViewController currentPanel) {
        group.ListMembers((IList<KiiUser> members, Exception e) => {
            if (e != null) {
                StartCoroutine(KiiHelper.RetryLater(() => ListGroupMembers(group, currentPanel)));
                return;
            }

            // Queue delivery
            startQueue = true;
            foreach (KiiUser member in members) {
                if (!member.ID.Equals(KiiUser.CurrentUser.ID)) {
                    GetUser(group, currentPanel, member);
                }
            }
        });
    }

    /// <summary>
    /// First waits until every panel in sortedListOfChats reports configured, checking every 0.5
    /// seconds. The inner loop stops at the first panel that is still unconfigured.
    /// </summary>
    private IEnumerator WaitSort() {
        bool sorted = false;
        while (!sorted) {
            yield return new WaitForSeconds(0.5f);
            sorted = true;
            foreach (GameObject chat in sortedListOfChats) {
                if (sorted == false) {
                    break;
                }
                sorted = chat.GetComponent<FriendChatPanelViewController>().configured;
            }
        }
        // Destroy unsorted chats
        if (chatPanelParent.transform.childCount >= 0) {
            // Children are first collected into an array and then destroyed in a second pass.
            // Entries that stay null belong to sortedListOfChats and are kept.
            GameObject[] gameObjects = new GameObject[chatPanelParent.transform.childCount];
            for (int i = 0; i < chatPanelParent.transform.childCount; i++) {
                if (!sortedListOfChats.Contains(chatPanelParent.GetChild(i).gameObject)) {
                    gameObjects[i] = chatPanelParent.GetChild(i).gameObject;
                }
                else {
                    gameObjects[i] = null;
                }
            }

            for (int i = 0; i < gameObjects.Length; i++) {
                if (gameObjects[i] != null) {
                    Destroy(gameObjects[i]);
                }
            }
        }


        // Names hold either a "_created" value or "0", and they are compared as strings. For
        // example, "1500" sorts before "0" in descending order, so chats without messages fall to
        // the end.
        sortedListOfChats = sortedListOfChats.OrderByDescending(x => x.name).ToList();
        listOfChats = sortedListOfChats;

        // Moving each panel to the last sibling in sorted order makes the hierarchy order, and so
        // the on-screen order, match the sorted list.
        foreach (GameObject item in sortedListOfChats) {
            item.transform.SetAsLastSibling();
            item.SetActive(true);
        }
        
        // Second wait, on photoSetted. The list is saved only after every photo is loaded or known
        // to be absent. A photo that never loads keeps this loop and the load icon running.
        sorted = false;
        while (!sorted) {
            yield return new WaitForSeconds(0.5f);
            sorted = true;
            foreach (GameObject chat in sortedListOfChats) {
                if (sorted == false) {
                    break;
                }
                sorted = chat.GetComponent<FriendChatPanelViewController>().photoSetted;
            }
        }
        
        loadIcon.SetActive(false);
        SaveLocalChat();
    }

    /// <summary>
    /// Despite its name, this hides the pending marker of the panel whose id equals the
    /// application's currentFriend with its first six characters removed, so the chat is shown as
    /// read.
    /// </summary>
    public void MarkCurrentChatAsUnread() {
        foreach (GameObject currentChat in listOfChats) {
            if (currentChat.GetComponent<FriendChatPanelViewController>().id.text.Equals(
                ApplicationController.GetInstance().currentFriend.Substring(6))) {
                currentChat.GetComponent<FriendChatPanelViewController>().pendingCircle.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Fills a named group's panel from the newest object in its "chat" bucket. That object's
    /// "_created" value becomes the panel name used as the sort key. GetInfo then runs in every
    /// successful case to set the photo and a fallback name.
    /// </summary>
    private void GetGroupInfo(KiiGroup group, GameObject panel, FriendChatPanelViewController currentPanel) {
        KiiQuery query = new KiiQuery();
        query.SortByDesc("_created");
        group.Bucket("chat").Query(query, (KiiQueryResult<KiiObject> result, Exception e2) => {
            if (e2 != null) {
                StartCoroutine(KiiHelper.RetryLater(() => GetGroupInfo(group, panel, currentPanel)));
                return;
            }

            if (result.Count > 0) {
                if (result[0].Has("message")) {
                    currentPanel.shortMessage.text = result[0].GetString("message");
                    currentPanel.gameObject.name = result[0].GetString("_created");
                    currentPanel.configured = true;
                }

                // The newest message counts as unread when it has no field named after the current
                // user's ID.
                if (!result[0].Has(KiiUser.CurrentUser.ID)) {
                    currentPanel.pending = true;
                    currentPanel.pendingCircle.SetActive(true);
                }
            }
            else {
                currentPanel.shortMessage.text = string.Empty;
            }

            // Runs even when the chat bucket is empty. GetInfo then gives the panel a name and
            // configured state, so WaitSort can finish.
            GetInfo(result, group, currentPanel);
        });
    }

    /// <summary>
    /// Makes sure the per-user index bucket has an entry for this group. A new entry is created
    /// with empty user, date and message fields. A failed group refresh is logged and not retried,
    /// while a failed query is retried.
    /// </summary>
    private void PrepareGetGroupInfo(KiiGroup group) {
        group.Refresh((KiiGroup refreshedGroup, Exception e0) => {
            if (e0 != null) {
                Debug.Log("error saving " + e0.Message);
                return;
            }

            KiiQuery query = new KiiQuery(KiiClause.Equals("group_id", group.ID));
            query.SortByAsc("last_update");
            Kii.Bucket("groups_" + KiiUser.CurrentUser.ID).Query(query, (KiiQueryResult<KiiObject> result, Exception e) => {
                if (e != null) {
                    Debug.Log(e.Message);
                    StartCoroutine(KiiHelper.RetryLater(() => PrepareGetGroupInfo(group)));
                    return;
                }

                // Only a missing entry triggers a write. An existing entry is left unchanged, so
                // this can be repeated without creating duplicates.
                if (result.Count == 0) {
                    KiiObject obj = Kii.Bucket("groups_" + KiiUser.CurrentUser.ID).NewKiiObject();
                    Debug.Log("ZZZZZZZ ADDING GROUP");
                    Debug.Log("ZZZZZZZ GROUP NAME " + group.Name);
                    obj["group_id"] = group.ID;
                    obj["group_name"] = group.Name;
                    obj["user_id"] = string.Empty;
                    obj["last_update"] = string.Empty;
                    obj["last_message"] = string.Empty;
                    obj["group_uri"] = group.Uri.ToString();
                    obj.Save((KiiObject savedObj, Exception e2) => {
                        if (e2 != null) {
                            Debug.LogError("error saving " + group.Name + " : " + e2.Message);
                            return;
                        }
                        Debug.Log("saved " + savedObj.GetString("group_name"));
                    });
                }
            });
        });
    }

    /// <summary>
    /// Shows an object's body as the panel photo, caching it in persistentDataPath under the
    /// object's "_id". A cached file is read directly. Otherwise the body is downloaded into that
    /// file first.
    /// </summary>
    private void DownloadBody(FriendChatPanelViewController currentPanel, KiiObject obj) {
        obj.Refresh((KiiObject refreshedObj, Exception e) => {
            if (e != null) {
                StartCoroutine(KiiHelper.RetryLater(() => DownloadBody(currentPanel, obj)));
                return;
            }

            Texture2D photo = new Texture2D(100, 100);
            if (!File.Exists(Application.persistentDataPath + "/" + obj.GetString("_id"))) {
                // The stream is closed in the download callback before the file is read back, so
                // the file has been written out by the time it is read.
                Stream stream = new FileStream(Application.persistentDataPath + "/" + obj.GetString("_id"), FileMode.Create);
                obj.DownloadBody(stream, (KiiObject downloadedObj, Stream s, Exception e2) => {
                    s.Close();

                    // On download failure the whole method runs again after a pause. That includes
                    // the File.Exists check, which now finds the partly written file and goes to
                    // the cached-file branch.
                    if (e2 != null) {
                        StartCoroutine(KiiHelper.RetryLater(() => DownloadBody(currentPanel, obj)));
                        return;
                    }

                    photo.LoadImage(File.ReadAllBytes(Application.persistentDataPath + "/" + obj.GetString("_id")));
                    photo.Apply();
                    // Avoid corrupted images
                    if (photo.width != 8 && photo.height != 8) {
                        currentPanel.photo.texture = photo;
                        currentPanel.photoId = obj.GetString("_id");
                        // photoSetted becomes true only after a valid decode, and WaitSort's
                        // second loop waits for it.
                        currentPanel.photoSetted = true;
                    }
                    else {
                        // A bad file is deleted and the method restarts, which downloads the body
                        // again. There is no limit on the number of repeats.
                        File.Delete(Application.persistentDataPath + "/" + obj.GetString("_id"));
                        DownloadBody(currentPanel, obj);
                    }
                }, (KiiObject downloadingObj, float progress) => {
                });
            }
            else {
                photo.LoadImage(File.ReadAllBytes(Application.persistentDataPath + "/" + obj.GetString("_id")));
                photo.Apply();
                // Avoid corrupted images
                if (photo.width != 8 && photo.height != 8) {
                    currentPanel.photo.texture = photo;
                    currentPanel.photoId = obj.GetString("_id");
                    currentPanel.photoSetted = true;
                }
                else {
                    File.Delete(Application.persistentDataPath + "/" + obj.GetString("_id"));
                    DownloadBody(currentPanel, obj);
                }
            }
        });
    }

    /// <summary>
    /// Reads the group's "info" bucket. Its first object supplies a fallback sort name and, when
    /// its body is a JPEG, the group photo. In every successful branch photoSetted ends up true or
    /// is left to DownloadBody.
    /// </summary>
    private void GetInfo(KiiQueryResult<KiiObject> result, KiiGroup group, FriendChatPanelViewController currentPanel) {
        KiiQuery info = new KiiQuery();
        group.Bucket("info").Query(info, (KiiQueryResult<KiiObject> result2, Exception e3) => {
            if (e3 != null) {
                StartCoroutine(KiiHelper.RetryLater(() => GetInfo(result, group, currentPanel)));
                return;
            }

            if (result2.Count > 0) {
                // A name from the newest chat message takes priority. The info object's "_created"
                // value is used only when GetGroupInfo did not configure the panel.
                if (!currentPanel.configured) {
                    currentPanel.gameObject.name = result2[0].GetString("_created");
                    currentPanel.configured = true;
                }
                if (result2[0].Has("_bodyType")) {
                    // Only the exact body type "image/jpg" is downloaded. Any other type is
                    // treated as having no photo.
                    if (result2[0].GetString("_bodyType").Equals("image/jpg")) {
                        DownloadBody(currentPanel, result2[0]);
                    }
                    else {
                        currentPanel.photoSetted = true;
                    }
                }
                else {
                    currentPanel.photoSetted = true;
                }
            }
            else {
                // No info object: a group with no message either sorts last, as an empty chat,
                // and has no photo to wait for.
                if (!currentPanel.configured) {
                    currentPanel.gameObject.name = "0";
                    currentPanel.configured = true;
                }
                currentPanel.photoSetted = true;
            }
        });
    }

    /// <summary>
    /// Creates an index entry carrying the given message and date, but only when the group has an
    /// info object and the earlier index query returned nothing. "last_image_uri" points at that
    /// info object when it has a body.
    /// </summary>
    private void PrepareGetInfo(KiiQueryResult<KiiObject> result, KiiGroup group, string message, string date) {
        KiiQuery info = new KiiQuery();
        group.Bucket("info").Query(info, (KiiQueryResult<KiiObject> result2, Exception e3) => {
            if (e3 != null) {
                StartCoroutine(KiiHelper.RetryLater(() => PrepareGetInfo(result, group, message, date)));
                return;
            }

            if (result2.Count > 0 && result.Count == 0) {
                KiiObject obj = Kii.Bucket("groups_" + KiiUser.CurrentUser.ID).NewKiiObject();
                obj["group_id"] = group.ID;
                obj["group_name"] = group.Name;
                obj["user_id"] = string.Empty;
                obj["last_update"] = date;
                obj["last_message"] = message;
                if (result2[0].Has("_bodyType")) {
                    obj["last_image_uri"] = result2[0].Uri.ToString();
                }
                obj.Save((KiiObject savedObj, Exception e) => {
                    if (e != null) {
                        Debug.Log("error saving " + e.Message);
                        return;
                    }
                    Debug.Log("saved " + savedObj.GetString("group_name"));
                });
            }
        });
    }
    
    /// <summary>
    /// Fills a one-to-one panel from the other member. The name comes from the local contacts
    /// dictionary keyed by phone, then from the display name, then from the phone itself.
    /// </summary>
    private void GetUser(KiiGroup group, FriendChatPanelViewController currentPanel, KiiUser user) {
        user.Refresh((KiiUser usr, Exception e1) => {
            if (e1 != null) {
                StartCoroutine(KiiHelper.RetryLater(() => GetUser(group, currentPanel, user)));
                return;
            }

            if (appController.contactsDictionary.ContainsKey(user.Phone)) {
                currentPanel.contactName.text = appController.contactsDictionary[user.Phone];
                currentPanel.shortMessage.text = string.Empty;
            }
            else {
                if (string.IsNullOrEmpty(user.Displayname)) {
                    currentPanel.contactName.text = user.Phone;
                }
                else {
                    currentPanel.contactName.text = user.Displayname;
                }
                
                currentPanel.shortMessage.text = string.Empty;
            }
            if (user.Has("picture_object_uri")) {
                // The picture is fetched through DownloadBody, which sets photoSetted when it
                // finishes. Without a picture URI, photoSetted is set at once.
                DownloadBody(currentPanel, KiiObject.CreateByUri(new System.Uri(user.GetString("picture_object_uri"))));
            }
            else {
                currentPanel.photoSetted = true;
            }

            currentPanel.id.text = group.ID;

            // The panel id is set before the chat bucket is read for the preview text, the sort
            // name and the pending marker.
            SetChatInfo(group, currentPanel);
            startQueue = false;
        });
    }

    /// <summary>
    /// Makes sure the per-user index has an entry for this one-to-one group. The entry's group_name
    /// is the other member's phone, which SetChat later looks up in the contacts dictionary.
    /// </summary>
    private void PrepareGetUser(KiiGroup group, KiiUser user) {
        user.Refresh((KiiUser usr, Exception e1) => {
            if (e1 != null) {
                StartCoroutine(KiiHelper.RetryLater(() => PrepareGetUser(group, user)));
                return;
            }

            KiiQuery query = new KiiQuery(KiiClause.Equals("group_id", group.ID));
            query.SortByAsc("last_update");
            Kii.Bucket("groups_" + KiiUser.CurrentUser.ID).Query(query, (KiiQueryResult<KiiObject> result, Exception e) => {
                if (e != null) {
                    Debug.Log(e.Message);
                    StartCoroutine(KiiHelper.RetryLater(() => PrepareGetUser(group, user)));
                    return;
                }

                if (result.Count == 0) {
                    KiiObject obj = Kii.Bucket("groups_" + KiiUser.CurrentUser.ID).NewKiiObject();
                    obj["group_id"] = group.ID;
                    obj["group_name"] = user.Phone;
                    obj["user_id"] = user.ID;
                    obj["last_update"] = string.Empty;
                    obj["last_message"] = string.Empty;
                    if (user.Has("picture_object_uri")) {
                        obj["last_image_uri"] = user.GetString("picture_object_uri");
                    }
                    obj.Save((KiiObject savedObj, Exception e2) => {
                        if (e2 != null) {
                            Debug.Log("error saving " + e2.Message);
                            return;
                        }
                        Debug.Log("saved " + savedObj.GetString("group_name"));
                    });
                }
                else if (!result[0].Has("group_name")) {
                    result[0]["group_name"] = user.Phone;
                    result[0]["user_id"] = user.ID;
                    result[0].Save((KiiObject savedObj, Exception e2) => {
                        if (e2 != null) {
                            Debug.Log("error saving " + e2.Message);
                            return;
                        }
                        Debug.Log("saved " + savedObj.GetString("group_name"));
                    });
                }
            });
        });
    }
    
    /// <summary>
    /// Same as the first part of GetGroupInfo, but for one-to-one panels and without a follow-up
    /// info query.
    /// </summary>
    private void SetChatInfo(KiiGroup group, FriendChatPanelViewController currentPanel) {
        KiiQuery query = new KiiQuery();
        query.SortByDesc("_created");
        group.Bucket("chat").Query(query, (KiiQueryResult<KiiObject> result, Exception e2) => {
            if (e2 != null) {
                StartCoroutine(KiiHelper.RetryLater(() => SetChatInfo(group, currentPanel)));
                return;
            }

            if (result.Count > 0) {
                if (result[0].Has("message")) {
                    currentPanel.shortMessage.text = result[0].GetString("message");
                    currentPanel.gameObject.name = result[0].GetString("_created");
                    currentPanel.configured = true;
                }

                if (!result[0].Has(KiiUser.CurrentUser.ID)) {
                    currentPanel.pendingCircle.SetActive(true);
                }
            }
            else {
            	// A chat without messages is removed from sortedListOfChats, so WaitSort destroys
            	// its panel. It is still marked configured with the lowest sort name, "0".
            	sortedListOfChats.Remove(currentPanel.gameObject);
				currentPanel.shortMessage.text = string.Empty;
                currentPanel.gameObject.name = "0";
                currentPanel.configured = true;
            }
        });
    }

    /// <summary>
    /// Builds one panel from an index entry. There are three cases: a one-to-one chat with
    /// "group_name", a named group whose name contains "Group", and an entry with only "group_id",
    /// whose contact name is left blank.
    /// </summary>
    private void SetChat(KiiObject obj) {
        // Group
        if (obj.Has("group_name")) {
            if (!obj.GetString("group_name").Contains("Group")) {
                GameObject instanceCopy = Instantiate(chatPanel, chatPanelParent);
                listOfChats.Add(instanceCopy);
                FriendChatPanelViewController currentPanel = instanceCopy.GetComponent<FriendChatPanelViewController>();
                if (obj.Has("group_name")) {
                    // For one-to-one entries, group_name holds the other member's phone. A
                    // matching local contact name replaces it, and CheckImageForUser may replace
                    // it again once the user loads.
                    if (appController.contactsDictionary.ContainsKey(obj.GetString("group_name"))) {
                        currentPanel.contactName.text = appController.contactsDictionary[obj.GetString("group_name")];
                    }
                    else {
                        currentPanel.contactName.text = obj.GetString("group_name");
                    }
                }
                if (obj.Has("last_message")) {
                    currentPanel.shortMessage.text = obj.GetString("last_message");
                }
                else {
                    currentPanel.shortMessage.text = "";
                }
                if (obj.Has("group_id")) {
                    currentPanel.id.text = obj.GetString("group_id");
                }
                if (obj.Has("user_id")) {
                    CheckImageForUser(obj.GetString("user_id"), currentPanel);
                }
                // The pending marker is changed only when the entry has an "unread" field.
                // Otherwise the prefab's default state stays.
                if (obj.Has("unread")) {
                    if (obj.GetBoolean("unread")) {
                        currentPanel.pendingCircle.SetActive(true);
                    }
                    else {
                        currentPanel.pendingCircle.SetActive(false);
                    }
                }
                currentPanel.isGroup = false;
                instanceCopy.SetActive(true);
            }
            else {
                GameObject instanceCopy = Instantiate(chatPanel, chatPanelParent);
                listOfChats.Add(instanceCopy);
                FriendChatPanelViewController currentPanel = instanceCopy.GetComponent<FriendChatPanelViewController>();
                if (obj.Has("group_name")) {
                    // As in OldListChats, the first six characters of the group name are dropped
                    // for display.
                    currentPanel.contactName.text = obj.GetString("group_name").Substring(6);
                }
                if (obj.Has("last_message")) {
                    currentPanel.shortMessage.text = obj.GetString("last_message");
                }
                else {
                    currentPanel.shortMessage.text = "";
                }
                if (obj.Has("group_id")) {
                    currentPanel.id.text = obj.GetString("group_id");
                }
                // Reads "group_id" without the Has check used just above. The value is passed on
                // to KiiGroup.GroupWithID.
                CheckImageForGroup(obj.GetString("group_id"), currentPanel);
                currentPanel.isGroup = true;
                instanceCopy.SetActive(true);
            }
        }
        // 1 to 1 chat that has never been seen
        else if (obj.Has("group_id")) {
            GameObject instanceCopy = Instantiate(chatPanel, chatPanelParent);
            listOfChats.Add(instanceCopy);
            FriendChatPanelViewController currentPanel = instanceCopy.GetComponent<FriendChatPanelViewController>();
            currentPanel.contactName.text = string.Empty;
            if (obj.Has("last_message")) {
                currentPanel.shortMessage.text = obj.GetString("last_message");
            }
            else {
                currentPanel.shortMessage.text = "";
            }
            if (obj.Has("group_id")) {
                currentPanel.id.text = obj.GetString("group_id");
            }
            currentPanel.isGroup = false;
            instanceCopy.SetActive(true);
        }
    }

    /// <summary>
    /// Updates the panel's name and photo from the user record. An empty ID, as stored by
    /// PrepareGetGroupInfo, skips the lookup. A failed refresh leaves the panel as SetChat drew it.
    /// </summary>
    private void CheckImageForUser(string id, FriendChatPanelViewController panel) {
        if (string.IsNullOrEmpty(id)) {
            return;
        }
        
        KiiUser user = KiiUser.UserWithID(id);
        user.Refresh((KiiUser refreshedUser, Exception e) => {
            if (e != null) {
                // Don't call again on error
                return;
            }
            if (appController.contactsDictionary.ContainsKey(user.Phone)) {
                panel.contactName.text = appController.contactsDictionary[user.Phone];
            }
            else {
                if (string.IsNullOrEmpty(user.Displayname)) {
                    panel.contactName.text = user.Phone;
                }
                else {
                    panel.contactName.text = user.Displayname;
                }
            }
            if (user.Has("picture_object_uri")) {
                DownloadBody(panel, KiiObject.CreateByUri(new System.Uri(user.GetString("picture_object_uri"))));
            }            
        });
    }

    /// <summary>
    /// Loads a group's photo from the first object in its "info" bucket when that object's body is
    /// "image/jpg". Errors at either step end the lookup without a retry.
    /// </summary>
    private void CheckImageForGroup(string id, FriendChatPanelViewController panel) {
        KiiGroup group = KiiGroup.GroupWithID(id);
        group.Refresh((KiiGroup refreshedGroup, Exception e) => {
            if (e != null) {
                // Don't call again on error
                return;
            }

            KiiQuery query = new KiiQuery();
            group.Bucket("info").Query(query, (KiiQueryResult<KiiObject> result2, Exception e3) => {
                if (e3 != null) {
                    // Don't call again on error
                    return;
                }

                if (result2.Count > 0) {
                    if (result2[0].Has("_bodyType")) {
                        if (result2[0].GetString("_bodyType").Equals("image/jpg")) {
                            DownloadBody(panel, result2[0]);
                        }
                    }
                }
            });
        });
    }

    /// <summary>
    /// Unloads assets no longer referenced, such as textures from destroyed panels, before passing
    /// the current panels to the application's chat list for saving.
    /// </summary>
    private void SaveLocalChat() {
        Resources.UnloadUnusedAssets();
        appController.chatList.SaveLocalChat(listOfChats);
    }

    /// <summary>
    /// Serializes one object to filePath with BinaryFormatter. With append false the file is
    /// created or overwritten. With append true the new data goes after the existing bytes. The
    /// using block closes the file even if Serialize throws.
    /// </summary>
    public static void WriteToBinaryFile<T>( string filePath, T objectToWrite, bool append = false ) {
        using( Stream stream = File.Open( filePath, append ? FileMode.Append : FileMode.Create ) ) {
            var binaryFormatter = new BinaryFormatter();
            binaryFormatter.Serialize( stream, objectToWrite );
        }
    }
}
