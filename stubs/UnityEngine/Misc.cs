// Stand-in for small Unity engine services: KeyCode and Input (nothing pressed), Resources, RenderSettings, GUIUtility clipboard, and namespaces the code imports (Assertions, SocialPlatforms, VR.WSA.WebCam).
namespace UnityEngine
{
	public enum KeyCode { UpArrow = 273, DownArrow = 274 }

	public static class Input
	{
		/// <summary>
		/// These always answer zero or false here, where Unity's Input reports the real mouse
		/// position, keys and buttons.
		/// </summary>
		public static Vector3 mousePosition { get { return Vector3.zero; } }
		public static bool GetKey (KeyCode key) { return false; }
		public static bool GetMouseButtonDown (int button) { return false; }
	}

	public static class Resources
	{
		public static void UnloadUnusedAssets () { }
		public static T[] FindObjectsOfTypeAll<T> () where T : Object { return System.Linq.Enumerable.ToArray (System.Linq.Enumerable.Cast<T> (Engine.FindAll (typeof (T), true))); }
	}

	public static class RenderSettings
	{
		public static Material skybox;
		public static bool fog;
	}

	public class GUIUtility
	{
		static string copied;
		internal static string systemCopyBuffer { get { return copied; } set { copied = value; Debug.Log ("Clipboard: " + value); } }
	}

}

namespace UnityEngine.Assertions
{
	public static class Assert { }
}

namespace UnityEngine.SocialPlatforms
{
	public interface ILocalUser { }
}

namespace UnityEngine.VR.WSA.WebCam
{
	public sealed class PhotoCapture { }
}
