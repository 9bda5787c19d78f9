/*
 * Handles taps on one news item. On click it opens the item's link in the browser, then reloads
 * the item's Kii Cloud object to add one to its "clicks" counter and save it. Once the reload
 * returns, it logs a "NEWS CLICKED" Google Analytics event labelled with the item's title. The
 * event carries the user's code, computed age, gender, the app version, the current and previous
 * view names, the platform, the user ID and the geo data held by ApplicationController.
 */
using UnityEngine;
using UnityEngine.UI;
using KiiCorp.Cloud.Storage;
using System;
using TMPro;

public class NewsComponentController : MonoBehaviour
{
    public Text newsDateText;        
    public Text newsTitleText;        
    public Text newsDescriptionText;
    public Text newsBodyText;
    public Text newsRegionText;
    public RawImage newsRawImage;
    /// <summary>
    /// Address of the news object in Kii Cloud; OnClick loads it to update the click count.
    /// </summary>
    public Uri newsUri;
    public string url;
    /// <summary>
    /// Only read and written through getExpert and setExpert; nothing else in this class uses it.
    /// </summary>
    private bool expert;

    public bool getExpert() {
        return expert;
    }
    public void setExpert(bool expert) {
        this.expert = expert;
    }


    public void OnClick() {
        if (!string.IsNullOrEmpty(url)){
            if (url.StartsWith("http://") || url.StartsWith("https://")){
                Application.OpenURL(url);
            }else {
                Application.OpenURL("http://" + url);
            }
        }

        // Runs even when url is empty, so a click is counted whether or not a link was opened.
        KiiObject newsObject = KiiObject.CreateByUri(newsUri);
        newsObject.Refresh(delegate (KiiObject refreshedObj, Exception e)
        {
            // An object with no "clicks" field yet starts at 1 instead of being incremented.
            if (refreshedObj.Has("clicks")){
                int clicks = refreshedObj.GetInt("clicks");
                clicks = clicks + 1;
                refreshedObj["clicks"] = clicks;

                refreshedObj.Save(delegate (KiiObject savedObj, Exception e1)
                {
                });
            } else {
                refreshedObj["clicks"] = 1;
                refreshedObj.Save(delegate (KiiObject savedObj, Exception e1)
                {
                });
            }
            // Runs as soon as Save has been started, without waiting for its callback.
            RegisterAnalyticsBasics(refreshedObj.GetString("title"));
        });
    }
    /// <summary>
    /// Sends nothing unless an ApplicationController instance exists; the event value is always 1.
    /// </summary>
    private void RegisterAnalyticsBasics(string data)
    {
        ApplicationController ac;
        NavigationController nc;
        
        if (ApplicationController.GetInstance() != null) {
            ac = ApplicationController.GetInstance();
            nc = ac.navigationController;
        }else return;
        
        string analytics_category = "NEWS";
        string analytics_action = "NEWS CLICKED";
        string analytics_label = data;
        string analytics_dimension1 = "User";
        // Dimensions 2 to 4 stay empty strings when the user lacks the matching field.
        string analytics_dimension2 = String.Empty;
        string analytics_dimension3 = String.Empty;
        string analytics_dimension4 = String.Empty;
        if (KiiUser.CurrentUser.Has("code")){
            analytics_dimension2 = KiiUser.CurrentUser.GetString("code");
        }
        if (KiiUser.CurrentUser.Has("birthday")){
            string format = "dd/MM/yyyy";
            DateTime now = DateTime.Now;
            DateTime birthDay;
            // When the stored text contains "s", only its first 10 characters are parsed as
            // dd/MM/yyyy; otherwise the whole string must match that format.
            if (KiiUser.CurrentUser.GetString("birthday").Contains("s")){
                birthDay = DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday").Substring(0,10), format, System.Globalization.CultureInfo.InvariantCulture);
            }else {
                birthDay = DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday"), format, System.Globalization.CultureInfo.InvariantCulture);
            }
            
            // Packs each date as yyyymmdd so that integer division by 10000 gives whole years. A
            // birthday one day later in the year than today, 24 years back, gives a packed
            // difference of 239999, so the age is 23.
            int n = now.Year * 10000 + now.Month * 100 + now.Day;
            int b = birthDay.Year * 10000 + birthDay.Month * 100 + birthDay.Day;
            
            analytics_dimension3 = ((n - b) / 10000).ToString();
        }
        if (KiiUser.CurrentUser.Has("gender")){
            analytics_dimension4 = KiiUser.CurrentUser.GetString("gender");
        }
        ac.googleAnalytics.LogEvent(
            
            new EventHitBuilder()
            .SetEventCategory(analytics_category)
            .SetEventAction(analytics_action)
            .SetEventLabel(analytics_label)
            .SetEventValue(1)
            
            .SetCustomDimension(1, analytics_dimension1)
            .SetCustomDimension(2, analytics_dimension2)
            .SetCustomDimension(3, analytics_dimension3)
            .SetCustomDimension(4, analytics_dimension4)
            
            .SetCustomDimension(5, Application.version)
            .SetCustomDimension(6, nc.currentView.GetComponent<GenericViewController>().viewName)
            .SetCustomDimension(7, nc.previousView.GetComponent<GenericViewController>().viewName)
            .SetCustomDimension(8, Application.platform.ToString())
            .SetCustomDimension(9, KiiUser.CurrentUser.ID)
            .SetCustomDimension(10, ac.countryController.geoCity)
            .SetCustomDimension(11, ac.countryController.geoAdArea)
            .SetCustomDimension(12, ac.countryController.geoCountry)
        );
    }

}
