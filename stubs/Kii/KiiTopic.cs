// Stand-in for the Kii Cloud SDK's topics, push messages, subscriptions, installations and topic ACL, kept in the in-process store.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;

namespace KiiCorp.Cloud.Storage
{
	public interface KiiSubscribable { string Key { get; } }

	public class KiiTopic : KiiSubscribable
	{
		internal string key;
		string name;

		internal KiiTopic(string key, string name) { this.key = key; this.name = name; }

		public string Name { get { return name; } }

		string KiiSubscribable.Key { get { return key; } }

		bool Stored { get { return KiiStore.Section("topics")[key] != null; } }

		internal static void List(string prefix, KiiGenericsCallback<KiiListResult<KiiTopic>> callback)
		{
			KiiStore.Run(() => new KiiListResult<KiiTopic>(KiiStore.Section("topics").Select(p => p.Key).Where(k => k.StartsWith(prefix + "topics/")).Select(k => new KiiTopic(k, k.Split('/').Last())).ToList()), (r, e) => callback(r, e));
		}

		public void Save(KiiTopicCallback callback)
		{
			KiiStore.Run(() =>
			{
				if (Stored) throw new ConflictException("TOPIC_ALREADY_EXISTS " + key);
				KiiStore.Section("topics")[key] = new JsonObject { ["_created"] = KiiStore.Now() };
				KiiStore.Save();
				return this;
			}, (t, e) => callback(this, e));
		}

		public void Exists(KiiGenericsCallback<bool?> callback) { KiiStore.Run<bool?>(() => Stored, (r, e) => callback(r, e)); }

		public void Delete(KiiTopicCallback callback)
		{
			KiiStore.Run(() =>
			{
				if (!Stored) throw new NotFoundException("TOPIC_NOT_FOUND " + key);
				KiiStore.Section("topics").Remove(key);
				KiiStore.Save();
				return this;
			}, (t, e) => callback(this, e));
		}

		public KiiACLEntry<KiiTopic, TopicAction> Acl(TopicAction action) { return new KiiACLEntry<KiiTopic, TopicAction>(key, action); }

		// Reaches the push plug-in on a later frame when the user logged in here is subscribed.
		public void SendMessage(KiiPushMessage message, KiiPushMessageCallback callback)
		{
			// Only a subscription of the user logged in on this device leads to a delivery, made
			// in-process through the stub plug-in, while the Kii server pushes to every subscribed
			// device.
			KiiStore.Run(() =>
			{
				if (!Stored) throw new NotFoundException("TOPIC_NOT_FOUND " + key);
				Debug.Log("KII PUSH to topic " + key + ": " + message.data.ToJsonString());
				if (KiiUser.CurrentUser != null && KiiPushSubscription.Has(KiiUser.CurrentUser.ID, key))
					KiiCorp.Cloud.Unity.KiiPushPlugin.Deliver(new PushToUserMessage(this));
				return message;
			}, (m, e) => callback(message, e));
		}
	}

	public class KiiPushSubscription
	{
		string user;

		internal KiiPushSubscription(string user) { this.user = user; }

		internal static bool Has(string user, string key)
		{
			JsonNode list = KiiStore.Section("subscriptions")[user];
			return list != null && list.AsArray().Any(n => KiiStore.Str(n) == key);
		}

		public void Subscribe(KiiSubscribable target, KiiSubscriptionCallback callback)
		{
			KiiStore.Run(() =>
			{
				if (target is KiiTopic && KiiStore.Section("topics")[target.Key] == null) throw new NotFoundException("TOPIC_NOT_FOUND " + target.Key);
				if (Has(user, target.Key)) throw new ConflictException("PUSH_SUBSCRIPTION_ALREADY_EXISTS");
				if (KiiStore.Section("subscriptions")[user] == null) KiiStore.Section("subscriptions")[user] = new JsonArray();
				KiiStore.Section("subscriptions")[user].AsArray().Add(target.Key);
				KiiStore.Save();
				return target;
			}, (t, e) => callback(target, e));
		}

		public void Unsubscribe(KiiSubscribable target, KiiSubscriptionCallback callback)
		{
			KiiStore.Run(() =>
			{
				if (!Has(user, target.Key)) throw new NotFoundException("PUSH_SUBSCRIPTION_NOT_FOUND");
				KiiStore.RemoveValue(KiiStore.Section("subscriptions")[user].AsArray(), target.Key);
				KiiStore.Save();
				return target;
			}, (t, e) => callback(target, e));
		}

		public void IsSubscribed(KiiSubscribable target, KiiCheckSubscriptionCallback callback)
		{
			KiiStore.Run(() => Has(user, target.Key), (r, e) => callback(target, r, e));
		}
	}

	public class KiiPushInstallation
	{
		public enum DeviceType { ANDROID, IOS }

		string user;
		bool development;

		internal KiiPushInstallation(string user, bool development) { this.user = user; this.development = development; }

		public void Install(string deviceID, DeviceType deviceType, KiiCallback callback)
		{
			KiiStore.Run(() =>
			{
				JsonObject all = KiiStore.Section("installations");
				all[deviceID] = new JsonObject { ["user"] = user, ["deviceType"] = deviceType.ToString(), ["development"] = development };
				KiiStore.Save();
			}, e => callback(e));
		}
	}

	public enum TopicAction { SUBSCRIBE_TO_TOPIC, SEND_MESSAGE_TO_TOPIC }

	public enum ACLOperation { GRANT }

	public class KiiAnyAuthenticatedUser : KiiSubject
	{
		public static KiiAnyAuthenticatedUser Get() { return new KiiAnyAuthenticatedUser(); }
	}

	public class KiiACLEntry<T, U>
	{
		string target;
		U action;
		KiiSubject subject;

		internal KiiACLEntry(string target, U action) { this.target = target; this.action = action; }

		public KiiACLEntry<T, U> Subject(KiiSubject subject) { this.subject = subject; return this; }

		public void Save(ACLOperation operation, KiiACLCallback<T, U> callback)
		{
			KiiStore.Run(() =>
			{
				string who = subject is KiiUser ? ((KiiUser)subject).ID : "ANY_AUTHENTICATED_USER";
				JsonArray acl = KiiStore.Root["acl"].AsArray();
				if (!acl.Any(n => KiiStore.Str(n["target"]) == target && KiiStore.Str(n["action"]) == action.ToString() && KiiStore.Str(n["subject"]) == who))
					acl.Add(new JsonObject { ["target"] = target, ["action"] = action.ToString(), ["subject"] = who });
				KiiStore.Save();
				return this;
			}, (r, e) => callback(this, e));
		}
	}

	public class KiiPushMessageData
	{
		internal JsonObject data = new JsonObject();

		public KiiPushMessageData Put(string key, object value) { data[key] = KiiStore.ToNode(value); return this; }
	}

	public class APNSData
	{
		/// <summary>
		/// Key and value are dropped in this stub, unlike the Kii SDK, which carries them in the
		/// APNS payload.
		/// </summary>
		public APNSData Put(string key, object value) { return this; }
	}

	public class GCMMessage
	{
		public class Builder { public GCMMessage Build() { return new GCMMessage(); } }

		public static Builder CreateBuilder() { return new Builder(); }
	}

	public class APNSMessage
	{
		public class Builder
		{
			/// <summary>
			/// Alert body, sound and APNS data are ignored in this stub; in the Kii SDK they shape
			/// the iOS notification.
			/// </summary>
			public Builder WithAlertBody(string body) { return this; }
			public Builder WithSound(string sound) { return this; }
			public Builder WithAPNSData(APNSData data) { return this; }
			public APNSMessage Build() { return new APNSMessage(); }
		}

		public static Builder CreateBuilder() { return new Builder(); }
	}

	public class KiiPushMessage
	{
		internal JsonObject data;

		public class Builder
		{
			KiiPushMessage m = new KiiPushMessage();

			internal Builder(KiiPushMessageData data) { m.data = data.data; }
			/// <summary>
			/// The GCM and APNS messages are ignored in this stub, so a push carries only the
			/// generic data, whereas the Kii SDK adds platform-specific payloads.
			/// </summary>
			public Builder WithGCMMessage(GCMMessage message) { return this; }
			public Builder WithAPNSMessage(APNSMessage message) { return this; }
			public KiiPushMessage Build() { return m; }
		}

		public static Builder BuildWith(KiiPushMessageData data) { return new Builder(data); }
	}
}
