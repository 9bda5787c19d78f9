// Stand-in for the Unity engine's Animator and state-machine types: keeps the parameters it is given, animates nothing.
using System.Collections.Generic;

namespace UnityEngine
{
	public struct AnimatorStateInfo
	{
		/// <summary>
		/// Every state lasts 0.5 s here on any layer; Unity reports the playing state's real
		/// length.
		/// </summary>
		public float length { get { return 0.5f; } }
	}

	public class Animator : Behaviour
	{
		readonly Dictionary<string, bool> bools = new Dictionary<string, bool> ();
		readonly HashSet<string> triggers = new HashSet<string> ();

		public void SetBool (string name, bool value) { bools [name] = value; }
		public bool GetBool (string name) { bool v; return bools.TryGetValue (name, out v) && v; }
		public void SetTrigger (string name) { triggers.Add (name); }
		public AnimatorStateInfo GetCurrentAnimatorStateInfo (int layerIndex) { return new AnimatorStateInfo (); }
	}

	public abstract class StateMachineBehaviour : Object
	{
		public virtual void OnStateEnter (Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
		public virtual void OnStateExit (Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
	}
}
