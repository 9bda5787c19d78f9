/*
 * Lists avatar prices from the shop object held by applicationController, lets them be edited, and
 * saves them back to a Config object in Kii Cloud. Each gender has its own prefab, parent, row
 * list and counter. When a user is logged in, rows are built on enable by reading keys
 * female_avatar_N and male_avatar_N from N = 1 upward until a key is missing. A save refreshes the
 * Config object, writes that gender's rows into it and saves it. On success it replaces the shop
 * object and removes those rows.
 */
using KiiCorp.Cloud.Storage;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ShopItemPriceController : GenericViewController
{
	public GameObject femPanel;
	public Transform femPanelParent;
	public GameObject malePanel;
	public Transform malePanelParent;
	public Button adFem;
	public Button adMale;
	public Button saveFem;
	public Button saveMale;
	private List<GameObject> femComponents = new List<GameObject>();
	private List<GameObject> maleComponents = new List<GameObject>();

	/// <summary>
	/// femItem and maleItem hold the index for the next row's key. After rows are built it is the
	/// first missing index, so added rows get fresh keys. It is reset to 1 only in OnEnable.
	/// </summary>
	private int femItem;
	private int maleItem;

	private KiiObject shop;

	void Awake()
	{
		this.Initialize();
		this.viewName = "SHOP_VIEW";
		this.viewType = ViewTypes.CONTENT_SEQUENCE;
	}

	void OnEnable()
	{
		shop = applicationController.shop;
		femItem = 1;
		maleItem = 1;
		if (this.applicationController.userLogged)
		{
			SetView();
		}
	}

	/// <summary>
	/// Destroys any leftover rows and rebuilds both lists from the current shop object.
	/// </summary>
	private void SetView()
	{
		foreach (GameObject component in femComponents)
		{
			Destroy(component);
		}
		femComponents.Clear();
		foreach (GameObject component in maleComponents)
		{
			Destroy(component);
		}
		maleComponents.Clear();
		CreateFemaleComponents(shop);
		CreateMaleComponents(shop);
	}

	void CreateFemaleComponents(KiiObject shop)
	{	
		Debug.Log("female_avatar_" + femItem);
		// Stops at the first gap: with keys female_avatar_1, _2 and _4, only two rows are built
		// and femItem ends at 3.
		while (shop.Has("female_avatar_" + femItem))
		{
			GameObject femCop = Instantiate(femPanel, femPanelParent);
			femCop.SetActive(true);
			femCop.GetComponent<ItemPrizeController>().avatartitle.text = "female_avatar_" + femItem;
			femCop.GetComponent<ItemPrizeController>().price.text = shop.GetString("female_avatar_" + femItem);
			femComponents.Add(femCop);
			femItem++;
		}	
	}

	void CreateMaleComponents(KiiObject shop)
	{
		Debug.Log("male_avatar_" + maleItem);
		while (shop.Has("male_avatar_" + maleItem))
		{
			GameObject maleCop = Instantiate(malePanel, malePanelParent);
			maleCop.SetActive(true);
			maleCop.GetComponent<ItemPrizeController>().avatartitle.text = "male_avatar_" + maleItem;
			maleCop.GetComponent<ItemPrizeController>().price.text = shop.GetString("male_avatar_" + maleItem);
			maleComponents.Add(maleCop);
			maleItem++;
		}		
	}

	public override void Show(bool value = true, string previousScreenPath = "")
	{
		base.Show(value, "");
		if (value)
		{
		}
		else
		{
			// Deactivating the object runs OnDisable, which destroys all rows; they are rebuilt on
			// the next enable.
			this.gameObject.SetActive(false);
		}
	}

	void OnDisable()
	{
		foreach (GameObject component in femComponents)
		{
			Destroy(component);
		}
		femComponents.Clear();
		foreach (GameObject component in maleComponents)
		{
			Destroy(component);
		}
		maleComponents.Clear();
	}

	/// <summary>
	/// Appends an unsaved row titled with the next index and a price of 0p; it reaches the server
	/// only through SaveFemAvatars.
	/// </summary>
	public void addNewItemtoFemScroll()
	{
		GameObject femCop = Instantiate(femPanel, femPanelParent);
		femCop.SetActive(true);
		femCop.GetComponent<ItemPrizeController>().avatartitle.text = "female_avatar_" + femItem;
		femCop.GetComponent<ItemPrizeController>().price.text = "0p";
		femComponents.Add(femCop);
		femItem++;
	}

	public void addNewItemtoMaleScroll()
	{
		GameObject maleCop = Instantiate(malePanel, malePanelParent);
		maleCop.SetActive(true);
		maleCop.GetComponent<ItemPrizeController>().avatartitle.text = "male_avatar_" + maleItem;
		maleCop.GetComponent<ItemPrizeController>().price.text = "0p";
		maleComponents.Add(maleCop);
		maleItem++;
	}

	public void SaveFemAvatars()
	{
		// Refreshes a fixed object in the Config bucket first, so the saved object holds the
		// server's current keys with only the row keys overwritten.
		KiiObject configBucket = Kii.Bucket("Config").NewKiiObject("7b72b200-58d6-11e8-abe0-0258171566e9");
		configBucket.Refresh((KiiObject refreshObject, Exception e) =>
		{
			// Refresh:
			if (e != null)
			{
				// Refresh failed.
				return;
			}
			// The alert is shown only after a successful refresh; both outcomes of the save
			// callback hide it again.
			applicationController.alertViewController.SetDescription("Saving Fem avatars");
			applicationController.alertViewController.Show();
			foreach (GameObject femCop in femComponents)
			{
				string key = femCop.GetComponent<ItemPrizeController>().avatartitle.text;
				// Strips trailing p before parsing, so "0p" gives 0 and "15p" gives 15; a price
				// text that is not a whole number throws FormatException inside the callback.
				int value = int.Parse(femCop.GetComponent<ItemPrizeController>().price.text.TrimEnd('p'));
				refreshObject[key] = value;
			}
			refreshObject.Save(false, (updateObj, e2) =>
			{
				// Handle a response from the server.
				if (e2 != null)
				{
					// The rows stay, with their edits, for another save.
					applicationController.alertViewController.Hide();
					return;
				}
				else
				{
					// Replacing applicationController.shop makes the next OnEnable build rows from
					// the saved values.
					applicationController.shop = updateObj;
				}
				// Rows are removed once the save succeeded.
				FemSaved();
			});
		});
	}

	/// <summary>
	/// Follows the same flow as SaveFemAvatars but writes only the male rows' keys.
	/// </summary>
	public void SaveMaleAvatars()
	{
		KiiObject configBucket = Kii.Bucket("Config").NewKiiObject("7b72b200-58d6-11e8-abe0-0258171566e9");
		configBucket.Refresh((KiiObject refreshObject, Exception e) =>
		{
			// Refresh:
			if (e != null)
			{
				// Refresh failed.
				return;
			}
			applicationController.alertViewController.SetDescription("Saving Male avatars");
			applicationController.alertViewController.Show();
			foreach (GameObject maleCop in maleComponents)
			{
				string key = maleCop.GetComponent<ItemPrizeController>().avatartitle.text;
				int value = int.Parse(maleCop.GetComponent<ItemPrizeController>().price.text.TrimEnd('p'));
					refreshObject[key] = value;
			}
			refreshObject.Save(false, (updateObj, e2) =>
			{
				// Handle a response from the server.
				if (e2 != null)
				{
					applicationController.alertViewController.Hide();
					return;
				}
				else
				{
					applicationController.shop = updateObj;
				}
				MaleSaved();
			});
		});
	}

	/// <summary>
	/// Runs only after a successful save; femItem keeps its value until the next OnEnable.
	/// </summary>
	private void FemSaved()
	{
		foreach (GameObject femCop in femComponents)
		{
			Destroy(femCop);
		}
		femComponents.Clear();
		applicationController.alertViewController.Hide();
	} 

	private void MaleSaved()
	{
		foreach (GameObject maleCop in maleComponents)
		{
			Destroy(maleCop);
		}
		maleComponents.Clear();
		applicationController.alertViewController.Hide();
	}

}
