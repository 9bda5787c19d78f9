// Stand-in for the Kii Cloud SDK's Kii entry point (app buckets, groups, topics) and its callback delegates.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace KiiCorp.Cloud.Storage
{
	public delegate void KiiCallback(Exception e);
	public delegate void KiiUserCallback(KiiUser user, Exception e);
	public delegate void KiiUserListCallback(IList<KiiUser> list, Exception e);
	public delegate void KiiGroupCallback(KiiGroup group, Exception e);
	public delegate void KiiGroupListCallback(IList<KiiGroup> list, Exception e);
	public delegate void KiiGenericsCallback<T>(T result, Exception e);
	public delegate void KiiObjectCallback(KiiObject obj, Exception e);
	public delegate void KiiQueryCallback<T>(KiiQueryResult<T> result, Exception e);
	public delegate void KiiObjectPublishCallback(KiiObject obj, string url, Exception e);
	public delegate void KiiObjectBodyProgressPercentageCallback(KiiObject obj, float progress);
	public delegate void KiiObjectBodyDownloadCallback(KiiObject obj, Stream s, Exception e);
	public delegate void KiiTopicCallback(KiiTopic topic, Exception e);
	public delegate void KiiPushMessageCallback(KiiPushMessage message, Exception e);
	public delegate void KiiSubscriptionCallback(KiiSubscribable target, Exception e);
	public delegate void KiiCheckSubscriptionCallback(KiiSubscribable target, bool isSubscribed, Exception e);
	public delegate void KiiACLCallback<T, U>(KiiACLEntry<T, U> entry, Exception e);

	public static class Kii
	{
		public static KiiBucket Bucket(string name) { return new KiiBucket("buckets/" + name, name); }

		public static KiiTopic Topic(string name) { return new KiiTopic("topics/" + name, name); }

		public static KiiGroup Group(string name, IList<KiiUser> members) { return new KiiGroup(null, name, members); }

		public static void ListTopics(KiiGenericsCallback<KiiListResult<KiiTopic>> callback) { KiiTopic.List("", callback); }
	}
}
