using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class StartTests
{
	[Fact]
	public void LoaderAsksPermissionsOnceDownloadsTheBundleAndLoadsTheMainScene()
	{
		string screen = App.Start();
		Assert.Contains("[loading] Checking updates...", screen);
		Assert.Contains("[loading] Loading...", screen);
		Assert.Contains("[scene] loading Main", screen);
		Assert.Equal(1, PlayerPrefs.GetInt("Permissions"));
		Assert.Single(Regex.Matches(screen, "Permission granted: android.permission.CAMERA"));
		Assert.NotNull(GameObject.Find("AppController"));
	}

	// The first start records the version and sets the defaults by language; a later start whose Config DeleteCache
	// is this version, newer than the one recorded, wipes the prefs and the cached files once, also on a device
	// whose culture writes decimals with a comma.
	[Fact]
	public void StartSetsDefaultPrefsAndWipesCachesWhenConfigSaysSo()
	{
		App.Start();
		Assert.Equal("1.6", File.ReadAllText(Path.Combine(App.DataDir, "cache.dat")));
		Assert.Equal("en", PlayerPrefs.GetString("MainLanguage"));
		Assert.Equal("English", PlayerPrefs.GetString("NewsLanguage"));
		Assert.Equal("en-us", PlayerPrefs.GetString("AccuWeatherLanguage"));
		Assert.Equal(1, PlayerPrefs.GetInt("Metrics"));
		Assert.Equal(0, PlayerPrefs.GetInt("Male"));

		CultureInfo culture = CultureInfo.CurrentCulture;
		CultureInfo.CurrentCulture = new CultureInfo("es-ES");
		string screen;
		try {
			screen = App.StartWith(kii => kii["buckets"]["buckets/Config"]["7bcfed30-58d6-11e8-b7a2-06595e3e735b"]["DeleteCache"] = 1.6, dir => {
				File.WriteAllText(Path.Combine(dir, "cache.dat"), "1.5");
				File.WriteAllText(Path.Combine(dir, "user.dat"), "{}");
				File.WriteAllText(Path.Combine(dir, "chats"), "");
			});
		} finally {
			CultureInfo.CurrentCulture = culture;
		}
		Assert.Contains("Cache cleared successfully", screen);
		Assert.False(File.Exists(Path.Combine(App.DataDir, "user.dat")));
		Assert.False(File.Exists(Path.Combine(App.DataDir, "chats")));
		Assert.Equal("1.6", File.ReadAllText(Path.Combine(App.DataDir, "cache.dat")));
	}
}
