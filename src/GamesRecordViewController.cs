/*
 * Shows the logged-in user's latest bets from the Kii "Bets" bucket as a list of prefab entries,
 * either the bets that have a group or the ones that do not. Reload removes the shown entries and
 * queries up to twenty bets, newest first. ObjectRetrieved then makes one hidden entry per bet,
 * and CreateObject refreshes that bet, fills its entry and shows it. The shared reloads counter
 * lets late answers and retries detect that they are stale. Open bets get a countdown coroutine
 * that calls Reload when it reaches zero. SetPrizeValue loads prize ranges before it reloads.
 */
using KiiCorp.Cloud.Storage;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class GamesRecordViewController : MonoBehaviour {

    /// <summary>
    /// Prefab instantiated once per bet. CreateObject reads every field through a
    /// PlayedGameComponentController on its root, so the prefab must carry one.
    /// </summary>
    public GameObject betComponentPrefab;
    public Transform betComponentParent;
    public GameObject actionCallText;
    /// <summary>
    /// Chooses the query Reload builds: true lists bets that have a string group_uri field, false
    /// lists bets without one.
    /// </summary>
    public bool groupMode = false;
    /// <summary>
    /// Starts true and is cleared once any result lists a bet. After that, an empty result keeps
    /// the hint hidden.
    /// </summary>
    private bool showActionCallText = true;

    /// <summary>
    /// Entries made by ObjectRetrieved. Reload destroys each of them before it queries again.
    /// </summary>
    private List<GameObject> betComponents = new List<GameObject>();
    // Counts the reloads, so that the answer to an earlier one is dropped.
    private int reloads = 0;

    /// <summary>
    /// Only a logged-in user triggers a load, through SetPrizeValue, which reloads the list once
    /// the config arrives.
    /// </summary>
    private void OnEnable()
    {
        if(ApplicationController.GetInstance().userLogged)
        {
            SetPrizeValue();
        }
    }

    public void SetGroupMode()
    {
        // Both mode setters change the flag before calling Reload, so the new query already uses
        // the chosen mode.
        ApplicationController.GetInstance().games.SetRecordPanel();
        groupMode = true;
        Reload();
    }

    public void SetIndividualMode()
    {
        ApplicationController.GetInstance().games.SetRecordPanel();
        groupMode = false;
        Reload();
    }

    public void SetPrizeValue()
    {
        // Reads min1 to max3 from one fixed object in the Config bucket into ApplicationController
        // and then reloads. On error it returns quietly, so this path triggers no reload.
        KiiObject kiiObject = Kii.Bucket("Config").NewKiiObject("7b556600-58d6-11e8-b7a2-06595e3e735b");
        kiiObject.Refresh((refreshedObj, e) =>
        {
            if (e != null)
            {
                return;
            }
            ApplicationController.GetInstance().min1 = refreshedObj.GetInt("min1");
            ApplicationController.GetInstance().max1 = refreshedObj.GetInt("max1");
            ApplicationController.GetInstance().min2 = refreshedObj.GetInt("min2");
            ApplicationController.GetInstance().max2 = refreshedObj.GetInt("max2");
            ApplicationController.GetInstance().min3 = refreshedObj.GetInt("min3");
            ApplicationController.GetInstance().max3 = refreshedObj.GetInt("max3");
            Reload();
        });
    }

    public void Reload()
    {
        actionCallText.SetActive(false);
        foreach (GameObject betComponent in betComponents)
        {
            Destroy(betComponent);
        }
        // The number is taken before the login check, so even without a user, any pending answer
        // or retry from an earlier reload becomes stale.
        int reload = ++reloads;
        if(ApplicationController.GetInstance().userLogged)
        {
            KiiQuery query;
            if (groupMode)
            {
                query = new KiiQuery(KiiClause.And(KiiClause.Equals("user", KiiUser.CurrentUser.ID), KiiClause.HasField("group_uri", FieldType.STRING)));
            }
            else
            {
                query = new KiiQuery(KiiClause.And(KiiClause.Equals("user", KiiUser.CurrentUser.ID), KiiClause.Not(KiiClause.HasField("group_uri", FieldType.STRING))));
            }
            // Sorting by new_date and capping at twenty means only the twenty newest bets of the
            // chosen mode can appear.
            query.SortByDesc("new_date");
            query.Limit = 20;
            Kii.Bucket("Bets").Query(query, (result, e) =>
            {
                if (reload != reloads)
                {
                    // A later reload has cleared the list and asked again.
                    return;
                }
                if (e != null)
                {
                    // The retry gets this reload's number, so ReloadLater skips it if another
                    // reload happened meanwhile.
                    StartCoroutine(ReloadLater(reload));
                }
                else
                {
                    ObjectRetrieved(result);
                }
            });
        }
    }

    private void OnDisable()
    {
    }

    private void ObjectRetrieved(KiiQueryResult<KiiObject> bets)
    {
        // Example: if the first result is empty, the hint shows. A later result with three bets
        // clears the flag, and a following empty result then hides the hint.
        if(bets.Count < 1 && showActionCallText)
        {
            actionCallText.SetActive(true);
        }
        else
        {
            actionCallText.SetActive(false);
        }
        foreach (KiiObject bet in bets)
        {
            GameObject betComponent = Instantiate(betComponentPrefab, betComponentParent);
            // The entry stays hidden until its own refresh has filled every field, and is shown at
            // the end of that callback. It is tracked at once, so a reload meanwhile removes it too.
            betComponent.SetActive(false);
            betComponents.Add(betComponent);
            CreateObject(betComponent, bet);
            showActionCallText = false;
        }
    }

    private void CreateObject(GameObject betComponent, KiiObject obj)
    {
        obj.Refresh((refreshedObj, e) =>
        {
            if (betComponent == null)
            {
                // A reload removed this entry while it was being refreshed.
                return;
            }
            betComponent.GetComponent<PlayedGameComponentController>().betMinTemperature.text = refreshedObj.GetString("min_temperature");
            betComponent.GetComponent<PlayedGameComponentController>().betMaxTemperature.text = refreshedObj.GetString("max_temperature");
            // The entry's id field holds the bet object's Uri, not a stored field of the bet.
            betComponent.GetComponent<PlayedGameComponentController>().id.text = refreshedObj.Uri.ToString();
            betComponent.GetComponent<PlayedGameComponentController>().latitude.text = refreshedObj.GetString("latitude");
            betComponent.GetComponent<PlayedGameComponentController>().longitude.text = refreshedObj.GetString("longitude");
            // resolved is only written when the bet has it, so otherwise the prefab's value stays.
            if (refreshedObj.Has("resolved"))
            {
                betComponent.GetComponent<PlayedGameComponentController>().resolved = refreshedObj.GetBoolean("resolved");
            }
            if(refreshedObj.Has("group_name"))
            {
                betComponent.GetComponent<PlayedGameComponentController>().groupName.text = refreshedObj.GetString("group_name");
                betComponent.GetComponent<PlayedGameComponentController>().groupUri.text = refreshedObj.GetString("group_uri");
            }
            if (refreshedObj.GetBoolean("precipitations"))
            {
                betComponent.GetComponent<PlayedGameComponentController>().betPrecipitation.texture = ApplicationController.GetInstance().rainOn;
                betComponent.GetComponent<PlayedGameComponentController>().currentPrecipitationBool = true;
            }
            else
            {
                betComponent.GetComponent<PlayedGameComponentController>().betPrecipitation.texture = ApplicationController.GetInstance().rainOff;
                betComponent.GetComponent<PlayedGameComponentController>().currentPrecipitationBool = false;
            }

            betComponent.GetComponent<PlayedGameComponentController>().betTickets.text = refreshedObj.GetString("ticket_number");
            betComponent.GetComponent<PlayedGameComponentController>().betPoints.text = refreshedObj.GetString("points");

            // If status contains "won" in any case, the "won" translation has %number% replaced by
            // the status's first character. For example, "2 won" gives 2. Any other status shows
            // "expired", and no status shows "playing".
            if(refreshedObj.Has("status"))
            {
                if(refreshedObj.GetString("status").ToLower().Contains("won"))
                    betComponent.GetComponent<PlayedGameComponentController>().playingStatusAndPoints.text = I2.Loc.LocalizationManager.GetTranslation("won").Replace("%number%", refreshedObj.GetString("status").Substring(0, 1));
                else
                    betComponent.GetComponent<PlayedGameComponentController>().playingStatusAndPoints.text = I2.Loc.LocalizationManager.GetTranslation("expired");
            }
            else
                betComponent.GetComponent<PlayedGameComponentController>().playingStatusAndPoints.text = I2.Loc.LocalizationManager.GetTranslation("playing");

            if (refreshedObj.Has("new_date"))
            {
                betComponent.GetComponent<PlayedGameComponentController>().date.text = refreshedObj.GetString("new_date");
                string location = refreshedObj.GetString("location");
                // Only the part before the first comma is kept, for example "Paris, France"
                // becomes "Paris".
                if(location.Contains(","))
                {
                    location = location.Substring(0, location.IndexOf(","));
                }
                DateTime dateTime = DateTime.Parse(refreshedObj.GetString("new_date"));

                // The code "zh" is mapped to the zh-CN culture for the short date. Every other
                // language code goes straight to CultureInfo.
                if (I2.Loc.LocalizationManager.CurrentLanguageCode.Equals("zh"))
                {
                    betComponent.GetComponent<PlayedGameComponentController>().locationAndDate.text = location + ", " + dateTime.ToString("d", new CultureInfo("zh-CN"));
                }
                else
                {
                    betComponent.GetComponent<PlayedGameComponentController>().locationAndDate.text = location + ", " + dateTime.ToString("d", new CultureInfo(I2.Loc.LocalizationManager.CurrentLanguageCode));
                }

                // The deadline is the end of the bet day, new_date plus 23:59:59, moved back by
                // time_diff hours when that field exists. Example: midnight with time_diff 3 gives
                // 20:59:59 that day.
                DateTime date;
                if (refreshedObj.Has("time_diff"))
                {
                    DateTime dateTimeUTC = DateTime.Parse(refreshedObj.GetString("new_date"));
                    DateTime dateFinish = dateTimeUTC.Add(new TimeSpan(23, 59, 59));
                    date = dateFinish.Subtract(new TimeSpan(refreshedObj.GetInt("time_diff"), 0, 0));
                }
                else
                {
                    DateTime dateTimeUTC = DateTime.Parse(refreshedObj.GetString("new_date"));
                    date = dateTimeUTC.Add(new TimeSpan(23, 59, 59));
                }
                // Compared with the current time minus ApplicationController.timeOffset. While the
                // deadline is ahead, a countdown starts and the entry is marked unfinished.
                if (date > DateTime.Now.Subtract(ApplicationController.GetInstance().timeOffset))
                {
                    TimeSpan remainingTime = date.Subtract(DateTime.Now.Subtract(ApplicationController.GetInstance().timeOffset));
                    StartCoroutine(SubstractRemainingTime(betComponent.GetComponent<PlayedGameComponentController>().remainingTime, remainingTime));
                    betComponent.GetComponent<PlayedGameComponentController>().finished = false;
                }
                else
                {
                    // Past the deadline, a resolved bet clears the countdown and shows either its
                    // result object or "expired". An unresolved one shows "finished" and is marked
                    // finished.
                    if (refreshedObj.Has("resolved"))
                    {
                        betComponent.GetComponent<PlayedGameComponentController>().remainingTime.text = string.Empty;

                        if(refreshedObj.GetString("status").ToLower().Contains("won"))
                            betComponent.GetComponent<PlayedGameComponentController>().resultObject.SetActive(true);
                        else
                            betComponent.GetComponent<PlayedGameComponentController>().remainingTime.text = I2.Loc.LocalizationManager.GetTranslation("expired");

                        // Final temperatures are set only when final_min_temp exists. A final_rain
                        // of zero shows rainOff, and any other value shows rainOn.
                        if (refreshedObj.Has("final_min_temp"))
                        {
                            betComponent.GetComponent<PlayedGameComponentController>().finalMaxTemperature.text = refreshedObj.GetInt("final_max_temp").ToString();
                            betComponent.GetComponent<PlayedGameComponentController>().finalMinTemperature.text = refreshedObj.GetInt("final_min_temp").ToString();
                            betComponent.GetComponent<PlayedGameComponentController>().finalPrecipitationQuestion.text = string.Empty;
                            if (refreshedObj.GetInt("final_rain") == 0)
                            {
                                betComponent.GetComponent<PlayedGameComponentController>().finalPrecipitation.texture = ApplicationController.GetInstance().rainOff;
                            }
                            else
                            {
                                betComponent.GetComponent<PlayedGameComponentController>().finalPrecipitation.texture = ApplicationController.GetInstance().rainOn;
                            }
                        }
                        else
                        {
                            betComponent.GetComponent<PlayedGameComponentController>().finalPrecipitation.texture = ApplicationController.GetInstance().rainOn;
                        }
                    }
                    else
                    {
                        betComponent.GetComponent<PlayedGameComponentController>().remainingTime.text = I2.Loc.LocalizationManager.GetTranslation("finished");
                        betComponent.GetComponent<PlayedGameComponentController>().finished = true;
                    }

                }
            }
            else
            {
                // Without new_date, the whole location is shown with the first ten characters of
                // the date field.
                betComponent.GetComponent<PlayedGameComponentController>().locationAndDate.text = refreshedObj.GetString("location") + ", " + refreshedObj.GetString("date").Substring(0, 10);
            }
            // The entry becomes visible only here, after every field above has been set.
            betComponent.SetActive(true);
        });
    }

    /// <summary>
    /// Asks again a few seconds after a failed query, unless another reload came first. It stops
    /// with the panel, whose OnEnable loads the list again.
    /// </summary>
    IEnumerator ReloadLater(int reload)
    {
        // Waits five seconds before comparing the counter, so a reload made during the wait
        // cancels this retry.
        yield return new WaitForSeconds(5);
        if (reload == reloads)
        {
            Reload();
        }
    }

    /// <summary>
    /// Counts down from the given span one second at a time. Example: from 2s it shows 02, then 01,
    /// then 00. The zero check runs only after the wait, so 00 stays visible for a second before
    /// Reload is called and the loop stops.
    /// </summary>
    IEnumerator SubstractRemainingTime(Text remainingTimeComponent, TimeSpan remainingTime)
    {
        while (true)
        {
            // Days come from TimeSpan.Days, so a span of 30 hours shows as 01d 06h.
            remainingTimeComponent.text = string.Format("{0:00}d {1:00}h {2:00}m {3:00}s", remainingTime.Days, remainingTime.Hours, remainingTime.Minutes, remainingTime.Seconds);
            yield return new WaitForSeconds(1);
            if (remainingTime.Days == 0 && remainingTime.Hours == 0 && remainingTime.Minutes == 0 && remainingTime.Seconds == 0)
            {
                Reload();
                break;
            }
            remainingTime = remainingTime.Subtract(new TimeSpan(0, 0, 1));
        }
    }
}
