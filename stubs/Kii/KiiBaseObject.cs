// Stand-in for the Kii Cloud SDK's KiiBaseObject: the JSON fields of an object or a user with typed readers.
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace KiiCorp.Cloud.Storage
{
	public abstract class KiiBaseObject
	{
		internal JsonObject data = new JsonObject();
		internal HashSet<string> dirty = new HashSet<string>();
		internal HashSet<string> removed = new HashSet<string>();

		public object this[string key]
		{
			get { JsonNode n; return data.TryGetPropertyValue(key, out n) ? KiiStore.FromNode(n) : null; }
			set { data[key] = KiiStore.ToNode(value); dirty.Add(key); removed.Remove(key); }
		}

		public bool Has(string key) { return data.ContainsKey(key); }

		internal void Remove(string key) { data.Remove(key); dirty.Remove(key); removed.Add(key); }

		public string GetString(string key) { return KiiStore.Str(KiiStore.Field(data, key)); }

		public int GetInt(string key) { return (int)KiiStore.Num(KiiStore.Field(data, key), key); }

		public int GetInt(string key, int fallback) { return Has(key) ? GetInt(key) : fallback; }

		public double GetDouble(string key) { return KiiStore.Num(KiiStore.Field(data, key), key); }

		public System.Uri GetUri(string key) { return new System.Uri(GetString(key)); }

		public bool GetBoolean(string key) { return KiiStore.Bool(KiiStore.Field(data, key), key); }

		public JsonOrg.JsonArray GetJsonArray(string key)
		{
			JsonArray a = KiiStore.Field(data, key) as JsonArray;
			if (a == null) throw new IllegalKiiBaseObjectFormatException("no array at " + key);
			return new JsonOrg.JsonArray((JsonArray)a.DeepClone());
		}

		// Takes a stored record's fields, with no local changes.
		internal void Fill(JsonObject record)
		{
			data = (JsonObject)record.DeepClone();
			dirty.Clear();
			removed.Clear();
		}

		// Writes the local changes into a stored record.
		internal void ApplyTo(JsonObject record)
		{
			foreach (string k in dirty) record[k] = data[k] == null ? null : data[k].DeepClone();
			foreach (string k in removed) record.Remove(k);
			dirty.Clear();
			removed.Clear();
		}
	}
}
