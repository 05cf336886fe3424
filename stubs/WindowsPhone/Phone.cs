// Stand-in for the Windows Phone 8 SDK (Microsoft.Phone.*, Windows.System, Windows.ApplicationModel.Store,
// System.ComponentModel.DesignerProperties, System.Net.HttpUtility): the frame, page and system tray,
// fixed device values, and a launcher, dialer and store that print what they were asked and keep it.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// The orientations of a page.
    /// </summary>
    [Flags]
    public enum PageOrientation
    {
        None = 0,
        Portrait = 1,
        Landscape = 2,
        PortraitUp = 5,
        PortraitDown = 9,
        LandscapeLeft = 18,
        LandscapeRight = 34
    }

    /// <summary>
    /// Data of OrientationChanged.
    /// </summary>
    public class OrientationChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Data for the new orientation.
        /// </summary>
        public OrientationChangedEventArgs(PageOrientation orientation)
        {
            Orientation = orientation;
        }

        /// <summary>
        /// The new orientation.
        /// </summary>
        public PageOrientation Orientation { get; private set; }
    }

    /// <summary>
    /// A page of the application.
    /// </summary>
    public class PhoneApplicationPage : UserControl
    {
        /// <summary>
        /// The page's orientation.
        /// </summary>
        public PageOrientation Orientation { get; internal set; } = PageOrientation.PortraitUp;
    }

    /// <summary>
    /// The frame that shows the application's pages; its Content is the page shown.
    /// </summary>
    public class PhoneApplicationFrame : UserControl
    {
        /// <summary>
        /// Raised when the phone turns.
        /// </summary>
        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        /// <summary>
        /// The frame's orientation.
        /// </summary>
        public PageOrientation Orientation { get; private set; } = PageOrientation.PortraitUp;

        /// <summary>
        /// Host: turns the phone to orientation.
        /// </summary>
        public void SetOrientation(PageOrientation orientation)
        {
            Orientation = orientation;
            var page = Content as PhoneApplicationPage;
            if (page != null)
            {
                page.Orientation = orientation;
            }
            if (OrientationChanged != null)
            {
                OrientationChanged(this, new OrientationChangedEventArgs(orientation));
            }
        }
    }
}

namespace Microsoft.Phone.Shell
{
    /// <summary>
    /// The status bar at the screen's edge.
    /// </summary>
    public static class SystemTray
    {
        /// <summary>
        /// Whether the status bar shows.
        /// </summary>
        public static bool IsVisible { get; set; } = true;
    }
}

namespace Microsoft.Phone.Info
{
    /// <summary>
    /// The device's description; fixed stand-in values.
    /// </summary>
    public static class DeviceStatus
    {
        /// <summary>
        /// The maker.
        /// </summary>
        public static string DeviceManufacturer
        {
            get { return "Stand-in"; }
        }

        /// <summary>
        /// The model.
        /// </summary>
        public static string DeviceName
        {
            get { return "Stand-in phone"; }
        }

        /// <summary>
        /// The firmware version.
        /// </summary>
        public static string DeviceFirmwareVersion
        {
            get { return "1.0"; }
        }

        /// <summary>
        /// The hardware version.
        /// </summary>
        public static string DeviceHardwareVersion
        {
            get { return "1.0"; }
        }
    }

    /// <summary>
    /// Further device properties; fixed stand-in values.
    /// </summary>
    public static class DeviceExtendedProperties
    {
        private static readonly Dictionary<string, object> properties = new Dictionary<string, object>
        {
            { "PhysicalScreenResolution", new Size(768, 1280) },
            { "RawDpiX", 320.0 }
        };

        /// <summary>
        /// The property of that name, if the device has it.
        /// </summary>
        public static bool TryGetValue(string propertyName, out object propertyValue)
        {
            return properties.TryGetValue(propertyName, out propertyValue);
        }
    }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
    /// <summary>
    /// Kinds of network connection.
    /// </summary>
    public enum NetworkInterfaceType
    {
        None,
        Wireless80211,
        MobileBroadbandGsm
    }

    /// <summary>
    /// The cellular network; a fixed stand-in value.
    /// </summary>
    public static class DeviceNetworkInformation
    {
        /// <summary>
        /// The mobile operator's name.
        /// </summary>
        public static string CellularMobileOperator
        {
            get { return "Stand-in operator"; }
        }
    }

    /// <summary>
    /// The network connection; a fixed stand-in value.
    /// </summary>
    public class NetworkInterface
    {
        /// <summary>
        /// The kind of connection in use.
        /// </summary>
        public static NetworkInterfaceType NetworkInterfaceType
        {
            get { return NetworkInterfaceType.Wireless80211; }
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    /// <summary>
    /// The dialer; here it prints the number and keeps it.
    /// </summary>
    public class PhoneCallTask
    {
        /// <summary>
        /// Host: the last number dialled.
        /// </summary>
        public static string LastPhoneNumber { get; set; }

        /// <summary>
        /// The number to dial.
        /// </summary>
        public string PhoneNumber { get; set; }

        /// <summary>
        /// Dials PhoneNumber.
        /// </summary>
        public void Show()
        {
            LastPhoneNumber = PhoneNumber;
            Console.WriteLine("PhoneCallTask: " + PhoneNumber);
        }
    }
}

namespace Windows.System
{
    /// <summary>
    /// Opens addresses in their apps; here it prints the address and keeps it.
    /// </summary>
    public static class Launcher
    {
        /// <summary>
        /// Host: the last address opened.
        /// </summary>
        public static global::System.Uri LastUri { get; set; }

        /// <summary>
        /// Opens uri.
        /// </summary>
        public static global::System.Threading.Tasks.Task<bool> LaunchUriAsync(global::System.Uri uri)
        {
            LastUri = uri;
            global::System.Console.WriteLine("Launcher: " + uri);
            return global::System.Threading.Tasks.Task.FromResult(true);
        }
    }
}

namespace Windows.ApplicationModel.Store
{
    /// <summary>
    /// The app's store listing.
    /// </summary>
    public static class CurrentApp
    {
        /// <summary>
        /// The app's id in the store; the host may set it.
        /// </summary>
        public static global::System.Guid AppId { get; set; }
    }
}

namespace System.ComponentModel
{
    /// <summary>
    /// Tells whether code runs in a designer; never here.
    /// </summary>
    public static class DesignerProperties
    {
        /// <summary>
        /// Whether the code runs in a designer.
        /// </summary>
        public static bool IsInDesignTool
        {
            get { return false; }
        }
    }
}

namespace System.Net
{
    /// <summary>
    /// Encodes text for addresses.
    /// </summary>
    public static class HttpUtility
    {
        /// <summary>
        /// url encoded for use in an address.
        /// </summary>
        public static string UrlEncode(string url)
        {
            return WebUtility.UrlEncode(url);
        }
    }
}
