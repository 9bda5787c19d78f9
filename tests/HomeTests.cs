/*
 * Checks the home screen's city search, forecast display, units and language options, city-code
 * lookup and sky effects in the running app. Each test starts the app, usually signs up, and
 * drives the screen through App.Run scripts or the controllers reached through the
 * ApplicationController singleton. Search returns the home panel's dump after a search; Pick
 * clicks the result row; Degrees turns a shown temperature back into an int.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

public class HomeTests
{
	static ApplicationController Ac { get { return ApplicationController.GetInstance(); } }
	static HomeViewController Home { get { return Ac.home; } }

	static string Search(string text) { return App.Run("set CityInputField " + text + "\ncall HomeViewController.SearchCity\nshow HomePanel"); }

	static string Pick(string text) { return App.Run("set CityInputField " + text + "\ncall HomeViewController.SearchCity\ncall cityComponent(Clone).OnClick"); }

	/// <summary>
	/// Strips the trailing degree sign; any other suffix makes int.Parse throw.
	/// </summary>
	static int Degrees(UnityEngine.UI.Text t) { return int.Parse(t.text.TrimEnd('º')); }

	[Fact]
	public void SearchTwoCitiesPickOneShowsItsForecastSkyAndBackdrop()
	{
		App.Start();
		App.SignUp("home@b.cc");
		// A first sign-up shows the tutorial, and closing it stores Tutorial = 1.
		Assert.True(Home.tutorialPanel.activeSelf);
		Assert.Equal("Please choose a location first", Home.predictionText.text);
		App.Run("call HomeViewController.CloseTutorial");
		Assert.Equal(1, PlayerPrefs.GetInt("Tutorial"));

		Assert.Contains("cityName: Madrid", Search("mad"));
		// A new search replaces the earlier rows.
		string rows = Search("lon");
		Assert.Contains("cityName: London", rows);
		Assert.DoesNotContain("Madrid", rows);
		App.Run("call cityComponent(Clone).OnClick");
		// The date is the device's local date in dd/MM/yyyy.
		Assert.Equal("London " + DateTime.Now.ToString("dd/MM/yyyy"), Home.predictionText.text);
		Assert.True(Degrees(Home.maxTemperatureText) >= Degrees(Home.minTemperatureText));
		string[] words = { "Sunny", "Cloudy", "Rain", "Snow" };
		// The words are in the same order as the STATUS enum, so the index of the shown word
		// equals the sky state.
		Assert.Equal(Array.IndexOf(words, Home.weatherText.text), (int)Ac.weatherController.currentWeather);
		Assert.NotNull(GameObject.Find("London(Clone)"));
		Assert.Equal(new[] { "London", "GB", "LND" }, new[] { Ac.countryController.geoCity, Ac.countryController.geoCountry, Ac.countryController.geoAdArea });

		Pick("mad");
		Assert.StartsWith("Madrid ", Home.predictionText.text);
		// Picking another city destroys the old backdrop.
		Assert.Null(GameObject.Find("London(Clone)"));
		Assert.NotNull(GameObject.Find("Madrid(Clone)"));
		Assert.Equal("ES", Ac.countryController.geoCountry);
		// The empty field lists the search history.
		string history = Search("");
		Assert.Contains("cityName: London", history);
		Assert.Contains("cityName: Madrid", history);
		// The history lives in PlayerPrefs as numbered key/value pairs: the value is the name
		// shown, and the key is what a click looks up.
		Assert.Equal("1011", PlayerPrefs.GetString("search1key"));
	}

	[Fact]
	public void UnitsFollowTheOptionForTodayAndLaterDays()
	{
		App.Start();
		App.SignUp("home@b.cc");
		Pick("mad");
		int[] c = { Degrees(Home.maxTemperatureText), Degrees(Home.minTemperatureText) };
		App.Run("call HomeViewController.NextDay");
		int[] c2 = { Degrees(Home.maxTemperatureText), Degrees(Home.minTemperatureText) };
		// PreviousDay returns to today after the switch, so both days are read again in
		// Fahrenheit.
		App.Run("call NavigationController.GoTo OPTIONS_VIEW\ncall OptionsPanelViewController.SetImperialScale\ncall NavigationController.GoTo HOME_VIEW\ncall HomeViewController.PreviousDay");
		int[] f = { Degrees(Home.maxTemperatureText), Degrees(Home.minTemperatureText) };
		App.Run("call HomeViewController.NextDay");
		int[] f2 = { Degrees(Home.maxTemperatureText), Degrees(Home.minTemperatureText) };
		for (int i = 0; i < 2; i++) {
			// Fahrenheit is C × 1.8 + 32, and a band of ±1 absorbs the rounding of both integers;
			// e.g. 20 ºC allows 67 to 69 ºF.
			Assert.InRange(f [i], c [i] * 1.8 + 31, c [i] * 1.8 + 33);
			Assert.InRange(f2 [i], c2 [i] * 1.8 + 31, c2 [i] * 1.8 + 33);
		}
	}

	[Theory]
	[InlineData("SetLanguageSpanish", "lon", "Londres", "Soleado|Nublado|Lluvia|Nieve", "London(Clone)")]
	[InlineData("SetLanguageChinese", "伦", "伦敦", "晴|多云|雨|雪", "DefaultMonument")]
	public void LanguageNamesTheCityAndTheWeather(string setLanguage, string typed, string city, string weathers, string backdrop)
	{
		App.Start();
		App.SignUp("home@b.cc");
		App.Run("call NavigationController.GoTo OPTIONS_VIEW\ncall OptionsPanelViewController." + setLanguage + "\ncall NavigationController.GoTo HOME_VIEW");
		Pick(typed);
		Assert.StartsWith(city + " ", Home.predictionText.text);
		Assert.Contains(Home.weatherText.text, weathers.Split('|'));
		// The Spanish London keeps its own backdrop, while the Chinese search falls back to the
		// default monument.
		Assert.True(GameObject.Find(backdrop).activeInHierarchy);
		App.Run("call HomeViewController.NextDay");
		Assert.Contains(Home.weatherText.text, weathers.Split('|'));
	}

	[Fact]
	public void UnknownCityShowsNoRowsAndUnknownKeyChangesNothing()
	{
		App.Start();
		App.SignUp("home@b.cc");
		Assert.DoesNotContain("cityName:", Search("zzz"));
		// Seeds a history entry whose key is unknown.
		PlayerPrefs.SetString("search1value", "Atlantis");
		PlayerPrefs.SetString("search1key", "9999");
		Assert.Contains("cityName: Atlantis", Search(""));
		App.Run("call cityComponent(Clone).OnClick");
		Assert.Contains("404", App.Output.ToString());
		// The failed lookup leaves no city chosen and no latitude.
		Assert.Equal("Please choose a location first", Home.predictionText.text);
		Assert.Equal("", Ac.countryController.currentLat);
	}

	[Fact]
	public void CityCodeForAPointIsAskedOnceThenReadFromAccuCityCode()
	{
		App.Start();
		// First call: no code is stored for this point, so it is looked up and saved.
		App.Run("set AccuWeatherAPIController.latitude 41.38\nset AccuWeatherAPIController.longitude 2.17\ncall AccuWeatherAPIController.GetCityCode");
		Assert.Contains("City not found", App.Output.ToString());
		Assert.Equal("1002", Ac.acuWeatherController.cityCode);
		// Second call with a junk code: the stored record is found and its code restored, with no
		// second record written.
		App.Run("set AccuWeatherAPIController.cityCode x\ncall AccuWeatherAPIController.GetCityCode");
		Assert.Contains("City found", App.Output.ToString());
		Assert.Equal("1002", Ac.acuWeatherController.cityCode);
		JsonObject codes = App.Store()["buckets"]["buckets/AccuCityCode"].AsObject();
		// Exactly one record, holding the point and its code.
		Assert.Equal("41.38 2.17 1002", string.Join(" ", codes.Select(r => r.Value["lat"] + " " + r.Value["lon"] + " " + r.Value["cityCode"])));
	}

	[Theory]
	[InlineData("SetSunny", WeatherController.STATUS.sunny, "sunPrefab")]
	[InlineData("SetCloudy", WeatherController.STATUS.cloudy, "")]
	[InlineData("SetRain", WeatherController.STATUS.rainy, "rainPrefab")]
	[InlineData("SetSnow", WeatherController.STATUS.snowy, "snowPrefab")]
	public void SkySetsItsStatusAndShowsOnlyItsOwnObject(string method, WeatherController.STATUS status, string shown)
	{
		App.Start();
		App.Run("call WeatherController." + method + " true");
		WeatherController sky = Ac.weatherController;
		Assert.Equal(status, sky.currentWeather);
		// Only the object named in shown is active; cloudy names none, so all three are off.
		foreach (GameObject o in new[] { sky.sunPrefab, sky.rainPrefab, sky.snowPrefab })
			Assert.Equal(o.name == shown, o.activeSelf);
	}
}
