// Stand-in for the Unity engine's SceneManager: a load runs at the end of the frame through Engine.
namespace UnityEngine.SceneManagement
{
	public static class SceneManager
	{
		public static void LoadScene (string sceneName) { Engine.pendingScene = sceneName; }
	}
}
