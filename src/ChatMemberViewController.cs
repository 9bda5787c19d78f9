/*
 * Shows the members of the group chat that ApplicationController.currentFriend selects, and lets
 * the user manage that group through the Kii cloud SDK. OnEnable refreshes the group, shows the
 * add button only to the group owner, and calls Reload. Reload rebuilds one panel per member and
 * then rewrites the group's record in the shared "groups" bucket. Other actions all rebuild the
 * group from currentFriend with its first six characters removed: leaving the group, uploading a
 * picked image into the group's "info" bucket, and adding a contact, which also writes an entry
 * into that contact's own "groups_<id>" bucket and reloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using System.Text;
using TMPro;
using KiiCorp.Cloud.Storage;
using I2.Loc;
using System.Globalization;

public class ChatMemberViewController : MonoBehaviour {

    public GameObject groupMemberPanel;
    public Transform membersParent;

    public GameObject contactListPanel;
    public GameObject contactPanel;
    public Transform contactPanelParent;

    /// <summary>
    /// Panels built by Reload, so the next Reload can destroy them before it lists the members
    /// again.
    /// </summary>
    private List<GameObject> groupMembers = new List<GameObject>();
    private List<GameObject> listOfContacts = new List<GameObject>();
    /// <summary>
    /// Users from the latest ListMembers call. CreateGroupBucket turns this list into the members
    /// array, and AddContacts uses it to hide people who are already in the group.
    /// </summary>
    private List<KiiUser> listOfKiiUsers = new List<KiiUser>();

    private string groupID;
    private string groupName;

    public GameObject addButton;

    // Use this for initialization
    void Start () {

    }

    // Update is called once per frame
    void Update () {

    }

    void OnEnable()
    {
        // These subscriptions are paired with the removals in OnDisable, so a hidden view does not
        // react to picked images or member removals.
        NativeToolkit.OnImagePicked += ImagePicked;
        KiiHelper.OnMemberRemovedFromGroup += MemberRemoved;

        // The button stays hidden until the refresh below confirms that the current user owns the
        // group; on a refresh error it stays hidden.
        addButton.SetActive(false);

        ApplicationController ctrl = ApplicationController.GetInstance();

        if (ctrl != null)
        {
            string groupId = ctrl.currentFriend;
            // The group ID follows a six-character prefix, so a value of nine characters yields a
            // three-character ID. Values of six characters or fewer are skipped.
            if (groupId.Length > 6)
            {
                KiiGroup group = KiiGroup.GroupWithID(groupId.Substring(6));

                group.Refresh(delegate (KiiGroup refreshedGroup, Exception e) {

                    if (e != null)
                    {
                        Debug.Log("ChatMemberViewController OnEnable error");
                        // 何らかのエラーが起こった
                    }
                    else
                    {

                        if (group.Owner.ID.Equals(KiiUser.CurrentUser.ID))
                        {
                            addButton.SetActive(true);
                        }

                        // groupName and groupID are set only in this callback, and the members are
                        // listed only after it, so CreateGroupBucket writes this group's record.
                        groupName = refreshedGroup.Name;
                        groupID = refreshedGroup.ID;
                        Reload();
                    }
                });
            }


        }
    }

    /// <summary>
    /// Removes the handlers added in OnEnable, so the next OnEnable does not register them a second
    /// time.
    /// </summary>
    void OnDisable()
    {
        NativeToolkit.OnImagePicked -= ImagePicked;
        KiiHelper.OnMemberRemovedFromGroup -= MemberRemoved;
    }

    private void Reload()
    {
        // Destroys the panels from the previous listing so that members are not shown twice.
        foreach (GameObject m in groupMembers)
        {
            Destroy(m);
        }

        groupMembers.Clear();
        listOfKiiUsers.Clear();

        ApplicationController ctrl = ApplicationController.GetInstance();

        if (ctrl != null)
        {
            string groupId = ctrl.currentFriend;
            if (groupId.Length > 6)
            {
                KiiGroup group = KiiGroup.GroupWithID(groupId.Substring(6));

                if (group != null)
                {

                    group.ListMembers(delegate (IList<KiiUser> members, Exception e) {

                        if (e != null)
                        {
                            // 何らかのエラーが起こった
                        }
                        else
                        {

                            foreach (KiiUser member in members)
                            {

                                // Each member is refreshed on its own, so panels appear in the
                                // order the callbacks finish. A failed refresh skips that member's
                                // panel, but the user is still added to listOfKiiUsers below.
                                member.Refresh(delegate (KiiUser userRefreshed, Exception e2) {

                                    if (e2 != null)
                                    {
                                        Debug.Log(e2.Message);
                                        return;
                                    }

                                    GameObject go = Instantiate(groupMemberPanel, membersParent);
                                    // The name shown is the local contact name for the member's
                                    // phone, if there is one. Otherwise it is the display name, or
                                    // the phone number when the display name is empty.
                                    if (ApplicationController.GetInstance().contactsDictionary.ContainsKey(member.Phone))
                                    {
                                        go.GetComponent<ContactGroupListDataController>().contactName.text = ApplicationController.GetInstance().contactsDictionary[member.Phone];
                                    }
                                    else {
                                        if (string.IsNullOrEmpty(member.Displayname))
                                        {
                                            go.GetComponent<ContactGroupListDataController>().contactName.text = member.Phone;
                                        }
                                        else
                                        {
                                            go.GetComponent<ContactGroupListDataController>().contactName.text = member.Displayname;
                                        }
                                    }

                                    // The second text line shows the localized "last_played" label
                                    // followed by the last_login value, formatted as a
                                    // culture-specific short date ("d").
                                    if (member.Has("last_login"))
                                    {
                                        System.DateTime update = System.DateTime.Parse(member.GetString("last_login"));
                                        // The language code "zh" is formatted with the zh-CN
                                        // culture; every other code is passed to CultureInfo
                                        // unchanged.
                                        if (LocalizationManager.CurrentLanguageCode.Equals("zh"))
                                        {
                                            go.GetComponent<ContactGroupListDataController>().phone.text = LocalizationManager.GetTranslation("last_played") + (update.ToString("d", new CultureInfo("zh-CN")));
                                        }
                                        else
                                        {
                                            go.GetComponent<ContactGroupListDataController>().phone.text = LocalizationManager.GetTranslation("last_played") + (update.ToString("d", new CultureInfo(LocalizationManager.CurrentLanguageCode)));
                                        }
                                    }

                                    go.SetActive(true);

                                    groupMembers.Add(go);

                                });

                                // This runs right away, not in the refresh callback, so the list
                                // holds every listed member before CreateGroupBucket runs.
                                listOfKiiUsers.Add(member);

                            }

                            // Called once after the loop, possibly before any member refresh has
                            // finished.
                            CreateGroupBucket();
                        }


                    });

                }


            }
        }
    }



    /// <summary>
    /// Keeps one record per group in the shared "groups" bucket, with the group's name, ID and
    /// member user IDs taken from groupName, groupID and listOfKiiUsers.
    /// </summary>
    private void CreateGroupBucket()
    {
        Debug.Log("Creating Group Bucket");
        Debug.Log("Group id: " + groupID);


        KiiQuery query = new KiiQuery(KiiClause.Equals("group_id", groupID));
        Kii.Bucket("groups").Query(query, delegate (KiiQueryResult<KiiObject> result, Exception e1) {
            if (e1 != null)
            {
                Debug.Log(e1.Message);
                return;
            }
            // No record matches groupID yet, so a new one is created.
            if (result.Count == 0)
            {
                
                KiiObject obj1 = Kii.Bucket("groups").NewKiiObject();

                var members = new JsonOrg.JsonArray();

                for (int i = 0; i < listOfKiiUsers.Count; i++)
                {
                    members.Put(listOfKiiUsers[i].ID);
                }

                obj1["group_name"] = this.groupName;
                obj1["group_id"] = this.groupID;
                obj1["members"] = members;

                obj1.Save(delegate (KiiObject savedObj, Exception e2) {
                });
            }else
            {

                // A record already exists. Only the first match is overwritten, with the whole
                // current member list.
                var members = new JsonOrg.JsonArray();

                for (int i = 0; i < listOfKiiUsers.Count; i++)
                {
                    members.Put(listOfKiiUsers[i].ID);
                }

                result[0]["group_name"] = this.groupName;
                result[0]["group_id"] = this.groupID;
                result[0]["members"] = members;

                result[0].Save(delegate (KiiObject savedObj, Exception e2) {
                });
            }
        });
    }


    /// <summary>
    /// Leaves the current group: it stops the "notifications" topic subscription, removes the
    /// current user through KiiHelper, and destroys the chat's entry for this group.
    /// </summary>
    public void SalirGrupo()
    {
        KiiGroup group = KiiGroup.GroupWithID(ApplicationController.GetInstance().currentFriend.Substring(6));

        KiiHelper.UnsubscribeFromGroupTopic("notifications", group);
        KiiHelper.RemoveMemberFromGroup(group, KiiUser.CurrentUser);

        Destroy(ApplicationController.GetInstance().chat.currentFriend.gameObject);
    }


    /// <summary>
    /// Handles KiiHelper.OnMemberRemovedFromGroup. It deletes the group's entry from the current
    /// user's own "groups_&lt;userID&gt;" bucket and then returns to the chat list.
    /// </summary>
    private void MemberRemoved(KiiGroup group)
    {

        KiiQuery query = new KiiQuery(KiiClause.Equals("group_id", group.ID));

        // With ascending last_update order, result[0] is the match with the lowest last_update;
        // only that one is deleted.
        query.SortByAsc("last_update");

        Kii.Bucket("groups" + "_" + KiiUser.CurrentUser.ID).Query(query, delegate (KiiQueryResult<KiiObject> result, Exception e) {
            if (e != null)
            {
                Debug.Log(e.Message);
                // 何らかのエラーが起こった
            }
            else
            {
                if (result.Count != 0)
                {

                    result[0].Delete(delegate (KiiObject deletedObj, Exception e2) {
                        if (e2 != null)
                        {
                            Debug.Log("error saving " + e2.Message);

                        }
                        else
                        {
                            // Navigation happens only after the delete succeeds; if the query
                            // finds nothing, the view stays where it is.
                            ApplicationController.GetInstance().navigationController.GoTo("CHAT_LISTS_VIEW");

                            Debug.Log("deleted ");
                        }
                    });

                }
            }
        });
    }

    public void UploadImage()
    {
        NativeToolkit.PickImage();
    }

    /// <summary>
    /// Handles the NativeToolkit image-picked event. The image is shrunk if needed and uploaded as
    /// the body of the first object in the group's "info" bucket.
    /// </summary>
    private void ImagePicked(Texture2D texture, string path)
    {
        KiiGroup group = KiiGroup.GroupWithID(ApplicationController.GetInstance().currentFriend.Substring(6));
        group.Refresh(delegate (KiiGroup refreshedGroup, Exception e) {

        KiiQuery query = new KiiQuery();

        // An empty KiiQuery matches every object in the bucket. Nothing is uploaded if the bucket
        // is empty.
        group.Bucket("info").Query(query, delegate (KiiQueryResult<KiiObject> result, Exception e2) {

            if (e2 != null)
            {
                Debug.Log(e2.Message);
                return;
            }

            if (result.Count > 0)
            {

                int groupImageWidth = texture.width;
                int groupImageHeight = texture.height;

                // Height is capped at 720 and width is scaled by the same ratio in integer math.
                // For example, 1080x1920 becomes 1080*720/1920 = 405 wide by 720 high; images 720
                // or less high keep their size.
                if (texture.height > 720)
                {

                    groupImageWidth = texture.width * 720 / texture.height;
                    groupImageHeight = 720;

                }

                TextureScale.Bilinear(texture, groupImageWidth, groupImageHeight);
                Stream body1 = new MemoryStream(texture.EncodeToJPG());
                result[0].UploadBody("image/jpg", body1, delegate (KiiObject uploadedObj, Exception e3) {
                }, delegate (KiiObject uploadingObj, float progress) {
                });
            }
            });
        });
    }

    /// <summary>
    /// Opens the contact picker, destroying panels from any earlier opening before building the
    /// list again.
    /// </summary>
    public void ShowAddNewContactPanel()
    {
        contactListPanel.SetActive(true);

        foreach (GameObject go in listOfContacts)
        {
            Destroy(go);
        }

        AddContacts();
    }


    /// <summary>
    /// Makes a panel for each known contact whose Kii ID does not belong to a user in
    /// listOfKiiUsers, so existing members are not offered again.
    /// </summary>
    private void AddContacts()
    {

        foreach (ContactData data in ApplicationController.GetInstance().contactController.contactList)
        {
            bool shouldAdd = true;

            foreach (KiiUser user in listOfKiiUsers)
            {
                if (user.ID.Equals(data.contactKiiID))
                {
                    shouldAdd = false;
                }
            }

            if (shouldAdd)
            {
                GameObject go = Instantiate(contactPanel, contactPanelParent);
                ContactGroupListDataController controller = go.GetComponent<ContactGroupListDataController>();
                controller.contactName.text = data.contactName;
                controller.phone.text = data.contactPhone;
                // The Kii ID is kept in the panel's id text; AddContactToGroup reads it back from
                // there.
                controller.id.text = data.contactKiiID;
                go.SetActive(true);

                listOfContacts.Add(go);
            }

        }
    }

    /// <summary>
    /// Adds the chosen contact to the group and saves it. After a successful save it writes a group
    /// entry into the contact's "groups_&lt;id&gt;" bucket and reloads the member list.
    /// </summary>
    public void AddContactToGroup(ContactGroupListDataController contact)
    {
        KiiGroup group = KiiGroup.GroupWithID(ApplicationController.GetInstance().currentFriend.Substring(6));
        group.Refresh(delegate (KiiGroup refreshedGroup, Exception e) {

        if (e != null)
        {
            Debug.Log(e.Message);
            return;
        }

        refreshedGroup.AddUser(KiiUser.UserWithID(contact.id.text));

        // The picker closes as soon as the user is added, before the save result is known.
        CloseContactsPanel();

        refreshedGroup.Save(delegate (KiiGroup savedGroup, Exception e1) {

            if (e1 != null)
            {
                Debug.Log(e1.Message);
                return;
            }

            Debug.Log("METEOG " + contact.id.text);

            //Create Group Bucket

            KiiObject obj1 = Kii.Bucket("groups" + "_" + contact.id.text).NewKiiObject();

            // The last-message fields start empty, and group_uri stores the group's URI as a
            // string.
            obj1["group_id"] = refreshedGroup.ID;
            obj1["group_name"] = refreshedGroup.Name;
            obj1["user_id"] = string.Empty;
            obj1["last_update"] = string.Empty;
            obj1["last_message"] = string.Empty;
            obj1["group_uri"] = refreshedGroup.Uri.ToString();

            obj1.Save(delegate (KiiObject savedObj, Exception e2) {
                if (e2 != null)
                {
                    Debug.LogError("error saving " + group.Name + " : " + e2.Message);
                }
                else
                {
                    Debug.Log("saved " + savedObj.GetString("group_name"));
                }
            });

            // Reload runs without waiting for the entry save above. It lists the members again,
            // now with the new user, and rewrites the shared group record.
            Reload();
        });
        });
    }

    public void CloseContactsPanel()
    {
        contactListPanel.SetActive(false);
    }
}
