/*
 * Wraps Resources.UnloadUnusedAssets in a public method that other components or UI events can
 * call.
 */
using UnityEngine;

public class TScript : MonoBehaviour {

	public void UnloadUnusedAssets()
	{
		Resources.UnloadUnusedAssets();
	}
}
