/*
 * Shows a fixed 480x80 banner ad on a Windows Phone page, fetching text or image ads through a
 * NetworkManager and rotating them on a DispatcherTimer. On Loaded it reads stored settings,
 * configures the network manager, may report the installation and a pending click, then starts the
 * refresh timer and requests the first ad, using AdCacher while a cached ad is still valid. Each
 * ad goes through ShowAd, which snapshots the old content for a transition, fills the text or
 * waits for image bytes, and checks visibility before starting a delayed impression log. Taps on
 * the template's click targets open a phone call, store page or web page, and the clicked ad is
 * kept in settings until its click log completes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Shapes;
using TelvoVan.Models;
using Microsoft.Phone.Controls;
using Media = System.Windows.Media;

namespace TelvoVan
{
	/// <summary>
	/// Templated control: OnApplyTemplate looks up named parts of its default style (text lines,
	/// four markers, warning text, logo, image, DynamicGrid, MirrorAd and the storyboards) and the
	/// rest of the class works through those references.
	/// </summary>
	public class AdControl : Control
	{
		/// <summary>
		/// Raised from inside the Usability getter, so it fires each time an impression check finds
		/// the ad obstructed, not just once.
		/// </summary>
		public event EventHandler<AdCoveredEventArgs> AdCovered;
		/// <summary>
		/// Raised by ShowAd for text ads, but for image ads only after the image bytes decode.
		/// </summary>
		public event EventHandler<AdLoadedEventArgs> AdLoaded;
		/// <summary>
		/// Raised both for network errors and, from LogAdImpression, when the control is not fully
		/// visible.
		/// </summary>
		public event EventHandler<AdLoadingErrorEventArgs> AdLoadingError;
		/// <summary>
		/// Raised before the click action runs, even if that action then fails silently.
		/// </summary>
		public event EventHandler<AdClickEventArgs> AdClick;

		/// <summary>
		/// AppKey, AdUnitId, AppId, Host, Port and IsTest all share OnNetworkPropertyChanged.
		/// </summary>
		public static readonly DependencyProperty AppKeyProperty =
			DependencyProperty.Register("AppKey", typeof(string), typeof(AdControl), new PropertyMetadata("0",
				OnNetworkPropertyChanged));

		public static readonly DependencyProperty AdUnitIdProperty =
			DependencyProperty.Register("AdUnitId", typeof(string), typeof(AdControl), new PropertyMetadata("0",
				OnNetworkPropertyChanged));

		public static readonly DependencyProperty AppIdProperty =
			DependencyProperty.Register("AppId", typeof(string), typeof(AdControl), new PropertyMetadata("0",
				OnNetworkPropertyChanged));

		public static readonly DependencyProperty HostProperty =
			DependencyProperty.Register("Host", typeof(string), typeof(AdControl), new PropertyMetadata("s.adexchange.example",
				OnNetworkPropertyChanged));

		public static readonly DependencyProperty PortProperty =
			DependencyProperty.Register("Port", typeof(int), typeof(AdControl), new PropertyMetadata(80,
				OnNetworkPropertyChanged));

		public static readonly DependencyProperty IsTestProperty =
			DependencyProperty.Register("IsTest", typeof(bool), typeof(AdControl), new PropertyMetadata(false,
				OnNetworkPropertyChanged));

		/// <summary>
		/// Seconds between ad refreshes; OnRefreshIntervalChanged raises anything below 20 to 20.
		/// </summary>
		public static readonly DependencyProperty RefreshIntervalProperty =
			DependencyProperty.Register("RefreshInterval", typeof(int), typeof(AdControl), new PropertyMetadata(60,
				OnRefreshIntervalChanged));

		/// <summary>
		/// Bound to the control's own Visibility in OnLoaded so that hiding or showing the control
		/// runs OnVisibilityHelperPropertyChanged.
		/// </summary>
		public static readonly DependencyProperty VisibilityHelperProperty =
			DependencyProperty.Register("VisibilityHelper", typeof(Visibility), typeof(AdControl), new PropertyMetadata(OnVisibilityHelperPropertyChanged));

		/// <summary>
		/// Kept between 0.5 and 1.0 by OnBackgroundOpacityPropertyChanged.
		/// </summary>
		public static readonly DependencyProperty BackgroundOpacityProperty =
			DependencyProperty.Register("BackgroundOpacity", typeof(double), typeof(AdControl), new PropertyMetadata(1.0, OnBackgroundOpacityPropertyChanged));

		/// <summary>
		/// Template elements that act both as probes for ObstructionDetector and as click targets;
		/// Usability reports Covered when marker 1 or 2 is missing.
		/// </summary>
		private FrameworkElement visibilityCheckMarker1, visibilityCheckMarker2, visibilityCheckMarker3, visibilityCheckMarker4;
		private TextBlock visibilityCheckWarningText;
		/// <summary>
		/// Built-in text ad that stays current, and clickable, until ShowAd replaces it with a
		/// cached or fetched ad.
		/// </summary>
		private TextAdInfo currentAdInfo = new TextAdInfo
			                                   {
				                                   TextAdId = 0,
				                                   Line1 = "TelvoVan - Ad Exchange",
				                                   Line2 = "http://adexchange.example",
				                                   Line3 = "Promote your WP7 app",
				                                   Line4 = "FREE!",
				                                   Url = "http://adexchange.example"
			                                   };
		private InstallationInfo installationInfo;
		/// <summary>
		/// Set when LoadNewAd reuses a cached ad, so that ad is neither cached again nor counted as
		/// a new impression; cleared by LogAdImpression and by a network load.
		/// </summary>
		private bool CachedAdUsed;
		/// <summary>
		/// loadingTimer drives refreshes; loggingTimer delays the impression log by 3 seconds and
		/// stops itself on its first tick.
		/// </summary>
		private DispatcherTimer loadingTimer, loggingTimer;
		private ControlSettings controlSettings;
		private readonly NetworkManager networkManager;

		private Border textAdFrame;
		private Panel mainAdPanel;
		private TextBlock line1;
		private TextBlock line2;
		private TextBlock line3;
		private TextBlock line4;
		private Grid dynamicGrid;
		private Rectangle mirrorAd;
		private Storyboard hideStoryboard;
		private Storyboard showStoryboard;

		private ImageBrush mirrorImageBrush;

		private UIElement telvoVanLogo;
		private Image imageAd;

		private bool tapped; // Help with Tap vs MouseLeftButtonUp on button

		public AdControl()
		{
			DefaultStyleKey = typeof(AdControl);
			// The network manager lives as long as the control; its results come back only through
			// these event handlers.
			networkManager = new NetworkManager(TelvoVanClient.ControlVersion);
			networkManager.AdLoaded += OnNetworkManagerAdLoaded;
			networkManager.ImageLoaded += OnNetworkManagerImageLoaded;
			networkManager.AdLoadingError += OnNetworkManagerAdLoadingError;
			networkManager.ClickLogCompleted += OnClickLogCompleted;
			networkManager.InstallationLogCompleted += OnInstallationLogCompleted;
			Loaded += OnLoaded;
			Unloaded += OnUnloaded;
			// Usability reports Covered if the set Height, or the actual size, differs from 480x80
			// by a pixel or more.
			Width = 480;
			Height = 80;
		}

		/// <summary>
		/// Runs on every Loaded, creating fresh timers each time; OnUnloaded only stops the
		/// previous ones.
		/// </summary>
		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			Width = 480;
			Height = 80;

			if (!DesignerProperties.IsInDesignTool)
			{
				// Settings come first because the installation id they hold is needed for the
				// installation info below.
				controlSettings = SettingsManager.GetSettings();
				networkManager.InstallationId = controlSettings.InstallationId.ToString("N");
				networkManager.AppId = AppId;
				networkManager.AppKey = AppKey;
				networkManager.AdUnitId = AdUnitId;
				installationInfo = SettingsManager.GetInstallationInfo(AppId,
					networkManager.InstallationId, "XAML",
					networkManager.ControlVersion);

				networkManager.InstallationInfo = installationInfo;

				// Network interface detection runs on a thread pool thread so it does not hold up
				// loading.
				System.Threading.ThreadPool.QueueUserWorkItem((o) =>
				{
				    SettingsManager.SetNetworkInterfaceType(installationInfo);
				});

				// The shared tracking state moves to Running so another control loading in the
				// same process does not report again; OnInstallationLogCompleted persists the flag
				// and sets DoneReporting.
				if (controlSettings.IsInstallationReported == null && TelvoVanTrackingSDK.State == TelvoVanTrackingState.Idle)
				{
					TelvoVanTrackingSDK.State = TelvoVanTrackingState.Running;
					networkManager.ReportInstallation();
				}

				// A click saved before leaving the app for a call or the store is logged on the
				// next load; OnClickLogCompleted then clears it.
				if (controlSettings.ClickedAdId != null)
					networkManager.LogPreviousClick(controlSettings.ClickedAdId.Value, controlSettings.ClickedAdType);
			}

			var visibilityBinding = new Binding("Visibility") { Source = this };
			SetBinding(VisibilityHelperProperty, visibilityBinding);

			if (DesignerProperties.IsInDesignTool)
				return;

			loadingTimer = new DispatcherTimer();
			loadingTimer.Tick += OnTimerTick;
			// With a valid cached ad the first tick comes after AdCacher.ValidInSeconds seconds;
			// the next network-loaded ad sets the interval back to RefreshInterval.
			if (AdCacher.IsAdAvailable(RefreshInterval))
				loadingTimer.Interval = TimeSpan.FromSeconds(AdCacher.ValidInSeconds(RefreshInterval));
			else
				loadingTimer.Interval = TimeSpan.FromSeconds(RefreshInterval);
			loadingTimer.Start();

			// Created stopped; LogAdImpression starts it only for a new, fully visible ad.
			loggingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
			loggingTimer.Tick += OnLoggingTimerTick;

			// The first ad is requested now rather than on the first timer tick.
			LoadNewAd();
		}

		/// <summary>
		/// Logs whatever ad is current when the tick fires, which can be a later ad if another was
		/// shown within the 3 seconds.
		/// </summary>
		private void OnLoggingTimerTick(object sender, EventArgs e)
		{
			if (loggingTimer != null && loggingTimer.IsEnabled)
				loggingTimer.Stop();

			networkManager.LogAdImpression(currentAdInfo);
		}

		private void OnUnloaded(object sender, RoutedEventArgs e)
		{
			if (loadingTimer != null && loadingTimer.IsEnabled)
				loadingTimer.Stop();
			if (loggingTimer != null && loggingTimer.IsEnabled)
				loggingTimer.Stop();
		}

		private void OnAdLoaded(TextAdInfo newAd)
		{
			if(AdLoaded != null)
				AdLoaded(this, new AdLoadedEventArgs(newAd));
		}

		private void OnAdLoadingError(Exception error)
		{
			if(AdLoadingError != null)
				AdLoadingError(this, new AdLoadingErrorEventArgs(error));
		}

		private void OnAdClick(TextAdInfo ad)
		{
			if(AdClick != null)
				AdClick(this, new AdClickEventArgs(ad));
		}

		/// <summary>
		/// A change to any one of the six properties pushes all six, so the network manager always
		/// holds the current set.
		/// </summary>
		private static void OnNetworkPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var control = d as AdControl;
			if (control == null) return;
			control.networkManager.AppKey = control.AppKey;
			control.networkManager.AppId = control.AppId;
			control.networkManager.AdUnitId = control.AdUnitId;
			control.networkManager.IsTest = control.IsTest;
			control.networkManager.Host = control.Host;
			control.networkManager.Port = control.Port;
		}

		/// <summary>
		/// Walks visual parents to the nearest PhoneApplicationPage; null when the control is not
		/// under a page.
		/// </summary>
		private PhoneApplicationPage Page
		{
			get
			{
				DependencyObject parent = VisualTreeHelper.GetParent(this);
				while (parent != null && !(parent is PhoneApplicationPage))
					parent = VisualTreeHelper.GetParent(parent);
				return parent as PhoneApplicationPage;
			}
		}

		/// <summary>
		/// Portrait is a flag test, so any portrait orientation passes through. LandscapeLeft swaps
		/// X with Y and width with height; other landscape mirrors along an 800-pixel side, e.g.
		/// X=100, Y=20, W=480, H=80 gives (20, 220, 80, 480) since 800-100-480=220.
		/// </summary>
		private System.Windows.Rect TransformBoundsToPortrait(System.Windows.Rect bounds, PhoneApplicationPage page)
		{
			if ((page.Orientation & PageOrientation.Portrait) > 0)
				return bounds;
			// This is now landscape
			System.Windows.Rect visibleArea;
			if (page.Orientation == PageOrientation.LandscapeLeft)
				visibleArea = new System.Windows.Rect(bounds.Y, bounds.X, bounds.Height, bounds.Width);
			else
				visibleArea = new System.Windows.Rect(bounds.Y, 800 - bounds.X - bounds.Width, bounds.Height, bounds.Width);

			return visibleArea;
		}

		/// <summary>
		/// Cheap checks run first and each overwrites the last, so Transparent beats Covered and
		/// Covered beats Collapsed; e.g. a hidden control at opacity 0.5 reports Transparent.
		/// ObstructionDetector runs only when all of them pass.
		/// </summary>
		private AdCoveredState Usability
		{
			get
			{
				AdCoveredState result = AdCoveredState.FullyVisible;
				PhoneApplicationPage page = Page;

				if (Visibility != Visibility.Visible || !IsHitTestVisible)
					result = AdCoveredState.Collapsed;
				// A width mismatch in the set Width counts only when there is no page; the actual
				// size and set Height always count. 479.5 passes, 479 fails.
				if (Math.Abs(ActualHeight - 80) >= 1 || Math.Abs(ActualWidth - 480) >= 1 || // Not actual height or width
					Math.Abs(Height - 80) >= 1 || (Math.Abs(Width - 480) >= 1 && page == null)) // Not set height or width
					result = AdCoveredState.Covered;
				// Uses the product of ancestor opacities, so 1.0 inside a 0.9 parent already
				// counts as transparent.
				if (ActualOpacity <= 0.9)
					result = AdCoveredState.Transparent;

				if (result != AdCoveredState.FullyVisible)
					return result; // There is no need for another check

				if (visibilityCheckMarker1 != null && visibilityCheckMarker2 != null)
				{
					FrameworkElement coveringElement;
					if (ObstructionDetector.IsElementObstructed(this, visibilityCheckMarker1, visibilityCheckMarker2, visibilityCheckMarker3, visibilityCheckMarker4, out coveringElement, IsTest))
					{
						result = AdCoveredState.Covered;
						// This event fires only when the ad is covered, with the covering element.
						if (AdCovered != null)
							AdCovered.Invoke(this, new AdCoveredEventArgs(coveringElement));
					}
				}
				else
					result = AdCoveredState.Covered;
				return result;
			}
		}

		/// <summary>
		/// Follows the logical Parent chain, starting from the element's parent, so an element is
		/// never its own child; stops at the first parent that is not a FrameworkElement.
		/// </summary>
		private bool IsElementChildOf(UIElement element, UIElement parent)
		{
			FrameworkElement frameworkElement = element as FrameworkElement;
			while (frameworkElement != null)
			{
				frameworkElement = frameworkElement.Parent as FrameworkElement;
				if (frameworkElement == parent)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Multiplies the control's opacity by every FrameworkElement ancestor's in the visual
		/// tree, e.g. 1.0 × 0.8 × 0.5 = 0.4.
		/// </summary>
		private double ActualOpacity
		{
			get
			{
				double actualOpacity = Opacity;
				DependencyObject parent = VisualTreeHelper.GetParent(this);

				while (parent != null)
				{
					if (parent is FrameworkElement)
						actualOpacity *= (parent as FrameworkElement).Opacity;
					parent = VisualTreeHelper.GetParent(parent);
				}
				return actualOpacity;
			}
		}

		[Category("TelvoVan")]
		public string AppKey
		{
			get { return (string)GetValue(AppKeyProperty); }
			set { SetValue(AppKeyProperty, value); }
		}

		[Category("TelvoVan")]
		public string AdUnitId
		{
			get { return (string)GetValue(AdUnitIdProperty); }
			set { SetValue(AdUnitIdProperty, value); }
		}

		/// <summary>
		/// Still passed to the network manager and used for the installation info in OnLoaded.
		/// </summary>
		[Obsolete("This property is obsolete. Use AdUnitId instead")]
		[Category("TelvoVan")]
		public string AppId
		{
			get { return (string)GetValue(AppIdProperty); }
			set { SetValue(AppIdProperty, value); }
		}

		public string Host
		{
			get { return (string)GetValue(HostProperty); }
			set { SetValue(HostProperty, value); }
		}

		public int Port
		{
			get { return (int)GetValue(PortProperty); }
			set { SetValue(PortProperty, value); }
		}

		[Category("TelvoVan")]
		public bool IsTest
		{
			get { return (bool)GetValue(IsTestProperty); }
			set { SetValue(IsTestProperty, value); }
		}

		/// <summary>
		/// A value below 20 is written back as 20, which re-enters this callback and sets the
		/// timer; e.g. 10 leads to a 20-second interval. Before OnLoaded there is no timer, and
		/// OnLoaded reads the property itself.
		/// </summary>
		private static void OnRefreshIntervalChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			AdControl control = d as AdControl;
			int newValue = (int)e.NewValue;
			if (newValue < 20)
			{ // Can't be less than 20
				newValue = 20;
				if (control != null) control.RefreshInterval = newValue;
			}
			else if (control != null && control.loadingTimer != null)
				control.loadingTimer.Interval = TimeSpan.FromSeconds(newValue);
		}

		public int RefreshInterval
		{
			get { return (int)GetValue(RefreshIntervalProperty); }
			set { SetValue(RefreshIntervalProperty, value); }
		}

		/// <summary>
		/// Markers 1 and 2 are optional, but markers 3 and 4, the warning text, logo, ImageAd,
		/// DynamicGrid, MirrorAd and the storyboards are used without checks, so the template must
		/// provide them.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			mainAdPanel = GetTemplateChild("MainAdPanel") as Panel;
			line1 = GetTemplateChild("Line1") as TextBlock;
			line2 = GetTemplateChild("Line2") as TextBlock;
			line3 = GetTemplateChild("Line3") as TextBlock;
			line4 = GetTemplateChild("Line4") as TextBlock;
			visibilityCheckMarker1 = GetTemplateChild("VisibilityCheckMarker1") as FrameworkElement;
			visibilityCheckMarker2 = GetTemplateChild("VisibilityCheckMarker2") as FrameworkElement;
			visibilityCheckMarker3 = GetTemplateChild("VisibilityCheckMarker3") as FrameworkElement;
			visibilityCheckMarker4 = GetTemplateChild("VisibilityCheckMarker4") as FrameworkElement;
			visibilityCheckWarningText = GetTemplateChild("VisibilityCheckWarningText") as TextBlock;

			// Tap handles the general click; the markers and warning text pair press and release
			// through the tapped flag instead.
			Tap += OnTapped;
			if (visibilityCheckMarker1 != null)
			{
				visibilityCheckMarker1.MouseLeftButtonDown += OnClickTargetMouseLeftButtonDown;
				visibilityCheckMarker1.MouseLeave += OnClickTargetMouseLeave;
				visibilityCheckMarker1.MouseLeftButtonUp += OnClickTargetMouseLeftButtonUp;
			}
			if (visibilityCheckMarker2 != null)
			{
				visibilityCheckMarker2.MouseLeftButtonDown += OnClickTargetMouseLeftButtonDown;
				visibilityCheckMarker2.MouseLeave += OnClickTargetMouseLeave;
				visibilityCheckMarker2.MouseLeftButtonUp += OnClickTargetMouseLeftButtonUp;
			}
			visibilityCheckMarker3.MouseLeftButtonDown += OnClickTargetMouseLeftButtonDown;
			visibilityCheckMarker3.MouseLeave += OnClickTargetMouseLeave;
			visibilityCheckMarker3.MouseLeftButtonUp += OnClickTargetMouseLeftButtonUp;

			// Marker 4 behaves like the logo and opens the logo page on press.
			visibilityCheckMarker4.MouseLeftButtonDown += OnLogoMouseLeftButtonDown;
			
			visibilityCheckWarningText.MouseLeftButtonDown += OnClickTargetMouseLeftButtonDown;
			visibilityCheckWarningText.MouseLeave += OnClickTargetMouseLeave;
			visibilityCheckWarningText.MouseLeftButtonUp += OnClickTargetMouseLeftButtonUp;

			textAdFrame = GetTemplateChild("TextAd") as Border;
			// The property may have been set before the template existed, so it is applied once
			// the frame is found.
			SetBackgroundOpacity();

			telvoVanLogo = GetTemplateChild("TelvoVanLogo") as UIElement;
			telvoVanLogo.MouseLeftButtonDown += OnLogoMouseLeftButtonDown;

			imageAd = GetTemplateChild("ImageAd") as Image;

			if (!DesignerProperties.IsInDesignTool)
			{
				Storyboard adAnimationStoryboard = (Storyboard)GetTemplateChild("AdAnimation1");
				adAnimationStoryboard.Begin();
			}

			DetermineCheckMarkerVisibility();
			SetInDesignerTexts();

			mirrorAd = (Rectangle)GetTemplateChild("MirrorAd");

			// Both storyboards report to ShowStoryboardCompleted, which stops whichever one
			// finished.
			hideStoryboard = (Storyboard)mirrorAd.Resources["HideAnimation"];
			Storyboard.SetTarget(hideStoryboard, mirrorAd);
			hideStoryboard.Completed += ShowStoryboardCompleted;

			dynamicGrid = (Grid)GetTemplateChild("DynamicGrid");
			showStoryboard = (Storyboard)dynamicGrid.Resources["ShowAnimation"];
			Storyboard.SetTarget(showStoryboard, dynamicGrid);
			showStoryboard.Completed += ShowStoryboardCompleted;

			// This replaces the brush SetBackgroundOpacity adjusted above; RunTransitionAnimation
			// later sets a black background.
			if (!IsTest)
			{
				// Set transparent background when not in test mode
				textAdFrame.Background = new SolidColorBrush(Colors.Transparent);
			}
		}
		
		private void SetInDesignerTexts()
		{
			if (!DesignerProperties.IsInDesignTool) return;
			line1.Text = "TelvoVan for Windows Phone";
			line2.Text = "adexchange.example";
			line3.Text = "Promote your apps";
			line4.Text = "FREE";
			textAdFrame.BorderThickness = new Thickness(1);
		}

		/// <summary>
		/// In the designer with IsTest on, the probe areas are tinted and the warning text shown so
		/// their placement can be checked; the casts require each marker to be a Border.
		/// </summary>
		private void DetermineCheckMarkerVisibility()
		{
			// Debug visibility markings
			if (DesignerProperties.IsInDesignTool && IsTest)
			{
				((Border)visibilityCheckMarker1).Background = new SolidColorBrush(Color.FromArgb(100, 0, 200, 0));
				((Border)visibilityCheckMarker2).Background = new SolidColorBrush(Color.FromArgb(100, 0, 200, 0));
				((Border)visibilityCheckMarker3).Background = new SolidColorBrush(Color.FromArgb(100, 0, 200, 0));
				((Border)visibilityCheckMarker4).Background = new SolidColorBrush(Color.FromArgb(100, 0, 200, 0));
				visibilityCheckWarningText.Foreground = new SolidColorBrush(Colors.White);
			}
			else
			{
				((Border)visibilityCheckMarker1).Background = new SolidColorBrush(Colors.Transparent);
				((Border)visibilityCheckMarker2).Background = new SolidColorBrush(Colors.Transparent);
				((Border)visibilityCheckMarker3).Background = new SolidColorBrush(Colors.Transparent);
				((Border)visibilityCheckMarker4).Background = new SolidColorBrush(Colors.Transparent);
				visibilityCheckWarningText.Foreground = new SolidColorBrush(Colors.Transparent);
			}
		}

		/// <summary>
		/// Only a SolidColorBrush background is changed; other brushes are left alone.
		/// </summary>
		private void SetBackgroundOpacity()
		{
			if (textAdFrame != null && textAdFrame.Background is SolidColorBrush)
				((SolidColorBrush)textAdFrame.Background).Opacity = BackgroundOpacity;
		}

		private void OnTimerTick(object sender, EventArgs e)
		{
			LoadNewAd();
		}

		/// <summary>
		/// Skipped while hidden. A cached ad is marked as reused before ShowAd and is shown again
		/// only when it is a different object from the current ad.
		/// </summary>
		private void LoadNewAd()
		{
			if (DesignerProperties.IsInDesignTool || Visibility != Visibility.Visible)
				return;
			
			if (AdCacher.IsAdAvailable(RefreshInterval))
			{
				CachedAdUsed = true;
				if (currentAdInfo != AdCacher.GetAd())
					ShowAd(AdCacher.GetAd());
			}
			else
				networkManager.LoadNewAd();
		}

		/// <summary>
		/// Returns early before the template is applied; switches the frame from image to text.
		/// </summary>
		private void DisplayTextAd()
		{
			if (line1 == null || currentAdInfo == null) return;
			line1.Text = currentAdInfo.Line1;
			line2.Text = currentAdInfo.Line2;
			line3.Text = currentAdInfo.Line3;
			line4.Text = currentAdInfo.Line4;

			imageAd.Visibility = Visibility.Collapsed;
			textAdFrame.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// A new network ad that is fully visible starts the 3-second log timer; a reused cached ad
		/// only clears the flag. A hidden or covered ad raises AdLoadingError, and in test mode
		/// also shows a message box.
		/// </summary>
		private void LogAdImpression()
		{
			var usability = Usability;

			if (!DesignerProperties.IsInDesignTool &&
				usability == AdCoveredState.FullyVisible)
			{
				// New add is loaded
				if (!CachedAdUsed)
					loggingTimer.Start();
				CachedAdUsed = false;
			}
			else if (!DesignerProperties.IsInDesignTool)
			{
				OnAdLoadingError(new Exception("Ad control is hidden by other control"));
				if (IsTest)
					DialogHelper.DisplayMessageBox(usability);
			}
		}

		/// <summary>
		/// Phone beats store beats web page. Phone and store leave the app, so the clicked ad is
		/// saved first for a later LogPreviousClick; the web case opens the network manager's
		/// click-log URI instead of the ad's Url. Failures are swallowed.
		/// </summary>
		private void HandleAdClick()
		{
			if (currentAdInfo == null) return;

			OnAdClick(currentAdInfo);

			try
			{
				if (!string.IsNullOrEmpty(currentAdInfo.PhoneNumber))
				{
					SaveClickedAdId();
					ActionManager.DisplayPhone(currentAdInfo.PhoneNumber);
					networkManager.LogPreviousClick(currentAdInfo.TextAdId, currentAdInfo.AdType);
				}
				else if (!string.IsNullOrEmpty(currentAdInfo.MarketplaceAppId))
				{
					SaveClickedAdId();
					ActionManager.DisplayStore(currentAdInfo.MarketplaceAppId);
				}
				else if (!string.IsNullOrEmpty(currentAdInfo.Url))
					ActionManager.DisplayWebPage(networkManager.GetClickLogRequestUri(currentAdInfo.TextAdId,
						currentAdInfo.AdType));
			}
			catch { }
		}

		// Text Ad Handlers

		private void OnTapped(object sender, System.Windows.Input.GestureEventArgs e)
		{
			// The click targets and the logo handle their own press and release, so a tap on one of
			// them is not handled again as it bubbles up to the control.
			if (e.OriginalSource == visibilityCheckMarker1 || e.OriginalSource == visibilityCheckMarker2 ||
				e.OriginalSource == visibilityCheckMarker3 || e.OriginalSource == visibilityCheckMarker4 ||
				e.OriginalSource == visibilityCheckWarningText || e.OriginalSource == telvoVanLogo)
				return;
			HandleAdClick();
		}

		/// <summary>
		/// Press sets the flag, leaving clears it, and release acts only when it is still set, so a
		/// press that slides off the target is not a click.
		/// </summary>
		private void OnClickTargetMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			tapped = true;
		}

		private void OnClickTargetMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (!tapped) return;
			tapped = false;
			HandleAdClick();
		}

		void OnClickTargetMouseLeave(object sender, MouseEventArgs e)
		{
			tapped = false;
		}

		/// <summary>
		/// Marks the press handled so it does not bubble on to parent handlers.
		/// </summary>
		private static void OnLogoMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				ActionManager.DisplayWebPage(new Uri("http://www.adexchange.example/?utm_source=wpsdkxaml&utm_medium=logo&utm_campaign=wpsdk"));
				e.Handled = true;
			}
			catch { }
		}

		/// <summary>
		/// Save errors are ignored, so the pending click may live only in memory.
		/// </summary>
		private void SaveClickedAdId()
		{
			controlSettings.ClickedAdId = currentAdInfo.TextAdId;
			controlSettings.ClickedAdType = currentAdInfo.AdType;
			try
			{
				SettingsManager.SaveSettings(controlSettings);
			}
			catch { }
		}

		private void OnNetworkManagerAdLoaded(object sender, AdLoadedEventArgs e)
		{
			// A null result is ignored and the current ad and timer stay as they were.
			if (e == null) return;
			if (e.NewAd == null) return;
			// Only ads fetched from the network go into the cache; the flag is then cleared so the
			// next load starts fresh. An interval shortened to a cached ad's remaining lifetime goes
			// back to the full refresh interval.
			if (!CachedAdUsed)
				AdCacher.Cache(e.NewAd);
			if (loadingTimer.Interval != TimeSpan.FromSeconds(RefreshInterval))
				loadingTimer.Interval = TimeSpan.FromSeconds(RefreshInterval);
			CachedAdUsed = false;

			ShowAd(e.NewAd);
		}

		/// <summary>
		/// The mirror is taken before currentAdInfo changes so it shows the old ad. Text ads finish
		/// here; image ads defer display, events and impression to OnNetworkManagerImageLoaded;
		/// other types only replace currentAdInfo.
		/// </summary>
		private void ShowAd(TextAdInfo newAd)
		{
			CreateMirror();
			currentAdInfo = newAd;
			switch (currentAdInfo.AdType)
			{
				case "Text":
					OnAdLoaded(currentAdInfo);
					DisplayTextAd();
					SwitchLogo();
					LogAdImpression();
					RunTransitionAnimation();
					if (textAdFrame != null)
					{
						try
						{
							textAdFrame.BorderThickness = new Thickness(1);
						}
						catch { }
					}
					break;
				case "Image":
					networkManager.LoadAdImage(currentAdInfo);
					break;
			}
		}

		/// <summary>
		/// Renders DynamicGrid into a 480x80 bitmap; a null brush, before the template or on
		/// failure, makes RunTransitionAnimation skip.
		/// </summary>
		private void CreateMirror()
		{
			try
			{
				var writeableBmp = new System.Windows.Media.Imaging.WriteableBitmap(480, 80);
				if (dynamicGrid != null)
				{
					writeableBmp.Render(dynamicGrid, null);
					writeableBmp.Invalidate(); //Draw bitmap
					mirrorImageBrush = new ImageBrush { ImageSource = writeableBmp };
				}
				else
					mirrorImageBrush = null;
			}
			catch
			{
				mirrorImageBrush = null;
			}
		}

		/// <summary>
		/// The mirror rectangle holds the old snapshot while HideAnimation runs on it and
		/// ShowAnimation on the new content.
		/// </summary>
		private void RunTransitionAnimation()
		{
			if (mirrorImageBrush == null) return;
			try
			{
				mirrorAd.Fill = mirrorImageBrush;
				textAdFrame.Background = new SolidColorBrush(Colors.Black);
				showStoryboard.Begin();
				hideStoryboard.Begin();
			}
			catch { }
		}

		/// <summary>
		/// Stopping a storyboard returns the animated properties to their base values.
		/// </summary>
		void ShowStoryboardCompleted(object sender, EventArgs e)
		{
			((Storyboard)sender).Stop();
			if (textAdFrame != null)
				textAdFrame.BorderThickness = new Thickness(1);
		}

		/// <summary>
		/// Empty data is ignored, and a decode failure is swallowed, so that ad raises no AdLoaded
		/// and logs no impression.
		/// </summary>
		private void OnNetworkManagerImageLoaded(object sender, ImageLoadedEventArgs e)
		{
			if (e.ImageData.Length > 0)
			{
				try
				{
					var img = new System.Windows.Media.Imaging.BitmapImage();
					img.SetSource(new System.IO.MemoryStream(e.ImageData));
					DisplayImageAd(img);
					OnAdLoaded(currentAdInfo);
					SwitchLogo();
					LogAdImpression();
					RunTransitionAnimation();
				}
				catch { }
			}
		}

		private void DisplayImageAd(ImageSource img)
		{
			imageAd.Source = img;
			imageAd.Visibility = Visibility.Visible;
			textAdFrame.Visibility = Visibility.Collapsed;
		}

		private void OnNetworkManagerAdLoadingError(object sender, AdLoadingErrorEventArgs e)
		{
			OnAdLoadingError(e.Error);
		}

		/// <summary>
		/// Clears the pending click so the next OnLoaded does not log it again.
		/// </summary>
		private void OnClickLogCompleted(object sender, EventArgs e)
		{
			controlSettings.ClickedAdId = null;
			try
			{
				SettingsManager.SaveSettings(controlSettings);
			}
			catch { }
		}

		/// <summary>
		/// DoneReporting is set even if saving fails; the flag then stays null and a later launch
		/// reports again.
		/// </summary>
		private void OnInstallationLogCompleted(object sender, EventArgs e)
		{
			try
			{
				controlSettings.IsInstallationReported = true;
				SettingsManager.SaveSettings(controlSettings);
			}
			catch { }

			TelvoVanTrackingSDK.State = TelvoVanTrackingState.DoneReporting;
		}

		/// <summary>
		/// Read-only wrapper; the value comes only from the binding set in OnLoaded.
		/// </summary>
		public Visibility VisibilityHelper
		{
			get { return (Visibility)GetValue(VisibilityHelperProperty); }
		}

		/// <summary>
		/// Becoming visible restarts the timer for a full interval and loads an ad at once; hiding
		/// stops it. Before OnLoaded there is no timer and this does nothing.
		/// </summary>
		private static void OnVisibilityHelperPropertyChanged(DependencyObject d,
															  DependencyPropertyChangedEventArgs e)
		{
			var control = d as AdControl;
			if (control == null || control.loadingTimer == null) return;
			
			if ((Visibility)e.NewValue == Visibility.Visible)
			{
				if (control.loadingTimer.IsEnabled)
					control.loadingTimer.Stop();
				control.loadingTimer.Start();
				control.LoadNewAd();
			}
			else if (control.loadingTimer.IsEnabled)
				control.loadingTimer.Stop();
		}

		public double BackgroundOpacity
		{
			get { return (double)GetValue(BackgroundOpacityProperty); }
			set
			{
				SetValue(BackgroundOpacityProperty, value);
			}
		}

		/// <summary>
		/// Out-of-range values are written back, re-entering this callback with the clamped value;
		/// e.g. 0.2 becomes 0.5 and 1.5 becomes 1.0.
		/// </summary>
		private static void OnBackgroundOpacityPropertyChanged(DependencyObject d,
															   DependencyPropertyChangedEventArgs e)
		{
			var control = d as AdControl;
			if ((double)e.NewValue > 1.0)
			{
				if (control != null)
					control.SetValue(BackgroundOpacityProperty, 1.0d);
			}
			else if ((double)e.NewValue < 0.5 &&
			         control != null)
			{
				control.SetValue(BackgroundOpacityProperty, 0.5d);
			}

			if (control != null)
				control.SetBackgroundOpacity();
		}

		/// <summary>
		/// The logo follows the current ad's ShowLogo flag.
		/// </summary>
		private void SwitchLogo()
		{
			if (telvoVanLogo == null) return;
			telvoVanLogo.Visibility = currentAdInfo.ShowLogo ? Visibility.Visible : Visibility.Collapsed;
		}
	}
}
