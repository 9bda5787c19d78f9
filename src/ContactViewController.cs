/*
 * Registers a content-panel view named CONTACT_VIEW on wake and, when hidden through Show(false),
 * deactivates its GameObject after the base Show has run.
 */
using UnityEngine;
using UnityEngine.UI;

public class ContactViewController : GenericViewController, iGenericViewController {

	public ContactViewController(){

	}	

	private void Awake() {
		
		Initialize();
		viewName = "CONTACT_VIEW";
		viewType = GenericViewController.ViewTypes.CONTENT_PANEL;
		
		
	}
	
	
	public override void Show (bool value = true, string previousScreenPath = ""){
		base.Show(value,string.Empty);
		
		if (value) {	}
		else{
			gameObject.SetActive(false ) ;
		}
		
	}
	
}
