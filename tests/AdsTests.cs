using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// J32-J34: the ad-network banner and its daily record; house ads by weather and place, their views and
/// clicks; the admin ads screen (create with the size check and a city, list, promo-code filter).
public class AdsTests
{
	static readonly string[] Weathers = { "All", "Sunny", "Cloudy", "Rainy", "Snowy" };
	static int modified = 1;

	/// The player logs in, closes the tutorial, then picks the city (the viewer's place, city and country, is set
	/// by hand: the home screen does not set it yet).
	static string Player(string city, string country)
	{
		App.LogIn("ana@meteo.cc", "ana12345");
		return App.Run("call HomeViewController.CloseTutorial\nset CountryController.geoCity " + city + "\nset CountryController.geoCountry " + country + "\nset CityInputField " + city +
			"\ncall HomeViewController.SearchCity\ncall cityComponent(Clone).OnClick\nshow Banner");
	}

	/// The back office's ads screen, where the admin types the commands.
	static string Admin(string commands)
	{
		App.BackOfficeLogin("admin@meteo.cc", "admin123");
		return App.Run("call NavigationController.GoTo ADS_VIEW\n" + commands);
	}

	static JsonObject Ad(string title) { return App.Records("buckets/Ads").Single(a => (string)a["title"] == title); }

	/// An ad as the admin screen writes it, with its picture as body.
	static void AddAd(JsonObject store, string title, string type, string weather, string city, string url)
	{
		JsonObject ads = (store["buckets"]["buckets/Ads"] ?? (store["buckets"]["buckets/Ads"] = new JsonObject())).AsObject();
		ads[title] = new JsonObject { ["_id"] = title, ["_created"] = 1, ["_modified"] = modified++, ["type"] = type, ["title"] = title,
			["redir_url"] = url, ["enable"] = true, ["city"] = city, ["country"] = "", ["administrativeArea"] = "", ["weather"] = weather,
			["region"] = city == "" ? "All" : city, ["cpm"] = "", ["cpc"] = "", ["_bodyType"] = "image/jpeg",
			["url"] = new Uri(Path.Combine(App.DataDir, "kii_bodies", title)).AbsoluteUri };
		Directory.CreateDirectory(Path.Combine(App.DataDir, "kii_bodies"));
		File.Copy(App.Png(320, 50), Path.Combine(App.DataDir, "kii_bodies", title));
	}

	/// A start with an admin, the player ana (promo code PROMO7, in group g1) and a video to pick.
	static void StartWith(Action<JsonObject> edit = null)
	{
		App.StartWith(s => {
			s["users"] = new JsonObject {
				["u-admin"] = new JsonObject { ["userID"] = "u-admin", ["emailAddress"] = "admin@meteo.cc", ["password"] = "admin123", ["token"] = "t1" },
				["u-ana"] = new JsonObject { ["userID"] = "u-ana", ["emailAddress"] = "ana@meteo.cc", ["password"] = "ana12345", ["token"] = "t2", ["code"] = "PROMO7" } };
			s["buckets"]["buckets/Usrs"] = new JsonObject { ["r1"] = new JsonObject { ["_id"] = "r1", ["admin"] = true, ["role"] = "admin", ["email"] = "admin@meteo.cc", ["userid"] = "u-admin" } };
			s["groups"] = new JsonObject { ["g1"] = new JsonObject { ["name"] = "group_Sun", ["owner"] = "u-ana", ["members"] = new JsonArray("u-ana"), ["_created"] = 1 } };
			if (edit != null)
				edit(s);
		}, dir => File.WriteAllBytes(Path.Combine(dir, "ad.mp4"), new byte[300]));
	}

	// J34: the admin makes a banner (accepted size) for rain in a picked city, a bus ad and a video ad for all
	// places; the ads carry the keys the display query reads; the list shows them with 0 views and clicks.
	[Fact]
	public void AdminCreatesBannerBusAdAndVideoAndListsThem()
	{
		StartWith();
		string screen = Admin("set Panel_ads._titlePhoto Umbrellas\nset Panel_ads._redirUrlPhoto umbrellas.example.com\nset Panel_ads.weatherPhoto 3\n" +
			"set CityAd Madr\ncall AdsViewController.SearchForCities\ncall cityComponent(Clone).OnSelectAdCity\n" +
			"pick " + App.Png(320, 50) + "\ncall AdsViewController.SelectImage\ncall AdsViewController.UploadBanner\nwait 3\n" +
			"set Panel_ads._titlePhoto Bus\nset Panel_ads._redirUrlPhoto https://bus.example.com\nset Panel_ads.bushAd true\n" +
			"pick " + App.Png(172, 220) + "\ncall AdsViewController.SelectImage\ncall AdsViewController.UploadBanner\nwait 3\n" +
			"set Panel_ads._titleVideo Clip\nset Panel_ads._redirUrlVideo clip.example.com\npick " + Path.Combine(App.DataDir, "ad.mp4") + "\n" +
			"call AdsViewController.SelectVideo\ncall AdsViewController.UploadAdVideo\nwait 3\n" +
			"call NavigationController.GoTo MENU_VIEW\ncall NavigationController.GoTo ADS_VIEW\nshow Panel_ads");
		JsonObject banner = Ad("Umbrellas"), bus = Ad("Bus"), video = Ad("Clip");
		Assert.Equal(new[] { "banner", "Madrid", "Rainy", "Madrid", "image/jpeg" }, new[] { "type", "city", "weather", "region", "_bodyType" }.Select(k => (string)banner[k]));
		Assert.Equal(new[] { "bushAd", "", "All", "All", "image/jpeg" }, new[] { "type", "city", "weather", "region", "_bodyType" }.Select(k => (string)bus[k]));
		Assert.Equal(new[] { "video", "", "video/mp4" }, new[] { "type", "city", "_bodyType" }.Select(k => (string)video[k]));
		Assert.All(new[] { banner, bus, video }, a => {
			Assert.True((bool)a["enable"]);
			Assert.Equal("", (string)a["country"] + (string)a["administrativeArea"]);
			Assert.StartsWith("file://", (string)a["url"]);
		});
		Assert.Contains("320 by 50", App.Output.ToString());
		Assert.Contains("172 by 220", App.Output.ToString());
		Assert.Contains("title: Umbrellas", screen);
		Assert.Contains("type: bus ad", screen);
		Assert.Contains("region: Madrid", screen);
		Assert.Equal(6, screen.Split('\n').Count(l => l.Trim() == "views: 0" || l.Trim() == "clicks: 0"));
	}

	// J34 size check: a picture of another size is refused, and the banner is saved without one, also when a
	// video was picked before.
	[Fact]
	public void BannerOfAnotherSizeIsSavedWithoutItsPicture()
	{
		StartWith();
		Admin("set Panel_ads._titlePhoto Square\npick " + Path.Combine(App.DataDir, "ad.mp4") + "\ncall AdsViewController.SelectVideo\n" +
			"pick " + App.Png(300, 300) + "\ncall AdsViewController.SelectImage\ncall AdsViewController.UploadBanner\nwait 3");
		Assert.Null(Ad("Square")["_bodyType"]);
		Assert.DoesNotContain("300 by 300", App.Output.ToString());
		Assert.DoesNotContain("Banner created", App.Output.ToString());
	}

	// J34: a banner or video ad that fails to save (no network) shows the error and keeps the form, so saving
	// again once the network is back stores the ad with its picture.
	[Fact]
	public void AdsThatFailToSaveShowTheErrorAndKeepTheForm()
	{
		StartWith();
		Admin("set Panel_ads._titlePhoto Umbrellas\npick " + App.Png(320, 50) + "\ncall AdsViewController.SelectImage\n" +
			"set Panel_ads._titleVideo Clip\npick " + Path.Combine(App.DataDir, "ad.mp4") + "\ncall AdsViewController.SelectVideo");
		App.Offline();
		foreach (string upload in new[] { "UploadBanner", "UploadAdVideo" }) {
			Assert.Contains("description: Unexpected error", App.Run("call AdsViewController." + upload + "\nshow AlertView"));
			App.Run("call AlertViewController.button1\nwait 3");
		}
		Assert.DoesNotContain("saved correctly", App.Output.ToString());
		KiiCorp.Cloud.Storage.KiiStore.RequestsLeft = -1;
		App.Run("call AdsViewController.UploadBanner\nwait 3");
		Assert.Equal("image/jpeg", (string)Ad("Umbrellas")["_bodyType"]);
	}

	// J33: in Madrid the player sees the Madrid banner for today's sky (set by the forecast), the bus ad and the
	// video for all places; each counts a view on the ad and for the promo code, opening another screen counts
	// the banner again, and a click counts and opens the ad's link.
	[Fact]
	public void PlayerSeesTheAdsForTheWeatherAndPlaceCountsViewsAndAClickOpensTheLink()
	{
		StartWith(s => {
			foreach (string w in Weathers.Skip(1))
				AddAd(s, w, "banner", w, "Madrid", w.ToLower() + ".example.com");
			AddAd(s, "Bus", "bushAd", "All", "", "https://bus.example.com");
			AddAd(s, "Clip", "video", "All", "", "clip.example.com");
		});
		string banner = Player("Madrid", "ES");
		string sky = ApplicationController.GetInstance().weatherController.currentWeather.ToString();
		string weather = char.ToUpper(sky[0]) + sky.Substring(1);
		Assert.Contains("Loading banners for " + weather, App.Output.ToString());
		Assert.Contains("bannerImage: picture 320x50", banner);
		Assert.Equal(new[] { 1, 1, 1 }, new[] { weather, "Bus", "Clip" }.Select(t => (int)Ad(t)["views"]));
		Assert.All(Weathers.Skip(1).Where(w => w != weather), w => Assert.Null(Ad(w)["views"]));
		App.Run("call NavigationController.GoTo GAMES_VIEW\ncall TopBannerController.onBannerClicked bannerImage\ncall TopBannerController.onBannerClicked busAd");
		Assert.Contains("OpenURL: http://" + weather.ToLower() + ".example.com", App.Output.ToString());
		Assert.Contains("OpenURL: https://bus.example.com", App.Output.ToString());
		Assert.Equal(2, (int)Ad(weather)["views"]);
		Assert.Equal(1, (int)Ad(weather)["clicks"]);
		JsonObject perCode = App.Records("buckets/ClicksViewsPerCode").Single(r => (string)r["ad_id"] == weather);
		Assert.Equal(new[] { "PROMO7", "2", "1" }, new[] { "code", "views", "clicks" }.Select(k => perCode[k].ToString()));
		Assert.Equal(3, App.Records("buckets/ClicksViewsPerCode").Length);
	}

	// J33 place and weather: away from Madrid, none of its banners shows; with none for today's sky, the
	// banner for any weather and all places does.
	[Fact]
	public void PlayerElsewhereSeesTheBannerForAllPlacesAndAnyWeather()
	{
		StartWith(s => {
			foreach (string w in Weathers)
				AddAd(s, w, "banner", w, "Madrid", "madrid.example.com");
			AddAd(s, "Everywhere", "banner", "All", "", "everywhere.example.com");
		});
		Player("Paris", "FR");
		App.Run("call TopBannerController.onBannerClicked bannerImage");
		Assert.Contains("OpenURL: http://everywhere.example.com", App.Output.ToString());
		Assert.Equal(1, (int)Ad("Everywhere")["views"]);
		Assert.All(Weathers, w => Assert.Null(Ad(w)["views"]));
	}

	// J33: a picture that does not load is downloaded once, not again and again; a cached picture cut short is
	// downloaded afresh, and the video after it is counted once.
	[Fact]
	public void APictureThatDoesNotLoadIsDownloadedOnce()
	{
		StartWith(s => {
			AddAd(s, "Everywhere", "banner", "All", "", "everywhere.example.com");
			AddAd(s, "Bus", "bushAd", "All", "", "bus.example.com");
			AddAd(s, "Clip", "video", "All", "", "clip.example.com");
			File.WriteAllText(Path.Combine(App.DataDir, "kii_bodies", "Bus"), "not a picture");
			File.WriteAllText(Path.Combine(App.DataDir, "Everywhere"), "");
		});
		Assert.Contains("bannerImage: picture 320x50", Player("Paris", "FR"));
		Assert.Single(Regex.Matches(App.Output.ToString(), "/Bus$", RegexOptions.Multiline));
		Assert.Null(Ad("Bus")["views"]);
		Assert.Equal(1, (int)Ad("Clip")["views"]);
	}

	// J33 outage: a failed ad query is asked again after a pause, not at once, and the ad shows once the server
	// answers again.
	[Fact]
	public void AdsThatFailToLoadAreAskedAgainAfterAPause()
	{
		StartWith(s => AddAd(s, "Everywhere", "banner", "All", "", "everywhere.example.com"));
		Player("Paris", "FR");
		int views = (int)Ad("Everywhere")["views"];
		App.Offline();
		int from = App.Output.ToString().Length;
		App.Run("call TopBannerController.CheckWeather");
		Assert.Single(Regex.Matches(App.Output.ToString().Substring(from), "Loading banners for"));
		KiiCorp.Cloud.Storage.KiiStore.RequestsLeft = -1;
		App.Run("wait 6");
		Assert.Equal(views + 1, (int)Ad("Everywhere")["views"]);
	}

	// J34 filter: the promo code's prefix lists that code's views and clicks of each ad, and only those.
	[Fact]
	public void PromoCodeFilterListsThatCodesViewsAndClicks()
	{
		StartWith(s => {
			AddAd(s, "Umbrellas", "banner", "Rainy", "", "umbrellas.example.com");
			AddAd(s, "Bus", "bushAd", "All", "", "bus.example.com");
			s["buckets"]["buckets/ClicksViewsPerCode"] = new JsonObject {
				["c1"] = new JsonObject { ["_id"] = "c1", ["code"] = "PROMO7", ["ad_id"] = "Umbrellas", ["views"] = 4, ["clicks"] = 2 },
				["c2"] = new JsonObject { ["_id"] = "c2", ["code"] = "OTHER", ["ad_id"] = "Bus", ["views"] = 9 } };
		});
		string screen = Admin("set FilterText PROMO\nset Panel_ads.filterDrop 1\ncall AdsViewController.Filter FilterText\nshow Panel_ads");
		string rows = screen.Substring(screen.IndexOf("filterAdInput"));
		Assert.Equal(new[] { "filterAdInput: []", "code: PROMO7", "title: Umbrellas", "url: umbrellas.example.com", "clicks: 2", "views: 4", "type: banner", "region: All" },
			rows.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("cpm") && !l.StartsWith("cpc")));
		// Another code straight after, cleared twice; the screen opens again with the full list only.
		Func<string, string> listed = show => string.Join(",", Regex.Matches(show, "(code|title): (.*)").Select(m => m.Groups[2].Value));
		Assert.Equal("OTHER,Bus", listed(App.Run("set FilterText OTHER\ncall AdsViewController.Filter FilterText\nshow Panel_ads")));
		Assert.Equal("Bus,Umbrellas", listed(App.Run("call AdsViewController.Filter null\nshow Panel_ads")));
		Assert.Equal("Bus,Umbrellas", listed(App.Run("call AdsViewController.Filter null\nshow Panel_ads")));
		Assert.Equal("Bus,Umbrellas", listed(App.Run("call NavigationController.GoTo MENU_VIEW\ncall NavigationController.GoTo ADS_VIEW\nshow Panel_ads")));
	}

	// J32, J34: a promo code's player also has ad-network views, counted under the code on the day's record (which
	// the list does not show); the code's filter still lists its house ads.
	[Fact]
	public void PromoCodeFilterListsTheHouseAdsOfACodeWithAdNetworkViews()
	{
		StartWith(s => {
			AddAd(s, "Umbrellas", "banner", "All", "Madrid", "umbrellas.example.com");
			s["buckets"]["buckets/Ads"]["d1"] = new JsonObject { ["_id"] = "d1", ["title"] = "Admob-" + DateTime.Now.ToString("yyyyMMdd"), ["type"] = "admob", ["views"] = 1 };
			s["buckets"]["buckets/ClicksViewsPerCode"] = new JsonObject { ["c1"] = new JsonObject { ["_id"] = "c1", ["code"] = "PROMO7", ["ad_id"] = "Umbrellas", ["views"] = 4 } };
		});
		Player("Paris", "FR");
		App.Run("call PlayViewController.SetGroup Sun kiicloud://groups/g1\nwait 2");
		Assert.Equal(2, App.Records("buckets/ClicksViewsPerCode").Length);
		string screen = Admin("set FilterText PROMO7\nset Panel_ads.filterDrop 1\ncall AdsViewController.Filter FilterText\nshow Panel_ads");
		Assert.Equal("code: PROMO7,title: Umbrellas", string.Join(",", Regex.Matches(screen, "(code|title): .*").Select(m => m.Value)));
	}

	// J32: with no house banner the ad-network banner is requested, and loads once the tutorial is closed and the
	// group's daily bonus is claimed, also when it is claimed later; each load counts in the day's record; the
	// alert and the left menu hide it.
	[Fact]
	public void AdNetworkBannerLoadsWithoutAHouseBannerCountsTheDayAndDialogsAndMenusHideIt()
	{
		StartWith();
		Player("Paris", "FR");
		App.Run("wait 2");
		Assert.Empty(App.Records("buckets/Ads"));
		App.Run("call PlayViewController.SetGroup Sun kiicloud://groups/g1\nwait 2");
		JsonObject day = Ad("Admob-" + DateTime.Now.ToString("yyyyMMdd"));
		Assert.Equal(new[] { "admob", "1" }, new[] { day["type"].ToString(), day["views"].ToString() });
		int from = App.Output.ToString().Length;
		App.Run("call AlertViewController.Show\ncall AlertViewController.Hide\ncall LeftMenuViewController.SlideIn\ncall LeftMenuViewController.Back\nwait 1");
		Assert.Equal(new[] { "hidden", "shown", "hidden", "shown" }, Regex.Matches(App.Output.ToString().Substring(from), "Ads: banner (hidden|shown)").Select(m => m.Groups[1].Value));
	}
}
