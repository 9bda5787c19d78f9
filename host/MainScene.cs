// Stand-in for the main scene (Main.unity): the objects, structure and Inspector data the code relies on; the engine fills the rest.
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.PostProcessing;
using MORPH3D;
using MORPH3D.COSTUMING;
using KiiCorp.Cloud.Unity;

public static class MainScene
{
	public const string Name = "Main";

	static GameObject Obj (string name, Component parent = null, bool active = true)
	{
		GameObject go = new GameObject (name);
		if (parent != null) go.transform.SetParent (parent.transform, false);
		go.SetActive (active);
		return go;
	}

	static T Add<T> (string name, Component parent = null, bool active = true) where T : Component
	{
		return Obj (name, parent, active).AddComponent<T> ();
	}

	static T[] Many<T> (string name, Component parent, int n) where T : Component
	{
		T[] a = new T[n];
		for (int i = 0; i < n; i++) a [i] = Add<T> (name + i, parent);
		return a;
	}

	static Transform canvas;

	// A view as the scene holds it: its viewName and viewType are serialized, so NavigationController finds
	// it by name before its Awake has run.
	static T View<T> (string name, string viewName, GenericViewController.ViewTypes type, bool active = false) where T : GenericViewController
	{
		T v = Add<T> (name, canvas, active);
		v.viewName = viewName;
		v.viewType = type;
		return v;
	}

	static void Options (Dropdown d, params string[] texts)
	{
		foreach (string t in texts) d.options.Add (new Dropdown.OptionData (t));
	}

	// Toggles of which one at a time is on.
	static void Group (Component parent, params Toggle[] toggles)
	{
		ToggleGroup g = Add<ToggleGroup> ("group", parent);
		g.toggles = toggles;
		foreach (Toggle t in toggles) t.group = g;
	}

	static Dropdown Numbers (string name, Component parent, int from, int to)
	{
		Dropdown d = Add<Dropdown> (name, parent);
		Options (d, "-");
		for (int i = from; i <= to; i++) Options (d, i.ToString ("00"));
		return d;
	}

	public static void Build ()
	{
		// Made first, so its Awake sets the instance the others' Awake reach.
		ApplicationController app = Add<ApplicationController> (ApplicationController.gameObjectId);
		app.gameObject.AddComponent<NavigationController> ();
		Add<KiiPushPlugin> ("KiiPushPlugin");
		Camera cam = Add<Camera> ("Main Camera");
		cam.tag = "MainCamera";
		cam.gameObject.AddComponent<MainCameraController> ();
		cam.gameObject.AddComponent<PostProcessingBehaviour> ();
		app.audioSource = Add<AudioSource> ("AudioSource");
		// Prefabs: kept under an inactive root, so they run nothing; their clones come out active.
		GameObject prefabs = Obj ("Prefabs", null, false);

		// 3-D world: the avatar (activated by ApplicationController.Start) and the city backdrops.
		app.world3D = Obj ("World3D");
		AvatarCustomizationController avatar = Add<AvatarCustomizationController> ("Avatar", app.world3D.transform, false);
		app.customizationController = avatar;
		Wardrobe (avatar);
		CountryController country = Add<CountryController> ("CountryController");
		country.cityMonument = new GameObject[9];
		country.cityMonument [0] = Obj ("DefaultMonument", app.world3D.transform);
		string[] cities = { "Paris", "Rome", "London", "Madrid", "Barcelona", "NewYork", "Beijing", "Miami" };
		for (int i = 1; i < 9; i++) country.cityMonument [i] = Obj (cities [i - 1], prefabs.transform);

		// Rows the code reaches into below their root (a child Text of the add button).
		ContactGroupListDataController contactRow = Add<ContactGroupListDataController> ("contactPanel", prefabs.transform);
		contactRow.addButon = Add<Button> ("addButon", contactRow);
		Add<Text> ("Text", contactRow.addButon);

		// Overlays, hidden until shown.
		Add<AlertViewController> ("AlertView", null, false);
		Add<ResultsAlertViewController> ("ResultsAlertView", null, false);

		// The bet panel (shown with the home screen, then always there) and the top banner.
		PlayViewController play = Add<PlayViewController> ("PlayPanelScript", null, false);
		play.pointsNumber = Add<Text> ("PointsText", play);
		Add<TopBannerController> ("Banner");

		// Views: hidden until NavigationController shows them; the bars and side menus stay up.
		canvas = Obj ("Canvas").transform;
		GenericViewController.ViewTypes whole = GenericViewController.ViewTypes.WHOLE_WINDOW;
		GenericViewController.ViewTypes panel = GenericViewController.ViewTypes.CONTENT_PANEL;
		GenericViewController.ViewTypes sequence = GenericViewController.ViewTypes.CONTENT_SEQUENCE;

		RegisterViewController register = View<RegisterViewController> ("RegisterPanel", "REGISTER_VIEW", whole);
		register.errorText = Add<Text> ("errorText", Obj ("ErrorPanel", register, false).transform);
		register.signUpPanel = Obj ("SignUpPanel", register, false);
		register.signInPanel = Obj ("SignInPanel", register, false);
		register.codeView = Obj ("CodeView", register, false);
		register.termsView = Obj ("TermsView", register, false);
		register.termsView.AddComponent<TermsController> ();
		register.emailInput = Add<InputField> ("emailInput", register);
		ForgotPassViewController forgot = View<ForgotPassViewController> ("ForgotPassPanel", "FORGOT_PASS_VIEW", whole);
		forgot.errorText = Add<Text> ("errorText", Obj ("ErrorPanel", forgot, false).transform);
		forgot.emailInput = Add<InputField> ("emailInput", forgot);
		forgot.emailText = forgot.emailInput.textComponent = Add<Text> ("Text", forgot.emailInput);
		forgot.primaryEmailInput = register.emailInput;
		register.secondaryEmailInput = forgot.emailInput;
		View<BackOfficeLoginViewController> ("BackOfficeLoginPanel", "BACKOFFICE_LOGIN", whole);
		// The login screen is the first view: NavigationController.Start shows it after ApplicationController.Start.
		app.GetComponent<NavigationController> ().currentView = register.gameObject;

		View<GenericViewController> ("OverlayModal", "OVERLAYMODAL_VIEW", whole);
		View<TopMenuViewController> ("TitleMenu", "TOPMENU_VIEW", whole, true);
		BottomMenuViewController bottom = Add<BottomMenuViewController> ("BottomMenu", canvas);
		bottom.chatsBadge = Obj ("chatsBadge", canvas, false);
		bottom.gamesBadge = Obj ("gamesBadge", canvas, false);
		View<LeftMenuViewController> ("LeftMenu", "LEFTMENU_VIEW", whole, true);
		View<RightMenuViewController> ("RightMenu", "RIGHTMENU_VIEW", whole, true);

		HomeViewController home = View<HomeViewController> ("HomePanel", "HOME_VIEW", panel);
		Add<MainPanelViewController> ("MainPanel", home);
		home.cityInputField = Add<InputField> ("CityInputField", home);
		country.cityText = home.cityInputField;

		GamesViewController games = View<GamesViewController> ("GamesPanel", "GAMES_VIEW", panel);
		games.recordPanel = Add<GamesRecordViewController> ("RecordPanel", games).gameObject;
		// The groups list stays up when a new group sends the player to the chats (its GroupCreated runs then).
		GamesViewGroupController groups = Add<GamesViewGroupController> ("GroupPanel", canvas, false);
		groups.viewName = "GROUP_LISTS_VIEW";
		groups.viewType = panel;
		groups.contactPanel = contactRow.gameObject;
		games.groupPanel = groups.gameObject;
		GamesGroupViewController group = Add<GamesGroupViewController> ("GroupPanel", games, false);
		group.contactPanel = contactRow.gameObject;
		Add<Text> ("GroupPointsText", group);
		games.groupGamesPanel = group.gameObject;
		groups.gamesPanel = group.gameObject;
		// The back-office user row: its role dropdown holds 0 admin, 1 expert, 2 superAdmin.
		UserComponentController userRow = Add<UserComponentController> ("userData", prefabs.transform);
		userRow.changeRole = Add<Dropdown> ("changeRole", userRow);
		Options (userRow.changeRole, "admin", "expert", "superAdmin");
		AdminList (View<GroupsViewController> ("GroupsPanel", "GROUPS_LIST_VIEW", sequence), "GroupsSearch", userRow);

		ChatListsViewController chatLists = View<ChatListsViewController> ("ChatListsPanel", "CHAT_LISTS_VIEW", panel);
		chatLists.chatPanelParent = Obj ("chatPanelParent", chatLists).transform;
		// The phone panels, hidden until the view asks for a phone or its code.
		chatLists.enterPhonePanel = Obj ("enterPhonePanel", chatLists, false);
		chatLists.phoneCode = Add<InputField> ("phoneCode", chatLists.enterPhonePanel.transform);
		chatLists.phoneNumber = Add<InputField> ("phoneNumber", chatLists.enterPhonePanel.transform);
		chatLists.verificatePhonePanel = Obj ("verificatePhonePanel", chatLists, false);
		chatLists.phoneVerification = Add<InputField> ("phoneVerification", chatLists.verificatePhonePanel.transform);
		ChatListController chatList = Add<ChatListController> ("ChatListController");
		chatList.chatPanelParent = chatLists.chatPanelParent;
		// A chat row: its unread mark hidden until a listing shows it.
		FriendChatPanelViewController chatRow = Add<FriendChatPanelViewController> ("friendChatPanel", prefabs.transform);
		chatRow.pendingCircle = Obj ("pendingCircle", chatRow, false);
		chatLists.chatPanel = chatList.chatPanel = chatRow.gameObject;
		ChatViewController chat = View<ChatViewController> ("ChatPanel", "CHAT_VIEW", panel);
		chat.bubbleParent = Add<ScrollRect> ("bubbleParent", chat).transform;
		chat.rightBubble = Add<ChatBubbleController> ("rightBubble", prefabs.transform).gameObject;
		Add<Image> ("Image", chat.rightBubble.transform);
		chat.chatPanel = Obj ("chatPanel", chat);
		chat.imagePanel = Obj ("imagePanel", chat, false);
		chat.imageToShow = Add<RawImage> ("imageToShow", chat.imagePanel.transform);
		// The open chat's row: a blank one until a row is clicked (not the row prefab).
		chat.currentFriend = Add<FriendChatPanelViewController> ("currentFriend", chat, false);
		ChatMemberViewController members = Add<ChatMemberViewController> ("MembersPanel", chat, false);
		members.contactPanel = contactRow.gameObject;
		chat.membersPanel = members.gameObject;
		chat.buttons = new GameObject[3];
		for (int i = 0; i < 3; i++) chat.buttons [i] = Add<Toggle> ("button" + i, chat).gameObject;
		View<ContactViewController> ("ContactPanel", "CONTACT_VIEW", panel);

		CustomizeViewController customize = View<CustomizeViewController> ("CustomizePanel", "CUSTOMIZE_VIEW", panel);
		customize.jacketButtons = Many<Button> ("jacketButton", customize, 2);
		customize.shirtButtons = Many<Button> ("shirtButton", customize, 2);
		customize.pantButtons = Many<Button> ("pantButton", customize, 2);
		customize.shoeButtons = Many<Button> ("shoeButton", customize, 2);
		customize.world3D = app.world3D;
		// The store sells the avatar packs 2-4 and the second hair of each body (items named shop_ITEM).
		StoreViewController store = View<StoreViewController> ("StorePanel", "STORE_VIEW", panel);
		string[] sold = { "female_avatar_2", "female_avatar_3", "female_avatar_4", "male_avatar_2", "male_avatar_3", "male_avatar_4", "female_hair_1", "male_hair_1" };
		store.items = new GameObject[sold.Length];
		for (int i = 0; i < sold.Length; i++) {
			AvatarShopItemController item = Add<AvatarShopItemController> ("shop_" + sold [i], store);
			item.itemName = sold [i];
			item.female = sold [i].StartsWith ("female");
			Add<Text> ("title", item).text = sold [i];
			store.items [i] = item.gameObject;
		}
		View<ShopItemPriceController> ("ShopPricePanel", "SHOP_VIEW", sequence);

		NewsViewController news = View<NewsViewController> ("Panel_news", "NEWS_VIEW", panel);
		news.region = Add<InputField> ("Region", news);
		View<NewsMainPanelViewController> ("NewsMainPanel", "NEWS_MAIN_PANEL", panel);
		View<NewsStep1ViewController> ("NewsStep1Panel", "NEWSSTEP1_VIEW", sequence);
		View<NewsStep2ViewController> ("NewsStep2Panel", "NEWSSTEP2_VIEW", sequence);
		AddNewsViewController addNews = View<AddNewsViewController> ("AddNewsPanel", "ADDNEW_VIEW", whole);
		addNews.region = Add<Dropdown> ("region", addNews);
		// The first region is all places: blank, as the readers ask for it.
		Options (addNews.region, "", "Paris");

		AdsViewController ads = View<AdsViewController> ("Panel_ads", "ADS_VIEW", sequence);
		ads.cityAdInput = Add<InputField> ("CityAd", ads);
		// The filter button passes the typed code's Text; option 1 filters by promo code.
		Add<Text> ("FilterText", ads);
		ads.filterDrop = Add<Dropdown> ("filterDrop", ads);
		Options (ads.filterDrop, "-", "Code", "-", "-");
		foreach (string f in new[] { "Photo", "Video" }) {
			Dropdown d;
			SetField (ads, "ageMin" + f, d = Add<Dropdown> ("ageMin" + f, ads));
			Options (d, "0", "18", "25", "35", "50", "65");
			SetField (ads, "ageMax" + f, d = Add<Dropdown> ("ageMax" + f, ads));
			Options (d, "99", "25", "35", "50", "65");
			SetField (ads, "sex" + f, d = Add<Dropdown> ("sex" + f, ads));
			Options (d, "All", "Male", "Female");
			SetField (ads, "weather" + f, d = Add<Dropdown> ("weather" + f, ads));
			Options (d, "All", "Sunny", "Cloudy", "Rainy", "Snowy");
		}

		OptionsPanelViewController options = View<OptionsPanelViewController> ("OptionsPanel", "OPTIONS_VIEW", panel);
		Group (options, options.spanishToggle = Add<Toggle> ("spanishToggle", options), options.englishToggle = Add<Toggle> ("englishToggle", options), options.chineseToggle = Add<Toggle> ("chineseToggle", options));
		Group (options, options.celsiusToggle = Add<Toggle> ("celsiusToggle", options), options.imperialToggle = Add<Toggle> ("imperialToggle", options));
		Group (options, options.maleToggle = Add<Toggle> ("maleToggle", options), options.femaleToggle = Add<Toggle> ("femaleToggle", options));
		ProfileViewController profile = View<ProfileViewController> ("ProfilePanel", "PROFILE_VIEW", panel);
		profile.playerTimesStars = Many<RawImage> ("playerTimesStar", profile, 5);
		profile.wonPerStars = Many<RawImage> ("wonPerStar", profile, 5);
		profile.tempPerStars = Many<RawImage> ("tempPerStar", profile, 5);
		profile.rainPerStars = Many<RawImage> ("rainPerStar", profile, 5);
		// The gender toggles: each passes itself on change, and its name is the gender stored.
		profile._genderMale = Add<Toggle> ("Male", profile);
		profile._genderFemale = Add<Toggle> ("Female", profile);
		foreach (Toggle t in new[] { profile._genderMale, profile._genderFemale }) t.onValueChanged.AddListener (on => profile.SetCurrentGender (t));
		Group (profile, profile._genderMale, profile._genderFemale);
		// Index 0 is the "not chosen" entry; the years are added by the view.
		profile._birthdayDay = Numbers ("_birthdayDay", profile, 1, 31);
		profile._birthdayMonth = Numbers ("_birthdayMonth", profile, 1, 12);
		profile._birthdayYear = Numbers ("_birthdayYear", profile, 1, 0);

		View<MenuPanelViewController> ("MenuPanel", "MENU_VIEW", sequence);
		AdminList (View<UserViewController> ("UserPanel", "USER_LIST_VIEW", sequence), "UserSearch", userRow);
		AdminList (View<CodesViewController> ("CodesPanel", "CODES_VIEW", sequence), "CodesSearch", userRow);
		AdminPointsViewController points = View<AdminPointsViewController> ("PointsPanel", "POINTS_VIEW", sequence);
		points.tiers = Many<InputField> ("tier", points, 10);
		points.ranks = Many<InputField> ("rank", points, 6);

		// The right menu slides the screens it names in and out.
		RightMenuViewController right = canvas.Find ("RightMenu").GetComponent<RightMenuViewController> ();
		right.panels = new GameObject[6];
		string[] slid = { "ProfilePanel", "ChatListsPanel", "GamesPanel", "Panel_news", "OptionsPanel", "ChatPanel" };
		for (int i = 0; i < slid.Length; i++) right.panels [i] = canvas.Find (slid [i]).gameObject;

		// Developer harnesses, off until switched on (`call KiiTester.SetActive true`): on, they chain cloud steps.
		Add<KiiTester> ("KiiTester", null, false);
		Add<TempPanelController> ("TempPanel", null, false);
	}

	// A back-office user list: the header row its redraw keeps (child 0), the row prefab, the filter
	// (1 e-mail, 2 role, 3 code) and the search text its search box hands to RefreshListOfUsers.
	static void AdminList (Component view, string search, UserComponentController row)
	{
		Transform list = Obj ("usersPanelParent", view).transform;
		Obj ("header", list);
		SetField (view, "usersPanelParent", list);
		SetField (view, "userData", row.gameObject);
		Dropdown filter = Add<Dropdown> ("filterDrop", view);
		Options (filter, "-", "Email", "Role", "Code");
		SetField (view, "filterDrop", filter);
		Add<Text> (search, view);
	}

	// Female and male bodies with a few blank items a slot (an item's ID is its name): items 0 and 1 of each
	// slot are starter pack 1, item 2 is pack 2; hair 0 is always owned, hair 1 is sold in the store.
	static void Wardrobe (AvatarCustomizationController avatar)
	{
		foreach (bool male in new[] { false, true }) {
			string g = male ? "male" : "female";
			M3DCharacterManager body = Add<M3DCharacterManager> (male ? "MaleAvatar" : "FemaleAvatar", avatar);
			body.gameObject.AddComponent<AvatarCharacterController> ();
			body.gameObject.AddComponent<SetCharacterAudioSource> ();
			CIhair[] hair = { Add<CIhair> (male ? "a11c8ddb-3b96-4b87-b178-794138bcd242" : "a30d2f75-014f-4d4e-9fbc-106673d0315b", body), Add<CIhair> (g + "_hair_1", body) };
			CIclothing[][] slots = new CIclothing[5][];
			string[] names = { "jacket", "shirt", "pants", "shoeL", "shoeR" };
			for (int s = 0; s < 5; s++) slots [s] = Many<CIclothing> (g + "_" + names [s] + "_", body, 3);
			// Pack 2 holds an item the compatibility rules name: the female dress hides jacket and pants, the male jacket the shirt.
			(male ? slots [0] [2] : slots [1] [2]).name = male ? "8fa0e7a8-c36e-45bf-85a0-46557145c35c" : "d9362e05-ee8d-4c0d-9e04-81f1dbf7e8a9";
			CIclothing[] pack1 = new CIclothing[10], pack2 = new CIclothing[5];
			for (int s = 0; s < 5; s++) {
				pack1 [2 * s] = slots [s] [0];
				pack1 [2 * s + 1] = slots [s] [1];
				pack2 [s] = slots [s] [2];
			}
			SetField (avatar, g + "AvatarBody", body);
			// The mesh's material slots SetSkinColor paints: skin is 0 and 1 on the female, 0 and 2 on the male.
			SkinnedMeshRenderer skin = Add<SkinnedMeshRenderer> (g + "Materials", body);
			skin.materials = new Material[male ? 3 : 2];
			for (int i = 0; i < skin.materials.Length; i++) skin.materials [i] = new Material ((Shader)null);
			SetField (avatar, g + "Materials", skin.gameObject);
			SetField (avatar, g + "Hair", hair);
			SetField (avatar, g + "Jacket", slots [0]);
			SetField (avatar, g + "Shirt", slots [1]);
			SetField (avatar, g + "Pants", slots [2]);
			SetField (avatar, g + "ShoesL", slots [3]);
			SetField (avatar, g + "ShoesR", slots [4]);
			SetField (avatar, g + "Avatar1Items", pack1);
			SetField (avatar, g + "Avatar2Items", pack2);
		}
		SetField (avatar, "color", new[] { new Color (1f, 0.87f, 0.77f), new Color (0.87f, 0.67f, 0.5f), new Color (0.6f, 0.42f, 0.3f), new Color (0.36f, 0.24f, 0.16f) });
	}

	static void SetField (object o, string field, object value)
	{
		o.GetType ().GetField (field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue (o, value);
	}
}
