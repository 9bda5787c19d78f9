// Stand-in for the Kii Cloud server: the in-process store kept as GAME_DATA_DIR/kii.json (first made from seed.json).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;

namespace KiiCorp.Cloud.Storage
{
	internal static class KiiStore
	{
		static JsonObject root;
		// The device's network, which only a test's own call takes down: how many more requests go through before
		// each later one fails with NetworkException, as with no network (-1: all go through).
		internal static int RequestsLeft = -1;
		static DateTime written;
		static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

		internal static string FilePath { get { return Path.Combine(Application.persistentDataPath, "kii.json"); } }
		internal static string BodyDir { get { return Path.Combine(Application.persistentDataPath, "kii_bodies"); } }

		// The store; read again when kii.json was deleted (reset) or edited by hand since the last write.
		internal static JsonObject Root
		{
			get
			{
				string p = FilePath;
				if (root == null || !File.Exists(p) || File.GetLastWriteTimeUtc(p) != written)
				{
					string seed = Path.Combine(AppContext.BaseDirectory, "seed.json");
					string text = File.Exists(p) ? File.ReadAllText(p) : File.Exists(seed) ? File.ReadAllText(seed) : "{}";
					root = JsonNode.Parse(text).AsObject();
					foreach (string k in new[] { "users", "groups", "buckets", "bodies", "topics", "subscriptions", "installations" })
						if (root[k] == null) root[k] = new JsonObject();
					foreach (string k in new[] { "acl", "mail" })
						if (root[k] == null) root[k] = new JsonArray();
					Save();
				}
				return root;
			}
		}

		internal static JsonObject Section(string name) { return Root[name].AsObject(); }

		// A bucket's objects; a user's or a group's buckets need a logged-in user, as on the server.
		internal static JsonObject Bucket(string key)
		{
			if (!key.StartsWith("buckets/") && KiiUser.CurrentUser == null) throw new UnauthorizedException("LOGIN_REQUIRED");
			return Child(Section("buckets"), key);
		}

		// A stored user, group or object by id; none (or no id) is the server's not-found error.
		internal static JsonObject Record(JsonObject section, string id, string notFound)
		{
			JsonNode n = id == null ? null : section[id];
			if (n == null) throw new NotFoundException(notFound + " " + id);
			return n.AsObject();
		}

		internal static void RemoveValue(JsonArray a, string value)
		{
			foreach (JsonNode n in a.Where(n => Str(n) == value).ToList()) a.Remove(n);
		}

		internal static JsonObject Child(JsonObject parent, string key)
		{
			if (parent[key] == null) parent[key] = new JsonObject();
			return parent[key].AsObject();
		}

		internal static void Save()
		{
			Directory.CreateDirectory(Application.persistentDataPath);
			File.WriteAllText(FilePath, root.ToJsonString(Pretty));
			written = File.GetLastWriteTimeUtc(FilePath);
		}

		internal static string NewId() { return Guid.NewGuid().ToString(); }

		internal static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

		// Records what a mail/SMS would carry, where a run can read it.
		internal static void Send(string kind, string to, string text)
		{
			Root["mail"].AsArray().Add(new JsonObject { ["kind"] = kind, ["to"] = to, ["text"] = text, ["time"] = Now() });
			Save();
			Debug.Log("KII " + kind + " to " + to + ": " + text);
		}

		// Does the work now and hands the result to the SDK callback on a later frame.
		internal static void Run<T>(Func<T> work, Action<T, Exception> callback)
		{
			T result = default(T);
			Exception error = RequestsLeft == 0 ? new NetworkException() : null;
			if (RequestsLeft > 0) RequestsLeft--;
			if (error == null)
				try { result = work(); }
				catch (Exception e) { error = e; }
			Engine.Post(() => callback(result, error));
		}

		internal static void Run(Action work, Action<Exception> callback)
		{
			Run<object>(() => { work(); return null; }, (r, e) => callback(e));
		}

		internal static JsonNode ToNode(object v)
		{
			if (v == null) return null;
			if (v is JsonNode) return ((JsonNode)v).DeepClone();
			if (v is JsonOrg.JsonArray) return ((JsonOrg.JsonArray)v).a.DeepClone();
			if (v is string) return JsonValue.Create((string)v);
			if (v is bool) return JsonValue.Create((bool)v);
			if (v is int || v is long || v is short || v is byte) return JsonValue.Create(Convert.ToInt64(v));
			if (v is float) return JsonValue.Create((double)(decimal)(float)v);
			if (v is double || v is decimal) return JsonValue.Create(Convert.ToDouble(v));
			return JsonValue.Create(v.ToString());
		}

		internal static object FromNode(JsonNode n)
		{
			if (n == null) return null;
			if (n is JsonArray) return new JsonOrg.JsonArray((JsonArray)n.DeepClone());
			if (n is JsonObject) return n.ToJsonString();
			switch (n.GetValueKind())
			{
				case JsonValueKind.String: return n.GetValue<string>();
				case JsonValueKind.True: return true;
				case JsonValueKind.False: return false;
			}
			double d = KiiStore.Dbl(n);
			if (d == Math.Floor(d) && Math.Abs(d) < 9e15) { long l = (long)d; return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l; }
			return d;
		}

		internal static double Dbl(JsonNode n) { return double.Parse(n.ToJsonString(), CultureInfo.InvariantCulture); }

		// Readers coerce as JSON readers do: GetInt of "5" is 5, GetString of 5 is "5".
		internal static string Str(JsonNode n)
		{
			if (n == null) return null;
			return n is JsonValue && n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString();
		}

		internal static double Num(JsonNode n, string key)
		{
			if (n is JsonValue)
			{
				switch (n.GetValueKind())
				{
					case JsonValueKind.Number: return KiiStore.Dbl(n);
					case JsonValueKind.True: return 1;
					case JsonValueKind.False: return 0;
					case JsonValueKind.String:
						double d;
						if (double.TryParse(n.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
						break;
				}
			}
			throw new IllegalKiiBaseObjectFormatException("no number at " + key);
		}

		internal static bool Bool(JsonNode n, string key)
		{
			if (n is JsonValue)
			{
				JsonValueKind k = n.GetValueKind();
				if (k == JsonValueKind.True || k == JsonValueKind.False) return k == JsonValueKind.True;
				if (k == JsonValueKind.String && (n.GetValue<string>() == "true" || n.GetValue<string>() == "false")) return n.GetValue<string>() == "true";
			}
			throw new IllegalKiiBaseObjectFormatException("no boolean at " + key);
		}

		internal static JsonNode Field(JsonObject data, string key)
		{
			JsonNode n;
			if (!data.TryGetPropertyValue(key, out n) || n == null) throw new IllegalKiiBaseObjectFormatException("no field " + key);
			return n;
		}
	}
}
