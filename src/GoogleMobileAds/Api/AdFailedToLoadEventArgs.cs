namespace GoogleMobileAds.Api {
    using System;
    using GoogleMobileAds.Common;

    // Represents the event fired when an ad fails to load.
    public class AdFailedToLoadEventArgs : EventArgs {
        // The message describing the reason an ad failed to load.
        public string Message {
            get;
            set;
        }
    }
}
