// Stand-in for the Unity UI layout components (VerticalLayoutGroup, AspectRatioFitter, ScrollRect): values only, no layout.
namespace UnityEngine.UI
{
	public class VerticalLayoutGroup : MonoBehaviour { }

	public class AspectRatioFitter : MonoBehaviour
	{
		public float aspectRatio = 1f;
	}

	public class ScrollRect : MonoBehaviour
	{
		public Vector2 normalizedPosition;
	}
}
