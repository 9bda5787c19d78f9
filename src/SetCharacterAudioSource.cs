using CrazyMinnow.SALSA;
using UnityEngine;

public class SetCharacterAudioSource : MonoBehaviour 
{
	// Use this for initialization
	void Start () 
	{
		// Points the lip-sync at the scene object named "AudioSource", so that object must exist
		// when Start runs.
		GetComponent<Salsa3D>().audioSrc = GameObject.Find("AudioSource").GetComponent<AudioSource>();
	}
	
	// Update is called once per frame
	void Update () 
	{
		
	}
}
