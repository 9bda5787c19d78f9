/*
 * Creates NumberOfNPC objects at the world origin when Start runs, each showing a yellow "@" at
 * font size 96. They use TextMeshPro when SpawnType is 0 and the legacy TextMesh with TheFont for
 * any other value. All of them overlap at one position, so the scene shows a single glyph however
 * many are spawned.
 */
using UnityEngine;
using TMPro;

namespace TMPro.Examples
{
    public class Benchmark03 : MonoBehaviour
    {
        /// <summary>
        /// 0 selects TextMeshPro; any other value selects the legacy TextMesh branch.
        /// </summary>
        public int SpawnType = 0;
        public int NumberOfNPC = 12;

        /// <summary>
        /// Read only in the TextMesh branch, where both its material and the font itself are
        /// assigned, so it must be set whenever SpawnType is not 0.
        /// </summary>
        public Font TheFont;


        void Awake()
        {

        }

        void Start()
        {
            TextMesh textMesh;
            TextMeshPro textMeshPro;

            GameObject go;
            for (int i = 0; i < NumberOfNPC; i++)
            {
                // TMP Rendering
                if (SpawnType == 0)
                {
                    go = new GameObject();
                    go.transform.position = new Vector3(0, 0, 0);
                    textMeshPro = go.AddComponent<TextMeshPro>();
                    textMeshPro.alignment = TextAlignmentOptions.Center;
                    textMeshPro.fontSize = 96;
                    textMeshPro.text = "@";
                    textMeshPro.color = new Color32(255, 255, 0, 255);
                }
                else
                {
                    go = new GameObject();
                    go.transform.position = new Vector3(0, 0, 0);
                    textMesh = go.AddComponent<TextMesh>();
                    // Puts the font's own material on the renderer so the glyphs draw with the
                    // same font that is assigned below.
                    textMesh.GetComponent<Renderer>().sharedMaterial = TheFont.material;
                    textMesh.font = TheFont;
                    textMesh.anchor = TextAnchor.MiddleCenter;
                    textMesh.fontSize = 96;
                    textMesh.color = new Color32(255, 255, 0, 255);
                    textMesh.text = "@";
                }

            }
        }
    }
}
