/*
 * Drives the avatar customization screen: each button handler forwards to the shared
 * AvatarCustomizationController and, for most changes, logs a CUSTOMIZATION analytics event with
 * the user's profile dimensions. Enabling the view resets the toggles, sets the localized title,
 * highlights the gender button matching whichever avatar body is active, and points the main
 * camera at cameraPosition. Disabling it saves the customization once the avatar is initialized.
 * Show logs a screen hit built from the current Kii user's code, age and gender, and CheckButtons
 * enables or disables the clothing arrows from the owned counts of the avatar's current gender.
 */
using UnityEngine;
using System;
using System.Collections;
using UnityEngine.UI;
using KiiCorp.Cloud.Storage;
using I2.Loc;

public class CustomizeViewController : GenericViewController {

	public GameObject 		world3D;
	public Transform 		cameraPosition;

	public Text 			genderText;

	public Toggle			storeOption;
	public Toggle			customizeOption;

	public Button 			maleButton;
	public Button 			femaleButton;

	/// <summary>
	/// CheckButtons reads each clothing array only at indexes 0 and 1 and switches both together,
	/// so each array needs at least two buttons.
	/// </summary>
	public Button[] 		jacketButtons;
	public Button[] 		shirtButtons;
	public Button[] 		pantButtons;
	public Button[] 		shoeButtons;

	/// <summary>
	/// Tint applied to the Image of the selected gender button; inactiveColor goes on the other
	/// one.
	/// </summary>
	public Color			activeColor;
	public Color			inactiveColor;

	/// <summary>
	/// All avatar state lives here; this view only forwards calls to it and reads its gender flag,
	/// body objects and owned counts.
	/// </summary>
	public AvatarCustomizationController customizationController;

	void Awake () {

		// Initialize is called before viewName and viewType are set here, so it sees their earlier
		// values.
		Initialize();
		viewName = "CUSTOMIZE_VIEW";
		viewType = ViewTypes.CONTENT_PANEL;

	}

	/// <summary>
	/// Runs on every activation, so the toggles always return to the customize option and the title
	/// is localized again.
	/// </summary>
	void OnEnable(){
		customizeOption.isOn = true;
		storeOption.isOn = false;

		applicationController.topMenuViewController.SetTitle (LocalizationManager.GetTranslation ("customize"));
		// The coroutine finishes half a second later, and only then sets ignoreClicks to true.
		StartCoroutine(WaitForIgnoreClicks());
		genderText.text = LocalizationManager.GetTranslation ("male_gender") + "/" + LocalizationManager.GetTranslation ("female_gender");

		// Without a logged user the gender buttons keep their previous tints, CheckAvailable is
		// not called and the camera is not retargeted.
		if (applicationController.userLogged) {
			// The highlight follows whichever body GameObject is active, not the value stored in
			// PlayerPrefs.
			if (customizationController.femaleAvatarBody.gameObject.activeSelf) {
				femaleButton.GetComponent<Image> ().color = activeColor;
				maleButton.GetComponent<Image> ().color = inactiveColor;
			} else {
				femaleButton.GetComponent<Image> ().color = inactiveColor;
				maleButton.GetComponent<Image> ().color = activeColor;
			}
			customizationController.CheckAvailable ();
			Camera.main.GetComponent<MainCameraController> ().SetTarget (cameraPosition);
		}
	}

	void OnDisable(){
		// No save happens until the application reports the avatar as initialized.
		if (applicationController.avatarInitialized) {
			customizationController.SaveCustomization ();
		}
	}

	/// <summary>
	/// If the GameObject is deactivated within the 0.5 seconds, Unity stops this coroutine and
	/// ignoreClicks is never set.
	/// </summary>
	private IEnumerator WaitForIgnoreClicks(){
		yield return new WaitForSeconds(0.5f);
		applicationController.ignoreClicks = true;
	}


	public override void Show (bool value = true, string previousScreenPath = ""){
		// The base Show always receives an empty previousScreenPath, whatever the caller passed.
		base.Show(value,string.Empty);
		
		if (value) {
			string code = string.Empty;
			string age = string.Empty;
			string gender = string.Empty;
			// Each profile field stays an empty string when the Kii user lacks that key, and the
			// empty value is still sent as its dimension.
			if(KiiUser.CurrentUser.Has("code")){
				code = KiiUser.CurrentUser.GetString("code");
			}
			if(KiiUser.CurrentUser.Has("birthday")){
				string format = "dd/MM/yyyy";
				DateTime hoy = DateTime.Now;
				DateTime birthdayDate;
				
				// When the stored birthday contains an s, only its first 10 characters (the length
				// of the dd/MM/yyyy pattern) are parsed. Otherwise the whole string must match the
				// pattern exactly, or ParseExact throws a FormatException.
				if(KiiUser.CurrentUser.GetString("birthday").Contains("s")){
					birthdayDate = DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday").Substring(0,10),format, System.Globalization.CultureInfo.InvariantCulture);
				}
				
				else{
					birthdayDate = DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday"),format, System.Globalization.CultureInfo.InvariantCulture);
				}
				
				
				// Both dates are packed as YYYYMMDD integers, so dividing the difference by 10000
				// gives whole years. A birthday not yet reached this year takes one year off: a
				// month-day of 0314 today against 0315 at birth, twenty years apart, gives 199999
				// / 10000 = 19.
				int iAge =(hoy.Year*100+hoy.Month)*100+hoy.Day;
				int iBirthdayDate =(birthdayDate.Year*100+birthdayDate.Month)*100+birthdayDate.Day;
				age = ((iAge - iBirthdayDate)/10000).ToString();
				
			}
			if(KiiUser.CurrentUser.Has("gender")){
				gender = KiiUser.CurrentUser.GetString("gender");
			}
			
			// These are the same twelve dimensions RegisterAnalyticsBasics sends with events; 6
			// and 7 read viewName from the navigation controller's current and previous views.
			applicationController.googleAnalytics.LogScreen(new AppViewHitBuilder ()
			                                                .SetScreenName (viewName)
			                                                .SetCustomDimension (1, "User")
			                                                .SetCustomDimension (2, code)
			                                                .SetCustomDimension (3, age)
			                                                .SetCustomDimension (4, gender)
			                                                .SetCustomDimension (5, UnityEngine.Application.version)
			                                                .SetCustomDimension (6, navigationController.currentView.GetComponent<GenericViewController> ().viewName )
			                                                .SetCustomDimension (7, navigationController.previousView.GetComponent<GenericViewController> ().viewName )
			                                                .SetCustomDimension (8, UnityEngine.Application.platform.ToString())
			                                                .SetCustomDimension (9, KiiUser.CurrentUser.ID)
			                                                .SetCustomDimension (10, applicationController.countryController.geoCity)
			                                                .SetCustomDimension (11, applicationController.countryController.geoAdArea)
			                                                .SetCustomDimension (12, applicationController.countryController.geoCountry)
			                                                );
		}
		else{
			// Hiding deactivates the GameObject after the base Show, which also triggers OnDisable
			// and its save.
			gameObject.SetActive(false ) ;
		}
		
	}

	/// <summary>
	/// For the avatar's current gender, each clothing category's two arrow buttons are enabled only
	/// when more than one item is owned. For example, with femaleShirtOwned at 1, both shirt arrows
	/// become non-interactable. Hair and skin buttons are not touched here.
	/// </summary>
	public void CheckButtons(){

		if (!customizationController.genderIsMale) {
			if (customizationController.femaleJacketOwned <= 1) {
				jacketButtons [0].GetComponent<Button> ().interactable = false;
				jacketButtons [1].GetComponent<Button> ().interactable = false;
			} else {
				jacketButtons [0].GetComponent<Button> ().interactable = true;
				jacketButtons [1].GetComponent<Button> ().interactable = true;
			}

			if (customizationController.femaleShirtOwned <= 1) {
				shirtButtons [0].GetComponent<Button> ().interactable = false;
				shirtButtons [1].GetComponent<Button> ().interactable = false;
			} else {
				shirtButtons [0].GetComponent<Button> ().interactable = true;
				shirtButtons [1].GetComponent<Button> ().interactable = true;
			}

			if (customizationController.femalePantsOwned <= 1) {
				pantButtons [0].GetComponent<Button> ().interactable = false;
				pantButtons [1].GetComponent<Button> ().interactable = false;
			} else {
				pantButtons [0].GetComponent<Button> ().interactable = true;
				pantButtons [1].GetComponent<Button> ().interactable = true;
			}

			if (customizationController.femaleShoesOwned <= 1) {
				shoeButtons [0].GetComponent<Button> ().interactable = false;
				shoeButtons [1].GetComponent<Button> ().interactable = false;
			} else {
				shoeButtons [0].GetComponent<Button> ().interactable = true;
				shoeButtons [1].GetComponent<Button> ().interactable = true;
			}

		} else {
			if (customizationController.maleJacketOwned <= 1) {
				jacketButtons [0].GetComponent<Button> ().interactable = false;
				jacketButtons [1].GetComponent<Button> ().interactable = false;
			} else {
				jacketButtons [0].GetComponent<Button> ().interactable = true;
				jacketButtons [1].GetComponent<Button> ().interactable = true;
			}

			if (customizationController.maleShirtOwned <= 1) {
				shirtButtons [0].GetComponent<Button> ().interactable = false;
				shirtButtons [1].GetComponent<Button> ().interactable = false;
			} else {
				shirtButtons [0].GetComponent<Button> ().interactable = true;
				shirtButtons [1].GetComponent<Button> ().interactable = true;
			}

			if (customizationController.malePantsOwned <= 1) {
				pantButtons [0].GetComponent<Button> ().interactable = false;
				pantButtons [1].GetComponent<Button> ().interactable = false;
			} else {
				pantButtons [0].GetComponent<Button> ().interactable = true;
				pantButtons [1].GetComponent<Button> ().interactable = true;
			}

			if (customizationController.maleShoesOwned <= 1) {
				shoeButtons [0].GetComponent<Button> ().interactable = false;
				shoeButtons [1].GetComponent<Button> ().interactable = false;
			} else {
				shoeButtons [0].GetComponent<Button> ().interactable = true;
				shoeButtons [1].GetComponent<Button> ().interactable = true;
			}
		}
	}

	/// <summary>
	/// Both hair directions log the same CHANGE HAIR label, and every Change/ChangePrev pair below
	/// likewise shares one label.
	/// </summary>
	public void ChangeHair(){
		customizationController.ChangeHair ();
		RegisterAnalyticsBasics("CHANGE HAIR");
	}

	public void ChangePrevHair(){
		customizationController.ChangePrevHair ();
		RegisterAnalyticsBasics("CHANGE HAIR");
	}

	public void ChangeJacket(){
		customizationController.ChangeJacket ();
		RegisterAnalyticsBasics("CHANGE JACKET");
	}

	public void ChangePrevJacket(){
		customizationController.ChangePrevJacket ();
		RegisterAnalyticsBasics("CHANGE JACKET");
	}

	/// <summary>
	/// Taking off a garment is forwarded without logging an analytics event, as are the other
	/// TakeOff handlers and ChangeAvatarGender.
	/// </summary>
	public void TakeOffJacket(){
		customizationController.TakeOffJacket ();
	}

	public void ChangeShirt(){
		customizationController.ChangeShirt ();
		RegisterAnalyticsBasics("CHANGE SHIRT");
	}

	public void ChangePrevShirt(){
		customizationController.ChangePrevShirt ();
		RegisterAnalyticsBasics("CHANGE SHIRT");
	}

	public void TakeOffShirt(){
		customizationController.TakeOffShirt ();
	}

	public void ChangePants(){
		customizationController.ChangePants ();
		RegisterAnalyticsBasics("CHANGE PANTS");
	}

	public void ChangePrevPants(){
		customizationController.ChangePrevPants ();
		RegisterAnalyticsBasics("CHANGE PANTS");
	}

	public void TakeOffPants(){
		customizationController.TakeOffPants ();
	}

	public void ChangeShoes(){
		customizationController.ChangeShoes ();
		RegisterAnalyticsBasics("CHANGE SHOES");
	}

	public void ChangePrevShoes(){
		customizationController.ChangePrevShoes ();
		RegisterAnalyticsBasics("CHANGE SHOES");
	}

	public void TakeOffShoes(){
		customizationController.TakeOffShoes ();
	}

	public void ChangeAvatarGender(){
		customizationController.ChangeAvatarGender ();
	}

	public void SetMaleAvatar(){
		// Stores 1 under the PlayerPrefs key Male (SetFemaleAvatar stores 0), retints both
		// buttons, then has the customization controller switch the avatar.
		PlayerPrefs.SetInt ("Male", 1);
		femaleButton.GetComponent<Image> ().color = inactiveColor;
		maleButton.GetComponent<Image> ().color = activeColor;
		customizationController.SetMaleAvatar ();
		RegisterAnalyticsBasics("SET MALE AVATAR");
	}

	public void SetFemaleAvatar(){
		PlayerPrefs.SetInt ("Male", 0);
		femaleButton.GetComponent<Image> ().color = activeColor;
		maleButton.GetComponent<Image> ().color = inactiveColor;
		customizationController.SetFemaleAvatar ();
		RegisterAnalyticsBasics("SET FEMALE AVATAR");
	}

	public void GoToStore(){
		navigationController.GoTo ("STORE_VIEW");
	}

	/// <summary>
	/// The index is passed on unchecked; its valid range is whatever the customization controller
	/// accepts.
	/// </summary>
	public void SetSkinColor(int index){
		customizationController.SetSkinColor (index);
		RegisterAnalyticsBasics ("CHANGE SKIN COLOR");
	}

	/// <summary>
	/// Logs one CUSTOMIZATION / CHANGE CUSTOMIZATION event with the given label and a value of 1,
	/// plus the same twelve custom dimensions as Show.
	/// </summary>
	private void RegisterAnalyticsBasics(string data){
		// These locals shadow the inherited fields of the same names, so this method works from
		// the ApplicationController singleton and returns without logging when there is none.
		ApplicationController applicationController;
		NavigationController navigationController;
		if(ApplicationController.GetInstance() != null){
			applicationController = ApplicationController.GetInstance ();
			navigationController = applicationController.navigationController;
		}
		else{
			return;
		}
		
		string eventCategory = "CUSTOMIZATION";
		string eventAction = "CHANGE CUSTOMIZATION";
		string eventLabel = data;
		long eventValue = 1;
		
		string code = string.Empty;
		string age = string.Empty;
		string gender = string.Empty;
		if(KiiUser.CurrentUser.Has("code")){
			code = KiiUser.CurrentUser.GetString("code");
		}
		// Uses the same birthday parsing and YYYYMMDD age arithmetic as Show, with the same
		// FormatException when the stored value does not fit dd/MM/yyyy.
		if(KiiUser.CurrentUser.Has("birthday")){
			string format = "dd/MM/yyyy";
			DateTime hoy = DateTime.Now;
			DateTime birthdayDate;
			
			if(KiiUser.CurrentUser.GetString("birthday").Contains("s")){
				birthdayDate = DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday").Substring(0,10),format, System.Globalization.CultureInfo.InvariantCulture);
			}
			
			else{
				birthdayDate = DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday"),format, System.Globalization.CultureInfo.InvariantCulture);
			}
			
			
			int iAge =(hoy.Year*100+hoy.Month)*100+hoy.Day;
			int iBirthdayDate =(birthdayDate.Year*100+birthdayDate.Month)*100+birthdayDate.Day;
			age = ((iAge - iBirthdayDate)/10000).ToString();
			
		}
		if(KiiUser.CurrentUser.Has("gender")){
			gender = KiiUser.CurrentUser.GetString("gender");
		}
		
		applicationController.googleAnalytics.LogEvent (new EventHitBuilder ()
		                                                .SetEventCategory (eventCategory)
		                                                .SetEventAction (eventAction)
		                                                .SetEventLabel (eventLabel)
		                                                .SetEventValue (eventValue)
		                                                .SetCustomDimension (1, "User")
		                                                .SetCustomDimension (2, code)
		                                                .SetCustomDimension (3, age)
		                                                .SetCustomDimension (4, gender)
		                                                .SetCustomDimension (5, UnityEngine.Application.version)
		                                                .SetCustomDimension (6, navigationController.currentView.GetComponent<GenericViewController> ().viewName )
		                                                .SetCustomDimension (7, navigationController.previousView.GetComponent<GenericViewController> ().viewName )
		                                                .SetCustomDimension (8, UnityEngine.Application.platform.ToString())
		                                                .SetCustomDimension (9, KiiUser.CurrentUser.ID)
		                                                .SetCustomDimension (10, applicationController.countryController.geoCity)
		                                                .SetCustomDimension (11, applicationController.countryController.geoAdArea)
		                                                .SetCustomDimension (12, applicationController.countryController.geoCountry)
		                                                );
	}

}
