// Stand-in for the Kii Cloud SDK's query types: KiiQuery, KiiClause, FieldType, KiiQueryResult, KiiListResult.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace KiiCorp.Cloud.Storage
{
	public enum FieldType { STRING }

	public class KiiQuery
	{
		internal KiiClause clause;
		internal string sortField;
		internal bool descending;

		public KiiQuery() { }
		public KiiQuery(KiiClause clause) { this.clause = clause; }

		public int Limit { get; set; }

		public void SortByAsc(string field) { sortField = field; descending = false; }
		public void SortByDesc(string field) { sortField = field; descending = true; }
	}

	public class KiiClause
	{
		internal Func<JsonObject, bool> test;

		KiiClause(Func<JsonObject, bool> test) { this.test = test; }

		// Numbers by value, strings by ordinal, booleans by equality; null when the two can't be compared.
		static int? Compare(JsonNode a, JsonNode b)
		{
			if (!(a is JsonValue) || !(b is JsonValue)) return null;
			JsonValueKind ka = a.GetValueKind(), kb = b.GetValueKind();
			if (ka == JsonValueKind.Number && kb == JsonValueKind.Number) return KiiStore.Dbl(a).CompareTo(KiiStore.Dbl(b));
			if (ka == JsonValueKind.String && kb == JsonValueKind.String) return string.CompareOrdinal(a.GetValue<string>(), b.GetValue<string>());
			if ((ka == JsonValueKind.True || ka == JsonValueKind.False) && (kb == JsonValueKind.True || kb == JsonValueKind.False)) return ((int)ka).CompareTo((int)kb);
			return null;
		}

		internal static readonly IComparer<JsonNode> Order = Comparer<JsonNode>.Create((a, b) =>
			Compare(a, b) ?? ((a == null ? -1 : (int)a.GetValueKind()) - (b == null ? -1 : (int)b.GetValueKind())));

		static KiiClause Where(string key, object value, Func<int, bool> ok)
		{
			JsonNode v = KiiStore.ToNode(value);
			return new KiiClause(o => { int? c = Compare(o[key], v); return c != null && ok(c.Value); });
		}

		public static KiiClause Equals(string key, object value) { return Where(key, value, c => c == 0); }
		public static KiiClause GreaterThan(string key, object value) { return Where(key, value, c => c > 0); }
		public static KiiClause LessThanOrEqual(string key, object value) { return Where(key, value, c => c <= 0); }

		public static KiiClause StartsWith(string key, string prefix)
		{
			return new KiiClause(o => o[key] is JsonValue && o[key].GetValueKind() == JsonValueKind.String && o[key].GetValue<string>().StartsWith(prefix, StringComparison.Ordinal));
		}

		public static KiiClause HasField(string key, FieldType type)
		{
			// The type argument is not read in this stub, so only a string value counts as having
			// the field, unlike the Kii SDK, where the FieldType chosen (string, integer, decimal
			// or boolean) decides what matches.
			return new KiiClause(o => o[key] is JsonValue && o[key].GetValueKind() == JsonValueKind.String);
		}

		public static KiiClause And(params KiiClause[] clauses) { return new KiiClause(o => clauses.All(c => c.test(o))); }
		public static KiiClause Or(params KiiClause[] clauses) { return new KiiClause(o => clauses.Any(c => c.test(o))); }
		public static KiiClause Not(KiiClause clause) { return new KiiClause(o => !clause.test(o)); }
	}

	public class KiiQueryResult<T> : List<T> { }

	public class KiiListResult<T>
	{
		internal IList<T> result;

		internal KiiListResult(IList<T> result) { this.result = result; }
	}
}
