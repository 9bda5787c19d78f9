// The start: does the engine's part (the loader scene, frames, scene loads) and reads the player's typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public static class HostApp
{
	/// <summary>
	/// Binding flags for instance members of any visibility. FindMember adds DeclaredOnly to them
	/// so that each type in a base chain is searched on its own.
	/// </summary>
	const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

	/// <summary>
	/// Reads commands until input ends or "quit" is typed, skipping blank lines and lines starting
	/// with "#". Each command is echoed with "&gt; " before its output, so a transcript pairs every
	/// command with what it printed.
	/// </summary>
	public static void Main(string[] args)
	{
		Start(Console.Out);
		string line;
		while ((line = Console.ReadLine()) != null) {
			line = line.Trim();
			if (line.Length == 0 || line.StartsWith("#"))
				continue;
			Console.WriteLine("> " + line);
			if (line == "quit")
				break;
			Console.Write(Execute(line));
		}
	}

	/// Registers the scenes, loads the loader and runs frames until the main scene is up; the loader's text is
	/// written to output as it changes (the loading screen).
	public static void Start(TextWriter output)
	{
		// Set before the loader scene loads, because LoaderScreen.LateUpdate writes to it from the
		// first frame.
		LoaderScreen.output = output;
		// The loader scene is a single object carrying both MainSceneLoader and LoaderScreen,
		// which is how LoaderScreen's GetComponent finds the loader.
		Engine.RegisterScene("Loader", () => new GameObject("MainSceneLoader").AddComponent<MainSceneLoader>().gameObject.AddComponent<LoaderScreen>());
		Engine.RegisterScene(MainScene.Name, () => {
			output.WriteLine("[scene] loading " + MainScene.Name);
			MainScene.Build();
		});
		Engine.LoadSceneNow("Loader");
		// Frames run until no MainSceneLoader remains or 60 seconds of wall-clock time pass,
		// whichever comes first.
		DateTime end = DateTime.Now.AddSeconds(60);
		while (UnityEngine.Object.FindObjectOfType<MainSceneLoader>() != null && DateTime.Now < end)
			Engine.Frame();
		Engine.RunUntilIdle();
	}

	/// Draws the loader's screen: its text, each time it changes (late in the frame, before a scene load).
	class LoaderScreen : MonoBehaviour
	{
		public static TextWriter output;
		/// <summary>
		/// Starts null, so the loader's text is written on the first frame even when it is empty.
		/// </summary>
		string shown;

		void LateUpdate()
		{
			MainSceneLoader loader = GetComponent<MainSceneLoader>();
			if (loader.loadingText.text != shown)
				output.WriteLine("[loading] " + (shown = loader.loadingText.text));
		}
	}

	/// One typed command; returns what it prints.
	public static string Execute(string line)
	{
		// Splits into at most three parts, so the arguments keep their spaces: "call X.M a b"
		// gives "call", "X.M" and "a b". rest is everything after the command word, for the
		// commands that take one argument.
		string[] parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
		string rest = line.Length > parts[0].Length ? line.Substring(parts[0].Length).Trim() : "";
		string result;
		try {
			switch (parts[0]) {
			case "set":
				// A missing path makes parts[1] throw; the catch below reports it as an error.
				result = Set(parts[1], parts.Length > 2 ? parts[2] : "");
				break;
			case "call":
				result = Call(parts[1], parts.Length > 2 ? parts[2] : "");
				break;
			case "show":
				result = Show(rest);
				break;
			case "pick":
				// A file's full path, or else the name of a phone-book entry (a contact pick).
				NativeToolkit.NextPick = rest.Length == 0 ? null : File.Exists(rest) ? Path.GetFullPath(rest) : rest;
				result = "next pick: " + (NativeToolkit.NextPick ?? "cancelled") + "\n";
				break;
			case "wait":
				Engine.RunFor(float.Parse(rest, CultureInfo.InvariantCulture));
				result = "";
				break;
			default:
				// An unknown command returns at once, without running frames.
				return "unknown command: " + parts[0] + "\n";
			}
		} catch (Exception e) {
			// Methods invoked through reflection wrap their exception in
			// TargetInvocationException, so the inner exception's message is the one reported.
			result = "error: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e).Message + "\n";
		}
		// Frames run after every command, including a failed one, so coroutines and callbacks it
		// started settle before the output is returned.
		Engine.RunUntilIdle();
		return result;
	}

	/// OBJECT is a GameObject name (active ones first; NAME[N] is the Nth active one, from 0, as rows of a list) or a component type name.
	static object FindObject(string name)
	{
		// Inactive objects are included, so hidden views can still be found.
		GameObject[] all = UnityEngine.Object.FindObjectsOfType<GameObject>(true);
		// For "row[2]", n becomes 2 and name becomes "row". The index is only taken when "[" is
		// not the first character.
		int n = 0, b = name.LastIndexOf('[');
		if (b > 0 && name.EndsWith("]")) {
			n = int.Parse(name.Substring(b + 1, name.Length - b - 2));
			name = name.Substring(0, b);
		}
		// Takes the Nth active match. If there is none and n is 0, it falls back to the first
		// object of that name even if inactive. Only after that are component type names tried.
		GameObject go = all.Where(g => g.name == name && g.activeInHierarchy).Skip(n).FirstOrDefault() ?? (n == 0 ? all.FirstOrDefault(g => g.name == name) : null);
		if (go != null)
			return go;
		foreach (GameObject g in all)
			foreach (Component c in g.GetComponents<Component>())
				if (c != null && c.GetType().Name == name)
					return c;
		throw new Exception("no object " + name);
	}

	static MemberInfo FindMember(Type type, string name)
	{
		for (Type t = type; t != null; t = t.BaseType) {
			// On each type in the chain a field wins over a property of the same name. Walking
			// base types with DeclaredOnly also reaches private members declared in base classes.
			MemberInfo m = (MemberInfo)t.GetField(name, Members | BindingFlags.DeclaredOnly) ?? t.GetProperty(name, Members | BindingFlags.DeclaredOnly);
			if (m != null)
				return m;
		}
		return null;
	}

	/// What a member is looked up on: a GameObject's components, then the GameObject itself.
	static IEnumerable<object> Owners(object target)
	{
		// The GameObject comes last, so a member on one of its components is found before the
		// GameObject's own member of that name.
		return target is GameObject ? ((GameObject)target).GetComponents<Component>().Cast<object>().Append(target) : new[] { target };
	}

	/// The value of one member step: on a GameObject, the first component holding the member.
	static bool Step(object target, string name, out object owner, out MemberInfo member)
	{
		foreach (object o in Owners(target)) {
			// GetComponents can return null entries, which are skipped.
			MemberInfo m = o == null ? null : FindMember(o.GetType(), name);
			if (m != null) {
				owner = o;
				member = m;
				return true;
			}
		}
		owner = null;
		member = null;
		return false;
	}

	static object Get(object owner, MemberInfo m)
	{
		return m is FieldInfo ? ((FieldInfo)m).GetValue(owner) : ((PropertyInfo)m).GetValue(owner);
	}

	static object Resolve(string[] path, int count)
	{
		object target = FindObject(path[0]);
		for (int i = 1; i < count; i++) {
			object owner;
			MemberInfo m;
			if (!Step(target, path[i], out owner, out m))
				throw new Exception("no member " + path[i] + " on " + path[i - 1]);
			target = Get(owner, m);
			if (target == null)
				throw new Exception(path[i] + " is null");
		}
		return target;
	}

	static string Set(string path, string value)
	{
		// With one segment, the object's own widget or text is set. With a path, the value held by
		// the last member is set when it is a widget; otherwise the member itself is assigned the
		// converted value.
		string[] p = path.Split('.');
		object target = FindObject(p[0]), owner = null;
		MemberInfo m = null;
		if (p.Length > 1) {
			object parent = Resolve(p, p.Length - 1);
			if (!Step(parent, p[p.Length - 1], out owner, out m))
				throw new Exception("no member " + path);
			target = Get(owner, m);
		} else if (target is GameObject)
			target = UiOf((GameObject)target) ?? target;
		if (target is InputField)
			((InputField)target).text = value;
		else if (target is Text)
			((Text)target).text = value;
		else if (target is Toggle)
			((Toggle)target).isOn = bool.Parse(value);
		else if (target is Dropdown)
			((Dropdown)target).value = int.Parse(value);
		else if (target is TMPro.TMP_Text)
			((TMPro.TMP_Text)target).text = value;
		else if (m == null)
			throw new Exception("nothing to set on " + path);
		else if (m is FieldInfo)
			((FieldInfo)m).SetValue(owner, Convert(value, ((FieldInfo)m).FieldType));
		else
			((PropertyInfo)m).SetValue(owner, Convert(value, ((PropertyInfo)m).PropertyType));
		return "";
	}

	static object UiOf(GameObject go)
	{
		// Input widgets are preferred over plain text on the same object.
		return (object)go.GetComponents<Component>().FirstOrDefault(c => c is InputField || c is Toggle || c is Dropdown)
			?? go.GetComponents<Component>().FirstOrDefault(c => c is Text || c is TMPro.TMP_Text);
	}

	/// <summary>
	/// Turns a typed word into a member or parameter value, e.g. "1.5" to a float with the
	/// invariant culture. For engine object types the word is an object name; the GameObject or the
	/// requested component on it is returned, and "null" gives null.
	/// </summary>
	static object Convert(string value, Type type)
	{
		if (type == typeof(string))
			return value;
		if (type.IsEnum)
			return Enum.Parse(type, value);
		if (type == typeof(DateTime))
			return DateTime.Parse(value, CultureInfo.InvariantCulture);
		if (typeof(UnityEngine.Object).IsAssignableFrom(type)) {
			if (value == "null")
				return null;
			object o = FindObject(value);
			GameObject go = o as GameObject ?? ((Component)o).gameObject;
			return type == typeof(GameObject) ? go : go.GetComponent(type);
		}
		return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
	}

	static string Call(string path, string args)
	{
		string[] p = path.Split('.');
		// A single segment means clicking the Button on that object.
		if (p.Length == 1) {
			object go = FindObject(p[0]);
			Button b = go is GameObject ? ((GameObject)go).GetComponent<Button>() : null;
			if (b == null)
				throw new Exception(p[0] + " is not a button");
			b.onClick.Invoke();
			return "";
		}
		object target = Resolve(p, p.Length - 1);
		string name = p[p.Length - 1];
		object owner;
		MemberInfo member;
		// A member holding a Button is clicked instead of a method of that name being called.
		if (Step(target, name, out owner, out member)) {
			object button = Get(owner, member);
			if (button is Button) {
				((Button)button).onClick.Invoke();
				return "";
			}
		}
		// Arguments are split on single spaces, so no argument can contain a space.
		string[] a = args.Length == 0 ? new string[0] : args.Split(' ');
		foreach (object o in Owners(target)) {
			if (o == null)
				continue;
			foreach (MethodInfo m in o.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)) {
				ParameterInfo[] ps = m.GetParameters();
				// A method matches when its name is equal and every parameter beyond the typed
				// arguments has a default. The first match found is called; for example, Show with
				// "false" gets previousScreenPath "". Only public instance methods are searched.
				if (m.Name != name || ps.Length < a.Length || ps.Skip(a.Length).Any(x => !x.HasDefaultValue))
					continue;
				object[] values = ps.Select((x, i) => i < a.Length ? Convert(a[i], x.ParameterType) : x.DefaultValue).ToArray();
				object r = m.Invoke(o, values);
				// A coroutine method only returns its iterator, so it is started on its owner and
				// then runs during the following frames.
				if (r is System.Collections.IEnumerator)
					((MonoBehaviour)o).StartCoroutine((System.Collections.IEnumerator)r);
				return "";
			}
		}
		throw new Exception("no method " + name + " on " + p[p.Length - 2]);
	}

	/// The screen of one object: its active state, then the texts and values of its UI, its own and its children's.
	public static string Show(string name)
	{
		object target = FindObject(name);
		// A component found by type name is shown through its GameObject.
		GameObject go = target is Component ? ((Component)target).gameObject : (GameObject)target;
		StringBuilder sb = new StringBuilder();
		sb.Append(go.name).Append(go.activeInHierarchy ? " (shown)" : " (hidden)").Append('\n');
		ShowTree(go.transform, "  ", sb, 0);
		return sb.ToString();
	}

	static void ShowTree(Transform t, string indent, StringBuilder sb, int depth)
	{
		foreach (Component c in t.GetComponents<Component>()) {
			string v = ValueOf(c);
			if (v != null)
				sb.Append(indent).Append(t.name).Append(": ").Append(v).Append('\n');
		}
		// Below depth 12 only the node's own values are listed, and its children are skipped.
		if (depth > 12)
			return;
		for (int i = 0; i < t.childCount; i++) {
			Transform child = t.GetChild(i);
			// Inactive children and their whole subtrees are left out, matching what the screen
			// shows.
			if (child.gameObject.activeSelf)
				ShowTree(child, t.parent == null && depth == 0 ? indent : indent + "  ", sb, depth + 1);
		}
	}

	static string ValueOf(Component c)
	{
		if (c is InputField)
			return "[" + ((InputField)c).text + "]";
		if (c is Text)
			return string.IsNullOrEmpty(((Text)c).text) ? null : ((Text)c).text;
		if (c is TMPro.TMP_Text)
			return string.IsNullOrEmpty(((TMPro.TMP_Text)c).text) ? null : ((TMPro.TMP_Text)c).text;
		if (c is Toggle)
			return ((Toggle)c).isOn ? "[x]" : "[ ]";
		if (c is Dropdown) {
			Dropdown d = (Dropdown)c;
			// An index past the filled options is shown as the raw number.
			return "<" + (d.value < d.options.Count ? d.options[d.value].text : d.value.ToString()) + ">";
		}
		if (c is RawImage && ((RawImage)c).texture != null)
			return "picture " + ((RawImage)c).texture.width + "x" + ((RawImage)c).texture.height;
		return null;
	}
}
