/*
 * Menu view that sets its fixed view name and sequence type on wake, and deactivates its object
 * when hidden.
 */
using UnityEngine;
using UnityEngine.UI;

public class MenuPanelViewController : GenericViewController
{
	private void Awake()
	{
		Initialize();
		
		viewName = "MENU_VIEW";
		viewType = ViewTypes.CONTENT_SEQUENCE;
	}
	
	public override void Show(bool value = true, string previousScreenPath = "")
	{
		// The caller's previousScreenPath is ignored; the base always receives an empty string.
		base.Show(value, string.Empty);
		
		if (value) {

		} else {
			gameObject.SetActive(false);
		}
	}
}
