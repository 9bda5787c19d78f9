/*
 * Second news step view, which deactivates its GameObject when hidden.
 */
using UnityEngine;

public class NewsStep2ViewController : GenericViewController {

	void Awake () {
		Initialize ();
		viewName = "NEWSSTEP2_VIEW";
		viewType = GenericViewController.ViewTypes.CONTENT_SEQUENCE; 
	}
	
	public override void Show (bool value = true, string previousScreenPath = "")
	{
		// The caller's path is dropped, and base receives an empty string.
		base.Show (value ,string.Empty );
		
		if (value) 
		{
		} 
		else
		{
			this.gameObject.SetActive(false);
		}
	}
}
