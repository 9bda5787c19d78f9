/*
 * Lets a shop item either equip an avatar the user owns or buy one with points. Equipping replaces
 * the current avatar under world3D, stores the "Male" preference and the current_avatar field,
 * then returns home. Buying runs as a chain of one-shot handlers: OnClick lowers base_points,
 * CustomFieldsChanged records the purchase object, and ObjectPurchased logs analytics and
 * refreshes the store. Each handler unsubscribes itself so one click starts the chain once.
 */
using I2.Loc;
using KiiCorp.Cloud.Storage;
using UnityEngine;
using UnityEngine.UI;

public class AvatarShopItemController : MonoBehaviour
{
    public GameObject avatar;
    public string itemName;
    public bool owned;
	public bool female;
    public int price;
    public Text priceLabel;
    public Text buttonText;
    public Button button;

    public void OnClick()
    {
        if (owned)
        {
            // Destroying the old avatar first keeps a single avatar instance under world3D.
            Destroy(ApplicationController.GetInstance().currentAvatar);
            ApplicationController.GetInstance().currentAvatar = Instantiate(avatar,
                ApplicationController.GetInstance().world3D.transform);
			// "Male" is stored as 0 for female items and 1 for every other item.
			if(female)
				PlayerPrefs.SetInt ("Male", 0);
			else
				PlayerPrefs.SetInt ("Male", 1);
			KiiHelper.CustomFields (new string[]{ "current_avatar" }, new object[]{ itemName });
            ApplicationController.GetInstance().navigationController.GoTo("HOME_VIEW");
        }
        else
        {
            // An equal price is allowed; with price 50 and 50 points the purchase goes ahead and
            // newPoints becomes 0.
            if (price > KiiUser.CurrentUser.GetInt("base_points"))
            {
                ApplicationController.GetInstance().alertViewController.SetDescription(LocalizationManager.GetTranslation("dont_have_enough_points"));
                ApplicationController.GetInstance().alertViewController.SetButton1(LocalizationManager.GetTranslation("ok"),
                    () => { ApplicationController.GetInstance().alertViewController.Hide(); });
                ApplicationController.GetInstance().alertViewController.Show();
                return;
            }

            ApplicationController.GetInstance().alertViewController.SetDescription(LocalizationManager.GetTranslation("loading"));
            ApplicationController.GetInstance().alertViewController.Show();

            var newPoints = KiiUser.CurrentUser.GetInt("base_points") - price;
            // The handler is subscribed before the write so the change notification reaches it.
            KiiHelper.OnCustomFieldsChanged += CustomFieldsChanged;
            KiiHelper.CustomFields(new string[]{"base_points"}, new object[]{newPoints});
        }
    }

    void CustomFieldsChanged(KiiUser user)
    {
        KiiHelper.CreateObjectInUserBucket("Purchases",  new[] {itemName}, new object[] {true});
        priceLabel.text = string.Empty;
        // Unsubscribing stops later field updates from recording the purchase again.
        KiiHelper.OnCustomFieldsChanged -= CustomFieldsChanged;
        KiiHelper.OnObjectCreatedInUserBucket += ObjectPurchased;
    }

    void ObjectPurchased(KiiObject obj)
    {
        if (ApplicationController.GetInstance() != null)
        {
            ApplicationController.GetInstance().store.RegisterAnalyticsBasics(itemName);
        }

        GameObject.Find("StorePanel").GetComponent<StoreViewController>().RetrieveObjects();
        KiiHelper.OnObjectCreatedInUserBucket -= ObjectPurchased;
    }
}
