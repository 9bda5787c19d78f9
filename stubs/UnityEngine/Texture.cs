// Stand-in for the Unity engine's textures, shaders, materials and fonts (Texture2D keeps real pixels).
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
	}

	public class Texture2D : Texture
	{
		Color32[] pixels;
		int w, h;

		public Texture2D (int width, int height) { Init (width, height); }
		Texture2D () { Init (2, 2); }
		void Init (int width, int height) { w = width; h = height; pixels = new Color32[width * height]; }

		public override int width { get { return w; } set { } }
		public override int height { get { return h; } set { } }

		public bool LoadImage (byte[] data)
		{
			try {
				ImageResult img = ImageResult.FromMemory (data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
				Init (img.Width, img.Height);
				for (int y = 0; y < h; y++)
					for (int x = 0; x < w; x++) {
						int i = ((h - 1 - y) * w + x) * 4;
						pixels [y * w + x] = new Color32 (img.Data [i], img.Data [i + 1], img.Data [i + 2], img.Data [i + 3]);
					}
				return true;
			} catch (Exception) {
				Init (8, 8);
				for (int i = 0; i < pixels.Length; i++) pixels [i] = new Color32 (255, 0, 255, 255);
				return false;
			}
		}

		byte[] Rgba ()
		{
			byte[] data = new byte[w * h * 4];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++) {
					Color32 c = pixels [y * w + x];
					int i = ((h - 1 - y) * w + x) * 4;
					data [i] = c.r; data [i + 1] = c.g; data [i + 2] = c.b; data [i + 3] = c.a;
				}
			return data;
		}

		public byte[] EncodeToJPG ()
		{
			MemoryStream ms = new MemoryStream ();
			new ImageWriter ().WriteJpg (Rgba (), w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, 75);
			return ms.ToArray ();
		}

		public Color[] GetPixels () { return Array.ConvertAll (pixels, c => (Color)c); }
		public void SetPixels (Color[] colors) { pixels = Array.ConvertAll (colors, c => (Color32)c); }
		public bool Resize (int width, int height) { Init (width, height); return true; }
		/// <summary>
		/// This is empty because pixels only live in memory here, whereas Unity uploads them to the
		/// GPU.
		/// </summary>
		public void Apply () { }
	}

	public class Shader : Object
	{
		/// <summary>
		/// This always makes a new shader, even for unknown names, where Unity returns null.
		/// </summary>
		public static Shader Find (string name) { return new Shader { name = name }; }
		public static int PropertyToID (string name) { return name.GetHashCode (); }
	}

	public class Material : Object
	{
		public Shader shader;
		public Color color = Color.white;
		public Texture mainTexture;
		readonly System.Collections.Generic.Dictionary<int, float> floats = new System.Collections.Generic.Dictionary<int, float> ();
		Material () { }
		public Material (Shader shader) { this.shader = shader; }
		public void SetFloat (int nameID, float value) { floats [nameID] = value; }
	}

	public class Font : Object
	{
		public Material material = new Material ((Shader)null);
	}
}
