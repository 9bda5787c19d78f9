/*
 * Drives the groups screen: it lists the current user's groups with their league and last-played
 * date, lists the user's recent group bets with live countdowns, and lets the user pick contacts
 * and create a new group. The work is asynchronous. OnEnable subscribes to KiiHelper events and
 * fires the group and bet queries, and the answers arrive in GroupListed and ObjectRetrieved,
 * which build rows from prefabs. Creating a group runs CreateGroup, then KiiHelper.CreateGroup,
 * then GroupCreated, which writes the group's records and opens the chat. Each kind of row is
 * tracked in its own list so it can be destroyed before a rebuild.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using KiiCorp.Cloud.Storage;
using UnityEngine;
using UnityEngine.UI;
using JsonOrg;
using I2.Loc;
using System.Globalization;

public class GamesViewGroupController : GenericViewController {
    public InputField titleInput;
    public Button newGroupButton;
    public Button doGroup;
    public GameObject alertViewPanel;

    public Transform contactPanelParent;
    public GameObject contactListPanel;
    public GameObject contactPanel;
    /// <summary>
    /// Contact rows built by AddContacts and FindUser; ShowContactPannel destroys them before
    /// rebuilding.
    /// </summary>
    private List<GameObject> listOfContacts = new List<GameObject>();
    /// <summary>
    /// Kii user IDs picked for the new group, toggled by AddContactToGroup. An ID appears at most
    /// once because a second tap removes it. The list is cleared when the contact panel closes.
    /// </summary>
    private List<string> groupUsers = new List<string>();
    public Transform groupsPanelParent;
    public GameObject groupListPanel;
    public GameObject groupsPanel;
    /// <summary>
    /// Group rows made by GroupListed; OnEnable destroys them before listing groups again.
    /// </summary>
    private List<GameObject> listOfGames = new List<GameObject>();

    public GameObject betComponentPrefab;
    public Transform betComponentParent;
    /// <summary>
    /// Bet rows, destroyed before every reload. A row may already be destroyed when its refresh
    /// callback runs, which CreateObject checks.
    /// </summary>
    private List<GameObject> betComponents = new List<GameObject>();

    public GameObject gamesPanel;

    private void Awake() {
        Initialize();

        viewName = "GROUP_LISTS_VIEW";
        viewType = ViewTypes.CONTENT_PANEL;
    }

    private void OnEnable() {
        // Handlers are added here and removed in OnDisable, so each enable adds one subscription
        // and a hidden view gets no callbacks.
        KiiHelper.OnUserGroupsListed += GroupListed;
        KiiHelper.OnGroupCreated += GroupCreated;
        KiiHelper.OnObjectRetrievedFromAppBucket += ObjectRetrieved;

        if (applicationController.userLogged) {
            // Old group rows go before the new list is requested, because GroupListed only adds
            // rows.
            foreach (GameObject go in listOfGames) {
                Destroy(go);
            }
            KiiHelper.ListGroupsFromUser();

            // The tutorial alert appears only once, because the key is stored right after it is
            // shown.
            if (!PlayerPrefs.HasKey("group_tutorial")) {
                ApplicationController.GetInstance().alertViewController.SetDescription(LocalizationManager.GetTranslation("group_tutorial"));
                ApplicationController.GetInstance().alertViewController.SetButton1(LocalizationManager.GetTranslation("ok"), () => {
                    ApplicationController.GetInstance().alertViewController.Hide();
                });
                ApplicationController.GetInstance().alertViewController.Show();
                PlayerPrefs.SetInt("group_tutorial", 1);
            }

            // Bets load alongside the groups, and their rows arrive through ObjectRetrieved.
            ListGroupBets();
        }
    }

    private void OnDisable() {
        KiiHelper.OnUserGroupsListed -= GroupListed;
        KiiHelper.OnGroupCreated -= GroupCreated;
        KiiHelper.OnObjectRetrievedFromAppBucket -= ObjectRetrieved;
    }

    //------------------- CHAT -------------------
    private void GroupCreated(KiiGroup group) {
        // Runs after KiiHelper reports a new group. The group is refreshed and its members listed
        // before anything is written, because both the per-member records and the shared record
        // need the member IDs. A failure in these two steps, or in saving the shared record, only
        // hides the loading alert that CreateGroup showed, so no chat is opened.
        group.Refresh((refreshedGroup, e) => {
            if (e != null) {
                applicationController.alertViewController.Hide();
                return;
            }
            refreshedGroup.ListMembers((members, e1) => {
                if (e1 != null) {
                    applicationController.alertViewController.Hide();
                    return;
                }

                List<KiiUser> membersOfTheGroup = new List<KiiUser>();

                foreach (KiiUser member in members) {
                    membersOfTheGroup.Add(member);

                    // Each member gets an entry in a bucket named after their ID; for example,
                    // member ID abc writes to groups_abc. The chat fields start empty. These saves
                    // are not awaited, and a failure is only logged and does not stop the rest.
                    KiiObject newObj = Kii.Bucket("groups_" + member.ID).NewKiiObject();
                    newObj["group_id"] = group.ID;
                    newObj["group_name"] = group.Name;
                    newObj["user_id"] = string.Empty;
                    newObj["last_update"] = string.Empty;
                    newObj["last_message"] = string.Empty;
                    newObj["group_uri"] = group.Uri.ToString();
                    newObj.Save((savedObj, e2) => {
                        if (e2 != null) {
                            Debug.LogError("error saving " + group.Name + " : " + e2.Message);
                            return;
                        }
                        Debug.Log("saved " + savedObj.GetString("group_name"));
                    });
                }

                // One shared record in the groups bucket lists every member ID as a JSON array, in
                // the order ListMembers returned them.
                KiiObject groupObj = Kii.Bucket("groups").NewKiiObject();

                JsonArray array = new JsonArray();
                for (int i = 0; i < membersOfTheGroup.Count; i++) {
                    array.Put(membersOfTheGroup[i].ID);
                }

                groupObj["group_name"] = refreshedGroup.Name;
                groupObj["group_id"] = refreshedGroup.ID;
                groupObj["members"] = array;

                groupObj.Save((savedObj, e3) => {
                    if (e3 != null) {
                        applicationController.alertViewController.Hide();
                        return;
                    }

                    // After the shared record is saved, an info object holding the name is created
                    // in the group's own bucket; CalculateLeagueAndDate later reads total_points
                    // and last_played from that bucket.
                    KiiHelper.CreateObjectInGroupBucket("info", refreshedGroup, new string[] { "group_name" }, new object[] { refreshedGroup.Name });

                    // Marks the group, prefixed with group:, as the active conversation and adds
                    // it to the chat list before the chat view opens.
                    ApplicationController.GetInstance().currentFriend = "group:" + refreshedGroup.ID;

                    applicationController.chat.showMenu = true;
                    applicationController.chatList.AddChatToList(refreshedGroup.Name, refreshedGroup.ID);

                    navigationController.GoTo("CHAT_VIEW");

                    
                    applicationController.alertViewController.Hide();
                    return;
                });
            });
        });
    }

    //------------------- GROUPS -------------------
    private void ListGroupBets() {
        // Rows are destroyed before the query so stale ones vanish at once; ObjectRetrieved clears
        // them again when the answer comes.
        foreach (GameObject bet in betComponents) {
            Destroy(bet);
        }

        if (ApplicationController.GetInstance().userLogged) {
            // Matches only the current user's bets that carry a string group_uri field, newest
            // first, at most 20. Results come back through OnObjectRetrievedFromAppBucket, not as
            // a return value.
            KiiClause clauses = KiiClause.And(KiiClause.Equals("user", KiiUser.CurrentUser.ID), KiiClause.HasField("group_uri", FieldType.STRING));
            KiiQuery query = new KiiQuery(clauses);
            query.SortByDesc("_created");
            query.Limit = 20;
            KiiHelper.RetrieveObjectsFromAppBucket(query, "Bets");
        }
    }

    /// <summary>
    /// Each component starts inactive and is shown only after its refresh callback fills it, so
    /// half-filled rows are never visible. Each answer replaces the rows of an earlier one (two
    /// countdowns may end together), and a row is tracked at once, so a reload meanwhile removes it.
    /// </summary>
    private void ObjectRetrieved(KiiQueryResult<KiiObject> bets, string bucketName) {
        foreach (GameObject go in betComponents) {
            Destroy(go);
        }
        // Rows are created in the order of the query result, newest bet first.
        foreach (KiiObject bet in bets) {
            GameObject go = Instantiate(betComponentPrefab, betComponentParent);
            go.SetActive(false);
            betComponents.Add(go);
            CreateObject(go, bet);
        }
    }

    /// <summary>
    /// The bet is refreshed from the server before its fields are read, and the row stays hidden
    /// until this callback has filled it.
    /// </summary>
    private void CreateObject(GameObject betComponent, KiiObject obj) {
        obj.Refresh((refreshedObj, e) => {
            if (betComponent == null) {
                // A reload removed this row while it was being refreshed.
                return;
            }
            betComponent.GetComponent<PlayedGameComponentController>().betMinTemperature.text = refreshedObj.GetString("min_temperature");
            betComponent.GetComponent<PlayedGameComponentController>().betMaxTemperature.text = refreshedObj.GetString("max_temperature");
            betComponent.GetComponent<PlayedGameComponentController>().id.text = refreshedObj.Uri.ToString();
            betComponent.GetComponent<PlayedGameComponentController>().latitude.text = refreshedObj.GetString("latitude");
            betComponent.GetComponent<PlayedGameComponentController>().longitude.text = refreshedObj.GetString("longitude");
            // The resolved and group fields are set only when present; otherwise the prefab's
            // values stay.
            if (refreshedObj.Has("resolved")) {
                betComponent.GetComponent<PlayedGameComponentController>().resolved = refreshedObj.GetBoolean("resolved");
            } 
            if (refreshedObj.Has("group_name")) {
                betComponent.GetComponent<PlayedGameComponentController>().groupName.text = refreshedObj.GetString("group_name");
                betComponent.GetComponent<PlayedGameComponentController>().groupUri.text = refreshedObj.GetString("group_uri");
            }

            // The precipitation flag picks the rain-on or rain-off texture and is also kept as a
            // bool on the row.
            if (refreshedObj.GetBoolean("precipitations")) {
                betComponent.GetComponent<PlayedGameComponentController>().betPrecipitation.texture = ApplicationController.GetInstance().rainOn;
                betComponent.GetComponent<PlayedGameComponentController>().currentPrecipitationBool = true;
            } else {
                betComponent.GetComponent<PlayedGameComponentController>().betPrecipitation.texture = ApplicationController.GetInstance().rainOff;
                betComponent.GetComponent<PlayedGameComponentController>().currentPrecipitationBool = false;
            }

            betComponent.GetComponent<PlayedGameComponentController>().betTickets.text = refreshedObj.GetString("ticket_number");
            betComponent.GetComponent<PlayedGameComponentController>().betPoints.text = refreshedObj.GetString("points");
            if (refreshedObj.Has("status")) {
                // A status containing won, in any case, shows the won text with %number% replaced
                // by the status's first character; for example, a status of 2 won shows 2. Any
                // other status shows expired, and no status means the bet is still being played.
                if (refreshedObj.GetString("status").ToLower().Contains("won")) {
                    betComponent.GetComponent<PlayedGameComponentController>().playingStatusAndPoints.text = LocalizationManager.GetTranslation("won").Replace("%number%", refreshedObj.GetString("status").Substring(0, 1));
                } else {
                    betComponent.GetComponent<PlayedGameComponentController>().playingStatusAndPoints.text = LocalizationManager.GetTranslation("expired");
                }
            } else {
                betComponent.GetComponent<PlayedGameComponentController>().playingStatusAndPoints.text = LocalizationManager.GetTranslation("playing");
            }

            // Bets with new_date get a localized date, a deadline and either a countdown or a
            // final state. Bets without it show location plus the first ten characters of date.
            if (refreshedObj.Has("new_date")) {
                betComponent.GetComponent<PlayedGameComponentController>().date.text = refreshedObj.GetString("new_date");

                string location = refreshedObj.GetString("location");
                // Only the part before the first comma is kept, so "City, Region" becomes "City".
                if (location.Contains(",")) {
                    location = location.Substring(0, location.IndexOf(","));
                }
                DateTime parsedDateTime = DateTime.Parse(refreshedObj.GetString("new_date"));
                // The language code is used directly as a culture name, except zh, which is mapped
                // to zh-CN; the d pattern gives that culture's short date.
                if (LocalizationManager.CurrentLanguageCode.Equals("zh")) {
                    betComponent.GetComponent<PlayedGameComponentController>().locationAndDate.text = location + ", " + parsedDateTime.ToString("d", new CultureInfo("zh-CN"));
                } else {
                    betComponent.GetComponent<PlayedGameComponentController>().locationAndDate.text = location + ", " + parsedDateTime.ToString("d", new CultureInfo(LocalizationManager.CurrentLanguageCode));
                }

                // The deadline is the last second of the bet's day, moved earlier by time_diff
                // hours when that field exists. For example, new_date at 00:00 with time_diff 3
                // gives 23:59:59 minus 3 hours, which is 20:59:59.
                DateTime limitDateTime;
                if (refreshedObj.Has("time_diff")) {
                    DateTime newDateTime = DateTime.Parse(refreshedObj.GetString("new_date"));
                    DateTime endOfDay = newDateTime.Add(new TimeSpan(23, 59, 59));
                    limitDateTime = endOfDay.Subtract(new TimeSpan(refreshedObj.GetInt("time_diff"), 0, 0));
                } else {
                    DateTime newDateTime = DateTime.Parse(refreshedObj.GetString("new_date"));
                    limitDateTime = newDateTime.Add(new TimeSpan(23, 59, 59));
                }

                // The current time minus ApplicationController's timeOffset is compared with the
                // deadline. While the deadline is ahead, the gap is counted down each second and
                // the row is marked not finished; for example, a deadline of 20:59:59 and an
                // adjusted now of 20:00:00 give 59m 59s.
                if (limitDateTime > DateTime.Now.Subtract(ApplicationController.GetInstance().timeOffset)) {
                    TimeSpan remainingTime = limitDateTime.Subtract(DateTime.Now.Subtract(ApplicationController.GetInstance().timeOffset));
                    StartCoroutine(SubstractRemainingTime(betComponent.GetComponent<PlayedGameComponentController>().remainingTime, remainingTime));
                    betComponent.GetComponent<PlayedGameComponentController>().finished = false;
                } else {
                    // Past the deadline, a resolved field means results exist: a won status shows
                    // the result object, and any other status shows the expired text. A bet
                    // without resolved is only marked finished.
                    if (refreshedObj.Has("resolved")) {
                        betComponent.GetComponent<PlayedGameComponentController>().remainingTime.text = string.Empty;

                        if (refreshedObj.GetString("status").ToLower().Contains("won")) {
                            betComponent.GetComponent<PlayedGameComponentController>().resultObject.SetActive(true);
                        } else {
                            betComponent.GetComponent<PlayedGameComponentController>().remainingTime.text = LocalizationManager.GetTranslation("expired");
                        }

                        // Final values are shown only when final_min_temp exists. A final_rain of
                        // 0 means rain-off and any other value rain-on; without finals the rain-on
                        // texture is set.
                        if (refreshedObj.Has("final_min_temp")) {
                            betComponent.GetComponent<PlayedGameComponentController>().finalMaxTemperature.text = refreshedObj.GetInt("final_max_temp").ToString();
                            betComponent.GetComponent<PlayedGameComponentController>().finalMinTemperature.text = refreshedObj.GetInt("final_min_temp").ToString();
                            betComponent.GetComponent<PlayedGameComponentController>().finalPrecipitationQuestion.text = string.Empty;
                            if (refreshedObj.GetInt("final_rain") == 0) {
                                betComponent.GetComponent<PlayedGameComponentController>().finalPrecipitation.texture = ApplicationController.GetInstance().rainOff;
                            } else {
                                betComponent.GetComponent<PlayedGameComponentController>().finalPrecipitation.texture = ApplicationController.GetInstance().rainOn;
                            }
                        } else {
                            betComponent.GetComponent<PlayedGameComponentController>().finalPrecipitation.texture = ApplicationController.GetInstance().rainOn;
                        }
                    } else {
                        betComponent.GetComponent<PlayedGameComponentController>().remainingTime.text = LocalizationManager.GetTranslation("finished");
                        betComponent.GetComponent<PlayedGameComponentController>().finished = true;
                    }
                }
            } else {
                betComponent.GetComponent<PlayedGameComponentController>().locationAndDate.text = refreshedObj.GetString("location") + ", " + refreshedObj.GetString("date").Substring(0, 10);
            }

            // The row is shown only now, after every field above has been set.
            betComponent.SetActive(true);
        });
    }

    /// <summary>
    /// Shows the time as days, hours, minutes and seconds, waits one second, then removes a second,
    /// so the text steps down once per second. Once the text reads zero and one more second passes,
    /// the bet list is reloaded and the loop stops; for example, 2 s shows 02, 01 and 00, then
    /// reloads. Unity stops the coroutine if this view's GameObject is deactivated, as GoToGame
    /// does.
    /// </summary>
    private IEnumerator SubstractRemainingTime(Text remainingTimeComponent, TimeSpan remainingTime) {
        
        while (true) {
            remainingTimeComponent.text = string.Format("{0:00}d {1:00}h {2:00}m {3:00}s", remainingTime.Days, remainingTime.Hours, remainingTime.Minutes, remainingTime.Seconds);
            yield return new WaitForSeconds(1);

            if (remainingTime.Days == 0 && remainingTime.Hours == 0 && remainingTime.Minutes == 0 && remainingTime.Seconds == 0) {
                ListGroupBets();
                break;
            } else {
                remainingTime = remainingTime.Subtract(new TimeSpan(0, 0, 1));
            }
        }
    }

    /// <summary>
    /// Opens the contact picker and rebuilds its rows from the app's stored contact list.
    /// </summary>
    public void ShowContactPannel() {
        contactListPanel.SetActive(true);

        foreach (GameObject go in listOfContacts) {
            Destroy(go);
        }

        AddContacts();
    }

    /// <summary>
    /// Hands the chosen group row to the games panel, shows that panel and hides this view, which
    /// also runs OnDisable and drops the event handlers.
    /// </summary>
    public void GoToGame(GroupGameController group) {
        GamesGroupViewController comp = gamesPanel.GetComponent<GamesGroupViewController>();
        comp.setGroup(group);
        gamesPanel.SetActive(true);
        gameObject.SetActive(false);
    }

    private void onFailed(string error) {
        Debug.Log(error);
    }

    private void onDone() {
        StartCoroutine(CoroutineFindUser());
    }

    /// <summary>
    /// Looks up only contacts with at least one phone number and waits 0.1 s before each, so
    /// lookups are spread over time instead of all firing in one frame.
    /// </summary>
    private IEnumerator CoroutineFindUser() {
        foreach (Contact contact in Contacts.ContactsList) {
            if (contact.Phones.Count > 0) {
                yield return new WaitForSeconds(0.1f);
                FindUser(contact);
            }
        }
        yield return new WaitForSeconds(0.1f);
    }

    private void FindUser(Contact contact) {
        // Only the first phone is used. Spaces are stripped, and a number without + gets the
        // user's stored phone_code, or else a fixed default prefix, in front; for example, 600 111
        // 222 becomes phone_code followed by 600111222.
        string number = contact.Phones[0].Number.Replace(" ", string.Empty);
        if (!number.Contains("+")) {
            if (KiiUser.CurrentUser.Has("phone_code")) {
                number = KiiUser.CurrentUser.GetString("phone_code") + number;
            } else {
                number = "+34" + number;
            }
        }
        KiiUser.FindUserByPhone(number, (foundUser, e) => {
            if (e != null) {
                Debug.Log("METEO error for: " + number);
                return;
            }

            // A match on the user's own account is skipped. Each other match adds a row showing
            // the contact's name, the space-stripped number without any added prefix, and the
            // found Kii ID.
            if (!foundUser.ID.Equals(KiiUser.CurrentUser.ID)) {
                GameObject newObject = Instantiate(contactPanel, contactPanelParent);
                ContactGroupListDataController dataController = newObject.GetComponent<ContactGroupListDataController>();
                dataController.contactName.text = contact.Name;
                dataController.phone.text = contact.Phones[0].Number.Replace(" ", string.Empty);
                dataController.id.text = foundUser.ID;

                newObject.SetActive(true);
                listOfContacts.Add(newObject);
            }
        });
    }

    /// <summary>
    /// Rows come from the contact controller's list, which already holds each contact's Kii ID, so
    /// no phone lookup is done here.
    /// </summary>
    private void AddContacts() {
        foreach (ContactData data in applicationController.contactController.contactList) {
            GameObject newObject = Instantiate(contactPanel, contactPanelParent);
            ContactGroupListDataController dataController = newObject.GetComponent<ContactGroupListDataController>();
            dataController.contactName.text = data.contactName;
            dataController.phone.text = data.contactPhone;
            dataController.id.text = data.contactKiiID;

            newObject.SetActive(true);
            listOfContacts.Add(newObject);
        }
    }

    /// <summary>
    /// Closing clears the title and the selection, so the next group starts empty, and returns to
    /// the chat list; CreateGroup also calls this.
    /// </summary>
    public void CloseContactPannel() {
        contactListPanel.SetActive(false);

        titleInput.text = string.Empty;
        CleanGroupUsers();

        navigationController.GoTo("CHAT_LISTS_VIEW");
    }

    /// <summary>
    /// Toggles a contact's ID in the selection and swaps the button label: + means not selected and
    /// - means selected. The ID text is the key, so two rows with the same ID share one state.
    /// </summary>
    public void AddContactToGroup(ContactGroupListDataController contact) {
        if (groupUsers.Contains(contact.id.text)) {
            groupUsers.Remove(contact.id.text);
            Debug.Log("METEOG " + contact.id.text);
            contact.addButon.GetComponentInChildren<Text>().text = "+";
        } else {
            groupUsers.Add(contact.id.text);
            Debug.Log("METEOG " + contact.id.text);
            contact.addButon.GetComponentInChildren<Text>().text = "-";
        }
    }

    /// <summary>
    /// Needs at least one picked contact and a non-empty title; otherwise it shows an alert and
    /// keeps the panel open. On success the panel closes at once, while the loading alert stays
    /// until GroupCreated hides it.
    /// </summary>
    public void CreateGroup() {
        if (groupUsers.Count == 0) {
            ApplicationController.GetInstance().alertViewController.SetDescription(LocalizationManager.GetTranslation("theres_no_contact_selected"));
            ApplicationController.GetInstance().alertViewController.SetButton1(LocalizationManager.GetTranslation("ok"), () => {
               ApplicationController.GetInstance().alertViewController.Hide(); 
            });
            ApplicationController.GetInstance().alertViewController.Show();
        } else if (string.IsNullOrEmpty(titleInput.text)) {
            ApplicationController.GetInstance().alertViewController.SetDescription(LocalizationManager.GetTranslation("theres_no_group_name"));
            ApplicationController.GetInstance().alertViewController.SetButton1(LocalizationManager.GetTranslation("ok"), () => {
               ApplicationController.GetInstance().alertViewController.Hide(); 
            });
            ApplicationController.GetInstance().alertViewController.Show();
        } else {
            List<KiiUser> users = new List<KiiUser>();
            foreach (string id in groupUsers) {
                users.Add(KiiUser.UserWithID(id));
            }

            applicationController.alertViewController.SetDescription(LocalizationManager.GetTranslation("loading"));
            applicationController.alertViewController.Show();

            // GroupListed filters on this Group: prefix and strips it with Substring(6); for the
            // title Friends the name is Group:Friends and the row shows Friends.
            KiiHelper.CreateGroup("Group:" + titleInput.text, users);
            Debug.Log("METEOG Grupo Creado");

            CloseContactPannel();
        }
    }

    private void CleanGroupUsers() {
        groupUsers.Clear();
    }

    /// <summary>
    /// Builds a row for each group whose name contains Group anywhere. Substring(6) drops the first
    /// six characters, which is the length of the Group: prefix that CreateGroup adds.
    /// </summary>
    private void GroupListed(IList<KiiGroup> groups) {
        foreach (KiiGroup group in groups) {
            if (group.Name.Contains("Group")) {
                GameObject newObject = Instantiate(groupsPanel, groupsPanelParent);
                GroupGameController dataController = newObject.GetComponent<GroupGameController>();
                dataController.groupName.text = group.Name.Substring(6);
                CalculateLeagueAndDate(dataController.league, dataController.lastPlayed, group);
                dataController.groupId.text = group.Uri.ToString();

                newObject.SetActive(true);
                listOfGames.Add(newObject);
            }
        }
    }

    /// <summary>
    /// Shows league - and an empty date at once, then fills both when the group's info bucket
    /// answers; on a query error the placeholders stay.
    /// </summary>
    private void CalculateLeagueAndDate(Text league, Text date, KiiGroup group) {
        league.text = LocalizationManager.GetTranslation("league").Replace("%number%", "-");
        date.text = string.Empty;
        KiiQuery query = new KiiQuery();
        group.Bucket("info").Query(query, (result, e) => {
            if (e != null) {
                return;
            }

            // Only the first "info" object is read, and an empty result would throw. The league is
            // round(1 + √p/10). For example, 400 points gives 1 + 20/10 = 3, and 0 points league 1.
            if (result[0].Has("total_points")) { 
                league.text = LocalizationManager.GetTranslation("league").Replace("%number%", Mathf.RoundToInt(1+Mathf.Sqrt(result[0].GetInt("total_points"))/10).ToString());
            } else {
                league.text = LocalizationManager.GetTranslation("league").Replace("%number%", "1");
            }

            // last_played uses the same culture rule as the bet dates, with zh mapped to zh-CN.
            if (result[0].Has("last_played")) {
                DateTime parsedDateTime = DateTime.Parse(result[0].GetString("last_played"));
                if (LocalizationManager.CurrentLanguageCode.Equals("zh")) {
                    date.text = parsedDateTime.ToString("d", new CultureInfo("zh-CN"));
                } else {
                    date.text = parsedDateTime.ToString("d", new CultureInfo(LocalizationManager.CurrentLanguageCode));
                }
            } else {
                date.text = string.Empty;
            }
        });
    }
}
