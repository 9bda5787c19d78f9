// Stand-in for the Unity engine's Object base class: names, destroyed-is-null, Instantiate/Destroy/Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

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

		public static void Destroy (Object obj) { Destroy (obj, 0f); }
		public static void Destroy (Object obj, float t) { if (obj != null) Engine.QueueDestroy (obj, t); }
		public static void DestroyImmediate (Object obj) { if (obj != null) Engine.DestroyNow (obj); }
		public static void DontDestroyOnLoad (Object target)
		{
			GameObject go = target is Component ? ((Component)target).gameObject : target as GameObject;
			if (go != null) go.transform.root.gameObject.dontDestroy = true;
		}

		public static T FindObjectOfType<T> () where T : Object { return Engine.FindAll (typeof (T), false).Cast<T> ().FirstOrDefault (); }
		public static T[] FindObjectsOfType<T> (bool includeInactive = false) where T : Object { return Engine.FindAll (typeof (T), includeInactive).Cast<T> ().ToArray (); }

		internal Object CloneObject () { Object o = (Object)MemberwiseClone (); o.destroyed = false; return o; }

		public static Object Instantiate (Object original) { return Engine.Clone (original, null, false, null, null); }
		public static Object Instantiate (Object original, Transform parent) { return Engine.Clone (original, parent, false, null, null); }
		public static Object Instantiate (Object original, Transform parent, bool worldPositionStays) { return Engine.Clone (original, parent, worldPositionStays, null, null); }
		public static Object Instantiate (Object original, Vector3 position, Quaternion rotation) { return Engine.Clone (original, null, true, position, rotation); }
		public static Object Instantiate (Object original, Vector3 position, Quaternion rotation, Transform parent) { return Engine.Clone (original, parent, true, position, rotation); }
		public static T Instantiate<T> (T original) where T : Object { return (T)Instantiate ((Object)original); }
		public static T Instantiate<T> (T original, Transform parent) where T : Object { return (T)Instantiate ((Object)original, parent); }
		public static T Instantiate<T> (T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Instantiate ((Object)original, parent, worldPositionStays); }
		public static T Instantiate<T> (T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Instantiate ((Object)original, position, rotation); }
		public static T Instantiate<T> (T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { return (T)Instantiate ((Object)original, position, rotation, parent); }
	}
}
