// Stand-in for the community TextureScale script: resizes a Texture2D in place with bilinear filtering.
using UnityEngine;

public class TextureScale
{
	public static void Bilinear (Texture2D tex, int newWidth, int newHeight)
	{
		Color[] src = tex.GetPixels ();
		int w = tex.width, h = tex.height;
		Color[] dst = new Color[newWidth * newHeight];
		// Steps by (w-1)/(newWidth-1), so both ends land on source pixels; the community script
		// divides by newWidth.
		float sx = newWidth > 1 ? (w - 1f) / (newWidth - 1) : 0f;
		float sy = newHeight > 1 ? (h - 1f) / (newHeight - 1) : 0f;
		for (int y = 0; y < newHeight; y++) {
			int y0 = (int)(y * sy), y1 = System.Math.Min (y0 + 1, h - 1);
			float ty = y * sy - y0;
			for (int x = 0; x < newWidth; x++) {
				int x0 = (int)(x * sx), x1 = System.Math.Min (x0 + 1, w - 1);
				float tx = x * sx - x0;
				dst[y * newWidth + x] = Lerp (Lerp (src[y0 * w + x0], src[y0 * w + x1], tx), Lerp (src[y1 * w + x0], src[y1 * w + x1], tx), ty);
			}
		}
		tex.Resize (newWidth, newHeight);
		tex.SetPixels (dst);
		tex.Apply ();
	}

	static Color Lerp (Color a, Color b, float t)
	{
		return new Color (a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
	}
}
