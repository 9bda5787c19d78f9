// Stand-in for the Unity engine's cameras, lights, renderers, meshes, physics bodies and audio: keep values, draw nothing.
namespace UnityEngine
{
	public enum HideFlags { DontSave = 52 }
	public enum ForceMode { Acceleration = 5 }

	public sealed class Camera : Behaviour
	{
		public static Camera main {
			get {
				GameObject go = GameObject.FindGameObjectWithTag ("MainCamera");
				return go == null ? null : go.GetComponent<Camera> ();
			}
		}
	}

	public sealed class Light : Behaviour
	{
		public float intensity = 1f;
	}

	public class Renderer : Component
	{
		public Material sharedMaterial = new Material ((Shader)null);
		/// <summary>
		/// Unity's material getter gives the renderer its own copy, but here it is the shared one.
		/// </summary>
		public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }
		public Material[] materials = new Material[0];
	}

	public class MeshRenderer : Renderer { }

	public class SkinnedMeshRenderer : Renderer
	{
		readonly System.Collections.Generic.Dictionary<int, float> weights = new System.Collections.Generic.Dictionary<int, float> ();
		public Mesh sharedMesh = new Mesh ();
		public void SetBlendShapeWeight (int index, float value) { weights [index] = value; }
	}

	public enum TextAnchor { MiddleCenter = 4 }

	public sealed class TextMesh : Component
	{
		public string text;
		public Font font;
		public int fontSize;
		public TextAnchor anchor;
		public Color color = Color.white;
	}

	public sealed class Mesh : Object
	{
		public Vector3[] vertices = new Vector3[0];
		public Vector3[] normals = new Vector3[0];
		public string GetBlendShapeName (int index) { return "blendShape" + index; }
	}

	public sealed class Rigidbody : Component
	{
		public float maxAngularVelocity = 7f;
		public Vector3 angularVelocity;
		/// <summary>
		/// The mode and the body's rotation are ignored, and maxAngularVelocity never caps the
		/// result, unlike in Unity.
		/// </summary>
		public void AddRelativeTorque (Vector3 torque, ForceMode mode) { angularVelocity = angularVelocity + torque * Time.deltaTime; }
	}

	public sealed class AudioClip : Object { }

	public sealed class AudioSource : Behaviour { }
}
