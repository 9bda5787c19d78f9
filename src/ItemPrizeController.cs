using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A row of the avatar price editor: the pack key and its editable price, e.g. "female_avatar_1",
/// "300p".
/// </summary>
public class ItemPrizeController : MonoBehaviour {

	public Text avatartitle;
	public InputField price;
}
