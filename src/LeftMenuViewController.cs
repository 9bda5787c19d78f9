using UnityEngine;
using System.Collections;
using KiiCorp.Cloud.Storage;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using I2.Loc;

public class LeftMenuViewController : GenericViewController, IBeginDragHandler, IDragHandler, IEndDragHandler {

	public GameObject blackBg;
	public RightMenuViewController rm;
	Animator animator;
	public GameObject howToPlayPanel;
	public Text version;
	Vector3 startDragPosition;
	Vector3 endDragPosition;
	bool isVisible;

	bool wasBanner = false;
	bool keepAdMobHide = false;

	void Awake () 
	{
		Initialize ();
		viewName = "LEFTMENU_VIEW";
		viewType = GenericViewController.ViewTypes.WHOLE_WINDOW;
	}

	// Use this for initialization
	void Start () 
	{
		animator = GetComponent<Animator> ();
		version.text = Application.version;
	}

	public void Back()
	{
		if (wasBanner && !keepAdMobHide) {
			StartCoroutine(WaitToShowBanner());
		}
		keepAdMobHide = false;
		if (navigationController.currentView.GetComponent<GenericViewController> ().viewName.Equals ("HOME_VIEW")) 
		{
			applicationController.ignoreClicks = false;
		}
		if (isVisible) 
		{
			animator.SetBool ("slide_out", true);
			blackBg.GetComponent<Animator> ().SetBool ("black_out", true);
		}
		isVisible = false;
	}

	IEnumerator WaitToShowBanner(){
		yield return new WaitForSeconds (0.5f);
		ApplicationController.GetInstance ().adController.RequestBanner ();
	}

	public void SlideIn()
	{
		wasBanner = ApplicationController.GetInstance ().adController.HideBanner ();
		if (!isVisible) 
		{
			animator.SetBool ("slide_in", true);
			blackBg.GetComponent<Animator> ().SetBool ("black_in", true);
		}
		applicationController.ignoreClicks = true;
		isVisible = true;
	}

	public void ShowOverlayView()
	{
		if (navigationController != null) 
		{
			navigationController.GoTo("OVERLAYMODAL_VIEW");	
		}	
	}

	public void OnBeginDrag(PointerEventData eventData)
	{

		#if UNITY_IOS

		if(Input.GetTouch(0).phase != TouchPhase.Ended) 
		{
			startDragPosition.x = Input.GetTouch(0).position.x;
		}

		#else
		startDragPosition.x = Input.mousePosition.x;
		#endif
	}
	public void OnDrag(PointerEventData eventData){}
	public void OnEndDrag(PointerEventData eventData)
	{

		#if UNITY_IOS
		if(Input.GetTouch(0).phase != TouchPhase.Began) 
			endDragPosition.x = Input.GetTouch(0).position.x;
		#else
		endDragPosition.x = Input.mousePosition.x;
		#endif

		if (startDragPosition.x - endDragPosition.x > 0) 
		{
			if(isVisible && Mathf.Abs(startDragPosition.x - endDragPosition.x) > 100)
				Back();
		}
		else if(!isVisible && Mathf.Abs(startDragPosition.x - endDragPosition.x) > 100)
		{
			SlideIn();
		}

	}

	public void GoToProfile()
	{
		if (navigationController != null)
		{
			navigationController.GoTo("PROFILE_VIEW");
			Back();
		}	
	}

	public void GoToChats()
	{
		if (navigationController != null)
		{
			navigationController.GoTo("CHAT_LISTS_VIEW");
			Back ();
		}	
	}

	public void GoToGames()
	{
		if (navigationController != null) 
		{
			applicationController.games.SetRecordPanel ();
			navigationController.GoTo("GAMES_VIEW");
			Back ();
		}
	}

	public void GoToTutorial()
	{
		if (navigationController != null) 
		{
			applicationController.homePlayController.SetGroup(LocalizationManager.GetTranslation("individual"),"0");
			navigationController.GoTo("HOME_VIEW");
			keepAdMobHide=true;
			Back();
			GameObject.Find("HomePanel").GetComponent<HomeViewController>().OpenTutorial();
			RegisterAnalyticsBasics("HELP");
		}
	}

	public void GoToStore()
	{
		if (navigationController != null) 
		{
			navigationController.GoTo("STORE_VIEW");
			Back ();
		}	
	}

	public void GoToNews()
	{
		if (navigationController != null) 
		{
			navigationController.GoTo("NEWS_VIEW");
			Back ();
		}	
	}

	public void GoToWeather()
	{
		if (navigationController != null)
		{
			navigationController.GoTo("HOME_VIEW");
			Back ();
		}
	}

	public void GoToCustomize()
	{
		if (navigationController != null) 
		{
			navigationController.GoTo("CUSTOMIZE_VIEW");	
			Back ();
		}
	}

	public void GoToOptions()
	{
		if (navigationController != null) 
		{
			navigationController.GoTo("OPTIONS_VIEW");	
			Back ();
		}
	}

	public void ShowHowToPlay(){
		howToPlayPanel.SetActive(true);
		RegisterAnalyticsBasics ("HOW TO PLAY");
	}
	public void ClosePlayPanel(){
		howToPlayPanel.SetActive(false);
	}

	void RegisterAnalyticsBasics(string data)
	{
		ApplicationController ac;
		NavigationController navc;
		if (ApplicationController.GetInstance () != null) {
			ac = ApplicationController.GetInstance ();
			navc = ac.navigationController;
		} else {
			return;
		}

		string eventAction = "LEFT MENU OPTION";
		string eventLabel = data;
		string dim1 = "User";
		string dim2 = string.Empty;
		string dim3 = string.Empty;
		string dim4 = string.Empty;
		
		//User Code
		if( KiiUser.CurrentUser.Has("code")) {
			dim2 = KiiUser.CurrentUser.GetString("code");
		}
		
		//User Age
		if( KiiUser.CurrentUser.Has("birthday")) {
			string format = "dd/MM/yyyy";
			System.DateTime todayDate = System.DateTime.Now;
			System.DateTime myDate;
			if( KiiUser.CurrentUser.GetString("birthday").Contains("s")) {
				myDate = System.DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday").Substring(0,10), format, System.Globalization.CultureInfo.InvariantCulture);
			}
			else {
				myDate = System.DateTime.ParseExact(KiiUser.CurrentUser.GetString("birthday"), format, System.Globalization.CultureInfo.InvariantCulture);
			}
			int t = todayDate.Year*100*100 + todayDate.Month*100 + todayDate.Day;
			int m = myDate.Year*100*100 + myDate.Month*100 + myDate.Day;
			dim3 = ((t-m)/10000).ToString();
		}
		
		//User Gender
		if( KiiUser.CurrentUser.Has("gender")) {
			dim4 = KiiUser.CurrentUser.GetString("gender");
		}
		
		ac.googleAnalytics.LogEvent( new EventHitBuilder()
		                            .SetEventCategory( "LEFT MENU" )
		                            .SetEventAction( eventAction )
		                            .SetEventLabel( eventLabel )
		                            .SetEventValue( 1 )
		                            .SetCustomDimension (1, dim1)
		                            .SetCustomDimension (2, dim2)
		                            .SetCustomDimension (3, dim3)
		                            .SetCustomDimension (4, dim4)
		                            .SetCustomDimension (5, Application.version)
		                            .SetCustomDimension (6, navc.currentView.GetComponent<GenericViewController> ().viewName)
		                            .SetCustomDimension (7, navc.previousView.GetComponent<GenericViewController> ().viewName)
		                            .SetCustomDimension (8, Application.platform.ToString ())
		                            .SetCustomDimension (9, KiiUser.CurrentUser.ID)
		                            .SetCustomDimension (10, ac.countryController.geoCity)
		                            .SetCustomDimension (11, ac.countryController.geoAdArea)
		                            .SetCustomDimension (12, ac.countryController.geoCountry)
		                            );
	}

}
