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
				callback.OnPermissionGranted (p);
			}
		});
	}
}

public class AndroidPermissionCallback
{
	readonly Action<string> onGranted;

	public AndroidPermissionCallback (Action<string> onGrantedCallback, Action<string> onDeniedCallback, Action<string> onDeniedAndDontAskAgainCallback)
	{
		// The device stand-in never denies, so only the granted callback is kept.
		onGranted = onGrantedCallback;
	}

	public virtual void OnPermissionGranted (string permissionName) { if (onGranted != null) onGranted (permissionName); }
}

// Named by RegisterViewController's permissionQueue; nothing in it is used.
public class AndroidPermission { }
