/*
 * On a left click over this banner, unless the app ignores clicks, passes this GameObject to the
 * TopBannerController on the object named "Banner".
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class BannerController : MonoBehaviour
{
    public RawImage bannerImage;
    public Uri objectUri;
    public string redirUrl;
    public string objectId;

    void OnMouseOver()
    {
        if (ApplicationController.GetInstance().ignoreClicks)
            return;
        if (Input.GetMouseButtonDown(0))
        {
            GameObject.Find("Banner").GetComponent<TopBannerController>().onBannerClicked(this.gameObject);
        }
    }
}
