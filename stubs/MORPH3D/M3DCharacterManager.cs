// Stand-in for the MORPH3D character plug-in: the character's costume items are the CIclothing/CIhair components under it; visibility is kept, nothing drawn.
using System.Collections.Generic;
using UnityEngine;
using MORPH3D.COSTUMING;

namespace MORPH3D
{
	public class M3DCharacterManager : MonoBehaviour
	{
		public List<CIclothing> GetAllClothing () { return new List<CIclothing> (GetComponentsInChildren<CIclothing> (true)); }
		public List<CIhair> GetAllHair () { return new List<CIhair> (GetComponentsInChildren<CIhair> (true)); }

		public void SetClothingVisibility (string id, bool visible)
		{
			foreach (CIclothing c in GetAllClothing ())
				if (c.ID == id) c.SetVisibility (visible);
		}
	}
}

namespace MORPH3D.COSTUMING
{
	// An item's ID is its GameObject's name.
	public class CostumeItem : MonoBehaviour
	{
		public bool isVisible = true;
		public string ID { get { return name; } }
		public void SetVisibility (bool visible) { isVisible = visible; }
	}

	public class CIclothing : CostumeItem { }
	public class CIhair : CostumeItem { }
}
