// Stand-in for the Easy Movie Texture plug-in's MediaPlayerCtrl: keeps the video file name, plays nothing.
using UnityEngine;

public class MediaPlayerCtrl : MonoBehaviour
{
	public string m_strFileName;
}
