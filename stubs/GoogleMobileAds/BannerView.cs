// Stand-in for the Google Mobile Ads plug-in (GoogleMobileAds.Api): the ad service answers "loaded" on a later frame and draws nothing.
using System;
using UnityEngine;

namespace GoogleMobileAds.Api
{
	public static class MobileAds
	{
		public static void Initialize (string appId) { Debug.Log ("Ads: initialized " + appId); }
		public static void SetiOSAppPauseOnBackground (bool pause) { }
	}

	public class AdSize
	{
		public static readonly AdSize SmartBanner = new AdSize ();
	}

	public class AdRequest
	{
		public class Builder
		{
			public AdRequest Build () { return new AdRequest (); }
		}
	}

	public class BannerView
	{
		readonly string adUnitId;

		public event EventHandler<EventArgs> OnAdLoaded;
		public event EventHandler<AdFailedToLoadEventArgs> OnAdFailedToLoad;
		public event EventHandler<EventArgs> OnAdOpening;
		public event EventHandler<EventArgs> OnAdClosed;
		public event EventHandler<EventArgs> OnAdLeavingApplication;

		public BannerView (string adUnitId, AdSize adSize, int x, int y)
		{
			this.adUnitId = adUnitId;
			Debug.Log ("Ads: banner " + adUnitId + " at " + x + "," + y);
		}

		public void LoadAd (AdRequest request)
		{
			Debug.Log ("Ads: banner " + adUnitId + " requested");
			Engine.Post (() => {
				Debug.Log ("Ads: banner " + adUnitId + " loaded");
				if (OnAdLoaded != null) OnAdLoaded (this, EventArgs.Empty);
			});
		}

		public void Show () { Debug.Log ("Ads: banner shown"); }
		public void Hide () { Debug.Log ("Ads: banner hidden"); }
	}
}

// src's AdFailedToLoadEventArgs imports this namespace; nothing in it is used.
namespace GoogleMobileAds.Common { }
