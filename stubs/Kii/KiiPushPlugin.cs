// Stand-in for the Kii push plug-in for Unity (KiiPushPlugin MonoBehaviour) and the received-message types it hands out.
using System;
using System.Collections.Generic;
using KiiCorp.Cloud.Storage;
using UnityEngine;

namespace KiiCorp.Cloud.Unity
{
	public class KiiPushPlugin : MonoBehaviour
	{
		public delegate void KiiRegisterPushCallback(string pushToken, Exception e);
		public delegate void KiiPushMessageReceivedCallback(ReceivedMessage message);

		static readonly List<KiiPushPlugin> live = new List<KiiPushPlugin>();

		public event KiiPushMessageReceivedCallback OnPushMessageReceived;

		void Awake() { live.Add(this); }

		void OnDestroy() { live.Remove(this); }

		// The device token comes back on a later frame, as from the push service.
		public void RegisterPush(KiiRegisterPushCallback callback) { Engine.Post(() => callback("STAND-IN-DEVICE-TOKEN", null)); }

		internal static void Deliver(ReceivedMessage message)
		{
			foreach (KiiPushPlugin p in live.ToArray())
				if (p != null) Engine.Post(() => { if (p.OnPushMessageReceived != null) p.OnPushMessageReceived(message); });
		}
	}
}

namespace KiiCorp.Cloud.Storage
{
	public abstract class ReceivedMessage
	{
		public enum MessageType { PUSH_TO_USER, KII_NOTIFICATION, KII_MESSAGE }

		public abstract MessageType PushMessageType { get; }
	}

	public class PushToUserMessage : ReceivedMessage
	{
		internal PushToUserMessage(KiiTopic topic) { KiiTopic = topic; }

		public KiiTopic KiiTopic { get; private set; }

		public override MessageType PushMessageType { get { return MessageType.PUSH_TO_USER; } }
	}
}
