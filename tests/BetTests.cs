/*
 * Drives the game through App.Run scripts and direct edits of the in-memory cloud store to check
 * how bets are placed, charged, listed, settled and paid, both alone and for a group. Each test
 * first calls SignUp, which starts the app with two phone-verified users and records the new
 * player's ID in the shared field me. SeedBet, SeedGroup, BasePoints and GroupInfo all key on that
 * ID. Seeds write records straight into the store. The test then steers screens and reads back
 * wallets and buckets. BreakBets makes the bets unreadable partway through a test, to check that a
 * failed save neither charges nor reports.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using KiiCorp.Cloud.Storage;
using UnityEngine;
using VoxelBusters.NativePlugins;
using Xunit;

/// Bets and groups (J12-J19): a player signed up through RegisterViewController, a city picked on the home screen.
public class BetTests
{
	/// <summary>
	/// Latitude and longitude joined by a comma; SeedBet splits it at the comma into its two
	/// fields.
	/// </summary>
	const string Madrid = "40.4168,-3.7038";
	/// <summary>
	/// ID of the player signed up by SignUp; it stays null until SignUp runs, so every seed and
	/// BasePoints must come after it.
	/// </summary>
	static string me;

	static void SignUp()
	{
		// Both extra users carry verified phone numbers, which lets the phone-book entries written
		// by MakeGroup resolve to their account IDs.
		App.StartWith(kii => kii["users"] = JsonNode.Parse("{\"bob-id\":{\"emailAddress\":\"bob@b.cc\",\"userID\":\"bob-id\",\"password\":\"bobpass\",\"phoneNumber\":\"+34600111222\",\"phoneNumberVerified\":true},"
			+ "\"cat-id\":{\"emailAddress\":\"cat@b.cc\",\"userID\":\"cat-id\",\"password\":\"catpass\",\"phoneNumber\":\"+34600333444\",\"phoneNumberVerified\":true}}"));
		App.SignUp("a@b.cc", "secret123");
		// Read after sign-up, since only then is there a current user.
		me = KiiUser.CurrentUser.ID;
	}

	static void PickCity()
	{
		// Types a partial name into the search field, runs the search and clicks the result row,
		// which leaves a city chosen for PlayButton.
		App.Run("call LeftMenuViewController.GoToWeather\nset CityInputField.text Mad\ncall HomeViewController.SearchCity\ncall cityComponent(Clone).OnClick");
	}

	static JsonNode Only(string bucket)
	{
		// Single throws unless the bucket holds exactly one record, so each use also asserts that
		// no duplicate was written.
		return App.Records(bucket).Single();
	}

	static int BasePoints()
	{
		// The player's wallet for individual bets; a fresh sign-up holds 1000, as the asserts show
		// (a 100-point stake leaves 900).
		return (int)App.Store()["users"][me]["base_points"];
	}

	static string Alert()
	{
		return App.Run("show AlertView");
	}

	/// A finished bet (its day over) of 10 tickets for 100 points.
	static void SeedBet(string day, int min, int max, bool rain, string latLon = Madrid, int timeDiff = 0, string groupUri = null)
	{
		App.EditStore(kii => {
			// Creates the Bets bucket on first use: the ?? assigns a new object only when the key
			// is missing, and the cast then gets the same object either way.
			JsonObject bets = (JsonObject)(kii["buckets"]["buckets/Bets"] ?? (kii["buckets"]["buckets/Bets"] = new JsonObject()));
			// A fresh GUID per call keeps repeated seeds for the same day as separate records.
			string id = Guid.NewGuid().ToString();
			// The day is stored in new_date in Day's yyyy-MM-dd form while date stays empty; the
			// coordinates become strings, e.g. Madrid gives latitude "40.4168" and longitude
			// "-3.7038".
			JsonObject bet = new JsonObject { ["ticket_number"] = 10, ["points"] = 100, ["min_temperature"] = min, ["max_temperature"] = max,
				["precipitations"] = rain, ["location"] = "Madrid", ["latitude"] = latLon.Split(',')[0], ["longitude"] = latLon.Split(',')[1],
				["date"] = "", ["new_date"] = day, ["metric"] = "C", ["user"] = me, ["time_diff"] = timeDiff, ["_id"] = id, ["_created"] = 1, ["_modified"] = 1 };
			// Only group bets get the group fields; individual bets leave both keys absent rather
			// than null.
			if (groupUri != null) {
				bet["group_name"] = "Friends";
				bet["group_uri"] = groupUri;
			}
			bets[id] = bet;
		});
		KiiUser.CurrentUser.Refresh();
	}

	/// A group "Friends" of the player and Bob with its info record (points, tier, last played, jackpot...).
	static string SeedGroup(string info)
	{
		App.EditStore(kii => {
			// Always group g1 with info record i1, which GroupInfo and the returned URI rely on;
			// info is spliced in right after group_name inside the JSON object, so it must be
			// empty or start with a comma, e.g. ",\"jackpot\":300".
			kii["groups"]["g1"] = JsonNode.Parse("{\"name\":\"Group:Friends\",\"owner\":\"" + me + "\",\"members\":[\"" + me + "\",\"bob-id\"]}");
			kii["buckets"]["groups/g1/buckets/info"] = JsonNode.Parse("{\"i1\":{\"_id\":\"i1\",\"group_name\":\"Group:Friends\"" + info + "}}");
		});
		return "kiicloud://groups/g1";
	}

	static JsonNode GroupInfo()
	{
		return App.Store()["buckets"]["groups/g1/buckets/info"]["i1"];
	}

	/// The measured day at Madrid from the web stand-in, as the app reads it.
	static (int min, int max, bool rain) PastDay(DateTime day)
	{
		// Unix seconds at noon of the given date, counted from the epoch as UTC; e.g. one day
		// after the epoch gives 86400 + 43200 = 129600.
		long t = (long)(day.Date.AddHours(12) - new DateTime(1970, 1, 1)).TotalSeconds;
		// The base URL comes from the GAME_WEB_URL environment variable.
		string url = Environment.GetEnvironmentVariable("GAME_WEB_URL") + "/api.darksky.net/forecast//" + Madrid + "," + t + "?units=si";
		// Blocks on the request and keeps only the first daily entry.
		JsonNode d = JsonNode.Parse(new HttpClient().GetStringAsync(url).Result)["daily"]["data"][0];
		string icon = (string)d["icon"];
		// Casting to int truncates toward zero, e.g. 14.7 gives 14 and -2.7 gives -2; rain, snow
		// and sleet icons all count as precipitation.
		return ((int)(double)d["temperatureLow"], (int)(double)d["temperatureHigh"], icon == "rain" || icon == "snow" || icon == "sleet");
	}

	static void ClickRow<T>(Func<T, bool> which, Action<T> click) where T : Component
	{
		// Only active objects are searched, and First throws if no row matches.
		click(UnityEngine.Object.FindObjectsOfType<T>().First(which));
		// Lets the work the click started finish before the caller reads the store or the screen.
		Engine.RunUntilIdle();
	}

	static void ClickBet(string day)
	{
		ClickRow<PlayedGameComponentController>(r => r.date.text == day, r => r.OnClick());
	}

	static string Day(int fromToday)
	{
		// The UTC calendar day offset from today, in the yyyy-MM-dd form that bet rows show and
		// SeedBet stores.
		return DateTime.UtcNow.Date.AddDays(fromToday).ToString("yyyy-MM-dd");
	}

	/// From now on the server fails every request on the bets (their records unreadable).
	static void BreakBets()
	{
		App.EditStore(kii => {
			// The cast fails if no bet exists yet, so a bet must already be stored.
			JsonObject bets = (JsonObject)kii["buckets"]["buckets/Bets"];
			// Keys are copied to a list first, because assigning into the JsonObject while
			// enumerating it would throw.
			foreach (string id in bets.Select(p => p.Key).ToList())
				bets[id] = "unreadable";
		});
	}

	[Fact]
	public void IndividualBetIsPaidFromBasePointsWithAReminder()
	{
		SignUp();
		// With no city chosen, PlayButton only warns and saves nothing.
		App.Run("call PlayViewController.PlayButton\ncall PlayViewController.PlayButton");
		Assert.Contains("Please choose a location first", Alert());
		PickCity();
		App.Run("call PlayViewController.PlayButton");
		Assert.Contains("Your prediction has been added to your plays", Alert());
		JsonNode bet = Only("buckets/Bets");
		// The bet is 10 tickets at 10 points each.
		Assert.Equal("10 100 Madrid " + me, bet["ticket_number"] + " " + bet["points"] + " " + bet["location"] + " " + bet["user"]);
		// The stake comes out of the base wallet: 1000 - 100 = 900.
		Assert.Equal(900, BasePoints());
		// Placing the bet also schedules a local reminder notification.
		Assert.Contains(NotificationService.scheduled, n => n.AndroidProperties.ContentTitle == "Prediction finished");
	}

	[Fact]
	public void ChangingAnOpenBetChargesOnlyTheExtraTicketsAndNeedsThePoints()
	{
		SignUp();
		PickCity();
		App.Run("call PlayViewController.PlayButton\ncall PlayViewController.PlayButton\ncall LeftMenuViewController.GoToGames");
		// Opens today's open bet for editing from the history list.
		ClickBet(Day(0));
		// Going to 200 tickets needs 1900 points beyond the 100 already paid, more than the 900
		// left, so it is refused.
		App.Run("set PlayViewController.tickets 200\ncall PlayViewController.PlayButton");
		Assert.Contains("You don't have enough points", Alert());
		App.Run("call AlertView.button1\nset PlayViewController.tickets 30\ncall PlayViewController.PlayButton");
		Assert.Equal("30 300", Only("buckets/Bets")["ticket_number"] + " " + Only("buckets/Bets")["points"]);
		// Only the 20 extra tickets are charged: 900 - 200 = 700.
		Assert.Equal(700, BasePoints());
		// A change the server doesn't save costs nothing and is not reported as added.
		ClickBet(Day(0));
		BreakBets();
		App.Run("set PlayViewController.tickets 40\ncall PlayViewController.PlayButton");
		Assert.DoesNotContain("added to your plays", Alert());
		Assert.Equal(700, BasePoints());
	}

	[Fact]
	public void AGroupBetChangeTheServerDoesNotSaveCostsTheWalletNothing()
	{
		SignUp();
		// The group wallet holds 300 and last_played is today, so opening the group adds no daily
		// bonus and 300 stays the baseline.
		string uri = SeedGroup(",\"" + me + "\":300,\"last_played\":\"" + Day(0) + "\",\"current_tier\":0");
		// A bet for tomorrow is still open and so can be changed.
		SeedBet(Day(1), 2, 15, false, Madrid, 0, uri);
		App.Run("call LeftMenuViewController.GoToGames\ncall GamesRecordViewController.SetGroupMode");
		ClickBet(Day(1));
		BreakBets();
		// 20 tickets would cost 100 more points; the failed save must leave the wallet at 300.
		App.Run("set PlayViewController.tickets 20\ncall PlayViewController.PlayButton");
		Assert.Equal(300, (int)GroupInfo()[me]);
	}

	[Fact]
	public void HistoryShowsOpenBetsWithCountdownsAndFinishedOnes()
	{
		SignUp();
		PickCity();
		// Places today's bet, which is still open.
		App.Run("call PlayViewController.PlayButton\ncall PlayViewController.PlayButton");
		// Yesterday's seeded bet is already finished.
		SeedBet(Day(-1), 2, 15, false);
		string screen = App.Run("call LeftMenuViewController.GoToGames\nshow RecordPanel");
		// An open bet counts down days, hours, minutes and seconds, with zero days for today's
		// bet.
		Assert.Matches(@"remainingTime: 00d \d\dh \d\dm \d\ds", screen);
		Assert.Contains("remainingTime: Finished", screen);
		Assert.Contains("playingStatusAndPoints: Playing", screen);
		string later = App.Run("wait 3\nshow RecordPanel");
		// Three seconds later the first countdown line differs, so the timer ticks on screen.
		Assert.NotEqual(screen.Split('\n').First(l => l.Contains("00d")), later.Split('\n').First(l => l.Contains("00d")));
		App.Run("call GamesRecordViewController.SetGroupMode");
		// No group bets exist, so group mode lists no rows.
		Assert.DoesNotContain("remainingTime", App.Run("show RecordPanel"));
		// Quick tab switches list only the last tab's bets, before or after the other tab's answer came.
		GamesRecordViewController records = UnityEngine.Object.FindObjectOfType<GamesRecordViewController>();
		records.SetIndividualMode();
		records.SetGroupMode();
		Engine.RunUntilIdle();
		Assert.DoesNotContain("remainingTime", App.Run("show RecordPanel"));
		records.SetIndividualMode();
		// One frame lets the individual request get under way before the switch back to group
		// mode.
		Engine.Frame();
		records.SetGroupMode();
		Engine.RunUntilIdle();
		Assert.DoesNotContain("remainingTime", App.Run("show RecordPanel"));
	}

	[Fact]
	public void OfflineTheHistoryOpensWithoutItsSettingsAndAsksAgainSecondsLater()
	{
		SignUp();
		PickCity();
		App.Run("call PlayViewController.PlayButton\ncall PlayViewController.PlayButton\ncall LeftMenuViewController.GoToGames\ncall GamesViewController.SetGroupPanel");
		App.Offline();
		float start = Time.time;
		App.Run("call GamesRecordViewController.SetIndividualMode");
		// No settings, no list, and no asking again in a loop: the app settles within seconds.
		Assert.InRange(Time.time - start, 0, 5);
		// A failed request must be handled rather than logged as an exception.
		Assert.DoesNotContain("Exception", App.Output.ToString());
		// The network is back: the list comes a few seconds later.
		KiiStore.RequestsLeft = -1;
		Assert.Contains("remainingTime", App.Run("wait 5\nshow RecordPanel"));
	}

	[Theory]
	[InlineData(0)]
	[InlineData(1)]
	[InlineData(2)]
	[InlineData(3)]
	public void AFinishedBetPaysItsPointsTimesTheHitRate(int hits)
	{
		SignUp();
		// The values measured yesterday at Madrid, fetched the same way the app fetches them.
		var day = PastDay(DateTime.UtcNow.AddDays(-1));
		// The first hits of min, max and rain match the measured values; the rest miss by 20
		// degrees or take the opposite rain flag, e.g. hits = 2 gives a true min and max and the
		// wrong rain.
		SeedBet(Day(-1), hits > 0 ? day.min : day.min + 20, hits > 1 ? day.max : day.max + 20, hits > 2 ? day.rain : !day.rain);
		App.Run("call LeftMenuViewController.GoToGames");
		ClickBet(Day(-1));
		string results = App.Run("show ResultsAlertView");
		// Each right prediction pays 100 points, e.g. hits = 2 shows "won 200 points".
		Assert.Contains(hits == 0 ? "You didn't get any of the predictions right" : "You got " + hits + " predictions right and won " + hits * 100 + " points!", results);
		Assert.Contains("finalMinTemp: " + day.min, results);
		// The seeded bet was never charged, so the wallet is 1000 plus winnings, e.g. 1200 for two
		// hits.
		Assert.Equal(1000 + hits * 100, BasePoints());
		// Winnings also add up in the player's Usrs record.
		Assert.Equal(hits * 100, (int)Only("buckets/Usrs")["total_points"]);
		Assert.Equal(hits + " won", (string)Only("buckets/Bets")["status"]);
		Assert.Contains("Won: " + hits + " of 3 right", App.Run("show RecordPanel"));
	}

	[Fact]
	public void AResultTheServerDoesNotSaveIsNeitherShownNorPaid()
	{
		SignUp();
		var day = PastDay(DateTime.UtcNow.AddDays(-1));
		SeedBet(Day(-1), day.min, day.max, day.rain);
		App.Run("call LeftMenuViewController.GoToGames");
		// The rows are listed first and broken after, so the click opens a bet whose record can no
		// longer be saved.
		BreakBets();
		ClickBet(Day(-1));
		Assert.Contains("ResultsAlertView (hidden)", App.Run("show ResultsAlertView"));
		Assert.Equal(1000, BasePoints());
	}

	[Fact]
	public void MissingTemperaturesRefundTwiceThePointsAndNoDataExpiresTheBet()
	{
		SignUp();
		// This bet from two days ago at lat 0, lon -140 takes the refund path asserted below.
		SeedBet(Day(-2), 4, 10, false, "0,-140");
		// Tomorrow's bet with time_diff 48 takes the no-data path.
		SeedBet(Day(1), 4, 10, false, Madrid, 48);
		App.Run("call LeftMenuViewController.GoToGames");
		ClickBet(Day(-2));
		// The refund is twice the 100-point stake: 1000 + 200 = 1200.
		Assert.Contains("Your 200 points have been returned", Alert());
		Assert.Equal(1200, BasePoints());
		App.Run("call AlertView.button1");
		ClickBet(Day(1));
		Assert.Contains("There is no weather data for this day", Alert());
		Assert.Equal(1200, BasePoints());
		// An expired bet pays nothing and is marked Expired.
		Assert.Equal("Expired", (string)App.Records("buckets/Bets").Single(b => (string)b["new_date"] == Day(1))["status"]);
	}

	[Fact]
	public void WonGroupBetsGoToTheGroupJackpot()
	{
		SignUp();
		MakeGroup();
		// MakeGroup creates the group through the screens, so its ID is read back from the store.
		string id = App.Store()["groups"].AsObject().Single().Key, uri = "kiicloud://groups/" + id;
		var day = PastDay(DateTime.UtcNow.AddDays(-1));
		var before = PastDay(DateTime.UtcNow.AddDays(-2));
		// Both bets get min and max right and rain wrong: 2 of 3 right, worth 200 points each.
		SeedBet(Day(-1), day.min, day.max, !day.rain, Madrid, 0, uri);
		SeedBet(Day(-2), before.min, before.max, !before.rain, Madrid, 0, uri);
		App.Run("call LeftMenuViewController.GoToGames\ncall GamesRecordViewController.SetGroupMode");
		ClickBet(Day(-1));
		// The first settlement puts 200 in the groups bucket.
		Assert.Equal(200, (int)Only("buckets/groups")["total_points"]);
		ClickBet(Day(-2));
		JsonNode info = App.Records("groups/" + id + "/buckets/info").Single();
		// After both settlements, jackpot and group total are 200 + 200 = 400.
		Assert.Equal("400 400", info["jackpot"] + " " + info["total_points"]);
		Assert.Equal(400, (int)Only("buckets/groups")["total_points"]);
		// Splitting on the phrase yields one more piece than there are matches, so this counts
		// exactly two won rows.
		Assert.Equal(2, App.Run("show RecordPanel").Split("Won: 2 of 3 right").Length - 1);
		// Group winnings never reach the personal wallet.
		Assert.Equal(1000, BasePoints());
		foreach (string screen in new[] { App.Run("call GamesViewController.SetGroupPanel\nshow GroupPanel"), App.Run("call groupsPanel(Clone).OnClick\nshow GamesPanel") }) {
			// The trailing newline makes the match exact, so a value of 1 cannot match inside 14.
			Assert.Contains("finalMinTemperature: " + day.min + "\n", screen);
			Assert.Contains("finalMaxTemperature: " + day.max + "\n", screen);
		}
		// Each screen opened again before its last answer came lists each bet once.
		foreach (string open in new[] { "call GamesViewController.SetGroupPanel", "call groupsPanel(Clone).OnClick" }) {
			App.Run(open);
			GameObject panel = GameObject.Find("GroupPanel");
			// Two off-and-on toggles in the same frame, with no idle run between them, bring the
			// panel back twice before any answer is handled.
			panel.SetActive(false);
			panel.SetActive(true);
			panel.SetActive(false);
			panel.SetActive(true);
			Engine.RunUntilIdle();
			// Two bets, so exactly two temperature entries.
			Assert.Equal(2, App.Run("show GroupPanel").Split("finalMinTemperature").Length - 1);
		}
	}

	[Fact]
	public void CreatingAGroupFromContactsNeedsAContactAndAName()
	{
		SignUp();
		MakeGroup();
		// The new group's chat opens with its menu and title, and plays for the group.
		Assert.True(GameObject.Find("ChatPanel").transform.Find("topMenu").gameObject.activeSelf);
		// The title shows the group name in upper case.
		Assert.Contains("titleText: FRIENDS", App.Run("show TitleMenu"));
		App.Run("call ChatViewController.PlayGroup");
		Assert.Equal("Friends", UnityEngine.Object.FindObjectOfType<PlayViewController>().currentGroupName.text);
		JsonNode group = App.Store()["groups"].AsObject().Single().Value;
		// The stored name carries a Group: prefix; the members are the player and the user matched
		// from the phone book.
		Assert.Equal("Group:Friends " + me + ",bob-id", group["name"] + " " + string.Join(",", group["members"].AsArray()));
		Assert.Equal("Group:Friends", (string)Only("buckets/groups")["group_name"]);
		string list = App.Run("call LeftMenuViewController.GoToGames\ncall GamesViewController.SetGroupPanel\nshow GroupPanel");
		Assert.Contains("groupName: Friends", list);
		// A new group starts in League 1.
		Assert.Contains("league: League 1", list);
		// The group's total_points is set to 0 in its info record; the league shown after
		// reopening must still read League 1.
		App.EditStore(kii => kii["buckets"]["groups/" + App.Store()["groups"].AsObject().Single().Key + "/buckets/info"].AsObject().Single().Value["total_points"] = 0);
		Assert.Contains("league: League 1", App.Run("call GamesViewController.SetIndividualPanel\ncall GamesViewController.SetGroupPanel\nshow GroupPanel"));
	}

	/// Phone verified through the chat list (so the phone book is matched), then a group made on the games screen.
	static void MakeGroup()
	{
		// The phone book is a name,number CSV read from the path in GAME_CONTACTS; the number is
		// written spaced and without a country code, yet it resolves to a seeded user's +34
		// number.
		string book = Path.Combine(App.DataDir, "contacts.csv");
		File.WriteAllText(book, "Bob,600 111 222\n");
		Environment.SetEnvironmentVariable("GAME_CONTACTS", book);
		App.Run("call LeftMenuViewController.GoToChats\nset ChatListsPanel.phoneCode 34\nset ChatListsPanel.phoneNumber 600000001\ncall ChatListsViewController.SetPhone");
		// The code is read from the last message written to the store's mail list; Substring(5)
		// drops its first five characters.
		string code = (string)App.Store()["mail"].AsArray().Last()["text"];
		App.Run("set ChatListsPanel.phoneVerification " + code.Substring(5) + "\ncall ChatListsViewController.VerifyPhone\n"
			+ "call LeftMenuViewController.GoToGames\ncall GamesViewController.SetGroupPanel\ncall GamesViewGroupController.CreateGroup");
		// CreateGroup checks for a contact before it checks for a name.
		Assert.Contains("There is no contact selected", Alert());
		App.Run("call AlertView.button1\ncall contactPanel(Clone).AddUserToGroup\ncall GamesViewGroupController.CreateGroup");
		Assert.Contains("There is no group name", Alert());
		App.Run("call AlertView.button1\nset GroupPanel.titleInput Friends\ncall GamesViewGroupController.CreateGroup");
		// Adds a second contact in full international form, which
		// AGroupsPanelShowsItsBetsAddsAMemberAndLeaves later adds as a member.
		File.WriteAllText(book, "Cat,+34600333444\nBob,600 111 222\n");
	}

	[Fact]
	public void AGroupsPanelShowsItsBetsAddsAMemberAndLeaves()
	{
		SignUp();
		MakeGroup();
		string uri = "kiicloud://groups/" + App.Store()["groups"].AsObject().Single().Key;
		SeedBet(Day(1), 2, 15, false, Madrid, 0, uri);
		App.Run("call LeftMenuViewController.GoToChats\ncall LeftMenuViewController.GoToGames\ncall GamesViewController.SetGroupPanel\ncall groupsPanel(Clone).OnClick");
		// The group's games panel is bound to the group's URI.
		Assert.Contains("groupUri: " + uri, App.Run("show GamesPanel"));
		App.Run("call GamesGroupViewController.ShowAddNewContactPanel\ncall contactPanel(Clone).AddNewUserToGroup\ncall GamesGroupViewController.UpdateGroup");
		// The contact added at the end of MakeGroup becomes the new member.
		Assert.Contains("cat-id", App.Store()["groups"].AsObject().Single().Value["members"].ToJsonString());
		App.Run("call GamesGroupViewController.SalirGrupo");
		// Leaving removes only the player, and the other two members keep their order.
		Assert.Equal("[\"bob-id\",\"cat-id\"]", App.Store()["groups"].AsObject().Single().Value["members"].ToJsonString());
	}

	[Fact]
	public void PlayingForAGroupGivesTheDailyBonusAndAGroupBetIsPaidFromTheGroupWallet()
	{
		SignUp();
		// Empty info gives no wallet, last_played or tier, so the first play of the day earns the
		// bonus.
		SeedGroup("");
		PickCity();
		App.Run("call PlayViewController.ShowGroups");
		ClickRow<GroupComponent>(r => r.groupName.text == "Friends", r => r.OnClick());
		Assert.Contains("Daily group bonus: you get 100 points", Alert());
		// A bonus of 100 at tier 0, with last_played set to today.
		Assert.Equal("100 " + Day(0) + " 0", GroupInfo()[me] + " " + GroupInfo()["last_played"] + " " + GroupInfo()["current_tier"]);
		App.Run("call AlertView.button1\ncall PlayViewController.PlayButton\nset PlayViewController.tickets 20\ncall PlayViewController.PlayButton");
		// 20 tickets would cost 200 against the 100 in the group wallet.
		Assert.Contains("You don't have enough points", Alert());
		App.Run("call AlertView.button1\nset PlayViewController.tickets 10\ncall PlayViewController.PlayButton");
		Assert.Equal("kiicloud://groups/g1 100", Only("buckets/Bets")["group_uri"] + " " + Only("buckets/Bets")["points"]);
		// The group stake comes out of the group wallet only, and the base wallet stays at 1000.
		Assert.Equal(0, (int)GroupInfo()[me]);
		Assert.Equal(1000, BasePoints());
		// Playing for a group schedules a Sunday notification.
		Assert.Contains(NotificationService.scheduled, n => n.AndroidProperties.ContentTitle == "It's Sunday");
		Assert.Contains("groupName: Friends", App.Run("call LeftMenuViewController.GoToGames\ncall GamesRecordViewController.SetGroupMode\nshow RecordPanel"));
	}

	[Theory]
	[InlineData(-1, 1, 200)]
	[InlineData(-3, 2, 100)]
	[InlineData(0, 2, 40)]
	public void TheDailyGroupBonusFollowsTheStreak(int lastPlayed, int tier, int points)
	{
		SignUp();
		// The wallet starts at 40. Played yesterday at tier 1 ends at 200, three days ago at tier
		// 2 ends at 100, and already played today stays at 40; the asserts check the wallet equals
		// these values, not 40 plus them.
		SeedGroup(",\"" + me + "\":40,\"last_played\":\"" + Day(lastPlayed) + "\",\"current_tier\":" + tier);
		App.Run("call PlayViewController.SetGroup Friends kiicloud://groups/g1");
		Assert.Contains("PointsText: " + points + "p", App.Run("show PlayPanelScript"));
		Assert.Equal(points, (int)GroupInfo()[me]);
	}

	[Fact]
	public void OnSundayTheJackpotIsSharedAmongTheMembers()
	{
		SignUp();
		// A next_sunday three days ago makes the weekly payout due; no member wallet fields are
		// set.
		SeedGroup(",\"last_played\":\"" + Day(-1) + "\",\"current_tier\":0,\"jackpot\":300,\"next_sunday\":\"" + Day(-3) + "\"");
		App.Run("call PlayViewController.SetGroup Friends kiicloud://groups/g1");
		// 300 shared between two members gives 150 each; the jackpot empties and the passed date
		// moves to prev_sunday.
		Assert.Equal("150 0 " + Day(-3), GroupInfo()["weekly_bonus"] + " " + GroupInfo()["jackpot"] + " " + GroupInfo()["prev_sunday"]);
		// The share lands in the personal wallet and total: 1000 + 150 = 1150.
		Assert.Equal("1150 150", BasePoints() + " " + App.Store()["users"][me]["total_points"]);
		// A new next_sunday is set, and it falls on a Sunday.
		Assert.Equal(DayOfWeek.Sunday, DateTime.Parse((string)GroupInfo()["next_sunday"]).DayOfWeek);
	}
}
