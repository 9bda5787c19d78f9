using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A user row of the back office lists. The lists wire setUserAsAdmin and changeRole themselves;
/// a click on the row selects the user in the list that holds it.
/// </summary>
public class UserComponentController : MonoBehaviour {

	public Text role;
	public Text email;
	public Text admin;
	public Text id;
	public Button setUserAsAdmin;
	public Dropdown changeRole;

	public void OnClick () {
		UserViewController users = GetComponentInParent<UserViewController> ();
		CodesViewController codes = GetComponentInParent<CodesViewController> ();
		GroupsViewController groups = GetComponentInParent<GroupsViewController> ();
		if (users != null) {
			users.UserClicked (gameObject);
		} else if (codes != null) {
			codes.UserClicked (gameObject);
		} else if (groups != null) {
			groups.UserClicked (gameObject);
		}
	}
}
