using UnityEngine;

public class UserController : MonoBehaviour {

	/// <summary>
	/// A public field, so a value set in the Inspector overrides this "User" default.
	/// </summary>
	public string dimensionUserRole  = "User";

	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
