/*
 * Handles tab dragging with live reordering and animations, per-tab WebView2 setup, downloads sent
 * straight to the user's Downloads folder, and the bookmarks and settings popups. Drag state lives
 * in shared fields. BeginNaturalTabDrag fills them, UpdateNaturalTabDrag reads them on each
 * pointer move, and EndNaturalTabDrag clears them, so the three calls belong in that order. The
 * Configure and SetUp methods each return at once while the tab's CoreWebView2 is null, so they
 * only act after the control is initialised. Download progress and state events are posted through
 * Dispatcher.BeginInvoke before they touch the tab status or the Downloads button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;

namespace ZenteDor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Disallowed addresses are dropped silently. The new window shares this window's WebView2
        /// environment and current uBlock flag. It opens 42 pixels right of and below this window,
        /// with this window's actual size but never less than the minimum size. Any exception from
        /// construction or Show is reported in a message box instead of propagating.
        /// </summary>
        private void OpenLinkInNewFluxWindow(string linkAddress)
        {
            if (!IsAllowedWebAddress(linkAddress))
            {
                return;
            }

            try
            {
                MainWindow newWindow = new MainWindow(linkAddress, _webViewEnvironment, _isUBlockLiteActive)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = Left + 42,
                    Top = Top + 42,
                    Width = Math.Max(MinWidth, ActualWidth),
                    Height = Math.Max(MinHeight, ActualHeight)
                };

                newWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Flux Browser window error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Puts the border back to the standard width, a right margin of 5, full opacity and no
        /// translation. The forced layout pass lets RefreshTabAppearance work from the restored
        /// sizes instead of stale ones.
        /// </summary>
        private void RestoreTabAfterCancelledTearOff(BrowserTab tab)
        {
            tab.TabBorder.Width = StandardTabWidth;
            tab.TabBorder.Margin = new Thickness(0, 0, 5, 0);
            tab.TabBorder.Opacity = 1;
            tab.TabBorder.RenderTransform = Transform.Identity;
            TabStripPanel.UpdateLayout();
            RefreshTabAppearance();
        }

        /// <summary>
        /// Selects the tab and gives its border a fresh TranslateTransform, which
        /// UpdateNaturalTabDrag then moves. Z-index 1000 draws it above the neighbours it passes
        /// over. SubTree capture keeps mouse events going to the button and its children after the
        /// pointer leaves them, until EndNaturalTabDrag releases it.
        /// </summary>
        private void BeginNaturalTabDrag(BrowserTab tab, Button tabSelectButton)
        {
            _pendingDragTab = null;
            _draggingTab = tab;
            _dragCaptureButton = tabSelectButton;
            _isDraggingOutsideTabStrip = false;

            SwitchToTab(tab);

            _draggingTabTransform = new TranslateTransform();
            tab.TabBorder.RenderTransform = _draggingTabTransform;
            Panel.SetZIndex(tab.TabBorder, 1000);
            tab.TabBorder.Opacity = 0.94;

            Mouse.Capture(tabSelectButton, CaptureMode.SubTree);
        }

        /// <summary>
        /// Calls for any tab other than the dragged one are ignored, and so are all calls once the
        /// drag has left the strip.
        /// </summary>
        private void UpdateNaturalTabDrag(BrowserTab tab, double pointerX)
        {
            if (_draggingTab != tab || _draggingTabTransform == null || _isDraggingOutsideTabStrip)
            {
                return;
            }

            // The offset is measured from the tab's layout slot, not from its current visual
            // position, so the tab stays under the pointer. For example, slot left 100, pointer
            // 180 and grab offset 30 give a desired left of 150, so X becomes 50.
            double originalLeft = GetTabLayoutLeft(tab);
            double desiredVisualLeft = pointerX - _dragPointerOffsetWithinTab;
            _draggingTabTransform.X = desiredVisualLeft - originalLeft;

            bool movedInsideTabStrip;

            // Each pass compares the dragged tab's centre with one neighbour's layout centre and
            // swaps the two once it is crossed. The loop repeats, so a fast sweep over several
            // tabs swaps once per tab until no neighbour is crossed.
            do
            {
                movedInsideTabStrip = false;

                int currentIndex = _tabs.IndexOf(tab);
                // desiredVisualLeft stays fixed across passes, while MoveDraggedTabToIndex
                // re-derives the transform for each new slot.
                double draggedCenterX = desiredVisualLeft + (tab.TabBorder.ActualWidth / 2d);

                if (currentIndex > 0)
                {
                    BrowserTab leftNeighbourTab = _tabs[currentIndex - 1];
                    double leftNeighbourCenterX = GetTabLayoutLeft(leftNeighbourTab) + (leftNeighbourTab.TabBorder.ActualWidth / 2d);

                    if (draggedCenterX < leftNeighbourCenterX)
                    {
                        MoveDraggedTabToIndex(tab, currentIndex - 1, desiredVisualLeft);
                        movedInsideTabStrip = true;
                        // In a do-while loop, continue jumps to the condition, which is now true.
                        // The next pass therefore starts from the new index before any right-hand
                        // check is made.
                        continue;
                    }
                }

                if (currentIndex < _tabs.Count - 1)
                {
                    BrowserTab rightNeighbourTab = _tabs[currentIndex + 1];
                    double rightNeighbourCenterX = GetTabLayoutLeft(rightNeighbourTab) + (rightNeighbourTab.TabBorder.ActualWidth / 2d);

                    if (draggedCenterX > rightNeighbourCenterX)
                    {
                        MoveDraggedTabToIndex(tab, currentIndex + 1, desiredVisualLeft);
                        movedInsideTabStrip = true;
                    }
                }
            }
            while (movedInsideTabStrip);
        }

        /// <summary>
        /// Both flags default to true. The fields are copied to locals and cleared before any early
        /// return, so the drag state is always reset. A second call sees null fields and returns
        /// without doing anything.
        /// </summary>
        private void EndNaturalTabDrag(bool animateReturn = true, bool cancelled = true)
        {
            BrowserTab draggedTab = _draggingTab;
            Button captureButton = _dragCaptureButton;
            TranslateTransform draggedTransform = _draggingTabTransform;
            bool wasDraggingOutsideTabStrip = _isDraggingOutsideTabStrip;

            HideTearOffPreview();

            _pendingDragTab = null;
            _draggingTab = null;
            _dragCaptureButton = null;
            _draggingTabTransform = null;
            _isDraggingOutsideTabStrip = false;

            // Capture is released only if this button still holds it, so capture held by another
            // element is left alone.
            if (captureButton != null && Mouse.Captured == captureButton)
            {
                captureButton.ReleaseMouseCapture();
            }

            if (draggedTab == null || draggedTransform == null)
            {
                return;
            }

            // A cancelled drag that ended outside the strip gets its standard width and margin
            // back before the return animation. The layout pass makes the transform settle toward
            // the restored slot. Opacity stays at 0.94 until the settle animation completes.
            if (cancelled && wasDraggingOutsideTabStrip)
            {
                draggedTab.TabBorder.Width = StandardTabWidth;
                draggedTab.TabBorder.Margin = new Thickness(0, 0, 5, 0);
                draggedTab.TabBorder.Opacity = 0.94;
                TabStripPanel.UpdateLayout();
            }

            // Without animation the translation is dropped at once. Opacity and z-index are
            // restored only when the drag was cancelled.
            if (!animateReturn)
            {
                draggedTab.TabBorder.RenderTransform = Transform.Identity;

                if (cancelled)
                {
                    draggedTab.TabBorder.Opacity = 1;
                    Panel.SetZIndex(draggedTab.TabBorder, 0);
                }

                return;
            }

            // X is animated from wherever the tab was to 0 over 145 ms, easing out. When it
            // completes, the transform is replaced and opacity and z-index return to normal.
            DoubleAnimation settleAnimation = new DoubleAnimation
            {
                From = draggedTransform.X,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(145),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            settleAnimation.Completed += (animationSender, animationArgs) =>
            {
                draggedTab.TabBorder.RenderTransform = Transform.Identity;
                draggedTab.TabBorder.Opacity = 1;
                Panel.SetZIndex(draggedTab.TabBorder, 0);
            };

            draggedTransform.BeginAnimation(TranslateTransform.XProperty, settleAnimation);
        }

        /// <summary>
        /// This is the border's top-left corner in tab-strip coordinates, and it includes any
        /// render transform applied at the time.
        /// </summary>
        private double GetTabVisualLeft(BrowserTab tab)
        {
            return tab.TabBorder.TranslatePoint(new Point(0, 0), TabStripPanel).X;
        }

        /// <summary>
        /// Only a TranslateTransform's X is taken away; any other transform type is left in the
        /// result. For example, a visual left of 150 with X of 50 gives a layout left of 100.
        /// </summary>
        private double GetTabLayoutLeft(BrowserTab tab)
        {
            double visualLeft = GetTabVisualLeft(tab);

            if (tab.TabBorder.RenderTransform is TranslateTransform transform)
            {
                visualLeft -= transform.X;
            }

            return visualLeft;
        }

        /// <summary>
        /// Keeps _tabs and the strip's children at the same index for the dragged tab, and slides
        /// every other tab from its old spot into its new slot. The method returns early if the tab
        /// is not in the list or is already at the target.
        /// </summary>
        private void MoveDraggedTabToIndex(BrowserTab draggedTab, int targetIndex, double desiredDraggedVisualLeft)
        {
            int oldIndex = _tabs.IndexOf(draggedTab);

            if (oldIndex < 0 || oldIndex == targetIndex)
            {
                return;
            }

            // Visual positions are recorded before the move. Each other tab's transform is then
            // reset, which cuts short any slide in progress so the new layout is measured without
            // it.
            Dictionary<BrowserTab, double> oldVisualLeftByTab = new Dictionary<BrowserTab, double>();

            foreach (BrowserTab currentTab in _tabs)
            {
                if (currentTab != draggedTab)
                {
                    oldVisualLeftByTab[currentTab] = GetTabVisualLeft(currentTab);
                    currentTab.TabBorder.RenderTransform = Transform.Identity;
                }
            }

            _tabs.RemoveAt(oldIndex);

            // After the removal the list is one shorter, so the target is clamped to 0..Count,
            // where Count means insertion at the end.
            int clampedTargetIndex = Math.Max(0, Math.Min(targetIndex, _tabs.Count));
            _tabs.Insert(clampedTargetIndex, draggedTab);

            // The same clamped index is used for both collections, so this relies on the strip's
            // children lining up one-to-one with _tabs.
            TabStripPanel.Children.Remove(draggedTab.TabBorder);
            TabStripPanel.Children.Insert(clampedTargetIndex, draggedTab.TabBorder);
            // The forced layout pass lets the GetTabLayoutLeft calls below read the new slots.
            TabStripPanel.UpdateLayout();

            // The dragged tab's slot has just changed, so X is re-derived from the new slot to
            // keep the tab at the same visual spot under the pointer.
            if (_draggingTabTransform != null)
            {
                double draggedLayoutLeft = GetTabLayoutLeft(draggedTab);
                _draggingTabTransform.X = desiredDraggedVisualLeft - draggedLayoutLeft;
            }

            foreach (KeyValuePair<BrowserTab, double> oldVisualLeft in oldVisualLeftByTab)
            {
                BrowserTab currentTab = oldVisualLeft.Key;
                double newLayoutLeft = GetTabLayoutLeft(currentTab);
                double slideOffset = oldVisualLeft.Value - newLayoutLeft;

                // Moves of half a pixel or less are skipped. For example, an old visual left of
                // 200 and a new slot at 300 give an offset of -100, which is drawn at the old spot
                // and animated to 0.
                if (Math.Abs(slideOffset) > 0.5)
                {
                    AnimateTabSlide(currentTab, slideOffset);
                }
            }

            RefreshTabAppearance();
        }

        /// <summary>
        /// Each slide gets its own transform. On completion the transform is reset only if it is
        /// still the one this slide set, so a newer slide or a drag transform is not wiped out.
        /// </summary>
        private void AnimateTabSlide(BrowserTab tab, double startingOffset)
        {
            TranslateTransform slideTransform = new TranslateTransform(startingOffset, 0);
            tab.TabBorder.RenderTransform = slideTransform;

            DoubleAnimation slideAnimation = new DoubleAnimation
            {
                From = startingOffset,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(155),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            slideAnimation.Completed += (animationSender, animationArgs) =>
            {
                if (tab.TabBorder.RenderTransform == slideTransform)
                {
                    tab.TabBorder.RenderTransform = Transform.Identity;
                }
            };

            slideTransform.BeginAnimation(TranslateTransform.XProperty, slideAnimation);
        }

        /// <summary>
        /// With only one tab left, its close button is disabled and dimmed to 0.4, so the last tab
        /// cannot be closed from it.
        /// </summary>
        private void UpdateTabControls()
        {
            bool closeButtonsEnabled = _tabs.Count > 1;

            foreach (BrowserTab tab in _tabs)
            {
                tab.CloseButton.IsEnabled = closeButtonsEnabled;
                tab.CloseButton.Opacity = closeButtonsEnabled ? 1.0 : 0.4;
            }
        }

        /// <summary>
        /// index.html is rewritten from BuildFluxHomePageHtml on every call, into a FluxHome folder
        /// under local application data. FluxHomeHost is then mapped to that folder for this tab.
        /// CreateDirectory does nothing when the folder already exists.
        /// </summary>
        private void ConfigureFluxHomePageMapping(BrowserTab tab)
        {
            if (tab.View.CoreWebView2 == null)
            {
                return;
            }

            string homeFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppDataFolderName,
                "FluxHome");

            Directory.CreateDirectory(homeFolder);

            File.WriteAllText(Path.Combine(homeFolder, "index.html"), BuildFluxHomePageHtml());

            tab.View.CoreWebView2.SetVirtualHostNameToFolderMapping(
                FluxHomeHost,
                homeFolder,
                CoreWebView2HostResourceAccessKind.Allow);
        }

        /// <summary>
        /// Every path sets _isUBlockLiteActive and refreshes the visible status, including a
        /// missing CoreWebView2 and a missing extension folder.
        /// </summary>
        private async Task LoadUBlockOriginLiteAsync(Microsoft.Web.WebView2.Wpf.WebView2 view)
        {
            if (view.CoreWebView2 == null)
            {
                _isUBlockLiteActive = false;
                RefreshVisibleStatus();
                return;
            }

            string extensionFolder = FindUBlockOriginLiteFolder();

            if (extensionFolder == null)
            {
                _isUBlockLiteActive = false;
                RefreshVisibleStatus();
                return;
            }

            try
            {
                await view.CoreWebView2.Profile.AddBrowserExtensionAsync(extensionFolder);
                _isUBlockLiteActive = true;
                RefreshVisibleStatus();
            }
            catch (Exception ex)
            {
                // An add that fails because the extension is already loaded still counts as
                // active. That case is recognised only from the lowercase message text containing
                // "already", "exists" or "duplicate"; any other failure marks the blocker
                // inactive.
                string errorText = ex.Message.ToLowerInvariant();

                if (errorText.Contains("already") || errorText.Contains("exists") || errorText.Contains("duplicate"))
                {
                    _isUBlockLiteActive = true;
                }
                else
                {
                    _isUBlockLiteActive = false;
                }

                RefreshVisibleStatus();
            }
        }

        /// <summary>
        /// The search walks upward from the executable's directory first, then upward from the
        /// current directory, then checks one fixed absolute folder. It returns null when none of
        /// these holds a manifest.json.
        /// </summary>
        private string FindUBlockOriginLiteFolder()
        {
            string extensionFolderNearExe = FindUBlockOriginLiteFolderFromStartPath(AppContext.BaseDirectory);

            if (extensionFolderNearExe != null)
            {
                return extensionFolderNearExe;
            }

            string extensionFolderFromCurrentDirectory = FindUBlockOriginLiteFolderFromStartPath(Environment.CurrentDirectory);

            if (extensionFolderFromCurrentDirectory != null)
            {
                return extensionFolderFromCurrentDirectory;
            }

            string sourceRepositoryFolder = @"C:\Users\devuser\source\repos\ZenteDor\Extensions\uBlockOriginLite";

            if (File.Exists(Path.Combine(sourceRepositoryFolder, "manifest.json")))
            {
                return sourceRepositoryFolder;
            }

            return null;
        }

        private string FindUBlockOriginLiteFolderFromStartPath(string startPath)
        {
            DirectoryInfo folder = new DirectoryInfo(startPath);

            for (int i = 0; i < 12; i++)
            {
                if (folder == null)
                {
                    break;
                }

                string candidateFolder = Path.Combine(folder.FullName, "Extensions", "uBlockOriginLite");

                if (File.Exists(Path.Combine(candidateFolder, "manifest.json")))
                {
                    return candidateFolder;
                }

                folder = folder.Parent;
            }

            return null;
        }

        /// <summary>
        /// Dev tools, general autofill, the status bar and web messaging are turned off, while
        /// scripts, zoom, accelerator keys and password autosave stay on. The two custom menu items
        /// are created once per call and reused for every menu this tab raises.
        /// </summary>
        private void ConfigureSecurityDefaults(BrowserTab tab)
        {
            if (tab.View.CoreWebView2 == null)
            {
                return;
            }

            CoreWebView2Settings settings = tab.View.CoreWebView2.Settings;

            settings.AreDevToolsEnabled = false;
            settings.AreDefaultContextMenusEnabled = true;
            settings.AreBrowserAcceleratorKeysEnabled = true;
            settings.IsPasswordAutosaveEnabled = true;
            settings.IsGeneralAutofillEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = true;
            settings.IsScriptEnabled = true;
            settings.IsWebMessageEnabled = false;

            CoreWebView2ContextMenuItem openLinkInNewTabItem = tab.View.CoreWebView2.Environment.CreateContextMenuItem(
                "Open link in new tab",
                null,
                CoreWebView2ContextMenuItemKind.Command);

            // The link is read when the item is chosen, from the address ContextMenuRequested
            // stored, and the work is posted to the dispatcher. This path re-checks the address
            // before opening a tab; the window path relies on the check inside
            // OpenLinkInNewFluxWindow.
            openLinkInNewTabItem.CustomItemSelected += (itemSender, itemArgs) =>
            {
                string linkAddress = tab.ContextMenuLinkAddress;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (IsAllowedWebAddress(linkAddress))
                    {
                        _ = OpenNewTabAsync(linkAddress);
                    }
                }));
            };

            CoreWebView2ContextMenuItem openLinkInNewWindowItem = tab.View.CoreWebView2.Environment.CreateContextMenuItem(
                "Open link in new Flux window",
                null,
                CoreWebView2ContextMenuItemKind.Command);

            openLinkInNewWindowItem.CustomItemSelected += (itemSender, itemArgs) =>
            {
                string linkAddress = tab.ContextMenuLinkAddress;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    OpenLinkInNewFluxWindow(linkAddress);
                }));
            };

            // Every default item is removed, so the menu only ever holds the two link commands.
            // When there is no allowed link, Handled is set so WebView2 shows no menu of its own.
            tab.View.CoreWebView2.ContextMenuRequested += (contextSender, contextArgs) =>
            {
                // Cleared first, so a link stored by an earlier menu cannot be acted on from a
                // menu shown over a non-link.
                tab.ContextMenuLinkAddress = string.Empty;

                for (int i = contextArgs.MenuItems.Count - 1; i >= 0; i--)
                {
                    contextArgs.MenuItems.RemoveAt(i);
                }

                string linkAddress = contextArgs.ContextMenuTarget.LinkUri;

                if (string.IsNullOrWhiteSpace(linkAddress) || !IsAllowedWebAddress(linkAddress))
                {
                    contextArgs.Handled = true;
                    return;
                }

                tab.ContextMenuLinkAddress = linkAddress;
                contextArgs.MenuItems.Insert(0, openLinkInNewTabItem);
                contextArgs.MenuItems.Insert(1, openLinkInNewWindowItem);
            };

            tab.View.CoreWebView2.PermissionRequested += (permissionSender, permissionArgs) =>
            {
                bool isMediaPermissionRequest =
                    permissionArgs.PermissionKind == CoreWebView2PermissionKind.Microphone ||
                    permissionArgs.PermissionKind == CoreWebView2PermissionKind.Camera;

                bool isTrustedMediaOrigin = false;

                // An address that does not parse as absolute leaves the origin untrusted, so the
                // request is denied.
                if (isMediaPermissionRequest && Uri.TryCreate(permissionArgs.Uri, UriKind.Absolute, out Uri requestUri))
                {
                    bool isFluxIsolationOrigin =
                        requestUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                        requestUri.Host.Equals("session.isolation.example", StringComparison.OrdinalIgnoreCase);

                    bool isLocalDevelopmentOrigin =
                        (requestUri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                         requestUri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)) &&
                        (requestUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                         requestUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));

                    isTrustedMediaOrigin = isFluxIsolationOrigin || isLocalDevelopmentOrigin;
                }

                if (isMediaPermissionRequest && isTrustedMediaOrigin)
                {
                    permissionArgs.State = CoreWebView2PermissionState.Allow;
                    permissionArgs.Handled = true;
                    SetTabStatus(tab, $"Allowed media permission for trusted origin: {permissionArgs.PermissionKind}");
                    return;
                }

                permissionArgs.State = CoreWebView2PermissionState.Deny;
                permissionArgs.Handled = true;

                if (isMediaPermissionRequest)
                {
                    SetTabStatus(tab, $"Blocked media permission for untrusted origin: {permissionArgs.PermissionKind}");
                }
                else
                {
                    SetTabStatus(tab, $"Blocked permission request: {permissionArgs.PermissionKind}");
                }
            };

            tab.View.CoreWebView2.DownloadStarting += (downloadSender, downloadArgs) =>
            {
                HandleDownloadStarting(tab, downloadArgs);
            };

            // Handled is set first so WebView2 never opens its own popup window. An allowed
            // address becomes a new tab in this window instead.
            tab.View.CoreWebView2.NewWindowRequested += async (windowSender, windowArgs) =>
            {
                windowArgs.Handled = true;

                if (!string.IsNullOrWhiteSpace(windowArgs.Uri) && IsAllowedWebAddress(windowArgs.Uri))
                {
                    await OpenNewTabAsync(windowArgs.Uri);
                }
                else
                {
                    SetTabStatus(tab, "Blocked unsafe new window");
                }
            };
        }

        /// <summary>
        /// The "*" filter for all contexts routes every request of every kind through
        /// WebResourceRequested. A blocked request gets a 403 "Blocked" response with no content
        /// and increments the tab's counter. The status text is redrawn only when the tab is the
        /// active one.
        /// </summary>
        private void ConfigureRequestBlocking(BrowserTab tab)
        {
            if (tab.View.CoreWebView2 == null)
            {
                return;
            }

            tab.View.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);

            tab.View.CoreWebView2.WebResourceRequested += (requestSender, requestArgs) =>
            {
                if (!IsBlockedRequest(requestArgs.Request.Uri))
                {
                    return;
                }

                requestArgs.Response = tab.View.CoreWebView2.Environment.CreateWebResourceResponse(null, 403, "Blocked", string.Empty);
                tab.BlockedRequestCount++;

                if (tab == _activeTab)
                {
                    DisplayTabStatus(tab);
                }
            };
        }

        /// <summary>
        /// A host matches a blocked domain itself or any of its subdomains, so ads.g.doubleclick.net
        /// is blocked but notdoubleclick.net is not. Letter case is ignored throughout.
        /// </summary>
        private bool IsBlockedRequest(string address)
        {
            // An unparsable address gives an empty host, so only the substring list can still
            // match it.
            string host = Uri.TryCreate(address, UriKind.Absolute, out Uri uri) ? uri.Host : string.Empty;

            return _blockedDomains.Any(domain =>
                       host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
                       host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)) ||
                   _blockedUrlContains.Any(part => address.Contains(part, StringComparison.OrdinalIgnoreCase));
        }

        private void SetUpBrowserEvents(BrowserTab tab)
        {
            if (tab.View.CoreWebView2 == null)
            {
                return;
            }

            CoreWebView2 core = tab.View.CoreWebView2;

            // The status is set to "Loading..." for every tab, not only the active one;
            // NavigationCompleted replaces it later.
            core.NavigationStarting += (navigationSender, navigationArgs) =>
            {
                SetTabStatus(tab, "Loading...");
            };

            core.SourceChanged += (sourceSender, sourceArgs) =>
            {
                // The flag follows the source, so a link off the home page, Back to it, or a home
                // bookmark all leave it right.
                tab.IsFluxHomePageVisible = IsFluxHomeAddress(core.Source);

                // The address bar and navigation buttons belong to the active tab only, so
                // background tabs update just their titles. The home page shows an empty address
                // bar.
                if (tab == _activeTab)
                {
                    AddressBar.Text = tab.IsFluxHomePageVisible ? string.Empty : core.Source;
                    UpdateBookmarksButtonAppearance();
                    UpdateNavigationButtons();
                }

                UpdateTabTitle(tab);

                // A video site that moves to the next video within the same document raises no
                // NavigationCompleted, so the video defaults are applied here instead.
                if (!sourceArgs.IsNewDocument)
                {
                    _ = ApplyYouTubeDefaultsAsync(tab);
                }
            };

            core.DocumentTitleChanged += (titleSender, titleArgs) =>
            {
                UpdateTabTitle(tab);
            };

            core.HistoryChanged += (historySender, historyArgs) =>
            {
                if (tab == _activeTab)
                {
                    UpdateNavigationButtons();
                }
            };

            // Full-screen state is held in one window-wide field, set from whichever tab raised
            // the change.
            core.ContainsFullScreenElementChanged += (fullScreenSender, fullScreenArgs) =>
            {
                _isWebContentFullScreenActive = core.ContainsFullScreenElement;
                ApplyFullScreenLayout();
            };

            core.NavigationCompleted += (completedSender, completedArgs) =>
            {
                UpdateTabTitle(tab);

                // A cancelled navigation was replaced by a newer one or by a download, whose own
                // status is left in place.
                if (completedArgs.IsSuccess)
                {
                    SetTabStatus(tab, "Ready");
                }
                else if (completedArgs.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    SetTabStatus(tab, "Page could not be loaded: " + completedArgs.WebErrorStatus);
                }

                // Runs after every completion, failed ones included; ApplyYouTubeDefaultsAsync
                // does the filtering itself.
                _ = ApplyYouTubeDefaultsAsync(tab);

                // The Boost button still shows the tab's level, but the new page starts with no
                // boost, so the level is applied again.
                if (tab.VolumeBoostLevel > 1)
                {
                    _ = ApplyVolumeBoostAsync(tab);
                }
            };
        }

        /// <summary>
        /// Runs the video defaults once for each video address the tab shows.
        /// </summary>
        private async Task ApplyYouTubeDefaultsAsync(BrowserTab tab)
        {
            // Any exception is swallowed here, including one from reading Source while
            // CoreWebView2 is null.
            try
            {
                string address = tab.View.CoreWebView2.Source;

                // Only absolute addresses on youtube.com or a subdomain with the path exactly
                // /watch qualify. The full address, query included, is compared with the last one
                // handled. For example, ?v=a and then ?v=b both run, but a repeated event for ?v=b
                // is skipped.
                if (!Uri.TryCreate(address, UriKind.Absolute, out Uri uri) ||
                    !(uri.Host.Equals("youtube.com", StringComparison.OrdinalIgnoreCase) ||
                      uri.Host.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase)) ||
                    uri.AbsolutePath != "/watch" ||
                    address == tab.YouTubeDefaultsAddress)
                {
                    return;
                }

                // The address is recorded before the await, so an event during the script run is
                // skipped. It stays recorded even if the script then fails.
                tab.YouTubeDefaultsAddress = address;
                await tab.View.CoreWebView2.ExecuteScriptAsync(BuildYouTubeDefaultsScript());
            }
            catch
            {
                // The defaults are a convenience; a page that rejects the script keeps its own.
            }
        }

        /// <summary>
        /// Any exception during setup cancels the download, sets a failure status and shows a
        /// warning box.
        /// </summary>
        private void HandleDownloadStarting(BrowserTab tab, CoreWebView2DownloadStartingEventArgs downloadArgs)
        {
            try
            {
                string downloadsFolder = GetWindowsDownloadsFolder();
                // Only the file-name part of WebView2's proposed path is kept, with FluxDownload
                // as the fallback when it is blank.
                string originalFileName = Path.GetFileName(downloadArgs.ResultFilePath);

                if (string.IsNullOrWhiteSpace(originalFileName))
                {
                    originalFileName = "FluxDownload";
                }

                originalFileName = MakeSafeDownloadFileName(originalFileName);

                // The destination is chosen once, when the download starts, so name collisions are
                // checked only against files that exist at this moment.
                string safeDestination = GetUniqueDownloadPath(downloadsFolder, originalFileName);

                // This is our native Flux replacement for Edge's blue Save page box.
                // We keep the proper Windows download behaviour, but send the file straight to Downloads.
                downloadArgs.ResultFilePath = safeDestination;
                downloadArgs.Handled = true;

                CoreWebView2DownloadOperation download = downloadArgs.DownloadOperation;
                string finalFileName = Path.GetFileName(safeDestination);

                // Resetting the button clears a done mark left by an earlier download when a new
                // one begins.
                ResetDownloadsButtonAppearance();
                SetTabStatus(tab, "Downloading " + finalFileName);

                // Both handlers post their work to the dispatcher and share this tab, operation
                // and final name; UpdateDownloadState falls back to progress for other states.
                download.BytesReceivedChanged += (operationSender, operationArgs) =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        UpdateDownloadProgress(tab, download, finalFileName);
                    }));
                };

                download.StateChanged += (operationSender, operationArgs) =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        UpdateDownloadState(tab, download, finalFileName);
                    }));
                };
            }
            catch (Exception ex)
            {
                downloadArgs.Cancel = true;
                SetTabStatus(tab, "Download failed to start");

                MessageBox.Show(
                    ex.Message,
                    "Flux Browser download error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The folder is created if it is missing, so callers can write to it or open it without
        /// checking.
        /// </summary>
        private string GetWindowsDownloadsFolder()
        {
            string downloadsFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");

            Directory.CreateDirectory(downloadsFolder);

            return downloadsFolder;
        }

        /// <summary>
        /// Each character Windows rejects in file names becomes an underscore, so a:b?.txt becomes
        /// a_b_.txt. A name left blank falls back to FluxDownload.
        /// </summary>
        private string MakeSafeDownloadFileName(string fileName)
        {
            foreach (char invalidCharacter in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(invalidCharacter, '_');
            }

            if (string.IsNullOrWhiteSpace(fileName))
            {
                return "FluxDownload";
            }

            return fileName;
        }

        /// <summary>
        /// When report.pdf exists, report (1).pdf, report (2).pdf and so on are tried up to 9999.
        /// After that a timestamp suffix in yyyyMMdd-HHmmss form is used without checking.
        /// </summary>
        private string GetUniqueDownloadPath(string downloadsFolder, string fileName)
        {
            string baseName = Path.GetFileNameWithoutExtension(fileName);
            string extension = Path.GetExtension(fileName);

            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = "FluxDownload";
            }

            string candidatePath = Path.Combine(downloadsFolder, baseName + extension);

            if (!File.Exists(candidatePath))
            {
                return candidatePath;
            }

            for (int i = 1; i < 10000; i++)
            {
                candidatePath = Path.Combine(downloadsFolder, $"{baseName} ({i}){extension}");

                if (!File.Exists(candidatePath))
                {
                    return candidatePath;
                }
            }

            return Path.Combine(
                downloadsFolder,
                $"{baseName}-{DateTime.Now:yyyyMMdd-HHmmss}{extension}");
        }

        /// <summary>
        /// A non-positive byte count is treated as 0. A Completed state, or received bytes reaching
        /// a known non-zero total, is reported as complete. The percentage is capped at 99, so 100
        /// is never shown as progress; 512 of 1024 bytes shows 50%. With no known total, the
        /// received size is shown through FormatBytes.
        /// </summary>
        private void UpdateDownloadProgress(BrowserTab tab, CoreWebView2DownloadOperation operation, string fileName)
        {
            ulong? totalBytes = operation.TotalBytesToReceive;
            long receivedBytesSigned = operation.BytesReceived;
            ulong receivedBytes = receivedBytesSigned <= 0 ? 0 : Convert.ToUInt64(receivedBytesSigned);

            if (operation.State == CoreWebView2DownloadState.Completed || (totalBytes.HasValue && totalBytes.Value > 0 && receivedBytes >= totalBytes.Value))
            {
                SetDownloadCompleteStatus(tab, fileName);
                return;
            }

            if (operation.State == CoreWebView2DownloadState.Interrupted)
            {
                SetTabStatus(tab, "Download interrupted: " + fileName);
                return;
            }

            if (operation.State != CoreWebView2DownloadState.InProgress)
            {
                return;
            }

            if (totalBytes.HasValue && totalBytes.Value > 0)
            {
                double percent = (receivedBytes * 100d) / totalBytes.Value;
                percent = Math.Max(0, Math.Min(99, percent));
                SetTabStatus(tab, $"Downloading {fileName} - {percent:0}%");
            }
            else
            {
                SetTabStatus(tab, "Downloading " + fileName + " - " + FormatBytes(receivedBytes));
            }
        }

        /// <summary>
        /// Completed and Interrupted are reported directly here. Any other state goes through the
        /// progress path, which ignores states other than InProgress.
        /// </summary>
        private void UpdateDownloadState(BrowserTab tab, CoreWebView2DownloadOperation operation, string fileName)
        {
            if (operation.State == CoreWebView2DownloadState.Completed)
            {
                SetDownloadCompleteStatus(tab, fileName);
            }
            else if (operation.State == CoreWebView2DownloadState.Interrupted)
            {
                SetTabStatus(tab, "Download interrupted: " + fileName);
            }
            else
            {
                UpdateDownloadProgress(tab, operation, fileName);
            }
        }

        private void SetDownloadCompleteStatus(BrowserTab tab, string fileName)
        {
            MarkDownloadComplete(fileName);
            SetTabStatus(tab, "Download complete: " + fileName);
        }

        /// <summary>
        /// The flag tells DownloadsButton_Click to clear the mark. The button widens from 46 to 78
        /// so the "Done" text fits.
        /// </summary>
        private void MarkDownloadComplete(string fileName)
        {
            _hasCompletedDownloadWaiting = true;

            DownloadsButton.Content = "✓ Done";
            DownloadsButton.Width = 78;
            DownloadsButton.MinWidth = 78;
            DownloadsButton.Padding = new Thickness(10, 0, 10, 0);
            DownloadsButton.FontSize = 14;
            DownloadsButton.Background = CreateBrush(21, 80, 57);
            DownloadsButton.BorderBrush = CreateBrush(98, 245, 180);
            DownloadsButton.Foreground = CreateBrush(234, 255, 247);
            DownloadsButton.ToolTip = "Download complete: " + fileName + " - click to open Downloads";
        }

        private void ResetDownloadsButtonAppearance()
        {
            _hasCompletedDownloadWaiting = false;

            DownloadsButton.Content = "⬇";
            DownloadsButton.Width = 46;
            DownloadsButton.MinWidth = 46;
            DownloadsButton.Padding = new Thickness(0);
            DownloadsButton.FontSize = 18;
            DownloadsButton.Background = CreateBrush(17, 23, 42);
            DownloadsButton.BorderBrush = CreateBrush(49, 92, 134);
            DownloadsButton.Foreground = CreateBrush(234, 248, 255);
            DownloadsButton.ToolTip = "Open Downloads folder";
        }

        /// <summary>
        /// Only a status that begins with the completion wording, or with "Downloaded ", is
        /// replaced with Ready. Any other status is left alone.
        /// </summary>
        private void ClearDownloadCompleteStatusIfNeeded()
        {
            if (_activeTab == null)
            {
                return;
            }

            if (_activeTab.PageStatus.StartsWith("Download complete:", StringComparison.OrdinalIgnoreCase) ||
                _activeTab.PageStatus.StartsWith("Downloaded ", StringComparison.OrdinalIgnoreCase))
            {
                SetTabStatus(_activeTab, "Ready");
            }
        }

        private void DownloadsButton_Click(object sender, RoutedEventArgs e)
        {
            // Opening the folder is how the user sees the finished download, so the mark is
            // cleared first.
            if (_hasCompletedDownloadWaiting)
            {
                ClearDownloadCompleteStatusIfNeeded();
                ResetDownloadsButtonAppearance();
            }

            // Shell execution of a folder path opens it with the system's default handler for
            // folders.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = GetWindowsDownloadsFolder(),
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Flux Browser downloads error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Each step divides by 1024 and keeps one decimal place. For example, 1536 bytes shows as
        /// 1.5 KB, and anything of 1024 MB or more stays in GB.
        /// </summary>
        private string FormatBytes(ulong byteCount)
        {
            if (byteCount < 1024)
            {
                return $"{byteCount} B";
            }

            double kilobytes = byteCount / 1024d;

            if (kilobytes < 1024)
            {
                return $"{kilobytes:0.0} KB";
            }

            double megabytes = kilobytes / 1024d;

            if (megabytes < 1024)
            {
                return $"{megabytes:0.0} MB";
            }

            double gigabytes = megabytes / 1024d;

            return $"{gigabytes:0.0} GB";
        }

        /// <summary>
        /// A click while the popup is open closes it. Otherwise a new popup is built, so its
        /// content reflects the bookmarks as they are now. StaysOpen false closes it on an outside
        /// click.
        /// </summary>
        private void BookmarksButton_Click(object sender, RoutedEventArgs e)
        {
            if (_bookmarksPopup != null && _bookmarksPopup.IsOpen)
            {
                HideBookmarksPopup();
                return;
            }

            _bookmarksPopup = new Popup
            {
                PlacementTarget = BookmarksButton,
                Placement = PlacementMode.Bottom,
                AllowsTransparency = true,
                StaysOpen = false,
                Focusable = true,
                Child = BuildBookmarksPopupContent()
            };

            _bookmarksPopup.Closed += (popupSender, popupArgs) =>
            {
                if (_bookmarksPopup != null)
                {
                    // Detaching the child frees the content from this popup before the field is
                    // cleared for the next open.
                    _bookmarksPopup.Child = null;
                    _bookmarksPopup = null;
                }
            };

            _bookmarksPopup.IsOpen = true;
        }

        private void HideBookmarksPopup()
        {
            if (_bookmarksPopup == null)
            {
                return;
            }

            // Closing raises Closed at once, and that handler clears the field, so the popup is
            // held in a local for the lines after it.
            Popup popup = _bookmarksPopup;
            popup.IsOpen = false;
            popup.Child = null;
            _bookmarksPopup = null;
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // A click while the popup is open closes it, as the bookmarks button does.
            if (_settingsPopup != null && _settingsPopup.IsOpen)
            {
                _settingsPopup.IsOpen = false;
                return;
            }

            // The rows are read-only: the Boost and Zoom buttons are where the values change.
            StackPanel stack = new StackPanel();
            stack.Children.Add(CreateBookmarkPopupRow("Volume boost: " + GetCurrentBoostStatusText(), false, null));
            stack.Children.Add(CreateBookmarkPopupRow("Page zoom: " + GetCurrentZoomStatusText(), false, null));

            Border panel = CreateBookmarkPopupPanel();
            panel.Child = stack;

            // StaysOpen false closes the popup on an outside click. The Closed handler clears the
            // field, so the next click builds fresh rows with current values.
            _settingsPopup = new Popup
            {
                PlacementTarget = SettingsButton,
                Placement = PlacementMode.Bottom,
                AllowsTransparency = true,
                StaysOpen = false,
                Child = panel
            };

            _settingsPopup.Closed += (popupSender, popupArgs) =>
            {
                _settingsPopup = null;
            };

            _settingsPopup.IsOpen = true;
        }
    }
}
