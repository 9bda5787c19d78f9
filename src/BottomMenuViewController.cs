using UnityEngine;

/// <summary>
/// Bottom bar. Its badges are switched on by the play and chat screens when there is news.
/// </summary>
public class BottomMenuViewController : MonoBehaviour {

	public GameObject gamesBadge;
	public GameObject chatsBadge;
}
