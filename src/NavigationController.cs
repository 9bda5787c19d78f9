using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Moves between the views by name. A whole window replaces the whole window shown; a content
/// panel or sequence replaces the content shown in the main panel and also hides a whole window
/// it opens from. Back returns along the views visited.
/// </summary>
public class NavigationController : MonoBehaviour {

	// Set by the scene to the view shown at start (the login screen).
	public GameObject currentView;
	[System.NonSerialized]
	public GameObject previousView;

	GameObject currentContent;
	List<GameObject> history = new List<GameObject> ();

	void Start () {
		previousView = currentView;
		history.Add (currentView);
		currentView.GetComponent<GenericViewController> ().Show (true);
	}

	public void GoTo (string name) {
		GenericViewController target = FindView (name);
		if (target == null) {
			Debug.LogWarning ("No view named " + name);
			return;
		}
		Open (target);
		if (history.Count == 0 || history [history.Count - 1] != target.gameObject)
			history.Add (target.gameObject);
	}

	public void Back () {
		if (history.Count < 2)
			return;
		history.RemoveAt (history.Count - 1);
		Open (history [history.Count - 1].GetComponent<GenericViewController> ());
	}

	/// <summary>
	/// Views not yet shown have not run Awake, so the scene must carry their viewName, as the
	/// serialized field does.
	/// </summary>
	GenericViewController FindView (string name) {
		foreach (GenericViewController view in Resources.FindObjectsOfTypeAll<GenericViewController> ()) {
			if (name.Equals (view.viewName))
				return view;
		}
		return null;
	}

	/// <summary>
	/// current and previous are set before Show(true), because the views' Show reads both.
	/// </summary>
	void Open (GenericViewController target) {
		GenericViewController current = currentView.GetComponent<GenericViewController> ();
		if (current != target && current.viewType == GenericViewController.ViewTypes.WHOLE_WINDOW)
			current.Show (false);
		if (target.viewType != GenericViewController.ViewTypes.WHOLE_WINDOW) {
			if (currentContent != null && currentContent != target.gameObject)
				currentContent.GetComponent<GenericViewController> ().Show (false);
			currentContent = target.gameObject;
		}
		previousView = currentView;
		currentView = target.gameObject;
		target.Show (true);
	}
}
