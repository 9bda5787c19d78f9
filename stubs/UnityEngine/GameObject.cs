// Stand-in for the Unity engine's GameObject: active state, components, transform hierarchy, Find.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component> ();
		internal bool dontDestroy;
		internal bool active = true;
		Transform tr;

		public string tag = "Untagged";

		public GameObject () : this ("New Game Object") { }
		public GameObject (string name)
		{
			this.name = name;
			// Every object gets a RectTransform here, where Unity gives a new GameObject a plain
			// Transform.
			tr = new RectTransform ();
			tr.go = this;
			this.components.Add (tr);
			Engine.objects.Add (this);
		}

		public Transform transform { get { return tr; } }
		public GameObject gameObject { get { return this; } }
		public bool activeSelf { get { return active; } }
		public bool activeInHierarchy { get { return active && !destroyed && (tr.parent == null || tr.parent.gameObject.activeInHierarchy); } }

		public void SetActive (bool value)
		{
			if (value == active) return;
			bool was = activeInHierarchy;
			active = value;
			if (was != activeInHierarchy) Engine.ActiveChanged (this, !was);
		}

		public T AddComponent<T> () where T : Component { return (T)AddComponent (typeof (T)); }
		public Component AddComponent (Type type)
		{
			if (typeof (Transform).IsAssignableFrom (type)) return tr;
			Component c = (Component)Activator.CreateInstance (type, true);
			c.go = this;
			components.Add (c);
			Engine.ComponentAdded (c);
			return c;
		}

		// Lenient as the scene would be: a missing component is added with its fields filled.
		public T GetComponent<T> () { return (T)(object)GetComponent (typeof (T)); }
		public Component GetComponent (Type type)
		{
			Component c = components.FirstOrDefault (x => type.IsInstanceOfType (x) && !x.destroyed);
			if (c != null || type.IsAbstract || type.IsInterface || !typeof (Component).IsAssignableFrom (type)) return c;
			return Engine.AddFilled (this, type);
		}
		public T[] GetComponents<T> () { return components.Where (x => x is T && !x.destroyed).Cast<T> ().ToArray (); }

		public T[] GetComponentsInChildren<T> (bool includeInactive) { return Engine.InChildren (this, typeof (T), includeInactive).Cast<T> ().ToArray (); }
		public T GetComponentInChildren<T> () { return (T)(object)Engine.InChildren (this, typeof (T), false).FirstOrDefault (); }
		public T GetComponentInParent<T> ()
		{
			for (Transform t = tr; t != null; t = t.parent) {
				Component c = t.gameObject.components.FirstOrDefault (x => x is T && !x.destroyed);
				if (c != null) return (T)(object)c;
			}
			return default (T);
		}

		public static GameObject Find (string name)
		{
			// A name containing slashes is matched whole here, while Unity's Find treats slashes
			// as a hierarchy path.
			return Engine.objects.FirstOrDefault (o => !o.destroyed && o.name == name && o.activeInHierarchy);
		}
		/// <summary>
		/// An undefined tag gives null here, unlike Unity, which throws.
		/// </summary>
		public static GameObject FindGameObjectWithTag (string tag) { return Engine.objects.FirstOrDefault (o => !o.destroyed && o.tag == tag && o.activeInHierarchy); }
	}
}
