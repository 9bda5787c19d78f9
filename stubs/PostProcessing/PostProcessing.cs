// Stand-in for Unity's Post-Processing Stack v1 types that src names: the camera keeps its profile, nothing is drawn.
namespace UnityEngine.PostProcessing
{
	public class PostProcessingProfile : Object { }

	public class PostProcessingBehaviour : MonoBehaviour
	{
		public PostProcessingProfile profile;
	}

	public static class GraphicsUtils
	{
		public static void Destroy (Object obj) { Object.Destroy (obj); }
	}
}
