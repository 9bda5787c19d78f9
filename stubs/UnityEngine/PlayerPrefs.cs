// Stand-in for the Unity engine's PlayerPrefs: kept in GAME_DATA_DIR/playerprefs.json, written on each change.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		static Dictionary<string, object> prefs;
		static string FilePath { get { return Path.Combine (Application.persistentDataPath, "playerprefs.json"); } }

		static Dictionary<string, object> Prefs {
			get {
				if (prefs != null) return prefs;
				prefs = new Dictionary<string, object> ();
				if (File.Exists (FilePath))
					foreach (var p in JsonSerializer.Deserialize<Dictionary<string, JsonElement>> (File.ReadAllText (FilePath))) {
						if (p.Value.ValueKind == JsonValueKind.String) prefs [p.Key] = p.Value.GetString ();
						else prefs [p.Key] = p.Value.GetInt32 ();
					}
				return prefs;
			}
		}

		/// <summary>
		/// Writes the file on every change; Unity keeps changes in memory until Save or quit.
		/// </summary>
		static void Set (string key, object value) { Prefs [key] = value; Save (); }
		public static void SetInt (string key, int value) { Set (key, value); }
		public static void SetString (string key, string value) { Set (key, value ?? ""); }
		public static int GetInt (string key, int defaultValue = 0) { object v; return Prefs.TryGetValue (key, out v) && v is int ? (int)v : defaultValue; }
		public static string GetString (string key, string defaultValue = "") { object v; return Prefs.TryGetValue (key, out v) && v is string ? (string)v : defaultValue; }
		public static bool HasKey (string key) { return Prefs.ContainsKey (key); }
		public static void DeleteAll () { Prefs.Clear (); Save (); }
		public static void Save () { File.WriteAllText (FilePath, JsonSerializer.Serialize (Prefs, new JsonSerializerOptions { WriteIndented = true })); }
		internal static void Reload () { prefs = null; }
	}
}
