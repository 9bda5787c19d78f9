/*
 * Drives the top bar: it sets the upper-cased title and routes the menu, left-bar, back and
 * overlay buttons to the navigation controller.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class TopMenuViewController : GenericViewController
{
	public MainPanelViewController mainPanelViewController;
	public TopBannerController bannerController;
	public Text titleText;

	private void Awake()
	{
		this.Initialize();
		this.viewName = "TOPMENU_VIEW";
	}


	void Update()
	{
	}

	/// <summary>
	/// Opens the left menu while the main panel is shown and otherwise goes back; navigation calls
	/// do nothing when navigationController is null.
	/// </summary>
	public void OnMenuButton()
	{
		Debug.Log("Menu pushed");
		if (mainPanelViewController.IsShown())
			this.applicationController.leftMenuViewController.SlideIn();
		else
		{
			Back();
		}
	}

	public void SetTitle(string title)
	{
		titleText.text = title.ToUpper();
	}

	public void GoToLeftBar()
	{
		if (navigationController != null)
			this.navigationController.GoTo("LEFTMENU_VIEW");
	}

	public void Back()
	{
		if (navigationController != null)
			this.navigationController.Back();
	}

	public void ShowOverlayView()
	{
		if (navigationController != null)
			this.navigationController.GoTo("OVERLAYMODAL_VIEW");
	}
}
