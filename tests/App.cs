using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// The app as the README starts it: the web stand-in on a free local port, a fresh data folder, the host's
/// scenes. Each test starts the app anew with App.Start() and types commands with App.Run().
public static class App
{
	public static readonly string Root = FindRoot();
	public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "game-tests-" + Environment.ProcessId);
	static Process web;
	/// What the app printed since Start: the host's lines and the log.
	public static StringWriter Output = new StringWriter();

	static string FindRoot()
	{
		string dir = AppContext.BaseDirectory;
		while (!Directory.Exists(Path.Combine(dir, "stubs", "web")))
			dir = Path.GetDirectoryName(dir);
		return dir;
	}

	static void StartWeb()
	{
		if (web != null)
			return;
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		string dll = Path.Combine(Root, "stubs", "web", "bin", "Debug", "net10.0", "Web.dll");
		web = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port " + port) { RedirectStandardOutput = true, UseShellExecute = false });
		web.StandardOutput.ReadLine();
		web.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
		AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { web.Kill(); } catch { } };
		Environment.SetEnvironmentVariable("GAME_WEB_URL", "http://127.0.0.1:" + port);
		Environment.SetEnvironmentVariable("GAME_DATA_DIR", DataDir);
	}

	/// A fresh app: empty data folder (so the Kii store is made from its seed), then the host's start;
	/// with keep, the data folder of the last start is kept (the same device started again).
	public static string Start(Action<string> prepare = null, bool keep = false)
	{
		StartWeb();
		Engine.Reset();
		// A new process: the app's static events start with no handlers.
		foreach (Type type in typeof(KiiHelper).Assembly.GetTypes())
			foreach (System.Reflection.EventInfo e in type.GetEvents(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
				type.GetField(e.Name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.SetValue(null, null);
		// ... no one is logged in, and the device has kept nothing.
		foreach (string field in new[] { "current", "token" })
			typeof(KiiCorp.Cloud.Storage.KiiUser).GetField(field, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, null);
		VoxelBusters.NativePlugins.NotificationService.scheduled.Clear();
		NativeToolkit.NextPick = null;
		Contacts.ContactsList.Clear();
		KiiCorp.Cloud.Storage.KiiStore.RequestsLeft = -1;
		if (!keep && Directory.Exists(DataDir))
			Directory.Delete(DataDir, true);
		Directory.CreateDirectory(DataDir);
		if (prepare != null)
			prepare(DataDir);
		Output = new StringWriter();
		Console.SetOut(Output);
		HostApp.Start(Output);
		return Output.ToString();
	}

	/// A fresh app on the seed store (stubs/Kii/seed.json) with edits, e.g. users or records; prepare adds other files.
	public static string StartWith(Action<JsonObject> edit, Action<string> prepare = null)
	{
		return Start(dir => {
			JsonObject store = JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "stubs", "Kii", "seed.json"))).AsObject();
			edit(store);
			File.WriteAllText(Path.Combine(dir, "kii.json"), store.ToJsonString());
			if (prepare != null)
				prepare(dir);
		});
	}

	/// The Kii store, kii.json in the data folder.
	public static JsonObject Store()
	{
		return JsonNode.Parse(File.ReadAllText(Path.Combine(DataDir, "kii.json"))).AsObject();
	}

	/// Changes the Kii store in the data folder.
	public static void EditStore(Action<JsonObject> edit)
	{
		JsonObject store = Store();
		edit(store);
		File.WriteAllText(Path.Combine(DataDir, "kii.json"), store.ToJsonString());
	}

	/// The records of a bucket ("buckets/Ads", "groups/g1/buckets/info"); none when it does not exist.
	public static JsonObject[] Records(string bucket)
	{
		JsonNode b = Store()["buckets"][bucket];
		return b == null ? new JsonObject[0] : b.AsObject().Select(p => p.Value.AsObject()).ToArray();
	}

	/// A black PNG picture of that size, next to the data folder; returns its path.
	public static string Png(int width, int height)
	{
		string path = DataDir + "-" + width + "x" + height + ".png";
		using (FileStream f = File.Create(path))
			new StbImageWriteSharp.ImageWriter().WritePng(new byte[width * height * 3], width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, f);
		return path;
	}

	/// Logs a player in on the login screen, as the player types it.
	public static string LogIn(string email, string password)
	{
		return Run("call RegisterViewController.GoToSignInPanel\nset RegisterViewController.emailInput " + email
			+ "\ncall RegisterViewController.ValidateEmail\nset RegisterViewController.passwordInput " + password
			+ "\ncall RegisterViewController.ValidatePass\ncall RegisterViewController.Login");
	}

	/// Logs in to the back office, as the admin types it; an admin's menu opens.
	public static string BackOfficeLogin(string email, string password)
	{
		return Run("call NavigationController.GoTo BACKOFFICE_LOGIN\nset BackOfficeLoginPanel.emailInput " + email
			+ "\nset BackOfficeLoginPanel.passwordInput " + password + "\ncall BackOfficeLoginViewController.Login");
	}

	/// Signs a new user up on the login screen, as the player types it; the home view opens.
	public static string SignUp(string email, string password = "pass1234")
	{
		return Run("call RegisterViewController.GoToSignUpPanel\nset RegisterViewController.emailInput " + email
			+ "\ncall RegisterViewController.ValidateEmail\nset RegisterViewController.passwordInput " + password
			+ "\ncall RegisterViewController.ValidatePass\ncall RegisterViewController.SignUp");
	}

	/// Takes the device's network down after that many more Kii requests (0: at once; -1 brings it back, as does the next Start).
	public static void Offline(int after = 0)
	{
		KiiCorp.Cloud.Storage.KiiStore.RequestsLeft = after;
	}

	/// Typed commands, one a line; returns what they printed.
	public static string Run(string commands)
	{
		StringBuilder sb = new StringBuilder();
		foreach (string line in commands.Split('\n')) {
			if (line.Trim().Length > 0)
				sb.Append(HostApp.Execute(line.Trim()));
		}
		return sb.ToString();
	}
}
