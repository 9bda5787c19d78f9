// Stand-in for the NativeToolkit plug-in's pickers: answer on a later frame with the file NextPick names (null = cancelled).
using System;
using System.IO;
using UnityEngine;

public class NativeToolkit
{
	// Set by the host's `pick FILE`; consumed by the next pick.
	public static string NextPick;

	public static event Action<Texture2D, string> OnImagePicked;
	public static event Action<string, string, string> OnContactPicked;

	internal static string Take ()
	{
		string pick = NextPick;
		NextPick = null;
		return pick;
	}

	public static void PickImage ()
	{
		string path = Take ();
		Engine.Post (() => {
			if (path == null) { Debug.Log ("Picker: cancelled"); return; }
			Texture2D tex = new Texture2D (2, 2);
			tex.LoadImage (File.ReadAllBytes (path));
			Debug.Log ("Picker: image " + path);
			if (OnImagePicked != null) OnImagePicked (tex, path);
		});
	}

	public static void PickContact ()
	{
		string name = Take ();
		Engine.Post (() => {
			Contact c = name == null ? null : Contacts.ReadPhoneBook ().Find (x => x.Name == name);
			if (c == null) { Debug.Log ("Picker: cancelled"); return; }
			Debug.Log ("Picker: contact " + name);
			if (OnContactPicked != null) OnContactPicked (c.Name, c.Phones[0].Number, c.Emails.Count > 0 ? c.Emails[0].Address : "");
		});
	}
}
