// Stand-in for the UnityAndroidPermissions plug-in: a device that grants every permission, answering on a later frame.
using System;
using System.Collections.Generic;
using UnityEngine;

public class AndroidPermissionsManager
{
	static readonly HashSet<string> granted = new HashSet<string> ();

	public static bool IsPermissionGranted (string permissionName) { return granted.Contains (permissionName); }

	public static void RequestPermission (string[] permissionNames, AndroidPermissionCallback callback)
	{
		Engine.Post (() => {
			foreach (string p in permissionNames) {
				granted.Add (p);
				Debug.Log ("Permission granted: " + p);
				if (callback.onGranted != null) callback.onGranted (p);
			}
		});
	}
}

public class AndroidPermissionCallback
{
	internal readonly Action<string> onGranted;

	public AndroidPermissionCallback (Action<string> onGrantedCallback, Action<string> onDeniedCallback, Action<string> onDeniedAndDontAskAgainCallback)
	{
		// The device stand-in never denies, so only the granted callback is kept.
		onGranted = onGrantedCallback;
	}
}

// Named by RegisterViewController's permissionQueue; nothing in it is used.
public class AndroidPermission { }
