/*
 * Fetches the five-day forecast from the OpenWeatherMap forecast endpoint and passes it on through
 * two static events. Each request coroutine reads the unit setting and language from PlayerPrefs,
 * builds the query by coordinates or by city and country, waits on a WWW download and parses the
 * body with SimpleJSON. The current-forecast and check coroutines clear the cached hourlyData
 * whenever the unit setting differs from the last one seen, so a later hourly request downloads
 * again instead of replaying data in the old units. The hourly request itself reuses the cache
 * whenever it is present.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using SimpleJSON;

public class OpenWeatherAPIController : MonoBehaviour
{
	public string APIKey;
	public string langCode;
	public string countryCode;
	public string city;
	public string latitude;
	public string longitude;
	/// <summary>
	/// When true, requests query by lat and lon; otherwise they query by city and countryCode
	/// joined with a comma.
	/// </summary>
	public bool latlonMode;
	public bool metric;

	public float todayMinTemperature;
	public float todayMaxTemperature;
	public float todayCurrentTemp;
	public float todayPrepChance;
	public string todayWeather;
	public string todayWeatherLocalized;

    /// <summary>
    /// Holds the parsed root of the response for the current-forecast request; the hourly request
    /// replays hourlyData from cache.
    /// </summary>
    public JSONNode currentData;
    public JSONNode hourlyData;

    /// <summary>
    /// Unit string of the last request. It starts null, so the first GetCurrentForecast or
    /// CheckHourlyForecast always sees a change, clears hourlyData and records the unit.
    /// </summary>
    private string currentMetric;
    private string metricValue = string.Empty;

	//delegate estáticos
	public static event System.Action<JSONNode> OnDataRetrieved;
	/// <summary>
	/// Both events are static, so subscribers receive data from any instance, and both are raised
	/// with the parsed root node of the response.
	/// </summary>
	public static event System.Action<JSONNode> OnHourlyDataRetrieved;

	public void StartGetCurrentForecast(){
		StartCoroutine (GetCurrentForecast());
	}

    public void StartGetHourlyForecast() {
        StartCoroutine(GetHourlyForecast());
    }

    public void StartCheckHourlyForecast() {
        StartCoroutine(CheckHourlyForecast());
    }

    private IEnumerator GetCurrentForecast() {
        // PlayerPrefs.GetInt returns 0 for a missing key, so units stay imperial until Metrics is
        // set to 1.
        if (PlayerPrefs.GetInt("Metrics") == 1) {
            metricValue = "metric";
        }
        else {
            metricValue = "imperial";
        }

        if (currentMetric != metricValue) {
            hourlyData = null;
            currentMetric = metricValue;
        }

        string url;

        if (latlonMode) {
            url = "http://api.openweathermap.org/data/2.5/forecast?lat=" + latitude + "&lon=" + longitude + "&lang=" + PlayerPrefs.GetString("OpenWeatherChannelLanguage") + "&units=" + metricValue + "&appid=" + APIKey;
        }
        else {
            url = "http://api.openweathermap.org/data/2.5/forecast?q=" + city + "," + countryCode + "&lang=" + PlayerPrefs.GetString("OpenWeatherChannelLanguage") + "&units=" + metricValue + "&appid=" + APIKey;
        }

        WWW www = new WWW(url);

        // Suspends the coroutine until the download finishes; on error only the message is logged
        // and no event is raised.
        yield return www;

		if (www.error != null) {
			Debug.Log (www.error);
		}
		else {
            JSONNode json = JSON.Parse(www.text);

			// Reads the first entry of the list array, which is the earliest forecast slot;
			// SimpleJSON converts each node to float or string implicitly.
			todayMinTemperature = json["list"][0]["main"]["temp_min"];
			todayMaxTemperature  =json["list"][0]["main"]["temp_max"];
			todayCurrentTemp = json ["list"] [0] ["main"] ["temp"];
			todayWeather = json ["list"] [0] ["weather"] [0] ["main"];
			todayWeatherLocalized = json ["list"] [0] ["weather"] [0] ["description"];
            Debug.Log(todayWeatherLocalized);

			if (OnDataRetrieved != null) {
				OnDataRetrieved (json);
			}
		}
	}

    private IEnumerator GetHourlyForecast() {
        // A cached response is replayed at once with no network call. This method does not compare
        // the unit setting itself, so the cache is only dropped when GetCurrentForecast or
        // CheckHourlyForecast runs after a unit change.
        if (hourlyData != null) {
            Debug.Log("entry0");
            if (OnHourlyDataRetrieved != null) {
                OnHourlyDataRetrieved(hourlyData);
            }
        }
        else {
            if (PlayerPrefs.GetInt("Metrics") == 1) {
                metricValue = "metric";
            }
            else {
                metricValue = "imperial";
            }

            string url;

            if (latlonMode) {
                url = "http://api.openweathermap.org/data/2.5/forecast?lat=" + latitude + "&lon=" + longitude + "&lang=" + PlayerPrefs.GetString("OpenWeatherChannelLanguage") + "&units=" + metricValue + "&appid=" + APIKey;
            }
            else {
                url = "http://api.openweathermap.org/data/2.5/forecast?q=" + city + "," + countryCode + "&lang=" + PlayerPrefs.GetString("OpenWeatherChannelLanguage") + "&units=" + metricValue + "&appid=" + APIKey;
            }

            WWW www = new WWW(url);

            yield return www;

            if (www.error != null) {
                Debug.Log(www.error);
            }
            else {
                JSONNode json = JSON.Parse(www.text);
                // The cache gets its own parse of the same text, while subscribers receive the
                // first parse.
                hourlyData = JSON.Parse(www.text);
                if (OnHourlyDataRetrieved != null) {
                    OnHourlyDataRetrieved(json);
                }
            }
        }
    }

    /// <summary>
    /// Refreshes the hourlyData cache without raising any event. In coordinate mode it takes
    /// latitude and longitude from the application's countryController instead of this component's
    /// fields.
    /// </summary>
    private IEnumerator CheckHourlyForecast() {

        if (PlayerPrefs.GetInt("Metrics") == 1) {
            metricValue = "metric";
        }
        else {
            metricValue = "imperial";
        }

        if (currentMetric != metricValue) {
            hourlyData = null;
            currentMetric = metricValue;
        }

        string url;

        if (latlonMode) {
            url = "http://api.openweathermap.org/data/2.5/forecast?lat=" + ApplicationController.GetInstance().countryController.currentLat + "&lon=" + ApplicationController.GetInstance().countryController.currentLon + "&lang=" + PlayerPrefs.GetString("OpenWeatherChannelLanguage") + "&units=" + metricValue + "&appid=" + APIKey;
        }
        else {
            url = "http://api.openweathermap.org/data/2.5/forecast?q=" + city + "," + countryCode + "&lang=" + PlayerPrefs.GetString("OpenWeatherChannelLanguage") + "&units=" + metricValue + "&appid=" + APIKey;
        }

        WWW www = new WWW(url);

        yield return www;

        if (www.error != null) {
            Debug.Log(www.error);
        }
        else {
            JSONNode json = JSON.Parse(www.text);
            hourlyData = JSON.Parse(www.text);
            Debug.Log(hourlyData);
        }
    }
}
