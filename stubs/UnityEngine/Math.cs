// Stand-in for the Unity engine's value types: Vector2/3, Quaternion, Color/Color32, Rect, Mathf, Random.
using System;

namespace UnityEngine
{
	[Serializable]
	public struct Vector2
	{
		public float x, y;
		public Vector2 (float x, float y) { this.x = x; this.y = y; }
		public static implicit operator Vector3 (Vector2 v) { return new Vector3 (v.x, v.y, 0f); }
		public static implicit operator Vector2 (Vector3 v) { return new Vector2 (v.x, v.y); }
		public override string ToString () { return "(" + x.ToString ("F1") + ", " + y.ToString ("F1") + ")"; }
	}

	[Serializable]
	public struct Vector3
	{
		public float x, y, z;
		public Vector3 (float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static Vector3 zero { get { return new Vector3 (0f, 0f, 0f); } }
		public static Vector3 one { get { return new Vector3 (1f, 1f, 1f); } }
		public static Vector3 operator + (Vector3 a, Vector3 b) { return new Vector3 (a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 operator - (Vector3 a, Vector3 b) { return new Vector3 (a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3 operator * (Vector3 a, float d) { return new Vector3 (a.x * d, a.y * d, a.z * d); }
		public static Vector3 operator * (float d, Vector3 a) { return a * d; }
		/// <summary>
		/// A plain linear step of deltaTime/smoothTime of the remaining gap, not Unity's damped
		/// spring: smoothTime 0.5 with deltaTime 0.1 moves one fifth of the way.
		/// </summary>
		public static Vector3 SmoothDamp (Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime)
		{
			float t = Mathf.Clamp01 (Time.deltaTime / Mathf.Max (0.0001f, smoothTime));
			Vector3 next = current + (target - current) * t;
			currentVelocity = (next - current) * (1f / Mathf.Max (0.0001f, Time.deltaTime));
			return next;
		}
		public override string ToString () { return "(" + x.ToString ("F1") + ", " + y.ToString ("F1") + ", " + z.ToString ("F1") + ")"; }
	}

	[Serializable]
	public struct Quaternion
	{
		public float x, y, z, w;
		public Quaternion (float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
		public static Quaternion identity { get { return new Quaternion (0f, 0f, 0f, 1f); } }

		public static Quaternion Euler (Vector3 e)
		{
			double r = Math.PI / 360.0, cx = Math.Cos (e.x * r), sx = Math.Sin (e.x * r), cy = Math.Cos (e.y * r), sy = Math.Sin (e.y * r), cz = Math.Cos (e.z * r), sz = Math.Sin (e.z * r);
			return new Quaternion ((float)(sx * cy * cz + cx * sy * sz), (float)(cx * sy * cz - sx * cy * sz), (float)(cx * cy * sz - sx * sy * cz), (float)(cx * cy * cz + sx * sy * sz));
		}
		public Vector3 eulerAngles {
			get {
				double sx = 2.0 * (w * x - y * z);
				double ex = Math.Abs (sx) >= 1 ? Math.PI / 2 * Math.Sign (sx) : Math.Asin (sx);
				double ey = Math.Atan2 (2.0 * (w * y + x * z), 1 - 2.0 * (x * x + y * y));
				double ez = Math.Atan2 (2.0 * (w * z + x * y), 1 - 2.0 * (x * x + z * z));
				Func<double, float> deg = a => (float)((a * 180.0 / Math.PI + 360.0) % 360.0);
				return new Vector3 (deg (ex), deg (ey), deg (ez));
			}
		}
		/// <summary>
		/// This is a normalized linear blend along the shorter arc, not a true spherical
		/// interpolation as in Unity, so the angular speed is uneven.
		/// </summary>
		public static Quaternion Slerp (Quaternion a, Quaternion b, float t)
		{
			t = Mathf.Clamp01 (t);
			float s = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w < 0 ? -1f : 1f;
			Quaternion q = new Quaternion (a.x + (s * b.x - a.x) * t, a.y + (s * b.y - a.y) * t, a.z + (s * b.z - a.z) * t, a.w + (s * b.w - a.w) * t);
			float n = Mathf.Sqrt (q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
			return n == 0f ? identity : new Quaternion (q.x / n, q.y / n, q.z / n, q.w / n);
		}
	}

	[Serializable]
	public struct Color
	{
		public float r, g, b, a;
		public Color (float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
		public Color (float r, float g, float b) : this (r, g, b, 1f) { }
		public static Color white { get { return new Color (1f, 1f, 1f); } }
		public static Color black { get { return new Color (0f, 0f, 0f); } }
		public static Color red { get { return new Color (1f, 0f, 0f); } }
		public static implicit operator Color (Color32 c) { return new Color (c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
		public override string ToString () { return "RGBA(" + r.ToString ("F3") + ", " + g.ToString ("F3") + ", " + b.ToString ("F3") + ", " + a.ToString ("F3") + ")"; }
	}

	[Serializable]
	public struct Color32
	{
		public byte r, g, b, a;
		public Color32 (byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
		public static implicit operator Color32 (Color c)
		{
			Func<float, byte> f = v => (byte)Mathf.RoundToInt (Mathf.Clamp01 (v) * 255f);
			return new Color32 (f (c.r), f (c.g), f (c.b), f (c.a));
		}
	}

	[Serializable]
	public struct Rect
	{
		public float x, y, width, height;
		public Rect (float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
	}

	public static class Mathf
	{
		public static float Abs (float f) { return Math.Abs (f); }
		public static int Abs (int i) { return Math.Abs (i); }
		public static float Sqrt (float f) { return (float)Math.Sqrt (f); }
		public static float Max (float a, float b) { return Math.Max (a, b); }
		public static float Min (float a, float b) { return Math.Min (a, b); }
		public static float Clamp (float v, float min, float max) { return v < min ? min : v > max ? max : v; }
		public static int Clamp (int v, int min, int max) { return v < min ? min : v > max ? max : v; }
		public static float Clamp01 (float v) { return Clamp (v, 0f, 1f); }
		public static int RoundToInt (float f) { return (int)Math.Round (f, MidpointRounding.ToEven); }
	}

	public static class Random
	{
		static readonly System.Random rng = new System.Random ();
		/// <summary>
		/// This never reaches max because NextDouble stays below 1, whereas Unity's float Range
		/// includes max.
		/// </summary>
		public static float Range (float min, float max) { return min + (float)rng.NextDouble () * (max - min); }
		public static int Range (int min, int max) { return max <= min ? min : rng.Next (min, max); }
	}
}
