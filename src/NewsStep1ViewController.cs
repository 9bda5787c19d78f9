/*
 * Defines the first news step view, which hides its GameObject when dismissed and navigates
 * forward to the second step.
 */
using UnityEngine;

public class NewsStep1ViewController : GenericViewController {

	void Awake () {
		Initialize ();
		viewName = "NEWSSTEP1_VIEW";
		viewType = GenericViewController.ViewTypes.CONTENT_SEQUENCE; 
	}
	
	public override void Show (bool value = true, string previousScreenPath = "")
	{
		base.Show (value, string.Empty);
		
		if (value) 
		{
		} 
		else
		{
			this.gameObject.SetActive(false);
		}
	}

	public void GoToNewsStep2()
	{
		// Without a navigation controller the call does nothing.
		if (navigationController != null)
		{
			navigationController.GoTo ("NEWSSTEP2_VIEW");
		}
	}
}
