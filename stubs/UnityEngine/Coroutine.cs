// Stand-in for the Unity engine's coroutines and yield instructions (stepped by Engine.Frame).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class YieldInstruction { }

	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour owner;
		internal string methodName;
		internal bool done, atEndOfFrame;
		internal float resumeAt;
		internal int lastFrame = -1;
		internal Coroutine waitFor;
		readonly Stack<IEnumerator> stack = new Stack<IEnumerator> ();

		internal Coroutine (MonoBehaviour owner, IEnumerator routine)
		{
			this.owner = owner;
			stack.Push (routine);
		}

		internal bool Ready (bool endOfFrame)
		{
			if (done) return false;
			if (endOfFrame) return atEndOfFrame;
			return !atEndOfFrame && lastFrame < Time.frameCount && Time.time + 0.0001f >= resumeAt && (waitFor == null || waitFor.done);
		}

		internal void Stop ()
		{
			done = true;
			owner.coroutines.Remove (this);
		}

		internal void Step ()
		{
			lastFrame = Time.frameCount;
			atEndOfFrame = false;
			waitFor = null;
			resumeAt = 0f;
			try {
				while (stack.Count > 0) {
					IEnumerator top = stack.Peek ();
					if (!top.MoveNext ()) {
						stack.Pop ();
						continue;
					}
					object y = top.Current;
					if (y is IEnumerator) {
						stack.Push ((IEnumerator)y);
						continue;
					}
					// WaitForFixedUpdate and any other yielded value resume on the next frame
					// here, as no physics step runs; Unity resumes after the next fixed update.
					if (y is Coroutine) waitFor = (Coroutine)y;
					else if (y is WaitForSeconds) resumeAt = Time.time + ((WaitForSeconds)y).seconds;
					else if (y is WaitForEndOfFrame) atEndOfFrame = true;
					return;
				}
			} catch (Exception e) {
				Debug.LogException (e);
			}
			Stop ();
		}
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal float seconds;
		public WaitForSeconds (float seconds) { this.seconds = seconds; }
	}

	public sealed class WaitForSecondsRealtime : CustomYieldInstruction
	{
		readonly float end;
		public WaitForSecondsRealtime (float time) { end = Time.unscaledTime + time; }
		public override bool keepWaiting { get { return Time.unscaledTime + 0.0001f < end; } }
	}

	public sealed class WaitForEndOfFrame : YieldInstruction { }

	public sealed class WaitForFixedUpdate : YieldInstruction { }

	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }
		public object Current { get { return null; } }
		public bool MoveNext () { return keepWaiting; }
		public void Reset () { }
	}
}
