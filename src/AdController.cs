/*
 * Shows a single AdMob banner and records its views and clicks in Kii Cloud and Google Analytics.
 * RequestBanner creates the banner once, wires its events and starts a coroutine that loads an ad
 * only after the tutorial is done and the daily bonus is claimed. A loaded ad leads to
 * RefreshViews and an opened ad leads to RefreshClicks. Each of these bumps a per-day counter
 * object in the "Ads" bucket and sends an analytics event. When the signed-in user has a "code"
 * field, they also bump a per-code, per-day record in "ClicksViewsPerCode".
 */
using UnityEngine;
using System.Collections;
using GoogleMobileAds.Api;
using KiiCorp.Cloud.Storage;

public class AdController : MonoBehaviour {

	/// <summary>
	/// Null until the first RequestBanner call, then reused for the component's lifetime;
	/// HideBanner and RequestBanner both branch on it.
	/// </summary>
	private BannerView bannerView;
	private static KiiObjectCallback openApp;
	private static KiiObjectCallback analyticsCallback;

	// Use this for initialization
	public void Start () {

		string appId = "YOUR_ADMOB_APP_ID";

		// Initialize the Google Mobile Ads SDK.
		MobileAds.Initialize(appId);
	}

	/// <summary>
	/// Returns true only when a banner exists to hide; calling it before RequestBanner is a
	/// harmless no-op that returns false.
	/// </summary>
	public bool HideBanner() {
		if (bannerView != null) {
			bannerView.Hide ();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Calls after the first only re-show the hidden banner, so the position, event handlers and
	/// load coroutine are set up exactly once per banner.
	/// </summary>
	public void RequestBanner() {
		string adUnitId = "YOUR_ADMOB_BANNER_UNIT_ID";

		if (bannerView != null) {
			bannerView.Show ();
			return;
		}

		float divideValue = 1f;
		int height;
		// The banner's y offset comes from the current layout: the full height of the "TitleMenu"
		// object when present (the multiplier is 1), otherwise half the top menu's height,
		// truncated to int.
		if(GameObject.Find("TitleMenu") != null) {
			Rect rect = GameObject.Find("TitleMenu").transform.GetComponent<RectTransform>().rect;
			height = (int)(rect.height * divideValue);
		} else {
			height = (int)((ApplicationController.GetInstance().topMenuViewController.gameObject.transform.GetComponent<RectTransform>().rect.height)/2);
		}
		// The last two arguments are x and y, so the banner sits at the left edge, height units
		// down.
		bannerView = new BannerView (adUnitId, AdSize.SmartBanner, 0, height); 
		Debug.Log ("METEOAD y: " + height);

		// Called when an ad request has successfully loaded.
		bannerView.OnAdLoaded += HandleOnAdLoaded;
		// Called when an ad request failed to load.
		bannerView.OnAdFailedToLoad += HandleOnAdFailedToLoad;
		// Called when an ad is clicked.
		bannerView.OnAdOpening += HandleOnAdOpened;
		// Called when the user returned from the app after an ad click.
		bannerView.OnAdClosed += HandleOnAdClosed;
		// Called when the ad click caused the user to leave the application.
		bannerView.OnAdLeavingApplication += HandleOnAdLeavingApplication;

		Debug.Log ("METEOAD PREANUNCIO");
		AdRequest request = new AdRequest.Builder ().Build ();
		// Loading is deferred to the coroutine, so the ad loads only once its gating conditions
		// hold.
		StartCoroutine (WaitToLoadBanner ());

		Debug.Log ("METEOAD ANUNCIO");
	}

	/// <summary>
	/// Polls once a second until the "Tutorial" pref is 1 and the daily bonus is claimed, then
	/// loads the ad.
	/// </summary>
	IEnumerator WaitToLoadBanner() {
		while (true) {
			yield return new WaitForSeconds (1f);

			if (PlayerPrefs.GetInt("Tutorial") == 1) {
				if (ApplicationController.GetInstance ().DailyBonusClaimed) {
					AdRequest request = new AdRequest.Builder ().Build ();
					// The loop breaks right after this single LoadAd, so each banner gets exactly
					// one explicit load request.
					bannerView.LoadAd (request);
					break;
				}
			}
		}
	}

	/// <summary>
	/// One "Ads" object per calendar day, keyed by a title like "Admob-" followed by yyyyMMdd. If
	/// today's object exists, its views count is incremented, or set to 1 when the field is absent.
	/// If no object exists yet, one is created with views 1 and clicks 0. Only the existing-object
	/// path goes on to update the per-code record after saving.
	/// </summary>
	private void RefreshViews() {
		var query = new KiiQuery (KiiClause.Equals ("title", "Admob-" + System.DateTime.Now.ToString ("yyyyMMdd")));
		Kii.Bucket ("Ads").Query (query, delegate(KiiQueryResult<KiiObject> result, System.Exception e) {
			if (e == null) {
				if (result.Count > 0) {
					// The result is refreshed before reading "views" so the increment starts from
					// the stored value rather than the query snapshot.
					result [0].Refresh (delegate(KiiObject refreshObj, System.Exception e1) {
						if (refreshObj.Has ("views")) {
							int actualViews = refreshObj.GetInt ("views");
							actualViews++;
							refreshObj ["views"] = actualViews;
						} else {
							refreshObj ["views"] = 1;
						}
						RegisterAnalyticsBasics (refreshObj.GetString ("title"), 0);
						// The per-code update runs inside the save callback, so it always follows
						// the daily save.
						refreshObj.Save (delegate(KiiObject savedObj, System.Exception e2) {
							if (KiiUser.CurrentUser.Has ("code")) {
								UpdateViewCode (savedObj);
							}
						});
					});
				} else {
					KiiBucket bucket = Kii.Bucket ("Ads");
					KiiObject obj = bucket.NewKiiObject ();
					obj ["title"] = "Admob-" + System.DateTime.Now.ToString ("yyyyMMdd");
					obj ["type"] = "admob";
					obj ["views"] = 1;
					obj ["clicks"] = 0;

					RegisterAnalyticsBasics ("Admob-" + System.DateTime.Now.ToString ("yyyyMMdd"), 0);
					obj.Save (delegate(KiiObject savedObj, System.Exception e2) {});
				}
			}
		});
	}

	/// <summary>
	/// Mirrors RefreshViews for clicks. A new daily object created here stores clicks 1 and no
	/// views field, and its type is "Admob" rather than "admob".
	/// </summary>
	private void RefreshClicks() {
		var query = new KiiQuery (KiiClause.Equals ("title", "Admob-" + System.DateTime.Now.ToString ("yyyyMMdd")));
		Kii.Bucket ("Ads").Query (query, delegate(KiiQueryResult<KiiObject> result, System.Exception e) {
			if (e == null) {
				if (result.Count > 0) {
					result[0].Refresh(delegate(KiiObject refreshObj, System.Exception e1){
						if (refreshObj.Has ("clicks")) {
							int actualClicks = refreshObj.GetInt ("clicks");
							actualClicks++;
							refreshObj ["clicks"] = actualClicks;
						} else {
							refreshObj ["clicks"] = 1;
						}

						// A second argument of 1 makes the analytics event an "AD CLICK" instead
						// of an "AD VIEW".
						RegisterAnalyticsBasics (refreshObj.GetString ("title"), 1);
						refreshObj.Save (delegate(KiiObject savedObj, System.Exception e2) {
							if (KiiUser.CurrentUser.Has ("code")) {
								UpdateClickCode (savedObj);
							}
						});
					});
				} else {
					KiiBucket bucket = Kii.Bucket ("Ads");
					KiiObject obj = bucket.NewKiiObject ();
					obj ["title"] = "Admob-" + System.DateTime.Now.ToString ("yyyyMMdd");
					obj ["type"] = "Admob";
					obj ["clicks"] = 1;

					RegisterAnalyticsBasics ("Admob-" + System.DateTime.Now.ToString ("yyyyMMdd"), 1);
					obj.Save (delegate(KiiObject savedObj, System.Exception e2) {});
				}
			}
		});
	}

	/// <summary>
	/// One record per user code per day in "ClicksViewsPerCode", matched on both code and the daily
	/// title; its ad_id is the daily object's, which the admin's promo-code filter pairs it with.
	/// </summary>
	private void UpdateViewCode(KiiObject obj) {
		obj.Refresh (delegate(KiiObject obj2, System.Exception e) {
			var query = new KiiQuery (KiiClause.And (KiiClause.Equals ("code", KiiUser.CurrentUser.GetString ("code")), KiiClause.Equals ("title", "Admob-" + System.DateTime.Now.ToString ("yyyyMMdd"))));
			Kii.Bucket ("ClicksViewsPerCode").Query (query, delegate(KiiQueryResult<KiiObject> result, System.Exception e2) {
				if (e2 == null) {
					if (result.Count == 0) {
						KiiBucket bucket = Kii.Bucket ("ClicksViewsPerCode");
						KiiObject crcObj = bucket.NewKiiObject ();
						crcObj ["code"] = KiiUser.CurrentUser.GetString ("code");
						crcObj ["title"] = "Admob-" + System.DateTime.Now.ToString ("yyyyMMdd");
						crcObj ["ad_id"] = obj2.GetString ("_id");
						crcObj ["type"] = "Admob";
						crcObj ["views"] = 1;
						crcObj ["clicks"] = 0;
						crcObj.Save (delegate(KiiObject savedObj, System.Exception e3) { });
					} else {
						if (result [0].Has ("views")) {
							int actualViews = result [0].GetInt ("views");
							actualViews++;
							result [0] ["views"] = actualViews;
							result [0].Save ();
						} else {
							result [0] ["views"] = 1;
							result [0].Save ();
						}
					}
				}
			});
		});
	}

	/// <summary>
	/// Same lookup as UpdateViewCode, keyed on the user's code and today's title. A first click of
	/// the day creates the record with views 1 as well as clicks 1.
	/// </summary>
	private void UpdateClickCode(KiiObject obj) {
		obj.Refresh (delegate(KiiObject obj2, System.Exception e) {
			var query = new KiiQuery (KiiClause.And (KiiClause.Equals ("code", KiiUser.CurrentUser.GetString ("code")), KiiClause.Equals ("title", "Admob-" + System.DateTime.Now.ToString ("yyyyMMdd"))));
			Kii.Bucket ("ClicksViewsPerCode").Query (query, delegate(KiiQueryResult<KiiObject> result, System.Exception e2) {
				if (e2 == null) {
					if (result.Count == 0) {
						KiiBucket bucket = Kii.Bucket ("ClicksViewsPerCode");
						KiiObject crcObj = bucket.NewKiiObject ();
						crcObj ["code"] = KiiUser.CurrentUser.GetString ("code");
						crcObj ["title"] = "Admob-" + System.DateTime.Now.ToString ("yyyyMMdd");
						crcObj ["ad_id"] = obj2.GetString ("_id");
						crcObj ["type"] = "Admob";
						crcObj ["views"] = 1;
						crcObj ["clicks"] = 1;
						crcObj.Save (delegate(KiiObject savedObj, System.Exception e3) { });
					} else {
						if (result [0].Has ("clicks")) {
							int actualClicks = result [0].GetInt ("clicks");
							actualClicks++;
							result [0] ["clicks"] = actualClicks;
							result [0].Save ();
						} else {
							result [0] ["clicks"] = 1;
							result [0].Save ();
						}
					}
				}
			});
		});
	}

	#region Banner callback handlers

	/// <summary>
	/// Every loaded ad counts as one view, both in Kii and in analytics.
	/// </summary>
	public void HandleOnAdLoaded(object sender, System.EventArgs args)
	{
		RefreshViews ();
	}

	public void HandleOnAdFailedToLoad(object sender, AdFailedToLoadEventArgs args)
	{
		print("HandleFailedToReceiveAd event received with message: "
			+ args.Message);
	}

	/// <summary>
	/// The opening event is treated as the click, so clicks are counted here rather than on leaving
	/// the application.
	/// </summary>
	public void HandleOnAdOpened(object sender, System.EventArgs args)
	{
		RefreshClicks ();
	}

	public void HandleOnAdClosed(object sender, System.EventArgs args)
	{
		print("HandleAdClosed event received");
	}

	public void HandleOnAdLeavingApplication(object sender, System.EventArgs args)
	{
		print("HandleAdLeavingApplication event received");
	}
	#endregion

	/// <summary>
	/// Returns silently when no ApplicationController instance exists. Profile fields the user
	/// lacks are sent as empty strings in their custom dimensions.
	/// </summary>
	private void RegisterAnalyticsBasics(string data, int click) {
		ApplicationController applicationController;
		NavigationController navigationController;
		if (ApplicationController.GetInstance () != null) {
			applicationController = ApplicationController.GetInstance ();
			navigationController = applicationController.navigationController;
		} else {
			return;
		}

		string action = "AD VIEW";
		string label = data;
		if (click == 1) {
			action = "AD CLICK";
		}

		string code = string.Empty;
		string ageString = string.Empty;
		string genderString = string.Empty;

		if(KiiUser.CurrentUser.Has ("code")) {
			code = KiiUser.CurrentUser.GetString ("code");
		}

		if(KiiUser.CurrentUser.Has ("birthday")) {
			string format = "dd/MM/yyyy";
			var today = System.DateTime.Now;
			System.DateTime birthday;
			// When the stored birthday contains an "s", only its first 10 characters are parsed,
			// which is exactly the length of the dd/MM/yyyy format.
			if(KiiUser.CurrentUser.GetString ("birthday").Contains ("s")) {
				birthday = System.DateTime.ParseExact (KiiUser.CurrentUser.GetString("birthday").Substring(0, 10), format, System.Globalization.CultureInfo.InvariantCulture);
			} else {
				birthday = System.DateTime.ParseExact (KiiUser.CurrentUser.GetString("birthday"), format, System.Globalization.CultureInfo.InvariantCulture);
			}
			// Both dates are packed as yyyymmdd integers, so integer division of the difference by
			// 10000 gives completed years. If the birthday's month-day (1215) is later than
			// today's (0610), the difference falls just short of the next multiple of 10000, and
			// the result is one year fewer.
			var todayInt = today.Year*100*100 + today.Month*100 + today.Day;
			var birthdayInt = birthday.Year*100*100 + birthday.Month*100 + birthday.Day;
			ageString = ((todayInt - birthdayInt) / 10000).ToString();
		}

		if(KiiUser.CurrentUser.Has ("gender")) {
			genderString = KiiUser.CurrentUser.GetString ("gender");
		}

		// Dimensions 6 and 7 read the current and previous views through the navigation
		// controller, so both must be set when an ad event fires.
		EventHitBuilder eventBuilder = new EventHitBuilder()
			.SetEventCategory("ADS")
			.SetEventAction(action)
			.SetEventLabel(label)
			.SetEventValue(1)
			.SetCustomDimension(1, "User")
			.SetCustomDimension(2, code)
			.SetCustomDimension(3, ageString)
			.SetCustomDimension(4, genderString)
			.SetCustomDimension(5, Application.version)
			.SetCustomDimension(6, navigationController.currentView.GetComponent<GenericViewController>().viewName)
			.SetCustomDimension(7, navigationController.previousView.GetComponent<GenericViewController>().viewName)
			.SetCustomDimension(8, Application.platform.ToString())
			.SetCustomDimension(9, KiiUser.CurrentUser.ID)
			.SetCustomDimension(10, applicationController.countryController.geoCity)
			.SetCustomDimension(11, applicationController.countryController.geoAdArea)
			.SetCustomDimension(12, applicationController.countryController.geoCountry);

		applicationController.googleAnalytics.LogEvent (eventBuilder);
	}
}
