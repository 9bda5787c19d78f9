using System;
using UnityEngine;
#if UNITY_IOS
#endif

public class BushAdController : MonoBehaviour
{
    private Uri _bushAdUri;

    public Uri getBushAdUri()
    {
        return _bushAdUri;
    }

    public void setBushAdUri(Uri bushAdUri)
    {
        _bushAdUri = bushAdUri;
    }
}
