/*
 * Shows a full-screen interstitial in a Popup and loads ads through an InterstitialNetworkManager.
 * ShowAd either opens a fresh ad from InterstitialAdCacher at once, or sets needToShow and
 * requests a new ad. The manager's AdLoaded callback then opens the popup straight away when a
 * ShowAd is waiting; otherwise it downloads the image, caches it and raises AdLoaded. The static
 * TelvoVanClient.IsInterstitialShowing flag is shared by all instances. ShowAd sets it, and it is
 * cleared on close, on a failed or empty load while waiting, and after an image is cached. After
 * opening, a one-second delay timer ignores ad taps and a logging timer logs one impression.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace TelvoVan
{    
    /// <summary>
    /// Full-screen interstitial in a Popup; TelvoVanClient.Initialize must run before construction
    /// or ShowAd.
    /// </summary>
    public sealed class InterstitialAd
    {
        #region Private consts

        /// <summary>
        /// Thrown when an ad is created or shown before TelvoVanClient.Initialize.
        /// </summary>
        private const string NotInitializedString = "Not initialized. You need to call TelvoVanClient.Initialize method in the App.xaml.cs Application_Launching method";

        #endregion

        #region Private fields

        /// <summary>
        /// The ad being loaded or shown. Each AdLoaded from the manager replaces it, as does each
        /// cached ad taken in ShowAd, and the impression, click and close paths all read it.
        /// </summary>
        InterstitialAdInfo currentAd;
        /// <summary>
        /// Read only by ConfigurePopup(true), that is, when ShowAd opened an ad taken from the
        /// cache.
        /// </summary>
        BitmapImage cachedBitmapImage;
        InterstitialNetworkManager networkManager;
        /// <summary>
        /// True only from a ShowAd that found no fresh cache until that load succeeds, fails or
        /// returns no ad.
        /// </summary>
        bool needToShow = false;
        /// <summary>
        /// Started by ShowPopup. It stops itself on the first tick that sees the popup open, so
        /// each show logs one impression.
        /// </summary>
        DispatcherTimer loggingTimer;
        /// <summary>
        /// One popup is reused for every show; ConfigurePopup swaps its Child.
        /// </summary>
        readonly Popup popup = new Popup();
        /// <summary>
        /// Runs for one second after ShowPopup starts it; ad taps are ignored while it is enabled.
        /// </summary>
        DispatcherTimer delayTimer;

        #endregion

        #region Public properties

        /// <summary>
        /// Reads the shared static cache, so this is true if any instance cached an ad less than
        /// 120 seconds ago.
        /// </summary>
        public bool IsFreshInterstitialAvailable
        {
            get
            {
                return InterstitialAdCacher.IsAdAvailable();
            }
        }

        public bool IsTest { get; set; }

        public string AdUnitID { get; set; }

        #endregion

        #region Events

        public event EventHandler<InterstitialNoAdEventArgs> NoAd;

        public event EventHandler<InterstitialAdLoadedEventArgs> AdLoaded;

        public event EventHandler<InterstitialAdLoadingErrorEventArgs> AdLoadingError;

        public event EventHandler<InterstitialAdClickEventArgs> AdClick;

        public event EventHandler<InterstitialAdLoadedEventArgs> AdClosed;

        #endregion

        #region Constructors

        public InterstitialAd(string adUnitId)
        {
            this.IsTest = false;
            this.AdUnitID = string.Empty;

            // Initialize overwrites both properties and throws before subscribing to anything if
            // TelvoVanClient.Initialize has not run.
            this.Initialize(adUnitId, false);
        }

        public InterstitialAd(string adUnitId, bool isTest)
        {
            this.IsTest = false;
            this.AdUnitID = string.Empty;

            // Same as the other constructor except the test flag comes from the caller.
            this.Initialize(adUnitId, isTest);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// ClosePopup defers the actual close to the dispatcher, so AdClosed fires after Close
        /// returns, not during it.
        /// </summary>
        public void Close()
        {
            if (this.popup.IsOpen)
            {
                this.ClosePopup();
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The root visual must already be a PhoneApplicationFrame, or the cast at the end throws
        /// after the network manager and timers are set up.
        /// </summary>
        private void Initialize(string adUnitId, bool isTest)
        {
            if (!TelvoVanClient.IsInitialized)
            {
                throw new Exception(NotInitializedString);
            }

            this.IsTest = isTest;
            this.AdUnitID = adUnitId;

            //Initialize network manager and insert installation details
            this.networkManager = new InterstitialNetworkManager(TelvoVanClient.ControlVersion);
            this.networkManager.InstallationInfo = TelvoVanClient.InstallationInfo;

            //Register events
            this.networkManager.AdLoaded += this.OnAdLoaded;
            this.networkManager.AdLoadingError += this.OnAdLoadingError;
            this.networkManager.ImageLoaded += this.OnImageLoaded;
            this.networkManager.NoAd += OnNoAd;

            //Initialize timers
            loggingTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(1) };
            // If the popup is not open when this timer ticks, it keeps running and checks again
            // each second.
            loggingTimer.Tick += this.OnLoggingTimerTick;

            delayTimer = new DispatcherTimer();
            delayTimer.Interval = TimeSpan.FromSeconds(1);
            delayTimer.Tick += delayTimer_Tick;

            //Register orientation events
            PhoneApplicationFrame frame = (PhoneApplicationFrame)Application.Current.RootVisual;
            // Every instance subscribes to the frame's OrientationChanged and never unsubscribes
            // in this class.
            frame.OrientationChanged += this.InterstitialAd_OrientationChanged;
        }

        /// <summary>
        /// Stopping on the first tick is what limits the tap guard to about one second.
        /// </summary>
        void delayTimer_Tick(object sender, EventArgs e)
        {
            this.delayTimer.Stop();
        }

        private void OnLoggingTimerTick(object sender, object e)
        {
            if (this.popup.IsOpen && this.loggingTimer != null && this.loggingTimer.IsEnabled)
            {
                this.loggingTimer.Stop();
                this.LogImpression();
            }
        }

        private void OnNoAd(object sender, InterstitialNoAdEventArgs e)
        {
            if (this.needToShow)
            {
                // Only the ShowAd that waited for this load ends its wait, so a plain LoadAd leaves
                // another instance's open popup blocking ShowAd.
                this.needToShow = false;
                TelvoVanClient.IsInterstitialShowing = false;
            }

            // NoAd is raised whether or not a ShowAd was waiting.
            this.OnNoAd(e.Message);
        }

        /// <summary>
        /// Reached through the preload path, where AdLoaded arrived with needToShow false. A null
        /// ImageData raises AdLoadingError without touching the showing flag; a decode or cache
        /// failure raises it and clears the flag.
        /// </summary>
        private void OnImageLoaded(object sender, InterstitialImageLoadedEventArgs e)
        {
            if (e.ImageData == null)
            {
                this.OnAdLoadingError(new Exception("Failed to load an ad"));
                return;
            }

            try
            {
                // SetSource throws on bytes that are not a decodable image, and the catch below
                // turns that into AdLoadingError.
                var bitmapImage = this.CreateBitmapImage(e.ImageData);
                InterstitialAdCacher.Cache(this.currentAd, bitmapImage);

                // The showing flag is cleared before AdLoaded, so a ShowAd called by a handler keeps
                // it set while its popup is open.
                TelvoVanClient.IsInterstitialShowing = false;
                this.OnAdLoaded(this.currentAd);
            }
            catch
            {
                this.OnAdLoadingError(new Exception("Failed to load an ad"));
                TelvoVanClient.IsInterstitialShowing = false;
            }
        }

        /// <summary>
        /// When a ShowAd is waiting, this raises AdLoaded and opens the popup from the ad's
        /// ImageURL. Otherwise it requests the image, and OnImageLoaded finishes by caching the
        /// image with currentAd.
        /// </summary>
        private void OnAdLoaded(object sender, InterstitialAdLoadedEventArgs e)
        {
            if (e.NewAd == null)
            {
                this.OnAdLoadingError(new Exception("Failed to load an ad"));
                TelvoVanClient.IsInterstitialShowing = false;
                return;
            }

            if (this.needToShow)
            {
                // AdLoaded is raised before currentAd and needToShow change, so a handler reading
                // this instance still sees the previous ad.
                this.OnAdLoaded(e.NewAd);

                this.currentAd = e.NewAd;
                this.needToShow = false;
                // false makes ConfigurePopup build the control from ImageURL instead of a cached
                // bitmap.
                this.ShowPopup(false);
            }
            else
            {
                this.networkManager.LoadAdImage(e.NewAd);
                this.currentAd = e.NewAd;
            }
        }

        private void OnAdLoadingError(object sender, InterstitialAdLoadingErrorEventArgs e)
        {
            if (this.needToShow)
            {
                // Only the ShowAd that waited for this load ends its wait, so a plain LoadAd leaves
                // another instance's open popup blocking ShowAd.
                this.needToShow = false;
                TelvoVanClient.IsInterstitialShowing = false;
            }

            // AdLoadingError is raised in every case, waiting or not.
            this.OnAdLoadingError(e.Error);
        }

        private void OnClickLogCompleted(object sender, object e)
        {
            this.OnAdClick(this.currentAd);
        }

        private BitmapImage CreateBitmapImage(byte[] data)
        {
            // The stream wraps the downloaded array, and SetSource decodes it.
            var ms = new MemoryStream(data);
            var bitmap = new BitmapImage();
            bitmap.SetSource(ms);
            return bitmap;
        }

        /// <summary>
        /// Preloads for the frame's current orientation. Because needToShow stays false, a
        /// successful load takes the image-caching path and the popup does not open.
        /// </summary>
        public void LoadAd()
        {
            this.LoadAd(this.GetOrientation());
        }

        private void LoadAd(PageOrientation orientation)
        {
            this.networkManager.LoadNewAd(this.AdUnitID, orientation, this.IsTest);
        }

        private void LogImpression()
        {
            // Orientation is read when the impression is logged, not when the ad was loaded.
            this.networkManager.LogAdImpression(this.currentAd, this.AdUnitID, this.GetOrientation(), this.IsTest);
        }

        public void ShowAd()
        {
            this.ShowAd(this.GetOrientation());
        }

        /// <summary>
        /// Checks run in order: it throws if the client is not initialized, returns silently if any
        /// instance is showing, then claims the shared flag before looking at the cache.
        /// </summary>
        private void ShowAd(PageOrientation orientation)
        {
            if (!TelvoVanClient.IsInitialized)
            {
                throw new Exception(NotInitializedString);
            }

            if (TelvoVanClient.IsInterstitialShowing)
            {
                // Only one interstitial is shown at a time across all instances, because the flag
                // is static on TelvoVanClient.
                return;
            }
            TelvoVanClient.IsInterstitialShowing = true;

            // IsAdAvailable also requires the ad to be under 120 seconds old. GetAd empties the
            // cache, so each cached ad is shown at most once.
            if (InterstitialAdCacher.IsAdAvailable())
            {
                var cachedAd = InterstitialAdCacher.GetAd();
                this.currentAd = cachedAd.AdInfo;
                this.cachedBitmapImage = cachedAd.Image;

                this.ShowPopup(true);
            }
            else
            {
                // The popup then opens later from OnAdLoaded. If the load fails or returns no ad,
                // the flag is released there.
                this.needToShow = true;
                this.LoadAd(orientation);
            }
        }

        private void ShowPopup(bool bitmapAvailable)
        {
            // The delay timer starts before the popup opens so the first taps are ignored. The
            // logging timer starts after IsOpen is set so its tick can see the popup open.
            this.delayTimer.Start();
            this.ConfigurePopup(bitmapAvailable);
            this.popup.IsOpen = true;
            this.loggingTimer.Start();
        }

        private PageOrientation GetOrientation()
        {
            return ((PhoneApplicationFrame)Application.Current.RootVisual).Orientation;
        }

        private void ConfigurePopup(bool bitmapAvailable)
        {                        
            // With no ad or no ImageURL, the Child is left as it was, and ShowPopup still opens
            // the popup.
            if (this.currentAd == null || string.IsNullOrEmpty(this.currentAd.ImageURL))
            {
                return;
            }
            
            InterstitialUserControl interstitialUserControl;  
            if (bitmapAvailable)
            {
                interstitialUserControl = new InterstitialUserControl(cachedBitmapImage);
            }
            else
            {
                interstitialUserControl = new InterstitialUserControl(this.currentAd.ImageURL);
            }
                        
            // A new control and new subscriptions are created on every call; the previous child is
            // simply replaced.
            interstitialUserControl.CloseTapped += this.InterstitialUserControl_CloseTapped;
            interstitialUserControl.AdTapped += this.InterstitialUserControl_AdTapped;
            this.popup.Child = interstitialUserControl;
        }

        /// <summary>
        /// A tap raises AdClick and then opens the click-logging request in a web page, but only if
        /// the ad has a Url. Any exception there is swallowed, and the popup stays open.
        /// </summary>
        void InterstitialUserControl_AdTapped(object sender, object e)
        {
            if (this.delayTimer.IsEnabled)
            {
                return;
            }

            if (this.currentAd != null)
            {
                this.OnAdClick(this.currentAd);

                if (!string.IsNullOrEmpty(this.currentAd.Url))
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(this.currentAd.Url))
                        {
                            // The page opened is built from the ad unit, SizedAdId, orientation
                            // and test flag, not from currentAd.Url.
                            var clickUrlRequest = this.networkManager.GetClickLogRequestUri(this.AdUnitID, this.currentAd.SizedAdId, this.GetOrientation(), this.IsTest);
                            Models.ActionManager.DisplayWebPage(clickUrlRequest);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void InterstitialUserControl_CloseTapped(object sender, object e)
        {
            this.Close();
        }

        private void ClosePopup()
        {
            // BeginInvoke queues the work on the UI dispatcher. The shared flag is cleared and
            // AdClosed is raised with whatever currentAd holds when the work runs.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                this.popup.IsOpen = false;

                TelvoVanClient.IsInterstitialShowing = false;                
                this.OnClosed(this.currentAd);
            });
            
        }

        private void OnClosed(InterstitialAdInfo ad)
        {
            // Copying the delegate to a local means an unsubscribe between the null check and the
            // call cannot make it null; the other raisers below do the same.
            var handler = this.AdClosed;
            if (handler != null)
            {
                handler(this, new InterstitialAdLoadedEventArgs(ad));
            }
        }

        private void OnAdLoaded(InterstitialAdInfo newAd)
        {
            var handler = this.AdLoaded;
            if (handler != null)
            {
                handler(this, new InterstitialAdLoadedEventArgs(newAd));
            }
        }

        private void OnAdClick(InterstitialAdInfo ad)
        {
            var handler = this.AdClick;
            if (handler != null)
            {
                handler(this, new InterstitialAdClickEventArgs(ad));
            }
        }

        private void OnAdLoadingError(Exception error)
        {
            var handler = this.AdLoadingError;
            if (handler != null)
            {
                handler(this, new InterstitialAdLoadingErrorEventArgs(error));
            }
        }

        private void OnNoAd(string message)
        {
            var handler = this.NoAd;
            if (handler != null)
            {
                handler(this, new InterstitialNoAdEventArgs(message));
            }
        }

        private void InterstitialAd_OrientationChanged(object sender, OrientationChangedEventArgs args)
        {
            // Rebuilds the child from ImageURL even when the ad came from a cached bitmap or the
            // popup is closed. ConfigurePopup returns early if there is no ad yet.
            this.ConfigurePopup(false);
        }  
      
        #endregion
    }
}
