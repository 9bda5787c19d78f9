using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using SimpleJSON;
using I2.Loc;

/// <summary>
/// Home screen on "HomePanel": the forecast for the current city and the selected date, the sky
/// that matches it, the prediction text and the city search with its history.
/// </summary>
public class HomeViewController : GenericViewController {

	public GameObject tutorialPanel;
	public Text predictionText;
	public Text maxTemperatureText, minTemperatureText, weatherText;
	public InputField cityInputField;
	public GameObject cityPanel;
	public GameObject cityComponent;
	public Transform cityParent;

	List<GameObject> listOfCityComponent = new List<GameObject> ();

	void Awake () {
		Initialize ();
		viewName = "HOME_VIEW";
		viewType = ViewTypes.CONTENT_PANEL;
	}

	void OnEnable () {
		AccuWeatherAPIController.OnDataRetrieved += AccuDataRetrieved;
		OpenWeatherAPIController.OnDataRetrieved += OpenDataRetrieved;
		AccuWeatherAPIController.AutoCompleteRetrieved += ShowCities;
		applicationController.homePlayController.gameObject.SetActive (true);
		// The tutorial opens until it has been closed once; the ad banner waits for that too.
		if (PlayerPrefs.GetInt ("Tutorial") == 0) {
			OpenTutorial ();
		}
		ShowForecast ();
	}

	void OnDisable () {
		AccuWeatherAPIController.OnDataRetrieved -= AccuDataRetrieved;
		OpenWeatherAPIController.OnDataRetrieved -= OpenDataRetrieved;
		AccuWeatherAPIController.AutoCompleteRetrieved -= ShowCities;
	}

	public override void Show (bool value = true, string previousScreenPath = "") {
		base.Show (value, string.Empty);
		if (!value) {
			gameObject.SetActive (false);
		}
	}

	public void OpenTutorial () {
		tutorialPanel.SetActive (true);
	}

	public void CloseTutorial () {
		tutorialPanel.SetActive (false);
		PlayerPrefs.SetInt ("Tutorial", 1);
	}

	/// <summary>
	/// Names the city and the day the bet is made for.
	/// </summary>
	public void SetPredictionText () {
		if (string.IsNullOrEmpty (applicationController.countryController.currentCityName)) {
			predictionText.text = LocalizationManager.GetTranslation ("no_location");
		} else {
			predictionText.text = applicationController.countryController.currentCityName + " " + String.Format ("{0:dd/MM/yyyy}", applicationController.selectedDate);
		}
	}

	public void ResetDate () {
		applicationController.selectedDate = DateTime.Now;
		ShowForecast ();
	}

	/// <summary>
	/// The day moves within the five days the forecasts cover, today first.
	/// </summary>
	public void NextDay () {
		if (SelectedDay () < 4) {
			applicationController.selectedDate = applicationController.selectedDate.AddDays (1);
			ShowForecast ();
		}
	}

	public void PreviousDay () {
		if (SelectedDay () > 0) {
			applicationController.selectedDate = applicationController.selectedDate.AddDays (-1);
			ShowForecast ();
		}
	}

	int SelectedDay () {
		return (applicationController.selectedDate.Date - DateTime.Now.Date).Days;
	}

	/// <summary>
	/// Today comes from AccuWeather's daily forecast, later days from OpenWeather's 3-hour list.
	/// Nothing is asked until a city has been picked.
	/// </summary>
	void ShowForecast () {
		CountryController country = applicationController.countryController;
		applicationController.topMenuViewController.SetTitle (country.currentCityName);
		SetPredictionText ();
		if (string.IsNullOrEmpty (country.currentLat)) {
			return;
		}
		if (SelectedDay () == 0) {
			applicationController.acuWeatherController.StartGetCurrentForecast ();
		} else {
			OpenWeatherAPIController openWeather = applicationController.openWeatherController;
			openWeather.latlonMode = true;
			openWeather.latitude = country.currentLat;
			openWeather.longitude = country.currentLon;
			openWeather.StartGetCurrentForecast ();
		}
	}

	void AccuDataRetrieved (JSONNode data) {
		AccuWeatherAPIController accuWeather = applicationController.acuWeatherController;
		accuWeather.currentData = data;
		if (SelectedDay () == 0) {
			ShowWeather (accuWeather.todayMaxTemperature, accuWeather.todayMinTemperature, accuWeather.todayWeather, accuWeather.todayWeatherLocalized);
		}
	}

	/// <summary>
	/// The day's range spans every 3-hour slot whose dt_txt falls on the selected date; the first
	/// such slot names the weather.
	/// </summary>
	void OpenDataRetrieved (JSONNode json) {
		applicationController.openWeatherController.currentData = json;
		if (SelectedDay () == 0) {
			return;
		}
		string day = String.Format ("{0:yyyy-MM-dd}", applicationController.selectedDate);
		float max = float.MinValue, min = float.MaxValue;
		string weather = null, weatherLocalized = null;
		for (int i = 0; i < json ["list"].Count; i++) {
			JSONNode slot = json ["list"] [i];
			if (!((string)slot ["dt_txt"]).StartsWith (day)) {
				continue;
			}
			max = Mathf.Max (max, slot ["main"] ["temp_max"]);
			min = Mathf.Min (min, slot ["main"] ["temp_min"]);
			if (weather == null) {
				weather = slot ["weather"] [0] ["main"];
				weatherLocalized = slot ["weather"] [0] ["description"];
			}
		}
		if (weather != null) {
			ShowWeather (max, min, weather, weatherLocalized);
		}
	}

	void ShowWeather (float max, float min, string weather, string weatherLocalized) {
		maxTemperatureText.text = Mathf.RoundToInt (max) + "º";
		minTemperatureText.text = Mathf.RoundToInt (min) + "º";
		weatherText.text = weatherLocalized;

		string w = weather == null ? string.Empty : weather.ToLower ();
		WeatherController sky = applicationController.weatherController;
		if (w.Contains ("snow")) {
			sky.SetSnow (true);
		} else if (w.Contains ("rain") || w.Contains ("shower") || w.Contains ("storm") || w.Contains ("drizzle")) {
			sky.SetRain (true);
		} else if (w.Contains ("cloud")) {
			sky.SetCloudy (true);
		} else {
			sky.SetSunny (true);
		}
		// House ads are chosen by the weather, so they follow the sky.
		if (applicationController.userLogged) {
			applicationController.topMenuViewController.bannerController.CheckWeather ();
		}
	}

	/// <summary>
	/// Typed text asks AccuWeather for matching cities; an empty field lists the search history.
	/// </summary>
	public void SearchCity () {
		if (cityInputField.text.Length > 0) {
			applicationController.acuWeatherController.Autocomplete (cityInputField.text);
		} else {
			ClearCities ();
			for (int i = 1; i <= 3; i++) {
				if (PlayerPrefs.HasKey ("search" + i + "value")) {
					AddCity (PlayerPrefs.GetString ("search" + i + "value"), PlayerPrefs.GetString ("search" + i + "key"));
				}
			}
		}
	}

	void ShowCities (JSONNode N) {
		ClearCities ();
		for (int i = 0; i < N ["RESULTS"].Count; i++) {
			AddCity (N ["RESULTS"] [i] ["name"], N ["RESULTS"] [i] ["Key"]);
		}
	}

	void AddCity (string name, string key) {
		GameObject city = Instantiate (cityComponent, cityParent);
		city.GetComponent<CityComponent> ().cityName.text = name;
		city.GetComponent<CityComponent> ().cityKey = key;
		city.SetActive (true);
		listOfCityComponent.Add (city);
	}

	void ClearCities () {
		cityPanel.SetActive (true);
		foreach (GameObject city in listOfCityComponent) {
			Destroy (city);
		}
		listOfCityComponent.Clear ();
	}

	public void CloseCityPanel () {
		ClearCities ();
		cityPanel.SetActive (false);
	}
}
