/*
 * Drives the options screen: it mirrors stored preferences into toggles when enabled, writes new
 * language, unit and gender choices to PlayerPrefs through its public setters, and reports screen
 * views and option changes to Google Analytics. The language setters store one code per weather
 * provider. The unit setters store the Metrics flag that the forecast requests read to pick metric
 * or imperial units. Both the screen hit and the change events attach the same twelve custom
 * dimensions, built from the current Kii user, the navigation state and the geolocation data.
 */
using UnityEngine.UI;
using UnityEngine;
using System.Text;
using KiiCorp.Cloud.Storage;

public class OptionsPanelViewController : GenericViewController
{
    public Toggle spanishToggle;
    public Toggle englishToggle;
    public Toggle chineseToggle;
    public Toggle celsiusToggle;
    public Toggle imperialToggle;
    public Toggle maleToggle;
    public Toggle femaleToggle;


	/// <summary>
	/// Initialize runs first, then viewName and viewType are assigned; viewName is also sent as the
	/// screen name and as a custom dimension.
	/// </summary>
	void Awake(){
		Initialize ();
		viewName = "OPTIONS_VIEW";
		viewType = ViewTypes.CONTENT_PANEL;
	}

    public override void Show(bool value = true, string previousScreenPath = "")
    {
        // The previous screen path is always passed on as empty, whatever the caller gave.
        base.Show(value, string.Empty);

		if (value) {
			string code = string.Empty;
			string userAge = string.Empty;
			string userGender = string.Empty;

			if (KiiUser.CurrentUser.Has ("code")) {
				code = KiiUser.CurrentUser.GetString ("code");
			}

			// Age is found by packing each date as a year-month-day integer and dividing the
			// difference by 10000, which gives completed years. Example: a birthday on month 6 day
			// 15, checked on month 6 day 14 thirty years later, gives 300000 minus 1, so 299999 /
			// 10000 = 29.
			if (KiiUser.CurrentUser.Has ("birthday")) {
				string format = "dd/MM/yyyy";
				System.DateTime todayDate = System.DateTime.Now;

				System.DateTime profileDate = new System.DateTime();
				// A stored birthday containing "s" has only its first 10 characters parsed. Either
				// way the text must match dd/MM/yyyy or ParseExact throws.
				if (KiiUser.CurrentUser.GetString ("birthday").Contains ("s")) {
					profileDate = System.DateTime.ParseExact (KiiUser.CurrentUser.GetString ("birthday").Substring (0, 10), format, System.Globalization.CultureInfo.InvariantCulture);
				} else {
					profileDate = System.DateTime.ParseExact (KiiUser.CurrentUser.GetString ("birthday"), format, System.Globalization.CultureInfo.InvariantCulture);
				}

				int date1 = todayDate.Year * 100 * 100 + todayDate.Month * 100 + todayDate.Day;
				int date2 = profileDate.Year * 100 * 100 + profileDate.Month * 100 + profileDate.Day;

				userAge = ((date1 - date2) / 10000).ToString ();
			}

			if (KiiUser.CurrentUser.Has ("gender")) {
				userGender = KiiUser.CurrentUser.GetString ("gender");
			}

			// Dimensions 6 and 7 read the navigation controller's current and previous views, so
			// both must be set when the panel is shown.
			applicationController.googleAnalytics.LogScreen (new AppViewHitBuilder ()
				.SetScreenName (viewName)
				.SetCustomDimension (1, "User")
				.SetCustomDimension (2, code)
				.SetCustomDimension (3, userAge)
				.SetCustomDimension (4, userGender)
				.SetCustomDimension (5, Application.version)
				.SetCustomDimension (6, navigationController.currentView.GetComponent<GenericViewController>().viewName)
				.SetCustomDimension (7, navigationController.previousView.GetComponent<GenericViewController>().viewName)
				.SetCustomDimension (8, Application.platform.ToString())
				.SetCustomDimension (9, KiiUser.CurrentUser.ID)
				.SetCustomDimension (10, applicationController.countryController.geoCity)
				.SetCustomDimension (11, applicationController.countryController.geoAdArea)
				.SetCustomDimension (12, applicationController.countryController.geoCountry)
			);
		} else {
			// Hiding deactivates the GameObject, so OnEnable runs again and refreshes the toggles
			// the next time it is activated.
			gameObject.SetActive (false);
		}
    }
	
	void OnEnable () {
		applicationController.topMenuViewController.SetTitle ("OPTIONS");

		// Only the toggle that matches the stored value is switched on; the others are left as
		// they are, and nothing changes when the key is absent.
		if (PlayerPrefs.HasKey("MainLanguage")) {
			if (PlayerPrefs.GetString ("MainLanguage").Equals ("es")) {
				spanishToggle.isOn = true;
			}
			if (PlayerPrefs.GetString ("MainLanguage").Equals ("en")) {
				englishToggle.isOn = true;
			}
			if (PlayerPrefs.GetString ("MainLanguage").Equals ("zh")) {
				chineseToggle.isOn = true;
			}
		}

		// A Metrics value of 1 selects the Celsius toggle; any other stored value selects the
		// imperial toggle.
		if (PlayerPrefs.HasKey("Metrics")) {
            if (PlayerPrefs.GetInt("Metrics") == 1) {
				celsiusToggle.isOn = true;
			} else {
				imperialToggle.isOn = true;
			}
		}

		if (PlayerPrefs.HasKey("Male")) {
			if (PlayerPrefs.GetInt("Male") == 1) {
				maleToggle.isOn = true;
			} else {
				femaleToggle.isOn = true;
			}
		}
	}

	/// <summary>
	/// Writes the language under one key per provider, each with that provider's code;
	/// OpenWeatherChannelLanguage is the value put into the lang parameter of the forecast URL.
	/// </summary>
	public void SetLanguageSpanish () {
        PlayerPrefs.SetString ("MainLanguage", "es");
        PlayerPrefs.SetString ("AccuWeatherLanguage", "es-es");
        PlayerPrefs.SetString ("WeatherChannelLanguage", "SP");
        PlayerPrefs.SetString ("OpenWeatherChannelLanguage", "es");
        PlayerPrefs.SetString ("DarkSkyLanguage", "es");

		RegisterAnalyticsBasics ("CHANGE LANGUAGE", "SPANISH");
	}

	public void SetLanguageEnglish () {
        PlayerPrefs.SetString ("MainLanguage", "en");
        PlayerPrefs.SetString ("AccuWeatherLanguage", "en-us");
        PlayerPrefs.SetString ("WeatherChannelLanguage", "EN");
        PlayerPrefs.SetString ("OpenWeatherChannelLanguage", "en");
        PlayerPrefs.SetString ("DarkSkyLanguage", "en");

		RegisterAnalyticsBasics ("CHANGE LANGUAGE", "ENGLISH");
	}

	public void SetLanguageChinese () {
        PlayerPrefs.SetString ("MainLanguage", "zh");
        PlayerPrefs.SetString ("AccuWeatherLanguage", "zh-hans");
        PlayerPrefs.SetString ("WeatherChannelLanguage", "CN");
        // The OpenWeather code here is zh_cn, while MainLanguage uses plain zh.
        PlayerPrefs.SetString ("OpenWeatherChannelLanguage", "zh_cn");
        PlayerPrefs.SetString ("DarkSkyLanguage", "zh");

		RegisterAnalyticsBasics ("CHANGE LANGUAGE", "CHINESE");
	}

	public void SetCelsiusScale () {
        // needReset is raised before the Metrics flag changes. The forecast coroutines compare
        // Metrics with their last unit and drop cached hourly data when they differ.
        applicationController.needReset = true;
        PlayerPrefs.SetInt ("Metrics", 1);

		RegisterAnalyticsBasics ("CHANGE SCALE", "CELSIUS");
	}

	public void SetImperialScale () {
        applicationController.needReset = true;
        PlayerPrefs.SetInt ("Metrics", 0);

		RegisterAnalyticsBasics ("CHANGE SCALE", "FAHRENHEIT");
	}

	/// <summary>
	/// Gender choices are stored only locally and, unlike the language and scale setters, send no
	/// analytics event.
	/// </summary>
	public void SetGenderMale () {
		PlayerPrefs.SetInt ("Male", 1);
	}

	public void SetGenderFemale () {
		PlayerPrefs.SetInt ("Male", 0);
	}

	/// <summary>
	/// Returns without logging when there is no ApplicationController instance or no logged-in
	/// user. Otherwise it sends an OPTIONS event with value 1 and the same user, age, navigation
	/// and geolocation dimensions as the screen hit in Show.
	/// </summary>
	void RegisterAnalyticsBasics (string action, string label) {
		ApplicationController appController;
		NavigationController navController;

		if (ApplicationController.GetInstance () != null) {
			appController = ApplicationController.GetInstance ();
			navController = appController.navigationController;
		} else {
			return;
		}

		if (!appController.userLogged){
			return;
		}

		string eventAction = action;
		string eventLabel = label;

		string code = string.Empty;
		string userAge = string.Empty;
		string userGender = string.Empty;

		if (KiiUser.CurrentUser.Has ("code")) {
			code = KiiUser.CurrentUser.GetString ("code");
		}

		if (KiiUser.CurrentUser.Has ("birthday")) {
			string format = "dd/MM/yyyy";
			System.DateTime todayDate = System.DateTime.Now;

			System.DateTime profileDate = new System.DateTime();
			if (KiiUser.CurrentUser.GetString ("birthday").Contains ("s")) {
				profileDate = System.DateTime.ParseExact (KiiUser.CurrentUser.GetString ("birthday").Substring (0, 10), format, System.Globalization.CultureInfo.InvariantCulture);
			} else {
				profileDate = System.DateTime.ParseExact (KiiUser.CurrentUser.GetString ("birthday"), format, System.Globalization.CultureInfo.InvariantCulture);
			}

			int date1 = todayDate.Year * 100 * 100 + todayDate.Month * 100 + todayDate.Day;
			int date2 = profileDate.Year * 100 * 100 + profileDate.Month * 100 + profileDate.Day;

			userAge = ((date1 - date2) / 10000).ToString ();
		}

		if (KiiUser.CurrentUser.Has ("gender")) {
			userGender = KiiUser.CurrentUser.GetString ("gender");
		}

		appController.googleAnalytics.LogEvent (new EventHitBuilder ()
			.SetEventCategory ("OPTIONS")
			.SetEventAction (eventAction)
			.SetEventLabel (eventLabel)
			.SetEventValue (1)
			.SetCustomDimension (1, "User")
			.SetCustomDimension (2, code)
			.SetCustomDimension (3, userAge)
			.SetCustomDimension (4, userGender)
			.SetCustomDimension (5, Application.version)
			.SetCustomDimension (6, navController.currentView.GetComponent<GenericViewController>().viewName)
			.SetCustomDimension (7, navController.previousView.GetComponent<GenericViewController>().viewName)
			.SetCustomDimension (8, Application.platform.ToString())
			.SetCustomDimension (9, KiiUser.CurrentUser.ID)
			.SetCustomDimension (10, appController.countryController.geoCity)
			.SetCustomDimension (11, appController.countryController.geoAdArea)
			.SetCustomDimension (12, appController.countryController.geoCountry)
		);
	}
}
