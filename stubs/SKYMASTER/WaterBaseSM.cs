// Stand-in for the SKYMASTER water base types that src/Nordarex/SKYMASTER/Displace.cs builds on; they move no water.
using UnityEngine;

namespace Nordarex.SKYMASTER
{
	public class WaterBaseSM : MonoBehaviour { }

	public class Displace : MonoBehaviour { }
}
