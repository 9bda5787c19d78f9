// Stand-in for the Unity engine's player loop: frames, lifecycle, coroutines, destroys, scene loading (the host drives it).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	public static class Engine
	{
		internal static readonly List<GameObject> objects = new List<GameObject> ();
		internal static readonly List<Behaviour> behaviours = new List<Behaviour> ();
		internal static readonly List<Coroutine> coroutines = new List<Coroutine> ();
		internal static int wwwInFlight;
		internal static string pendingScene;
		internal static readonly List<Object> destroys = new List<Object> ();
		static readonly List<Action> posted = new List<Action> ();
		static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action> ();
		static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo> ();
		static readonly List<Component> fillQueue = new List<Component> ();
		static List<Behaviour> held = new List<Behaviour> ();
		static int holding;
		static DateTime lastFrame = DateTime.UtcNow;

		public static void Post (Action a) { lock (posted) posted.Add (a); }

		public static void RegisterScene (string name, Action build) { scenes [name] = build; }

		public static void Frame ()
		{
			// Frames are paced to about 50 ms of real time only while a download is in flight.
			// Otherwise they run back to back, so game time can run far ahead of the wall clock,
			// unlike Unity.
			if (wwwInFlight > 0) {
				double wait = 50 - (DateTime.UtcNow - lastFrame).TotalMilliseconds;
				if (wait > 0) Thread.Sleep ((int)wait);
			}
			lastFrame = DateTime.UtcNow;
			Time.frameCount++;
			// Each frame advances a fixed 0.05 s, with no time scale and whatever real time
			// passed, so Time.time after 40 frames from a reset is about 2.0. Unity uses the
			// measured frame time instead.
			Time.deltaTime = 0.05f;
			Time.time += 0.05f;
			Action[] calls;
			lock (posted) { calls = posted.ToArray (); posted.Clear (); }
			foreach (Action a in calls) {
				try { a (); } catch (Exception e) { Debug.LogException (e); }
			}
			// A frame calls only Start, Update, LateUpdate and the coroutines. Nothing here calls
			// FixedUpdate, OnGUI or any physics or rendering message as Unity does.
			foreach (Behaviour b in behaviours.ToArray ())
				if (!b.started && b.awoken && b.isActiveAndEnabled) {
					b.started = true;
					IEnumerator e = Call (b, "Start") as IEnumerator;
					if (e != null) ((MonoBehaviour)b).StartCoroutine (e);
				}
			foreach (Behaviour b in behaviours.ToArray ())
				if (b.started && b.isActiveAndEnabled) Call (b, "Update");
			StepCoroutines (false);
			foreach (Behaviour b in behaviours.ToArray ())
				if (b.started && b.isActiveAndEnabled) Call (b, "LateUpdate");
			StepCoroutines (true);
			coroutines.RemoveAll (c => c.done);
			if (pendingScene != null) {
				string s = pendingScene;
				pendingScene = null;
				LoadSceneNow (s);
			}
			Object[] ended = destroys.ToArray ();
			destroys.Clear ();
			foreach (Object o in ended) DestroyNow (o);
		}

		static void StepCoroutines (bool endOfFrame)
		{
			foreach (Coroutine c in coroutines.ToArray ())
				if (c.Ready (endOfFrame)) c.Step ();
		}

		// Frames until 2 s of game time pass with no posted callback, download or scene load pending
		// (so coroutines due within 2 s run; endless countdown coroutines don't keep it busy).
		public static void RunUntilIdle (float maxWallSeconds = 10f)
		{
			DateTime end = DateTime.UtcNow.AddSeconds (maxWallSeconds);
			float quietSince = Time.time;
			while (Time.time - quietSince < 2f && DateTime.UtcNow < end) {
				Frame ();
				bool busy;
				lock (posted) busy = posted.Count > 0;
				if (busy || wwwInFlight > 0 || pendingScene != null) quietSince = Time.time;
			}
		}

		public static void RunFor (float gameSeconds)
		{
			float end = Time.time + gameSeconds - 0.001f;
			while (Time.time < end) Frame ();
		}

		public static void LoadSceneNow (string name)
		{
			Action build;
			if (!scenes.TryGetValue (name, out build)) {
				Debug.LogError ("Scene '" + name + "' couldn't be loaded because it has not been registered");
				return;
			}
			foreach (GameObject go in objects.ToArray ())
				if (!go.destroyed && go.transform.parent == null && !go.dontDestroy) DestroyNow (go);
			holding++;
			try {
				build ();
				fillQueue.AddRange (held);
				FillQueued ();
			} catch (Exception e) {
				Debug.LogException (e);
			}
			Release ();
		}

		public static void Reset ()
		{
			foreach (GameObject go in objects.ToArray ())
				if (!go.destroyed && go.transform.parent == null) DestroyNow (go);
			objects.Clear ();
			behaviours.Clear ();
			coroutines.Clear ();
			lock (posted) posted.Clear ();
			destroys.Clear ();
			held.Clear ();
			fillQueue.Clear ();
			holding = 0;
			pendingScene = null;
			Time.time = 0f;
			Time.frameCount = 0;
			PlayerPrefs.Reload ();
		}

		// Lifecycle
		internal static MethodInfo Method (Type type, string name)
		{
			var key = (type, name);
			MethodInfo m;
			if (methods.TryGetValue (key, out m)) return m;
			for (Type t = type; m == null && t != null && t != typeof (MonoBehaviour); t = t.BaseType)
				m = t.GetMethod (name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
			return methods [key] = m;
		}

		static object Call (Behaviour b, string name)
		{
			MethodInfo m = Method (b.GetType (), name);
			if (m == null) return null;
			try { return m.Invoke (b, null); } catch (Exception e) { Debug.LogException (e); return null; }
		}

		static void Wake (Behaviour b)
		{
			if (b.destroyed || !b.go.activeInHierarchy) return;
			if (!b.awoken) {
				b.awoken = true;
				Call (b, "Awake");
			}
			if (b.isEnabled && !b.enableCalled && b.go.activeInHierarchy && !b.destroyed) {
				b.enableCalled = true;
				Call (b, "OnEnable");
			}
		}

		static void Sleep (Behaviour b)
		{
			if (b.enableCalled) {
				b.enableCalled = false;
				Call (b, "OnDisable");
			}
		}

		internal static void ComponentAdded (Component c)
		{
			Behaviour b = c as Behaviour;
			if (b == null) return;
			behaviours.Add (b);
			if (holding > 0) held.Add (b);
			else Wake (b);
		}

		internal static void SetEnabled (Behaviour b, bool value)
		{
			if (held.Contains (b)) return;
			if (value) Wake (b);
			else Sleep (b);
		}

		internal static void ActiveChanged (GameObject go, bool nowActive)
		{
			foreach (Component c in go.components.ToArray ()) {
				Behaviour b = c as Behaviour;
				if (b == null || held.Contains (b)) continue;
				if (nowActive) Wake (b);
				else {
					Sleep (b);
					if (b is MonoBehaviour) ((MonoBehaviour)b).StopAllCoroutines ();
				}
			}
			foreach (Transform t in go.transform.children.ToArray ())
				if (t.gameObject.active && !t.destroyed) ActiveChanged (t.gameObject, nowActive);
		}

		static void Release ()
		{
			if (--holding > 0) return;
			List<Behaviour> list = held;
			held = new List<Behaviour> ();
			foreach (Behaviour b in list) Wake (b);
		}

		// Destroy
		internal static void DestroyNow (Object obj)
		{
			if (obj.destroyed) return;
			GameObject go = obj as GameObject;
			if (go != null) {
				if (go.activeInHierarchy) ActiveChanged (go, false);
				DestroyTree (go);
				if (go.transform.parentTr != null) go.transform.parentTr.children.Remove (go.transform);
				return;
			}
			Component c = obj as Component;
			if (c is Transform) return;
			if (c is Behaviour) {
				Behaviour b = (Behaviour)c;
				Sleep (b);
				if (b is MonoBehaviour) ((MonoBehaviour)b).StopAllCoroutines ();
			}
			if (c != null) {
				Ended (c);
				c.go.components.Remove (c);
			}
			obj.destroyed = true;
		}

		static void DestroyTree (GameObject go)
		{
			foreach (Transform t in go.transform.children.ToArray ()) DestroyTree (t.gameObject);
			foreach (Component c in go.components.ToArray ()) Ended (c);
			go.destroyed = true;
			objects.Remove (go);
		}

		// OnDestroy (if it woke), then out of the frame loop.
		static void Ended (Component c)
		{
			Behaviour b = c as Behaviour;
			if (b != null && b.awoken) Call (b, "OnDestroy");
			if (b != null) behaviours.Remove (b);
			c.destroyed = true;
		}

		// Finding
		internal static IEnumerable<Object> FindAll (Type type, bool includeInactive)
		{
			foreach (GameObject go in objects.ToArray ()) {
				if (go.destroyed || !(includeInactive || go.activeInHierarchy)) continue;
				if (type.IsInstanceOfType (go)) yield return go;
				foreach (Component c in go.components.ToArray ())
					if (type.IsInstanceOfType (c) && !c.destroyed) yield return c;
			}
		}

		internal static IEnumerable<Component> InChildren (GameObject go, Type type, bool includeInactive)
		{
			if (go.destroyed || !(includeInactive || go.activeInHierarchy)) yield break;
			foreach (Component c in go.components.ToArray ())
				if (type.IsInstanceOfType (c) && !c.destroyed) yield return c;
			foreach (Transform t in go.transform.children.ToArray ())
				foreach (Component c in InChildren (t.gameObject, type, includeInactive)) yield return c;
		}

		// Field filling, as a scene or prefab would have them set
		static bool IsApp (Type t)
		{
			string ns = t.Namespace;
			return ns == null || ns == "Singular" || ns.EndsWith (".Examples") || ns.StartsWith ("Nordarex");
		}

		internal static bool Serialized (FieldInfo f)
		{
			return !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsDefined (typeof (NonSerializedAttribute), false)
				&& (f.IsPublic || f.IsDefined (typeof (SerializeField), false));
		}

		static IEnumerable<FieldInfo> Fields (Type type, bool appOnly)
		{
			for (Type t = type; t != typeof (MonoBehaviour) && t != typeof (Behaviour) && t != typeof (Component) && t != typeof (Object); t = t.BaseType)
				if (!appOnly || IsApp (t))
					foreach (FieldInfo f in t.GetFields (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
						yield return f;
		}

		internal static Component AddFilled (GameObject go, Type type)
		{
			holding++;
			Component c = go.AddComponent (type);
			fillQueue.Add (c);
			FillQueued ();
			Release ();
			return c;
		}

		static void FillQueued ()
		{
			while (fillQueue.Count > 0) {
				Component c = fillQueue [0];
				fillQueue.RemoveAt (0);
				if (c.destroyed) continue;
				foreach (FieldInfo f in Fields (c.GetType (), true)) {
					// Unity's serializer gives a null string, array or List field an empty value,
					// and this does the same. A null object reference is filled here too, which
					// Unity leaves null: an app type gets its first existing instance or a new
					// object, another component type gets a new child under the owner.
					if (!Serialized (f) || f.GetValue (c) != null) continue;
					Type ft = f.FieldType;
					if (ft == typeof (string)) f.SetValue (c, "");
					else if (ft.IsArray) f.SetValue (c, Array.CreateInstance (ft.GetElementType (), 0));
					else if (ft.IsGenericType && ft.GetGenericTypeDefinition () == typeof (List<>)) f.SetValue (c, Activator.CreateInstance (ft));
					else if (typeof (Object).IsAssignableFrom (ft) && !ft.IsAbstract) f.SetValue (c, Blank (c, f.Name, ft));
				}
			}
		}

		static Object Blank (Component owner, string name, Type type)
		{
			if (type != typeof (GameObject) && !typeof (Component).IsAssignableFrom (type)) {
				Object o = (Object)Activator.CreateInstance (type, true);
				o.name = name;
				return o;
			}
			if (IsApp (type)) {
				Object found = FindAll (type, true).FirstOrDefault ();
				if (found != null) return found;
				Component c = new GameObject (type.Name).AddComponent (type);
				fillQueue.Add (c);
				return c;
			}
			GameObject child = new GameObject (name);
			child.transform.SetParent (owner.transform, false);
			return type == typeof (GameObject) ? child : (Object)child.AddComponent (type);
		}

		// Instantiate
		internal static Object Clone (Object original, Transform parent)
		{
			if (original == null) throw new ArgumentException ("The Object you want to instantiate is null.");
			GameObject src = original is Component ? ((Component)original).gameObject : original as GameObject;
			if (src == null) {
				Object o = original.CloneObject ();
				o.name = original.name + "(Clone)";
				return o;
			}
			holding++;
			Dictionary<Object, Object> map = new Dictionary<Object, Object> ();
			GameObject copy = CloneTree (src, map);
			copy.name = src.name + "(Clone)";
			foreach (var p in map)
				if (p.Key is Component) CopyFields ((Component)p.Key, (Component)p.Value, map);
			if (parent != null) copy.transform.SetParent (parent, false);
			Release ();
			return map [original];
		}

		static GameObject CloneTree (GameObject src, Dictionary<Object, Object> map)
		{
			GameObject copy = new GameObject (src.name);
			copy.active = src.active;
			copy.tag = src.tag;
			map [src] = copy;
			map [src.transform] = copy.transform;
			foreach (Component c in src.components)
				if (!(c is Transform) && !c.destroyed) {
					Component n = (Component)Activator.CreateInstance (c.GetType (), true);
					n.go = copy;
					copy.components.Add (n);
					ComponentAdded (n);
					map [c] = n;
				}
			foreach (Transform t in src.transform.children)
				if (!t.destroyed) CloneTree (t.gameObject, map).transform.SetParent (copy.transform, false);
			return copy;
		}

		static void CopyFields (Component from, Component to, Dictionary<Object, Object> map)
		{
			if (from is Behaviour) ((Behaviour)to).isEnabled = ((Behaviour)from).isEnabled;
			foreach (FieldInfo f in Fields (from.GetType (), false)) {
				if (f.IsStatic || f.IsLiteral || (f.DeclaringType == typeof (Transform) && f.Name == "parentTr")) continue;
				Type ft = f.FieldType;
				// For app classes only the fields Unity would serialize are copied, as Instantiate
				// does. For other types every plain instance field is copied, private ones
				// included, so state such as kept text carries over to the clone.
				bool plain = ft.IsValueType || ft == typeof (string) || typeof (Object).IsAssignableFrom (ft) || ft.IsArray || (f.IsPublic && ft.IsGenericType && ft.GetGenericTypeDefinition () == typeof (List<>));
				if (IsApp (f.DeclaringType) ? !Serialized (f) : !plain) continue;
				f.SetValue (to, Remap (f.GetValue (from), map));
			}
		}

		static object Remap (object v, Dictionary<Object, Object> map)
		{
			Object o = v as Object;
			Object m;
			if (o != null) return map.TryGetValue (o, out m) ? m : o;
			Array a = v as Array;
			if (a != null) {
				Array n = (Array)a.Clone ();
				for (int i = 0; i < n.Length; i++) n.SetValue (Remap (n.GetValue (i), map), i);
				return n;
			}
			IList l = v as IList;
			if (l != null && v.GetType ().IsGenericType && v.GetType ().GetGenericTypeDefinition () == typeof (List<>)) {
				IList n = (IList)Activator.CreateInstance (v.GetType ());
				foreach (object x in l) n.Add (Remap (x, map));
				return n;
			}
			return v;
		}
	}
}
