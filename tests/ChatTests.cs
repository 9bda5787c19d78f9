using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

/// Chat (J20-J25) with two players, Ann and Bob, each in the other's phone book, on one device: a player
/// signs up or logs in on a start of the app that keeps the data folder (the Kii store is the server).
public class ChatTests
{
	const string Ann = "ann@b.cc", Bob = "bob@b.cc";
	static readonly string Book = Path.Combine(Path.GetTempPath(), "chat-tests-contacts.csv");

	/// <summary>
	/// Throws if no user has that email.
	/// </summary>
	static string Id(string email) { return App.Store()["users"].AsObject().First(u => (string)u.Value["emailAddress"] == email).Key; }

	/// <summary>
	/// Find only sees active objects; a hidden one gives a NullReferenceException here.
	/// </summary>
	static T Of<T>(string name) where T : Component { return GameObject.Find(name).GetComponent<T>(); }

	static void SignUp(string email)
	{
		App.SignUp(email, "secret123");
		App.Run("call LeftMenuViewController.GoToChats\ncall AlertViewController.Hide");
	}

	static string SetPhone(string code, string number)
	{
		return App.Run("set ChatListsViewController.phoneCode " + code + "\nset ChatListsViewController.phoneNumber " + number + "\ncall ChatListsViewController.SetPhone\nshow AlertView");
	}

	/// The code the last phone SMS carried, as the player reads it.
	static string Verify(string code = null)
	{
		// Drops the first five characters of the last message's text; the rest is the code.
		code = code ?? ((string)App.Store()["mail"].AsArray().Last()["text"]).Substring(5);
		return App.Run("set ChatListsViewController.phoneVerification " + code + "\ncall ChatListsViewController.VerifyPhone\nwait 2\nshow AlertView");
	}

	/// Another player on the device: the last one's login and the device caches are gone, this one logs in.
	static void LogIn(string email, Action prepare = null)
	{
		// The second argument keeps the data folder; only the login and the chat and contact
		// caches are dropped.
		App.Start(d => {
			foreach (string f in new[] { "user.dat", "chats", "contacts" })
				File.Delete(Path.Combine(d, f));
			// Runs on the kept folder before the login, so store edits are in place when the app
			// first reads them.
			if (prepare != null)
				prepare();
		}, true);
		App.LogIn(email, "secret123");
		App.Run("call LeftMenuViewController.GoToChats\nwait 2");
	}

	/// Ann and Bob signed up with verified phones; Bob is logged in, his chat list open.
	static void TwoPlayers()
	{
		// Ann's number plain, Bob's with spaces, and one number no player has; only Ann may be
		// matched from Bob's device.
		File.WriteAllText(Book, "Ann,600111222\nBob,600 333 444\nNobody,600999999\n");
		Environment.SetEnvironmentVariable("GAME_CONTACTS", Book);
		App.Start();
		SignUp(Ann);
		// The country code is given without the plus here and with it for Bob; both are stored as
		// "+34" numbers.
		SetPhone("34", "600111222");
		Verify();
		// Bob signs up fresh while Ann's account stays in the store.
		App.Start(d => File.Delete(Path.Combine(d, "user.dat")), true);
		SignUp(Bob);
		SetPhone("+34", "600333444");
		Verify();
	}

	/// Game seconds the app runs the commands for: the host runs frames until 2 s pass with no Kii answer due
	/// (for at most 10 s of real time), so a request sent again on every failure keeps it running to that bound.
	static float Busy(string commands)
	{
		float start = Time.time;
		App.Run(commands);
		return Time.time - start;
	}

	static string Send(string text)
	{
		return App.Run("set ChatViewController.textToSend " + text + "\ncall ChatViewController.SendMessageToChat\nwait 1\nshow ChatPanel");
	}

	/// A group chat "Group:Friends" owned by Bob, with its rows in the members' chat lists and its info record.
	static void Group(params string[] members)
	{
		App.EditStore(kii => {
			string bob = kii["users"].AsObject().First(u => (string)u.Value["emailAddress"] == Bob).Key;
			kii["groups"]["g1"] = new JsonObject { ["name"] = "Group:Friends", ["owner"] = bob, ["members"] = new JsonArray(members.Select(m => (JsonNode)kii["users"].AsObject().First(u => (string)u.Value["emailAddress"] == m).Key).ToArray()), ["_created"] = 1 };
			// Every member gets a row in their own groups_<id> bucket, the rows their chat list
			// shows.
			foreach (JsonNode id in kii["groups"]["g1"]["members"].AsArray())
				kii["buckets"]["buckets/groups_" + id] = new JsonObject { ["r"] = new JsonObject { ["_id"] = "r", ["group_id"] = "g1", ["group_name"] = "Group:Friends", ["_created"] = 1, ["_modified"] = 1 } };
			kii["buckets"]["groups/g1/buckets/info"] = new JsonObject { ["i"] = new JsonObject { ["_id"] = "i", ["group_name"] = "Group:Friends", ["_created"] = 1 } };
		});
	}

	[Fact]
	public void PhoneIsRegisteredWithItsCountryCodeVerifiedByTheSmsCodeThenTheChatListShows()
	{
		App.Start();
		SignUp(Ann);
		Assert.True(GameObject.Find("enterPhonePanel").activeSelf);
		SetPhone("34", "600111222");
		Assert.Contains("KII SMS to +34600111222", App.Output.ToString());
		Assert.True(GameObject.Find("verificatePhonePanel").activeSelf);
		JsonNode user = App.Store()["users"][Id(Ann)];
		Assert.Equal("+34600111222", (string)user["phoneNumber"]);
		Assert.Equal("+34", (string)user["phone_code"]);
		// A wrong code alerts; the alert is hidden before the right code is tried.
		Assert.Contains("The verification code is not valid", Verify("0000"));
		App.Run("call AlertViewController.Hide");
		Verify();
		Assert.True((bool)App.Store()["users"][Id(Ann)]["phoneNumberVerified"]);
		Assert.False(GameObject.Find("ChatListsPanel").transform.Find("verificatePhonePanel").gameObject.activeSelf);
		// A verified phone opens the chat list, which writes its cache.
		Assert.True(File.Exists(Path.Combine(App.DataDir, "chats")));
	}

	[Theory]
	[InlineData("", "600111222", "Please enter your country code")]
	[InlineData("34", "", "Please enter your phone number")]
	public void PhoneWithoutCountryCodeOrNumberIsRefused(string code, string number, string alert)
	{
		App.Start();
		SignUp(Ann);
		Assert.Contains(alert, SetPhone(code, number));
		// A refused phone leaves no number on the user.
		Assert.Null(App.Store()["users"][Id(Ann)]["phoneNumber"]);
	}

	/// A group chat with no message and no info record yet: either listing still sorts it and writes the cache.
	[Theory]
	[InlineData("ChatListsViewController.ListChats")]
	[InlineData("ChatListController.OldListChats")]
	public void GroupWithoutInfoRecordIsListedAndCached(string listing)
	{
		TwoPlayers();
		// The info record is removed after Group creates it.
		LogIn(Bob, () => { Group(Bob); App.EditStore(kii => kii["buckets"].AsObject().Remove("groups/g1/buckets/info")); });
		App.Run("call " + listing + "\nwait 3");
		Assert.True(File.Exists(Path.Combine(App.DataDir, "chats")));
	}

	/// With no network either listing asks again after a pause, not on every frame, and finishes once back online.
	[Theory]
	[InlineData("ChatListsViewController.ListChats")]
	[InlineData("ChatListController.OldListChats")]
	public void ListingWithoutNetworkAsksAgainLaterAndFinishesOnline(string listing)
	{
		TwoPlayers();
		LogIn(Bob, () => Group(Bob));
		// One request gets an answer, every later one fails until Offline(-1).
		App.Offline(1);
		// A retry on every frame would keep the host running to its bound; under 5 game seconds
		// shows the failed listing waits before asking again.
		Assert.True(Busy("call " + listing) < 5);
		App.Offline(-1); // the network is back
		// Long enough for the delayed retry to be answered.
		App.Run("wait 6");
		Assert.True(File.Exists(Path.Combine(App.DataDir, "chats")));
	}

	[Fact]
	public void PhoneBookIsMatchedToPlayersAndAOneToOneChatIsCreatedThenFoundByTheOther()
	{
		TwoPlayers();
		string list = App.Run("call ChatListsViewController.LoadContactView\nshow ChatListsPanel");
		Assert.Contains("contactName: Ann", list);
		// The player's own entry and numbers without a player are not listed.
		Assert.DoesNotContain("Bob", list);
		Assert.DoesNotContain("Nobody", list);
		Assert.Contains(Id(Ann), File.ReadAllText(Path.Combine(App.DataDir, "contacts")));
		App.Run("call ContactListDataController.GoToChat");
		// A one-to-one chat has no top menu; group chats show it.
		Assert.False(GameObject.Find("ChatPanel").transform.Find("topMenu").gameObject.activeSelf);
		string[] ids = { Id(Ann), Id(Bob) };
		// The chat is named by both ids in ordinal order, so either player derives the same name:
		// ids "b2" and "a1" give "a1b2".
		Array.Sort(ids, string.CompareOrdinal);
		Assert.Equal(ids[0] + ids[1], (string)App.Records("buckets/Chats").Single()["chat_name"]);
		Send("Hello Ann");
		LogIn(Ann);
		list = App.Run("call ChatListsViewController.LoadContactView\nshow ChatListsPanel");
		Assert.Contains("contactName: Bob", list);
		App.Run("call ContactListDataController.GoToChat");
		Assert.Contains("chatMessage: Hello Ann", App.Run("show ChatPanel"));
		// Ann finds Bob's chat instead of creating a second group and Chats record.
		Assert.Single(App.Store()["groups"].AsObject());
		Assert.Single(App.Records("buckets/Chats"));
	}

	[Fact]
	public void TextGoesBothWaysWithUnreadMarksAndThePushRefreshesTheChatAndTheList()
	{
		TwoPlayers();
		App.Run("call ChatListsViewController.LoadContactView\ncall ContactListDataController.GoToChat");
		Send("Hello Ann");
		Assert.Contains("chatMessage: Second from Bob\n        date: ...", Send("Second from Bob"));
		LogIn(Ann);
		Assert.Contains("shortMessage: Second from Bob", App.Run("show ChatListsPanel"));
		// The dot marks the row as unread.
		Assert.True(Of<FriendChatPanelViewController>("friendChatPanel(Clone)").pendingCircle.activeSelf);
		string chat = App.Run("call friendChatPanel(Clone).OnClick\nshow ChatPanel");
		Assert.Matches("chatMessage: Hello Ann[\\s\\S]*chatMessage: Second from Bob", chat);
		string gid = App.Records("buckets/groups_" + Id(Ann)).Single()["group_id"].ToString();
		Send("Hi Bob");
		chat = Send("Second from Ann");
		// Texts reach the other side through the group's notifications topic.
		Assert.Contains("KII PUSH to topic groups/" + gid + "/topics/notifications", App.Output.ToString());
		Assert.Contains("chatMessage: Second from Ann\n        date: \n", chat);
		// After the last push the chat list is rebuilt.
		Assert.Contains("Destroying chats", App.Output.ToString().Substring(App.Output.ToString().LastIndexOf("KII PUSH")));
		App.Run("call LeftMenuViewController.GoToChats");
		Assert.False(Of<FriendChatPanelViewController>("friendChatPanel(Clone)").pendingCircle.activeSelf);
		// Opening the chat clears the mark on the row and the unread flag on the record.
		Assert.False((bool)App.Records("buckets/groups_" + Id(Ann)).Single()["unread"]);
		LogIn(Bob);
		Assert.Contains("shortMessage: Second from Ann", App.Run("show ChatListsPanel"));
		Assert.True(Of<FriendChatPanelViewController>("friendChatPanel(Clone)").pendingCircle.activeSelf);
		// All four texts, two each way.
		Assert.Equal(4, App.Run("call friendChatPanel(Clone).OnClick\nshow ChatPanel").Split("chatMessage:").Length - 1);
	}

	[Fact]
	public void GroupTextBecomesTheGroupsLastMessageAndWhatIsTypedMeanwhileStays()
	{
		TwoPlayers();
		LogIn(Bob, () => Group(Bob, Ann));
		App.Run("call friendChatPanel(Clone).OnClick");
		ChatViewController chat = Of<ChatViewController>("ChatPanel");
		// The field is set and the send called directly, without Send's wait, so the next text is
		// typed before the send finishes and must not be cleared by it.
		chat.textToSend.text = "Hi all";
		chat.SendMessageToChat();
		chat.textToSend.text = "Next";
		App.Run("wait 1");
		Assert.Equal("Next", chat.textToSend.text);
		Assert.Equal("Hi all", (string)App.Records("groups/g1/buckets/info").Single()["last_message"]);
		// Two requests answer and the next fails: the group's info read gets no result and must
		// not throw.
		App.Offline(2); // the text is saved and read back, the group's info can't be read
		Send("Later");
		Assert.DoesNotContain("NullReferenceException", App.Output.ToString());
	}

	[Fact]
	public void TextNotSentIsSentOnceByItsRetryBubbleAfterRetriesThatFailed()
	{
		TwoPlayers();
		App.Run("call ChatListsViewController.LoadContactView\ncall ContactListDataController.GoToChat");
		Send("Hello Ann");
		App.Offline();
		Assert.Contains("chatMessage: Second\n        date: Not sent. Tap to retry", Send("Second"));
		// Tapped while still offline, this retry fails too and must leave nothing on the server.
		App.Run("call rightBubble(Clone)[1]");
		App.Offline(-1); // the network is back
		App.Run("call rightBubble(Clone)[1]\nwait 1");
		// The last segment of the chat's URI is its group id.
		string chat = App.Records("buckets/Chats").Single()["chat_uri"].ToString().Split('/')[^1];
		// Exactly one "Second" record: the failed send and retry wrote none.
		Assert.Single(App.Records("groups/" + chat + "/buckets/chat"), o => (string)o["message"] == "Second");
	}

	[Fact]
	public void ChatOpenedWithoutNetworkAsksAgainLaterAndShowsTheMessagesOnline()
	{
		TwoPlayers();
		App.Run("call ChatListsViewController.LoadContactView\ncall ContactListDataController.GoToChat");
		Send("Hello Ann");
		App.Run("call LeftMenuViewController.GoToChats");
		App.Offline();
		// Opening a chat offline is paced like the listing.
		Assert.True(Busy("call friendChatPanel(Clone).OnClick") < 5);
		App.Offline(-1); // the network is back
		Assert.Contains("chatMessage: Hello Ann", App.Run("wait 6\nshow ChatPanel"));
	}

	[Fact]
	public void PushForAnotherChatLightsTheChatsBadgeAndReloadsTheList()
	{
		TwoPlayers();
		App.Run("call ChatListsViewController.LoadContactView\ncall ContactListDataController.GoToChat");
		Send("Hello Ann");
		LogIn(Ann);
		App.Run("call friendChatPanel(Clone).OnClick");
		Assert.False(Of<BottomMenuViewController>("BottomMenu").chatsBadge.activeSelf);
		// Bob's device, starting a new chat, tells Ann on her own topic.
		KiiHelper.SendMessageToUserTopicWithID("newChatNotifications", "Message", "+34600333444: new", Id(Ann), Id(Bob));
		App.Run("wait 1");
		Assert.True(Of<BottomMenuViewController>("BottomMenu").chatsBadge.activeSelf);
		Assert.Contains("Destroying chats", App.Output.ToString().Substring(App.Output.ToString().LastIndexOf("KII PUSH")));
	}

	[Fact]
	public void PictureIsSentAndShownFullSize()
	{
		TwoPlayers();
		App.Run("call ChatListsViewController.LoadContactView\ncall ContactListDataController.GoToChat");
		Send("Look");
		App.Run("call LeftMenuViewController.GoToChats\ncall friendChatPanel(Clone).OnClick");
		string chat = App.Run("pick " + App.Png(40, 20) + "\ncall ChatViewController.OnPickImagePress\nwait 1\nshow ChatPanel");
		Assert.Contains("image: picture 40x20", chat);
		JsonObject sent = App.Records("groups/" + App.Records("buckets/Chats").Single()["chat_uri"].ToString().Split('/')[^1] + "/buckets/chat").Single(o => o["image"] != null);
		// A PNG picked is uploaded as a JPEG body.
		Assert.Equal("image/jpg", (string)sent["_bodyType"]);
		Assert.NotNull(sent["url"]);
		Assert.Contains("imageToShow: picture 40x20", App.Run("call image\nshow imagePanel"));
		// The picture is lost on the server and on the device: the chat asks for it again later, not on every frame.
		foreach (string file in new[] { (string)sent["_id"], Path.Combine("kii_bodies", (string)sent["_id"]) })
			File.Delete(Path.Combine(App.DataDir, file));
		App.Run("call LeftMenuViewController.GoToChats");
		// The failed picture load must not be retried every frame.
		Assert.True(Busy("call friendChatPanel(Clone).OnClick") < 5);
	}

	[Fact]
	public void GroupChatShowsItsMenuAndPlaysThisGroup()
	{
		TwoPlayers();
		LogIn(Bob, () => Group(Bob, Ann));
		Assert.Contains("contactName: Friends", App.Run("show ChatListsPanel"));
		App.Run("call friendChatPanel(Clone).OnClick");
		Assert.True(GameObject.Find("ChatPanel").transform.Find("topMenu").gameObject.activeSelf);
		App.Offline();
		App.Run("call ChatViewController.PlayGroup");
		// Offline, playing the group fails and the chat stays.
		Assert.Equal("CHAT_VIEW", Of<NavigationController>("AppController").currentView.GetComponent<GenericViewController>().viewName);
		App.Offline(-1); // the network is back
		App.Run("call ChatViewController.PlayGroup");
		PlayViewController play = Of<PlayViewController>("PlayPanelScript");
		Assert.Equal("HOME_VIEW", Of<NavigationController>("AppController").currentView.GetComponent<GenericViewController>().viewName);
		// The "Group:" prefix is dropped: "Group:Friends" shows as "Friends".
		Assert.Equal("Friends", play.currentGroupName.text);
		Assert.Equal("kiicloud://groups/g1", play.currentGroupUri);
	}

	[Fact]
	public void GroupMembersAreListedAContactAddedThePictureSetAndTheGroupLeft()
	{
		TwoPlayers();
		LogIn(Bob, () => Group(Bob));
		App.Run("call friendChatPanel(Clone).OnClick\ncall ChatViewController.SetMembersView");
		Assert.Contains("contactName: Bob", App.Run("show MembersPanel"));
		// Bob owns the group and gets the add button.
		Assert.True(Of<ChatMemberViewController>("MembersPanel").addButton.activeSelf);
		Assert.Contains("contactName: Ann", App.Run("call ChatMemberViewController.ShowAddNewContactPanel\nshow MembersPanel"));
		string members = App.Run("call contactPanel(Clone).AddNewUserToGroupFromChat\nshow MembersPanel");
		Assert.Contains(Id(Ann), App.Store()["groups"]["g1"]["members"].ToJsonString());
		// Ann's new row points to g1.
		Assert.Equal("g1", (string)App.Records("buckets/groups_" + Id(Ann)).Last()["group_id"]);
		Assert.Contains("contactName: Ann\n        phone: Last played", members);
		App.Run("pick " + App.Png(30, 30) + "\ncall ChatMemberViewController.UploadImage\nwait 1");
		Assert.Equal("image/jpg", (string)App.Records("groups/g1/buckets/info").Single()["_bodyType"]);
		// Setting the group picture posts no chat message.
		Assert.Empty(App.Records("groups/g1/buckets/chat"));
		App.Run("call ChatMemberViewController.SalirGrupo\nwait 1");
		Assert.DoesNotContain(Id(Bob), App.Store()["groups"]["g1"]["members"].ToJsonString());
		// Leaving removes the member and their row, then goes back to the chat lists.
		Assert.Empty(App.Records("buckets/groups_" + Id(Bob)));
		Assert.Equal("CHAT_LISTS_VIEW", Of<NavigationController>("AppController").currentView.GetComponent<GenericViewController>().viewName);
	}

	[Fact]
	public void MembersViewWhoseRequestsFailBreaksNothingAndAddsNoContactToAGroupThatIsGone()
	{
		TwoPlayers();
		LogIn(Bob, () => Group(Bob));
		App.Run("call friendChatPanel(Clone).OnClick");
		// Only output from here on is checked.
		int seen = App.Output.ToString().Length;
		App.Offline(2); // the group and its members are read, nothing after
		App.Run("call ChatViewController.SetMembersView\npick " + App.Png(30, 30) + "\ncall ChatMemberViewController.UploadImage\nwait 1");
		Assert.DoesNotContain("Exception: ", App.Output.ToString().Substring(seen));
		App.Offline(-1); // the network is back
		// The group is gone on the server before the contact is added.
		App.EditStore(kii => kii["groups"].AsObject().Remove("g1"));
		App.Run("call ChatMemberViewController.ShowAddNewContactPanel\ncall contactPanel(Clone).AddNewUserToGroupFromChat");
		Assert.Empty(App.Records("buckets/groups_" + Id(Ann)));
	}

	[Fact]
	public void ChatListIsCachedAndReadBackOnTheNextStartThenReplacedByTheLiveList()
	{
		TwoPlayers();
		App.Run("call ChatListsViewController.LoadContactView\ncall ContactListDataController.GoToChat");
		Send("Hello Ann");
		App.Run("call LeftMenuViewController.GoToChats\ncall ChatListsViewController.ListChats\nwait 3");
		string chat = App.Records("buckets/Chats").Single()["chat_uri"].ToString().Split('/')[^1];
		string created = App.Records("groups/" + chat + "/buckets/chat").Single()["_created"].ToString();
		string rows = "buckets/groups_" + Id(Bob);
		// Copied before the bucket is removed, to be put back later.
		JsonNode live = App.Store()["buckets"][rows].DeepClone();
		// The server lists nothing this time: the rows read back from the cache stay.
		App.EditStore(kii => kii["buckets"].AsObject().Remove(rows));
		// The server now lists no rows, so the ones shown must come from the cache read on start.
		App.Start(null, true);
		App.Run("call LeftMenuViewController.GoToChats");
		// A list row's object is named by the _created value of its chat's last message.
		FriendChatPanelViewController row = Of<FriendChatPanelViewController>(created);
		Assert.Equal("Ann", row.contactName.text);
		Assert.Equal("Hello Ann", row.shortMessage.text);
		App.EditStore(kii => kii["buckets"][rows] = live);
		App.Start(null, true);
		App.Run("call LeftMenuViewController.GoToChats\nwait 3");
		// Cached and live rows for the same chat are not both kept.
		Assert.Single(UnityEngine.Object.FindObjectsOfType<FriendChatPanelViewController>(), r => r.id.text == chat);
	}
}
