/*
 * Drives the news feature end to end through the app's text commands: back-office admins create,
 * edit and list items, and readers read them filtered by place, language, tab and date. Each test
 * seeds the Kii store through Start with a fixed admin, reader and the given News records, then
 * logs in through Admin or Reader. Item reads records back from the store, and Titles reads the
 * rows the screen shows. Reopen simulates a second device by dropping local files, so that what a
 * reader sees has to come from the store.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using VoxelBusters.NativePlugins;
using Xunit;

/// News (J26, J27): the back office writes news items, readers read them by place, language and tab.
public class NewsTests
{
	static readonly string Today = DateTime.Now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);

	/// <summary>
	/// The credentials must match the "adm" user seeded in Start; commands are newline-separated
	/// script steps.
	/// </summary>
	static void Admin(string commands) { App.BackOfficeLogin("admin@news.cc", "secret1"); App.Run(commands); }

	static void Reader(string commands) { App.LogIn("reader@news.cc", "secret1"); App.Run(commands); }

	/// The seed store with an admin and a reader (and their Usrs records), plus the given News records.
	static void Start(params JsonObject[] news)
	{
		App.StartWith(store => {
			// Replaces the whole users node, so only these two accounts exist in every test.
			store["users"] = JsonNode.Parse("{\"adm\":{\"userID\":\"adm\",\"emailAddress\":\"admin@news.cc\",\"password\":\"secret1\",\"token\":\"t1\"},"
				+ "\"rdr\":{\"userID\":\"rdr\",\"emailAddress\":\"reader@news.cc\",\"password\":\"secret1\",\"token\":\"t2\"}}");
			JsonObject buckets = store["buckets"].AsObject();
			// The Usrs records mark which email belongs to an admin: u1 is the admin and u2 the
			// reader.
			buckets["buckets/Usrs"] = JsonNode.Parse("{\"u1\":{\"_id\":\"u1\",\"admin\":true,\"email\":\"admin@news.cc\"},\"u2\":{\"_id\":\"u2\",\"admin\":false,\"email\":\"reader@news.cc\"}}");
			buckets["buckets/News"] = new JsonObject();
			// Records are keyed by title, so two items with the same title leave only the last
			// one.
			foreach (JsonObject n in news)
				buckets["buckets/News"][(string)n["title"]] = n;
		});
	}

	/// The same store opened on another device (a fresh start): of the data folder, only the Kii store and its bodies stay.
	static void Reopen()
	{
		// Directory.GetFiles lists only top-level files, so subfolders stay; every file except
		// kii.json is deleted before the app starts again.
		App.Start(dir => {
			foreach (string f in Directory.GetFiles(dir))
				if (Path.GetFileName(f) != "kii.json")
					File.Delete(f);
		}, keep: true);
	}

	/// <summary>
	/// Empty city, country and area mean the item is tied to no place, and date defaults to today,
	/// so it is shown at once.
	/// </summary>
	static JsonObject News(string title, string date = null, string city = "", bool expert = false, string language = "English", string country = "", string area = "")
	{
		return new JsonObject { ["_id"] = title, ["title"] = title, ["description"] = "about " + title, ["date"] = date ?? Today, ["language"] = language,
			["city"] = city, ["country"] = country, ["administrativeArea"] = area, ["expert"] = expert };
	}

	static JsonObject Item(string title)
	{
		// Matches on the stored title field rather than the key, so it also finds items the app
		// wrote or renamed; Single throws if zero or several match.
		return App.Store()["buckets"]["buckets/News"].AsObject().Select(p => p.Value.AsObject()).Single(o => (string)o["title"] == title);
	}

	/// The news list as shown: the titles of its rows, in order.
	static string[] Titles()
	{
		// The dot in (.*) stops at a line break, so each match is one row's title, in screen
		// order.
		return Regex.Matches(App.Run("show newsPanelParent"), "newsTitleText: (.*)").Select(m => m.Groups[1].Value).ToArray();
	}

	/// Runs the steps on a device whose dates read 14.12.2026 (German).
	static void German(Action steps)
	{
		// The finally block restores the caller's culture even when a step throws.
		CultureInfo culture = CultureInfo.CurrentCulture;
		CultureInfo.CurrentCulture = new CultureInfo("de-DE");
		try { steps(); } finally { CultureInfo.CurrentCulture = culture; }
	}

	/// <summary>
	/// Counts scheduled notifications by their Android title, which is the news title.
	/// </summary>
	static int Reminders(string title) { return NotificationService.scheduled.Count(n => n.AndroidProperties.ContentTitle == title); }

	[Fact]
	public void AdminCreatesListsAndEditsNewsWithImagesThatAReaderThenReads()
	{
		Start();
		// The second item gets its city by searching "Par" and picking the first city result; the
		// first item has no city.
		Admin("call NavigationController.GoTo NEWS_VIEW\nset NewsViewController.title Storm week\nset NewsViewController.description Rain\n"
			+ "pick " + App.Png(16, 12) + "\ncall NewsViewController.SelectImage\ncall NewsViewController.CreateNew\nwait 3\n"
			+ "set NewsViewController.title Paris sun\nset Region Par\ncall NewsViewController.SearchForCities\ncall cityComponent(Clone).OnSelectCity\n"
			+ "pick " + App.Png(16, 12) + "\ncall NewsViewController.SelectImage\ncall NewsViewController.CreateNew\nwait 3\ncall NewsViewController.LoadNews");
		string[] rows = Titles();
		// The row order is not asserted, so both sides are sorted.
		Assert.Equal(new[] { "Paris sun", "Storm week" }, rows.OrderBy(t => t));
		Assert.Equal(2, Regex.Matches(App.Run("show newsPanelParent"), "picture 16x12").Count);
		Assert.Equal("Paris", (string)Item("Paris sun")["city"]);
		Assert.Equal("", (string)Item("Storm week")["city"]);

		// The row's index in Titles is the index of its panel clone; the edit changes the
		// description and the image to 20x10.
		App.Run("call NewsViewController.OnItemClicked newsPanel(Clone)[" + Array.IndexOf(rows, "Paris sun") + "]\nset NewsViewController.description Sun all week\n"
			+ "pick " + App.Png(20, 10) + "\ncall NewsViewController.SelectImage\ncall NewsViewController.UpdateNews\nwait 3");
		Assert.Equal("Sun all week", (string)Item("Paris sun")["description"]);
		// Updating without choosing a city again keeps the stored city.
		Assert.Equal("Paris", (string)Item("Paris sun")["city"]);

		Reopen();
		Reader("set CountryController.geoCity Paris\ncall LeftMenuViewController.GoToNews");
		string screen = App.Run("show newsPanelParent");
		Assert.Contains("Sun all week", screen);
		Assert.Contains("picture 20x10", screen);
		// Storm week keeps its 16x12 image, while Paris sun now shows 20x10; both load from the
		// store after Reopen.
		Assert.Contains("picture 16x12", screen);
	}

	[Fact]
	public void ReaderReadsNewsOpensItsLinkAndGetsTheReminderOfAFutureItem()
	{
		JsonObject linked = News("Storm week");
		linked["redir_url"] = "example.com/storm";
		// Heat wave is dated three days ahead, so it gets a reminder but no row.
		Start(linked, News("Heat wave", DateTime.Now.AddDays(3).ToString("yyyy/MM/dd")));
		Reader("call LeftMenuViewController.GoToNews");
		Assert.Equal(new[] { "Storm week" }, Titles());
		Assert.Equal(1, Reminders("Heat wave"));

		App.Run("call newsPanel(Clone)[0].OnClick");
		Assert.Contains("OpenURL: http://example.com/storm", App.Output.ToString());
		Assert.Equal(1, (int)Item("Storm week")["clicks"]);
		// Opening the news subscribes the reader to the newsNotifications topic.
		Assert.Contains("newsNotifications", App.Store()["subscriptions"]["rdr"].ToJsonString());
	}

	[Theory]
	[InlineData("Paris", "FR", "IDF", false, "All places,In Paris,In France,In Ile-de-France")]
	[InlineData("Madrid", "ES", "MD", false, "All places")]
	[InlineData("Paris", "FR", "IDF", true, "Para todos")]
	public void ReadersSeeTheNewsForTheirPlaceAndLanguage(string city, string country, string area, bool spanish, string expected)
	{
		// Area is stored as country-area, so a reader with country FR and area IDF matches
		// "FR-IDF".
		Start(News("All places"), News("In Paris", city: "Paris"), News("In France", country: "FR"), News("In Ile-de-France", area: "FR-IDF"),
			News("Para todos", language: "Spanish"));
		// With Spanish set, only the Spanish item shows, even though three English items match
		// Paris.
		Reader((spanish ? "call ApplicationController.SetLanguageSpanish\n" : "") + "set CountryController.geoCity " + city
			+ "\nset CountryController.geoCountry " + country + "\nset CountryController.geoAdArea " + area + "\ncall LeftMenuViewController.GoToNews");
		Assert.Equal(expected.Split(',').OrderBy(t => t), Titles().OrderBy(t => t));
	}

	[Fact]
	public void PickingAGroupToPlayKeepsTheNewsOnScreen()
	{
		Start(News("Storm week"));
		App.EditStore(kii => {
			kii["groups"]["g1"] = JsonNode.Parse("{\"name\":\"Group:Friends\",\"owner\":\"rdr\",\"members\":[\"rdr\"]}");
			// last_played is today's UTC date, so the group counts as played today.
			kii["buckets"]["groups/g1/buckets/info"] = JsonNode.Parse("{\"i1\":{\"_id\":\"i1\",\"rdr\":40,\"current_tier\":0,\"last_played\":\"" + DateTime.UtcNow.ToString("yyyy-MM-dd") + "\"}}");
		});
		Reader("call LeftMenuViewController.GoToNews\ncall PlayViewController.SetGroup Friends kiicloud://groups/g1");
		Assert.Equal(new[] { "Storm week" }, Titles());
	}

	// The news that fail to load (no network) are asked again after a pause, not at once, on either tab.
	[Fact]
	public void NewsThatFailToLoadAreAskedAgainAfterAPause()
	{
		Start(News("General"), News("For experts", expert: true));
		Reader("");
		foreach (string[] tab in new[] { new[] { "LeftMenuViewController.GoToNews", "General" }, new[] { "NewsViewController.LoadExpert", "For experts" } }) {
			// Each tab starts offline, so its first load fails.
			App.Offline();
			float from = UnityEngine.Time.time;
			App.Run("call " + tab[0]);
			// Game time inside the call stays within 5 seconds, which shows the retry waits for a
			// later pause and does not run at once.
			Assert.InRange(UnityEngine.Time.time - from, 0, 5);
			// Puts the network back before the wait, so the retry made after the pause succeeds.
			KiiCorp.Cloud.Storage.KiiStore.RequestsLeft = -1;
			App.Run("wait 6");
			Assert.Equal(new[] { tab[1] }, Titles());
		}
	}

	[Fact]
	public void TheExpertTabShowsOnlyExpertNewsAndTheGeneralTabTheRest()
	{
		Start(News("General"), News("For experts", expert: true));
		Reader("call LeftMenuViewController.GoToNews");
		Assert.Equal(new[] { "General" }, Titles());
		App.Run("call NewsViewController.LoadExpert");
		Assert.Equal(new[] { "For experts" }, Titles());
	}

	[Fact]
	public void FutureNewsGetOneReminderPerDateHoweverOftenTheNewsAreOpened()
	{
		string soon = DateTime.Now.AddDays(2).ToString("yyyy/MM/dd");
		// Two items share a date two days ahead and Heat wave is five days ahead; all three lie in
		// the future.
		Start(News("Eclipse", soon), News("Eclipse party", soon), News("Heat wave", DateTime.Now.AddDays(5).ToString("yyyy/MM/dd")));
		Reader("call LeftMenuViewController.GoToNews\ncall LeftMenuViewController.GoToWeather\ncall LeftMenuViewController.GoToNews");
		// The shared date gets a single reminder between its two items, even though the news
		// screen was opened twice.
		Assert.Equal(1, Reminders("Eclipse") + Reminders("Eclipse party"));
		Assert.Equal(1, Reminders("Heat wave"));
		// None of the items is due yet, so the list is empty.
		Assert.Empty(Titles());
	}

	[Fact]
	public void NewsCreatedOrEditedWithoutANewImageKeepTheImageTheyHave()
	{
		Start();
		Admin("call NavigationController.GoTo NEWS_VIEW\nset NewsViewController.title Storm week\npick " + App.Png(16, 12)
			+ "\ncall NewsViewController.SelectImage\ncall NewsViewController.CreateNew\nwait 3\n"
			+ "set NewsViewController.title Calm day\ncall NewsViewController.CreateNew\nwait 3\ncall NewsViewController.LoadNews");
		string url = (string)Item("Storm week")["url"];
		// The image picked for Storm week is not carried over to the next item.
		Assert.Null(Item("Calm day")["url"]);

		App.Run("call NewsViewController.OnItemClicked newsPanel(Clone)[" + Array.IndexOf(Titles(), "Storm week") + "]\n"
			+ "set NewsViewController.title Storm weekend\ncall NewsViewController.UpdateNews\nwait 3");
		// Renaming without picking a new image keeps the stored url.
		Assert.Equal(url, (string)Item("Storm weekend")["url"]);
		Assert.Null(Item("Calm day")["body"]);
	}

	// A news item that fails to save (no network) on either screen, or an edit whose save fails, shows the error and
	// keeps the form instead of the saved message.
	[Fact]
	public void NewsThatFailToSaveShowTheErrorAndKeepTheForm()
	{
		Start(News("Storm week"));
		Admin("call NavigationController.GoTo NEWS_VIEW\nset NewsViewController.title Calm day\npick " + App.Png(16, 12) + "\ncall NewsViewController.SelectImage");
		App.Offline();
		// Offline, CreateNew raises an alert and not the saved message.
		Assert.Contains("description: Unexpected error", App.Run("call NewsViewController.CreateNew\nshow AlertView"));
		// Dismissing the alert leaves the typed title in the form.
		Assert.Contains("title: [Calm day]", App.Run("call AlertViewController.button1\nwait 3\nshow Panel_news"));
		KiiCorp.Cloud.Storage.KiiStore.RequestsLeft = -1;
		App.Run("call NewsViewController.OnItemClicked newsPanel(Clone)[0]\nset NewsViewController.title Storm weekend");
		App.Offline(1);
		Assert.Contains("description: Unexpected error", App.Run("call NewsViewController.UpdateNews\nshow AlertView"));
		Assert.Contains("title: [Storm weekend]", App.Run("call AlertViewController.button1\nwait 3\nshow Panel_news"));
		App.Offline();
		Assert.Contains("description: Unexpected error", App.Run("call NavigationController.GoTo ADDNEW_VIEW\nset AddNewsViewController.title Old screen news\n"
			+ "call AddNewsViewController.CreateNew\nshow AlertView"));
		Assert.Contains("title: [Old screen news]", App.Run("call AlertViewController.button1\nwait 3\nshow AddNewsPanel"));
		// "correctly" would appear only in the saved message, so none of the three failed saves
		// showed it.
		Assert.DoesNotContain("correctly", App.Output.ToString());
	}

	[Fact]
	public void TheOldAddNewsScreenWritesNewsThatReachReadersAndTheStepScreensFollowEachOther()
	{
		Start();
		Admin("call NavigationController.GoTo NEWS_MAIN_PANEL\ncall NavigationController.GoTo NEWSSTEP1_VIEW\ncall NewsStep1ViewController.GoToNewsStep2");
		// Going to step 2 shows its panel and hides step 1.
		Assert.Contains("NewsStep2Panel (shown)", App.Run("show NewsStep2Panel"));
		Assert.Contains("NewsStep1Panel (hidden)", App.Run("show NewsStep1Panel"));

		// The admin's and the reader's devices are German: the dates are written and asked for as stored.
		German(() => App.Run("call NavigationController.GoTo ADDNEW_VIEW\nset AddNewsViewController.title Old screen news\ncall AddNewsViewController.CreateNew\nwait 3\n"
			+ "set AddNewsViewController.title Old screen Paris\nset AddNewsViewController.region 1\ncall AddNewsViewController.CreateNew\nwait 3"));
		// Even on a German device, the date is stored as yyyy/MM/dd.
		Assert.Equal(Today, (string)Item("Old screen news")["date"]);

		Reopen();
		German(() => Reader("set CountryController.geoCity Paris\ncall LeftMenuViewController.GoToNews"));
		// The reader in Paris finds both the unplaced item and the regional one.
		Assert.Equal(new[] { "Old screen news", "Old screen Paris" }, Titles().OrderBy(t => t));
	}
}
