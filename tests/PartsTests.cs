/*
 * Exercises standalone pieces of the app one at a time: the Kii test panel's sign-up, upload and
 * download round trip, KiiHelper's error events, contact picking from a CSV phone book,
 * EventManager listener lifetimes, animator state behaviours, and the bets and user caches. Most
 * tests start the app and then drive or call a single component directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

public class PartsTests
{
	[Fact]
	public void KiiTesterLogsInCreatesUploadsAndDownloadsThePictureBack()
	{
		App.Start();
		string folder = Path.GetFullPath("C:/Users/Player/Downloads");
		Directory.CreateDirectory(folder);
		File.Delete(Path.Combine(folder, "xnbd2.jpeg"));
		Texture2D picture = new Texture2D(12, 7);
		// A 12x7 JPEG is the picture that gets uploaded; the downloaded texture must come back
		// 12x7.
		File.WriteAllBytes(Path.Combine(folder, "5ff.jpeg"), picture.EncodeToJPG());

		// Signs up, then logs in, which triggers the tester's create, upload and download steps,
		// logged in that order.
		App.Run("call KiiTester.SetActive true\ncall TempPanel.SetActive true\nset TempPanel.username tester1\nset TempPanel.password pass1234\ncall TempPanelController.SignUp\ncall TempPanelController.Login");
		KiiTester tester = UnityEngine.Object.FindObjectOfType<KiiTester>();
		Assert.Equal(" logged in\nObject created\nFileUploaded\nFileDownloaded", tester.text.text);
		Assert.Equal(12, tester.rawImage.texture.width);
		Assert.Equal(7, tester.rawImage.texture.height);
		Assert.True(File.Exists(Path.Combine(folder, "xnbd2.jpeg")));
		Assert.Equal(12, UnityEngine.Object.FindObjectOfType<TempPanelController>().rawImage.texture.width);
	}

	// KiiHelper: a lookup of a user who is not there, and updates that fail (no network), raise OnGotError and
	// nothing else.
	[Fact]
	public void KiiHelperReportsAFailedLookupOrUpdateOnlyAsAnError()
	{
		App.Start();
		App.SignUp("helper@example.com");
		List<KiiHelper.ActionName> errors = new List<KiiHelper.ActionName>();
		int changed = 0;
		// The handlers record every error action and count any field-change event.
		KiiHelper.OnGotError += (type, action) => errors.Add(action);
		KiiHelper.OnUserFieldsChanged += user => changed++;
		KiiHelper.OnCustomFieldsChanged += user => changed++;
		// "nobody" is not a user, so the lookup must fail with FIND_USER.
		KiiHelper.SendMessageToUserTopicWithUsername("notifications", "Message", "hi", "nobody", "me");
		App.Run("wait 1");
		// From here requests fail, so both updates must report errors and never a change.
		App.Offline();
		KiiHelper.ChangeFields(null, null, "Helper", null);
		KiiHelper.CustomFields(new string[] { "base_points" }, new object[] { 5 });
		App.Run("wait 1");
		Assert.DoesNotContain("NullReferenceException", App.Output.ToString());
		Assert.Equal(0, changed);
		Assert.Contains(KiiHelper.ActionName.FIND_USER, errors);
		Assert.Contains(KiiHelper.ActionName.CHANGE_USER_FIELDS, errors);
		Assert.Contains(KiiHelper.ActionName.CHANGE_CUSTOM_FIELDS, errors);
	}

	[Fact]
	public void TempPanelPicksAContactByItsPhoneBookName()
	{
		string book = App.DataDir + "-book.csv";
		File.WriteAllText(book, "Ann,600111222\nBob Smith,600 333 444\n");
		// Set before App.Start, so the app reads this book.
		Environment.SetEnvironmentVariable("GAME_CONTACTS", book);
		App.Start();
		App.Run("call TempPanel.SetActive true\npick Bob Smith\ncall TempPanelController.OnPickContactPress");
		ContactDataPanelController row = UnityEngine.Object.FindObjectOfType<ContactDataPanelController>();
		Assert.Equal("Bob Smith", row.name.text);
		Assert.Equal("600 333 444", row.phoneNumber.text);
	}

	class Listener : Singular.MonoBehaviour
	{
		public int heard;
		public void Hear() { heard++; }
	}

	[Fact]
	public void EventManagerFiresListenersUntilTheirObjectIsDestroyed()
	{
		App.Start();
		Listener a = new GameObject("a").AddComponent<Listener>(), b = new GameObject("b").AddComponent<Listener>();
		Singular.EventManager.RegisterListenerForType(Singular.EventManager.OnUserCreditsChangeEvent, a.Hear);
		Singular.EventManager.RegisterListenerForType(Singular.EventManager.OnUserCreditsChangeEvent, a.Hear);
		Singular.EventManager.RegisterListenerForType(Singular.EventManager.OnUserCreditsChangeEvent, b.Hear);
		Singular.EventManager.FireEvent(Singular.EventManager.OnUserCreditsChangeEvent);
		// A different event reaches none of these listeners.
		Singular.EventManager.FireEvent(Singular.EventManager.OnUserChangeLevelEvent);
		Assert.Equal(2, a.heard);
		Assert.Equal(1, b.heard);

		UnityEngine.Object.Destroy(a.gameObject);
		// Destroy takes effect only after a frame; from then on a stays at 2 and b still hears.
		Engine.Frame();
		Singular.EventManager.FireEvent(Singular.EventManager.OnUserCreditsChangeEvent);
		Assert.Equal(2, a.heard);
		Assert.Equal(2, b.heard);
		// Unregistering by object stops b, so the next fire leaves it at 2.
		Singular.EventManager.UnregisterListenerFromType(b, Singular.EventManager.OnUserCreditsChangeEvent);
		Singular.EventManager.FireEvent(Singular.EventManager.OnUserCreditsChangeEvent);
		Assert.Equal(2, b.heard);
	}

	[Fact]
	public void StateHelpersClearTheirFlagOnEntryAndHideOnExit()
	{
		App.Start();
		Animator animator = new GameObject("panel").AddComponent<Animator>();
		var entered = new Dictionary<string, StateMachineBehaviour> {
			{ "black_in", new BlackInBehaviour() }, { "black_out", new BlackOutBehaviour() },
			{ "slide_in", new SlideInBehaviour() }, { "slide_out", new SlideOutBehaviour() } };
		foreach (var state in entered) {
			// Each flag is set first, so the assert proves that OnStateEnter cleared it.
			animator.SetBool(state.Key, true);
			state.Value.OnStateEnter(animator, new AnimatorStateInfo(), 0);
			Assert.False(animator.GetBool(state.Key));
		}
		// Exiting the state deactivates the animator's game object.
		new SetHourlyPanelActiveFalse().OnStateExit(animator, new AnimatorStateInfo(), 0);
		Assert.False(animator.gameObject.activeSelf);
	}

	[Fact]
	public void BetsCacheWritesNothingForAnEmptyListAndTheUserTokenIsStoredAndReadBack()
	{
		App.Start();
		CacheBetsController bets = new GameObject("cache").AddComponent<CacheBetsController>();
		// Deleting the file first means a null load shows that the empty save wrote nothing.
		File.Delete(Application.persistentDataPath + "/temp_bets.dat");
		bets.SaveCache(new List<GameObject>());
		Assert.Null(bets.LoadFromCache());
		Assert.Null(CacheController.LoadUserData());
		CacheController.SaveUserData("a-longer-token");
		// The shorter token must replace the longer one completely, with no leftover tail.
		CacheController.SaveUserData("short");
		Assert.Equal("short", CacheController.LoadUserData());
		// A user file that is not JSON reads back as null and does not throw.
		File.WriteAllText(Application.persistentDataPath + "/user.dat", "not json");
		Assert.Null(CacheController.LoadUserData());
	}
}
