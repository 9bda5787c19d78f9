using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Holds no fields, and its Start and Update bodies do nothing.
/// </summary>
public class AppVariables : MonoBehaviour {
	
	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {		
	}
}
