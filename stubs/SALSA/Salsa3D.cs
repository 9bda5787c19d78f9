// Stand-in for Crazy Minnow's SALSA lip-sync component: keeps its audio source, animates nothing.
using UnityEngine;

namespace CrazyMinnow.SALSA
{
	public class Salsa3D : MonoBehaviour
	{
		public AudioSource audioSrc;
	}
}
