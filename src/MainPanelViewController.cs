using UnityEngine;

/// <summary>
/// The home screen's main panel. The top bar's menu button opens the left menu while it is shown
/// and goes back otherwise.
/// </summary>
public class MainPanelViewController : MonoBehaviour {

	public bool IsShown () {
		return gameObject.activeInHierarchy;
	}
}
