/*
 * Shows the customization store, where items are filtered by avatar gender, marked as owned from
 * the user's Purchases bucket and priced from a Config object in Kii Cloud. On enable with a
 * logged-in user, it shows the loading alert and starts a Purchases query. The result arrives
 * through KiiHelper.OnObjectRetrievedFromUserBucket in PurchasesRetrieved, which calls
 * CheckPrices, and CheckPrices hides the alert. Showing the view logs a Google Analytics screen
 * hit, and RegisterAnalyticsBasics logs a purchase event, both with the same twelve custom
 * dimensions built from the user's profile, navigation and location.
 */
using I2.Loc;
using KiiCorp.Cloud.Storage;
using System;
using UnityEngine;
using UnityEngine.UI;

public class StoreViewController : GenericViewController
{
	/// <summary>
	/// Each entry must carry an AvatarShopItemController, whose itemName is both the Purchases key
	/// and the Config price key.
	/// </summary>
	public GameObject[] items;
	public Toggle storeOption;
	public Toggle customizeOption;
	public Toggle maleToggle;
	public Toggle femaleToggle;

	void Awake()
	{
		this.Initialize();
		this.viewName = "STORE_VIEW";
		this.viewType = ViewTypes.CONTENT_PANEL;
	}

	void OnEnable()
	{
		// Subscribed here and removed in OnDisable, so the disabled view ignores results and
		// re-enabling never adds a second handler.
		KiiHelper.OnObjectRetrievedFromUserBucket += PurchasesRetrieved;
		this.applicationController.topMenuViewController.SetTitle(LocalizationManager.GetTranslation("customize"));
		this.storeOption.isOn = true;
		this.customizeOption.isOn = false;
		if (this.applicationController.userLogged)
		{
			RetrieveObjects();
		}
		// The initial filter follows the active avatar body: an active female body shows female
		// items, otherwise male items are shown.
		if (this.applicationController.userLogged)
		{
			ShowItems(this.applicationController.customizationController.femaleAvatarBody.gameObject.activeSelf);
			maleToggle.isOn = this.applicationController.customizationController.maleAvatarBody.gameObject.activeSelf;
			femaleToggle.isOn = this.applicationController.customizationController.femaleAvatarBody.gameObject.activeSelf;
		}
	}

	/// <summary>
	/// Items whose itemName contains "avatar" keep their active state. The others are shown only
	/// when their female flag matches the argument, so ShowItems(true) hides items whose female
	/// flag is false.
	/// </summary>
	void ShowItems(bool female)
	{
		foreach (GameObject item in items)
		{
			if (item.GetComponent<AvatarShopItemController>().itemName.Contains("avatar"))
			{
				//skip this if genderless purchase
			}
			else
				if (item.GetComponent<AvatarShopItemController>().female)
			{
				item.SetActive(female);
			}
			else
			{
				item.SetActive(!female);
			}
		}
	}

	public void ShowMaleItems()
	{
		ShowItems(false);
	}

	public void ShowFemaleItems()
	{
		ShowItems(true);
	}

	void OnDisable()
	{
		KiiHelper.OnObjectRetrievedFromUserBucket -= PurchasesRetrieved;
	}

	/// <summary>
	/// Only starts the query; the loading alert stays up until CheckPrices hides it.
	/// </summary>
	public void RetrieveObjects()
	{
		//Retrieve bucket to check if item purchased
		this.applicationController.alertViewController.SetDescription(LocalizationManager.GetTranslation("loading"));
		this.applicationController.alertViewController.Show();
		KiiHelper.RetrieveObjectsFromUserBucket("Purchases");
	}

	/// <summary>
	/// An item becomes owned when any returned object holds its itemName as true; owned is only set
	/// to true here, so a previously owned item stays owned.
	/// </summary>
	private void PurchasesRetrieved(KiiQueryResult<KiiObject> result)
	{
		foreach (KiiObject item in result)
		{
			Debug.Log("result");
			foreach (GameObject purchase in items)
			{
				if (item.Has(purchase.GetComponent<AvatarShopItemController>().itemName))
				{
					if (item.GetBoolean(purchase.GetComponent<AvatarShopItemController>().itemName))
					{
						purchase.GetComponent<AvatarShopItemController>().owned = true;
					}
				}
			}
		}
		// Owned items lose their price text and get a disabled button; unowned items keep an
		// active button.
		foreach (GameObject purchase in items)
		{
			if (purchase.GetComponent<AvatarShopItemController>().owned == true)
			{
				purchase.GetComponent<AvatarShopItemController>().buttonText.text = LocalizationManager.GetTranslation("buy");
				purchase.GetComponent<AvatarShopItemController>().priceLabel.text = string.Empty;
				purchase.GetComponent<AvatarShopItemController>().button.interactable = false;
			}
			else
			{
				purchase.GetComponent<AvatarShopItemController>().buttonText.text = LocalizationManager.GetTranslation("buy");
			}
		}
		CheckPrices();
	}

	/// <summary>
	/// Unowned items whose itemName is a Config key get that integer as price, shown with a
	/// trailing p (25 becomes "25p"); other items keep their price and label. The alert is hidden
	/// whether the refresh fails or succeeds.
	/// </summary>
	private void CheckPrices()
	{
		Debug.Log("Checking prices");
		KiiObject configBucket = Kii.Bucket("Config").NewKiiObject("7b72b200-58d6-11e8-abe0-0258171566e9");
		configBucket.Refresh((KiiObject refreshedObj, Exception e) =>
		{
			// Refresh:
			if (e != null)
			{
				// Refresh failed.
				applicationController.alertViewController.Hide();
				return;
			}
			foreach (GameObject item in items)
			{
				Debug.Log(item.name);
				if (refreshedObj.Has(item.GetComponent<AvatarShopItemController>().itemName))
				{
					if (item.GetComponent<AvatarShopItemController>().owned == false)
					{
						item.GetComponent<AvatarShopItemController>().price = refreshedObj.GetInt(item.GetComponent<AvatarShopItemController>().itemName);
						item.GetComponent<AvatarShopItemController>().priceLabel.text = item.GetComponent<AvatarShopItemController>().price.ToString() + "p";
					}
				}
			}
			applicationController.alertViewController.Hide();
		});
	}

	/// <summary>
	/// Profile values for the hit stay empty when the user lacks the field.
	/// </summary>
	public override void Show(bool value = true, string previousScreenPath = "")
	{
		base.Show(value, "");
		if (value)
		{
			string registeredID = string.Empty;
			string age = string.Empty;
			string gender = string.Empty;

			if (KiiUser.CurrentUser.Has("code"))
			{
				registeredID = KiiUser.CurrentUser.GetString("code");
			}
			if (KiiUser.CurrentUser.Has("birthday"))
			{
				string format = "dd/MM/yyyy";
				DateTime today = DateTime.Now;
				DateTime birthday;
				// A birthday containing "s" is cut to its first 10 characters; either way the text
				// must match dd/MM/yyyy exactly, or ParseExact throws FormatException.
				if (KiiUser.CurrentUser.GetString("birthday").Contains("s"))
				{
					birthday = DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday").Substring(0, 10), format, System.Globalization.CultureInfo.InvariantCulture);
				}
				else
				{
					birthday = DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday"), format, System.Globalization.CultureInfo.InvariantCulture);
				}
				//To avoid a rollover, each date is written in the form of an integer in the format yyyymmdd
				int now = (today.Year * 100 + today.Month) * 100 + today.Day;
				int when = (birthday.Year * 100 + birthday.Month) * 100 + birthday.Day;
				// Dividing the yyyymmdd difference by 10000 gives whole years, one less before
				// this year's birthday: 30 years apart, with now ending 0301 and birth ending
				// 0415, gives (300000 + 301 - 415) / 10000 = 29.
				age = ((now - when) / 10000).ToString();
			}
			if (KiiUser.CurrentUser.Has("gender"))
			{
				gender = KiiUser.CurrentUser.GetString("gender");

			}
			// Dimensions 6 and 7 are the current and previous view names, and 9 is the Kii user
			// ID.
			this.applicationController.googleAnalytics.LogScreen(
					new AppViewHitBuilder()
					.SetScreenName(this.viewName)
					.SetCustomDimension(1, "User")
					.SetCustomDimension(2, registeredID)
					.SetCustomDimension(3, age)
					.SetCustomDimension(4, gender)
					.SetCustomDimension(5, Application.version)
					.SetCustomDimension(6, this.navigationController.currentView.GetComponent<GenericViewController>().viewName)
					 .SetCustomDimension(7, this.navigationController.previousView.GetComponent<GenericViewController>().viewName)
					 .SetCustomDimension(8, Application.platform.ToString())
					 .SetCustomDimension(9, KiiUser.CurrentUser.ID.ToString()) //userID
					 .SetCustomDimension(10, this.applicationController.countryController.geoCity)
					 .SetCustomDimension(11, this.applicationController.countryController.geoAdArea)
					 .SetCustomDimension(12, this.applicationController.countryController.geoCountry)
			);
		}
		else
		{
			this.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Logs one CUSTOMIZATION event with value 1 and data as label, reaching the controller through
	/// GetInstance; it does nothing when no instance exists.
	/// </summary>
	public void RegisterAnalyticsBasics(string data)
	{
		ApplicationController appController;
		NavigationController navController;
		if (ApplicationController.GetInstance() != null)
		{
			appController = ApplicationController.GetInstance();
			navController = appController.navigationController;

		}
		else
		{
			return;
		}
		//purchase item sell packages / by item 

		string eventAction = "BUY CUSTOMIZATION";
		string eventLabel = data; //item bought
		string registeredID = string.Empty;
		string age = string.Empty;
		string gender = string.Empty;

		if (KiiUser.CurrentUser.Has("code"))
		{
			registeredID = KiiUser.CurrentUser.GetString("code");
		}
		if (KiiUser.CurrentUser.Has("birthday"))
		{
			string format = "dd/MM/yyyy";
			DateTime today = DateTime.Now;
			DateTime birthday;
			if (KiiUser.CurrentUser.GetString("birthday").Contains("s"))
			{
				birthday = DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday").Substring(0, 10), format, System.Globalization.CultureInfo.InvariantCulture);
			}
			else
			{
				birthday = DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday"), format, System.Globalization.CultureInfo.InvariantCulture);
			}
			//To avoid a rollover, each date is written in the form of an integer in the format yyyymmdd
			int now = (today.Year * 100 + today.Month) * 100 + today.Day;
			int when = (birthday.Year * 100 + birthday.Month) * 100 + birthday.Day;
			age = ((now - when) / 10000).ToString();
		}
		if (KiiUser.CurrentUser.Has("gender"))
		{
			gender = KiiUser.CurrentUser.GetString("gender");
		}
		appController.googleAnalytics.LogEvent(
					new EventHitBuilder()
					.SetEventCategory("CUSTOMIZATION")
					.SetEventAction(eventAction)
					.SetEventLabel(eventLabel)
					.SetEventValue(1)
					.SetCustomDimension(1, "User")
					.SetCustomDimension(2, registeredID)
					.SetCustomDimension(3, age)
					.SetCustomDimension(4, gender)
					.SetCustomDimension(5, Application.version)
					.SetCustomDimension(6, navController.currentView.GetComponent<GenericViewController>().viewName)
					 .SetCustomDimension(7, navController.previousView.GetComponent<GenericViewController>().viewName)
					 .SetCustomDimension(8, Application.platform.ToString())
					 .SetCustomDimension(9, KiiUser.CurrentUser.ID.ToString())
					 .SetCustomDimension(10, appController.countryController.geoCity)
					 .SetCustomDimension(11, appController.countryController.geoAdArea)
					 .SetCustomDimension(12, appController.countryController.geoCountry)
			);
	}
}
