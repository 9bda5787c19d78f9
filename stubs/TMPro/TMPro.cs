// Stand-in for TextMesh Pro (TMP_Text, TextMeshProUGUI, TextMeshPro): text values kept, nothing drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
	public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

	public class TMP_Text : Graphic
	{
		string m_text = "";

		public string text { get { return m_text; } set { m_text = value ?? ""; } }
		public float fontSize = 36f;
		public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
	}

	public class TextMeshProUGUI : TMP_Text { }

	public class TextMeshPro : TMP_Text { }
}
