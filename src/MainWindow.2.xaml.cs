/*
 * Runs the browser window's life cycle: start-up of the WebView2 engine, the tab strip, full
 * screen mode, and dragging a tab out into a new window. The window's Loaded handler either builds
 * a WebView2 environment with extension support or reuses the one handed over by the window that a
 * tab was torn from. It then builds the first tab and navigates it. Every tab is made in two
 * steps: CreateTabShell adds the tab's visuals and makes it active, and InitialiseTabAsync
 * attaches the engine. A mouse drag on a tab starts as a pending drag, becomes an in-strip drag,
 * and becomes a tear-off once the pointer moves far enough above or below the strip. Releasing it
 * there opens a new MainWindow on the tab's address and removes the tab here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ZenteDor
{
    public partial class MainWindow : Window
    {
        private const string AppDataFolderName = "FluxBrowser";
        private const string FluxHomeHost = "flux.home";
        private const string FluxHomeUrl = "https://flux.home/index.html";
        /// <summary>
        /// The URL ends with the query parameter name, so a search term can be appended directly.
        /// </summary>
        private const string SearchUrl = "https://search.brave.com/search?q=";
        private const string FluxIconFileName = "FluxBrowser.ico";
        /// <summary>
        /// This is the one width that tabs are built with, that the tear-off preview copies, and
        /// that a tab gets back when it returns to the strip.
        /// </summary>
        private const double StandardTabWidth = 220;

        /// <summary>
        /// These shared brushes are frozen by CreateBrush, so one instance can be set on every tab
        /// without any tab changing it.
        /// </summary>
        private static readonly SolidColorBrush ActiveTabBackground = CreateBrush(13, 42, 68);
        private static readonly SolidColorBrush ActiveTabBorder = CreateBrush(134, 244, 255);
        private static readonly SolidColorBrush ActiveTabForeground = CreateBrush(255, 255, 255);
        private static readonly SolidColorBrush InactiveTabBackground = CreateBrush(8, 12, 28);
        private static readonly SolidColorBrush InactiveTabBorder = CreateBrush(49, 92, 134);
        private static readonly SolidColorBrush InactiveTabForeground = CreateBrush(189, 238, 255);

        /// <summary>
        /// Holds the tabs in strip order. RemoveTab uses this order to choose the tab that becomes
        /// active next.
        /// </summary>
        private readonly List<BrowserTab> _tabs = new List<BrowserTab>();
        /// <summary>
        /// This is null for the window opened by the public constructor. A torn-off window gets the
        /// page address of the tab it came from.
        /// </summary>
        private readonly string? _startupAddress;
        /// <summary>
        /// This is non-null only in a torn-off window. MainWindow_Loaded uses it to reuse the
        /// engine instead of creating a new one.
        /// </summary>
        private readonly CoreWebView2Environment? _sharedWebViewEnvironment;
        private readonly bool _inheritedUBlockLiteActive;
        private CoreWebView2Environment? _webViewEnvironment;
        private bool _isUBlockLiteActive;
        private BrowserTab? _activeTab;
        /// <summary>
        /// Set while OpenNewTabAsync is running, so a second request is ignored until the first tab
        /// is ready.
        /// </summary>
        private bool _isCreatingTab;
        /// <summary>
        /// _pendingDragTab is set on mouse down, and becomes _draggingTab once the pointer passes
        /// the system drag distance. At most one of these refers to a tab during a gesture.
        /// </summary>
        private BrowserTab? _draggingTab;
        private BrowserTab? _pendingDragTab;
        private System.Windows.Point _tabDragStartPoint;
        /// <summary>
        /// The pointer's X offset inside the tab when it was pressed. The tear-off preview uses it
        /// to keep the same grab point under the cursor.
        /// </summary>
        private double _dragPointerOffsetWithinTab;
        private Button? _dragCaptureButton;
        private TranslateTransform? _draggingTabTransform;
        /// <summary>
        /// True while the dragged tab is collapsed out of the strip. It makes the collapse and the
        /// restore each run once per excursion.
        /// </summary>
        private bool _isDraggingOutsideTabStrip;
        private Popup? _tearOffPreview;
        private Popup? _bookmarksPopup;
        private Popup? _settingsPopup;
        private bool _hasCompletedDownloadWaiting;
        private bool _isReadingAloud;
        private int _readAloudRunId;
        private object? _speechVoice;
        /// <summary>
        /// The window stays full screen while either flag is set. F11 drives the first flag, and a
        /// page's own full screen element drives the second.
        /// </summary>
        private bool _isFluxFullScreenActive;
        private bool _isWebContentFullScreenActive;
        private WindowStyle _windowStyleBeforeFullScreen;
        private WindowState _windowStateBeforeFullScreen;
        private readonly List<BookmarkItem> _bookmarks = new List<BookmarkItem>();
        private bool _bookmarksLoadFailed;
        /// <summary>
        /// Whole domains to block, followed by a second list of fragments that are searched for
        /// anywhere in a request URL.
        /// </summary>
        private readonly string[] _blockedDomains =
        {
            "2mdn.net", "3lift.com", "adform.net", "adnxs.com", "adroll.com", "ads-twitter.com",
            "ads.linkedin.com", "adsrvr.org", "adsystem.com", "advertising.com", "amazon-adsystem.com",
            "analytics.google.com", "analytics.tiktok.com", "app-measurement.com", "bluekai.com",
            "bidswitch.net", "casalemedia.com", "chartbeat.com", "clarity.ms", "connect.facebook.net",
            "contextweb.com", "criteo.com", "demdex.net", "doubleclick.net", "facebook.net",
            "flashtalking.com", "google-analytics.com", "googleadservices.com", "googlesyndication.com",
            "googletagmanager.com", "googletagservices.com", "gumgum.com", "hotjar.com", "lijit.com",
            "media.net", "moatads.com", "omtrdc.net", "openx.net", "outbrain.com", "pubmatic.com",
            "quantserve.com", "revcontent.com", "rlcdn.com", "rubiconproject.com", "scorecardresearch.com",
            "segment.com", "segment.io", "serving-sys.com", "sharethrough.com", "skimresources.com",
            "smartadserver.com", "spotxchange.com", "taboola.com", "teads.tv", "the-ozone-project.com",
            "tradedoubler.com", "viglink.com", "yieldmo.com", "zedo.com"
        };

        private readonly string[] _blockedUrlContains =
        {
            "youtube.com/pagead/", "youtube.com/api/stats/ads", "youtube.com/get_midroll_info",
            "youtube.com/get_midroll_", "google.com/pagead/", "google.co.uk/pagead/"
        };

        /// <summary>
        /// The parameterless constructor builds a first window with no startup address, no shared
        /// engine, and the blocker flag off.
        /// </summary>
        public MainWindow()
            : this(null, null, false)
        {
        }

        /// <summary>
        /// Only TearOffTabIntoNewWindow calls this constructor. It passes the tab's address, this
        /// window's engine environment, and whether the blocker was active.
        /// </summary>
        private MainWindow(string startupAddress, CoreWebView2Environment sharedWebViewEnvironment, bool inheritedUBlockLiteActive)
        {
            _startupAddress = startupAddress;
            _sharedWebViewEnvironment = sharedWebViewEnvironment;
            _inheritedUBlockLiteActive = inheritedUBlockLiteActive;

            // The named controls used below exist only after InitializeComponent has run.
            InitializeComponent();

            Title = "Flux Browser";
            TrySetWindowIcon();

            Loaded += MainWindow_Loaded;
            PreviewKeyDown += MainWindow_PreviewKeyDown;
            Closed += MainWindow_Closed;

            FluxAboutButton.Click += FluxAboutButton_Click;
            BackButton.Click += BackButton_Click;
            ForwardButton.Click += ForwardButton_Click;
            ReloadButton.Click += ReloadButton_Click;
            HomeButton.Click += HomeButton_Click;
            BookmarksButton.Click += BookmarksButton_Click;
            DownloadsButton.Click += DownloadsButton_Click;
            SettingsButton.Click += SettingsButton_Click;
            BoostButton.Click += BoostButton_Click;
            ZoomButton.Click += ZoomButton_Click;
            ReadButton.Click += ReadButton_Click;
            GoButton.Click += GoButton_Click;
            NewTabButton.Click += NewTabButton_Click;
            AddressBar.KeyDown += AddressBar_KeyDown;

            // Kept off until MainWindow_Loaded has a working engine and a first tab, because
            // OpenNewTabAsync cannot build a tab before then.
            NewTabButton.IsEnabled = false;
            ResetDownloadsButtonAppearance();
            // Bookmarks are loaded before the bookmark button is styled, so the button can reflect
            // the current page's state.
            LoadBookmarks();
            UpdateBookmarksButtonAppearance();
            UpdateBoostButtonAppearance();
            UpdateZoomButtonAppearance();
        }

        /// <summary>
        /// Freezing makes each brush unchangeable, which lets the static readonly brushes be shared
        /// safely across all tabs.
        /// </summary>
        private static SolidColorBrush CreateBrush(byte red, byte green, byte blue)
        {
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Loads the icon file as a native icon handle and converts it into a frozen 64 by 64 image
        /// for the window. Any failure on the way leaves the default icon in place.
        /// </summary>
        private void TrySetWindowIcon()
        {
            try
            {
                var iconPath = FindFluxBrowserIconFile();
                if (iconPath == null)
                {
                    return;
                }

                var iconHandle = LoadImage(IntPtr.Zero, iconPath, 1, 0, 0, 80);
                if (iconHandle == IntPtr.Zero)
                {
                    return;
                }

                // The native handle is released in finally whether the conversion succeeds or
                // throws.
                try
                {
                    var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                        iconHandle,
                        Int32Rect.Empty,
                        BitmapSizeOptions.FromWidthAndHeight(64, 64));

                    source.Freeze();
                    Icon = source;
                }
                finally
                {
                    DestroyIcon(iconHandle);
                }
            }
            catch
            {
                // The app can still run without the custom icon if the file or icon resource is missing.
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadImage(IntPtr instanceHandle, string name, uint type, int width, int height, uint loadFlags);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr iconHandle);

        /// <summary>
        /// Looks for the icon in a fixed install path first. If that fails, it searches up from the
        /// application's base folder, then up from the current working folder, and returns null if
        /// none of these holds the file.
        /// </summary>
        private string FindFluxBrowserIconFile()
        {
            const string installedIconPath = @"C:\Users\devuser\source\repos\ZenteDor\FluxBrowser.ico";
            if (File.Exists(installedIconPath))
            {
                return installedIconPath;
            }

            var bySearch = FindFluxBrowserIconFileFromStartPath(AppContext.BaseDirectory);
            if (bySearch != null)
            {
                return bySearch;
            }

            var workingDirectoryIcon = FindFluxBrowserIconFileFromStartPath(Environment.CurrentDirectory);
            if (workingDirectoryIcon != null)
            {
                return workingDirectoryIcon;
            }

            return null;
        }

        /// <summary>
        /// Checks the start folder and up to 11 of its parents, so at most 12 folders. The search
        /// stops earlier at the drive root, where Parent is null.
        /// </summary>
        private string FindFluxBrowserIconFileFromStartPath(string startPath)
        {
            var directory = new DirectoryInfo(startPath);
            for (var depth = 0; depth < 12 && directory != null; depth++)
            {
                var candidate = Path.Combine(directory.FullName, FluxIconFileName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }

                directory = directory.Parent;
            }

            return null;
        }

        /// <summary>
        /// Start-up runs in a fixed order: engine, first tab shell, engine attached to the tab,
        /// blocker, then navigation. Any exception shows a message box and leaves the new-tab
        /// button disabled.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusText.Text = "Starting browser engine...";

                var isTornOffWindowUsingSharedEnvironment = _sharedWebViewEnvironment != null;
                if (isTornOffWindowUsingSharedEnvironment)
                {
                    // A torn-off window reuses the source window's engine and takes the blocker
                    // state as it was. It never calls LoadUBlockOriginLiteAsync again.
                    _webViewEnvironment = _sharedWebViewEnvironment;
                    _isUBlockLiteActive = _inheritedUBlockLiteActive;
                }
                else
                {
                    _webViewEnvironment = await CreateWebView2EnvironmentWithExtensionSupportAsync();
                }

                var firstTab = CreateTabShell();
                await InitialiseTabAsync(firstTab);

                if (!isTornOffWindowUsingSharedEnvironment)
                {
                    await LoadUBlockOriginLiteAsync(firstTab.View);
                }
                else
                {
                    RefreshVisibleStatus();
                }

                // A missing startup address and the home page address both lead to the built-in
                // home page. Any other address is passed to NavigateTo.
                if (string.IsNullOrWhiteSpace(_startupAddress) || IsFluxHomeAddress(_startupAddress))
                {
                    NavigateToFluxHomePage(firstTab);
                }
                else
                {
                    NavigateTo(firstTab, _startupAddress);
                }

                NewTabButton.IsEnabled = true;
                UpdateTabControls();
                UpdateBookmarksButtonAppearance();
                UpdateBoostButtonAppearance();
                UpdateZoomButtonAppearance();
                UpdateReadButtonAppearance();
            }
            catch (Exception exception)
            {
                StatusText.Text = "WebView2 failed to start.";
                System.Windows.MessageBox.Show(exception.Message, "Flux Browser error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Preview handling means these keys are seen before the focused control or web view gets
        /// them. Setting Handled stops them from reaching that control or view.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.F11)
            {
                ToggleFluxFullScreen();
                e.Handled = true;
                return;
            }

            // Escape leaves only the app's own full screen. While a page element is full screen,
            // Escape is left alone, so it keeps its page-level meaning.
            if (e.Key == Key.Escape && _isFluxFullScreenActive && !_isWebContentFullScreenActive)
            {
                ExitFluxFullScreen();
                e.Handled = true;
            }
        }

        private void ToggleFluxFullScreen()
        {
            _isFluxFullScreenActive = !_isFluxFullScreenActive;
            ApplyFullScreenLayout();
        }

        private void ExitFluxFullScreen()
        {
            _isFluxFullScreenActive = false;
            ApplyFullScreenLayout();
        }

        /// <summary>
        /// The window is full screen while either the app's own full screen or a page's full
        /// screen element is active, and returns to its earlier style and state once both end.
        /// </summary>
        private void ApplyFullScreenLayout()
        {
            var isFullScreen = _isFluxFullScreenActive || _isWebContentFullScreenActive;
            // The status bar's visibility tells whether the layout is already full screen, so
            // the window's own style and state are saved only on the way in.
            var isLayoutFullScreen = StatusBarRow.Visibility == Visibility.Collapsed;
            if (isFullScreen == isLayoutFullScreen)
            {
                return;
            }

            // All three bars are hidden or shown together, so the web content fills the whole
            // window in full screen.
            var barVisibility = isFullScreen ? Visibility.Collapsed : Visibility.Visible;
            TabStripRow.Visibility = barVisibility;
            ToolbarRow.Visibility = barVisibility;
            StatusBarRow.Visibility = barVisibility;

            if (isFullScreen)
            {
                _windowStyleBeforeFullScreen = WindowStyle;
                _windowStateBeforeFullScreen = WindowState;
                WindowStyle = WindowStyle.None;
                // A window that is already maximized is restored first, because only a maximize
                // made without a frame covers the taskbar.
                WindowState = WindowState.Normal;
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowStyle = _windowStyleBeforeFullScreen;
                // Restoring first lets a window that was maximized before fit the work area again,
                // now with its frame.
                WindowState = WindowState.Normal;
                WindowState = _windowStateBeforeFullScreen;
            }
        }

        /// <summary>
        /// Reports whether any other MainWindow is open in the application, such as a window
        /// created by tearing off a tab.
        /// </summary>
        private bool HasAnotherFluxWindow()
        {
            foreach (Window window in System.Windows.Application.Current.Windows)
            {
                if (window is MainWindow otherWindow && !ReferenceEquals(otherWindow, this))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates a per-user profile folder under local application data, and an environment with
        /// browser extensions enabled. Passing a null executable folder makes WebView2 use the
        /// runtime installed on the machine.
        /// </summary>
        private async Task<CoreWebView2Environment> CreateWebView2EnvironmentWithExtensionSupportAsync()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var userDataFolder = Path.Combine(localAppData, AppDataFolderName, "WebView2Profile");
            // CreateDirectory does nothing if the folder already exists, so this is safe on every
            // start-up.
            System.IO.Directory.CreateDirectory(userDataFolder);

            var options = new CoreWebView2EnvironmentOptions
            {
                AreBrowserExtensionsEnabled = true
            };

            return await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: userDataFolder,
                options: options);
        }

        /// <summary>
        /// Builds the visual parts of a tab and wires its events. The web view starts collapsed,
        /// and SwitchToTab makes it the active, visible tab. The engine is not attached yet, so a
        /// caller must follow with InitialiseTabAsync before navigating.
        /// </summary>
        private BrowserTab CreateTabShell()
        {
            var webView = new WebView2
            {
                Visibility = Visibility.Collapsed,
                DefaultBackgroundColor = System.Drawing.Color.FromArgb(4, 5, 13)
            };

            var titleText = new TextBlock
            {
                Text = "New Tab",
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = InactiveTabForeground
            };

            // The tab face is a select button in a star column, with a close button in an auto
            // column. A long title is trimmed with an ellipsis instead of pushing the close button
            // out.
            var tabContent = titleText;
            var tabSelectButton = new Button
            {
                Content = tabContent,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(12, 0, 4, 0),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand
            };

            var closeButton = new Button
            {
                Content = "×",
                Style = (Style)FindResource("FluxTabCloseButtonStyle")
            };

            var tabGrid = new Grid();
            tabGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            tabGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });

            Grid.SetColumn(tabSelectButton, 0);
            Grid.SetColumn(closeButton, 1);
            tabGrid.Children.Add(tabSelectButton);
            tabGrid.Children.Add(closeButton);

            var tabBorder = new Border
            {
                Height = 30,
                Width = StandardTabWidth,
                Margin = new Thickness(0, 0, 5, 0),
                Background = InactiveTabBackground,
                BorderBrush = InactiveTabBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Child = tabGrid
            };

            var tab = new BrowserTab(webView, tabBorder, titleText, closeButton);

            // A click that ends a drag must not also switch tabs, so clicks are ignored while any
            // tab is being dragged.
            tabSelectButton.Click += delegate
            {
                if (_draggingTab == null)
                {
                    SwitchToTab(tab);
                }
            };

            // A press only records a possible drag, the start point in strip coordinates, and the
            // grab offset inside the tab. HandleTabMouseMove decides later whether a drag has
            // begun.
            tabSelectButton.PreviewMouseLeftButtonDown += delegate(object mouseSender, System.Windows.Input.MouseButtonEventArgs mouseArgs)
            {
                if (mouseArgs.ChangedButton != MouseButton.Left)
                {
                    return;
                }

                _pendingDragTab = tab;
                _tabDragStartPoint = mouseArgs.GetPosition(TabStripPanel);
                _dragPointerOffsetWithinTab = mouseArgs.GetPosition(tab.TabBorder).X;
            };

            tabSelectButton.PreviewMouseMove += delegate(object mouseSender, System.Windows.Input.MouseEventArgs mouseArgs)
            {
                HandleTabMouseMove(tab, tabSelectButton, mouseArgs);
            };

            tabSelectButton.PreviewMouseLeftButtonUp += delegate(object mouseSender, System.Windows.Input.MouseButtonEventArgs mouseArgs)
            {
                HandleTabMouseLeftButtonUp(tab, mouseArgs);
            };

            // If mouse capture is lost while this tab is dragged, for example to another window,
            // the drag is cancelled and the tab animates back.
            tabSelectButton.LostMouseCapture += delegate(object captureSender, System.Windows.Input.MouseEventArgs captureArgs)
            {
                if (ReferenceEquals(_draggingTab, tab))
                {
                    EndNaturalTabDrag(cancelled: true, animateReturn: true);
                }
            };

            // The close button does nothing on the last tab, so the window always keeps at least
            // one tab.
            closeButton.Click += delegate
            {
                if (_tabs.Count > 1)
                {
                    RemoveTab(tab);
                }
            };

            _tabs.Add(tab);
            // The tab is inserted just before the new-tab button, so that button stays at the end
            // of the strip.
            var newTabButtonIndex = TabStripPanel.Children.IndexOf(NewTabButton);
            TabStripPanel.Children.Insert(newTabButtonIndex, tabBorder);
            BrowserHost.Children.Add(webView);
            SwitchToTab(tab);
            UpdateTabControls();
            return tab;
        }

        /// <summary>
        /// Attaching the engine must finish first, because CoreWebView2 does not exist on the
        /// control until EnsureCoreWebView2Async completes. The four configuration steps then run
        /// in order before any navigation.
        /// </summary>
        private async Task InitialiseTabAsync(BrowserTab tab)
        {
            if (_webViewEnvironment == null)
            {
                throw new InvalidOperationException("Browser engine has not been started.");
            }

            await tab.View.EnsureCoreWebView2Async(_webViewEnvironment);
            ConfigureFluxHomePageMapping(tab);
            ConfigureSecurityDefaults(tab);
            ConfigureRequestBlocking(tab);
            SetUpBrowserEvents(tab);
        }

        /// <summary>
        /// Ignored before the engine exists and while another tab is being created. If creation
        /// fails, the half-built tab is removed, and the finally block re-enables the new-tab
        /// button and refreshes the toolbar either way.
        /// </summary>
        private async Task OpenNewTabAsync(string initialAddress = null)
        {
            if (_webViewEnvironment == null || _isCreatingTab)
            {
                return;
            }

            _isCreatingTab = true;
            NewTabButton.IsEnabled = false;

            BrowserTab tab = null;
            try
            {
                tab = CreateTabShell();
                await InitialiseTabAsync(tab);

                if (string.IsNullOrWhiteSpace(initialAddress))
                {
                    NavigateToFluxHomePage(tab);
                }
                else
                {
                    NavigateTo(tab, initialAddress);
                }
            }
            catch (Exception exception)
            {
                if (tab != null)
                {
                    RemoveTab(tab);
                }

                System.Windows.MessageBox.Show(exception.Message, "Flux Browser tab error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isCreatingTab = false;
                NewTabButton.IsEnabled = true;
                UpdateTabControls();
                UpdateBookmarksButtonAppearance();
                UpdateBoostButtonAppearance();
                UpdateZoomButtonAppearance();
                UpdateReadButtonAppearance();
            }
        }

        /// <summary>
        /// Shows only the chosen tab's web view and refreshes the address bar, tab colours, toolbar
        /// buttons, status and navigation buttons for it.
        /// </summary>
        private void SwitchToTab(BrowserTab tab)
        {
            _activeTab = tab;

            foreach (var existingTab in _tabs)
            {
                existingTab.View.Visibility = ReferenceEquals(existingTab, tab)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            // The home page leaves the address bar empty, so its internal address is not shown to
            // the user.
            if (tab.IsFluxHomePageVisible)
            {
                AddressBar.Text = string.Empty;
            }
            else if (tab.View.Source != null)
            {
                AddressBar.Text = tab.View.Source.ToString();
            }
            else
            {
                AddressBar.Text = string.Empty;
            }

            RefreshTabAppearance();
            UpdateBookmarksButtonAppearance();
            UpdateBoostButtonAppearance();
            UpdateZoomButtonAppearance();
            DisplayTabStatus(tab);
            UpdateNavigationButtons();
            UpdateTabControls();
        }

        /// <summary>
        /// Ends any drag of this tab first, then removes its visuals and list entry and disposes
        /// its web view. A tab that is not in the list is ignored.
        /// </summary>
        private void RemoveTab(BrowserTab tab)
        {
            if (ReferenceEquals(_draggingTab, tab))
            {
                EndNaturalTabDrag(cancelled: false, animateReturn: true);
            }

            var removedIndex = _tabs.IndexOf(tab);
            if (removedIndex < 0)
            {
                return;
            }

            var wasActiveTab = ReferenceEquals(tab, _activeTab);

            TabStripPanel.Children.Remove(tab.TabBorder);
            BrowserHost.Children.Remove(tab.View);
            _tabs.Remove(tab);
            tab.View.Dispose();

            // Removing a background tab leaves the active tab as it is.
            if (!wasActiveTab)
            {
                UpdateTabControls();
                return;
            }

            if (_tabs.Count == 0)
            {
                _activeTab = null;
                AddressBar.Text = string.Empty;
                StatusText.Text = "Ready";
                UpdateNavigationButtons();
                UpdateTabControls();
                UpdateBookmarksButtonAppearance();
                UpdateBoostButtonAppearance();
                UpdateZoomButtonAppearance();
                UpdateReadButtonAppearance();
                return;
            }

            // The tab that took the removed one's place becomes active, or the new last tab if the
            // removed one was last. Example: removing index 2 of 4 leaves 3 tabs and activates
            // min(2, 2) = 2, the tab that followed. Removing index 3 activates index 2, the tab
            // before it.
            var nextIndex = Math.Min(removedIndex, _tabs.Count - 1);
            SwitchToTab(_tabs[nextIndex]);
        }

        private void RefreshTabAppearance()
        {
            foreach (var tab in _tabs)
            {
                var isActive = ReferenceEquals(tab, _activeTab);
                tab.TabBorder.Background = isActive ? ActiveTabBackground : InactiveTabBackground;
                tab.TabBorder.BorderBrush = isActive ? ActiveTabBorder : InactiveTabBorder;
                tab.TitleText.Foreground = isActive ? ActiveTabForeground : InactiveTabForeground;
                tab.TitleText.FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }

        /// <summary>
        /// Handles three cases. A tab already being dragged either follows the pointer in the strip
        /// or switches to tear-off mode. A pending tab becomes a drag once the pointer passes the
        /// system drag distance. Any other move is ignored.
        /// </summary>
        private void HandleTabMouseMove(BrowserTab tab, Button tabSelectButton, System.Windows.Input.MouseEventArgs mouseArgs)
        {
            if (ReferenceEquals(_draggingTab, tab))
            {
                // The button can be released without an up event reaching this tab, for example
                // outside the window. A move with no button pressed therefore cancels the drag.
                if (mouseArgs.LeftButton != MouseButtonState.Pressed)
                {
                    EndNaturalTabDrag(cancelled: true, animateReturn: true);
                    return;
                }

                var pointerPosition = mouseArgs.GetPosition(TabStripPanel);
                if (ShouldTearOffTab(pointerPosition))
                {
                    BeginOrContinueTearOffVisual(tab);
                    ShowOrUpdateTearOffPreview(tab, mouseArgs.GetPosition(this));
                }
                else
                {
                    EndTearOffVisualAndReturnToStrip(tab);
                    UpdateNaturalTabDrag(tab, pointerPosition.X);
                }

                mouseArgs.Handled = true;
                return;
            }

            if (!ReferenceEquals(_pendingDragTab, tab) || mouseArgs.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var currentPosition = mouseArgs.GetPosition(TabStripPanel);
            var dragDelta = currentPosition - _tabDragStartPoint;
            // The drag starts only when the pointer has moved at least the system minimum distance
            // on either axis. A small wobble during a click stays a click.
            if (Math.Abs(dragDelta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(dragDelta.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            BeginNaturalTabDrag(tab, tabSelectButton);
            UpdateNaturalTabDrag(tab, currentPosition.X);
            mouseArgs.Handled = true;
        }

        /// <summary>
        /// Releasing outside the tear-off margin ends the drag without a return animation and opens
        /// the tab in a new window. Releasing inside ends the drag with cancelled set and animates
        /// the tab back.
        /// </summary>
        private void HandleTabMouseLeftButtonUp(BrowserTab tab, System.Windows.Input.MouseButtonEventArgs mouseArgs)
        {
            if (ReferenceEquals(_draggingTab, tab))
            {
                var pointerPosition = mouseArgs.GetPosition(TabStripPanel);
                if (ShouldTearOffTab(pointerPosition))
                {
                    EndNaturalTabDrag(cancelled: false, animateReturn: false);
                    TearOffTabIntoNewWindow(tab);
                }
                else
                {
                    EndNaturalTabDrag(cancelled: true, animateReturn: true);
                }

                mouseArgs.Handled = true;
                return;
            }

            if (ReferenceEquals(_pendingDragTab, tab))
            {
                _pendingDragTab = null;
            }
        }

        /// <summary>
        /// Tear-off needs at least two tabs, and a pointer more than 28 pixels above or below the
        /// strip. With a strip 36 pixels high, Y below -28 or above 64 counts.
        /// </summary>
        private bool ShouldTearOffTab(System.Windows.Point pointerPosition)
        {
            if (_tabs.Count <= 1)
            {
                return false;
            }

            return pointerPosition.Y < -28 || pointerPosition.Y > TabStripPanel.ActualHeight + 28;
        }

        /// <summary>
        /// Runs once per trip outside the strip. It stops the tab's slide animation, then shrinks
        /// the tab to zero width, margin and opacity, so its neighbours close the gap.
        /// </summary>
        private void BeginOrContinueTearOffVisual(BrowserTab tab)
        {
            if (_isDraggingOutsideTabStrip)
            {
                return;
            }

            _isDraggingOutsideTabStrip = true;

            if (_draggingTabTransform != null)
            {
                _draggingTabTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
                _draggingTabTransform.X = 0;
            }

            tab.TabBorder.Width = 0;
            tab.TabBorder.Margin = new Thickness(0);
            tab.TabBorder.Opacity = 0;
            // Forces layout now, so positions read during the rest of the drag already reflect the
            // collapsed tab.
            TabStripPanel.UpdateLayout();
        }

        /// <summary>
        /// Always closes the preview. It restores the tab's width and margin only if the tab had
        /// been collapsed, and sets opacity 0.94, not 1, because the tab is still being dragged.
        /// </summary>
        private void EndTearOffVisualAndReturnToStrip(BrowserTab tab)
        {
            HideTearOffPreview();

            if (!_isDraggingOutsideTabStrip)
            {
                return;
            }

            _isDraggingOutsideTabStrip = false;
            tab.TabBorder.Width = StandardTabWidth;
            tab.TabBorder.Margin = new Thickness(0, 0, 5, 0);
            tab.TabBorder.Opacity = 0.94;

            if (_draggingTabTransform != null)
            {
                _draggingTabTransform.X = 0;
            }

            TabStripPanel.UpdateLayout();
        }

        /// <summary>
        /// Builds a floating copy of the tab with a release hint on first use, then moves it to
        /// follow the pointer on each call. The title is copied once, when the preview is built.
        /// </summary>
        private void ShowOrUpdateTearOffPreview(BrowserTab tab, System.Windows.Point pointerPosition)
        {
            if (_tearOffPreview == null)
            {
                var previewTitle = new TextBlock
                {
                    Text = tab.TitleText.Text,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = ActiveTabForeground,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 4, 0)
                };

                var previewClose = new TextBlock
                {
                    Text = "×",
                    Foreground = ActiveTabForeground,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 15,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(4, 0, 8, 0)
                };

                var previewGrid = new Grid();
                previewGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star)
                });
                previewGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = GridLength.Auto
                });

                Grid.SetColumn(previewTitle, 0);
                Grid.SetColumn(previewClose, 1);
                previewGrid.Children.Add(previewTitle);
                previewGrid.Children.Add(previewClose);

                var previewBorder = new Border
                {
                    Height = 30,
                    Width = StandardTabWidth,
                    Background = ActiveTabBackground,
                    BorderBrush = ActiveTabBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(2),
                    Child = previewGrid
                };

                var previewHint = new TextBlock
                {
                    Text = "Release to open new window",
                    Foreground = CreateBrush(134, 244, 255),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    FontSize = 11,
                    Margin = new Thickness(10, 6, 10, 0)
                };

                var previewHintBorder = new Border
                {
                    Background = CreateBrush(8, 12, 28),
                    BorderBrush = CreateBrush(49, 92, 134),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(5, 2, 5, 3),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Child = previewHint
                };

                var previewStack = new StackPanel();
                previewStack.Children.Add(previewBorder);
                previewStack.Children.Add(previewHintBorder);

                // The popup is placed relative to this window and cannot be hit, so it never takes
                // mouse input from the tab that holds capture.
                _tearOffPreview = new Popup
                {
                    AllowsTransparency = true,
                    IsHitTestVisible = false,
                    Placement = PlacementMode.Relative,
                    PlacementTarget = this,
                    StaysOpen = true,
                    Child = previewStack,
                    IsOpen = true
                };
            }

            // The grab point is clamped to between 18 and 190 pixels inside the 220-pixel preview.
            // Example: a grab at X 5 places the popup 18 pixels left of the pointer, a grab at 200
            // uses 190, and a grab at 100 stays 100. The 15-pixel lift centres the 30-pixel-high
            // tab vertically on the pointer.
            var grabOffset = Math.Max(18, Math.Min(_dragPointerOffsetWithinTab, 190));
            _tearOffPreview.HorizontalOffset = pointerPosition.X - grabOffset;
            _tearOffPreview.VerticalOffset = pointerPosition.Y - 15;
        }

        private void HideTearOffPreview()
        {
            if (_tearOffPreview == null)
            {
                return;
            }

            // Detaching the child and clearing the field means the next tear-off builds a fresh
            // preview, showing the current title.
            _tearOffPreview.IsOpen = false;
            _tearOffPreview.Child = null;
            _tearOffPreview = null;
        }

        /// <summary>
        /// The new window opens on the tab's current page when that page passes
        /// IsAllowedWebAddress. Otherwise it opens on the home page.
        /// </summary>
        private void TearOffTabIntoNewWindow(BrowserTab tab)
        {
            if (_tabs.Count <= 1)
            {
                RestoreTabAfterCancelledTearOff(tab);
                return;
            }

            var addressToOpen = FluxHomeUrl;
            if (!tab.IsFluxHomePageVisible && tab.View.Source != null && IsAllowedWebAddress(tab.View.Source.ToString()))
            {
                addressToOpen = tab.View.Source.ToString();
            }

            try
            {
                // The new window shares this window's engine and blocker state. It opens 42 pixels
                // down and right, at the same size, but no smaller than the minimum size.
                var newWindow = new MainWindow(addressToOpen, _webViewEnvironment, _isUBlockLiteActive)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = Left + 42,
                    Top = Top + 42,
                    Width = Math.Max(MinWidth, ActualWidth),
                    Height = Math.Max(MinHeight, ActualHeight)
                };

                // The new window is shown before the tab is removed. If creating or showing it
                // throws, the tab is restored here and no tab is lost.
                newWindow.Show();
                RemoveTab(tab);
            }
            catch (Exception exception)
            {
                RestoreTabAfterCancelledTearOff(tab);
                System.Windows.MessageBox.Show(exception.Message, "Flux Browser window error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
