// Stand-in for the Google Analytics v3 plug-in: GoogleAnalyticsV3 and its hit builders keep and print each hit, sending nothing.
using System.Collections.Generic;
using UnityEngine;

public class GoogleAnalyticsV3 : MonoBehaviour
{
	public void StartSession () { Hit ("session start"); }
	public void LogScreen (AppViewHitBuilder builder) { Hit ("screen " + builder); }
	public void LogEvent (EventHitBuilder builder) { Hit ("event " + builder); }

	static void Hit (string hit)
	{
		Debug.Log ("Analytics: " + hit);
	}
}

public abstract class HitBuilder<T> where T : HitBuilder<T>
{
	readonly List<string> fields = new List<string> ();

	protected T Set (string key, object value)
	{
		fields.Add (key + "=" + value);
		return (T)this;
	}

	public T SetCustomDimension (int dimensionNumber, string value) { return Set ("cd" + dimensionNumber, value); }

	public override string ToString () { return string.Join (" ", fields); }
}

public class AppViewHitBuilder : HitBuilder<AppViewHitBuilder>
{
	public AppViewHitBuilder SetScreenName (string screenName) { return Set ("screen", screenName); }
}

public class EventHitBuilder : HitBuilder<EventHitBuilder>
{
	public EventHitBuilder SetEventCategory (string eventCategory) { return Set ("category", eventCategory); }
	public EventHitBuilder SetEventAction (string eventAction) { return Set ("action", eventAction); }
	public EventHitBuilder SetEventLabel (string eventLabel) { return Set ("label", eventLabel); }
	public EventHitBuilder SetEventValue (long eventValue) { return Set ("value", eventValue); }
}
