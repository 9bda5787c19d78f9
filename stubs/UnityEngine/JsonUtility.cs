// Stand-in for the Unity engine's JsonUtility: public and [SerializeField] fields to and from JSON.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine
{
	public static class JsonUtility
	{
		static IEnumerable<FieldInfo> Fields (Type t)
		{
			foreach (FieldInfo f in t.GetFields (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				if (Engine.Serialized (f)) yield return f;
		}

		public static string ToJson (object obj)
		{
			Dictionary<string, object> d = new Dictionary<string, object> ();
			foreach (FieldInfo f in Fields (obj.GetType ())) d [f.Name] = f.GetValue (obj);
			// Nested values go through System.Text.Json defaults, which write public properties
			// and skip fields, unlike Unity's field rules.
			return JsonSerializer.Serialize (d);
		}

		public static T FromJson<T> (string json)
		{
			try {
				object obj = RuntimeHelpers.GetUninitializedObject (typeof (T));
				using (JsonDocument doc = JsonDocument.Parse (json)) {
					JsonElement e;
					foreach (FieldInfo f in Fields (typeof (T)))
						if (doc.RootElement.TryGetProperty (f.Name, out e)) f.SetValue (obj, e.Deserialize (f.FieldType));
				}
				return (T)obj;
			} catch (JsonException e) {
				throw new ArgumentException ("JSON parse error: " + e.Message);
			}
		}
	}
}
