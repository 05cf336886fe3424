/*
 * Talks to the ad server over HTTP for the interstitial control. It reports the first
 * installation, requests a new ad, downloads that ad's image, logs impressions, and builds the
 * click-logging URI. Every request carries fields read from InstallationInfo, which must be
 * assigned before any method runs. These fields are built through a chain of GetGeneralPostData
 * overloads, each adding a few fields to the previous one's result. POST requests follow the
 * BeginGetRequestStream/BeginGetResponse pattern: a lambda writes a UTF-8 form body, closes the
 * stream and then asks for the response, whose callback raises one of the public events. Ad and
 * image outcomes are sent to the UI thread through the dispatcher, while installation and
 * impression completions are raised on the callback's own thread and their failures are silently
 * dropped.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Phone.Controls;
using System.Net;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Windows.Threading;
using System.Windows;
using System.Globalization;
using System.Security.Cryptography;
using Windows.ApplicationModel.Store;
using System.IO.IsolatedStorage;
using TelvoVan.Models;

namespace TelvoVan
{
    /// <summary>
    /// Carries the reason text that OnNoAd passes when the server's answer deserializes to null;
    /// the message is fixed at construction and read-only afterwards.
    /// </summary>
    public sealed class InterstitialNoAdEventArgs : EventArgs
    {
        public string Message { get; private set; }

        public InterstitialNoAdEventArgs(string message)
        {
            Message = message;
        }
    }
    ///<summary>
    ///      Network Manager class. Used only internally by the Control
    ///</summary>
    class InterstitialNetworkManager
    {

        //We should post right after the Ad has been shown
        public void LogAdImpression(InterstitialAdInfo ad, string adUnitId, PageOrientation orientation, bool isTest)
        {
            // The POST goes to /LogAd on the ad host; its body is only built later, inside the
            // request-stream callback.
            UriBuilder uriBuilder = new UriBuilder("http", Host);
            uriBuilder.Path = "/LogAd";

            HttpWebRequest httpWebRequestLogAd = (HttpWebRequest)HttpWebRequest.Create(uriBuilder.Uri);
            httpWebRequestLogAd.Method = "POST";
            httpWebRequestLogAd.ContentType = "application/x-www-form-urlencoded";
            // The request itself is passed as the async state so the lambda can recover it; the
            // form fields, including InstallationInfo, are read when the lambda runs, not when
            // this method is called.
            httpWebRequestLogAd.BeginGetRequestStream(
                (IAsyncResult callbackResult) =>
                {
                    HttpWebRequest request = (HttpWebRequest)callbackResult.AsyncState;
                    Stream postStream;
                    try
                    {
                        postStream = request.EndGetRequestStream(callbackResult);
                    }
                    catch (Exception)
                    {
                        // Without a request stream, as when the network is unavailable, the
                        // impression is not logged, as when its response fails.
                        return;
                    }

                    // Starts from the ad-request field set (installation fields, isTest,
                    // hostAppId, viewMode) and adds the fields that identify the specific ad being
                    // shown.
                    QueryStringBuilder queryString = GetGeneralPostData(adUnitId, orientation, isTest);
                    queryString.AddArgument("sizedAdId", ad.SizedAdId);
                    // The hash is the SHA-1 of the ad's own Hash immediately followed by the
                    // installation id, with no separator; for example, Hash "ab" and id "x1" hash
                    // the string "abx1". This ties the value both to the served ad and to this
                    // installation.
                    queryString.AddArgument("hash", GenerateHash((string.Format("{0}{1}", ad.Hash, this.InstallationInfo.InstallationId))));
                    queryString.AddArgument("time", ad.Time);

                    // The query string text is used as the form-urlencoded body, matching the
                    // ContentType set on the request.
                    byte[] byteArray = Encoding.UTF8.GetBytes(queryString.ToString());

                    // Write to request stream.	
                    postStream.Write(byteArray, 0, byteArray.Length);

                    // Closing the stream completes the body; only then is the response requested,
                    // and LogAdImpressionCallback handles it.
                    postStream.Close();
                    request.BeginGetResponse(new AsyncCallback(LogAdImpressionCallback), request);
                }
                , httpWebRequestLogAd
            );
        }

        /// <summary>
        /// Logs the Ad impression. We should do this after the Add was shown.
        /// </summary>
        /// <param name="asyncResult">The async result.</param>
        private void LogAdImpressionCallback(IAsyncResult asyncResult)
        {
            // An incomplete async result is ignored and raises nothing.
            if (asyncResult.IsCompleted)
            {
                HttpWebRequest request = (HttpWebRequest)asyncResult.AsyncState;
                try
                {
                    // Any failure here, including an HTTP error status that EndGetResponse raises
                    // as a WebException, falls into the empty catch, so a failed log raises no
                    // event.
                    using (HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult))
                    {
                        Stream stream = response.GetResponseStream();

                        // The whole body is read in one call sized by the stream's Length, which
                        // requires the stream to be seekable with a known length.
                        stream.Position = 0;
                        byte[] bytes = new byte[stream.Length];
                        int numBytesToRead = (int)stream.Length;
                        stream.Read(bytes, 0, numBytesToRead);
                        // The bytes are decoded as UTF-16 (Encoding.Unicode) and must equal "OK"
                        // exactly; any other text, even with extra whitespace, raises no event.
                        string str = System.Text.Encoding.Unicode.GetString(bytes, 0, (int)stream.Length);
                        if (str == "OK")
                        {
                            //We wish to report just the impressions that are valid (meaning the network wrote OK to us).
                            OnLogAdImpressionCompleted();
                        }
                    }
                }
                catch (Exception)
                { }
            }
        }

        ///<summary>
        ///      Event arisen when installation log has been successfully completed. Is arisen via OnInstallationLogCompleted() method.
        ///</summary>
        ///<seealso cref="OnInstallationLogCompleted"/>
        public event EventHandler<EventArgs> InstallationLogCompleted;
        ///<summary>
        ///      Event arisen when ad has been successfully loaded. Is arisen via OnAdLoaded() method.
        ///</summary>
        ///<seealso cref="OnAdLoaded"/>
        public event EventHandler<InterstitialAdLoadedEventArgs> AdLoaded;
        ///<summary>
        ///      Event arisen when ad hasn't been loaded. Is arisen via OnAdLoadingError() method.
        ///</summary>
        ///<seealso cref="OnAdLoadingError"/>
        public event EventHandler<InterstitialAdLoadingErrorEventArgs> AdLoadingError;
        ///<summary>
        ///      Event arisen when ad's image has been successfully loaded.
        ///</summary>
        public event EventHandler<InterstitialImageLoadedEventArgs> ImageLoaded;
        ///<summary>
        ///      Event arisen when Ad impression has been successfully logged. Is arisen via OnLogAdImpressionCompleted() method.
        ///</summary>
        ///<seealso cref="OnLogAdImpressionCompleted"/>
        public event EventHandler<EventArgs> AdImpressionLogCompleted;
        ///<summary>
        ///      Event arisen when ad which is served was a "no ad ad".
        ///</summary>
        public event EventHandler<InterstitialNoAdEventArgs> NoAd;

        ///<summary>
        ///      Gets request uri to log ad clicks.
        ///</summary>
        ///<param name="adUnitId">Ad unit id of the ad.</param>
        ///<param name="adId">Id of the clicked ad.</param>
        ///<param name="viewMode">The TelvoVan control's view mode. Used by market stats.</param>
        ///<param name="isTest">Boolean indicating whether ad is test ad or not.</param>
        public Uri GetClickLogRequestUri(string adUnitId, string adId, PageOrientation viewMode, bool isTest)
        {
            // Clicks are not posted here; this builds a GET URI for the caller to open, so every
            // field goes into the query string.
            UriBuilder uriBuilder = new UriBuilder("http", Host);
            uriBuilder.Path = "/LogClick";

            // Builds the same fields as GetGeneralPostData plus hostAppId, sizedAdId, isTest and
            // viewMode, but in its own code, so a field added there must also be added here to
            // appear in click logs.
            QueryStringBuilder queryString = new QueryStringBuilder();

            queryString.AddArgument("appKey", this.InstallationInfo.HostAppId);
            queryString.AddArgument("hostAppId", adUnitId);
            queryString.AddArgument("sizedAdId", adId);
            queryString.AddArgument("installationId", this.InstallationInfo.InstallationId);

            queryString.AddArgument("controlVersion", this.InstallationInfo.ControlVersion);
            queryString.AddArgument("isTest", isTest.ToString());

            queryString.AddArgument("deviceManufacturer", this.InstallationInfo.DeviceManufacturer);
            queryString.AddArgument("deviceName", this.InstallationInfo.DeviceName);
            queryString.AddArgument("deviceFirmwareVersion", this.InstallationInfo.DeviceFirmwareVersion);
            queryString.AddArgument("deviceHardwareVersion", this.InstallationInfo.DeviceHardwareVersion);

            queryString.AddArgument("osPlatform", this.InstallationInfo.OSPlatform);
            queryString.AddArgument("osVersion", this.InstallationInfo.OSVersion);
            queryString.AddArgument("devPlatform", this.InstallationInfo.DevPlatform);

            queryString.AddArgument("deviceId", this.InstallationInfo.DeviceId);
            queryString.AddArgument("userId", this.InstallationInfo.UserId);

            queryString.AddArgument("culture", this.InstallationInfo.Culture);
            queryString.AddArgument("uiCulture", this.InstallationInfo.UICulture);
            queryString.AddArgument("mobileOperator", this.InstallationInfo.MobileOperator);
            queryString.AddArgument("connectionType", this.InstallationInfo.ConnectionType);

            queryString.AddArgument("scaleFactor", this.InstallationInfo.ScaleFactor.ToString());

            // TickCount changes every millisecond, so consecutive URIs differ and a cached
            // response is not reused.
            queryString.AddArgument("nocache", System.Environment.TickCount.ToString());

            queryString.AddArgument("viewMode", OrientationConverter.GetNormalizedString(viewMode));

            // m is the lowercase hex SHA-1 of the store AppId immediately followed by the
            // installation id.
            queryString.AddArgument("m", GenerateHash((string.Format("{0}{1}", CurrentApp.AppId, this.InstallationInfo.InstallationId))));

            // Screen metrics are optional: each is added only when known, and an exception while
            // formatting them is swallowed, so the URI is still built but without the remaining
            // metrics.
            try
            {
                if (this.InstallationInfo.ScreenWidth != null)
                    queryString.AddArgument("screenWidth", this.InstallationInfo.ScreenWidth.Value.ToString());
                if (this.InstallationInfo.ScreenHeight != null)
                    queryString.AddArgument("screenHeight", this.InstallationInfo.ScreenHeight.ToString());
                // Invariant culture keeps the decimal separator a dot whatever the device culture;
                // for example, 264.7 becomes "264.70" and a 4.5 diagonal becomes "4.5".
                if (this.InstallationInfo.DPI != null)
                    queryString.AddArgument("DPI", this.InstallationInfo.DPI.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                if (this.InstallationInfo.ScreenDiagonal != null)
                    queryString.AddArgument("screenDiagonal", this.InstallationInfo.ScreenDiagonal.Value.ToString("0.0", CultureInfo.InvariantCulture));
            }
            catch { }

            // Assigning Query lets UriBuilder supply the leading question mark.
            uriBuilder.Query = queryString.ToString();

            return uriBuilder.Uri;
        }
        ///<summary>
        ///      Helper to calculate the SHA1 hash. Used for validating ad impressions.
        ///</summary>
        private string GenerateHash(string value)
        {
            // Hashes the UTF-8 bytes of the input with SHA-1 and returns the 20-byte digest as
            // lowercase hex.
            byte[] bytes = Encoding.UTF8.GetBytes(value);

            SHA1 hashAlgorithm = new SHA1Managed();
            byte[] hashBytes = hashAlgorithm.ComputeHash(bytes);

            string hashString = "";

            // The {0:x2} format pads each byte to two digits (byte 10 gives "0a"), so the result
            // is always 40 characters.
            foreach (byte val in hashBytes)
                hashString += String.Format("{0:x2}", val);

            return hashString;
        }
        ///<summary>
        ///      Event handler for installation log completion. Raises an event when completed.
        ///</summary>
        private void OnInstallationLogCompleted()
        {
            // Copying the event to a local variable means a handler removed on another thread
            // between the null check and the call cannot cause a NullReferenceException; the other
            // raisers use the same pattern.
            EventHandler<EventArgs> handler = InstallationLogCompleted;
            if (handler != null)
                handler(this, new EventArgs());
        }

        /// <summary>
        /// Gets the general post data for installation reporting (used when we report the installation).
        /// </summary>
        private QueryStringBuilder GetGeneralPostData()
        {
            // Base of the POST field chain: GetGeneralPostDataWithIsTest adds isTest, and the
            // three-argument overload then adds hostAppId and viewMode. A field added here
            // therefore reaches installation, ad-load and impression requests alike.
            QueryStringBuilder queryString = new QueryStringBuilder();
           
            queryString.AddArgument("appKey", this.InstallationInfo.HostAppId);
            queryString.AddArgument("installationId", this.InstallationInfo.InstallationId);
            queryString.AddArgument("controlVersion", this.InstallationInfo.ControlVersion);

            queryString.AddArgument("deviceManufacturer", this.InstallationInfo.DeviceManufacturer);
            queryString.AddArgument("deviceName", this.InstallationInfo.DeviceName);
            queryString.AddArgument("deviceFirmwareVersion", this.InstallationInfo.DeviceFirmwareVersion);
            queryString.AddArgument("deviceHardwareVersion", this.InstallationInfo.DeviceHardwareVersion);

            queryString.AddArgument("osPlatform", this.InstallationInfo.OSPlatform);
            queryString.AddArgument("osVersion", this.InstallationInfo.OSVersion);
            queryString.AddArgument("devPlatform", this.InstallationInfo.DevPlatform);

            queryString.AddArgument("deviceId", this.InstallationInfo.DeviceId);
            queryString.AddArgument("userId", this.InstallationInfo.UserId);

            queryString.AddArgument("culture", this.InstallationInfo.Culture);
            queryString.AddArgument("uiCulture", this.InstallationInfo.UICulture);
            queryString.AddArgument("mobileOperator", this.InstallationInfo.MobileOperator);
            queryString.AddArgument("connectionType", this.InstallationInfo.ConnectionType);

            queryString.AddArgument("scaleFactor", this.InstallationInfo.ScaleFactor.ToString());

            queryString.AddArgument("nocache", System.Environment.TickCount.ToString());

            queryString.AddArgument("m", GenerateHash((string.Format("{0}{1}", CurrentApp.AppId, this.InstallationInfo.InstallationId))));

            try
            {
                if (this.InstallationInfo.ScreenWidth != null)
                    queryString.AddArgument("screenWidth", this.InstallationInfo.ScreenWidth.Value.ToString());
                if (this.InstallationInfo.ScreenHeight != null)
                    queryString.AddArgument("screenHeight", this.InstallationInfo.ScreenHeight.ToString());
                if (this.InstallationInfo.DPI != null)
                    queryString.AddArgument("DPI", this.InstallationInfo.DPI.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                if (this.InstallationInfo.ScreenDiagonal != null)
                    queryString.AddArgument("screenDiagonal", this.InstallationInfo.ScreenDiagonal.Value.ToString("0.0", CultureInfo.InvariantCulture));
            }
            catch {}

            return queryString;
        }

        /// <summary>
        /// Gets the general post data with is test - used when we create an installation with IsTest attribute already available
        /// </summary>
        /// <param name="isTest">if set to <c>true</c> [is test].</param>
        /// <returns></returns>
        private QueryStringBuilder GetGeneralPostDataWithIsTest(bool isTest)
        {
            // Reuses the installation field set so both share one definition; only isTest is
            // appended.
            QueryStringBuilder queryString = GetGeneralPostData();
            
            queryString.AddArgument("isTest", isTest.ToString());

            return queryString;
        }

        /// <summary>
        /// Gets the general post data - used when we log ads.
        /// </summary>
        /// <param name="adUnitId">The ad unit id.</param>
        /// <param name="orientation">The orientation.</param>
        /// <param name="isTest">if set to <c>true</c> [is test].</param>
        private QueryStringBuilder GetGeneralPostData(string adUnitId, PageOrientation orientation, bool isTest)
        {
            //We're gonna build upon the GetGeneralPostData with is test, and add "view mode".
            //To avoid unnecessary redundance.
            //This is used for log ad and load new ad request uri methods
            QueryStringBuilder queryString = GetGeneralPostDataWithIsTest(isTest);
            // Orientation is reduced to the normalized string from OrientationConverter, the same
            // form the click URI sends as viewMode.
            String viewMode = OrientationConverter.GetNormalizedString(orientation);
            // The ad unit id goes out under the name hostAppId, while the installation's HostAppId
            // goes out as appKey.
            queryString.AddArgument("hostAppId", adUnitId.ToString());
            queryString.AddArgument("viewMode", viewMode);

            return queryString;
        }
        ///<summary>
        ///      Reports installation. Used only at the first launch.
        ///</summary>
        public void ReportInstallation()
        {
            // Posts only the base installation fields, with no isTest, hostAppId or viewMode, to
            // /LogInstallation.
            UriBuilder uriBuilder = new UriBuilder("http", Host);
            uriBuilder.Path = "/LogInstallation";

            WebRequest webRequest = WebRequest.Create(uriBuilder.Uri);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";
            // The lambda casts the async state back to HttpWebRequest, which holds because
            // WebRequest.Create returns one for an http URI.
            webRequest.BeginGetRequestStream(
                (IAsyncResult callbackResult) =>
                {
                    HttpWebRequest request = (HttpWebRequest)callbackResult.AsyncState;
                    Stream postStream;
                    try
                    {
                        postStream = request.EndGetRequestStream(callbackResult);
                    }
                    catch (Exception)
                    {
                        // Without a request stream, as when the network is unavailable, the
                        // installation is not reported, as when its response fails.
                        return;
                    }

                    QueryStringBuilder queryString = GetGeneralPostData();

                    byte[] byteArray = Encoding.UTF8.GetBytes(queryString.ToString());

                    // Write to request stream.	
                    postStream.Write(byteArray, 0, byteArray.Length);

                    postStream.Close();
                    // The response is requested only after the body stream is closed;
                    // LogInstallationCallback handles it.
                    request.BeginGetResponse(new AsyncCallback(LogInstallationCallback), request);
                }
                , webRequest
            );
        }

        /// <summary>
        /// Logs the installation callback.
        /// </summary>
        /// <param name="asyncResult">The async result.</param>
        private void LogInstallationCallback(IAsyncResult asyncResult)
        {
            if (asyncResult.IsCompleted)
            {
                HttpWebRequest request = (HttpWebRequest)asyncResult.AsyncState;
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult))
                    {
                        // Success is judged by status code alone, not by body text as impressions
                        // are; error statuses make EndGetResponse throw and end in the empty
                        // catch.
                        if(response.StatusCode == HttpStatusCode.OK)
                            OnInstallationLogCompleted();
                    }
                }
                catch (Exception)
                { }
            }
        }
        ///<summary>
        ///      Event handler for "ad loaded" event. Raises AdLoaded event.
        ///</summary>
        private void OnAdLoaded(InterstitialAdInfo newAd)
        {
            // Null string fields are replaced with empty strings before any handler sees the ad,
            // so subscribers can use them without null checks.
            newAd = EliminateNullStrings(newAd);

            EventHandler<InterstitialAdLoadedEventArgs> handler = AdLoaded;
            if (handler != null)
                handler(this, new InterstitialAdLoadedEventArgs(newAd));
        }

        /// <summary>
        /// Eliminates the null strings from ad info - because serializer sometimes sets null instead of empty strings.
        /// </summary>
        /// <param name="adInfo">The ad info.</param>
        private InterstitialAdInfo EliminateNullStrings(InterstitialAdInfo adInfo)
        {
            // Mutates the given object in place and returns the same reference. Only these nine
            // string fields are normalized; non-null values, including empty ones, are left
            // unchanged.
            adInfo.MarketplaceAppId = adInfo.MarketplaceAppId != null ? adInfo.MarketplaceAppId : string.Empty;
            adInfo.Url = adInfo.Url != null ? adInfo.Url : string.Empty;
            adInfo.Hash = adInfo.Hash != null ? adInfo.Hash : string.Empty;
            adInfo.SizedAdId = adInfo.SizedAdId != null ? adInfo.SizedAdId : string.Empty;
            adInfo.UpdatedOn = adInfo.UpdatedOn != null ? adInfo.UpdatedOn : string.Empty;
            adInfo.ImageURL = adInfo.ImageURL != null ? adInfo.ImageURL : string.Empty;
            adInfo.Time = adInfo.Time != null ? adInfo.Time : string.Empty;

            adInfo.Size = adInfo.Size != null ? adInfo.Size : string.Empty;
            adInfo.Orientation = adInfo.Orientation != null ? adInfo.Orientation : string.Empty;

            return adInfo;
        }
        ///<summary>
        ///      Handles the AdLoadingError. Raises AdLoadingError event (mostly because of exceptions).
        ///</summary>
        private void OnAdLoadingError(Exception error)
        {
            EventHandler<InterstitialAdLoadingErrorEventArgs> handler = AdLoadingError;
            if (handler != null)
                handler(this, new InterstitialAdLoadingErrorEventArgs(error));
        }
        ///<summary>
        ///      Loads ad's image from the specifed url.
        ///</summary>
        public void LoadAdImage(InterstitialAdInfo ad)
        {
            // WebRequest.Create throws straight away when ImageURL is not a usable URI; that error
            // is reported at once on the calling thread, not through the dispatcher.
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(ad.ImageURL);
                // Buffering the whole response gives the stream a known Length, which
                // LoadAdImageCallback uses to size its array.
                webRequest.AllowReadStreamBuffering = true;
                webRequest.BeginGetResponse(new AsyncCallback(LoadAdImageCallback), webRequest);
            }
            catch (Exception excp)
            {
                OnAdLoadingError(excp);
            }
        }
        ///<summary>
        ///      Callback after trying to load the ad's image. Raises ImageLoaded event if succeeded, otherwise raises
        ///      AdLoadingError event.
        ///</summary>
        ///<param name="asyncResult">AsyncResult provided by the default async callback.</param>
        private void LoadAdImageCallback(IAsyncResult asyncResult)
        {
            if (asyncResult.IsCompleted)
            {
                HttpWebRequest request = (HttpWebRequest)asyncResult.AsyncState;
                try
                {
                    // The response is not in a using block; disposing the BinaryReader closes the
                    // response stream it wraps.
                    HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);
                    using (BinaryReader br = new BinaryReader(response.GetResponseStream()))
                    {
                        // The array is sized from the buffered stream length and filled with a
                        // single Read.
                        byte[] imageData = new byte[br.BaseStream.Length];
                        br.Read(imageData, 0, (int)br.BaseStream.Length);
                        // The event is raised through the dispatcher so its handlers run on the UI
                        // thread.
                        Deployment.Current.Dispatcher.BeginInvoke(
                            () =>
                            {
                                this.ImageLoaded(this, new InterstitialImageLoadedEventArgs(imageData));
                            }
                        );
                    }
                }
                catch (Exception excp)
                {
                    // Errors take the same dispatcher route, so an AdLoadingError from this
                    // callback also arrives on the UI thread.
                    Deployment.Current.Dispatcher.BeginInvoke(
                        () =>
                        {
                            this.OnAdLoadingError(excp);
                        }
                    );
                }
            }
        }
        ///<summary>
        ///      Event handler for ad impression log completion. Raises an event when completed.
        ///</summary>
        private void OnLogAdImpressionCompleted()
        {
            EventHandler<EventArgs> handler = AdImpressionLogCompleted;
            if (handler != null)
                handler(this, new EventArgs());
        }

        /// <summary>
        /// Gets string out of byte array.
        /// Needed because Silverlight will not encode a byte array into string.
        /// </summary>
        private static string GetString(byte[] bytes)
        {
            // Reinterprets raw bytes as UTF-16 code units: the char array holds half the byte
            // count (4 bytes become 2 chars), and BlockCopy copies the bytes unchanged in the
            // platform's byte order.
            char[] chars = new char[bytes.Length / sizeof(char)];
            System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new string(chars);
        }

        ///<summary>
        ///      Loads new ad from the server.
        ///</summary>
        ///<param name="adUnitId">Ad unit ID of the ad.</param>
        ///<param name="orientation">Orientation of the Ad View control.</param>
        ///<param name="isTest">Boolean indicating whether we want a test ad or not.</param>
        public void LoadNewAd(string adUnitId, PageOrientation orientation, bool isTest)
        {
            // Requests an ad by POST to /GetAd; the outcome is delivered only through AdLoaded,
            // NoAd or AdLoadingError, never as a return value.
            UriBuilder uriBuilder = new UriBuilder("http", Host);
            uriBuilder.Path = "/GetAd";

            HttpWebRequest httpWebRequestLookupAd = (HttpWebRequest)WebRequest.Create(uriBuilder.Uri);
            httpWebRequestLookupAd.Method = "POST";
            httpWebRequestLookupAd.ContentType = "application/x-www-form-urlencoded";
            httpWebRequestLookupAd.BeginGetRequestStream(
                (IAsyncResult callbackResult) =>
                {
                    HttpWebRequest request = (HttpWebRequest)callbackResult.AsyncState;
                    Stream postStream;
                    try
                    {
                        postStream = request.EndGetRequestStream(callbackResult);
                    }
                    catch (Exception excp)
                    {
                        // Without a request stream, as when the network is unavailable, the load
                        // ends in a loading error.
                        Deployment.Current.Dispatcher.BeginInvoke(() => OnAdLoadingError(excp));
                        // Returning here ends the attempt: no response is requested, and the error
                        // queued above is the only event raised.
                        return;
                    }

                    // Uses the same three-argument field set as impression logging, so both send
                    // hostAppId, viewMode and isTest.
                    QueryStringBuilder queryString = GetGeneralPostData(adUnitId, orientation, isTest);

                    byte[] byteArray = Encoding.UTF8.GetBytes(queryString.ToString());

                    // Write to request stream.	
                    postStream.Write(byteArray, 0, byteArray.Length);

                    postStream.Close();
                    request.BeginGetResponse(new AsyncCallback(LoadNewAdCallback), request);
                }
                , httpWebRequestLookupAd
            );
        }
        ///<summary>
        ///      Callback after trying to load the ad from the server.
        ///      Raises AdLoaded event if succeeeded, otherwise raises
        ///      AdLoadingError event.
        ///</summary>
        ///<param name="asyncResult">AsyncResult provided by the default async callback.</param>
        private void LoadNewAdCallback(IAsyncResult asyncResult)
        {
            if (asyncResult.IsCompleted)
            {
                HttpWebRequest request = (HttpWebRequest)asyncResult.AsyncState;
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult))
                    {
                        // The response body is read as JSON into a single InterstitialAdInfo.
                        DataContractJsonSerializer ds = new DataContractJsonSerializer(typeof(InterstitialAdInfo));
                        InterstitialAdInfo adInfo = (InterstitialAdInfo)ds.ReadObject(response.GetResponseStream());
                        // A null result means no ad is available and raises NoAd instead of
                        // AdLoaded; malformed JSON throws and is reported as a loading error.
                        if (adInfo != null)
                            Deployment.Current.Dispatcher.BeginInvoke(() => OnAdLoaded(adInfo));
                        else
                            Deployment.Current.Dispatcher.BeginInvoke(() => OnNoAd("No ad for this ad unit"));
                    }
                }
                catch (Exception excp)
                {
                    // Network, HTTP-status and parsing failures all take this one path to
                    // AdLoadingError on the UI thread.
                    Deployment.Current.Dispatcher.BeginInvoke(() => OnAdLoadingError(excp));
                }
            }
        }
        ///<summary>
        ///      Event handler for "NoAd" situations. Raises NoAd
        ///      event if we've got a house ad.
        ///</summary>
        private void OnNoAd(string message)
        {
            EventHandler<InterstitialNoAdEventArgs> handler = NoAd;
            if (handler != null)
                handler(this, new InterstitialNoAdEventArgs(message));
        }

        ///<summary>
        ///      Gets the host of the ad server.
        ///</summary>
        private string Host
        {
            // Every request builds its URI from this value with the http scheme and then sets its
            // own Path.
            get { return "s.adnetwork.example/ServeInt"; }
        }
        ///<summary>
        ///      Gets or sets the control version.
        ///</summary>
        public string ControlVersion { get; set; }

        #region                         CTOR's

        /// <summary>
        /// Must be assigned before any request or URI is built, because every method reads it
        /// without a null check. The request lambdas read it when they run, not when the request
        /// starts.
        /// </summary>
        public InterstitialInstallationInfo InstallationInfo { get; set; }

        public InterstitialNetworkManager()
        { }

        public InterstitialNetworkManager(string controlVersion)
        {
            // Only stores the version on this object; requests send
            // InstallationInfo.ControlVersion, so InstallationInfo must still be assigned.
            this.ControlVersion = controlVersion;
        }
        #endregion
    }
}
