// Stand-in for the Kii Cloud SDK's KiiObject (JSON fields, save/refresh/delete, body upload/download/publish) in the in-process store.
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace KiiCorp.Cloud.Storage
{
	public class KiiObject : KiiBaseObject
	{
		internal string bucket;
		string id;

		internal KiiObject(string bucket, string id) { this.bucket = bucket; this.id = id; }

		public string ID { get { return id; } }
		public Uri Uri { get { return new Uri("kiicloud://" + bucket + "/objects/" + id); } }

		public static KiiObject CreateByUri(Uri uri)
		{
			string s = uri.ToString().Substring("kiicloud://".Length);
			int i = s.LastIndexOf("/objects/");
			return new KiiObject(s.Substring(0, i), s.Substring(i + 9));
		}

		string BodyPath { get { return Path.Combine(KiiStore.BodyDir, id); } }

		JsonObject Objects { get { return KiiStore.Bucket(bucket); } }

		JsonObject Record() { return KiiStore.Record(Objects, id, "OBJECT_NOT_FOUND"); }

		// Creates the object, or writes the changed fields (all fields when whole) into the stored one.
		void Store(bool whole)
		{
			JsonObject rec;
			long now = KiiStore.Now();
			if (id == null || Objects[id] == null)
			{
				if (id == null) id = KiiStore.NewId();
				rec = (JsonObject)data.DeepClone();
				rec["_id"] = id;
				rec["_created"] = now;
				Objects[id] = rec;
			}
			else if (whole)
			{
				JsonObject old = Record();
				rec = (JsonObject)data.DeepClone();
				foreach (string k in new[] { "_id", "_created", "_bodyType" })
					if (old[k] != null) rec[k] = old[k].DeepClone(); else rec.Remove(k);
				Objects[id] = rec;
			}
			else
			{
				rec = Record();
				ApplyTo(rec);
			}
			rec["_modified"] = now;
			KiiStore.Save();
			Fill(rec);
		}

		public void Save() { Store(false); }

		public void Save(KiiObjectCallback callback) { KiiStore.Run(() => Store(false), e => callback(this, e)); }

		/// <summary>
		/// overwrite is ignored, so the save always goes through; in the SDK, false makes it fail
		/// when the stored object has changed since it was read.
		/// </summary>
		public void Save(bool overwrite, KiiObjectCallback callback) { Save(callback); }

		/// <summary>
		/// Again overwrite is ignored, so no conflict is ever raised.
		/// </summary>
		public void SaveAllFields(bool overwrite, KiiObjectCallback callback) { KiiStore.Run(() => Store(true), e => callback(this, e)); }

		public void Refresh(KiiObjectCallback callback) { KiiStore.Run(() => Fill(Record()), e => callback(this, e)); }

		public void Delete(KiiObjectCallback callback)
		{
			KiiStore.Run(() =>
			{
				Record();
				Objects.Remove(id);
				if (File.Exists(BodyPath)) File.Delete(BodyPath);
				KiiStore.Save();
				return this;
			}, (o, e) => callback(this, e));
		}

		public void UploadBody(string contentType, Stream stream, KiiObjectCallback callback, KiiObjectBodyProgressPercentageCallback progress)
		{
			KiiStore.Run(() =>
			{
				JsonObject rec = Record();
				Directory.CreateDirectory(KiiStore.BodyDir);
				using (FileStream f = new FileStream(BodyPath, FileMode.Create)) stream.CopyTo(f);
				rec["_bodyType"] = contentType;
				rec["_modified"] = KiiStore.Now();
				KiiStore.Save();
				Fill(rec);
			}, e =>
			{
				// Progress is reported once, as 1, after success; the SDK reports it as the upload
				// goes.
				if (e == null && progress != null) progress(this, 1f);
				callback(this, e);
			});
		}

		public void DownloadBody(Stream output, KiiObjectBodyDownloadCallback callback, KiiObjectBodyProgressPercentageCallback progress)
		{
			KiiStore.Run(() =>
			{
				if (id == null || !File.Exists(BodyPath)) throw new NotFoundException("OBJECT_BODY_NOT_FOUND " + id);
				using (FileStream f = File.OpenRead(BodyPath)) f.CopyTo(output);
				output.Flush();
				if (output.CanSeek) output.Position = 0;
				return this;
			}, (o, e) =>
			{
				if (e == null && progress != null) progress(this, 1f);
				callback(this, output, e);
			});
		}

		public void DeleteBody(KiiObjectCallback callback)
		{
			KiiStore.Run(() =>
			{
				JsonObject rec = Record();
				if (!File.Exists(BodyPath)) throw new NotFoundException("OBJECT_BODY_NOT_FOUND " + id);
				File.Delete(BodyPath);
				rec.Remove("_bodyType");
				KiiStore.Save();
				Fill(rec);
			}, e => callback(this, e));
		}

		// A published body is the body file itself, read through a file:// URL; like the server's links, each
		// ends in its own token after the last dot (the query, which file:// reads skip).
		public void PublishBody(KiiObjectPublishCallback callback)
		{
			KiiStore.Run(() =>
			{
				if (id == null || !File.Exists(BodyPath)) throw new NotFoundException("OBJECT_BODY_NOT_FOUND " + id);
				return new Uri(Path.GetFullPath(BodyPath)).AbsoluteUri + "?s." + KiiStore.NewId();
			}, (url, e) => callback(this, url, e));
		}

		/// <summary>
		/// Both expiry forms are ignored here, so the link never lapses; the SDK's link stops
		/// working after the given time.
		/// </summary>
		public void PublishBodyExpiresIn(long seconds, KiiObjectPublishCallback callback) { PublishBody(callback); }

		public void PublishBodyExpiresAt(DateTime expiresAt, KiiObjectPublishCallback callback) { PublishBody(callback); }
	}

	public class KiiBucket : KiiSubscribable
	{
		internal string key;
		string name;

		internal KiiBucket(string key, string name) { this.key = key; this.name = name; }

		public string Name { get { return name; } }

		string KiiSubscribable.Key { get { return key; } }

		public KiiObject NewKiiObject() { return new KiiObject(key, null); }

		public KiiObject NewKiiObject(string id) { return new KiiObject(key, id); }

		public void Query(KiiQuery query, KiiQueryCallback<KiiObject> callback)
		{
			KiiStore.Run(() =>
			{
				var list = KiiStore.Bucket(key).Where(p => query.clause == null || query.clause.test(p.Value.AsObject()));
				if (query.sortField != null)
					list = query.descending ? list.OrderByDescending(p => p.Value[query.sortField], KiiClause.Order) : list.OrderBy(p => p.Value[query.sortField], KiiClause.Order);
				if (query.Limit > 0) list = list.Take(query.Limit);
				KiiQueryResult<KiiObject> result = new KiiQueryResult<KiiObject>();
				foreach (var p in list)
				{
					KiiObject o = new KiiObject(key, p.Key);
					o.Fill(p.Value.AsObject());
					result.Add(o);
				}
				return result;
			}, (r, e) => callback(r, e));
		}
	}
}
