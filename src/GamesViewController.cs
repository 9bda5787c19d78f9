/*
 * Switches the games screen among its record, individual, regional and group panels, remembering
 * the last one in currentPanel so that every enable restores it. Enabling also sets the localized
 * title and refreshes the banner views. ForceRecordPanel can preset the record panel for the next
 * enable. Show logs the same screen hit with user profile dimensions as the other views, and
 * hiding deactivates the GameObject.
 */
using UnityEngine;
using System;
using KiiCorp.Cloud.Storage;
using I2.Loc;

public class GamesViewController : GenericViewController {

	public GameObject 					recordPanel;
	public GameObject 					individualPanel;
	public GameObject 					regionalPanel;
	public GameObject 					groupPanel;
	public GameObject					menu;
	public GameObject					contactsPanel;
	public GameObject					groupGamesPanel;

	/// <summary>
	/// Declared order matters: RECORD_PANEL is the enum's default value, so currentPanel starts on
	/// the record panel before any setter runs.
	/// </summary>
	private enum ListOfPanels
	{
		RECORD_PANEL,
		INDIVIDUAL_PANEL,
		REGIONAL_PANEL,
		GROUP_PANEL
	};

	private ListOfPanels currentPanel;
	
	void Awake () {

		Initialize();
		viewName = "GAMES_VIEW";
		viewType = ViewTypes.CONTENT_PANEL;

	}
	
	void OnEnable(){
		applicationController.topMenuViewController.SetTitle (LocalizationManager.GetTranslation("my_forecast"));
		applicationController.topMenuViewController.bannerController.UpdateBannerViews();

		// The branches cover every enum member, so exactly one setter runs.
		if (currentPanel == ListOfPanels.RECORD_PANEL) {
			SetRecordPanel ();
		} else if (currentPanel == ListOfPanels.INDIVIDUAL_PANEL) {
			SetIndividualPanel ();
		} else if (currentPanel == ListOfPanels.REGIONAL_PANEL) {
			SetRegionalPanel ();
		} else if (currentPanel == ListOfPanels.GROUP_PANEL) {
			SetGroupPanel ();
		}
	}

	/// <summary>
	/// Only records the choice; the panels change on the next OnEnable or setter call.
	/// </summary>
	public void ForceRecordPanel(){
		currentPanel = ListOfPanels.RECORD_PANEL;
	}

	public void SetRecordPanel(){
		
		// Only this setter hides contactsPanel; the individual and regional setters leave both it
		// and menu as they were.
		contactsPanel.SetActive (false);
		recordPanel.SetActive (true);
		individualPanel.SetActive (false);
		regionalPanel.SetActive (false);
		groupPanel.SetActive (false);
		groupGamesPanel.SetActive (false);

		currentPanel = ListOfPanels.RECORD_PANEL;
	}
	
	public void SetIndividualPanel(){
		
		recordPanel.SetActive (false);
		individualPanel.SetActive (true);
		regionalPanel.SetActive (false);
		groupPanel.SetActive (false);
		groupGamesPanel.SetActive (false);

		currentPanel = ListOfPanels.INDIVIDUAL_PANEL;
	}

	public void SetRegionalPanel(){

		recordPanel.SetActive (false);
		individualPanel.SetActive (false);
		regionalPanel.SetActive (true);
		groupPanel.SetActive (false);
		groupGamesPanel.SetActive (false);

		currentPanel = ListOfPanels.REGIONAL_PANEL;
	}

	public void SetGroupPanel(){
		// Navigates to GAMES_VIEW before switching panels and hides menu, which no setter here
		// turns back on. groupPanel must carry a GamesViewGroupController, since GetComponent
		// returns null without one.
		navigationController.GoTo ("GAMES_VIEW");
		menu.SetActive (false);
		recordPanel.SetActive (false);
		individualPanel.SetActive (false);
		regionalPanel.SetActive (false);
		groupPanel.SetActive (true);
		groupGamesPanel.SetActive (false);

		currentPanel = ListOfPanels.GROUP_PANEL;
		groupPanel.GetComponent<GamesViewGroupController> ().ShowContactPannel ();
	}

	public override void Show (bool value = true, string previousScreenPath = ""){
		base.Show(value,string.Empty);

		if (value) {
			string code = string.Empty;
			string age = string.Empty;
			string gender = string.Empty;
			if(KiiUser.CurrentUser.Has("code")){
				code = KiiUser.CurrentUser.GetString("code");
			}
			// As in the customize view, the birthday is parsed as dd/MM/yyyy (only its first 10
			// characters when it contains an s). Age is the packed YYYYMMDD difference divided by
			// 10000, so a difference of 199999 gives 19.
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


				int iToday =(hoy.Year*100+hoy.Month)*100+hoy.Day;
				int iBirthdayDate =(birthdayDate.Year*100+birthdayDate.Month)*100+birthdayDate.Day;
				age = ((iToday - iBirthdayDate)/10000).ToString();
				
			}
			if(KiiUser.CurrentUser.Has("gender")){
				gender = KiiUser.CurrentUser.GetString("gender");
			}
			
			// Dimension 1 is the fixed string User; 2 to 4 are profile values that stay empty when
			// absent; 5 and 8 are app version and platform; 6 and 7 are current and previous view
			// names; 9 is the user ID; 10 to 12 are geographic fields from the country controller.
			applicationController.googleAnalytics.LogScreen(new AppViewHitBuilder()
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
			// Hiding deactivates the GameObject after the base Show; currentPanel is kept for the
			// next enable.
			gameObject.SetActive(false ) ;
		}
	}
}
