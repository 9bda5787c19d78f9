// Stand-in for the Unity engine's WWW downloads (real HTTP or file://, sent to GAME_WEB_URL when set), AssetBundle and Caching.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class WWW : CustomYieldInstruction, IDisposable
	{
		static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds (30) };
		static readonly string webUrl = Environment.GetEnvironmentVariable ("GAME_WEB_URL");

		volatile bool done;
		byte[] data = new byte[0];
		string err;

		public string url { get; private set; }

		public WWW (string url)
		{
			this.url = url;
			Interlocked.Increment (ref Engine.wwwInFlight);
			Task.Run (() => {
				try {
					Uri uri = new Uri (url);
					if (uri.IsFile) data = File.ReadAllBytes (uri.LocalPath);
					else {
						string rest = url.Substring (url.IndexOf ("://", StringComparison.Ordinal) + 3);
						string target = string.IsNullOrEmpty (webUrl) ? url : webUrl.TrimEnd ('/') + "/" + (rest.IndexOfAny (new[] { '/', '?' }) < 0 ? rest + "/" : rest);
						HttpResponseMessage r = http.GetAsync (target).Result;
						data = r.Content.ReadAsByteArrayAsync ().Result;
						if (!r.IsSuccessStatusCode) err = (int)r.StatusCode + " " + r.ReasonPhrase;
					}
				} catch (Exception e) {
					err = (e is AggregateException ? e.InnerException : e).Message;
				}
				done = true;
				Interlocked.Decrement (ref Engine.wwwInFlight);
			});
		}

		/// <summary>
		/// The version is ignored and nothing is cached, so each call downloads again.
		/// </summary>
		public static WWW LoadFromCacheOrDownload (string url, int version) { return new WWW (url); }
		public static string EscapeURL (string s) { return System.Net.WebUtility.UrlEncode (s); }

		public override bool keepWaiting { get { return !done; } }
		public bool isDone { get { return done; } }
		/// <summary>
		/// Progress is only ever 0 or 1, unlike Unity's fractional progress.
		/// </summary>
		public float progress { get { return done ? 1f : 0f; } }
		public string error { get { return done ? err : null; } }
		public byte[] bytes { get { return done ? data : new byte[0]; } }
		public int size { get { return bytes.Length; } }
		public string text {
			get {
				string s = Encoding.UTF8.GetString (bytes);
				return s.Length > 0 && s [0] == '\uFEFF' ? s.Substring (1) : s;
			}
		}
		public Texture2D texture {
			get {
				Texture2D t = new Texture2D (2, 2);
				t.LoadImage (bytes);
				return t;
			}
		}
		public void LoadImageIntoTexture (Texture2D tex) { tex.LoadImage (bytes); }
		/// <summary>
		/// This treats the download as text and keeps lines ending in .unity as scene paths, rather
		/// than reading a bundle file.
		/// </summary>
		public AssetBundle assetBundle { get { return new AssetBundle (text.Split (new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)); } }
		public void Dispose () { }
	}

	public sealed class AssetBundle : Object
	{
		readonly string[] scenes;
		internal AssetBundle (string[] lines) { scenes = lines.Select (l => l.Trim ()).Where (l => l.EndsWith (".unity")).ToArray (); }
		public bool isStreamedSceneAssetBundle { get { return scenes.Length > 0; } }
		public string[] GetAllScenePaths () { return (string[])scenes.Clone (); }
	}

	public static class Caching
	{
		public static bool CleanCache () { return true; }
	}
}
