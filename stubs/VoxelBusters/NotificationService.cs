// Stand-in for VoxelBusters Cross Platform Native Plugins' local notifications: keeps and prints what is scheduled.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VoxelBusters.NativePlugins;

public class NPBinding
{
	public static readonly NotificationService NotificationService = new NotificationService ();
}

namespace VoxelBusters.NativePlugins
{
	public enum eNotificationRepeatInterval { NONE }

	public class NotificationService
	{
		public static List<CrossPlatformNotification> scheduled = new List<CrossPlatformNotification> ();

		/// <summary>
		/// Only lists and logs the notification, returning the list's new count as ID; unlike the
		/// plugin, nothing reaches the device.
		/// </summary>
		public string ScheduleLocalNotification (CrossPlatformNotification _notification)
		{
			scheduled.Add (_notification);
			Debug.Log ("Notification " + scheduled.Count + " at " + _notification.FireDate.ToString ("yyyy-MM-dd HH:mm:ss") + ": "
				+ _notification.AndroidProperties.ContentTitle + " - " + _notification.AlertBody);
			return scheduled.Count.ToString ();
		}
	}

	public class CrossPlatformNotification
	{
		public string AlertBody;
		public DateTime FireDate;
		public eNotificationRepeatInterval RepeatInterval;
		public IDictionary UserInfo;
		public string SoundName;
		public iOSSpecificProperties iOSProperties;
		public AndroidSpecificProperties AndroidProperties;

		public class iOSSpecificProperties
		{
			public bool HasAction;
			public string AlertAction;
		}

		public class AndroidSpecificProperties
		{
			public string ContentTitle;
			public string TickerText;
			public string LargeIcon;
		}
	}
}
