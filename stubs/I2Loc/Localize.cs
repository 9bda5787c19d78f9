// Stand-in for I2 Localization's Localize component: sets its object's Text or TextMeshProUGUI to a term's text.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace I2.Loc
{
	public class Localize : MonoBehaviour
	{
		// GetComponents, not GetComponent: the engine stand-in's GetComponent adds what is missing.
		public void SetTerm (string primary)
		{
			string text = LocalizationManager.GetTranslation (primary);
			Text[] texts = GetComponents<Text> ();
			TextMeshProUGUI[] tmps = GetComponents<TextMeshProUGUI> ();
			if (texts.Length > 0) texts[0].text = text;
			else if (tmps.Length > 0) tmps[0].text = text;
		}
	}
}
