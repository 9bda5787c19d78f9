using UnityEngine;

/// <summary>
/// Scene holder for the graph drawer; it has no behaviour of its own.
/// </summary>
public class GraphicDrawerController : MonoBehaviour {
}
