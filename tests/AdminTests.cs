/*
 * Drives the back office through App's text commands: each test calls Admin, which restarts the
 * app with seven seeded players, logs in as the admin boss and opens one view. Commands then set
 * fields, choose dropdown values and call controller methods. The tests check the rows a list
 * prints, read back through Rows, and the records that reach the store's Usrs, Codes, Gifts and
 * Config buckets. Some tests take the store offline before a save to check that the error is shown
 * and nothing is reported as done.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

/// The back office (J35-J38), logged in as the admin boss@meteo.cc through BackOfficeLoginViewController.
public class AdminTests
{
	// Seven players as sign-up writes them (the Kii user and its Usrs record); boss and carl are admins,
	// ana and dora signed up with code ABC123xyz.
	static void Seed(JsonObject kii)
	{
		JsonObject users = new JsonObject(), usrs = new JsonObject();
		string[] people = { "boss admin", "ana user ABC123xyz", "bob user", "carl expert", "dora user ABC123xyz", "eve user", "fred user QQQ" };
		for (int i = 0; i < people.Length; i++) {
			string[] p = people[i].Split(' ');
			string email = p[0] + "@meteo.cc";
			users["u" + i] = new JsonObject { ["emailAddress"] = email, ["userID"] = "u" + i, ["password"] = "secret123", ["token"] = "t" + i, ["base_points"] = 1000 };
			// Index i gives ids u{i}, r{i} and token t{i}, so carl is u3/r3, dora u4/r4 and eve
			// u5, the keys the asserts read; admin is true for every role but user, so boss
			// (admin) and carl (expert) both count.
			JsonObject rec = new JsonObject { ["admin"] = p[1] != "user", ["role"] = p[1], ["email"] = email, ["userid"] = "u" + i, ["_id"] = "r" + i, ["_created"] = 1, ["_modified"] = 1 };
			// Only people with a third word get a code: ana and dora share ABC123xyz, fred has
			// QQQ.
			if (p.Length > 2)
				rec["code"] = p[2];
			usrs["r" + i] = rec;
		}
		kii["users"] = users;
		kii["buckets"]["buckets/Usrs"] = usrs;
	}

	/// <summary>
	/// Restarts the app with Seed as the store, so no test sees another's changes, logs in as boss
	/// and returns the screen text after opening the view, which callers may check for MenuPanel.
	/// </summary>
	static string Admin(string view)
	{
		App.StartWith(Seed);
		App.BackOfficeLogin("boss@meteo.cc", "secret123");
		return App.Run("show MenuPanel\ncall NavigationController.GoTo " + view);
	}

	/// Lists the users found by that text on a user list (User, Codes or Groups view).
	static void Search(string name, string who)
	{
		// Filter 1 is e-mail; the dropdown, search field and controller names all come from the
		// one prefix, so User gives UserViewController.filterDrop and UserSearch.
		App.Run("set " + name + "ViewController.filterDrop 1\nset " + name + "Search " + who + "\ncall " + name + "ViewController.RefreshListOfUsers " + name + "Search");
	}

	static JsonNode Bucket(string name) { return App.Store()["buckets"]["buckets/" + name]; }

	static string Rows(string list = "usersPanelParent")
	{
		// Picks every email: or code: value out of the shown list in display order and joins them
		// with single spaces.
		return string.Join(" ", Regex.Matches(App.Run("show " + list), @"(?:email|code): (\S+)").Select(m => m.Groups[1].Value));
	}

	[Fact]
	public void UsersListInPagesOfFiveAndAnAdminGrantsAndRevokesAdmin()
	{
		Assert.Contains("MenuPanel (shown)", Admin("USER_LIST_VIEW"));
		// Seven users in pages of five: page one holds the first five in alphabetical order, so
		// the counter reads 1/2.
		Assert.Equal("ana@meteo.cc bob@meteo.cc boss@meteo.cc carl@meteo.cc dora@meteo.cc", Rows());
		Assert.Contains("pageCounter: 1/2", App.Run("show pageCounter"));
		// Dora (r4) starts as a plain user; setUserAsAdmin toggles, so this call makes her admin
		// and the next one turns her back into a user.
		App.Run("set UserViewController.filterDrop 1\nset UserSearch dora\ncall UserViewController.RefreshListOfUsers UserSearch\ncall userData(Clone).setUserAsAdmin");
		Assert.Equal("admin True", Bucket("Usrs")["r4"]["role"] + " " + Bucket("Usrs")["r4"]["admin"].GetValue<bool>());
		Assert.Contains("admin: True", App.Run("show usersPanelParent"));
		App.Run("call userData(Clone).setUserAsAdmin");
		Assert.Equal("user False", Bucket("Usrs")["r4"]["role"] + " " + Bucket("Usrs")["r4"]["admin"].GetValue<bool>());
	}

	[Fact]
	public void PagingStopsAtTheLastAndTheFirstPage()
	{
		Admin("USER_LIST_VIEW");
		App.Run("call UserViewController.MoveToNextPage");
		// Page two holds the last two of seven; another next stays at 2/2, and two previous calls
		// stop at 1/2.
		Assert.Equal("eve@meteo.cc fred@meteo.cc", Rows());
		App.Run("call UserViewController.MoveToNextPage");
		Assert.Contains("pageCounter: 2/2", App.Run("show pageCounter"));
		App.Run("call UserViewController.MoveToPreviousPage\ncall UserViewController.MoveToPreviousPage");
		Assert.Contains("pageCounter: 1/2", App.Run("show pageCounter"));
		Assert.StartsWith("ana@meteo.cc", Rows());
	}

	// Filter 1 e-mail, 2 role, 3 code (prefix matches); 0 sends no query, so the list stays as it was.
	[Theory]
	[InlineData("USER_LIST_VIEW", "User", 1, "dora", "dora@meteo.cc")]
	[InlineData("USER_LIST_VIEW", "User", 2, "exp", "carl@meteo.cc")]
	[InlineData("USER_LIST_VIEW", "User", 3, "ABC", "ana@meteo.cc dora@meteo.cc")]
	[InlineData("USER_LIST_VIEW", "User", 0, "dora", "ana@meteo.cc bob@meteo.cc boss@meteo.cc carl@meteo.cc dora@meteo.cc")]
	[InlineData("CODES_VIEW", "Codes", 3, "QQ", "fred@meteo.cc")]
	[InlineData("GROUPS_LIST_VIEW", "Groups", 1, "e", "eve@meteo.cc")]
	public void FiltersListTheMatchingUsers(string view, string name, int filter, string search, string shown)
	{
		Admin(view);
		App.Run("set " + name + "ViewController.filterDrop " + filter + "\nset " + name + "Search " + search + "\ncall " + name + "ViewController.RefreshListOfUsers " + name + "Search");
		// Filter 3 with ABC matches ana's and dora's ABC123xyz; e with filter 1 matches only eve,
		// the one e-mail starting with e.
		Assert.Equal(shown, Rows());
	}

	// An admin's role dropdown: 0 admin, 1 expert, any other superAdmin; each change is saved.
	[Theory]
	[InlineData("USER_LIST_VIEW", "User", "1", "expert")]
	[InlineData("USER_LIST_VIEW", "User", "2", "superAdmin")]
	[InlineData("CODES_VIEW", "Codes", "2 0", "admin")]
	public void RoleDropdownSetsTheAdminsRole(string view, string name, string values, string role)
	{
		Admin(view);
		Search(name, "carl");
		// Values are set in order, so 2 then 0 on the Codes view passes through superAdmin and
		// ends at admin, the role that must be saved.
		foreach (string v in values.Split(' '))
			App.Run("set userData(Clone).changeRole " + v);
		Assert.Equal(role, (string)Bucket("Usrs")["r3"]["role"]);
		Assert.Contains("role: " + role, App.Run("show usersPanelParent"));
	}

	// An admin demoted and promoted again: one role change is one save (the store takes one more request).
	[Theory]
	[InlineData("USER_LIST_VIEW", "User")]
	[InlineData("CODES_VIEW", "Codes")]
	[InlineData("GROUPS_LIST_VIEW", "Groups")]
	public void ARowPromotedAgainSavesARoleChangeOnce(string view, string name)
	{
		Admin(view);
		Search(name, "carl");
		App.Run("call userData(Clone).setUserAsAdmin\ncall userData(Clone).setUserAsAdmin");
		// With room for only one more request, the change below succeeds only if it is saved once.
		App.Offline(1);
		App.Run("set userData(Clone).changeRole 1");
		Assert.Equal("expert", (string)Bucket("Usrs")["r3"]["role"]);
		Assert.DoesNotContain("Admin change Failed!", App.Output.ToString());
	}

	[Fact]
	public void InviteCodesAreMadeWithATagListedOnceAndCopied()
	{
		Admin("CODES_VIEW");
		App.Run("set CodesViewController.tag spring\ncall CodesViewController.OnCodeButtonClicked");
		// The text shows the tag followed by a nine-character code.
		Assert.Matches(@"codeText: Login Code for: spring \w{9}\n", App.Run("show codeText"));
		App.Run("set CodesViewController.tag\ncall CodesViewController.OnCodeButtonClicked\ncall CodesViewController.MoveToNextPage\ncall CodesViewController.MoveToPreviousPage");
		JsonObject codes = Bucket("Codes").AsObject();
		// The second code was made with no tag and is stored as default, so the two tags sorted
		// read default spring.
		Assert.Equal("default spring", string.Join(" ", codes.Select(c => (string)c.Value["tag"]).OrderBy(t => t)));
		string[] rows = Rows("codePanelParent").Split(' ');
		// Codes are compared sorted, as the list order is not checked; CopyCode on the first row
		// must put that row's code on the clipboard.
		Assert.Equal(codes.Select(c => (string)c.Value["code"]).OrderBy(c => c), rows.OrderBy(c => c));
		App.Run("call codeData(Clone).CopyCode");
		Assert.Equal(rows[0], ClipboardHelper.clipBoard);
	}

	[Fact]
	public void PointsAreGivenToTheSelectedUser()
	{
		Admin("USER_LIST_VIEW");
		App.Run("set UserViewController.filterDrop 1\nset UserSearch eve\ncall UserViewController.RefreshListOfUsers UserSearch\ncall userData(Clone).OnClick");
		Assert.Contains("You are giving to eve@meteo.cc", App.Run("show pointsGiftText"));
		App.Run("set UserViewController.pointsInput 250\ncall UserViewController.GenerateGift");
		Assert.Contains("Gift has been correctly given", App.Run("show AlertView"));
		JsonNode gift = Bucket("Gifts").AsObject().Single().Value;
		// eve is the sixth seeded person, so her userid is u5; a new gift starts unclaimed.
		Assert.Equal("eve@meteo.cc u5 250 False", gift["email"] + " " + gift["userid"] + " " + gift["points"] + " " + gift["claimed"].GetValue<bool>());
	}

	// The store does not take the gift: an error shows, and the points stay for another try.
	[Theory]
	[InlineData("USER_LIST_VIEW", "User")]
	[InlineData("CODES_VIEW", "Codes")]
	[InlineData("GROUPS_LIST_VIEW", "Groups")]
	public void AGiftThatIsNotSavedIsNotShownAsGiven(string view, string name)
	{
		Admin(view);
		Search(name, "eve");
		App.Run("call userData(Clone).OnClick\nset " + name + "ViewController.pointsInput 250");
		App.Offline();
		Assert.Contains("Gift could not be given", App.Run("call " + name + "ViewController.GenerateGift\nshow AlertView"));
		// After three seconds the field must still read 250, ready for another try.
		Assert.Contains("pointsInput: [250]", App.Run("wait 3\nshow " + name + "Panel"));
	}

	// No user selected, then a user but no points: a warning each, no gift.
	[Fact]
	public void GiftWithoutUserOrPointsIsRefused()
	{
		Admin("USER_LIST_VIEW");
		App.Run("set UserViewController.pointsInput 250\ncall UserViewController.GenerateGift");
		Assert.Contains("User not selected, please choose one", App.Run("show AlertView"));
		App.Run("wait 3\ncall userData(Clone).OnClick\ncall UserViewController.GenerateGift");
		Assert.Contains("Please enter points to give", App.Run("show AlertView"));
		// No gift was ever saved, so the Gifts bucket does not exist and reads null.
		Assert.Null(Bucket("Gifts"));
	}

	[Fact]
	public void SettingsAreSavedAndASignUpStartsWithTheNewPoints()
	{
		Admin("POINTS_VIEW");
		string screen = App.Run("show PointsPanel");
		Assert.Contains("tier4: [50]", screen);
		Assert.Contains("ticketsUserInput: [10]", screen);
		// The asserts show where each field lands: tickets and base points in one Config record,
		// rank5 there as max3, tier0 as TierUser0 and tier9 as TierGroup4, in records with fixed
		// ids.
		App.Run("set ticketsUserInput 5\nset baseUserInput 700\nset tier0 15\nset tier9 90\nset rank5 4\n" +
			"call AdminPointsViewController.SetTicketsValue\ncall AdminPointsViewController.SetTiersValue");
		JsonNode config = Bucket("Config");
		JsonNode tickets = config["7b556600-58d6-11e8-b7a2-06595e3e735b"];
		Assert.Equal("5 700 4", tickets["ticket_value"] + " " + tickets["base_user_points"] + " " + tickets["max3"]);
		Assert.Equal("15 90", config["7bb141a0-58d6-11e8-abe0-0258171566e9"]["TierUser0"] + " " + config["7b91d2c0-58d6-11e8-b7a2-06595e3e735b"]["TierGroup4"]);
		string store = File.ReadAllText(Path.Combine(App.DataDir, "kii.json"));
		// A fresh start from the saved kii.json alone must keep the settings, so the new sign-up
		// gets 700 base points, not the seeded 1000.
		App.Start(dir => File.WriteAllText(Path.Combine(dir, "kii.json"), store));
		App.SignUp("new@meteo.cc", "secret123");
		Assert.Contains("PLAY FOR 50 POINTS", App.Run("call PlayViewController.PlayGroupButton\nshow PlayPanelScript"));
		JsonNode users = App.Store()["users"];
		Assert.Equal(700, (int)users.AsObject().Single(u => (string)u.Value["emailAddress"] == "new@meteo.cc").Value["base_points"]);
	}

	// The store does not answer a refresh or takes no save: the notice turns into an error, it does not close as saved.
	[Theory]
	[InlineData("SetTicketsValue", 0, "Ticket values not updated")]
	[InlineData("SetTicketsValue", 1, "Ticket values not updated")]
	[InlineData("SetTiersValue", 0, "Tier values not updated")]
	[InlineData("SetTiersValue", 2, "Tier values not updated")]
	public void SettingsThatAreNotSavedShowAnError(string method, int requests, string error)
	{
		Admin("POINTS_VIEW");
		App.Offline(requests);
		Assert.Matches("AlertView \\(shown\\)\n  description: " + error, App.Run("call AdminPointsViewController." + method + "\nshow AlertView"));
		// button1 must close the error alert.
		Assert.Contains("AlertView (hidden)", App.Run("call AlertView.button1\nshow AlertView"));
	}
}
