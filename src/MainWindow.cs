/*
 * Holds the browser window's bookmark menu and three per-tab tools: volume boost, page zoom and
 * read-aloud. Bookmarks live in the shared _bookmarks list, which LoadBookmarks fills from a JSON
 * file and SaveBookmarks writes back in full. A failed load sets _bookmarksLoadFailed, and from
 * then on every save refuses to write. Add, remove and popup rows all go through FindBookmark's
 * case-insensitive address match, and each of them ends by redrawing the star button. Boost and
 * zoom step the active tab's level through a fixed cycle and then push it to the page. Read-aloud
 * shares _isReadingAloud and _readAloudRunId with a delayed reset task, so a stale timer cannot
 * end a newer run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZenteDor
{
    public partial class MainWindow
    {
        /// <summary>
        /// The bookmarks popup's panel, whose look the settings popup shares.
        /// </summary>
        private Border CreateBookmarkPopupPanel()
        {
            Border panel = new Border();
            // The width range limits how wide the popup can grow; long row text is then cut with
            // an ellipsis by the row's TextBlock.
            panel.MinWidth = 560;
            panel.MaxWidth = 720;
            panel.Padding = new Thickness(0, 8, 0, 8);
            panel.CornerRadius = new CornerRadius(8);
            panel.BorderThickness = new Thickness(1);
            panel.BorderBrush = CreateBrush(86, 200, 241);
            // This matches the idle background and border of each row built by
            // CreateBookmarkPopupRow, so an idle row blends into the panel and only shows its
            // outline on hover.
            panel.Background = CreateBrush(5, 7, 19);
            panel.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0, 0, 0),
                BlurRadius = 18,
                ShadowDepth = 4,
                Opacity = 0.65
            };

            return panel;
        }

        /// <summary>
        /// The popup is rebuilt from scratch on each call. It holds the add/remove toggle for the
        /// current page, a divider, and then either a disabled placeholder or one navigate row per
        /// bookmark, a second divider, and one remove row per bookmark.
        /// </summary>
        private UIElement BuildBookmarksPopupContent()
        {
            Border panel = CreateBookmarkPopupPanel();
            StackPanel stack = new StackPanel();

            string activeAddress = GetActivePageAddressForBookmark();
            // A null address means the current page can't be bookmarked. The toggle row is then
            // disabled, so no click handler is wired for it.
            BookmarkItem currentBookmark = activeAddress == null ? null : FindBookmark(activeAddress);

            stack.Children.Add(CreateBookmarkPopupRow(
                currentBookmark == null ? "Add current page to bookmarks" : "Remove current page from bookmarks",
                activeAddress != null,
                delegate
                {
                    if (activeAddress == null)
                    {
                        return;
                    }

                    // The choice between add and remove uses the bookmark state captured when the
                    // popup was built, not the state at click time.
                    if (currentBookmark == null)
                    {
                        AddBookmark(activeAddress, GetActivePageTitleForBookmark());
                    }
                    else
                    {
                        RemoveBookmark(activeAddress);
                    }
                }));

            stack.Children.Add(CreateBookmarkPopupDivider());

            if (_bookmarks.Count == 0)
            {
                // This row is disabled and has no action, so CreateBookmarkPopupRow attaches no
                // hover or click handlers to it.
                stack.Children.Add(CreateBookmarkPopupRow("No bookmarks saved yet", false, null));
            }
            else
            {
                // Each iteration of a C# foreach has its own loop variable, so every delegate
                // captures its own bookmark, not the last one.
                foreach (BookmarkItem bookmark in _bookmarks)
                {
                    stack.Children.Add(CreateBookmarkPopupRow(
                        CleanBookmarkMenuText(bookmark.Title),
                        true,
                        delegate
                        {
                            // With no active tab the click still closes the popup, because the row
                            // hides it before running the action, but it navigates nowhere.
                            if (_activeTab != null)
                            {
                                NavigateTo(_activeTab, bookmark.Address);
                            }
                        },
                        bookmark.Address));
                }

                // The second divider and the remove rows appear only when at least one bookmark
                // exists.
                stack.Children.Add(CreateBookmarkPopupDivider());

                foreach (BookmarkItem bookmark in _bookmarks)
                {
                    // Remove rows get the red hover colours through isRemoveRow, and they show the
                    // address as a tooltip like the navigate rows.
                    stack.Children.Add(CreateBookmarkPopupRow(
                        "Remove: " + CleanBookmarkMenuText(bookmark.Title),
                        true,
                        delegate
                        {
                            RemoveBookmark(bookmark.Address);
                        },
                        bookmark.Address,
                        true));
                }
            }

            panel.Child = stack;
            return panel;
        }

        /// <summary>
        /// A row is a rounded Border around one TextBlock. Hover colours and the click handler are
        /// attached only when the row is enabled and has an action. The cursor depends on isEnabled
        /// alone, so an enabled row with a null action still shows a hand cursor.
        /// </summary>
        private UIElement CreateBookmarkPopupRow(string text, bool isEnabled, Action action, string toolTip = null, bool isRemoveRow = false)
        {
            SolidColorBrush normalBackground = CreateBrush(5, 7, 19);
            SolidColorBrush hoverBackground = isRemoveRow ? CreateBrush(42, 18, 24) : CreateBrush(13, 42, 68);
            SolidColorBrush normalBorder = CreateBrush(5, 7, 19);
            // Remove rows use a reddish hover and border, and all other rows use a blue one. Both
            // sets are created once per row and reused by the handlers.
            SolidColorBrush hoverBorder = isRemoveRow ? CreateBrush(255, 144, 144) : CreateBrush(134, 244, 255);

            TextBlock rowText = new TextBlock();
            rowText.Text = text;
            // Disabled rows get dimmer text than enabled rows.
            rowText.Foreground = isEnabled ? CreateBrush(234, 248, 255) : CreateBrush(114, 134, 156);
            rowText.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            rowText.FontSize = 16;
            rowText.FontWeight = FontWeights.SemiBold;
            // Bookmark titles arrive already capped at 58 characters by CleanBookmarkMenuText.
            // This trimming handles text that still doesn't fit the panel width.
            rowText.TextTrimming = TextTrimming.CharacterEllipsis;
            rowText.VerticalAlignment = VerticalAlignment.Center;

            Border row = new Border();
            row.MinHeight = 46;
            row.Margin = new Thickness(8, 3, 8, 3);
            row.Padding = new Thickness(18, 10, 18, 10);
            row.CornerRadius = new CornerRadius(6);
            row.BorderThickness = new Thickness(1);
            row.BorderBrush = normalBorder;
            row.Background = normalBackground;
            row.Cursor = isEnabled ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
            // A null toolTip leaves the row without a tooltip, as on the toggle and placeholder
            // rows.
            row.ToolTip = toolTip;
            row.Child = rowText;

            if (isEnabled && action != null)
            {
                row.MouseEnter += delegate (object mouseSender, System.Windows.Input.MouseEventArgs mouseArgs)
                {
                    row.Background = hoverBackground;
                    row.BorderBrush = hoverBorder;
                    rowText.Foreground = CreateBrush(255, 255, 255);
                };

                row.MouseLeave += delegate (object mouseSender, System.Windows.Input.MouseEventArgs mouseArgs)
                {
                    row.Background = normalBackground;
                    row.BorderBrush = normalBorder;
                    // This restores the same colour enabled text starts with, so leaving the row
                    // undoes the hover fully.
                    rowText.Foreground = CreateBrush(234, 248, 255);
                };

                // The popup is hidden before the action runs, so the action works with the popup
                // already closed. Marking the event handled stops the mouse-up from bubbling to
                // parent elements.
                row.MouseLeftButtonUp += delegate (object mouseSender, System.Windows.Input.MouseButtonEventArgs mouseArgs)
                {
                    HideBookmarksPopup();
                    action();
                    mouseArgs.Handled = true;
                };
            }

            return row;
        }

        private UIElement CreateBookmarkPopupDivider()
        {
            Border divider = new Border();
            divider.Height = 1;
            divider.Margin = new Thickness(14, 7, 14, 7);
            divider.Background = CreateBrush(49, 92, 134);
            return divider;
        }

        /// <summary>
        /// Returns null whenever the current page can't be bookmarked: no active tab, no source, a
        /// blank source, or an address IsAllowedWebAddress rejects. The home page counts as
        /// FluxHomeUrl whatever the view's source is.
        /// </summary>
        private string GetActivePageAddressForBookmark()
        {
            if (_activeTab == null)
            {
                return null;
            }

            if (_activeTab.IsFluxHomePageVisible)
            {
                return FluxHomeUrl;
            }

            string address = _activeTab.View.Source == null ? null : _activeTab.View.Source.ToString();

            if (string.IsNullOrWhiteSpace(address) || !IsAllowedWebAddress(address))
            {
                return null;
            }

            return address;
        }

        /// <summary>
        /// The title falls back in order: the document title from the web view, the tab's title
        /// text, the host of the page address, and finally "Bookmark".
        /// </summary>
        private string GetActivePageTitleForBookmark()
        {
            if (_activeTab == null)
            {
                return "Bookmark";
            }

            if (_activeTab.IsFluxHomePageVisible)
            {
                return "Flux Home";
            }

            string title = _activeTab.View.CoreWebView2 == null ? string.Empty : _activeTab.View.CoreWebView2.DocumentTitle;

            if (!string.IsNullOrWhiteSpace(title))
            {
                return title.Trim();
            }

            if (!string.IsNullOrWhiteSpace(_activeTab.TitleText.Text))
            {
                return _activeTab.TitleText.Text.Trim();
            }

            string address = _activeTab.View.Source == null ? null : _activeTab.View.Source.ToString();
            Uri uri;
            if (address != null && Uri.TryCreate(address, UriKind.Absolute, out uri))
            {
                return uri.Host.Replace("www.", string.Empty);
            }

            return "Bookmark";
        }

        /// <summary>
        /// This is a linear scan with an ordinal, case-insensitive comparison that returns the
        /// first match. A null Address on a stored bookmark would throw here. LoadBookmarks drops
        /// blank addresses before adding any entry.
        /// </summary>
        private BookmarkItem FindBookmark(string address)
        {
            foreach (BookmarkItem bookmark in _bookmarks)
            {
                if (bookmark.Address.Equals(address, StringComparison.OrdinalIgnoreCase))
                {
                    return bookmark;
                }
            }

            return null;
        }

        /// <summary>
        /// A duplicate address only reports the fact and redraws the button; nothing is saved.
        /// Otherwise the entry is added to memory before SaveBookmarks runs. If the save fails, the
        /// bookmark stays in the list for this session but is missing from the file.
        /// </summary>
        private void AddBookmark(string address, string title)
        {
            if (FindBookmark(address) != null)
            {
                SetCurrentBookmarkStatus("Bookmark already saved");
                UpdateBookmarksButtonAppearance();
                return;
            }

            BookmarkItem bookmark = new BookmarkItem();
            // A blank title falls back to the address itself, so every stored bookmark has a
            // non-blank title, which LoadBookmarks requires.
            bookmark.Title = string.IsNullOrWhiteSpace(title) ? address : title.Trim();
            bookmark.Address = address;
            bookmark.CreatedUtc = DateTime.UtcNow;

            _bookmarks.Add(bookmark);
            SaveBookmarks();

            SetCurrentBookmarkStatus("Bookmark saved");
            UpdateBookmarksButtonAppearance();
        }

        private void RemoveBookmark(string address)
        {
            BookmarkItem bookmark = FindBookmark(address);

            if (bookmark == null)
            {
                SetCurrentBookmarkStatus("Bookmark not found");
                UpdateBookmarksButtonAppearance();
                return;
            }

            _bookmarks.Remove(bookmark);
            SaveBookmarks();

            SetCurrentBookmarkStatus("Bookmark removed");
            UpdateBookmarksButtonAppearance();
        }

        /// <summary>
        /// Status goes to the active tab when there is one, and to the window's status text
        /// otherwise.
        /// </summary>
        private void SetCurrentBookmarkStatus(string status)
        {
            if (_activeTab != null)
            {
                SetTabStatus(_activeTab, status);
            }
            else
            {
                StatusText.Text = status;
            }
        }

        /// <summary>
        /// Every call resets the button's size, font and colours as well as its star. It is called
        /// after every add and remove attempt, including no-op ones, so the star follows the
        /// current page.
        /// </summary>
        private void UpdateBookmarksButtonAppearance()
        {
            string activeAddress = GetActivePageAddressForBookmark();
            bool isBookmarked = activeAddress != null && FindBookmark(activeAddress) != null;

            // A filled star means the active page's address is bookmarked. A page with a null
            // address always shows the hollow star.
            BookmarksButton.Content = isBookmarked ? "★" : "☆";
            BookmarksButton.Width = 46;
            BookmarksButton.MinWidth = 46;
            BookmarksButton.Padding = new Thickness(0);
            BookmarksButton.FontSize = 17;
            BookmarksButton.Background = CreateBrush(17, 23, 42);
            BookmarksButton.BorderBrush = isBookmarked ? CreateBrush(134, 244, 255) : CreateBrush(49, 92, 134);
            BookmarksButton.Foreground = isBookmarked ? CreateBrush(255, 224, 120) : CreateBrush(234, 248, 255);
            BookmarksButton.ToolTip = isBookmarked ? "Bookmarks - this page is saved" : "Bookmarks";
        }

        /// <summary>
        /// The folder is created on each call; CreateDirectory does nothing when it already exists.
        /// Any IO error from this call reaches the catch block in LoadBookmarks or SaveBookmarks.
        /// </summary>
        private string GetBookmarksFilePath()
        {
            string appDataFolder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppDataFolderName);

            System.IO.Directory.CreateDirectory(appDataFolder);

            return System.IO.Path.Combine(appDataFolder, "bookmarks.json");
        }

        /// <summary>
        /// A missing file, a blank file and a file holding JSON null all load as an empty list
        /// without setting _bookmarksLoadFailed. Only a thrown exception marks the file as failed.
        /// </summary>
        private void LoadBookmarks()
        {
            _bookmarks.Clear();

            try
            {
                string filePath = GetBookmarksFilePath();

                if (!System.IO.File.Exists(filePath))
                {
                    return;
                }

                string json = System.IO.File.ReadAllText(filePath);

                // A blank file holds no bookmarks, so it loads as empty, as a missing one does,
                // rather than as a failure.
                if (string.IsNullOrWhiteSpace(json))
                {
                    return;
                }

                // This uses the default serializer options, so JSON property names must match
                // BookmarkItem's property names exactly, case included. Malformed JSON throws and
                // lands in the catch block.
                List<BookmarkItem> loaded = System.Text.Json.JsonSerializer.Deserialize<List<BookmarkItem>>(json);

                if (loaded == null)
                {
                    return;
                }

                // An entry is kept only when its address and title are non-blank, its address
                // doesn't repeat an earlier kept entry (ignoring case), and the address is either
                // an allowed web address or the home address. A null element in the JSON array
                // throws when its Address is read, which fails the whole load.
                foreach (BookmarkItem bookmark in loaded)
                {
                    if (!string.IsNullOrWhiteSpace(bookmark.Address)
                        && !string.IsNullOrWhiteSpace(bookmark.Title)
                        && FindBookmark(bookmark.Address) == null
                        && (IsAllowedWebAddress(bookmark.Address) || IsFluxHomeAddress(bookmark.Address)))
                    {
                        _bookmarks.Add(bookmark);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read or parse failure discards everything, including entries already added
                // during this load. The list is never left partly loaded. The failure is shown,
                // and the file is marked so that no later save overwrites the bookmarks in it.
                _bookmarks.Clear();
                _bookmarksLoadFailed = true;
                MessageBox.Show(
                    "The saved bookmarks could not be loaded: " + ex.Message,
                    "Flux Browser bookmarks error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The whole list is written each time, replacing the file. Errors are shown in a message
        /// box and never reach the caller, so the caller's in-memory change stays even when the
        /// file keeps its old contents.
        /// </summary>
        private void SaveBookmarks()
        {
            try
            {
                string filePath = GetBookmarksFilePath();

                // A file that failed to load still holds its bookmarks, so it is left as it is and
                // the save is reported as failed.
                if (_bookmarksLoadFailed)
                {
                    // Throwing inside the try block sends this case to the same catch, so the user
                    // sees this message in the usual error box.
                    throw new InvalidOperationException("The bookmarks file could not be loaded at start, so it was not overwritten.");
                }

                System.Text.Json.JsonSerializerOptions options = new System.Text.Json.JsonSerializerOptions();
                // Indented output keeps the file readable by hand. Loading doesn't depend on the
                // layout.
                options.WriteIndented = true;

                string json = System.Text.Json.JsonSerializer.Serialize(_bookmarks, options);

                System.IO.File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Flux Browser bookmarks error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// A blank title becomes "Bookmark". Text longer than 58 characters is cut to its first 55
        /// plus "...", for 58 in all. A 70-character title becomes 58 characters, while a title of
        /// exactly 58 stays whole.
        /// </summary>
        private string CleanBookmarkMenuText(string text)
        {
            string cleanText = string.IsNullOrWhiteSpace(text) ? "Bookmark" : text.Trim();

            if (cleanText.Length > 58)
            {
                cleanText = cleanText.Substring(0, 55) + "...";
            }

            return cleanText;
        }

        /// <summary>
        /// The new level is stored and the button redrawn before the page script runs. The button
        /// therefore shows the new level even if the script fails, and the status text then reports
        /// the failure.
        /// </summary>
        private async void BoostButton_Click(object sender, RoutedEventArgs e)
        {
            if (_activeTab == null)
            {
                return;
            }

            _activeTab.VolumeBoostLevel = GetNextVolumeBoostLevel(_activeTab.VolumeBoostLevel);
            UpdateBoostButtonAppearance();

            await ApplyVolumeBoostAsync(_activeTab);
        }

        /// <summary>
        /// The levels cycle 1.0 → 1.25 → 1.5 → 2.0 → 1.0. Each threshold sits just below the next
        /// stop, so a stored 1.25 moves on to 1.5. Any value at or above 1.99 wraps to 1.0, and an
        /// odd value such as 1.3 snaps to 1.5.
        /// </summary>
        private double GetNextVolumeBoostLevel(double currentLevel)
        {
            if (currentLevel < 1.24)
            {
                return 1.25;
            }

            if (currentLevel < 1.49)
            {
                return 1.5;
            }

            if (currentLevel < 1.99)
            {
                return 2.0;
            }

            return 1.0;
        }

        private void UpdateBoostButtonAppearance()
        {
            // The level becomes a whole percent: 1.25 gives 125. With no active tab, 100 is used,
            // so the button shows the off state.
            int boostPercent = Convert.ToInt32((_activeTab == null ? 1.0 : _activeTab.VolumeBoostLevel) * 100.0);

            BoostButton.Width = 72;
            BoostButton.MinWidth = 72;
            BoostButton.Padding = new Thickness(8, 0, 8, 0);
            BoostButton.FontSize = 13;

            if (boostPercent <= 100)
            {
                BoostButton.Content = "Boost";
                BoostButton.ToolTip = "Volume boost for this tab - currently off";
                BoostButton.Background = CreateBrush(17, 23, 42);
                BoostButton.BorderBrush = CreateBrush(49, 92, 134);
                BoostButton.Foreground = CreateBrush(234, 248, 255);
            }
            else
            {
                BoostButton.Content = boostPercent + "%";
                BoostButton.ToolTip = "Volume boost for this tab - " + boostPercent + "%";
                BoostButton.Background = CreateBrush(21, 54, 80);
                BoostButton.BorderBrush = CreateBrush(134, 244, 255);
                BoostButton.Foreground = CreateBrush(255, 224, 120);
            }
        }

        /// <summary>
        /// Nothing happens, not even a status update, while the view's CoreWebView2 is null. The
        /// script's returned text is ignored. The status is built from the tab's stored level, and
        /// any error from running the script is caught and reported as a status.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyVolumeBoostAsync(BrowserTab tab)
        {
            if (tab.View.CoreWebView2 == null)
            {
                return;
            }

            try
            {
                string script = BuildVolumeBoostScript(tab.VolumeBoostLevel);
                await tab.View.CoreWebView2.ExecuteScriptAsync(script);

                int boostPercent = Convert.ToInt32(tab.VolumeBoostLevel * 100.0);
                if (boostPercent <= 100)
                {
                    SetTabStatus(tab, "Volume boost off");
                }
                else
                {
                    SetTabStatus(tab, "Volume boost " + boostPercent + "%");
                }
            }
            catch
            {
                SetTabStatus(tab, "Volume boost could not be applied on this page");
            }
        }

        private string BuildVolumeBoostScript(double boostLevel)
        {
            // Invariant culture keeps the decimal point a '.' inside the JavaScript literal, and
            // "0.##" drops trailing zeros: 1.25 gives "1.25" and 2.0 gives "2".
            string boostLevelText = boostLevel.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

            // The script keeps its state on window.__fluxVolumeBoost, so running it again on the
            // same page only updates the level. Each audio or video element is routed once through
            // its own gain node, because the Web Audio API allows only one media element source
            // per element. After that, only the gain value changes. A single MutationObserver
            // gives media added to the page later the current level. Errors on each element are
            // swallowed, and a page without Web Audio just returns a message.
            string script = @"
(function () {
    const boostLevel = " + boostLevelText + @";

    if (!window.__fluxVolumeBoost) {
        window.__fluxVolumeBoost = {
            level: 1,
            observer: null
        };
    }

    window.__fluxVolumeBoost.level = boostLevel;

    const AudioContextClass = window.AudioContext || window.webkitAudioContext;

    if (!AudioContextClass) {
        return 'Web Audio API unavailable';
    }

    if (!window.__fluxVolumeBoost.context) {
        window.__fluxVolumeBoost.context = new AudioContextClass();
    }

    const context = window.__fluxVolumeBoost.context;

    try {
        if (context.state === 'suspended') {
            context.resume();
        }
    } catch (resumeError) {
    }

    function applyBoostToMedia(media) {
        try {
            if (!media || !media.tagName) {
                return;
            }

            const tagName = media.tagName.toLowerCase();

            if (tagName !== 'video' && tagName !== 'audio') {
                return;
            }

            if (!media.__fluxVolumeBoostGainNode) {
                const source = context.createMediaElementSource(media);
                const gain = context.createGain();

                source.connect(gain);
                gain.connect(context.destination);

                media.__fluxVolumeBoostSourceNode = source;
                media.__fluxVolumeBoostGainNode = gain;
            }

            media.__fluxVolumeBoostGainNode.gain.value = window.__fluxVolumeBoost.level;
        } catch (mediaError) {
        }
    }

    function applyBoostToAllMedia() {
        document.querySelectorAll('video, audio').forEach(applyBoostToMedia);
    }

    applyBoostToAllMedia();

    if (!window.__fluxVolumeBoost.observer) {
        window.__fluxVolumeBoost.observer = new MutationObserver(function () {
            applyBoostToAllMedia();
        });

        window.__fluxVolumeBoost.observer.observe(
            document.documentElement || document.body,
            {
                childList: true,
                subtree: true
            });
    }

    return 'Flux volume boost ' + Math.round(boostLevel * 100) + '%';
}());";

            return script;
        }

        /// <summary>
        /// Any level at or below 100 percent reads as "Off / 100%". Higher levels show the percent
        /// alone, such as "150%".
        /// </summary>
        private string GetCurrentBoostStatusText()
        {
            int boostPercent = Convert.ToInt32((_activeTab == null ? 1.0 : _activeTab.VolumeBoostLevel) * 100.0);

            if (boostPercent <= 100)
            {
                return "Off / 100%";
            }

            return boostPercent + "%";
        }

        /// <summary>
        /// Unlike boost, zoom is applied synchronously: the level is stored, pushed to the view,
        /// and then the button is redrawn.
        /// </summary>
        private void ZoomButton_Click(object sender, RoutedEventArgs e)
        {
            if (_activeTab == null)
            {
                return;
            }

            _activeTab.PageZoomLevel = GetNextPageZoomLevel(_activeTab.PageZoomLevel);
            ApplyPageZoom(_activeTab);
            UpdateZoomButtonAppearance();
        }

        /// <summary>
        /// The levels cycle 1.0 → 1.25 → 1.5 → 1.75 → 2.0 → 1.0, one step more than the boost
        /// cycle. As there, each threshold sits just below its stop, and anything from 1.99 up
        /// wraps to 1.0.
        /// </summary>
        private double GetNextPageZoomLevel(double currentLevel)
        {
            if (currentLevel < 1.24)
            {
                return 1.25;
            }

            if (currentLevel < 1.49)
            {
                return 1.5;
            }

            if (currentLevel < 1.74)
            {
                return 1.75;
            }

            if (currentLevel < 1.99)
            {
                return 2.0;
            }

            return 1.0;
        }

        private void ApplyPageZoom(BrowserTab tab)
        {
            try
            {
                // Setting ZoomFactor on the view applies the zoom. If it throws, the catch reports
                // a status and the tab keeps its new stored level.
                tab.View.ZoomFactor = tab.PageZoomLevel;

                int zoomPercent = Convert.ToInt32(tab.PageZoomLevel * 100.0);

                if (zoomPercent <= 100)
                {
                    SetTabStatus(tab, "Page zoom reset to 100%");
                }
                else
                {
                    SetTabStatus(tab, "Page zoom " + zoomPercent + "%");
                }
            }
            catch
            {
                SetTabStatus(tab, "Page zoom could not be applied on this page");
            }
        }

        private void UpdateZoomButtonAppearance()
        {
            int zoomPercent = Convert.ToInt32((_activeTab == null ? 1.0 : _activeTab.PageZoomLevel) * 100.0);

            ZoomButton.Width = 72;
            ZoomButton.MinWidth = 72;
            ZoomButton.Padding = new Thickness(8, 0, 8, 0);
            ZoomButton.FontSize = 13;

            // At 100 percent or below, the button shows "Zoom" in the neutral colours. Above that,
            // it shows the percent with a purple accent, which keeps it apart from the blue boost
            // button.
            if (zoomPercent <= 100)
            {
                ZoomButton.Content = "Zoom";
                ZoomButton.ToolTip = "Page zoom for this tab - currently 100%";
                ZoomButton.Background = CreateBrush(17, 23, 42);
                ZoomButton.BorderBrush = CreateBrush(49, 92, 134);
                ZoomButton.Foreground = CreateBrush(234, 248, 255);
            }
            else
            {
                ZoomButton.Content = zoomPercent + "%";
                ZoomButton.ToolTip = "Page zoom for this tab - " + zoomPercent + "%";
                ZoomButton.Background = CreateBrush(36, 24, 79);
                ZoomButton.BorderBrush = CreateBrush(169, 92, 255);
                ZoomButton.Foreground = CreateBrush(255, 224, 120);
            }
        }

        /// <summary>
        /// Unlike the boost text this never says "off". It shows "100%" when there is no active
        /// tab.
        /// </summary>
        private string GetCurrentZoomStatusText()
        {
            int zoomPercent = Convert.ToInt32((_activeTab == null ? 1.0 : _activeTab.PageZoomLevel) * 100.0);
            return zoomPercent + "%";
        }

        /// <summary>
        /// While reading, the button acts as Stop whatever tab is active. Otherwise, any exception
        /// on the way to speech is caught and reported on the active tab, including a missing
        /// speech voice thrown from GetSpeechVoice.
        /// </summary>
        private async void ReadButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isReadingAloud)
            {
                StopReadAloud("Read aloud stopped");
                return;
            }

            if (_activeTab == null || _activeTab.View.CoreWebView2 == null)
            {
                SetGlobalReadAloudStatus("Nothing to read yet");
                return;
            }

            try
            {
                string textToRead = await GetTextForReadAloudAsync(_activeTab);

                if (string.IsNullOrWhiteSpace(textToRead))
                {
                    SetTabStatus(_activeTab, "No readable text found");
                    return;
                }

                StartReadAloud(textToRead);
                SetTabStatus(_activeTab, "Reading aloud");
            }
            catch
            {
                if (_activeTab != null)
                {
                    SetTabStatus(_activeTab, "Read aloud could not start on this page");
                }
            }
        }

        /// <summary>
        /// The page script prefers the current selection and otherwise uses the first article, main
        /// or role="main" element, falling back to the body. Whitespace is collapsed to single
        /// spaces. A selection is capped at 5000 characters, and page text longer than that is cut
        /// to 5000 plus "...".
        /// </summary>
        private async System.Threading.Tasks.Task<string> GetTextForReadAloudAsync(BrowserTab tab)
        {
            if (tab.View.CoreWebView2 == null)
            {
                return string.Empty;
            }

            string script = @"
(function () {
    function cleanText(value) {
        return (value || '')
            .replace(/\s+/g, ' ')
            .trim();
    }

    const selectedText = cleanText(
        window.getSelection ? window.getSelection().toString() : ''
    );

    if (selectedText.length > 0) {
        return selectedText.slice(0, 5000);
    }

    const mainElement =
        document.querySelector('article') ||
        document.querySelector('main') ||
        document.querySelector('[role=""main""]') ||
        document.body;

    let pageText = cleanText(mainElement ? mainElement.innerText : '');

    if (pageText.length > 5000) {
        pageText = pageText.slice(0, 5000) + '...';
    }

    return pageText;
}());";

            // ExecuteScriptAsync returns the script's value as JSON, so a string arrives quoted
            // and escaped, and a null or undefined value arrives as the text "null".
            string result = await tab.View.CoreWebView2.ExecuteScriptAsync(script);

            if (string.IsNullOrWhiteSpace(result) || result.Equals("null", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            // Deserializing as a JSON string removes the quotes and escapes, giving the plain text
            // to speak.
            string text = System.Text.Json.JsonSerializer.Deserialize<string>(result);

            if (text == null)
            {
                return string.Empty;
            }

            return text.Trim();
        }

        /// <summary>
        /// GetSpeechVoice runs first, so if no voice is available the method throws before any
        /// read-aloud state changes. The new run id is captured here, so the delayed reset of this
        /// run does nothing once a later start or a stop has bumped the counter.
        /// </summary>
        private void StartReadAloud(string textToRead)
        {
            object speechVoice = GetSpeechVoice();

            _readAloudRunId++;
            int runId = _readAloudRunId;
            _isReadingAloud = true;
            UpdateReadButtonAppearance();

            string safeText = textToRead.Trim();

            // Page text can arrive as 5003 characters, because the script adds "..." after cutting
            // to 5000. This cut takes it back to 5000 and drops the ellipsis.
            if (safeText.Length > 5000)
            {
                safeText = safeText.Substring(0, 5000);
            }

            // These are SAPI speak flags: 1 returns at once instead of blocking until speech ends,
            // and 2 cancels anything already being spoken. Combined, they give 3.
            int speakAsync = 1;
            int speakPurgeBeforeSpeak = 2;
            int speakFlags = speakAsync | speakPurgeBeforeSpeak;

            // The voice is a late-bound COM object created from a ProgID, so Speak is called by
            // name through reflection, not through a typed interface.
            speechVoice.GetType().InvokeMember(
                "Speak",
                BindingFlags.InvokeMethod,
                null,
                speechVoice,
                new object[] { safeText, speakFlags });

            // The reset task is not awaited: the click handler returns while speech goes on, and
            // the task ends the run later.
            _ = ResetReadAloudAfterEstimatedCompletionAsync(runId, safeText);
        }

        /// <summary>
        /// One voice is created on first use and cached in _speechVoice, and later runs and
        /// StopReadAloud reuse it. A ProgID that isn't registered gives a null type, and that
        /// failure is thrown to ReadButton_Click.
        /// </summary>
        private object GetSpeechVoice()
        {
            if (_speechVoice != null)
            {
                return _speechVoice;
            }

            Type voiceType = Type.GetTypeFromProgID("SAPI.SpVoice");

            if (voiceType == null)
            {
                throw new InvalidOperationException("Windows speech voice is not available.");
            }

            _speechVoice = Activator.CreateInstance(voiceType);

            if (_speechVoice == null)
            {
                throw new InvalidOperationException("Windows speech voice could not be started.");
            }

            return _speechVoice;
        }

        private async System.Threading.Tasks.Task ResetReadAloudAfterEstimatedCompletionAsync(int runId, string spokenText)
        {
            // Words are counted by splitting on spaces, tabs and line breaks, with empty pieces
            // dropped.
            int wordCount = spokenText.Split(new char[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;

            // The estimate allows 420 ms per word, clamped between 4 seconds and 10 minutes. Five
            // words give 2100 ms, raised to 4000. 100 words give 42000 ms. 2000 words give 840000
            // ms, capped at 600000. This is a guess at when speech ends; nothing here asks the
            // voice whether it has finished.
            int estimatedMilliseconds = Math.Max(4000, Math.Min(600000, wordCount * 420));

            await System.Threading.Tasks.Task.Delay(estimatedMilliseconds);

            // The run is ended only if it is still the current run, since a stop or a newer start
            // has bumped _readAloudRunId in the meantime.
            if (_isReadingAloud && _readAloudRunId == runId)
            {
                _isReadingAloud = false;
                UpdateReadButtonAppearance();

                if (_activeTab != null)
                {
                    SetTabStatus(_activeTab, "Read aloud finished");
                }
                else
                {
                    SetGlobalReadAloudStatus("Read aloud finished");
                }
            }
        }

        /// <summary>
        /// Bumping the run id first keeps any pending reset task from acting on this run. Speaking
        /// empty text with the purge flag (2) cancels speech in progress. Errors from the voice are
        /// ignored, so the button and status are reset whatever the COM call does.
        /// </summary>
        private void StopReadAloud(string statusText = "Read aloud stopped")
        {
            _readAloudRunId++;
            _isReadingAloud = false;

            try
            {
                if (_speechVoice != null)
                {
                    int speakPurge = 2;

                    _speechVoice.GetType().InvokeMember(
                        "Speak",
                        BindingFlags.InvokeMethod,
                        null,
                        _speechVoice,
                        new object[] { string.Empty, speakPurge });
                }
            }
            catch
            {
            }

            UpdateReadButtonAppearance();
            SetGlobalReadAloudStatus(statusText);
        }

        /// <summary>
        /// Like the other tool buttons, it sets size and font on every call and then picks the idle
        /// or active colours, here from _isReadingAloud.
        /// </summary>
        private void UpdateReadButtonAppearance()
        {
            ReadButton.Width = 72;
            ReadButton.MinWidth = 72;
            ReadButton.Padding = new Thickness(8, 0, 8, 0);
            ReadButton.FontSize = 13;

            if (!_isReadingAloud)
            {
                ReadButton.Content = "Read";
                ReadButton.ToolTip = "Read selected text aloud";
                ReadButton.Background = CreateBrush(17, 23, 42);
                ReadButton.BorderBrush = CreateBrush(49, 92, 134);
                ReadButton.Foreground = CreateBrush(234, 248, 255);
            }
            else
            {
                ReadButton.Content = "Stop";
                ReadButton.ToolTip = "Stop reading aloud";
                ReadButton.Background = CreateBrush(80, 26, 40);
                ReadButton.BorderBrush = CreateBrush(255, 122, 166);
                ReadButton.Foreground = CreateBrush(255, 224, 120);
            }
        }

        /// <summary>
        /// The message goes to the active tab's status when a tab exists, and to the window's
        /// status text otherwise.
        /// </summary>
        private void SetGlobalReadAloudStatus(string statusText)
        {
            if (_activeTab != null)
            {
                SetTabStatus(_activeTab, statusText);
            }
            else
            {
                StatusText.Text = statusText;
            }
        }

        /// <summary>
        /// Closing the window purges any speech still playing on the cached voice and invalidates
        /// the pending reset task.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            StopReadAloud("Read aloud stopped");
        }
    }
}
