// Stand-in for the device phone-book plug-in (Contacts, Contact): the CSV named by env GAME_CONTACTS, `name,phone[,email]` a line.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class Contact
{
	public string Name;
	public List<PhoneContact> Phones = new List<PhoneContact> ();
	public List<EmailContact> Emails = new List<EmailContact> ();
}

public class Contacts
{
	public static List<Contact> ContactsList = new List<Contact> ();

	/// <summary>
	/// Fixed here; the plug-in reports the device's network country.
	/// </summary>
	public static string NetworkCountryIso { get { return "es"; } }

	/// <summary>
	/// onLoadFailed is never called; a missing file gives an empty list.
	/// </summary>
	public static void LoadContactList (Action onDone, Action<string> onLoadFailed)
	{
		Engine.Post (() => {
			ContactsList = ReadPhoneBook ();
			onDone ();
		});
	}

	internal static List<Contact> ReadPhoneBook ()
	{
		List<Contact> list = new List<Contact> ();
		string path = Environment.GetEnvironmentVariable ("GAME_CONTACTS");
		if (string.IsNullOrEmpty (path) || !File.Exists (path)) return list;
		foreach (string line in File.ReadAllLines (path)) {
			string[] f = line.Split (',');
			if (f.Length < 2) continue;
			Contact c = new Contact { Name = f[0].Trim () };
			c.Phones.Add (new PhoneContact { Number = f[1].Trim () });
			if (f.Length > 2 && f[2].Trim () != "") c.Emails.Add (new EmailContact { Address = f[2].Trim () });
			list.Add (c);
		}
		return list;
	}
}
