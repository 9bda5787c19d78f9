// Stand-in for the JsonOrg JSON types the Kii Cloud SDK ships (JsonArray as the code uses it).
namespace JsonOrg
{
	public class JsonArray
	{
		internal System.Text.Json.Nodes.JsonArray a;

		public JsonArray() { a = new System.Text.Json.Nodes.JsonArray(); }
		internal JsonArray(System.Text.Json.Nodes.JsonArray a) { this.a = a; }

		public JsonArray Put(object value) { a.Add(KiiCorp.Cloud.Storage.KiiStore.ToNode(value)); return this; }

		public int Length() { return a.Count; }

		public string GetString(int index) { return KiiCorp.Cloud.Storage.KiiStore.Str(a[index]); }
	}
}
