using TMPro;

using UnityEngine;
using UnityEngine.UI;


public class CodeComponentController : MonoBehaviour {

    public Text tag;
    public Text code;

    [SerializeField]
    private WebGlBridge _webGlBridge;

    public void CopyCode()
    {
        #if UNITY_WEBGL && !UNITY_EDITOR
                        _webGlBridge.CopyToClipboard(code.text);
        #else
                        ClipboardHelper.clipBoard = code.text;
        #endif
    }
}
