/*
 * Fetches weather and location data from a remote weather service in coroutines and reports
 * results through static events. A city key is first looked up by latitude and longitude in a Kii
 * bucket; if none is stored, a geoposition search supplies it and writes it back to the bucket,
 * and CityCodeSet fires once cityCode holds the key. Forecast requests need cityCode and APIKey
 * set, and read the language and the "Metrics" unit choice from PlayerPrefs. Hourly results are
 * cached in hourlyData until the unit choice changes. Failed requests raise no event.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;
using KiiCorp.Cloud.Storage;
using System;
public class AccuWeatherAPIController : MonoBehaviour {

    /// <summary>
    /// Raised with the parsed one-day forecast, after today's temperature, precipitation and
    /// weather fields have been filled from it.
    /// </summary>
    public static event Action<JSONNode> OnDataRetrieved;
    /// <summary>
    /// Raised with the 12-hour forecast, either freshly downloaded or taken from the hourlyData
    /// cache.
    /// </summary>
    public static event Action<JSONNode> OnHourlyDataRetrieved;
    /// <summary>
    /// Raised once cityCode has been assigned, whether it came from the Kii bucket or from the
    /// geoposition search.
    /// </summary>
    public static event Action CityCodeSet;
    /// <summary>
    /// Raised after GetCityLatLon writes position and area IDs into the country controller; not
    /// raised when no ApplicationController instance exists.
    /// </summary>
    public static event Action CityLatLonGot;

    public static event Action<JSONNode> AutoCompleteRetrieved;


    /// <summary>
    /// cityCode is the location key put into the path of every forecast and location request, so it
    /// must be set first.
    /// </summary>
    public string APIKey, langCode, countryCode, cityCode;
    /// <summary>
    /// metric is re-read from the "Metrics" preference (1 means true) before each forecast request,
    /// and goes into the query string as "True" or "False".
    /// </summary>
    public bool details, metric;
    /// <summary>
    /// Kept as strings so they can be matched exactly against the Kii bucket and joined as
    /// "lat,lon" for the geoposition search.
    /// </summary>
    public string latitude, longitude;

    /// <summary>
    /// todayCurrentTemperature is the midpoint of min and max, e.g. 10 and 20 give 15.
    /// </summary>
    public float todayMinTemperature, todayMaxTemperature, todayCurrentTemperature, todayPrepChance;
    public string todayWeather, todayWeatherLocalized;

    /// <summary>
    /// hourlyData also serves as the cache that GetHourlyForecast returns without a request.
    /// </summary>
    public JSONNode currentData, hourlyData, forecast5DaysData;

    DateTime lastCheck = new DateTime();

    void Start () {
		
	}
	
    public void StartGetCurrentForecast() {
        StartCoroutine(Get1DailyForecast());
    }

    public void StartGet5Forecast() {
        StartCoroutine(Get5DailyForecast());
    }

    public void StartGetHourlyForecast() {
        StartCoroutine(GetHourlyForecast());
    }

    public void StartCheckHourlyForecast() {
        StartCoroutine(CheckHourlyForecast());
    }

    public void GetCityCode() {
        // Matches on exact string equality, so coordinates must be formatted the same way as when
        // they were stored.
        KiiQuery query = new KiiQuery(KiiClause.And(KiiClause.Equals("lat",latitude),KiiClause.Equals("lon",longitude)));
        Kii.Bucket("AccuCityCode").Query(query, (result, e) => {
            // A query error ends the lookup silently, with no event and no fallback search.
            if (e != null) {
                return;
            }
            if(result.Count == 0) {
                Debug.Log("City not found");
                //City not found in our POI service, find it on Accuweather using lat and lon and insert
                StartCoroutine(SetCityCode());
            } 
            else {
                Debug.Log("City found");

                // If several stored entries match, the first one is used.
                cityCode = result[0].GetString("cityCode");

                if(CityCodeSet != null)
                    CityCodeSet();
            }
        });
    }

    public void GetCityLatLonFromKey() {
        StartCoroutine(GetCityLatLon());
    }

    private IEnumerator GetCityLatLon() {
        WWW www = new WWW("http://dataservice.accuweather.com/locations/v1/" + cityCode + "?apikey="+APIKey);
        yield return www;

        if (www.error != null) {
            Debug.Log(www.error);
        } else {
            JSONNode cityData = JSON.Parse(www.text);

            // Results are applied and the event raised only when an ApplicationController instance
            // exists; otherwise the parsed data is dropped.
            if (ApplicationController.GetInstance() != null) {
                ApplicationController app = ApplicationController.GetInstance();
                app.countryController.currentLat = cityData["GeoPosition"]["Latitude"];
                app.countryController.currentLon = cityData["GeoPosition"]["Longitude"];     
                app.countryController.geoCountry = cityData["Country"]["ID"];
                app.countryController.geoAdArea = cityData["AdministrativeArea"]["ID"];

                if(CityLatLonGot != null)
                    CityLatLonGot();
            }
        }
    }

    public void Autocomplete(string query) {
        StartCoroutine(StartAutocomplete(query));
    }

    private IEnumerator StartAutocomplete(string query) {
        // The query text is URL-escaped; the language comes from the "AccuWeatherLanguage"
        // preference.
        string url = "http://dataservice.accuweather.com/locations/v1/cities/autocomplete?q=" + WWW.EscapeURL(query)
                    + "&apikey=" + APIKey
                    + "&language=" + PlayerPrefs.GetString("AccuWeatherLanguage");
        Debug.Log(url);
        WWW www = new WWW(url);
        yield return www;

        if (www.error != null) {
            Debug.Log(www.error);
        } else {
            JSONNode cityData = JSON.Parse(www.text);
            Debug.Log(www.text);
            if(AutoCompleteRetrieved != null) {
                AutoCompleteRetrieved(cityData);
            }
   
        }
    }

    private IEnumerator SetCityCode() {
        WWW www = new WWW("http://dataservice.accuweather.com/locations/v1/cities/geoposition/search?" + "apikey=" + APIKey + "&q=" + latitude + "," + longitude + "&toplevel=true");
        yield return www;

        if (www.error != null) {
            Debug.Log(www.error);
        } else {
            JSONNode cityData = JSON.Parse(www.text);
            cityCode = cityData["Key"];
            // Stores the new key so later GetCityCode calls find it in Kii; CityCodeSet is raised
            // right after this call, not from a Kii callback.
            KiiHelper.CreateObjectInAppBucket("AccuCityCode", new string[]{"lat", "lon", "cityCode"}, new object[] { latitude, longitude, cityCode });
            //add to Kii DB

            if (CityCodeSet != null)
                CityCodeSet();
        }
    }

    private IEnumerator GetHourlyForecast() {
        // If the unit preference changed since the last request, the cache is cleared so the data
        // is fetched again in the new unit, e.g. metric true with "Metrics" 0 clears hourlyData
        // and sets metric false.
        if ((PlayerPrefs.GetInt("Metrics") == 1) != metric) {
            hourlyData = null;
            metric = PlayerPrefs.GetInt("Metrics") == 1;
        }
        // A cached result is handed to listeners at once and no request is made.
        if (hourlyData != null) {
            if (OnHourlyDataRetrieved != null) {
                OnHourlyDataRetrieved(hourlyData);
            }
        } else {
            WWW www = new WWW("http://dataservice.accuweather.com/forecasts/v1/hourly/12hour/" + cityCode + "?apikey=" + APIKey + "&language=" + PlayerPrefs.GetString("AccuWeatherLanguage") + "&details=" + details + "&metric=" + metric);
            yield return www;

            if (www.error != null) {
                Debug.Log(www.error);
            } else {
                JSONNode hourlyForecastData = JSON.Parse(www.text);
                hourlyData = JSON.Parse(www.text);
                if (OnHourlyDataRetrieved != null) {
                    OnHourlyDataRetrieved(hourlyForecastData);
                }
            }
        }
    }

    /// <summary>
    /// Sends the same request as GetHourlyForecast but only refreshes the hourlyData cache and
    /// raises no event.
    /// </summary>
    private IEnumerator CheckHourlyForecast() {
         if ((PlayerPrefs.GetInt("Metrics") == 1) != metric) {
             hourlyData = null;
            metric = PlayerPrefs.GetInt("Metrics") == 1;
         }
         WWW www = new WWW("http://dataservice.accuweather.com/forecasts/v1/hourly/12hour/" + cityCode + "?apikey=" + APIKey + "&language=" + PlayerPrefs.GetString("AccuWeatherLanguage") + "&details=" + details + "&metric=" + metric);
         yield return www;

        if (www.error != null) {
            Debug.Log(www.error);
        } else {
            JSONNode hourlyForecastData = JSON.Parse(www.text);
            hourlyData = JSON.Parse(www.text);
        }
    }

    private IEnumerator Get1DailyForecast() {
        if ((PlayerPrefs.GetInt("Metrics") == 1) != metric) {
            hourlyData = null;
            metric = PlayerPrefs.GetInt("Metrics") == 1;
        }
        WWW www = new WWW("http://dataservice.accuweather.com/forecasts/v1/daily/1day/" + cityCode + "?apikey=" + APIKey + "&language=" + PlayerPrefs.GetString("AccuWeatherLanguage") + "&details=" + details + "&metric=" + metric);
        yield return www;
        
        if (www.error != null) {
            Debug.Log(www.error);
        } else {
            JSONNode dailyForecastData = JSON.Parse(www.text);

            // All of today's values are read from the first entry of DailyForecasts.
            todayMinTemperature = dailyForecastData["DailyForecasts"][0]["Temperature"]["Minimum"]["Value"];
            todayMaxTemperature = dailyForecastData["DailyForecasts"][0]["Temperature"]["Maximum"]["Value"];
            todayCurrentTemperature = (todayMaxTemperature + todayMinTemperature) / 2;
            todayPrepChance = dailyForecastData["DailyForecasts"][0]["Day"]["PrecipitationProbability"];
            todayWeather = dailyForecastData["Headline"]["Category"];
            // When the headline category reads as null, the first day's icon phrase is used
            // instead.
            if (todayWeather == null)
            {
                todayWeather = dailyForecastData["DailyForecasts"][0]["Day"]["IconPhrase"];
            }
            
            todayWeatherLocalized = dailyForecastData["Headline"]["Text"];
            Debug.Log(todayWeatherLocalized);

            if (OnDataRetrieved != null) {
                OnDataRetrieved(dailyForecastData);
            }
        }
    }

    private IEnumerator Get5DailyForecast() {
        if ((PlayerPrefs.GetInt("Metrics") == 1) != metric) {
            hourlyData = null;
            metric = PlayerPrefs.GetInt("Metrics") == 1;
        }
        WWW www = new WWW("http://dataservice.accuweather.com/forecasts/v1/daily/5day/" + cityCode + "?apikey=" + APIKey + "&language=" + PlayerPrefs.GetString("AccuWeatherLanguage") + "&details=" + details + "&metric=" + metric);
        yield return www;
        
        if (www.error != null) {
            Debug.Log(www.error);
        } else {
            // Only stored; no event fires, so callers read forecast5DaysData once the download
            // completes.
            forecast5DaysData = JSON.Parse(www.text);
        }
    }

    private IEnumerator GetHistorical() {
        // Requests 24 hours of past current conditions for cityCode.
        WWW www = new WWW("http://dataservice.accuweather.com/currentconditions/v1/" + cityCode + "/historical/24?apikey=" + APIKey + "&language=" +PlayerPrefs.GetString("AccuWeatherLanguage") + "&details=" + details);
        yield return www;
        if (www.error != null) {
            Debug.Log(www.error);
        } else {
            JSONNode preHourlyData = JSON.Parse(www.text);
        }
    }
    
}
