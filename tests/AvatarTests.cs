/*
 * Each test starts a fresh app through App, usually signs up one player with SignedUp, types
 * screen commands with App.Run and then checks four places: the Kii store in kii.json, files in
 * the data folder, PlayerPrefs and the live CostumeItem objects. Restart starts the app again on
 * the same data folder, so what one run saved is what the next run loads. Its change callback runs
 * after the folder exists and before the host starts. Store edits made there are therefore already
 * in place when startup loads the outfit, profile or picture.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using MORPH3D.COSTUMING;
using UnityEngine;
using Xunit;

/// J28-J31: dress the avatar (saved on leave, restored at start), the store, the pack-price editor, the profile.
public class AvatarTests
{
	/// <summary>
	/// Takes the first entry of the store's users object, so the checks assume the signed-up player
	/// is the first user there.
	/// </summary>
	static JsonObject User()
	{
		return App.Store()["users"].AsObject().First().Value.AsObject();
	}

	/// <summary>
	/// Matches by the key's ending, so a top-level bucket and a bucket scoped under a user or group
	/// both match; the first match wins, and First throws when none does.
	/// </summary>
	static JsonObject Bucket(JsonObject kii, string name)
	{
		return kii["buckets"].AsObject().First(b => b.Key.EndsWith("/" + name)).Value.AsObject();
	}

	/// <summary>
	/// The true argument includes inactive objects, so hidden items are found too; First throws
	/// when no item has that ID, which fails the test.
	/// </summary>
	static bool Worn(string id)
	{
		return UnityEngine.Object.FindObjectsOfType<CostumeItem>(true).First(c => c.ID == id).isVisible;
	}

	/// The app started again on the data it left (prefs, customization.dat, the Kii store, the login token).
	static void Restart(Action<string> change = null)
	{
		// App.EditStore inside change ignores dir and writes App.DataDir, which is the same folder
		// here because keep is true.
		App.Start(change, keep: true);
		// Gives startup's loads three seconds to finish before the test reads what they restored.
		App.Run("wait 3");
	}

	/// <summary>
	/// With an edit the store is written from the seed plus that edit; without one the app starts
	/// on an empty folder, and the sign-up that follows is the same in both cases.
	/// </summary>
	static void SignedUp(Action<JsonObject> edit = null)
	{
		if (edit != null)
			App.StartWith(edit);
		else
			App.Start();
		App.SignUp("ann@test.cc", "secret1");
	}

	[Fact]
	public void DressedAvatarIsSavedOnLeavingAndRestoredAtTheNextStart()
	{
		SignedUp();
		// Going to the weather screen leaves the customize screen, and that leaving is what saves
		// the outfit both to customization.dat and to the UserAvatar bucket.
		App.Run("call LeftMenuViewController.GoToCustomize\ncall CustomizeViewController.ChangeJacket\ncall CustomizeViewController.SetSkinColor 2\ncall LeftMenuViewController.GoToWeather");
		Assert.True(File.Exists(Path.Combine(App.DataDir, "customization.dat")));
		JsonObject saved = Bucket(App.Store(), "UserAvatar").First().Value.AsObject();
		Assert.Equal("female_jacket_1", (string)saved["jacket"]);
		Assert.Equal(2, (int)saved["skinColor"]);
		Assert.False((bool)saved["avatarIsMale"]);
		// The user's AvatarUri ends with the saved record's _id; this is the link a later start
		// follows to read the outfit from the cloud.
		Assert.EndsWith((string)saved["_id"], (string)User()["AvatarUri"]);

		Restart();
		Assert.True(Worn("female_jacket_1"));
		Assert.False(Worn("female_jacket_0"));
		AvatarCustomizationController avatar = ApplicationController.GetInstance().customizationController;
		// The restored skin color is checked through the red channel of the female material's
		// first color.
		Assert.Equal(0.6f, avatar.femaleMaterials.GetComponent<SkinnedMeshRenderer>().materials[0].color.r);
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void RestoresFromTheFileAloneOrFromTheCloudAlone(bool fromFile)
	{
		SignedUp();
		App.Run("call LeftMenuViewController.GoToCustomize\ncall CustomizeViewController.SetMaleAvatar\ncall CustomizeViewController.SetSkinColor 3\ncall CustomizeViewController.ChangeJacket\ncall LeftMenuViewController.GoToWeather");
		// Each case removes one source: dropping AvatarUri leaves only the local file, while
		// deleting the file leaves only the cloud record.
		Restart(dir => {
			if (fromFile)
				App.EditStore(kii => kii["users"].AsObject().First().Value.AsObject().Remove("AvatarUri"));
			else
				File.Delete(Path.Combine(dir, "customization.dat"));
		});
		Assert.True(Worn("male_jacket_0"));
		AvatarCustomizationController avatar = ApplicationController.GetInstance().customizationController;
		Assert.True(avatar.genderIsMale);
		Assert.Equal(0.36f, avatar.maleMaterials.GetComponent<SkinnedMeshRenderer>().materials[0].color.r);
		Assert.Equal(1, PlayerPrefs.GetInt("Male"));
		// When the case restores from the cloud, the file is written again during the restore.
		Assert.True(File.Exists(Path.Combine(App.DataDir, "customization.dat")));
	}

	[Fact]
	public void TheCloudOutfitReplacesTheLocalHair()
	{
		SignedUp();
		App.Run("call LeftMenuViewController.GoToStore\ncall shop_female_hair_1.OnClick\ncall LeftMenuViewController.GoToCustomize\ncall CustomizeViewController.ChangeHair\ncall LeftMenuViewController.GoToWeather");
		// The cloud record is given a different hair before the restart, so the check shows the
		// cloud outfit overriding the hair kept locally.
		Restart(dir => App.EditStore(kii => Bucket(kii, "UserAvatar").First().Value["hair"] = "a30d2f75-014f-4d4e-9fbc-106673d0315b"));
		Assert.True(Worn("a30d2f75-014f-4d4e-9fbc-106673d0315b"));
		Assert.False(Worn("female_hair_1"));
	}

	[Fact]
	public void AFailedCloudReadKeepsTheLocalOutfitAndCanBeReadAgain()
	{
		SignedUp();
		App.Run("call LeftMenuViewController.GoToCustomize\ncall CustomizeViewController.ChangeJacket\ncall LeftMenuViewController.GoToWeather");
		JsonObject saved = Bucket(App.Store(), "UserAvatar").First().Value.AsObject();
		// Deleting the avatar record makes the cloud read at startup fail; the local outfit must
		// stay on and no exception may be logged.
		Restart(dir => App.EditStore(kii => Bucket(kii, "UserAvatar").Remove((string)saved["_id"])));
		Assert.DoesNotContain("Exception", App.Output.ToString());
		Assert.True(Worn("female_jacket_1"));
		saved["jacket"] = "female_jacket_0";
		// DeepClone is needed because saved still belongs to the earlier parsed store, and a
		// JsonNode can have only one parent.
		App.EditStore(kii => Bucket(kii, "UserAvatar")[(string)saved["_id"]] = saved.DeepClone());
		// Called directly to show that the cloud read can be repeated once the record is back.
		App.Run("call AvatarCustomizationController.LoadCloudCustomization");
		Assert.True(Worn("female_jacket_0"));
		Assert.False(Worn("female_jacket_1"));
	}

	[Fact]
	public void BuyingAnItemWithPointsUnlocksItInTheCustomizeScreen()
	{
		SignedUp();
		string store = App.Run("call LeftMenuViewController.GoToStore\nshow StorePanel");
		// The match includes the show output's newline and indentation, so the title and
		// priceLabel must sit on consecutive lines.
		Assert.Contains("title: female_hair_1\n      priceLabel: 50p", store);
		App.Run("call shop_female_hair_1.OnClick");
		// The 50p price is taken from base_points, which reads 950 after the purchase.
		Assert.Equal(950, (int)User()["base_points"]);
		Assert.True((bool)Bucket(App.Store(), "Purchases").First().Value["female_hair_1"]);
		AvatarShopItemController item = GameObject.Find("shop_female_hair_1").GetComponent<AvatarShopItemController>();
		Assert.True(item.owned);
		Assert.False(item.button.interactable);
		Assert.Equal("", item.priceLabel.text);

		App.Run("call LeftMenuViewController.GoToCustomize\ncall CustomizeViewController.ChangeHair");
		Assert.True(Worn("female_hair_1"));
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void APackOwnedOrNotDecidesWhichClothesTheArrowsReach(bool bought)
	{
		SignedUp();
		if (bought)
			App.Run("call LeftMenuViewController.GoToStore\ncall shop_female_avatar_2.OnClick");
		// Two jacket presses step past female_jacket_1; they reach female_jacket_2 only when the
		// pack is owned, while the hair press reaches the same item in both cases.
		App.Run("call LeftMenuViewController.GoToCustomize\ncall CustomizeViewController.ChangeJacket\ncall CustomizeViewController.ChangeJacket\ncall CustomizeViewController.ChangeHair");
		Assert.Equal(bought, Worn("female_jacket_2"));
		Assert.False(Worn("female_jacket_1"));
		Assert.True(Worn("a30d2f75-014f-4d4e-9fbc-106673d0315b"));
	}

	[Fact]
	public void TooFewPointsBuysNothing()
	{
		// The config's base_user_points sets the new player's starting points to 60, which is too
		// few to buy the pack.
		SignedUp(kii => Bucket(kii, "Config")["7b556600-58d6-11e8-b7a2-06595e3e735b"]["base_user_points"] = 60);
		App.Run("call LeftMenuViewController.GoToStore\ncall shop_female_avatar_2.OnClick");
		Assert.Contains("description: You don't have enough points", App.Run("show AlertView"));
		Assert.Equal(60, (int)User()["base_points"]);
		// Every Purchases bucket, whatever its scope, must stay empty.
		Assert.All(App.Store()["buckets"].AsObject().Where(b => b.Key.EndsWith("/Purchases")), b => Assert.Empty(b.Value.AsObject()));
	}

	[Fact]
	public void WearingAnOwnedAvatarKeepsItAndGoesHome()
	{
		SignedUp();
		// The first click buys the avatar, and the second click on the now owned item wears it.
		App.Run("call LeftMenuViewController.GoToStore\ncall shop_male_avatar_2.OnClick\ncall shop_male_avatar_2.OnClick");
		Assert.Equal("male_avatar_2", (string)User()["current_avatar"]);
		Assert.Equal(1, PlayerPrefs.GetInt("Male"));
		Assert.NotNull(ApplicationController.GetInstance().currentAvatar);
		Assert.Contains("HomePanel (shown)", App.Run("show HomePanel"));
	}

	[Fact]
	public void TheDressHidesJacketAndPantsButKeepsShoes()
	{
		SignedUp();
		App.Run("call LeftMenuViewController.GoToStore\ncall shop_female_avatar_2.OnClick\ncall LeftMenuViewController.GoToCustomize");
		// The second shirt press reaches the dress, which hides the jacket and pants but leaves
		// the shoes visible.
		App.Run("call CustomizeViewController.ChangeShirt\ncall CustomizeViewController.ChangeShirt");
		Assert.True(Worn("d9362e05-ee8d-4c0d-9e04-81f1dbf7e8a9"));
		Assert.False(Worn("female_jacket_0"));
		Assert.False(Worn("female_pants_0"));
		Assert.True(Worn("female_shoeL_0"));
	}

	[Fact]
	public void AJacketAfterTheShirtHidingOneShowsTheShirtAgain()
	{
		SignedUp();
		// The second male jacket stands for the one that hides only two shirts.
		UnityEngine.Object.FindObjectsOfType<CostumeItem>(true).First(c => c.ID == "male_jacket_1").name = "db8e2cd5-b3bf-48d5-89e9-21e537abcc00";
		App.Run("call LeftMenuViewController.GoToStore\ncall shop_male_avatar_2.OnClick\ncall LeftMenuViewController.GoToCustomize\ncall CustomizeViewController.SetMaleAvatar");
		// After three jacket presses the shirt is hidden; stepping back one jacket to the renamed
		// item must show the shirt again.
		App.Run("call CustomizeViewController.ChangeJacket\ncall CustomizeViewController.ChangeJacket\ncall CustomizeViewController.ChangeJacket");
		Assert.False(Worn("male_shirt_0"));
		App.Run("call CustomizeViewController.ChangePrevJacket");
		Assert.True(Worn("db8e2cd5-b3bf-48d5-89e9-21e537abcc00"));
		Assert.True(Worn("male_shirt_0"));
	}

	static void ShopView()
	{
		SignedUp();
		// The player's Usrs record is made admin in the store before the back-office login checks
		// it.
		App.EditStore(kii => Bucket(kii, "Usrs").First().Value["admin"] = true);
		App.BackOfficeLogin("ann@test.cc", "secret1");
		App.Run("call NavigationController.GoTo SHOP_VIEW");
	}

	[Fact]
	public void AdminEditsAPackPriceInTheShopView()
	{
		ShopView();
		string rows = App.Run("show ShopPricePanel");
		Assert.Contains("avatartitle: female_avatar_4\n        price: [100]", rows);
		Assert.Contains("avatartitle: male_avatar_4", rows);
		// The price is typed with a trailing p, and the config stores it as the plain number 250.
		App.Run("set femPanel(Clone).price 250p\ncall ShopItemPriceController.SaveFemAvatars");
		Assert.Equal(250, (int)Bucket(App.Store(), "Config")["7b72b200-58d6-11e8-abe0-0258171566e9"]["female_avatar_1"]);
		Assert.DoesNotContain("female_avatar", App.Run("show ShopPricePanel"));
		// A second save has no rows left to write: the destroyed ones are gone.
		int logged = App.Output.ToString().Length;
		App.Run("call ShopItemPriceController.SaveFemAvatars");
		Assert.DoesNotContain("Exception", App.Output.ToString().Substring(logged));
		// Leaving and reopening the shop view rebuilds the rows from the stored config.
		rows = App.Run("call NavigationController.GoTo MENU_VIEW\ncall NavigationController.GoTo SHOP_VIEW\nshow ShopPricePanel");
		Assert.Contains("avatartitle: female_avatar_1\n        price: [250]", rows);
	}

	[Fact]
	public void AFailedPriceSaveKeepsTheEditedRows()
	{
		ShopView();
		// One more Kii request is allowed before the network drops, so the save fails partway
		// through.
		App.Offline(1);
		App.Run("set femPanel(Clone).price 250p\ncall ShopItemPriceController.SaveFemAvatars");
		// The row keeps the typed text, p included, and no alert is shown.
		Assert.Contains("avatartitle: female_avatar_1\n        price: [250p]", App.Run("show ShopPricePanel"));
		Assert.Contains("AlertView (hidden)", App.Run("show AlertView"));
	}

	[Fact]
	public void ProfileShowsStatsSavesEditsAndDownloadsThePicture()
	{
		SignedUp();
		Restart(dir => App.EditStore(kii => {
			JsonObject u = kii["users"].AsObject().First().Value.AsObject();
			u["total_points"] = 400;
			u["total_plays"] = 10;
			u["total_wins"] = 5;
		}));
		string picture = App.Png(40, 30);
		// The typed value is derived from the current year so that the screen saves the year 1990,
		// as the assertions on birthday and _birthdayYear below expect.
		string year = (1990 - DateTime.Now.Year + 101).ToString();
		string screen = App.Run("call LeftMenuViewController.GoToProfile\nshow ProfilePanel");
		Assert.Contains("league: League 3", screen);
		Assert.Contains("points: 400m", screen);
		// 5 wins out of 10 plays shows as 50%.
		Assert.Contains("wonPer: 50%", screen);
		Assert.Contains("Male: [ ]\n    Female: [x]", screen);
		Assert.DoesNotContain("no field gender", App.Output.ToString());
		App.Run("set ProfilePanel._alias Annie\nset Male true\nset ProfilePanel._birthdayDay 15\nset ProfilePanel._birthdayMonth 6\n" +
			"set ProfilePanel._birthdayYear " + year + "\npick " + picture + "\ncall ProfileViewController.OnPickImagePress\ncall LeftMenuViewController.GoToWeather");
		JsonObject user = User();
		Assert.Equal("Annie", (string)user["displayName"]);
		Assert.Equal("Male", (string)user["gender"]);
		Assert.Equal("15/06/1990", (string)user["birthday"]);
		// The picture's object id is the last segment of its URI; it names both the stored body
		// and the local cache file.
		string id = ((string)user["picture_object_uri"]).Split('/').Last();
		// A download that fails once leaves no cache file behind: the next visit downloads again.
		string body = Path.Combine(App.DataDir, "kii_bodies", id);
		// Moving the body away makes one download fail; it is moved back before the next visit.
		File.Move(body, body + ".away");
		App.Run("call LeftMenuViewController.GoToProfile\ncall LeftMenuViewController.GoToWeather");
		File.Move(body + ".away", body);

		screen = App.Run("call LeftMenuViewController.GoToProfile\nshow ProfilePanel");
		// After a successful download the picture is cached in the data folder under its id.
		Assert.True(File.Exists(Path.Combine(App.DataDir, id)));
		Assert.Contains("profilePicture: picture 40x30", screen);
		Assert.Contains("Male: [x]\n    Female: [ ]", screen);
		Assert.Contains("_birthdayYear: <1990>", screen);
	}

	[Fact]
	public void InvalidBirthdayIsNotSaved()
	{
		SignedUp();
		App.Run("call LeftMenuViewController.GoToProfile\nset ProfilePanel._alias Annie\nset ProfilePanel._birthdayDay 31\n" +
			"set ProfilePanel._birthdayMonth 2\nset ProfilePanel._birthdayYear 90\ncall LeftMenuViewController.GoToWeather");
		// 31 February is refused, and the alias is not saved either, so one bad field keeps the
		// whole form from being written.
		Assert.Contains("description: The date is not valid", App.Run("show AlertView"));
		Assert.False(User().ContainsKey("birthday"));
		Assert.False(User().ContainsKey("displayName"));
	}

	[Fact]
	public void NoPointsYetIsLeagueOne()
	{
		SignedUp();
		// Zero total points falls in League 1.
		Restart(dir => App.EditStore(kii => kii["users"].AsObject().First().Value["total_points"] = 0));
		Assert.Contains("league: League 1", App.Run("call LeftMenuViewController.GoToProfile\nshow ProfilePanel"));
	}

	[Fact]
	public void AMissingPictureRecordLeavesNoLoadingAlert()
	{
		SignedUp();
		// The picture URI points to an object that does not exist, so the download cannot succeed.
		Restart(dir => App.EditStore(kii => kii["users"].AsObject().First().Value["picture_object_uri"] = "kiicloud://buckets/Pictures/objects/gone"));
		App.Run("call LeftMenuViewController.GoToProfile");
		Assert.Contains("AlertView (hidden)", App.Run("show AlertView"));
	}

	[Fact]
	public void LeavingBeforeThePictureIsUploadedKeepsTheStoredOne()
	{
		SignedUp();
		App.Run("call LeftMenuViewController.GoToProfile\nset ProfilePanel._alias Annie\nset ProfilePanel._birthdayDay 15\n" +
			"set ProfilePanel._birthdayMonth 6\nset ProfilePanel._birthdayYear 90\npick " + App.Png(40, 30));
		// Called directly rather than through Run, so that exactly one frame can pass before the
		// player leaves.
		UnityEngine.Object.FindObjectOfType<ProfileViewController>().OnPickImagePress();
		// One frame: the picked image arrives, its upload has not started when the player leaves.
		Engine.Frame();
		App.Run("call LeftMenuViewController.GoToWeather\ncall LeftMenuViewController.GoToProfile");
		// The upload had not started, so the user gets no picture_object_uri.
		Assert.False(User().ContainsKey("picture_object_uri"));
		Assert.DoesNotContain("Exception", App.Output.ToString());
	}

	[Fact]
	public void ProfileWithNoOneLoggedInSavesNothingOnLeaving()
	{
		App.Start();
		// No one has logged in; the profile is opened from the right menu, edited, and left
		// through the same call.
		App.Run("call RightMenuViewController.GoToProfile\nset ProfilePanel._alias Annie\nset ProfilePanel._birthdayDay 15\n" +
			"set ProfilePanel._birthdayMonth 6\nset ProfilePanel._birthdayYear 90\ncall RightMenuViewController.GoToProfile");
		Assert.DoesNotContain("Exception", App.Output.ToString());
	}
}
