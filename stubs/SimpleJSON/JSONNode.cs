// Stand-in for the SimpleJSON library's JSONNode (read side, on System.Text.Json); JSON.Parse is in src.
using System.Globalization;
using System.Text.Json;

namespace SimpleJSON
{
	public class JSONNode
	{
		readonly JsonElement e;
		readonly bool missing;

		JSONNode (JsonElement e, bool missing) { this.e = e; this.missing = missing; }

		static readonly JSONNode Missing = new JSONNode (default (JsonElement), true);

		// An empty text gives null, as SimpleJSON does; malformed text throws.
		public static JSONNode Parse (string aJSON)
		{
			if (string.IsNullOrWhiteSpace (aJSON)) return null;
			using (JsonDocument d = JsonDocument.Parse (aJSON))
				return new JSONNode (d.RootElement.Clone (), false);
		}

		JsonValueKind Kind { get { return missing ? JsonValueKind.Undefined : e.ValueKind; } }

		// A missing key or index gives a node that == null and whose Value is "".
		public JSONNode this[string aKey] {
			get {
				JsonElement v;
				return Kind == JsonValueKind.Object && e.TryGetProperty (aKey, out v) ? new JSONNode (v, false) : Missing;
			}
		}

		public JSONNode this[int aIndex] {
			get { return Kind == JsonValueKind.Array && aIndex >= 0 && aIndex < e.GetArrayLength () ? new JSONNode (e[aIndex], false) : Missing; }
		}

		public int Count {
			get {
				if (Kind == JsonValueKind.Array) return e.GetArrayLength ();
				int n = 0;
				if (Kind == JsonValueKind.Object) foreach (JsonProperty p in e.EnumerateObject ()) n++;
				return n;
			}
		}

		public string Value {
			get {
				switch (Kind) {
				case JsonValueKind.String: return e.GetString ();
				case JsonValueKind.Number: case JsonValueKind.True: case JsonValueKind.False: case JsonValueKind.Null: return e.GetRawText ();
				default: return "";
				}
			}
		}

		public double AsDouble { get { double v; return double.TryParse (Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0.0; } }
		public int AsInt { get { return (int)AsDouble; } }
		public float AsFloat { get { return (float)AsDouble; } }
		public bool AsBool { get { bool v; return bool.TryParse (Value, out v) ? v : !string.IsNullOrEmpty (Value); } }

		bool IsNull { get { return Kind == JsonValueKind.Undefined || Kind == JsonValueKind.Null; } }

		public static implicit operator string (JSONNode d) { return d == null ? null : d.Value; }
		public static implicit operator int (JSONNode d) { return d == null ? 0 : d.AsInt; }
		public static implicit operator float (JSONNode d) { return d == null ? 0 : d.AsFloat; }
		public static implicit operator double (JSONNode d) { return d == null ? 0 : d.AsDouble; }
		public static implicit operator bool (JSONNode d) { return d == null ? false : d.AsBool; }

		public static bool operator == (JSONNode a, object b)
		{
			if (ReferenceEquals (a, b)) return true;
			JSONNode bn = b as JSONNode;
			return (ReferenceEquals (a, null) || a.IsNull) && (ReferenceEquals (b, null) || (bn != null && bn.IsNull));
		}

		public static bool operator != (JSONNode a, object b) { return !(a == b); }

		// As SimpleJSON's JSONString: a string node equals the same string.
		public override bool Equals (object obj)
		{
			string s = obj as string;
			if (s != null) return Kind == JsonValueKind.String && e.GetString () == s;
			return this == obj;
		}

		public override int GetHashCode () { return Value.GetHashCode (); }

		public override string ToString () { return missing ? "" : e.GetRawText (); }
	}
}
