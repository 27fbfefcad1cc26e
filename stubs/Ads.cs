// Stand-ins for the ad services (Google Mobile Ads banners and interstitials, Unity Ads videos):
// no ads are fetched; each request and showing is written to the engine's log for the start to print.
using System;
using UnityEngine;

namespace GoogleMobileAds.Api
{
    public class AdSize
    {
        public static readonly AdSize SmartBanner = new AdSize();
    }

    public enum AdPosition { Bottom }

    public class AdRequest
    {
        public class Builder
        {
            public AdRequest Build() => new AdRequest();
        }
    }

    public class BannerView
    {
        public BannerView(string adUnitId, AdSize adSize, AdPosition position) { }
        public void LoadAd(AdRequest request) { Engine.log.Add("banner requested at the bottom"); }
    }

    public class InterstitialAd
    {
        bool loaded;
        public InterstitialAd(string adUnitId) { }

        public void LoadAd(AdRequest request)
        {
            loaded = true;
            Engine.log.Add("interstitial requested");
        }

        public bool IsLoaded() => loaded;

        public void Show()
        {
            loaded = false;
            Engine.log.Add("interstitial shown");
        }
    }
}

namespace UnityEngine.Advertisements
{
    public enum ShowResult { Failed, Skipped, Finished }

    public class ShowOptions
    {
        public Action<ShowResult> resultCallback { get; set; }
    }

    public static class Advertisement
    {
        /// <summary>How the viewer leaves the next videos; a test may set another.</summary>
        public static ShowResult viewerResult = ShowResult.Finished;

        public static bool isSupported => true;
        public static bool isInitialized => true;
        public static bool isShowing => false;
        public static bool IsReady() => true;

        public static void Show(string placementId, ShowOptions showOptions)
        {
            Engine.log.Add("video shown: " + viewerResult);
            showOptions.resultCallback(viewerResult);
        }
    }
}
