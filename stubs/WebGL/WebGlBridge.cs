// Stand-in for the WebGL build's browser bridge (the back office's file dialogs and clipboard): the dialog
// returns the file the device picker would (NativeToolkit.NextPick) on a later frame; a missing file, one
// above maxKb kilobytes or an unreadable image answers (false, null, null).
using UnityEngine;
using System;
using System.Collections;
using System.IO;

public class WebGlBridge : MonoBehaviour {

	public void SelectImage(int maxKb, string folder, Action<bool, Texture2D, string> onSelected) {
		StartCoroutine(Pick(maxKb, (bytes, path) => {
			Texture2D texture = new Texture2D(2, 2);
			if (texture.LoadImage(bytes)) {
				onSelected(true, texture, path);
			} else {
				onSelected(false, null, null);
			}
		}, () => onSelected(false, null, null)));
	}

	public void SelectVideo(int maxKb, string folder, Action<bool, byte[], string> onSelected) {
		StartCoroutine(Pick(maxKb, (bytes, path) => onSelected(true, bytes, path), () => onSelected(false, null, null)));
	}

	public void CopyToClipboard(string text) {
		GUIUtility.systemCopyBuffer = text;
	}

	private IEnumerator Pick(int maxKb, Action<byte[], string> picked, Action cancelled) {
		string path = NativeToolkit.Take();
		yield return null;
		if (path == null || !File.Exists(path) || new FileInfo(path).Length > maxKb * 1024L) {
			Debug.Log("File dialog: cancelled");
			cancelled();
		} else {
			picked(File.ReadAllBytes(path), path);
		}
	}
}
