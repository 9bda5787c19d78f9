// Stand-in for the Kii Cloud SDK's KiiGroup (owner, members, name, buckets, topics), kept in the in-process store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace KiiCorp.Cloud.Storage
{
	public class KiiGroup
	{
		string id;
		string name;
		string owner;
		List<string> adds = new List<string>();
		List<string> removes = new List<string>();

		internal KiiGroup(string id, string name, IList<KiiUser> members)
		{
			this.id = id;
			this.name = name;
			if (members != null) adds.AddRange(members.Select(m => m.ID));
		}

		public string ID { get { return id; } }
		public string Name { get { return name; } }
		public Uri Uri { get { return new Uri("kiicloud://groups/" + id); } }
		public KiiUser Owner { get { return owner == null ? null : KiiUser.UserWithID(owner); } }

		public static KiiGroup GroupWithID(string id) { return new KiiGroup(id, null, null); }

		public static KiiGroup CreateByUri(Uri uri) { return GroupWithID(uri.ToString().Split('/').Last()); }

		JsonObject Record() { return KiiStore.Record(KiiStore.Section("groups"), id, "GROUP_NOT_FOUND"); }

		void Fill(JsonObject rec)
		{
			name = KiiStore.Str(rec["name"]);
			owner = KiiStore.Str(rec["owner"]);
		}

		internal static List<KiiGroup> Where(Func<JsonObject, bool> test)
		{
			List<KiiGroup> list = new List<KiiGroup>();
			foreach (var p in KiiStore.Section("groups"))
			{
				if (!test(p.Value.AsObject())) continue;
				KiiGroup g = GroupWithID(p.Key);
				g.Fill(p.Value.AsObject());
				list.Add(g);
			}
			return list;
		}

		void Create(string newId)
		{
			if (KiiUser.CurrentUser == null) throw new UnauthorizedException("not logged in");
			if (KiiStore.Section("groups")[newId] != null) throw new ConflictException("GROUP_ALREADY_EXISTS");
			JsonArray members = new JsonArray(KiiUser.CurrentUser.ID);
			foreach (string m in adds.Distinct()) if (m != KiiUser.CurrentUser.ID) members.Add(m);
			KiiStore.Section("groups")[newId] = new JsonObject { ["name"] = name, ["owner"] = KiiUser.CurrentUser.ID, ["members"] = members, ["_created"] = KiiStore.Now() };
			id = newId;
			adds.Clear();
			Fill(Record());
			KiiStore.Save();
		}

		public static void RegisterGroupWithID(string id, string name, IList<KiiUser> members, KiiGenericsCallback<KiiGroup> callback)
		{
			KiiGroup g = new KiiGroup(null, name, members);
			KiiStore.Run(() => { g.Create(id); return g; }, (r, e) => callback(g, e));
		}

		public void Save(KiiGroupCallback callback)
		{
			KiiStore.Run(() =>
			{
				if (id == null) { Create(KiiStore.NewId()); return this; }
				JsonArray members = Record()["members"].AsArray();
				foreach (string m in adds) if (!members.Any(n => KiiStore.Str(n) == m)) members.Add(m);
				foreach (string m in removes) KiiStore.RemoveValue(members, m);
				adds.Clear();
				removes.Clear();
				KiiStore.Save();
				return this;
			}, (g, e) => callback(this, e));
		}

		public void Refresh(KiiGroupCallback callback) { KiiStore.Run(() => { Fill(Record()); return this; }, (g, e) => callback(this, e)); }

		public void Delete(KiiGroupCallback callback)
		{
			KiiStore.Run(() => { Record(); KiiStore.Section("groups").Remove(id); KiiStore.Save(); return this; }, (g, e) => callback(this, e));
		}

		public void ChangeName(string newName, KiiGroupCallback callback)
		{
			KiiStore.Run(() => { Record()["name"] = newName; name = newName; KiiStore.Save(); return this; }, (g, e) => callback(this, e));
		}

		public void ListMembers(KiiUserListCallback callback)
		{
			KiiStore.Run<IList<KiiUser>>(() => Record()["members"].AsArray().Select(n => KiiUser.UserWithID(KiiStore.Str(n))).ToList(), (l, e) => callback(l, e));
		}

		public void AddUser(KiiUser user) { adds.Add(user.ID); removes.Remove(user.ID); }

		public void RemoveUser(KiiUser user) { removes.Add(user.ID); adds.Remove(user.ID); }

		public KiiBucket Bucket(string bucketName) { return new KiiBucket("groups/" + id + "/buckets/" + bucketName, bucketName); }

		public KiiTopic Topic(string topicName) { return new KiiTopic("groups/" + id + "/topics/" + topicName, topicName); }

		public void ListTopics(KiiGenericsCallback<KiiListResult<KiiTopic>> callback) { KiiTopic.List("groups/" + id + "/", callback); }
	}
}
