// Stand-in for the Unity engine's Application, Debug, Time and platform enums (settings from environment).
using System;
using System.IO;

namespace UnityEngine
{
	public enum RuntimePlatform { Android = 11 }
	public enum LogType { Error, Warning = 2, Log, Exception }
	public enum SystemLanguage { English = 10, Japanese = 22 }

	public static class Application
	{
		public delegate void LogCallback (string condition, string stackTrace, LogType type);
		public static event LogCallback logMessageReceived;

		public static readonly string persistentDataPath = Path.GetFullPath (Environment.GetEnvironmentVariable ("GAME_DATA_DIR") ?? "./data");
		public static readonly string version = Environment.GetEnvironmentVariable ("GAME_VERSION") ?? "1.6";
		/// <summary>
		/// Fixed here: always Android and English, whatever the host; Unity reports the real
		/// device.
		/// </summary>
		public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }
		public static SystemLanguage systemLanguage { get { return SystemLanguage.English; } }

		static Application () { Directory.CreateDirectory (persistentDataPath); }

		public static void OpenURL (string url) { Console.WriteLine ("OpenURL: " + url); }

		internal static void Log (string message, string stackTrace, LogType type)
		{
			Console.WriteLine (type == LogType.Log ? message : type + ": " + message);
			LogCallback cb = logMessageReceived;
			if (cb != null) cb (message, stackTrace, type);
		}
	}

	public static class Debug
	{
		public static void Log (object message) { Application.Log (Text (message), "", LogType.Log); }
		public static void LogWarning (object message) { Application.Log (Text (message), "", LogType.Warning); }
		public static void LogError (object message) { Application.Log (Text (message), "", LogType.Error); }
		public static void LogException (Exception e)
		{
			if (e is System.Reflection.TargetInvocationException && e.InnerException != null) e = e.InnerException;
			Application.Log (e.GetType ().Name + ": " + e.Message + (e.TargetSite == null ? "" : " (in " + e.TargetSite.DeclaringType.Name + "." + e.TargetSite.Name + ")"), e.StackTrace ?? "", LogType.Exception);
		}
		/// <summary>
		/// Newlines become spaces here, so each message is one line; Unity keeps them.
		/// </summary>
		static string Text (object m) { return m == null ? "Null" : m.ToString ().Replace ("\n", " "); }
	}

	public static class Time
	{
		static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew ();
		public static float time { get; internal set; }
		/// <summary>
		/// The same game clock here; Unity's follows real time.
		/// </summary>
		public static float unscaledTime { get { return time; } }
		public static float deltaTime { get; internal set; }
		public static int frameCount { get; internal set; }
		public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
	}
}
