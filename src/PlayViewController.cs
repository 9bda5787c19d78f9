/*
 * Runs the betting panel of a weather prediction game. The user picks a ticket count, a minimum
 * and maximum temperature and precipitation, then places or changes a bet alone or inside a group,
 * with Kii Cloud holding points, bets and group state. PlayButton expands the panel on the first
 * press; a later press routes to PlaySingle or PlayGroup, which check the balance and call MakeBet
 * or MakeGroupBet, and BetSent then deducts the cost and collapses the panel. Choosing a group
 * through ShowGroups, GroupListed and SetGroup runs CheckDailyLogin, which grants tiered daily
 * group points through AddPoints and then runs CheckSunday and CheckUserPoints to split and pay
 * the weekly jackpot. Hold-to-repeat buttons start coroutines that share the countRate and
 * currentRate acceleration state, and local notifications go through the native plugin, with
 * marker files keeping them to one per date.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;
using KiiCorp.Cloud.Storage;
using KiiCorp.Cloud;
using VoxelBusters.NativePlugins;
using System.IO;
using I2.Loc;
using System.Text.RegularExpressions;
using TMPro;

public class PlayViewController : MonoBehaviour
{
    /// <summary>
    /// Labels that mirror tickets, both temperatures, the point balance and the play prompt; the
    /// handlers below rewrite them on every change.
    /// </summary>
    public Text ticketText;
    public Text maxTemperatureText;
    public Text minTemperatureText;
    public Text pointsNumber;
    public Text playText;
    public Text currentGroupName;
    public TextMeshProUGUI currentGroupNameTMP;
    public RawImage precipitationRawImage;
    public Texture2D precipitationOn;
    public Texture2D precipitationOff;
    public GameObject groupPanel; 
    public Transform groupComponentParent; 
    public GameObject groupComponent;  
    public GameObject playButton; 
    /// <summary>
    /// Floor for the ticket counter. When changeBet is true it is also the part already paid for,
    /// so only tickets above it are charged. ShowMinimalWindow and Start reset it to 10.
    /// </summary>
    public int minTickets = 10; 
    public int tickets = 10;
    public float maxTemperature = 15f;
    public float minTemperature = 2f;
    /// <summary>
    /// Points charged per ticket, read asynchronously from a Config object in OnEnable. Until that
    /// read returns it stays 0, so every computed cost and label price is 0.
    /// </summary>
    int ticketValue;
    /// <summary>
    /// Step sizes for hold-to-repeat: intRates for tickets, floatRates for temperatures. A held
    /// button moves to the next, larger step after six repeats and stays on the last one.
    /// </summary>
    int[] intRates = new int[] { 10, 15, 20, 30 };
    float[] floatRates = new float[] { 1, 2, 5, 10 };
    /// <summary>
    /// True while the user edits an existing bet identified by ApplicationController.selectedUri.
    /// Costs then use (tickets - minTickets) instead of the full count, and MakeBet updates the
    /// record instead of creating one.
    /// </summary>
    public bool changeBet = false;
    public bool currentPrep = false;
    /// <summary>
    /// Shared by all six repeat coroutines: countRate counts repeats at the current step and
    /// currentRate indexes the rate arrays. Every button-up handler sets both back to 0.
    /// </summary>
    int countRate = 0;
    int currentRate = 0;
    /// <summary>
    /// True while the expanded panel is shown; PlayButton uses it to choose between expanding and
    /// actually betting.
    /// </summary>
    bool isFullWindow;
    /// <summary>
    /// Selects the group path in PlayButton and BetSent. SetIndividualSettings clears it, while
    /// SetGroupSettings and MakeGroupBet set it.
    /// </summary>
    public bool groupBet = false;
    /// <summary>
    /// Uri string of the selected group, or "0" for the individual row. It addresses the group's
    /// "info" bucket and is stored on group bets as group_uri.
    /// </summary>
    public string currentGroupUri;

    /// <summary>
    /// Rows instantiated by GroupListed, kept so ShowGroups can destroy them before rebuilding the
    /// list.
    /// </summary>
    List<GameObject> listOfGroups = new List<GameObject>();

    [SerializeField]
    private GamesGroupViewController gamesGroupViewController;
   
    /// <summary>
    /// Schedules a one-second notification with an empty title and body, resets both ticket values
    /// to 10 and writes the starting values into the labels.
    /// </summary>
    void Start()
    {
        ScheduleLocalNotification(CreateNotificationTest(1, eNotificationRepeatInterval.NONE));
        minTickets = 10;
        tickets = 10;
        ticketText.text = tickets.ToString();
        maxTemperatureText.text = maxTemperature.ToString();
        minTemperatureText.text = minTemperature.ToString();
    }

    void OnEnable()
    {
        if (isFullWindow)
        {
            isFullWindow = false;
        }
        // Only for a logged-in user: shows the prompt, shows the individual balance if the user
        // record has base_points, and starts the read of ticket_value.
        if (ApplicationController.GetInstance().userLogged)
        {
            playText.text = LocalizationManager.GetTranslation("what_do_you_think").ToUpper();
            if (KiiUser.CurrentUser.Has("base_points"))
            {
                pointsNumber.text = KiiUser.CurrentUser.GetInt("base_points") + "p";
            }

            // NewKiiObject with a fixed id addresses an existing Config record, and Refresh
            // fetches it. On error ticketValue keeps whatever it held before.
            KiiObject obj = Kii.Bucket("Config").NewKiiObject("7b556600-58d6-11e8-b7a2-06595e3e735b");
            obj.Refresh((refreshedObj, e) =>
            {
                if (e != null)
                {
                    return;
                }
                //found data
                ticketValue = obj.GetInt("ticket_value");
            });
        }
    }

    void OnDisable()
    {

    }

    /// <summary>
    /// Sets the Animator to the expanded layout, borders the play button and sets ignoreClicks on
    /// the application controller; ShowMinimalWindow clears that flag again.
    /// </summary>
    public void ShowFullWindow()
    {
        GetComponent<Animator>().SetBool("Full", true);
        playButton.GetComponent<Animator>().SetBool("HasBorder", true);
        isFullWindow = true;
        ApplicationController.GetInstance().ignoreClicks = true;
    }

    /// <summary>
    /// Collapses the panel and ends any change-bet session. Setting minTickets to 10 and changeBet
    /// to false makes the next bet priced on the full ticket count.
    /// </summary>
    public void ShowMinimalWindow()
    {
        GetComponent<Animator>().SetBool("Full", false);
        playButton.GetComponent<Animator>().SetBool("HasBorder", false);
        isFullWindow = false;
        minTickets = 10;
        changeBet = false;
        ApplicationController.GetInstance().ignoreClicks = false;
        playText.text = LocalizationManager.GetTranslation("what_do_you_think").ToUpper();
    }

    /// <summary>
    /// Shows the bet tutorial text in the shared alert with a single OK button that hides it.
    /// </summary>
    public void ShowInstructions()
    {
        ApplicationController.GetInstance().alertViewController.SetDescription(LocalizationManager.GetTranslation("bet_tutorial"));
        ApplicationController.GetInstance().alertViewController.SetButton1(LocalizationManager.GetTranslation("ok"), () =>
        {
            ApplicationController.GetInstance().alertViewController.Hide();
        });
        ApplicationController.GetInstance().alertViewController.Show();
    }

    public void CloseGroups()
    {
        groupPanel.SetActive(false);
    }

    /// <summary>
    /// Destroys the previous rows, then subscribes GroupListed before asking KiiHelper for the
    /// user's groups, so the listing arrives in that handler.
    /// </summary>
    public void ShowGroups()
    {
        foreach (GameObject go in listOfGroups)
        {
            Destroy(go);
        }
        listOfGroups.Clear();
        KiiHelper.OnUserGroupsListed += GroupListed;
        KiiHelper.ListGroupsFromUser();
    }

    /// <summary>
    /// Handles one listing, then unsubscribes itself so later listing events don't add rows here.
    /// The first row is the individual option with id "0", which SetGroup treats as individual
    /// play.
    /// </summary>
    void GroupListed(IList<KiiGroup> groups)
    {
        groupPanel.SetActive(true);
        KiiHelper.OnUserGroupsListed -= GroupListed;
        GameObject go = Instantiate(groupComponent, groupComponentParent);
        GroupComponent gc = go.GetComponent<GroupComponent>();
        gc.groupName.text = LocalizationManager.GetTranslation("individual");
        gc.groupId.text = "0";
        go.SetActive(true);
        listOfGroups.Add(go);
        foreach (KiiGroup group in groups)
        {
            // Only groups whose name contains "Group" get a row. Substring(6) drops the first six
            // characters for display, so a name "Group Rainy" shows as "Rainy", and the row's id
            // holds the group Uri.
            if (group.Name.Contains("Group"))
            {
                go = Instantiate(groupComponent, groupComponentParent);
                gc = go.GetComponent<GroupComponent>();
                gc.groupName.text = group.Name.Substring(6);
                gc.groupId.text = group.Uri + "";
                go.SetActive(true);
                listOfGroups.Add(go);
            }
        }
    }

    /// <summary>
    /// Called by a group row with its displayed name and id. It updates both label types, closes
    /// the list and loads either the individual or the group balance.
    /// </summary>
    public void SetGroup(string name, string id)
    {
        currentGroupName.text = name;
        currentGroupNameTMP.text = name;
        currentGroupUri = id;
        groupPanel.SetActive(false);

        if (id.Equals("0"))
        {
            SetIndividualSettings();
        }
        else
        {
            SetGroupSettings(id);
        }
    }

    public void SetIndividualSettings()
    {
        // Shows base_points from the user record, without the Has check that OnEnable uses.
        groupBet = false;
        pointsNumber.text = KiiUser.CurrentUser.GetInt("base_points") + "p";
    }

    public void SetGroupSettings(string uri)
    {
        //get group points from specific group
        groupBet = true;
        // The group balance is not read here; CheckDailyLogin fetches it and may grant a daily
        // bonus first.
        CheckDailyLogin(uri);
    }

    public void PlayButton()
    {
        // enabled is the MonoBehaviour flag, so presses routed here while the component is
        // disabled do nothing.
        if (!enabled)
        {
            return;
        }
        ApplicationController.GetInstance().home.SetPredictionText();
        // The tutorial alert appears on the first press only. The PlayerPrefs key is written right
        // after, and the press carries on under the alert.
        if (!PlayerPrefs.HasKey("bet_tutorial"))
        {
            ApplicationController.GetInstance().alertViewController.SetDescription(LocalizationManager.GetTranslation("bet_tutorial"));
            ApplicationController.GetInstance().alertViewController.SetButton1(LocalizationManager.GetTranslation("ok"), () =>
            {
                ApplicationController.GetInstance().alertViewController.Hide();
            });
            ApplicationController.GetInstance().alertViewController.Show();
            PlayerPrefs.SetInt("bet_tutorial", 1);
        }
        // The first press only expands the panel and shows the price; a bet is placed on a press
        // while already expanded.
        if (!isFullWindow)
        {
            ShowFullWindow();
            ChangePlayLabel();
        }
        else if (groupBet)
        {
            PlayGroup();
        }
        else
        {
            PlaySingle();
        }
    }

    void CheckDailyLogin(string uri) 
    {
        // The loading alert stays up until a failure, the same-day path or the AddPoints popup
        // replaces or hides it.
        ApplicationController.GetInstance().alertViewController.Show();
        ApplicationController.GetInstance().alertViewController.SetDescription(LocalizationManager.GetTranslation("loading"));
        // Chains Refresh, Save and Refresh on a fixed Config object. Each step's error hides the
        // alert and stops the whole chain.
        KiiObject obj = Kii.Bucket("Config").NewKiiObject("7b3533d0-58d6-11e8-abe0-0258171566e9");
        obj.Refresh((refreshedObj, e) =>
        {
            if (e != null)
            {
                ApplicationController.GetInstance().alertViewController.Hide();
                return;
            }
            // Writing a dummy field and saving makes the server restamp the object, so the second
            // Refresh can read that _modified value as the current time.
            refreshedObj["modify_me"] = "modify_me";
            refreshedObj.Save((updatedObj, e1) =>
            {
                if (e1 != null)
                {
                    ApplicationController.GetInstance().alertViewController.Hide();
                    return;
                }
                updatedObj.Refresh((refreshedUpdatedObj, e2) =>
                {
                    if (e2 != null)
                    {
                        ApplicationController.GetInstance().alertViewController.Hide();
                        return;
                    }
                    //found data
                    DateTime currentTime = DateTime.Now;
                    // _modified holds milliseconds since the Unix epoch as a string, so it is
                    // added to the UTC epoch base. This replaces DateTime.Now, and it is stored as
                    // ApplicationController.currentTime for CheckSunday and MakeBet.
                    currentTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(Convert.ToDouble(refreshedUpdatedObj.GetString("_modified")));
                    ApplicationController.GetInstance().currentTime = currentTime;
                    KiiGroup group = KiiGroup.CreateByUri(new Uri(uri));
                    KiiQuery query = new KiiQuery();
                    // An empty KiiQuery returns every object in the group's "info" bucket, and
                    // each object found is processed by the loop below.
                    group.Bucket("info").Query(query, ((result, e3) =>
                    {
                        if (e3 != null)
                        {
                            ApplicationController.GetInstance().alertViewController.Hide();
                            return;
                        }
                        // Set as soon as the query succeeds, before any object is inspected.
                        ApplicationController.GetInstance().DailyBonusClaimed = true;
                        foreach (KiiObject gObj in result)
                        {
                            if (gObj.Has("last_played"))
                            {
                                // last_played is written by AddPoints as yyyy-MM-dd, and days are
                                // compared as formatted strings. If the saved day plus one equals
                                // today the streak continues; any other day restarts at tier 0; if
                                // it is today no bonus is granted.
                                DateTime savedTime = DateTime.Parse(gObj.GetString("last_played"));
                                string savedDay = String.Format("{0:yyyy-MM-dd}", savedTime);
                                string currentDay = String.Format("{0:yyyy-MM-dd}", currentTime);
                                string nextDay = String.Format("{0:yyyy-MM-dd}", savedTime.AddDays(1));
                                Debug.Log(currentDay + "," + nextDay);
                                if (currentDay.Equals(nextDay))
                                {
                                    //next day login, add tier 1;
                                    int tier = gObj.GetInt("current_tier");
                                    // The tier rises by one per consecutive day. AddPoints caps
                                    // only the point lookup at TierGroup4 and stores the uncapped
                                    // tier.
                                    tier++;
                                    //add tier points to wallet
                                    AddPoints(currentDay, tier, gObj);
                                }
                                else if (!savedDay.Equals(currentDay))
                                {
                                    //3 days logged with pauses or streak broken, add tier 0
                                    //add tier points to wallet
                                    AddPoints(currentDay, 0, gObj);
                                }
                                else
                                {
                                    //play normally, nothing happens
                                    if (gObj.Has(KiiUser.CurrentUser.ID))
                                    {
                                        // Same day, and the user already has a balance in this
                                        // group: load and show it, then ask KiiHelper for recent
                                        // Bets records of this group. The alert is hidden here
                                        // because no bonus popup follows.
                                        ApplicationController.GetInstance().groupPoints = gObj.GetInt(KiiUser.CurrentUser.ID);
                                        pointsNumber.text = ApplicationController.GetInstance().groupPoints + "p";
                                        //get group latest records
                                        KiiQuery q = new KiiQuery(KiiClause.Equals("group_uri", currentGroupUri));
                                        //Get the latest 20 records. 
                                        q.SortByDesc("_created");
                                        // The query filters on group_uri and sorts by _created
                                        // descending, so the limit keeps the 20 newest records.
                                        q.Limit = 20;
                                        KiiHelper.RetrieveObjectsFromAppBucket(q, "Bets");
                                        ApplicationController.GetInstance().alertViewController.Hide();
                                    }
                                    else
                                    {
                                        // Same day, but the user has no entry yet: grant the
                                        // points of the stored tier without advancing it.
                                        int tier = gObj.GetInt("current_tier");
                                        AddPoints(currentDay, tier, gObj);
                                    }
                                }
                            }
                            else
                            {
                                // An info object without last_played is treated as a first visit
                                // at tier 0.
                                AddPoints(String.Format("{0:yyyy-MM-dd}", currentTime), 0, gObj);
                            }
                        }
                        if (result.Count == 0)
                        {
                            // No info object exists for this group yet, and passing null makes
                            // AddPoints create one.
                            AddPoints(String.Format("{0:yyyy-MM-dd}", currentTime), 0, null);
                        }
                    }));
                });
            });
        });
    }

    /// <summary>
    /// Reads the tier point table from a Config object, shows the bonus popup and stores the user's
    /// balance, last_played and current_tier on the group's info object. It then continues with
    /// CheckSunday. The balance is set to the tier amount, not added to it.
    /// </summary>
    void AddPoints(string lastPlayed, int tier, KiiObject newobj)
    {
        KiiObject obj = Kii.Bucket("Config").NewKiiObject("7b91d2c0-58d6-11e8-b7a2-06595e3e735b");
        obj.Refresh((refreshedObj, e) =>
        {
            string tierAux = string.Empty;
            // Tiers above 4 share the TierGroup4 amount: tier 6 reads "TierGroup4", tier 2 reads
            // "TierGroup2".
            if (tier > 4)
            {
                tierAux = "TierGroup4";
            }
            else
            {
                tierAux = "TierGroup" + tier;
            }
            ApplicationController.GetInstance().alertViewController.SetDescription(LocalizationManager.GetTranslation("daily_bonus_group").Replace("%number%", refreshedObj.GetInt(tierAux).ToString()));
            ApplicationController.GetInstance().alertViewController.SetButton1(LocalizationManager.GetTranslation("ok"), () =>
            {
                ApplicationController.GetInstance().alertViewController.Hide();
            });
            ApplicationController.GetInstance().alertViewController.Show();
            int newPoints = refreshedObj.GetInt(tierAux);
            // null means CheckDailyLogin found no info object, so a new one is created in the
            // group's bucket; otherwise the existing one is updated. Neither Save passes a
            // callback.
            if (newobj == null)
            {
                KiiGroup group = KiiGroup.CreateByUri(new Uri(currentGroupUri));
                KiiObject createObj = group.Bucket("info").NewKiiObject();
                createObj[KiiUser.CurrentUser.ID] = newPoints;
                createObj["last_played"] = lastPlayed;
                createObj["current_tier"] = tier;
                createObj.Save();
            }
            else
            {
                newobj[KiiUser.CurrentUser.ID] = newPoints;
                newobj["last_played"] = lastPlayed;
                newobj["current_tier"] = tier;
                newobj.Save();
            }
            // groupPoints is the balance PlayGroup checks bets against and BetSent subtracts from.
            ApplicationController.GetInstance().groupPoints = refreshedObj.GetInt(tierAux);
            pointsNumber.text = ApplicationController.GetInstance().groupPoints + "p";
            CheckSunday();
        });
    }

    public void CheckSunday()
    {
        // DayOfWeek counts Sunday as 0, so this lands one to seven days ahead. On a Wednesday (3)
        // it adds 4; on a Sunday (0) it adds 7, giving the following Sunday.
        DateTime nextSunday = ApplicationController.GetInstance().currentTime.AddDays(7 - (int)ApplicationController.GetInstance().currentTime.DayOfWeek); 
        KiiGroup group = KiiGroup.CreateByUri(new Uri(currentGroupUri));
        KiiQuery query = new KiiQuery();
        // Only result[0] of the group's info bucket is read and written here.
        group.Bucket("info").Query(query, ((result, e) =>
        {
            if (e != null)
            {
                return;
            }
            // next_sunday is a yyyy-MM-dd string, so CompareTo orders dates correctly, and a
            // result of zero or less means the stored Sunday is today or already past.
            if (result[0].Has("next_sunday"))
            {
                //if today is sunday, share the results
                if (result[0].GetString("next_sunday").CompareTo(String.Format("{0:yyyy-MM-dd}", ApplicationController.GetInstance().currentTime)) <= 0)
                {
                    if (result[0].Has("jackpot"))
                    {
                        // The jackpot is split evenly among current members by integer division:
                        // 100 points among 3 members gives 33 each, and the remainder is lost when
                        // jackpot is reset to 0. prev_sunday records this payout and next_sunday
                        // moves to the newly computed Sunday.
                        group.ListMembers((users, e1) =>
                        {
                            int val = result[0].GetInt("jackpot") / users.Count;
                            result[0]["weekly_bonus"] = val;
                            result[0]["prev_sunday"] = result[0].GetString("next_sunday");
                            result[0]["jackpot"] = 0;
                            result[0]["next_sunday"] = String.Format("{0:yyyy-MM-dd}", nextSunday);
                            result[0].Save();
                            CheckUserPoints(result[0], group);
                        });
                       
                    }
                }
                else
                {
                    // The payout Sunday has not arrived, but CheckUserPoints still runs, so a
                    // member who missed the last split can collect it.
                    CheckUserPoints(result[0], group);
                }
            }
            else
            {
                // First run for this group: only the first payout date is stored, and no bonus is
                // paid.
                result[0]["next_sunday"] = String.Format("{0:yyyy-MM-dd}", nextSunday);
                result[0].Save();
            }
        }));
    }

    /// <summary>
    /// Refresh re-reads the info object so weekly_bonus and prev_sunday reflect any save just made.
    /// The user record keeps, under the group's ID, the next_sunday that followed the user's last
    /// payout.
    /// </summary>
    void CheckUserPoints(KiiObject obj, KiiGroup group)
    {
        obj.Refresh((refreshedObj, e) =>
        {
            if (refreshedObj.Has("weekly_bonus"))
            {
                if (KiiUser.CurrentUser.Has(group.ID))
                {
                    // Pays only when that stored date is on or before prev_sunday, meaning this
                    // split has not been claimed. Paying stores next_sunday, so a repeat call
                    // before the next split finds a later date and skips.
                    if (KiiUser.CurrentUser.GetString(group.ID).CompareTo(refreshedObj.GetString("prev_sunday")) <= 0)
                    {
                        // The bonus is added to both base_points and total_points, where a missing
                        // total_points counts as 0. All three fields are written in one
                        // CustomFields call.
                        int val = KiiUser.CurrentUser.GetInt("base_points") + refreshedObj.GetInt("weekly_bonus");
                        int total = KiiUser.CurrentUser.GetInt("total_points", 0) + refreshedObj.GetInt("weekly_bonus");
                        KiiHelper.CustomFields(new string[] { "base_points", "total_points", group.ID }, new object[] { val, total, refreshedObj.GetString("next_sunday") });
                    }
                }
                else
                {
                    // No payout recorded for this group yet, so the current weekly_bonus is paid
                    // at once.
                    int val = KiiUser.CurrentUser.GetInt("base_points") + refreshedObj.GetInt("weekly_bonus");
                    int total = KiiUser.CurrentUser.GetInt("total_points", 0) + refreshedObj.GetInt("weekly_bonus");
                    KiiHelper.CustomFields(new string[] { "base_points", "total_points", group.ID }, new object[] { val, total, refreshedObj.GetString("next_sunday") });
                }
            }
        });
    }

    /// <summary>
    /// Validates an individual bet and starts it. A new bet needs a known latitude and costs
    /// tickets * ticketValue, while a changed bet costs only the added tickets. With ticketValue 5
    /// and tickets 30, a new bet costs 150; a change with minTickets 20 costs (30 - 20) * 5 = 50.
    /// </summary>
    public void PlaySingle()
    {
        if (KiiUser.CurrentUser.Has("base_points"))
        {
            pointsNumber.text = KiiUser.CurrentUser.GetInt("base_points") + "p";
        }
        int points;
        if (!changeBet)
        {
            if (string.IsNullOrEmpty(ApplicationController.GetInstance().countryController.currentLat))
            {
                ApplicationController.GetInstance().alertViewController.SetDescription(LocalizationManager.GetTranslation("no_location"));
                ApplicationController.GetInstance().alertViewController.SetButton1(LocalizationManager.GetTranslation("ok"), () =>
                {
                    ApplicationController.GetInstance().alertViewController.Hide();
                });
                ApplicationController.GetInstance().alertViewController.Show();
                return;
            }
            points = tickets * ticketValue;
        }
        else
        {
            points = (tickets - minTickets) * ticketValue;
            Debug.Log("points: " + points);
        }
       
        //check if user has this number of tickets
        if (points > KiiUser.CurrentUser.GetInt("base_points"))
        {
            // The cost is checked against base_points in the user record, which BetSent updates
            // after each bet.
            ApplicationController.GetInstance().alertViewController.SetDescription(LocalizationManager.GetTranslation("dont_have_enough_points"));
            ApplicationController.GetInstance().alertViewController.SetButton1(LocalizationManager.GetTranslation("ok"), () =>
            {
                ApplicationController.GetInstance().alertViewController.Hide();
            });
            ApplicationController.GetInstance().alertViewController.Show();
            return;
        }
        // Reached only when the balance covers the cost. Customization is hidden while the bet is
        // pending; BetSent or MakeBet's failure path shows it again.
        ApplicationController.GetInstance().customizationController.gameObject.SetActive(false);
        MakeBet();
        // The loading alert is shown after MakeBet starts; BetSent or the failure path later
        // replaces its text or hides it.
        ApplicationController.GetInstance().alertViewController.Show();
        ApplicationController.GetInstance().alertViewController.SetDescription(LocalizationManager.GetTranslation("loading"));
    }

    /// <summary>
    /// Same checks as PlaySingle, but the cost is compared with ApplicationController.groupPoints,
    /// which CheckDailyLogin or AddPoints loaded when the group was chosen.
    /// </summary>
    public void PlayGroup()
    {
        int points;
        if (!changeBet)
        {
            if (string.IsNullOrEmpty(ApplicationController.GetInstance().countryController.currentLat))
            {
                ApplicationController.GetInstance().alertViewController.SetDescription(LocalizationManager.GetTranslation("no_location"));
                ApplicationController.GetInstance().alertViewController.SetButton1(LocalizationManager.GetTranslation("ok"), () =>
                {
                    ApplicationController.GetInstance().alertViewController.Hide();
                });
                ApplicationController.GetInstance().alertViewController.Show();
                return;
            }
            points = tickets * ticketValue;
        }
        else
        {
            points = (tickets - minTickets) * ticketValue;
            Debug.Log("points: " + points);
        }
        Debug.Log(points + "," + ApplicationController.GetInstance().groupPoints);
        //get group points
        //check if user has this number of tickets
        if (points > ApplicationController.GetInstance().groupPoints)
        {
            ApplicationController.GetInstance().alertViewController.SetDescription(LocalizationManager.GetTranslation("dont_have_enough_points"));
            ApplicationController.GetInstance().alertViewController.SetButton1(LocalizationManager.GetTranslation("ok"), () =>
            {
                ApplicationController.GetInstance().alertViewController.Hide();
            });
            ApplicationController.GetInstance().alertViewController.Show();
            return;
        }
        // Customization stays visible here, unlike PlaySingle.
        MakeGroupBet();
        ApplicationController.GetInstance().alertViewController.Show();
        ApplicationController.GetInstance().alertViewController.SetDescription(LocalizationManager.GetTranslation("loading"));
    }

    /// <summary>
    /// Expands the panel like the first press of PlayButton, without the tutorial check, and never
    /// places a bet.
    /// </summary>
    public void PlayGroupButton()
    {
        if (!enabled)
        {
            return;
        }
        ApplicationController.GetInstance().home.SetPredictionText();
        if (!isFullWindow)
        {
            ShowFullWindow();
            ChangePlayLabel();
        }
    }

    /// <summary>
    /// Writes the price into the play_for text's %number% placeholder, using the same formulas as
    /// the balance checks. It runs on expand and on ticket button release, so the label is stale
    /// while a button is held.
    /// </summary>
    void ChangePlayLabel()
    {
        if (!changeBet)
        {
            playText.text = LocalizationManager.GetTranslation("play_for").Replace("%number%", (tickets * ticketValue).ToString()).ToUpper();
        }
        else
        {
            playText.text = LocalizationManager.GetTranslation("play_for").Replace("%number%", ((tickets - minTickets) * ticketValue).ToString()).ToUpper();
        }
    }

    /// <summary>
    /// Finishes a bet. An individual bet subtracts the cost from base_points, shows customization
    /// and the confirmation, lights the games badge, collapses the panel and unsubscribes. A group
    /// bet writes the new balance into the user's field of the group's first info object. Both
    /// paths reload RecordPanel when one is in the scene.
    /// </summary>
    void BetSent(KiiObject obj)
    {
        if (!groupBet)
        {
            int newPoints;
            int currentPoints = KiiUser.CurrentUser.GetInt("base_points");

            if (!changeBet)
            {
                // Uses the same formula as the balance check, so the deduction matches what was
                // checked as long as tickets and changeBet have not changed in between.
                newPoints = currentPoints - tickets * ticketValue; 
            }
            else
            {
                newPoints = currentPoints - (tickets - minTickets) * ticketValue;
            }
            Debug.Log(currentPoints);
            Debug.Log(tickets + "-" + minTickets + "*" + ticketValue + "=" + ((tickets - minTickets) * ticketValue));
            Debug.Log(newPoints);
            KiiHelper.CustomFields(new string[] { "base_points" }, new object[] { newPoints });
            pointsNumber.text = newPoints + "p";
            ApplicationController.GetInstance().customizationController.gameObject.SetActive(true);
            ApplicationController.GetInstance().alertViewController.SetDescription(LocalizationManager.GetTranslation("added_to_your_plays"));
            ApplicationController.GetInstance().alertViewController.Show(2);
            ApplicationController.GetInstance().bottomMenuViewController.gamesBadge.SetActive(true);
            ShowMinimalWindow();
            // Removing the handler keeps a later bet from running this twice; MakeBet and
            // MakeGroupBet add it again each time.
            KiiHelper.OnObjectCreatedInAppBucket -= BetSent;

            if (GameObject.Find("RecordPanel") != null)
            {
                GameObject.Find("RecordPanel").GetComponent<GamesRecordViewController>().Reload();
            }
        }
        else
        {
            int newPoints;
            // The group balance comes from ApplicationController.groupPoints, not from the server.
            int currentPoints = ApplicationController.GetInstance().groupPoints;

            if (!changeBet)
            {
                newPoints = currentPoints - tickets * ticketValue;
            }
            else
            {
                newPoints = currentPoints - (tickets - minTickets) * ticketValue;
            }
            //add points to group
            KiiGroup group = KiiGroup.CreateByUri(new Uri(currentGroupUri));
            KiiQuery query = new KiiQuery();
            // The new balance is computed before the query and captured by the lambda. On a query
            // error nothing further happens here.
            group.Bucket("info").Query(query, ((result, e3) =>
            {
                if (e3 != null)
                {
                    return;
                }
                result[0][KiiUser.CurrentUser.ID] = newPoints;
                ApplicationController.GetInstance().groupPoints = newPoints;
                // This label is looked up by the GameObject name "PointsText" instead of through
                // pointsNumber.
                GameObject.Find("PointsText").GetComponent<Text>().text = newPoints + "p";
                result[0].Save();
                ApplicationController.GetInstance().alertViewController.Hide();
                ShowMinimalWindow();
                KiiHelper.OnObjectCreatedInAppBucket -= BetSent;
                if (GameObject.Find("RecordPanel") != null)
                {
                    GameObject.Find("RecordPanel").GetComponent<GamesRecordViewController>().Reload();
                }
            }));
        }

    }

    /// <summary>
    /// Adds one base step at once, then starts the repeat coroutine by name so the matching string
    /// in StopCoroutine can stop it.
    /// </summary>
    public void OnAddTicketButtonDown()
    {
        tickets += intRates[0];
        ticketText.text = tickets.ToString();
        StartCoroutine("AddTickets");
    }

    /// <summary>
    /// Stops the repeat, resets the shared acceleration so the next hold starts at the smallest
    /// step, and refreshes the price label with the final count.
    /// </summary>
    public void OnAddTicketButtonUp()
    {
        StopCoroutine("AddTickets");
        currentRate = 0;
        countRate = 0;
        ChangePlayLabel();
    }

    /// <summary>
    /// Runs until stopped, once every 0.4 s of unscaled time. Holding for 2.4 s adds 10 + 6 * 10 =
    /// 70 tickets; after that each repeat adds 15, then 20, then 30 for as long as the button is
    /// held. No upper limit is applied.
    /// </summary>
    IEnumerator AddTickets()
    {
        while (true)
        {
            yield return new WaitForSecondsRealtime(0.4f);
            tickets += intRates[currentRate];
            countRate++;
            if (countRate > 5 && currentRate < (intRates.Length - 1))
            {
                currentRate++;
                countRate = 0;
            }
            ticketText.text = tickets.ToString();
        }
    }

    /// <summary>
    /// Mirrors adding, but clamped so the count never drops below minTickets; when changing a bet,
    /// the tickets already paid for can't be removed.
    /// </summary>
    public void OnRemoveTicketButtonDown()
    {
        tickets -= intRates[0];
        if (tickets < minTickets)
        {
            tickets = minTickets;
        }
        ticketText.text = tickets.ToString();

        StartCoroutine("RemoveTickets");
    }

    /// <summary>
    /// Same reset and label refresh as OnAddTicketButtonUp.
    /// </summary>
    public void OnRemoveTicketButtonUp()
    {
        currentRate = 0;
        countRate = 0;
        StopCoroutine("RemoveTickets");
        ChangePlayLabel();
    }

    /// <summary>
    /// Mirrors AddTickets, with the clamp applied after every step; the step still grows while the
    /// count sits at the floor.
    /// </summary>
    IEnumerator RemoveTickets()
    {
        while (true)
        {
            yield return new WaitForSecondsRealtime(0.4f);
            tickets -= intRates[currentRate];
            if (tickets < minTickets)
            {
                tickets = minTickets;
            }
            countRate++;
            if (countRate > 5 && currentRate < (intRates.Length - 1))
            {
                currentRate++;
                countRate = 0;
            }
            ticketText.text = tickets.ToString();
        }
    }

    /// <summary>
    /// Temperatures step by 1, 2, 5, then 10 degrees on the same schedule as tickets. No range is
    /// enforced on either temperature.
    /// </summary>
    public void OnAddMaxTemperatureButtonDown()
    {
        //increase temperature by one
        maxTemperature += floatRates[0];
        // Rounding to one decimal affects only the label; the stored float keeps its full value
        // until MakeBet rounds it.
        maxTemperatureText.text = Math.Round(maxTemperature,1).ToString();
        StartCoroutine("AddMaxTemperature");
    }

    /// <summary>
    /// Resets the shared acceleration state but leaves the price label alone, since temperature
    /// doesn't change cost.
    /// </summary>
    public void OnAddMaxTemperatureButtonUp()
    {
        currentRate = 0;
        countRate = 0;
        StopCoroutine("AddMaxTemperature");
    }

    /// <summary>
    /// Same timing as AddTickets, driven by floatRates: holding for 2.4 s raises the value by 1 + 6
    /// * 1 = 7 degrees.
    /// </summary>
    IEnumerator AddMaxTemperature()
    {
        while (true)
        {
            yield return new WaitForSecondsRealtime(0.4f);
            maxTemperature += floatRates[currentRate];
            countRate++;
            if (countRate > 5 && currentRate < (floatRates.Length - 1))
            {
                currentRate++;
                countRate = 0;
            }
            maxTemperatureText.text = Math.Round(maxTemperature,1).ToString();
        }
    }

    /// <summary>
    /// Lowers the maximum by one base step and starts the decreasing repeat.
    /// </summary>
    public void OnRemoveMaxTemperatureButtonDown()
    {
        //decrease temperature by one
        maxTemperature -= floatRates[0];
        maxTemperatureText.text = Math.Round(maxTemperature, 1).ToString();
        StartCoroutine("RemoveMaxTemperature");
    }

    public void OnRemoveMaxTemperatureButtonUp()
    {
        currentRate = 0;
        countRate = 0;
        StopCoroutine("RemoveMaxTemperature");
    }

    /// <summary>
    /// Mirror of AddMaxTemperature, subtracting each step.
    /// </summary>
    IEnumerator RemoveMaxTemperature()
    {
        while (true)
        {
            yield return new WaitForSecondsRealtime(0.4f);
            maxTemperature -= floatRates[currentRate];
            countRate++;
            if (countRate > 5 && currentRate < (floatRates.Length - 1))
            {
                currentRate++;
                countRate = 0;
            }
            maxTemperatureText.text = Math.Round(maxTemperature,1).ToString();
        }
    }

    /// <summary>
    /// Raises the minimum by one base step and starts the increasing repeat.
    /// </summary>
    public void OnAddMinTemperatureButtonDown()
    {
        //increase temperature by one
        minTemperature += floatRates[0];
        minTemperatureText.text = Math.Round(minTemperature, 1).ToString();
        StartCoroutine("AddMinTemperature");
    }

    public void OnAddMinTemperatureButtonUp()
    {
        currentRate = 0;
        countRate = 0;
        StopCoroutine("AddMinTemperature");
    }

    /// <summary>
    /// Same accelerating loop as AddMaxTemperature, applied to minTemperature.
    /// </summary>
    IEnumerator AddMinTemperature()
    {
        while (true)
        {
            yield return new WaitForSecondsRealtime(0.4f);
            minTemperature += floatRates[currentRate];
            countRate++;
            if (countRate > 5 && currentRate < (floatRates.Length - 1))
            {
                currentRate++;
                countRate = 0;
            }
            minTemperatureText.text = Math.Round(minTemperature, 1).ToString();
        }
    }

    /// <summary>
    /// Lowers the minimum by one base step and starts the decreasing repeat.
    /// </summary>
    public void OnRemoveMinTemperatureButtonDown()
    {
        //decrease temperature by one
        minTemperature -= floatRates[0];
        minTemperatureText.text = Math.Round(minTemperature, 1).ToString();
        StartCoroutine("RemoveMinTemperature");
    }

    public void OnRemoveMinTemperatureButtonUp()
    {
        currentRate = 0;
        countRate = 0;
        StopCoroutine("RemoveMinTemperature");
    }

    /// <summary>
    /// Mirror of AddMinTemperature, subtracting each step.
    /// </summary>
    IEnumerator RemoveMinTemperature()
    {
        while (true)
        {
            yield return new WaitForSecondsRealtime(0.4f);
            minTemperature -= floatRates[currentRate];
            countRate++;
            if (countRate > 5 && currentRate < (floatRates.Length - 1))
            {
                currentRate++;
                countRate = 0;
            }
            minTemperatureText.text = Math.Round(minTemperature, 1).ToString();
        }
    }

    /// <summary>
    /// Flips the precipitation choice and swaps the icon; currentPrep is what MakeBet stores as
    /// precipitations.
    /// </summary>
    public void TogglePrecipitation()
    {
        if (currentPrep)
        {
            precipitationRawImage.texture = precipitationOff;
            currentPrep = false;
        }
        else
        {
            precipitationRawImage.texture = precipitationOn;
            currentPrep = true;
        }
    }

    /// <summary>
    /// Schedules the result notification ten seconds from now.
    /// </summary>
    public void TestNotification()
    {
        ScheduleLocalNotification(CreateNotification(10, eNotificationRepeatInterval.NONE));
    }

    public void MakeBet()
    {
        // Subscribed before the create call so the created-object event from KiiHelper reaches
        // BetSent.
        KiiHelper.OnObjectCreatedInAppBucket += BetSent;
        string metric;
        // Metrics == 1 selects Celsius. Any other value, including an unset key for which GetInt
        // returns 0, records Fahrenheit.
        if (PlayerPrefs.GetInt("Metrics") == 1)
        {
            metric = "C";
        }
        else
        {
            metric = "F";
        }
        if (!changeBet)
        {
            RegisterAnalyticsBasics(0, 0);
            DateTime lastTomorrow;
            // Takes the selected day, sets it to 23:59:59 and shifts it back by
            // countryController.timezone hours to get lastTomorrow.
            DateTime currentDayDatetime = DateTime.Parse(String.Format("{0:yyyy-MM-dd}", ApplicationController.GetInstance().selectedDate));
            currentDayDatetime = currentDayDatetime.Add(new TimeSpan(23, 59, 59));
            lastTomorrow = currentDayDatetime.Subtract(new TimeSpan(ApplicationController.GetInstance().countryController.timezone, 0, 0));

            TimeSpan timeDifferenceActual = lastTomorrow.Subtract(DateTime.Now.Subtract(ApplicationController.GetInstance().timeOffset));
            DateTime notifyDate;
            // The results reminder fires at 10:00 on lastTomorrow's day, or the day after when
            // lastTomorrow's hour is past 10. With timezone 2, the time becomes 21:59:59 and the
            // reminder lands at 10:00 the next day; with timezone -3 it becomes 02:59:59 of the
            // next day and fires at 10:00 that day.
            if (lastTomorrow.Hour > 10)
            {
                DateTime currentDay = new DateTime(lastTomorrow.Year, lastTomorrow.Month, lastTomorrow.Day, 10, 0, 0);
                notifyDate = currentDay.AddDays(1);
            }
            else
            {
                notifyDate = new DateTime(lastTomorrow.Year, lastTomorrow.Month, lastTomorrow.Day, 10, 0, 0);
            }

            // Seconds from the device clock until that moment, passed to the scheduler as a delay.
            TimeSpan timeDifference = notifyDate.Subtract(DateTime.Now);

            DateTime nextSunday = ApplicationController.GetInstance().currentTime.AddDays(7 - (int)ApplicationController.GetInstance().currentTime.DayOfWeek);     
            DateTime sunday = new DateTime(nextSunday.Year, nextSunday.Month, nextSunday.Day, 10, 0, 0);
            TimeSpan timeDifferenceSunday = sunday.Subtract(DateTime.Now);
            // An empty marker file named b plus year, month and day without zero padding allows
            // only one reminder per notify date, however many bets point to it.
            if (!File.Exists(Application.persistentDataPath + "/b" + notifyDate.Year + notifyDate.Month + notifyDate.Day))
            {
                File.Create(Application.persistentDataPath + "/b" + notifyDate.Year + notifyDate.Month + notifyDate.Day);
                ScheduleLocalNotification(CreateNotification((long)timeDifference.TotalSeconds, eNotificationRepeatInterval.NONE));
            }

            // Creates the Bets record. points stores the full ticket price; date is MM/dd/yyyy and
            // new_date is yyyy-MM-dd of the selected day, and BetSent runs when KiiHelper reports
            // the created object.
            KiiHelper.CreateObjectInAppBucket("Bets", new string[] { "ticket_number", "points", "min_temperature", "max_temperature",
            "precipitations", "location", "latitude", "longitude", "date", "new_date", "metric", "user", "time_diff", "geo_city", "geo_country" },
            new object[] { tickets, (tickets * ticketValue), Math.Round(minTemperature, 1), Math.Round(maxTemperature, 1),
            currentPrep, ApplicationController.GetInstance().countryController.currentCityName, ApplicationController.GetInstance().countryController.currentLat, ApplicationController.GetInstance().countryController.currentLon,
            String.Format("{0:MM/dd/yyyy}", ApplicationController.GetInstance().selectedDate), String.Format("{0:yyyy-MM-dd}", ApplicationController.GetInstance().selectedDate),
                metric, KiiUser.CurrentUser.ID, ApplicationController.GetInstance().countryController.timezone, ApplicationController.GetInstance().countryController.geoCity, ApplicationController.GetInstance().countryController.geoCountry});  
        }
        else
        {
            // Changing edits the existing bet at selectedUri: after Refresh, the five bet fields
            // are overwritten and saved. Location, date and metric fields keep their stored
            // values.
            RegisterAnalyticsBasics(0, 1);
            KiiObject obj = KiiObject.CreateByUri(new Uri(ApplicationController.GetInstance().selectedUri));
            obj.Refresh((refreshedObj, e) =>
            {
                obj["ticket_number"] = tickets;
                obj["points"] = (tickets * ticketValue);
                obj["min_temperature"] = Math.Round(minTemperature, 1);
                obj["max_temperature"] = Math.Round(maxTemperature, 1);
                obj["precipitations"] = currentPrep;
                // A failed save hides the loading alert, shows customization again and drops the
                // BetSent handler. Success calls BetSent directly, since this path makes no
                // CreateObjectInAppBucket call.
                obj.Save((updatedObj, e1) =>
                {
                    if (e1 != null)
                    {
                        //conflict
                        ApplicationController.GetInstance().alertViewController.Hide();
                        ApplicationController.GetInstance().customizationController.gameObject.SetActive(true);
                        KiiHelper.OnObjectCreatedInAppBucket -= BetSent;
                        return;
                    }
                    ApplicationController.GetInstance().alertViewController.Hide();
                    BetSent(updatedObj);
                });
            });
        }

    }

    /// <summary>
    /// Group form of MakeBet, with the same reminder and record logic. It adds group_name and
    /// group_uri fields and a Sunday reminder, and sets groupBet to true so BetSent takes the group
    /// path.
    /// </summary>
    public void MakeGroupBet()
    {
        KiiHelper.OnObjectCreatedInAppBucket += BetSent;
        string metric;
        if (PlayerPrefs.GetInt("Metrics") == 1)
        {
            metric = "C";
        }
        else
        {
            metric = "F";
        }
        if (!changeBet)
        {
            RegisterAnalyticsBasics(1, 0);
            DateTime lastTomorrow;
            DateTime currentDayDatetime = DateTime.Parse(String.Format("{0:yyyy-MM-dd}", ApplicationController.GetInstance().selectedDate));
            currentDayDatetime = currentDayDatetime.Add(new TimeSpan(23, 59, 59));
            lastTomorrow = currentDayDatetime.Subtract(new TimeSpan(ApplicationController.GetInstance().countryController.timezone, 0, 0));

            DateTime notifyDate;
            if (lastTomorrow.Hour > 10)
            {
                DateTime currentDay = new DateTime(lastTomorrow.Year, lastTomorrow.Month, lastTomorrow.Day, 10, 0, 0);
                notifyDate = currentDay.AddDays(1);
            }
            else
            {
                notifyDate = new DateTime(lastTomorrow.Year, lastTomorrow.Month, lastTomorrow.Day, 10, 0, 0);
            }

            TimeSpan timeDifference = notifyDate.Subtract(DateTime.Now);

            TimeSpan timeDifferenceActual = lastTomorrow.Subtract(DateTime.Now.Subtract(ApplicationController.GetInstance().timeOffset));

            DateTime nextSunday = ApplicationController.GetInstance().currentTime.AddDays(7 - (int)ApplicationController.GetInstance().currentTime.DayOfWeek);      
            // The Sunday reminder is set for 12:00 of the coming Sunday, computed from the server
            // time; its marker file uses an s prefix.
            DateTime sunday = new DateTime(nextSunday.Year, nextSunday.Month, nextSunday.Day, 12, 0, 0);
            TimeSpan timeDifferenceSunday = sunday.Subtract(DateTime.Now);
            if (!File.Exists(Application.persistentDataPath + "/b" + notifyDate.Year + notifyDate.Month + notifyDate.Day))
            {
                File.Create(Application.persistentDataPath + "/b" + notifyDate.Year + notifyDate.Month + notifyDate.Day);
                ScheduleLocalNotification(CreateNotification((long)timeDifference.TotalSeconds, eNotificationRepeatInterval.NONE));

                // Nested inside the daily check, so the Sunday reminder is only considered when a
                // new daily reminder was just scheduled.
                if (!File.Exists(Application.persistentDataPath + "/s" + sunday.Year + sunday.Month + sunday.Day))
                {
                    File.Create(Application.persistentDataPath + "/s" + sunday.Year + sunday.Month + sunday.Day);
                    ScheduleLocalNotification(CreateNotificationForSunday((long)timeDifferenceSunday.TotalSeconds, eNotificationRepeatInterval.NONE));
                }
            }
            groupBet = true;
            KiiHelper.CreateObjectInAppBucket("Bets", new string[] { "group_name", "group_uri", "ticket_number", "points", "min_temperature", "max_temperature",
            "precipitations", "location", "latitude", "longitude", "date", "new_date", "metric", "user", "time_diff", "geo_city", "geo_country" },
            new object[] { currentGroupName.text, currentGroupUri, tickets, (tickets * ticketValue), Math.Round(minTemperature, 1), Math.Round(maxTemperature, 1),
            currentPrep, ApplicationController.GetInstance().countryController.currentCityName, ApplicationController.GetInstance().countryController.currentLat, ApplicationController.GetInstance().countryController.currentLon,
            String.Format("{0:MM/dd/yyyy}", ApplicationController.GetInstance().selectedDate), String.Format("{0:yyyy-MM-dd}", ApplicationController.GetInstance().selectedDate),
                metric, KiiUser.CurrentUser.ID, ApplicationController.GetInstance().countryController.timezone, ApplicationController.GetInstance().countryController.geoCity, ApplicationController.GetInstance().countryController.geoCountry});     
        }
        else
        {
            RegisterAnalyticsBasics(1, 1);
            KiiObject obj = KiiObject.CreateByUri(new Uri(ApplicationController.GetInstance().selectedUri));
            obj.Refresh((refreshedObj, e) =>
            {
                obj["ticket_number"] = tickets;
                obj["points"] = (tickets * ticketValue);
                obj["min_temperature"] = Math.Round(minTemperature, 1);
                obj["max_temperature"] = Math.Round(maxTemperature, 1);
                obj["precipitations"] = currentPrep;
                obj.Save((updatedObj, e1) =>
                {
                    // On failure this hides the alert and unsubscribes, but leaves customization
                    // alone, since PlayGroup never hid it.
                    if (e1 != null)
                    {
                        //conflict
                        ApplicationController.GetInstance().alertViewController.Hide();
                        KiiHelper.OnObjectCreatedInAppBucket -= BetSent;
                        return;
                    }
                    ApplicationController.GetInstance().alertViewController.Hide();
                    BetSent(updatedObj);
                });
            });
        }

    }

    /// <summary>
    /// Passes the notification to the native plugin's notification service and returns the string
    /// it gives back.
    /// </summary>
    private string ScheduleLocalNotification(CrossPlatformNotification _notification)
    {
        return NPBinding.NotificationService.ScheduleLocalNotification(_notification);
    }

    /// <summary>
    /// Builds a notification that fires _fireAfterSec seconds from now, with empty title and body;
    /// Start uses it. The three builders share sound, icon, user info and iOS action, and differ
    /// only in title and body.
    /// </summary>
    private CrossPlatformNotification CreateNotificationTest(long _fireAfterSec, eNotificationRepeatInterval _repeatInterval)
    {
        var _userInfo = new Dictionary<string, string>();
        _userInfo["data"] = "custom data";

        var _iosSpecificProperties = new CrossPlatformNotification.iOSSpecificProperties()
        {
            HasAction = true,
            AlertAction = "alert action"
        };

        var _androidSpecificProperties = new CrossPlatformNotification.AndroidSpecificProperties()
        {
            ContentTitle = string.Empty,
            TickerText = "ticker ticks over here",
            LargeIcon = "METEO_07.png"
        };

        CrossPlatformNotification _notification = new CrossPlatformNotification()
        {
            AlertBody = string.Empty,
            FireDate = DateTime.Now.AddSeconds(_fireAfterSec),
            RepeatInterval = _repeatInterval,
            SoundName = "Notification.mp3",
            UserInfo = _userInfo,
            iOSProperties = _iosSpecificProperties,
            AndroidProperties = _androidSpecificProperties
        };

        return _notification;
    }

    /// <summary>
    /// Result reminder used by MakeBet, MakeGroupBet and TestNotification.
    /// </summary>
    private CrossPlatformNotification CreateNotification(long _fireAfterSec, eNotificationRepeatInterval _repeatInterval)
    {
        var _userInfo = new Dictionary<string, string>();
        _userInfo["data"] = "custom data";

        var _iosSpecificProperties = new CrossPlatformNotification.iOSSpecificProperties()
        {
            HasAction = true,
            AlertAction = "alert action"
        };

        var _androidSpecificProperties = new CrossPlatformNotification.AndroidSpecificProperties()
        {
            ContentTitle = "Prediction finished",
            TickerText = "ticker ticks over here",
            LargeIcon = "METEO_07.png"
        };

        CrossPlatformNotification _notification = new CrossPlatformNotification()
        {
            AlertBody = "Check the results",
            FireDate = DateTime.Now.AddSeconds(_fireAfterSec),
            RepeatInterval = _repeatInterval,
            SoundName = "Notification.mp3",
            UserInfo = _userInfo,
            iOSProperties = _iosSpecificProperties,
            AndroidProperties = _androidSpecificProperties
        };

        return _notification;
    }

    /// <summary>
    /// Sunday reminder used only by MakeGroupBet.
    /// </summary>
    private CrossPlatformNotification CreateNotificationForSunday(long _fireAfterSec, eNotificationRepeatInterval _repeatInterval)
    {
        var _userInfo = new Dictionary<string, string>();
        _userInfo["data"] = "custom data";

        var _iosSpecificProperties = new CrossPlatformNotification.iOSSpecificProperties()
        {
            HasAction = true,
            AlertAction = "alert action"
        };

        var _androidSpecificProperties = new CrossPlatformNotification.AndroidSpecificProperties()
        {
            ContentTitle =  "It's Sunday" ,  
            TickerText = "ticker ticks over here",
            LargeIcon = "METEO_07.png"
        };

        CrossPlatformNotification _notification = new CrossPlatformNotification()
        {
            AlertBody = "Don't forget to enter",   
            FireDate = DateTime.Now.AddSeconds(_fireAfterSec),
            RepeatInterval = _repeatInterval,
            SoundName = "Notification.mp3",
            UserInfo = _userInfo,
            iOSProperties = _iosSpecificProperties,
            AndroidProperties = _androidSpecificProperties
        };

        return _notification;
    }

    /// <summary>
    /// Logs one analytics event per bet. group 1 gives the label GROUP BET, otherwise INDIVIDUAL
    /// BET; change 1 gives the action CHANGE BET, otherwise MAKE BET. It returns without logging
    /// when no ApplicationController instance exists.
    /// </summary>
    private void RegisterAnalyticsBasics(int group, int change)
    {
        ApplicationController appController;
        NavigationController nav;
        if (ApplicationController.GetInstance() != null)
        {
            appController = ApplicationController.GetInstance();
            nav = appController.navigationController;
        }
        else
        {
            return;
        }

        string action = "MAKE BET";
        string label = string.Empty;
        if (change == 1)
        {
            action = "CHANGE BET";
        }

        if (group == 1)
        {
            label = "GROUP BET";
        }
        else
        {
            label = "INDIVIDUAL BET";
        }

        string userCode = string.Empty;
        string age = string.Empty;
        string gender = string.Empty;
        if (KiiUser.CurrentUser.Has("code"))
        {
            userCode = KiiUser.CurrentUser.GetString("code");
        }
        if (KiiUser.CurrentUser.Has("birthday"))
        {
            string pattern = "dd/MM/yyyy";
            DateTime dt = DateTime.Now;
            DateTime userDT;
            // A birthday string containing "s" is parsed from its first 10 characters only;
            // otherwise the whole string must match dd/MM/yyyy exactly.
            if (KiiUser.CurrentUser.GetString("birthday").Contains("s"))
            {
                userDT = DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday").Substring(0, 10), pattern, System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                userDT = DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday"), pattern, System.Globalization.CultureInfo.InvariantCulture);
            }
            // Both dates are packed as yyyyMMdd integers. Subtracting and dividing by 10000 yields
            // whole years, because the lower four digits borrow a year when this year's birthday
            // hasn't arrived.
            int now = (dt.Year * 100 + dt.Month) * 100 + dt.Day;
            int dob = (userDT.Year * 100 + userDT.Month) * 100 + userDT.Day;

            age = ((now - dob) / 10000).ToString();
        }
        if (KiiUser.CurrentUser.Has("gender"))
        {
            gender = KiiUser.CurrentUser.GetString("gender");
        }

        // Sends one BET event with value 1 and twelve custom dimensions: user type, code, age,
        // gender, app version, current and previous view names, platform, user ID and three geo
        // fields. Missing profile fields are sent as empty strings.
        appController.googleAnalytics.LogEvent(
            new EventHitBuilder()
                .SetEventCategory("BET")
                .SetEventAction(action)
                .SetEventLabel(label)
                .SetEventValue(1)
                .SetCustomDimension(1, "User")
                .SetCustomDimension(2, userCode)
                .SetCustomDimension(3, age)
                .SetCustomDimension(4, gender)
                .SetCustomDimension(5, Application.version)
                .SetCustomDimension(6, nav.currentView.GetComponent<GenericViewController>().viewName)
                .SetCustomDimension(7, nav.previousView.GetComponent<GenericViewController>().viewName)
                .SetCustomDimension(8, Application.platform.ToString())
                .SetCustomDimension(9, KiiUser.CurrentUser.ID)
                .SetCustomDimension(10, appController.countryController.geoCity)
                .SetCustomDimension(11, appController.countryController.geoAdArea)
                .SetCustomDimension(12, appController.countryController.geoCountry));
    }
}
