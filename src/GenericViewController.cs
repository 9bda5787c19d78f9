using UnityEngine;

/// <summary>
/// Base of every screen. Each view calls Initialize first in Awake, then sets viewName and
/// viewType; NavigationController finds views by viewName and shows or hides them through Show.
/// </summary>
public class GenericViewController : MonoBehaviour {

	public enum ViewTypes {
		WHOLE_WINDOW,
		CONTENT_PANEL,
		CONTENT_SEQUENCE
	}

	public string viewName;
	public ViewTypes viewType;
	public ApplicationController applicationController;
	public NavigationController navigationController;

	/// <summary>
	/// Looks up the AppController object by name, because ApplicationController.GetInstance is
	/// null until its own Awake has run.
	/// </summary>
	protected void Initialize () {
		applicationController = GameObject.Find (ApplicationController.gameObjectId).GetComponent<ApplicationController> ();
		navigationController = applicationController.navigationController;
	}

	/// <summary>
	/// Showing activates the view. Hiding is left to the overrides, so views without one (menus,
	/// top bar) stay active when the navigation leaves them.
	/// </summary>
	public virtual void Show (bool value = true, string previousScreenPath = "") {
		if (value) {
			gameObject.SetActive (true);
		}
	}

	public bool IsShown () {
		return gameObject.activeInHierarchy;
	}
}
