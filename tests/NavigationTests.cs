/*
 * Checks moves between views, the two slide menus, options saved in PlayerPrefs, and the age
 * reported by logged events under a Thai culture. Current reads the active view's name from the
 * NavigationController. Tests drive views through App.Run and then inspect animator flags,
 * ApplicationController's ignoreClicks and PlayerPrefs.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class NavigationTests
{
	static string Current()
	{
		// Throws if there is no NavigationController or no current view.
		return Object.FindObjectOfType<NavigationController>().currentView.GetComponent<GenericViewController>().viewName;
	}

	[Fact]
	public void MenusGoFromViewToViewAndBack()
	{
		App.Start();
		App.SignUp("nav@example.com");
		Assert.Equal("HOME_VIEW", Current());
		App.Run("call TopMenuViewController.OnMenuButton");
		LeftMenuViewController left = Object.FindObjectOfType<LeftMenuViewController>();
		// Opening the menu sets its slide_in flag and turns ignoreClicks on while it is open.
		Assert.True(left.GetComponent<Animator>().GetBool("slide_in"));
		Assert.True(ApplicationController.GetInstance().ignoreClicks);

		App.Run("call LeftMenuViewController.GoToProfile");
		Assert.Equal("PROFILE_VIEW", Current());
		// Find skips inactive objects, so a hidden home panel comes back null, which a Unity
		// object turns into false.
		Assert.False(GameObject.Find("HomePanel"));
		App.Run("call LeftMenuViewController.GoToNews");
		Assert.Equal("NEWS_VIEW", Current());
		// Each move records the view left behind, and Back returns to it.
		Assert.Equal("PROFILE_VIEW", Object.FindObjectOfType<NavigationController>().previousView.GetComponent<GenericViewController>().viewName);
		App.Run("call NavigationController.Back");
		Assert.Equal("PROFILE_VIEW", Current());
		App.Run("call LeftMenuViewController.GoToWeather");
		Assert.Equal("HOME_VIEW", Current());

		App.Run("call TopMenuViewController.OnMenuButton\ncall LeftMenuViewController.Back");
		Assert.False(ApplicationController.GetInstance().ignoreClicks);
		Assert.True(left.GetComponent<Animator>().GetBool("slide_out"));
	}

	[Fact]
	public void RightMenuSlidesOneScreenInAndTheOthersOut()
	{
		App.Start();
		App.SignUp("right@example.com");
		App.Run("call RightMenuViewController.GoToNews");
		// The true argument includes inactive objects, so the view can be found whether it is
		// shown or hidden.
		GameObject news = Object.FindObjectsOfType<NewsViewController>(true)[0].gameObject;
		Assert.True(news.activeSelf);
		Assert.True(news.GetComponent<Animator>().GetBool("slide_in"));
		Assert.True(ApplicationController.GetInstance().ignoreClicks);
		// After the one-second wait the view is inactive and clicks are accepted again.
		App.Run("call RightMenuViewController.GoHome\nwait 1");
		Assert.False(news.activeSelf);
		Assert.False(ApplicationController.GetInstance().ignoreClicks);
	}

	[Fact]
	public void OptionsAreKeptInPlayerPrefsAndShownOnTheToggles()
	{
		App.Start();
		App.SignUp("options@example.com");
		// After sign-up the defaults are English and Metrics 1, which the later toggles tie to
		// Celsius.
		Assert.Equal("en", PlayerPrefs.GetString("MainLanguage"));
		Assert.Equal(1, PlayerPrefs.GetInt("Metrics"));
		App.Run("call LeftMenuViewController.GoToOptions\ncall OptionsPanelViewController.SetLanguageSpanish\ncall OptionsPanelViewController.SetImperialScale\ncall OptionsPanelViewController.SetGenderMale");
		// Spanish sets a language code for each weather source, each in its own format.
		Assert.Equal("es-es", PlayerPrefs.GetString("AccuWeatherLanguage"));
		Assert.Equal("es", PlayerPrefs.GetString("OpenWeatherChannelLanguage"));
		Assert.Equal(0, PlayerPrefs.GetInt("Metrics"));
		Assert.Equal(1, PlayerPrefs.GetInt("Male"));
		App.Run("call OptionsPanelViewController.SetLanguageChinese\ncall OptionsPanelViewController.SetCelsiusScale\ncall OptionsPanelViewController.SetGenderFemale");
		Assert.Equal("zh_cn", PlayerPrefs.GetString("OpenWeatherChannelLanguage"));
		Assert.Equal(1, PlayerPrefs.GetInt("Metrics"));

		// Leaving and reopening the options shows toggles that match the stored values.
		App.Run("call LeftMenuViewController.GoToWeather\ncall LeftMenuViewController.GoToOptions");
		OptionsPanelViewController options = Object.FindObjectOfType<OptionsPanelViewController>();
		Assert.Equal(new[] { false, false, true }, new[] { options.spanishToggle.isOn, options.englishToggle.isOn, options.chineseToggle.isOn });
		Assert.Equal(new[] { true, false }, new[] { options.celsiusToggle.isOn, options.imperialToggle.isOn });
		Assert.Equal(new[] { false, true }, new[] { options.maleToggle.isOn, options.femaleToggle.isOn });
	}

	// The options screen and its events, the left menu's and the store's events report the age from the stored birthday
	// (dd/MM/yyyy) whatever the device's culture, here Thai (Buddhist calendar).
	[Fact]
	public void OptionsReportTheAgeFromTheBirthdayOnAThaiDevice()
	{
		// Thirty years and one day ago, so the age is 30 with no birthday-today boundary; the
		// invariant culture keeps Gregorian years in dd/MM/yyyy.
		string birthday = System.DateTime.Now.AddYears(-30).AddDays(-1).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
		App.StartWith(s => s["users"] = new JsonObject { ["u1"] = new JsonObject { ["emailAddress"] = "thai@example.com", ["userID"] = "u1", ["password"] = "secret123", ["token"] = "t1", ["birthday"] = birthday } });
		App.LogIn("thai@example.com", "secret123");
		CultureInfo culture = CultureInfo.CurrentCulture;
		// Only the App.Run call runs under the Thai culture; finally restores the old one even if
		// the run throws, so other tests keep it.
		CultureInfo.CurrentCulture = new CultureInfo("th-TH");
		try {
			App.Run("call LeftMenuViewController.GoToOptions\ncall OptionsPanelViewController.SetImperialScale\ncall LeftMenuViewController.ShowHowToPlay\ncall LeftMenuViewController.GoToStore");
		} finally {
			CultureInfo.CurrentCulture = culture;
		}
		// Four events each carry cd3=30; the trailing space keeps a value such as 300 from
		// matching.
		Assert.Equal(4, Regex.Matches(App.Output.ToString(), "cd3=30 ").Count);
	}
}
