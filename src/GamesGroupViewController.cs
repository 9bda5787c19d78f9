/*
 * Shows a group's most recent bets as rows, keeps the group points label and the weekly jackpot
 * bookkeeping in step with Kii Cloud buckets, and lets the user invite phone contacts into the
 * group. Enabling the component subscribes ObjectRetrieved to KiiHelper's app-bucket results and
 * asks for the group's bets. Each result rebuilds the rows, fills each one in CreateObject, and
 * refreshes the group's members to create the shared "groups" record or update points. Every
 * filled row calls CheckSunday, which turns a due jackpot into a weekly bonus and hands off to
 * CheckUserPoints to credit the current user. The contact flow runs ShowAddNewContactPanel, then
 * FindUser for each contact, then AddContactToGroup for each pick, then UpdateGroup. The group
 * field must be set, through setGroup or the inspector, before the view is enabled, because almost
 * every call builds the group URI from its groupId text.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using KiiCorp.Cloud.Storage;
using UnityEngine.UI;
using System;
using I2.Loc;
using Time = UnityEngine.Time;
using System.Globalization;

public class GamesGroupViewController : MonoBehaviour
{
    public GameObject betComponentPrefab;
    public Transform betComponentParent;
    public GameObject actionCallText;
    public Transform contactPanelParent;
    public Transform membersParent;

    public GameObject contactListPanel;
    public GameObject groupMemberPanel;
    public GameObject contactPanel;
    /// <summary>
    /// Acts as a busy overlay: it is shown when the contact panel opens and hidden at the end of
    /// CoroutineFindUser.
    /// </summary>
    public GameObject alertViewPanel;
    public InputField groupName;
    public bool isGroup;
    public GroupGameController group;
    /// <summary>
    /// Assigned only in Refresh. AddPoints and the same-day branch of CheckDailyLogin write to it,
    /// so Refresh must have run before either of them.
    /// </summary>
    private Text pointsText;

    /// <summary>
    /// Contact rows created by FindUser. They are destroyed each time the add-contact panel opens
    /// again.
    /// </summary>
    private List<GameObject> listOfContacts = new List<GameObject>();
    /// <summary>
    /// User IDs picked in AddContactToGroup and waiting for UpdateGroup. CloseContactPannel clears
    /// them.
    /// </summary>
    private List<string> groupUsers = new List<string>();
    private List<GameObject> groupMembers = new List<GameObject>();
	private List<GameObject> betComponents = new List<GameObject>();
    /// <summary>
    /// Members are appended as each refresh completes in ObjectRetrieved. The list's count decides
    /// when CreateGroupBucket runs, and CreateGroupBucket writes their IDs.
    /// </summary>
    private List<KiiUser> kiiUserMemberList = new List<KiiUser>();
    private bool firstTime = true;

    // Start is called before the first frame update
    void Start()
    {
        firstTime = true;
    }

    private void OnEnable()
	{
		// Subscribing here and unsubscribing in OnDisable means bet results are handled only while
		// the view is active.
		KiiHelper.OnObjectRetrievedFromAppBucket += ObjectRetrieved;

        actionCallText.SetActive(false);
        foreach (GameObject bc in betComponents)
        {
            Destroy(bc);
        }

        foreach (GameObject bc in groupMembers)
        {
            Destroy(bc);
        }

        // Only a logged-in user triggers the query. The group points are zeroed first and rebuilt
        // by later callbacks.
        if (ApplicationController.GetInstance().userLogged)
        {
            ApplicationController.GetInstance().groupPoints = 0;
            // Bets are matched on the group's URI text, sorted newest first and capped at 20. The
            // answer arrives asynchronously in ObjectRetrieved.
            KiiQuery query = new KiiQuery(KiiClause.Equals("group_uri", group.groupId.text));
            query.SortByDesc("_created");
            query.Limit = 20;
            KiiHelper.RetrieveObjectsFromAppBucket(query, "Bets");
        }
    }
	
	void OnDisable()
	{
		KiiHelper.OnObjectRetrievedFromAppBucket -= ObjectRetrieved;
	}

    public void Refresh()
    {
        actionCallText.SetActive(false);
        foreach (GameObject bc in betComponents)
        {
            Destroy(bc);
        }
        if (ApplicationController.GetInstance().userLogged)
        {
            // Caches the points label found by name in the scene. AddPoints and CheckDailyLogin
            // depend on this assignment.
            pointsText = GameObject.Find("PointsText").GetComponent<Text>();
            ApplicationController.GetInstance().groupPoints = 0;
            pointsText.text = "0p";
        }
    }

	/// <summary>
	/// bucketName is not checked, so any app-bucket result raised while this view is enabled is
	/// treated as this group's bets.
	/// </summary>
	private void ObjectRetrieved(KiiQueryResult<KiiObject> bets, string bucketName)
	{
        if (bets.Count < 1)
        {
            actionCallText.SetActive(true);
        } else
        {
            actionCallText.SetActive(false);
        }
        // Each answer replaces the rows of an earlier one; a row is tracked at once, so a reload
        // meanwhile removes it too.
        foreach (GameObject bc in betComponents)
        {
            Destroy(bc);
        }
		foreach (KiiObject obj in bets)
		{
			// Rows start hidden and are only shown by CreateObject after their bet refreshes, so a
			// half-filled row never appears.
			GameObject betComponent = Instantiate(betComponentPrefab, betComponentParent);
			betComponent.SetActive(false);
			betComponents.Add(betComponent);
			CreateObject(betComponent, obj);
		}
        // After the rows are queued, every group member is refreshed. Each completed refresh is
        // counted against the member total to pick the next step.
        KiiGroup.CreateByUri(new Uri(group.groupId.text)).ListMembers((members, e) =>
        {
            foreach (KiiUser user in members)
            {
                KiiUserCallback callBack = delegate (KiiUser userRefreshed, Exception e2)
                {
                    kiiUserMemberList.Add(userRefreshed);
                    // Starting from an empty list with 3 members, the first two callbacks call
                    // UpdatePoints and the third calls CreateGroupBucket. The refresh error e2 is
                    // not examined, so a failed refresh still counts.
                    if(kiiUserMemberList.Count == members.Count)
                    {
                        CreateGroupBucket();
                    } else
                    {
                        UpdatePoints();
                    }
                };
                user.Refresh(callBack);
            }
        });
        
	}

    /// <summary>
    /// Ensures the app-level "groups" bucket holds a record for this group, found by the group's
    /// ID. A record is written only when the query finds none. When a record already exists nothing
    /// else runs, so UpdatePoints is not reached from this path.
    /// </summary>
    private void CreateGroupBucket()
    {
        KiiQuery query = new KiiQuery(KiiClause.Equals("group_id", KiiGroup.CreateByUri(new Uri(group.groupId.text)).ID));
        Kii.Bucket("groups").Query(query, (result, e1) =>
        {
            if (result.Count == 0)
            {
                KiiObject obj = Kii.Bucket("groups").NewKiiObject();
                JsonOrg.JsonArray idList = new JsonOrg.JsonArray();
                for (int i = 0; i < kiiUserMemberList.Count; i++)
                {
                    idList.Put(kiiUserMemberList[i].ID);
                }
                // The stored name is the displayed name with a "Group:" prefix, so a group shown
                // as "Friends" is saved as "Group:Friends".
                obj["group_name"] = "Group:" + group.groupName.text;
                obj["group_id"] = KiiGroup.CreateByUri(new Uri(group.groupId.text)).ID;
                obj["members"] = idList;
                obj.Save((savedObj, e3) =>
                {
                    UpdatePoints();
                });
            }
        });
    }

    private void UpdatePoints()
    {
        KiiQuery query = new KiiQuery();
        Debug.Log(group.groupId.text);
        // An empty query returns every object in the group's "info" bucket, and only the first one
        // is read. The current user's points live under a field named after their user ID.
        KiiGroup.CreateByUri(new Uri(group.groupId.text)).Bucket("info").Query(query, (result, e3) =>
        {
            if (result.Count > 0)
            {
                if (result[0].Has(KiiUser.CurrentUser.ID))
                {
                    GameObject.Find("GroupPointsText").GetComponent<Text>().text = result[0].GetString(KiiUser.CurrentUser.ID) + "p";
                    // The points are read as a string and parsed to an int for groupPoints. When
                    // the user has no field, the label shows 0p and groupPoints keeps its earlier
                    // value.
                    ApplicationController.GetInstance().groupPoints = int.Parse(result[0].GetString(KiiUser.CurrentUser.ID));
                }
                else
                {
                    GameObject.Find("GroupPointsText").GetComponent<Text>().text = "0p";
                }
            }
        });
    }

    private void CreateObject(GameObject betComponent, KiiObject obj)
	{
		// Each bet is refreshed on its own, so rows can fill in any order. betComponent may
		// already be destroyed by a later reload when the callback runs.
		obj.Refresh((refreshedObj, e) =>
		{
            if (betComponent == null)
            {
                // A reload removed this row while it was being refreshed.
                return;
            }
            betComponent.GetComponent<PlayedGameComponentController>().betMinTemperature.text = refreshedObj.GetString("min_temperature");
            betComponent.GetComponent<PlayedGameComponentController>().betMaxTemperature.text = refreshedObj.GetString("max_temperature");
            // The row keeps the bet's full URI, so later actions on the row can address the same
            // object.
            betComponent.GetComponent<PlayedGameComponentController>().id.text = refreshedObj.Uri.ToString();
			betComponent.GetComponent<PlayedGameComponentController>().latitude.text = refreshedObj.GetString("latitude");
			betComponent.GetComponent<PlayedGameComponentController>().longitude.text = refreshedObj.GetString("longitude");
            if(refreshedObj.Has("resolved"))
            {
                betComponent.GetComponent<PlayedGameComponentController>().resolved = refreshedObj.GetBoolean("resolved");
            }
            if (refreshedObj.Has("group_name"))
            {
                betComponent.GetComponent<PlayedGameComponentController>().groupName.text = refreshedObj.GetString("group_name");
                betComponent.GetComponent<PlayedGameComponentController>().groupUri.text = refreshedObj.GetString("group_uri");


            }
            // precipitations picks both the rain icon and the boolean the row controller keeps.
            if (refreshedObj.GetBoolean("precipitations"))
			{
				betComponent.GetComponent<PlayedGameComponentController>().betPrecipitation.texture =
					ApplicationController.GetInstance().rainOn;
				betComponent.GetComponent<PlayedGameComponentController>().currentPrecipitationBool = true;
			}
			else
			{
				betComponent.GetComponent<PlayedGameComponentController>().betPrecipitation.texture =
					ApplicationController.GetInstance().rainOff;
				betComponent.GetComponent<PlayedGameComponentController>().currentPrecipitationBool = false;
			}

			betComponent.GetComponent<PlayedGameComponentController>().betTickets.text = refreshedObj.GetString("ticket_number");
            betComponent.GetComponent<PlayedGameComponentController>().betPoints.text = refreshedObj.GetString("points");
            if (refreshedObj.Has("status"))
            {
                // A status containing "won" shows the "won" text with %number% replaced by the
                // status's first character; for example, "2won" gives "2". Any other status counts
                // as expired, and a bet with no status at all is still playing.
                if (refreshedObj.GetString("status").ToLower().Contains("won"))
                {
                    betComponent.GetComponent<PlayedGameComponentController>().playingStatusAndPoints.text = LocalizationManager.GetTranslation("won").Replace("%number%", refreshedObj.GetString("status").Substring(0, 1));
                }
                else
                {
                    betComponent.GetComponent<PlayedGameComponentController>().playingStatusAndPoints.text = LocalizationManager.GetTranslation("expired");
                }
            }else
            {
                betComponent.GetComponent<PlayedGameComponentController>().playingStatusAndPoints.text = LocalizationManager.GetTranslation("playing");
            }
            if (refreshedObj.Has("new_date"))
            {
                betComponent.GetComponent<PlayedGameComponentController>().date.text = refreshedObj.GetString("new_date");
                string location = refreshedObj.GetString("location");
                // Keeps only the text before the first comma; for example, "City, Region" becomes
                // "City".
                if (location.Contains(","))
                {
                    location = location.Substring(0, location.IndexOf(","));
                }
                DateTime dateTimeBet = DateTime.Parse(refreshedObj.GetString("new_date"));
                // The language code "zh" is formatted with the zh-CN culture. Every other code is
                // passed straight to CultureInfo.
                if (LocalizationManager.CurrentLanguageCode.Equals("zh"))
                {
                    betComponent.GetComponent<PlayedGameComponentController>().locationAndDate.text = location + ", " + dateTimeBet.ToString("d", new CultureInfo("zh-CN"));
                }
                else
                {
                    betComponent.GetComponent<PlayedGameComponentController>().locationAndDate.text = location + ", " + dateTimeBet.ToString("d", new CultureInfo(LocalizationManager.CurrentLanguageCode));
                }

                // The deadline is the end of the bet day (00:00:00 plus 23:59:59), moved earlier
                // by time_diff hours when that field exists. For example, time_diff 2 gives
                // 21:59:59 on the bet day.
                DateTime deadline;
                if (refreshedObj.Has("time_diff"))
                {
                    DateTime betStartingTime = DateTime.Parse(refreshedObj.GetString("new_date"));
                    DateTime betEndingTime = betStartingTime.Add(new TimeSpan(23, 59, 59));
                    deadline = betEndingTime.Subtract(new TimeSpan(refreshedObj.GetInt("time_diff"), 0, 0));
                }
                else
                {
                    DateTime betEndingTime = DateTime.Parse(refreshedObj.GetString("new_date"));
                    deadline = betEndingTime.Add(new TimeSpan(23, 59, 59));
                }
                // Local time minus ApplicationController's timeOffset is used as the reference
                // clock for both the test and the remaining span.
                if (deadline > DateTime.Now.Subtract(ApplicationController.GetInstance().timeOffset))
                {
                    var difference = deadline.Subtract(DateTime.Now.Subtract(ApplicationController.GetInstance().timeOffset));

                    // The coroutine ticks the label down from the remaining span. The row is
                    // marked not finished while the countdown runs.
                    StartCoroutine(SubstractRemainingTime(betComponent.GetComponent<PlayedGameComponentController>().remainingTime, difference));
                    betComponent.GetComponent<PlayedGameComponentController>().finished = false;
                } else
                {
                    // Once past the deadline, a bet that has a "resolved" field shows its result
                    // block. A bet without one only shows the "finished" text.
                    if (refreshedObj.Has("resolved"))
                    {
                        betComponent.GetComponent<PlayedGameComponentController>().remainingTime.text = "";
                        betComponent.GetComponent<PlayedGameComponentController>().resultObject.SetActive(true);
                        // When final_min_temp exists, final_max_temp and final_rain are read too.
                        // final_rain 0 shows rainOff, and any other value shows rainOn.
                        if (refreshedObj.Has("final_min_temp"))
                        {
                            betComponent.GetComponent<PlayedGameComponentController>().finalMaxTemperature.text = refreshedObj.GetInt("final_max_temp").ToString();
                            betComponent.GetComponent<PlayedGameComponentController>().finalMinTemperature.text = refreshedObj.GetInt("final_min_temp").ToString();
                            betComponent.GetComponent<PlayedGameComponentController>().finalPrecipitationQuestion.text = "";

                            if (refreshedObj.GetInt("final_rain") == 0)
                            {
                                betComponent.GetComponent<PlayedGameComponentController>().finalPrecipitation.texture =
                                    ApplicationController.GetInstance().rainOff;
                            }
                            else
                            {
                                betComponent.GetComponent<PlayedGameComponentController>().finalPrecipitation.texture =
                                    ApplicationController.GetInstance().rainOn;
                            }
                        }
                        else
                        {
                            betComponent.GetComponent<PlayedGameComponentController>().finalPrecipitation.texture =
                                ApplicationController.GetInstance().rainOn;
                        }
                    }
                    else
                    {
                        betComponent.GetComponent<PlayedGameComponentController>().remainingTime.text = LocalizationManager.GetTranslation("finished");
                        betComponent.GetComponent<PlayedGameComponentController>().finished = true;
                    }
                }
            }
            else
            {
                // Without new_date, the row shows the first 10 characters of the "date" string
                // after the location. That string must be at least that long.
                betComponent.GetComponent<PlayedGameComponentController>().locationAndDate.text = refreshedObj.GetString("location") + ", " + refreshedObj.GetString("date").Substring(0, 10);
            }
           
			betComponent.SetActive(true);
            // CheckSunday runs once for every row filled, so one load of 20 bets queries the
            // group's info bucket 20 times.
            CheckSunday();
		});
	}

    public void CheckSunday()
    {
        // DayOfWeek counts Sunday as 0, so this always lands 1 to 7 days ahead. From a Wednesday
        // (3) it adds 4 days; from a Sunday it adds 7.
        DateTime nextSunday = ApplicationController.GetInstance().currentTime.AddDays(7 - (int)ApplicationController.GetInstance().currentTime.DayOfWeek);
        KiiGroup getGroup = KiiGroup.CreateByUri(new Uri(group.groupId.text));
        KiiQuery query = new KiiQuery();
        getGroup.Bucket("info").Query(query, (result, e) =>
        {
            if (e != null || result.Count == 0)
            {
                return;
            }
            if (result[0].Has("next_sunday"))
            {
                // Dates are stored as yyyy-MM-dd strings, so comparing them as strings orders them
                // the same way as the dates. The rollover is due once next_sunday is today or
                // earlier.
                if (result[0].GetString("next_sunday").CompareTo(String.Format("{0:yyyy-MM-dd}", ApplicationController.GetInstance().currentTime)) <= 0)
                {
                    if (result[0].Has("jackpot"))
                    {
                        getGroup.ListMembers((users, e1) =>
                        {
                            // The jackpot is split among the current members with integer
                            // division; for example, 10 points among 3 members gives a bonus of 3
                            // each. The remainder is lost when the jackpot is reset to 0.
                            int weeklyJackpot = result[0].GetInt("jackpot") / users.Count;
                            result[0]["weekly_bonus"] = weeklyJackpot;
                            result[0]["prev_sunday"] = result[0].GetString("next_sunday");
                            result[0]["jackpot"] = 0;
                            result[0]["next_sunday"] = String.Format("{0:yyyy-MM-dd}", nextSunday);
                            // The rollover moves next_sunday to prev_sunday and sets next_sunday
                            // to the coming Sunday. The save has no callback, so CheckUserPoints
                            // does its own refresh of the same object.
                            result[0].Save();
                            CheckUserPoints(result[0], getGroup);
                        });
                    }
                }
                else
                {
                    CheckUserPoints(result[0], getGroup);
                }
            }
            else
            {
                // A first visit only seeds next_sunday, and no bonus is paid until that date
                // passes.
                result[0]["next_sunday"] = String.Format("{0:yyyy-MM-dd}", nextSunday);
                result[0].Save();
            }
        });
       
    }

    /// <summary>
    /// Credits the weekly bonus to the current user at most once for each rollover. It uses a user
    /// field named after the group ID, which stores the next_sunday the user was last credited up
    /// to.
    /// </summary>
    private void CheckUserPoints(KiiObject obj, KiiGroup group)
    {
        obj.Refresh((refreshedObj, e) =>
        {
            if (refreshedObj.Has("weekly_bonus"))
            {
                if (KiiUser.CurrentUser.Has(group.ID))
                {
                    // A user whose stored date is prev_sunday or earlier is paid, and their field
                    // then moves to next_sunday. Because that value is later than prev_sunday,
                    // they are not paid again until the next rollover advances prev_sunday to it.
                    if (KiiUser.CurrentUser.GetString(group.ID).CompareTo(refreshedObj.GetString("prev_sunday")) <= 0)
                    {
                        int basePoints = KiiUser.CurrentUser.GetInt("base_points") + refreshedObj.GetInt("weekly_bonus");
                        int totalPoints = KiiUser.CurrentUser.GetInt("total_points", 0) + refreshedObj.GetInt("weekly_bonus");
                        // base_points, total_points and the group-ID marker are written together.
                        // total_points defaults to 0 when the user does not have it yet.
                        KiiHelper.CustomFields(
                            new string[] { "base_points", "total_points", group.ID },
                            new object[] { basePoints, totalPoints, refreshedObj.GetString("next_sunday") });
                    }
                }
                else
                {
                    // A user who has never been credited in this group gets the bonus at once and
                    // receives a marker.
                    int basePoints = KiiUser.CurrentUser.GetInt("base_points") + refreshedObj.GetInt("weekly_bonus");
                    int totalPoints = KiiUser.CurrentUser.GetInt("total_points", 0) + refreshedObj.GetInt("weekly_bonus");
                    KiiHelper.CustomFields(
                        new string[] { "base_points", "total_points", group.ID},
                        new object[] { basePoints, totalPoints, refreshedObj.GetString("next_sunday") });
                }
            }
        });
    }

    /// <summary>
    /// Writes the span as days, hours, minutes and seconds, then subtracts one second after each
    /// one-second wait. The loop has no exit of its own and ends only when the coroutine is stopped
    /// with its behaviour.
    /// </summary>
    IEnumerator SubstractRemainingTime(Text remainingTimeComponent, TimeSpan remainingTime)
    {
        while (true)
        {
            remainingTimeComponent.text = string.Format("{0:00}d {1:00}h {2:00}m {3:00}s",
                    remainingTime.Days,
                    remainingTime.Hours,
                    remainingTime.Minutes,
                    remainingTime.Seconds);
            yield return new WaitForSeconds(1f);
            remainingTime = remainingTime.Subtract(new TimeSpan(0, 0, 1));
        }
    }
    

    private void CheckDailyLogin()
    {

        // The config object is touched and saved so that its "_modified" value gives a time from
        // the server. That value is read back below as milliseconds since the Unix epoch.
        var clockRecord = Kii.Bucket("Config").NewKiiObject("7b3533d0-58d6-11e8-abe0-0258171566e9");
        clockRecord.Refresh((refreshedObj, e) =>
        {
            if (e != null)
            {
                return;
            }
            refreshedObj["modify_me"] = "modify_me";
            refreshedObj.Save((updatedObj, e1) =>
            {
                updatedObj.Refresh((refreshedUpdatedObj, e2) =>
                {
                    if (e2 != null)
                    {
                        return;
                    }
                    DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // currentTime is in UTC. It is compared with last_played only through
                    // yyyy-MM-dd strings.
                    DateTime currentTime = epoch.AddMilliseconds(Convert.ToDouble(refreshedUpdatedObj.GetString("_modified")));
                    KiiGroup getGroup = KiiGroup.CreateByUri(new Uri(group.groupId.text));
                    KiiQuery query = new KiiQuery();
                    getGroup.Bucket("info").Query(query, (result, e3) =>
                    {
                        if (e3 != null)
                        {
                            return;
                        }
                        foreach (KiiObject obj in result)
                        {
                            if(obj.Has("last_played"))
                            {
                                DateTime lastPlayedTime = DateTime.Parse(obj.GetString("last_played"));
                                String lastPlayedParsed = String.Format("{0:yyyy-MM-dd}", lastPlayedTime);
                                String currentPlayedParsed = String.Format("{0:yyyy-MM-dd}", currentTime);
                                String lastPlayedPlusOne = String.Format("{0:yyyy-MM-dd}", lastPlayedTime.AddDays(1));
                                // A play on the day after last_played raises the stored tier by
                                // one; for example, tier 2 becomes 3. A gap of more than a day
                                // resets the tier to 0. A second visit on the same day only shows
                                // the stored points and reloads the bets.
                                if (currentPlayedParsed.Equals(lastPlayedPlusOne))
                                {
                                    int tier = obj.GetInt("current_tier");
                                    tier++;
                                    AddPoints(currentPlayedParsed, tier, obj);
                                }
                                else if (!lastPlayedParsed.Equals(currentPlayedParsed))
                                {
                                    AddPoints(currentPlayedParsed, 0, obj);
                                }
                                else
                                {
                                    ApplicationController.GetInstance().groupPoints = obj.GetInt(KiiUser.CurrentUser.ID);
                                    pointsText.text = ApplicationController.GetInstance().groupPoints + "p";
                                    KiiQuery queryBets = new KiiQuery(KiiClause.Equals("group_uri", group.groupId.text));
                                    queryBets.SortByDesc("_created");
                                    queryBets.Limit = 20;
                                    KiiHelper.RetrieveObjectsFromAppBucket(queryBets, "Bets");
                                }
                                
                            } else
                            {
                                // An info object without last_played gets a fresh info object
                                // through a null newobj. This happens once for each such object.
                                AddPoints(String.Format("{0:yyyy-MM-dd}", currentTime), 0, null);
                            }
                        }
                        // A group with no info objects at all also starts at tier 0 with a new
                        // object.
                        if (result.Count==0)
                        {
                            AddPoints(String.Format("{0:yyyy-MM-dd}", currentTime), 0, null);
                        }
                    });
                }
            );});
        });
    }

    /// <summary>
    /// Looks up the tier's point value in a config object, tells the user through the alert view,
    /// and writes the value, the play date and the tier under the current user's ID. It then
    /// reloads the bets, which runs ObjectRetrieved again.
    /// </summary>
    private void AddPoints(String lastPlayed, int tier, KiiObject newobj)
    {
        var tierValues = Kii.Bucket("Config").NewKiiObject("7b91d2c0-58d6-11e8-b7a2-06595e3e735b");
        tierValues.Refresh((refreshedObj, e) =>
        {
            string tierInTable = string.Empty;
            // Tiers above 4 read the TierGroup4 value; for example, tier 6 uses TierGroup4 and
            // tier 2 uses TierGroup2. The stored current_tier keeps the uncapped number, so the
            // streak keeps counting.
            if (tier > 4)
            {
                tierInTable = "TierGroup4";
            } else
            {
                tierInTable = "TierGroup" + tier;
            }
            ApplicationController.GetInstance().alertViewController.SetDescription(LocalizationManager.GetTranslation("daily_bonus_group").Replace("%number%", refreshedObj.GetInt(tierInTable).ToString()));
            ApplicationController.GetInstance().alertViewController.SetButton1(LocalizationManager.GetTranslation("ok"), () =>
            {
                ApplicationController.GetInstance().alertViewController.Hide();
            });
            ApplicationController.GetInstance().alertViewController.Show();
            int points = refreshedObj.GetInt(tierInTable);
            if (newobj == null)
            {
                KiiGroup getGroup = KiiGroup.CreateByUri(new Uri(group.groupId.text));
                KiiObject obj = getGroup.Bucket("info").NewKiiObject();
                // The user's points field is set to the tier's value and not added to it. The same
                // value becomes groupPoints below.
                obj[KiiUser.CurrentUser.ID] = points;
                obj["last_played"] = lastPlayed;
                obj["current_tier"] = tier;
                // These saves have no callback, so the bet reload below can start before they
                // complete.
                obj.Save();
            }
            else
            {
                newobj[KiiUser.CurrentUser.ID] = points;
                newobj["last_played"] = lastPlayed;
                newobj["current_tier"] = tier;
                newobj.Save();
            }
            ApplicationController.GetInstance().groupPoints = refreshedObj.GetInt(tierInTable);
            pointsText.text = ApplicationController.GetInstance().groupPoints + "p";
            KiiQuery queryBets = new KiiQuery(KiiClause.Equals("group_uri", group.groupId.text));
            queryBets.SortByDesc("_created");
            queryBets.Limit = 20;
            KiiHelper.RetrieveObjectsFromAppBucket(queryBets, "Bets");
        });
    }

  

    // Update is called once per frame
    void Update()
    {
    }

    /// <summary>
    /// Must be called, or the field set in the inspector, before OnEnable, because OnEnable reads
    /// group.groupId straight away.
    /// </summary>
    public void setGroup(GroupGameController group)
    {
        this.group = group;
    }

    public void ShowAddNewContactPanel()
    {
        contactListPanel.SetActive(true);
        alertViewPanel.SetActive(true);
        // The group name field is filled from the current group but stays hidden in this flow.
        groupName.text = group.groupName.text;
        groupName.gameObject.SetActive(false);
        foreach (GameObject contact in listOfContacts)
        {
            Destroy(contact);
        }
        // Contacts are loaded only when the cached list is empty. Otherwise the search starts
        // right away on the cached list.
        if(Contacts.ContactsList.Count == 0)
        {
            Contacts.LoadContactList(onDone, onFailed);
        } else
        {
            StartCoroutine(CoroutineFindUser());
        }

    }

    void onFailed(string error)
    {
        Debug.Log(error);
    }

    void onDone()
    {
        StartCoroutine(CoroutineFindUser());
    }

    /// <summary>
    /// Waits 0.1 s before each contact that has a phone, which spaces out the lookups. FindUser
    /// returns before its server answer arrives, so the overlay can hide while some lookups are
    /// still pending.
    /// </summary>
    IEnumerator CoroutineFindUser()
    {
        foreach (Contact contact in Contacts.ContactsList)
        {
            if (contact.Phones.Count > 0)
            {
                yield return new WaitForSeconds(0.1f);
                FindUser(contact);
            }
        }
        yield return new WaitForSeconds(0.1f);
        alertViewPanel.SetActive(false);
    }

    private void FindUser(Contact contact)
    {
        // Spaces are removed; for example, "612 34 56" becomes "6123456". A number without "+"
        // gets the user's phone_code prefix, or "+34" if the user has none. Only the first phone
        // of a contact is tried.
        string number = contact.Phones[0].Number.Replace(" ", string.Empty);
        if (!number.Contains("+"))
        {
            if (KiiUser.CurrentUser.Has("phone_code"))
            {
                number = KiiUser.CurrentUser.GetString("phone_code") + number;
            } else
            {
                number = "+34" + number;
            }
        }
        Debug.Log(Contacts.NetworkCountryIso);
        Debug.Log("METEO searching for: " + number);
        KiiUser.FindUserByPhone(number, (foundUser, e) =>
        {
            if (e != null)
            {
                Debug.Log("METEO error for: " + number);
                return;
            }
            // A match for the current user is skipped, so a user never sees themselves in the
            // list.
            if (!foundUser.ID.Equals(KiiUser.CurrentUser.ID))
            {
                Debug.Log("METEO User found:" + foundUser.ID);

                GameObject contactDataGO = Instantiate<GameObject>(contactPanel, contactPanelParent);
                ContactGroupListDataController contactData = contactDataGO.GetComponent<ContactGroupListDataController>();
                contactData.contactName.text = contact.Name;
                contactData.phone.text = contact.Phones[0].Number.Replace(" ", string.Empty);
                contactData.id.text = foundUser.ID;
                contactDataGO.SetActive(true);
                // Tracked so the next ShowAddNewContactPanel removes the row.
                listOfContacts.Add(contactDataGO);
            }
        });
    }

    public void AddContactToGroup(ContactGroupListDataController contact)
    {
        // Duplicates are not filtered here. The row's add button is disabled to prevent a second
        // pick.
        groupUsers.Add(contact.id.text);
        Debug.Log("METEOG " + contact.id.text);
        contact.DisableButtonAdd();
    }

    /// <summary>
    /// Adds every picked user to the group after a fresh group refresh. Each of them also gets a
    /// record describing the group in their own "groups_" + user ID bucket.
    /// </summary>
    public void UpdateGroup()
    {
        // This local group shadows the field, and the field is reached through this.group.
        KiiGroup group = KiiGroup.CreateByUri(new Uri(this.group.groupId.text));
        
        group.Refresh((refreshedGroup, e) =>
        {
            if (e != null)
            {
                return;
            }
            
            foreach(string userId in groupUsers)
            {
                KiiHelper.AddMemberToGroup(refreshedGroup, KiiUser.UserWithID(userId));
                KiiObject obj = Kii.Bucket("groups_" + userId).NewKiiObject();
                obj["group_id"] = group.ID;
                obj["group_name"] = group.Name;
                // user_id, last_update and last_message start empty for a new member's entry.
                obj["user_id"] = "";
                obj["last_update"] = "";
                obj["last_message"] = "";
                obj["group_uri"] = group.Uri.ToString();
                obj.Save((savedObj, e2) =>
                {
                    if (e2 != null)
                    {
                        Debug.LogError("error saving " + group.Name + " : " + e2.Message);
                        return;
                    }
                    Debug.Log("saved " + savedObj.GetString("group_name"));
                });
            }
            // The panel closes and the pending IDs clear as soon as the saves are issued, without
            // waiting for them to finish.
            CloseContactPannel();
        });
    }

    public void CloseContactPannel()
    {
        contactListPanel.SetActive(false);
        CleanGroupUsers();
    }

    private void CleanGroupUsers()
    {
        groupUsers.Clear();
    }

    /// <summary>
    /// Removes the current user from this group through KiiHelper. The view is not reset here.
    /// </summary>
    public void SalirGrupo()
    {
        KiiGroup group = KiiGroup.CreateByUri(new Uri(this.group.groupId.text));
        KiiHelper.RemoveMemberFromGroup(group, KiiUser.CurrentUser);
    }
}
