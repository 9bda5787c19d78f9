// Stand-in for the Unity engine's Component, Behaviour and MonoBehaviour (lifecycle run by Engine).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Component : Object
	{
		internal GameObject go;

		public GameObject gameObject { get { return go; } }
		public Transform transform { get { return go.transform; } }
		public override string name { get { return go.name; } set { go.name = value; } }
		public string tag { get { return go.tag; } set { go.tag = value; } }

		public T GetComponent<T> () { return go.GetComponent<T> (); }
		public T[] GetComponents<T> () { return go.GetComponents<T> (); }
		public T[] GetComponentsInChildren<T> (bool includeInactive) { return go.GetComponentsInChildren<T> (includeInactive); }
		public T GetComponentInChildren<T> () { return go.GetComponentInChildren<T> (); }
		public T GetComponentInParent<T> () { return go.GetComponentInParent<T> (); }
	}

	public class Behaviour : Component
	{
		internal bool isEnabled = true;
		internal bool awoken, started, enableCalled;

		public bool enabled {
			get { return isEnabled; }
			set {
				if (value == isEnabled) return;
				isEnabled = value;
				if (awoken && go.activeInHierarchy) Engine.SetEnabled (this, value);
			}
		}
		public bool isActiveAndEnabled { get { return isEnabled && !destroyed && go != null && go.activeInHierarchy; } }
	}

	public class MonoBehaviour : Behaviour
	{
		internal List<Coroutine> coroutines = new List<Coroutine> ();

		public Coroutine StartCoroutine (IEnumerator routine)
		{
			if (!go.activeInHierarchy) {
				Debug.LogError ("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
				return null;
			}
			Coroutine c = new Coroutine (this, routine);
			coroutines.Add (c);
			Engine.coroutines.Add (c);
			c.Step ();
			return c;
		}
		public Coroutine StartCoroutine (string methodName)
		{
			IEnumerator e = (IEnumerator)Engine.Method (GetType (), methodName).Invoke (this, null);
			Coroutine c = StartCoroutine (e);
			if (c != null) c.methodName = methodName;
			return c;
		}
		public void StopCoroutine (string methodName)
		{
			foreach (Coroutine c in coroutines.ToArray ()) if (c.methodName == methodName) c.Stop ();
		}
		public void StopAllCoroutines ()
		{
			foreach (Coroutine c in coroutines.ToArray ()) c.Stop ();
		}

		public static void print (object message) { Debug.Log (message); }
	}
}
