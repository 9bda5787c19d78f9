// Stand-in for the Unity engine's Transform and RectTransform: hierarchy and plain position values.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		internal Transform parentTr;
		internal readonly List<Transform> children = new List<Transform> ();

		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;

		public Vector3 position {
			// Only parent offsets are added, and parent rotation is ignored, unlike Unity's world
			// position.
			get { return parentTr == null ? localPosition : parentTr.position + localPosition; }
			set { localPosition = parentTr == null ? value : value - parentTr.position; }
		}
		/// <summary>
		/// World rotation is just the local one here, whereas Unity composes parent rotations.
		/// </summary>
		public Quaternion rotation { get { return localRotation; } set { localRotation = value; } }
		public Vector3 eulerAngles { get { return localRotation.eulerAngles; } set { localRotation = Quaternion.Euler (value); } }

		public Transform root { get { return parentTr == null ? this : parentTr.root; } }
		public int childCount { get { return children.Count; } }

		public Transform parent { get { return parentTr; } set { SetParent (value, true); } }
		public void SetParent (Transform p, bool worldPositionStays)
		{
			if (p == parentTr) return;
			bool was = gameObject.activeInHierarchy;
			Vector3 world = position;
			if (parentTr != null) parentTr.children.Remove (this);
			parentTr = p;
			if (p != null) p.children.Add (this);
			if (worldPositionStays) position = world;
			if (was != gameObject.activeInHierarchy) Engine.ActiveChanged (gameObject, !was);
		}

		public Transform GetChild (int index) { return children [index]; }
		public Transform Find (string n)
		{
			Transform t = this;
			foreach (string part in n.Split ('/')) {
				t = t.children.Find (c => c.gameObject.name == part && !c.destroyed);
				if (t == null) return null;
			}
			return t;
		}

		public void SetSiblingIndex (int index)
		{
			if (parentTr == null) return;
			parentTr.children.Remove (this);
			parentTr.children.Insert (Mathf.Clamp (index, 0, parentTr.children.Count), this);
		}
		public void SetAsFirstSibling () { SetSiblingIndex (0); }
		public void SetAsLastSibling () { SetSiblingIndex (int.MaxValue); }

		public IEnumerator GetEnumerator () { return children.ToArray ().GetEnumerator (); }
	}

	public sealed class RectTransform : Transform
	{
		public Vector2 sizeDelta = new Vector2 (100f, 100f);
		public Rect rect { get { return new Rect (-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y); } }
	}
}
