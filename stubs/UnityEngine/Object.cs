// Stand-in for the Unity engine's Object base class: names, destroyed-is-null, Instantiate/Destroy/Find.
using System.Linq;

namespace UnityEngine
{
	public class Object
	{
		static int nextId;
		readonly int id = ++nextId;
		string objectName = "";
		internal bool destroyed;
		public HideFlags hideFlags;

		public virtual string name { get { return objectName; } set { objectName = value; } }

		public override string ToString () { return name + " (" + GetType ().FullName + ")"; }
		public override bool Equals (object o) { return o is Object ? this == (Object)o : (o == null && destroyed); }
		public override int GetHashCode () { return id; }

		public static bool operator == (Object a, Object b)
		{
			bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
			if (aNull || bNull) return aNull && bNull;
			return ReferenceEquals (a, b);
		}
		public static bool operator != (Object a, Object b) { return !(a == b); }
		public static implicit operator bool (Object o) { return o != null; }

		public static void Destroy (Object obj) { if (obj != null) Engine.destroys.Add (obj); }
		public static void DontDestroyOnLoad (Object target)
		{
			GameObject go = target is Component ? ((Component)target).gameObject : target as GameObject;
			// This marks the hierarchy's root, whereas Unity honors this call only for root
			// objects.
			if (go != null) go.transform.root.gameObject.dontDestroy = true;
		}

		public static T FindObjectOfType<T> () where T : Object { return Engine.FindAll (typeof (T), false).Cast<T> ().FirstOrDefault (); }
		public static T[] FindObjectsOfType<T> (bool includeInactive = false) where T : Object { return Engine.FindAll (typeof (T), includeInactive).Cast<T> ().ToArray (); }

		internal Object CloneObject () { Object o = (Object)MemberwiseClone (); o.destroyed = false; return o; }

		public static Object Instantiate (Object original, Transform parent) { return Engine.Clone (original, parent); }
		public static T Instantiate<T> (T original, Transform parent) where T : Object { return (T)Instantiate ((Object)original, parent); }
	}
}
