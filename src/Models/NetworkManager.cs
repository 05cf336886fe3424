/*
 * Talks to an ad server over HTTP: it requests text ads, downloads ad images and reports
 * impressions, clicks and installations. Each public call builds a request URI from the shared
 * settings and the InstallationInfo device profile, then starts an asynchronous HttpWebRequest and
 * returns at once. A matching private callback finishes the request on a background thread.
 * Callbacks hand their results to the UI thread through the Deployment dispatcher, where the On
 * methods raise the public events. Settings and InstallationInfo must be assigned before any
 * request starts. The click reporter keeps a busy flag so that only one click report is in flight
 * at a time.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Security.Cryptography;

using System.IO;
using System.Globalization;


namespace TelvoVan.Models
{
    /// <summary>
    /// Holds the connection settings and device profile that every request shares. It exposes one
    /// event for each kind of successful reply, plus AdLoadingError for failures of ad or image
    /// loads.
    /// </summary>
    class NetworkManager
    {
        #region Fields
        /// <summary>
        /// True from the moment a click report starts until its reply is handled, and
        /// LogPreviousClick drops new reports while it is set. It is cleared when the request fails
        /// to start, when the reply is not OK, when the reply fails, or on the UI thread in
        /// OnClickLogCompleted.
        /// </summary>
        private bool clickLoggingInProgress;
        #endregion

        #region Properties

        #region app_id
        /// <summary>
        /// Sent as hostAppId only when AdUnitId is empty or "0". If this is also null or empty,
        /// hostAppId is left out of every request.
        /// </summary>
        public string AppId
        {
            get;
            set;
        }
        #endregion

        #region app_key
        /// <summary>
        /// Sent as appKey in every server request, except when it is null, empty or the text "0",
        /// which all count as not set.
        /// </summary>
        public string AppKey
        {
            get;
            set;
        }
        #endregion

        #region ad_unit_id
        /// <summary>
        /// Takes priority over AppId for hostAppId. For example, AdUnitId "0" and AppId "abc" give
        /// hostAppId=abc, while AdUnitId "5" gives hostAppId=5 whatever AppId holds.
        /// </summary>
        public string AdUnitId
        {
            get;
            set;
        }
        #endregion

        #region is_test
        /// <summary>
        /// Sent as isTest in every server request through bool.ToString, so the server sees "True"
        /// or "False". The constructor starts it at false.
        /// </summary>
        public bool IsTest
        {
            get;
            set;
        }
        #endregion


        #region host
        /// <summary>
        /// Server host for ad requests and for impression, click and installation logs. All of them
        /// use the http scheme and Port.
        /// </summary>
        public string Host
        {
            get;
            set;
        }
        #endregion

        #region image_host
        /// <summary>
        /// Read only by GetImageRequestUri. LoadAdImage instead requests the ImageURL carried by
        /// the ad itself.
        /// </summary>
        public string ImageHost
        {
            get;
            set;
        }
        #endregion

        #region port
        /// <summary>
        /// Shared by both hosts; the constructor sets it to 80.
        /// </summary>
        public int Port
        {
            get;
            set;
        }
        #endregion

        #region control_version
        /// <summary>
        /// Set by the constructor, but the request URIs take their controlVersion argument from
        /// InstallationInfo rather than from this property.
        /// </summary>
        public string ControlVersion
        {
            get;
            set;
        }
        #endregion

        #region installation_id
        /// <summary>
        /// The request URIs read installationId from InstallationInfo, not from this property.
        /// </summary>
        public string InstallationId
        {
            get;
            set;
        }
        #endregion

        #region installation_info
        /// <summary>
        /// Device and installation profile read by every URI builder except GetImageRequestUri. It
        /// must be assigned before LoadNewAd, LogAdImpression, LogPreviousClick or
        /// ReportInstallation is called. While it is null the URI builder throws and the caller's
        /// catch swallows the exception, so no request goes out and no event fires.
        /// </summary>
        public InstallationInfo InstallationInfo
        {
            get;
            set;
        }
        #endregion
		#endregion

		#region Events

		#region AdLoadedEvent
		/// <summary>
		/// An event that is raised when an ad is successfully loaded.
		/// </summary>
		public event EventHandler<AdLoadedEventArgs> AdLoaded;
		#endregion

		#region AdLoadingErrorEvent
		/// <summary>
		/// An event that is raised when ad request returned an error.
		/// </summary>
		public event EventHandler<AdLoadingErrorEventArgs> AdLoadingError;
		#endregion

        #region ClickLogCompleted
        /// <summary>
        /// An event that is raised when click log request has completed without error.
        /// </summary>
        public event EventHandler<EventArgs> ClickLogCompleted;
        #endregion

        #region ImageLoaded
        /// <summary>
        /// An event that is raised when ad image has been successfully loaded.
        /// </summary>
        public event EventHandler<ImageLoadedEventArgs> ImageLoaded;
        #endregion

        #region InstallationLogCompleted
        /// <summary>
        /// An event that is raised when installation log request has completed without error.
        /// </summary>
        public event EventHandler<EventArgs> InstallationLogCompleted;
        #endregion

        #region AdImpressionLogCompleted
        /// <summary>
        /// An event that is raised when ad impression log request has completed without error.
        /// </summary>
        public event EventHandler<EventArgs> AdImpressionLogCompleted;
        #endregion

        #endregion

		#region Constructors

		#region NetworkManager
		/// <summary>
		/// Fills in defaults only: test mode off, the default hosts and port 80. AppKey, AdUnitId,
		/// AppId and InstallationInfo stay unset until the caller assigns them.
		/// </summary>
		public NetworkManager(string controlVersion)
		{
			ControlVersion = controlVersion;
			IsTest = false;
			Host = "s.adserver.example";
			ImageHost = "files.adserver.example";
			Port = 80;
		}
		#endregion

		#endregion

		#region Methods

        #region public methods

        #region LoadNewAd
        /// <summary>
        /// Loads new ad asynchronously.
        /// </summary>
        public void LoadNewAd()
        {
            // Anything thrown while building the URI or starting the request is swallowed here, so
            // it raises no AdLoadingError. Only failures reported to LoadNewAdCallback reach that
            // event.
            try
            {
                // Set up network request for loading new ad.
                HttpWebRequest networkRequest = (HttpWebRequest)WebRequest.Create(GetAdRequestUri());
                // Begin async request.
                networkRequest.BeginGetResponse(new AsyncCallback(LoadNewAdCallback), networkRequest);
            }
            catch
            {
                //ignore it and leave the current ad
            }
        }
        #endregion

        #region LogImpression
        /// <summary>
        /// Starts an impression report for the given ad. LogAdImpressionCallback checks the reply
        /// and raises AdImpressionLogCompleted only when the body is exactly OK. Failures at
        /// start-up are swallowed and raise no event.
        /// </summary>
        internal void LogAdImpression(TextAdInfo ad)
        {
            try
            {
                // Set up network request for logging impression
                HttpWebRequest networkRequest = (HttpWebRequest)WebRequest.Create(GetLogAdImpressionUri(ad));
                // Begin async request.
                networkRequest.BeginGetResponse(new AsyncCallback(LogAdImpressionCallback), networkRequest);
            }
            catch
            {
            }
        }
        #endregion 

        #region LogClick
        /// <summary>
        /// Reports a click on the ad with the given id and type. At most one click report is in
        /// flight: calls made while clickLoggingInProgress is set return at once and are not
        /// queued, so two clicks in quick succession send only the first.
        /// </summary>
        public void LogPreviousClick(int adId, string clickedAdType)
        {
            if (clickLoggingInProgress)
                return;
            try
            {
                // Set before the request starts, so a second call made while this one is pending
                // sees the flag. The catch below clears it again if the request never started.
                clickLoggingInProgress = true;
                // Set up network request for logging click
                HttpWebRequest networkRequest = (HttpWebRequest)WebRequest.Create(GetClickLogRequestUri(adId, clickedAdType));
                // Begin async request.
                networkRequest.BeginGetResponse(new AsyncCallback(LogPreviousClickCallback), networkRequest);
            }
            catch
            {
                // Only a failure before the request starts lands here. Once the request has
                // started, the callback path is responsible for clearing the flag.
                clickLoggingInProgress = false;
            }
        }
        #endregion

        #region LoadAdImage
        /// <summary>
        /// Loads ad image.
        /// </summary>
        public void LoadAdImage(TextAdInfo ad)
        {
            // Requests ad.ImageURL exactly as given, without building a URI from ImageHost. A null
            // ad or an invalid URL throws here and is swallowed without raising any event.
            try
            {
                // Set up network request for loading ad image.
                HttpWebRequest networkRequest = (HttpWebRequest)WebRequest.Create(ad.ImageURL);
                // Buffers the whole response body before the callback runs, which lets
                // LoadAdImageCallback size its byte array from the stream length.
                networkRequest.AllowReadStreamBuffering = true;
                // Begin async request.
                networkRequest.BeginGetResponse(new AsyncCallback(LoadAdImageCallback), networkRequest);
            }
            catch
            {
                //ignore it.
            }
        }
        #endregion

        #region ReportInstallation
        /// <summary>
        /// Reports installation of current device/app combination.
        /// </summary>
        public void ReportInstallation()
        {
            // Starts the installation report. LogInstallationCallback raises
            // InstallationLogCompleted only when the server answers exactly OK, and every failure
            // is silent.
            try
            {
                // Set up network request for logging installation.
                HttpWebRequest networkRequest = (HttpWebRequest)WebRequest.Create(GetLogInstallationUri());
                // Begin async request.
                networkRequest.BeginGetResponse(new AsyncCallback(LogInstallationCallback), networkRequest);
            }
            catch
            {
                //ignore it
            }
        }
        #endregion

		#endregion

		#region private methods

        #region ad_request_uri
        /// <summary>
        /// Builds the ad request URI from the settings and InstallationInfo. The URI builders for
        /// ads, impressions, clicks and installations share the same core argument set, so a change
        /// to one shared argument has to be repeated in all four.
        /// </summary>
        private Uri GetAdRequestUri()
        {
            // UriBuilder combines scheme, host, port and path, and the query from
            // QueryStringBuilder is attached at the end.
            UriBuilder builder = new UriBuilder("http", Host, Port, "Serve2/GetAd");
            QueryStringBuilder queryStringBuilder = new QueryStringBuilder();

            // A key of "0" is treated the same as a missing key, and the argument is left out.
            if (!String.IsNullOrEmpty(this.AppKey) && this.AppKey != "0")
            {
                queryStringBuilder.AddArgument("appKey", this.AppKey);
            }

            // hostAppId comes from AdUnitId when it is set and not "0", otherwise from AppId. It
            // is omitted when neither is usable.
            if (!String.IsNullOrEmpty(this.AdUnitId) && this.AdUnitId != "0")
            {
                queryStringBuilder.AddArgument("hostAppId", this.AdUnitId);
            }
            else if (!String.IsNullOrEmpty(this.AppId))
            {
                queryStringBuilder.AddArgument("hostAppId", this.AppId);
            }
            // These arguments read straight from InstallationInfo outside any local try, so a null
            // profile makes this method throw to its caller.
            queryStringBuilder.AddArgument("installationId", InstallationInfo.InstallationId);
            queryStringBuilder.AddArgument("controlVersion", InstallationInfo.ControlVersion);
            queryStringBuilder.AddArgument("isTest", IsTest.ToString());
            queryStringBuilder.AddArgument("deviceManufacturer", InstallationInfo.DeviceManufacturer);
            queryStringBuilder.AddArgument("deviceName", InstallationInfo.DeviceName);
            queryStringBuilder.AddArgument("deviceFirmwareVersion", InstallationInfo.DeviceFirmwareVersion);
            queryStringBuilder.AddArgument("deviceHardwareVersion", InstallationInfo.DeviceHardwareVersion);
            queryStringBuilder.AddArgument("osPlatform", InstallationInfo.OSPlatform);
            queryStringBuilder.AddArgument("osVersion", InstallationInfo.OSVersion);
            queryStringBuilder.AddArgument("devPlatform", InstallationInfo.DevPlatform);
            queryStringBuilder.AddArgument("deviceId", InstallationInfo.DeviceId);
            queryStringBuilder.AddArgument("userId", InstallationInfo.UserId);
            queryStringBuilder.AddArgument("culture", InstallationInfo.Culture);
            queryStringBuilder.AddArgument("uiCulture", InstallationInfo.UICulture);
            queryStringBuilder.AddArgument("mobileOperator", InstallationInfo.MobileOperator);
            queryStringBuilder.AddArgument("connectionType", InstallationInfo.ConnectionType);
            queryStringBuilder.AddArgument("scaleFactor", InstallationInfo.ScaleFactor.ToString());
			// Environment.TickCount changes every millisecond, so successive requests get
			// different URLs even when every other argument is the same.
			queryStringBuilder.AddArgument("nocache", Environment.TickCount.ToString());
            // m is the lowercase hex SHA-1 of the store app id followed directly by the
            // installation id, with no separator between them.
            queryStringBuilder.AddArgument("m", GenerateHash(string.Format("{0}{1}", Windows.ApplicationModel.Store.CurrentApp.AppId, InstallationInfo.InstallationId)));
            
            // Screen metrics are optional: each is added only when it has a value. If any of them
            // throws, the ones already added stay, the rest are skipped, and the URI is still
            // returned.
            try
            {
                if (InstallationInfo.ScreenWidth != null)
                    queryStringBuilder.AddArgument("screenWidth", InstallationInfo.ScreenWidth.Value.ToString());
                if (InstallationInfo.ScreenHeight != null)
                    queryStringBuilder.AddArgument("screenHeight", InstallationInfo.ScreenHeight.ToString());
                // Invariant culture keeps a period as the decimal separator whatever the device
                // culture. A DPI of 264.5 is sent as 264.50.
                if (InstallationInfo.DPI != null)
                    queryStringBuilder.AddArgument("DPI", InstallationInfo.DPI.Value.ToString("0.00", CultureInfo.InvariantCulture));
                // Rounded to one decimal place, so a diagonal of 4.56 is sent as 4.6.
                if (InstallationInfo.ScreenDiagonal != null)
                    queryStringBuilder.AddArgument("screenDiagonal", InstallationInfo.ScreenDiagonal.Value.ToString("0.0", CultureInfo.InvariantCulture));
            }
            catch
            {
            }

            // The query is assigned in one step, after all arguments are collected.
            builder.Query = queryStringBuilder.ToString();
            return builder.Uri;
        }
        #endregion

        #region GenerateHash
        /// <summary>
        /// Returns the SHA-1 digest of the UTF-8 bytes of value as 40 lowercase hex characters, two
        /// per digest byte. A byte of 10 becomes "0a" and a byte of 255 becomes "ff".
        /// </summary>
        private static string GenerateHash(string value)
        {
            // UTF-8 makes the digest independent of the device culture, so non-ASCII ids hash the
            // same on every device.
            byte[] byteString = System.Text.Encoding.UTF8.GetBytes(value);
            SHA1 sha1 = new System.Security.Cryptography.SHA1Managed();
            string hexaHashString = "";
            foreach (byte b in sha1.ComputeHash(byteString))
            {
                // The x2 format pads to two digits, so each of the 20 digest bytes contributes
                // exactly two characters.
                hexaHashString += String.Format("{0:x2}", b);
            }
            return hexaHashString;
        }
        #endregion

        #region log_request_uri
        /// <summary>
        /// Uses the same arguments as the ad request, plus the ad's type, id and time and a second
        /// hash tied to this ad. Here nocache is added before the screen metrics rather than
        /// alongside m.
        /// </summary>
        private Uri GetLogAdImpressionUri(TextAdInfo ad)
        {
            UriBuilder builder = new UriBuilder("http", Host, Port, "Serve2/LogAdImpression");
            QueryStringBuilder queryStringBuilder = new QueryStringBuilder();

            if (!String.IsNullOrEmpty(AppKey) && AppKey != "0")
            {
                queryStringBuilder.AddArgument("appKey", AppKey);
            }

            if (!String.IsNullOrEmpty(AdUnitId) && AdUnitId != "0")
            {
                queryStringBuilder.AddArgument("hostAppId", AdUnitId);
            }
            else if (!String.IsNullOrEmpty(this.AppId))
            {
                queryStringBuilder.AddArgument("hostAppId", this.AppId);
            }
            queryStringBuilder.AddArgument("installationId", InstallationInfo.InstallationId);
            queryStringBuilder.AddArgument("controlVersion", InstallationInfo.ControlVersion);
            queryStringBuilder.AddArgument("isTest", IsTest.ToString());
            queryStringBuilder.AddArgument("deviceManufacturer", InstallationInfo.DeviceManufacturer);
            queryStringBuilder.AddArgument("deviceName", InstallationInfo.DeviceName);
            queryStringBuilder.AddArgument("deviceFirmwareVersion", InstallationInfo.DeviceFirmwareVersion);
            queryStringBuilder.AddArgument("deviceHardwareVersion", InstallationInfo.DeviceHardwareVersion);
            queryStringBuilder.AddArgument("osPlatform", InstallationInfo.OSPlatform);
            queryStringBuilder.AddArgument("osVersion", InstallationInfo.OSVersion);
            queryStringBuilder.AddArgument("devPlatform", InstallationInfo.DevPlatform);
            queryStringBuilder.AddArgument("deviceId", InstallationInfo.DeviceId);
            queryStringBuilder.AddArgument("userId", InstallationInfo.UserId);
            queryStringBuilder.AddArgument("culture", InstallationInfo.Culture);
            queryStringBuilder.AddArgument("uiCulture", InstallationInfo.UICulture);
            queryStringBuilder.AddArgument("mobileOperator", InstallationInfo.MobileOperator);
            queryStringBuilder.AddArgument("connectionType", InstallationInfo.ConnectionType);
            queryStringBuilder.AddArgument("scaleFactor", InstallationInfo.ScaleFactor.ToString());

            // adType, textAdId and time are all taken from the ad object passed in.
            queryStringBuilder.AddArgument("adType", ad.AdType);
            queryStringBuilder.AddArgument("m", GenerateHash(string.Format("{0}{1}", Windows.ApplicationModel.Store.CurrentApp.AppId, InstallationInfo.InstallationId)));
            // hash is the SHA-1 of the ad's own Hash value followed by the installation id, so it
            // differs for each ad and each installation.
            queryStringBuilder.AddArgument("hash", GenerateHash(string.Format("{0}{1}", ad.Hash, InstallationInfo.InstallationId)));
            queryStringBuilder.AddArgument("textAdId", ad.TextAdId.ToString());
            queryStringBuilder.AddArgument("time", ad.Time.ToString());
            queryStringBuilder.AddArgument("nocache", Environment.TickCount.ToString());
            try
            {
                if (InstallationInfo.ScreenWidth != null)
                    queryStringBuilder.AddArgument("screenWidth", InstallationInfo.ScreenWidth.Value.ToString());
                if (InstallationInfo.ScreenHeight != null)
                    queryStringBuilder.AddArgument("screenHeight", InstallationInfo.ScreenHeight.ToString());
                if (InstallationInfo.DPI != null)
                    queryStringBuilder.AddArgument("DPI", InstallationInfo.DPI.Value.ToString("0.00", CultureInfo.InvariantCulture));
                if (InstallationInfo.ScreenDiagonal != null)
                    queryStringBuilder.AddArgument("screenDiagonal", InstallationInfo.ScreenDiagonal.Value.ToString("0.0", CultureInfo.InvariantCulture));
            }
            catch
            {
            }

            builder.Query = queryStringBuilder.ToString();
            return builder.Uri;
        }
        #endregion

        #region click_log_request_uri
        /// <summary>
        /// Takes the ad id and type as plain arguments rather than a TextAdInfo. Unlike the
        /// impression URI, it sends no per-ad hash and no time.
        /// </summary>
        public Uri GetClickLogRequestUri(int adId, string clickedAdType)
        {
            // The path is set after construction here. The result is the same as passing it to the
            // constructor, as the other builders do.
            UriBuilder builder = new UriBuilder("http", Host, Port);
            builder.Path = "Serve2/LogAdClick";
            QueryStringBuilder queryStringBuilder = new QueryStringBuilder();

            if (!String.IsNullOrEmpty(AppKey) && AppKey != "0")
            {
                queryStringBuilder.AddArgument("appKey", AppKey);
            }

            if (!String.IsNullOrEmpty(AdUnitId) && AdUnitId != "0")
            {
                queryStringBuilder.AddArgument("hostAppId", AdUnitId);
            }
            else if (!String.IsNullOrEmpty(this.AppId))
            {
                queryStringBuilder.AddArgument("hostAppId", this.AppId);
            }
            queryStringBuilder.AddArgument("installationId", InstallationInfo.InstallationId);
            queryStringBuilder.AddArgument("controlVersion", InstallationInfo.ControlVersion);
            queryStringBuilder.AddArgument("isTest", IsTest.ToString());
            queryStringBuilder.AddArgument("deviceManufacturer", InstallationInfo.DeviceManufacturer);
            queryStringBuilder.AddArgument("deviceName", InstallationInfo.DeviceName);
            queryStringBuilder.AddArgument("deviceFirmwareVersion", InstallationInfo.DeviceFirmwareVersion);
            queryStringBuilder.AddArgument("deviceHardwareVersion", InstallationInfo.DeviceHardwareVersion);
            queryStringBuilder.AddArgument("osPlatform", InstallationInfo.OSPlatform);
            queryStringBuilder.AddArgument("osVersion", InstallationInfo.OSVersion);
            queryStringBuilder.AddArgument("devPlatform", InstallationInfo.DevPlatform);
            queryStringBuilder.AddArgument("deviceId", InstallationInfo.DeviceId);
            queryStringBuilder.AddArgument("userId", InstallationInfo.UserId);
            queryStringBuilder.AddArgument("culture", InstallationInfo.Culture);
            queryStringBuilder.AddArgument("uiCulture", InstallationInfo.UICulture);
            queryStringBuilder.AddArgument("mobileOperator", InstallationInfo.MobileOperator);
            queryStringBuilder.AddArgument("connectionType", InstallationInfo.ConnectionType);
            queryStringBuilder.AddArgument("scaleFactor", InstallationInfo.ScaleFactor.ToString());

            // clickedAdType is sent unchanged, so a null type is passed to QueryStringBuilder as
            // it is.
            queryStringBuilder.AddArgument("adType", clickedAdType);
            queryStringBuilder.AddArgument("m", GenerateHash(string.Format("{0}{1}", Windows.ApplicationModel.Store.CurrentApp.AppId, InstallationInfo.InstallationId)));
            // adId goes out as textAdId, the same argument name the impression log uses.
            queryStringBuilder.AddArgument("textAdId", adId.ToString());
            queryStringBuilder.AddArgument("nocache", Environment.TickCount.ToString());
            try
            {
                if (InstallationInfo.ScreenWidth != null)
                    queryStringBuilder.AddArgument("screenWidth", InstallationInfo.ScreenWidth.Value.ToString());
                if (InstallationInfo.ScreenHeight != null)
                    queryStringBuilder.AddArgument("screenHeight", InstallationInfo.ScreenHeight.ToString());
                if (InstallationInfo.DPI != null)
                    queryStringBuilder.AddArgument("DPI", InstallationInfo.DPI.Value.ToString("0.00", CultureInfo.InvariantCulture));
                if (InstallationInfo.ScreenDiagonal != null)
                    queryStringBuilder.AddArgument("screenDiagonal", InstallationInfo.ScreenDiagonal.Value.ToString("0.0", CultureInfo.InvariantCulture));
            }
            catch
            {
            }

            builder.Query = queryStringBuilder.ToString();
            return builder.Uri;
        }
        #endregion

        #region image_request_uri
        /// <summary>
        /// Maps an ad id to a PNG on ImageHost with no query string. For id 42 the path is
        /// imageads/42.png on ImageHost at Port.
        /// </summary>
        public Uri GetImageRequestUri(int adId)
        {
            StringBuilder pathBuilder = new StringBuilder();
            pathBuilder.AppendFormat("imageads/{0}.png", adId);

            // The image host shares Port with the main host.
            UriBuilder builder = new UriBuilder("http", ImageHost, Port);
            builder.Path = pathBuilder.ToString();
            return builder.Uri;
        }
        #endregion

        #region log_installation_uri
        /// <summary>
        /// Builds the installation report URI: the common argument set with m, but with no nocache
        /// and no ad-specific arguments.
        /// </summary>
        private Uri GetLogInstallationUri()
        {
            UriBuilder builder = new UriBuilder("http", Host, Port, "Serve2/LogInstallation");
            QueryStringBuilder queryStringBuilder = new QueryStringBuilder();

            if (!String.IsNullOrEmpty(AppKey) && AppKey != "0")
            {
                queryStringBuilder.AddArgument("appKey", AppKey);
            }

            if (!String.IsNullOrEmpty(AdUnitId) && AdUnitId != "0")
            {
                queryStringBuilder.AddArgument("hostAppId", AdUnitId);
            }
            else if (!String.IsNullOrEmpty(this.AppId))
            {
                queryStringBuilder.AddArgument("hostAppId", this.AppId);
            }
            queryStringBuilder.AddArgument("installationId", InstallationInfo.InstallationId);
            queryStringBuilder.AddArgument("controlVersion", InstallationInfo.ControlVersion);
            queryStringBuilder.AddArgument("isTest", IsTest.ToString());
            queryStringBuilder.AddArgument("deviceManufacturer", InstallationInfo.DeviceManufacturer);
            queryStringBuilder.AddArgument("deviceName", InstallationInfo.DeviceName);
            queryStringBuilder.AddArgument("deviceFirmwareVersion", InstallationInfo.DeviceFirmwareVersion);
            queryStringBuilder.AddArgument("deviceHardwareVersion", InstallationInfo.DeviceHardwareVersion);
            queryStringBuilder.AddArgument("osPlatform", InstallationInfo.OSPlatform);
            queryStringBuilder.AddArgument("osVersion", InstallationInfo.OSVersion);
            queryStringBuilder.AddArgument("devPlatform", InstallationInfo.DevPlatform);
            queryStringBuilder.AddArgument("deviceId", InstallationInfo.DeviceId);
            queryStringBuilder.AddArgument("userId", InstallationInfo.UserId);
            queryStringBuilder.AddArgument("culture", InstallationInfo.Culture);
            queryStringBuilder.AddArgument("uiCulture", InstallationInfo.UICulture);
            queryStringBuilder.AddArgument("mobileOperator", InstallationInfo.MobileOperator);
            queryStringBuilder.AddArgument("connectionType", InstallationInfo.ConnectionType);
            queryStringBuilder.AddArgument("scaleFactor", InstallationInfo.ScaleFactor.ToString());
			queryStringBuilder.AddArgument("m", GenerateHash(string.Format("{0}{1}", Windows.ApplicationModel.Store.CurrentApp.AppId, InstallationInfo.InstallationId)));
			
            try
            {
                if (InstallationInfo.ScreenWidth != null)
                    queryStringBuilder.AddArgument("screenWidth", InstallationInfo.ScreenWidth.Value.ToString());
                if (InstallationInfo.ScreenHeight != null)
                    queryStringBuilder.AddArgument("screenHeight", InstallationInfo.ScreenHeight.ToString());
                if (InstallationInfo.DPI != null)
                    queryStringBuilder.AddArgument("DPI", InstallationInfo.DPI.Value.ToString("0.00", CultureInfo.InvariantCulture));
                if (InstallationInfo.ScreenDiagonal != null)
                    queryStringBuilder.AddArgument("screenDiagonal", InstallationInfo.ScreenDiagonal.Value.ToString("0.0", CultureInfo.InvariantCulture));
            }
            catch
            {
            }

            builder.Query = queryStringBuilder.ToString();
            return builder.Uri;
        }
        #endregion

        #region LoadNewAdCallback
        /// <summary>
        /// Processes the download of a new ad.
        /// </summary>
        /// <param name="asyncResult">The status of the asynchronous operation.</param>
        private void LoadNewAdCallback(IAsyncResult asyncResult)
        {
            // Check that the async operation has completed.
            if (asyncResult.IsCompleted)
            {
                // Get the original network request object from the async operation's
                // custome state object.
                HttpWebRequest networkRequest =
                    (HttpWebRequest)asyncResult.AsyncState;

                // Runs on a background thread. Any failure in the response or in parsing goes to
                // the UI thread as AdLoadingError, including HTTP error statuses, which
                // EndGetResponse raises as WebException.
                try
                {
                    // The response from the web server.
                    using (HttpWebResponse response =
                        (HttpWebResponse)networkRequest.EndGetResponse(asyncResult))
                    {
                        // Read the HTTP response and convert it to an ad.
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TextAdInfo));
                        // The body must be JSON that matches the TextAdInfo data contract. A body
                        // that does not parse throws and is routed to AdLoadingError.
                        TextAdInfo adInfo = (TextAdInfo)serializer.ReadObject(response.GetResponseStream());

                        // Marshal the event response to the UI thread.
                        Deployment.Current.Dispatcher.BeginInvoke(() => OnAdLoaded(adInfo));
                    }
                }
                catch (Exception excp)
                {
                    // The lambda captures the exception and hands it to OnAdLoadingError on the UI
                    // thread, so subscribers never run on the network thread.
                    Deployment.Current.Dispatcher.BeginInvoke(() => OnAdLoadingError(excp));
                }
            }
        }
        #endregion

        #region LogAdImpressionCallback
        /// <summary>
        /// Completes an impression report. Only a body of exactly OK raises
        /// AdImpressionLogCompleted. Any other text, such as ok or OK followed by a newline, and
        /// any exception are ignored.
        /// </summary>
        private void LogAdImpressionCallback(IAsyncResult asyncResult)
        {
            // Check that the async operation has completed.
            if (!asyncResult.IsCompleted)
                return;
            // Get the original network request object from the async operation's custome state object.
            HttpWebRequest networkRequest = (HttpWebRequest)asyncResult.AsyncState;
            try
            {
                // The response from the web server.
                HttpWebResponse response = (HttpWebResponse)networkRequest.EndGetResponse(asyncResult);
                // Read the HTTP response text.
                string text = "";
                // Reads the whole body as text so it can be compared against the literal OK.
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    text = reader.ReadToEnd();
                }
                if (text == "OK")
                {
                    Deployment.Current.Dispatcher.BeginInvoke(OnLogAdImpressionCompleted);
                }
            }
            catch
            {
                //do nothing
            }
        }
        #endregion

        #region LogPreviousClickCallback
        /// <summary>
        /// Completes a click report. On failure it releases clickLoggingInProgress here. On success
        /// the flag stays set until OnClickLogCompleted clears it on the UI thread, just before
        /// ClickLogCompleted is raised.
        /// </summary>
        private void LogPreviousClickCallback(IAsyncResult asyncResult)
        {
            // Check that the async operation has completed.
            if (!asyncResult.IsCompleted)
                return;
            // Get the original network request object from the async operation's custome state object.
            HttpWebRequest networkRequest = (HttpWebRequest)asyncResult.AsyncState;
            try
            {
                // The response from the web server.
                HttpWebResponse response = (HttpWebResponse)networkRequest.EndGetResponse(asyncResult);
                // Read the HTTP response text.
                string text = "";
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    text = reader.ReadToEnd();
                }
                // The comparison is exact and case-sensitive, so only the two-character body OK
                // counts as success.
                if (text == "OK")
                {
                    Deployment.Current.Dispatcher.BeginInvoke(OnClickLogCompleted);
                }
                else
                {
                    // Any reply other than exactly OK counts as a failed report. The flag is
                    // cleared so the next LogPreviousClick can try again, and no event is raised.
                    clickLoggingInProgress = false;
                }
            }
            catch
            {
                // Network and read errors also release the flag, so a report that fails here does
                // not block later ones.
                clickLoggingInProgress = false;
            }
        }
        #endregion

        #region OnAdLoaded
        /// <summary>
        /// Raises the AdLoaded event.
        /// </summary>
        /// <param name="newAd">The new ad that has downloaded.</param>
        private void OnAdLoaded(TextAdInfo newAd)
        {
            // Raize event if some registered listeners exist.
            if (AdLoaded != null)
            {
                // Invoke registered delegates.
                AdLoaded(this, new AdLoadedEventArgs(newAd));
            }
        }
        #endregion

        #region OnAdLoadingError
        /// <summary>
        /// Raises the AdLoadingError event.
        /// </summary>
        /// <param name="error">Error reported from the ad server.</param>
        private void OnAdLoadingError(Exception error)
        {
            // Raize event if some registered listeners exist.
            if (AdLoadingError != null)
            {
                // Invoke registered delegates.
                AdLoadingError(this, new AdLoadingErrorEventArgs(error));
            }
        }
        #endregion

        #region OnClickLogCompleted
        /// <summary>
        /// Raises the ClickLogCompleted event.
        /// </summary>
        private void OnClickLogCompleted()
        {
            // Cleared before the event is raised, so a ClickLogCompleted handler may start another
            // click report.
            clickLoggingInProgress = false;
            if (ClickLogCompleted != null)
            {
                ClickLogCompleted(this, new EventArgs());
            }
        }
        #endregion

        #region OnLogAdImpressionCompleted
        /// <summary>
        /// Raises the AdImpressionLogCompleted event.
        /// </summary>
        private void OnLogAdImpressionCompleted()
        {
            // Runs on the UI thread, dispatched from LogAdImpressionCallback.
            if (AdImpressionLogCompleted != null)
            {
                AdImpressionLogCompleted(this, new EventArgs());
            }
        }
        #endregion

        #region LoadAdImageCallback
        /// <summary>
        /// Processes the download of new ad image.
        /// </summary>
        /// <param name="asyncResult">The status of the asynchronous operation.</param>
        private void LoadAdImageCallback(IAsyncResult asyncResult)
        {
            // Check that the async operation has completed.
            if (!asyncResult.IsCompleted)
                return;
            // Get the original network request object from the async operation's custome state object.
            HttpWebRequest networkRequest = (HttpWebRequest)asyncResult.AsyncState;
            // Image failures are reported through AdLoadingError, the same event used for ad
            // request failures, so subscribers can tell them apart only by the exception.
            try
            {
                // The response from the web server.
                HttpWebResponse response = (HttpWebResponse)networkRequest.EndGetResponse(asyncResult);
                // open binary stream
                using (BinaryReader reader = new BinaryReader(response.GetResponseStream()))
                {
                    // The array is sized from the buffered stream length and filled with a single
                    // Read call.
                    byte[] imageData = new byte[reader.BaseStream.Length];
                    reader.Read(imageData, 0, (int)reader.BaseStream.Length);
                    // Marshal the event response to the UI thread.
                    Deployment.Current.Dispatcher.BeginInvoke(() => OnImageLoaded(imageData));
                }
            }
            catch (Exception excp)
            {
                // The exception reaches subscribers on the UI thread, as in LoadNewAdCallback.
                Deployment.Current.Dispatcher.BeginInvoke(() => OnAdLoadingError(excp));
            }
        }

        /// <summary>
        /// Runs on the UI thread and passes the raw image bytes to ImageLoaded subscribers without
        /// decoding them.
        /// </summary>
        private void OnImageLoaded(byte[] imageData)
        {
            if (ImageLoaded != null)
            {
                ImageLoaded(this, new ImageLoadedEventArgs(imageData));
            }
        }
        #endregion

        #region LogInstallationCallback
        /// <summary>
        /// Completes an installation report. Like the impression callback, it reacts only to a body
        /// of exactly OK and drops every failure.
        /// </summary>
        private void LogInstallationCallback(IAsyncResult asyncResult)
        {
            // Check that the async operation has completed.
            if (!asyncResult.IsCompleted)
                return;
            // Get the original network request object from the async operation's custome state object.
            HttpWebRequest networkRequest = (HttpWebRequest)asyncResult.AsyncState;
            try
            {
                // The response from the web server.
                HttpWebResponse response = (HttpWebResponse)networkRequest.EndGetResponse(asyncResult);
                // Read the HTTP response text.
                string text = "";
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    text = reader.ReadToEnd();
                }
                // Any other reply is treated as not logged and raises no event, so callers that
                // wait for InstallationLogCompleted simply never hear back.
                if (text == "OK")
                {
                    Deployment.Current.Dispatcher.BeginInvoke(OnInstallationLogCompleted);
                }
            }
            catch
            {
                //do nothing
            }
        }

        /// <summary>
        ///  Raises the InstallationLogCompleted event.
        /// </summary>
        private void OnInstallationLogCompleted()
        {
            // Raise event if some registered listeners exist.
            if (InstallationLogCompleted != null)
            {
                // Raised on the UI thread, because LogInstallationCallback dispatches this method
                // rather than calling it directly.
                InstallationLogCompleted(this, new EventArgs());
            }
        }
        #endregion

		#endregion 

		#endregion

	}
}
