/*
 * Turns what the user types into the built-in home page, a direct web address or a search URL, and
 * keeps each tab's title, status text and back/forward buttons in step with its WebView2. Typed
 * input enters NavigateTo, which checks for a home command first, then ConvertInputToAddress and
 * LooksLikeBlockedProtocol build an address, and IsAllowedWebAddress must approve it before
 * CoreWebView2.Navigate is called. Per-tab state lives on BrowserTab, while _activeTab decides
 * which tab's state is painted into the shared AddressBar, StatusText and navigation buttons. The
 * window also holds the home page HTML, a script that adjusts YouTube player settings, and the
 * About dialog.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ZenteDor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a self-running script that turns the player's autoplay toggle off and opens the
        /// settings menu to pick the highest listed resolution. It returns 'already scheduled' when
        /// it has already run for the same page URL and 'scheduled' otherwise, so injecting it
        /// twice on one page does no extra work.
        /// </summary>
        private string BuildYouTubeDefaultsScript()
        {
            // The page-key guard is a window global keyed on the full URL, so a new video URL runs
            // the script again. The autoplay loop makes 40 checks 500 ms apart, about 20 seconds,
            // and clicks the toggle each time it reads as on, which turns autoplay off again if
            // the player switches it back on. The loop is started without await, so it runs
            // alongside the quality search. The quality search retries, up to 24 times, only while
            // the settings button or the Quality item is missing. Once the quality menu opens it
            // stops either way: labels such as "2160p" and "1080p60" parse to 2160 and 1080 and
            // the largest is clicked, "Auto" parses to -1 and is dropped, and if no label parses
            // the settings button is clicked again to close the menu.
            return @"
(function () {
    const pageKey = window.location.href;

    if (window.__fluxYouTubeDefaultsPageKey === pageKey) {
        return 'already scheduled';
    }

    window.__fluxYouTubeDefaultsPageKey = pageKey;

    const wait = (milliseconds) =>
        new Promise((resolve) => setTimeout(resolve, milliseconds));

    const readableText = (element) =>
        ((element && (element.innerText || element.textContent)) || '').trim();

    async function turnAutoplayOff() {
        for (let attempt = 0; attempt < 40; attempt++) {
            const toggle = document.querySelector('button.ytp-button[data-tooltip-target-id=ytp-autonav-toggle-button], .ytp-autonav-toggle-button');

            if (toggle) {
                const ariaChecked =
                    (toggle.getAttribute('aria-checked') || '').toLowerCase();

                const label =
                    (toggle.getAttribute('aria-label') || '').toLowerCase();

                const autoplayIsOn =
                    ariaChecked === 'true' ||
                    label.includes('autoplay is on') ||
                    label.includes('auto-play is on') ||
                    label.includes('turn autoplay off');

                if (autoplayIsOn) {
                    toggle.click();
                }
            }

            await wait(500);
        }
    }

    async function chooseHighestAvailableQuality() {
        for (let attempt = 0; attempt < 24; attempt++) {
            const settingsButton =
                document.querySelector('.ytp-settings-button');

            if (!settingsButton) {
                await wait(250);
                continue;
            }

            settingsButton.click();
            await wait(250);

            const settingsItems =
                Array.from(document.querySelectorAll('.ytp-panel-menu .ytp-menuitem'));

            const qualityItem = settingsItems.find((item) =>
                readableText(item).toLowerCase().includes('quality'));

            if (!qualityItem) {
                settingsButton.click();
                await wait(250);
                continue;
            }

            qualityItem.click();
            await wait(300);

            const qualityChoices =
                Array.from(document.querySelectorAll('.ytp-panel-menu .ytp-menuitem'))
                    .map((item) => {
                        const text = readableText(item);
                        const match = text.match(/(\d{3,4})p/i);

                        return {
                            item: item,
                            text: text,
                            resolution: match ? parseInt(match[1], 10) : -1
                        };
                    })
                    .filter((choice) => choice.resolution > 0)
                    .sort((first, second) => second.resolution - first.resolution);

            if (qualityChoices.length > 0) {
                qualityChoices[0].item.click();
                return;
            }

            settingsButton.click();
            return;
        }
    }

    (async function applyFluxYouTubeDefaults() {
        await wait(700);
        turnAutoplayOff();
        await chooseHighestAvailableQuality();
    }());

    return 'scheduled';
}());";
        }

        /// <summary>
        /// Picks the tab header text in priority order: the home page name, then the page's
        /// document title, then the host of the current source, then "New Tab".
        /// </summary>
        private void UpdateTabTitle(BrowserTab tab)
        {
            if (tab.IsFluxHomePageVisible)
            {
                tab.TitleText.Text = "Flux Home";
                return;
            }

            // CoreWebView2 is null until the control has initialised, so the title falls back to
            // an empty string and the later branches decide.
            var documentTitle = tab.View.CoreWebView2?.DocumentTitle ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(documentTitle))
            {
                tab.TitleText.Text = documentTitle;
                return;
            }

            if (tab.View.Source != null && Uri.TryCreate(tab.View.Source.ToString(), UriKind.Absolute, out var source))
            {
                tab.TitleText.Text = source.Host.Replace("www.", string.Empty);
                return;
            }

            tab.TitleText.Text = "New Tab";
        }

        /// <summary>
        /// The status is stored on the tab even when the tab is in the background, so
        /// DisplayTabStatus can show it later. Only the active tab writes to the shared status bar.
        /// </summary>
        private void SetTabStatus(BrowserTab tab, string pageStatus)
        {
            tab.PageStatus = pageStatus;

            if (tab == _activeTab)
            {
                DisplayTabStatus(tab);
            }
        }

        /// <summary>
        /// Builds the single status bar line from the tab's stored status and blocked-request
        /// count.
        /// </summary>
        private void DisplayTabStatus(BrowserTab tab)
        {
            // For example, a count of 3 gives "blocked 3 request(s)". The count is always shown,
            // whichever branch runs.
            var blockText = $"blocked {tab.BlockedRequestCount} request(s)";

            if (_isUBlockLiteActive)
            {
                StatusText.Text = $"{tab.PageStatus} - uBlock Lite active - {blockText}";
                return;
            }

            // When the blocker flag is off, the warning replaces the tab's own PageStatus rather
            // than adding to it.
            StatusText.Text = $"Warning - uBlock Lite not loaded - {blockText}";
        }

        /// <summary>
        /// Redraws the status bar for whichever tab is active, so it picks up a change to
        /// _isUBlockLiteActive. It does nothing when no tab is open.
        /// </summary>
        private void RefreshVisibleStatus()
        {
            if (_activeTab != null)
            {
                DisplayTabStatus(_activeTab);
            }
        }

        /// <summary>
        /// Resets the tab's page state and loads FluxHomeUrl. It returns before changing anything
        /// if the tab's WebView2 core is not ready yet.
        /// </summary>
        private void NavigateToFluxHomePage(BrowserTab tab)
        {
            if (tab.View.CoreWebView2 == null)
            {
                return;
            }

            // The blocked-request count starts again from zero for the home page, and the
            // remembered YouTube address is cleared along with it.
            tab.BlockedRequestCount = 0;
            tab.IsFluxHomePageVisible = true;
            tab.TitleText.Text = "Flux Home";
            tab.YouTubeDefaultsAddress = string.Empty;

            // The address bar and bookmark button are shared controls, so they are only updated
            // when this tab is the one on screen.
            if (tab == _activeTab)
            {
                AddressBar.Text = string.Empty;
                UpdateBookmarksButtonAppearance();
            }

            tab.View.CoreWebView2.Navigate(FluxHomeUrl);
            // This status appears at once in the status bar if the tab is active, and is stored on
            // the tab otherwise.
            SetTabStatus(tab, "Loading Flux home");
        }

        /// <summary>
        /// Returns the full HTML of the home page as one literal string. The page's own script
        /// stops the form's normal submit, trims the query and ignores it if empty, and otherwise
        /// loads a search results URL with the query passed through encodeURIComponent. The quick
        /// links are plain anchors, so clicking them is ordinary in-page navigation and does not
        /// pass through NavigateTo.
        /// </summary>
        private string BuildFluxHomePageHtml()
        {
            return @"
<!DOCTYPE html>
<html lang='en-GB'>
<head>
    <meta charset='UTF-8'>
    <meta name='viewport' content='width=device-width, initial-scale=1.0'>
    <title>Flux Browser</title>
    <style>
        * {
            box-sizing: border-box;
        }

        html,
        body {
            width: 100%;
            height: 100%;
            margin: 0;
            overflow: hidden;
            background:
                radial-gradient(circle at 20% 20%, rgba(0, 210, 255, 0.20), transparent 28%),
                radial-gradient(circle at 78% 28%, rgba(176, 44, 255, 0.26), transparent 32%),
                radial-gradient(circle at 50% 92%, rgba(65, 0, 180, 0.30), transparent 38%),
                linear-gradient(135deg, #04050d 0%, #070817 45%, #05020b 100%);
            color: #ffffff;
            font-family: Segoe UI, Arial, sans-serif;
        }

        body::before {
            content: '';
            position: fixed;
            inset: -20%;
            background:
                linear-gradient(115deg, transparent 0%, rgba(0, 255, 255, 0.06) 32%, transparent 48%, rgba(190, 70, 255, 0.06) 72%, transparent 100%);
            filter: blur(28px);
            animation: drift 13s ease-in-out infinite alternate;
            pointer-events: none;
        }

        body::after {
            content: '';
            position: fixed;
            inset: 0;
            background-image:
                linear-gradient(rgba(255, 255, 255, 0.035) 1px, transparent 1px),
                linear-gradient(90deg, rgba(255, 255, 255, 0.025) 1px, transparent 1px);
            background-size: 46px 46px;
            mask-image: radial-gradient(circle at center, rgba(0, 0, 0, 0.9), transparent 72%);
            pointer-events: none;
        }

        .page {
            position: relative;
            z-index: 1;
            min-height: 100%;
            display: flex;
            align-items: center;
            justify-content: center;
            padding: 44px;
        }

        .panel {
            width: min(920px, 92vw);
            text-align: center;
            padding: 58px 48px 46px;
            border: 1px solid rgba(130, 220, 255, 0.22);
            border-radius: 32px;
            background: rgba(4, 7, 20, 0.54);
            box-shadow:
                0 0 72px rgba(0, 170, 255, 0.18),
                0 0 130px rgba(157, 52, 255, 0.14),
                inset 0 0 48px rgba(255, 255, 255, 0.035);
            backdrop-filter: blur(18px);
        }

        .app-name {
            margin: 0 0 10px;
            color: rgba(217, 241, 255, 0.76);
            font-size: 14px;
            letter-spacing: 0.42em;
            text-transform: uppercase;
        }

        h1 {
            margin: 0;
            font-size: clamp(58px, 8vw, 112px);
            line-height: 0.95;
            letter-spacing: -0.055em;
            color: #eaf8ff;
            text-shadow:
                0 0 10px rgba(0, 230, 255, 0.95),
                0 0 28px rgba(0, 160, 255, 0.90),
                0 0 62px rgba(156, 44, 255, 0.82),
                0 0 118px rgba(120, 24, 255, 0.60);
        }

        .identity {
            margin: 18px 0 34px;
            color: rgba(230, 222, 255, 0.72);
            font-size: 16px;
            letter-spacing: 0.20em;
            text-transform: uppercase;
        }

        .search-wrap {
            display: flex;
            gap: 12px;
            width: min(680px, 100%);
            margin: 0 auto;
            padding: 8px;
            border: 1px solid rgba(110, 226, 255, 0.35);
            border-radius: 999px;
            background: rgba(255, 255, 255, 0.075);
            box-shadow:
                0 0 28px rgba(0, 210, 255, 0.17),
                0 0 54px rgba(164, 64, 255, 0.12);
        }

        input {
            flex: 1;
            min-width: 0;
            border: 0;
            outline: 0;
            padding: 16px 18px;
            border-radius: 999px;
            background: transparent;
            color: #ffffff;
            font-size: 18px;
        }

        input::placeholder {
            color: rgba(226, 240, 255, 0.48);
        }

        button {
            border: 0;
            border-radius: 999px;
            padding: 0 26px;
            color: #050511;
            font-size: 16px;
            font-weight: 700;
            cursor: pointer;
            background: linear-gradient(135deg, #52f3ff, #a95cff);
            box-shadow:
                0 0 18px rgba(0, 220, 255, 0.38),
                0 0 32px rgba(168, 92, 255, 0.28);
        }

        button:hover {
            filter: brightness(1.12);
        }

        .hint {
            margin: 18px 0 0;
            color: rgba(226, 240, 255, 0.52);
            font-size: 14px;
        }

        .quick-links {
            display: flex;
            flex-wrap: wrap;
            justify-content: center;
            gap: 12px;
            margin-top: 34px;
        }

        .quick-links a {
            color: rgba(238, 247, 255, 0.86);
            text-decoration: none;
            padding: 11px 16px;
            border-radius: 999px;
            border: 1px solid rgba(150, 220, 255, 0.20);
            background: rgba(255, 255, 255, 0.055);
            box-shadow: inset 0 0 18px rgba(255, 255, 255, 0.025);
        }

        .quick-links a:hover {
            border-color: rgba(110, 236, 255, 0.58);
            box-shadow:
                0 0 18px rgba(0, 215, 255, 0.16),
                0 0 28px rgba(167, 73, 255, 0.12);
        }

        .footer {
            margin-top: 34px;
            color: rgba(226, 240, 255, 0.36);
            font-size: 12px;
            letter-spacing: 0.14em;
            text-transform: uppercase;
        }

        @keyframes drift {
            from {
                transform: translate3d(-2%, -1%, 0) rotate(-2deg);
            }

            to {
                transform: translate3d(2%, 1%, 0) rotate(2deg);
            }
        }
    </style>
</head>
<body>
    <main class='page'>
        <section class='panel'>
            <p class='app-name'>Flux Browser</p>
            <h1>Browse with Flux</h1>
            <p class='identity'>by Brightpath Labs</p>

            <form class='search-wrap' id='searchForm'>
                <input id='searchBox' type='text' autocomplete='off' autofocus placeholder='Search privately with Brave'>
                <button type='submit'>Search</button>
            </form>

            <p class='hint'>Type a search above, or use the browser address bar for direct website addresses.</p>

            <nav class='quick-links'>
                <a href='https://www.youtube.com'>YouTube</a>
                <a href='https://www.bbc.co.uk/sport'>BBC Sport</a>
                <a href='https://chatgpt.com'>ChatGPT</a>
                <a href='https://www.netflix.com'>Netflix</a>
                <a href='https://brightpath.example' target='_blank' rel='noopener'>Brightpath Labs Control Centre</a>
            </nav>

            <div class='footer'>uBlock Lite active when shown in the Flux status bar</div>
        </section>
    </main>

    <script>
        const form = document.getElementById('searchForm');
        const box = document.getElementById('searchBox');

        form.addEventListener('submit', function (event) {
            event.preventDefault();

            const query = box.value.trim();

            if (!query) {
                return;
            }

            window.location.href = 'https://search.brave.com/search?q=' + encodeURIComponent(query);
        });
    </script>
</body>
</html>";
        }

        /// <summary>
        /// Returns true only for an absolute https URL whose host equals FluxHomeHost, ignoring
        /// case. The same host over http does not count, and null, blank or relative text gives
        /// false.
        /// </summary>
        private bool IsFluxHomeAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return false;
            }

            if (!Uri.TryCreate(address, UriKind.Absolute, out var uri))
            {
                return false;
            }

            return uri.Scheme == Uri.UriSchemeHttps &&
                   uri.Host.Equals(FluxHomeHost, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsHomeCommand(string input)
        {
            var normalised = input.Trim();

            return normalised.Equals("home", StringComparison.OrdinalIgnoreCase) ||
                   normalised.Equals("flux", StringComparison.OrdinalIgnoreCase) ||
                   normalised.Equals("flux home", StringComparison.OrdinalIgnoreCase) ||
                   normalised.Equals("flux://home", StringComparison.OrdinalIgnoreCase) ||
                   normalised.Equals(FluxHomeHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sends address-bar input to the active tab. It does nothing when no tab is open.
        /// </summary>
        private void NavigateTo(string address)
        {
            if (_activeTab == null)
            {
                return;
            }

            NavigateTo(_activeTab, address);
        }

        /// <summary>
        /// Decides what typed input does, in a fixed order: empty input and home commands open the
        /// home page, input that converts to nothing is blocked, an address that fails
        /// IsAllowedWebAddress is blocked, and anything else is navigated to.
        /// </summary>
        private void NavigateTo(BrowserTab tab, string address)
        {
            if (tab.View.CoreWebView2 == null)
            {
                return;
            }

            // Trim is called without a null check, so callers must pass a non-null string.
            var cleanAddress = address.Trim();

            if (string.IsNullOrWhiteSpace(cleanAddress))
            {
                NavigateToFluxHomePage(tab);
                return;
            }

            if (IsHomeCommand(cleanAddress))
            {
                NavigateToFluxHomePage(tab);
                return;
            }

            var destination = ConvertInputToAddress(cleanAddress);

            if (destination == null)
            {
                SetTabStatus(tab, "Blocked unsafe address");
                return;
            }

            if (!IsAllowedWebAddress(destination))
            {
                SetTabStatus(tab, "Blocked non-HTTPS or unsafe address");
                return;
            }

            try
            {
                // The home flag is cleared before Navigate, so UpdateTabTitle uses the real page
                // title from now on. Any exception from Navigate is reported as "Invalid address".
                tab.IsFluxHomePageVisible = false;
                tab.View.CoreWebView2.Navigate(destination);
            }
            catch
            {
                SetTabStatus(tab, "Invalid address");
            }
        }

        private string? ConvertInputToAddress(string input)
        {
            if (input.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return input;
            }

            if (LooksLikeBlockedProtocol(input))
            {
                return null;
            }

            // Input such as "example.com:8080" passes the scheme check as a host and port, and
            // opens here. "localhost:8080" has no dot, so it is searched for, as "localhost" is.
            if (input.Contains(".") && !input.Contains(" "))
            {
                return "https://" + input;
            }

            // For example, "flux browser" is escaped to "flux%20browser" and added to the end of
            // SearchUrl.
            var escaped = Uri.EscapeDataString(input);
            return SearchUrl + escaped;
        }

        /// <summary>
        /// Treats the text before the first colon as a URI scheme if it is non-empty and made only
        /// of letters, digits, '+', '-' or '.'. A leading colon, a space, or any other character
        /// means the input is not a scheme, and so does a port number after the colon.
        /// </summary>
        private bool LooksLikeBlockedProtocol(string input)
        {
            // A colon at index 0, or no colon at all, means there is no scheme. In that case the
            // input falls through to the dot test or to search.
            var colonIndex = input.IndexOf(':');

            if (colonIndex <= 0)
            {
                return false;
            }

            // Digits from the colon to the end, a '/', '?' or '#' are a port, as in
            // "192.168.1.1:8080/admin", so the text before the colon is a host.
            var possiblePort = input.Substring(colonIndex + 1).Split('/', '?', '#')[0];

            if (possiblePort.Length > 0 && possiblePort.All(char.IsAsciiDigit))
            {
                return false;
            }

            // The scheme is the text before the first colon only. In "C:\\temp" it is "C", which
            // passes the character test and is blocked.
            var possibleProtocol = input.Substring(0, colonIndex);

            if (possibleProtocol.Contains(" "))
            {
                return false;
            }

            foreach (var character in possibleProtocol)
            {
                if (!char.IsLetterOrDigit(character) && character != '+' && character != '-' && character != '.')
                {
                    return false;
                }
            }

            return true;
        }

        private bool IsAllowedWebAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return false;
            }

            if (!Uri.TryCreate(address, UriKind.Absolute, out var uri))
            {
                return false;
            }

            if (uri.Scheme == Uri.UriSchemeHttps)
            {
                return true;
            }

            if (uri.Scheme == Uri.UriSchemeHttp &&
                (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                 uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds and shows a fixed-size About dialog in code. ShowDialog blocks the main window
        /// until the dialog is closed.
        /// </summary>
        private void FluxAboutButton_Click(object sender, RoutedEventArgs e)
        {
            // The version comes from the running assembly's name. "Unknown" is shown only when the
            // assembly has no version set.
            var version = typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "Unknown";

            // Setting the minimum and maximum sizes equal to the size, together with NoResize,
            // keeps the dialog at exactly 390 by 265. Making this window the owner keeps the
            // dialog centred over it and off the taskbar.
            var aboutWindow = new Window
            {
                Owner = this,
                Title = "About Flux Browser",
                Width = 390,
                Height = 265,
                MinWidth = 390,
                MinHeight = 265,
                MaxWidth = 390,
                MaxHeight = 265,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = CreateBrush(5, 7, 19),
                FontFamily = new FontFamily("Segoe UI")
            };

            // The dialog uses the main window's icon only when one is set, and keeps its default
            // icon otherwise.
            if (Icon != null)
            {
                aboutWindow.Icon = Icon;
            }

            var panel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };

            var titleText = new TextBlock
            {
                Text = "Flux Browser",
                Foreground = CreateBrush(134, 244, 255),
                FontSize = 26,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12)
            };

            var versionText = new TextBlock
            {
                Text = "Version " + version,
                Foreground = CreateBrush(234, 248, 255),
                FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            };

            var creditText = new TextBlock
            {
                Text = "by Brightpath Labs",
                Foreground = CreateBrush(189, 238, 255),
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 22)
            };

            var closeButton = new Button
            {
                Content = "Close",
                Width = 92,
                Height = 32,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = CreateBrush(234, 248, 255),
                Background = CreateBrush(17, 23, 42),
                BorderBrush = CreateBrush(49, 92, 134),
                BorderThickness = new Thickness(1),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };

            // The handler captures aboutWindow, so the button closes only this dialog instance.
            closeButton.Click += (closeSender, closeArgs) => aboutWindow.Close();

            panel.Children.Add(titleText);
            panel.Children.Add(versionText);
            panel.Children.Add(creditText);
            panel.Children.Add(closeButton);

            // The border is the dialog's only content. The stack panel inside it holds the title,
            // version, credit and close button in that order.
            var border = new Border
            {
                Margin = new Thickness(14),
                Padding = new Thickness(24, 18, 24, 18),
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1),
                BorderBrush = CreateBrush(49, 92, 134),
                Background = CreateBrush(8, 12, 28),
                Child = panel
            };

            aboutWindow.Content = border;
            aboutWindow.ShowDialog();
        }

        private void GoButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateTo(AddressBar.Text);
        }

        /// <summary>
        /// Only the Enter key navigates, so the user can type freely until then.
        /// </summary>
        private void AddressBar_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                NavigateTo(AddressBar.Text);
            }
        }

        /// <summary>
        /// Prefers the core's history once it is initialised and falls back to the WPF control's
        /// own CanGoBack before that. Either way, the button state is refreshed afterwards.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            var activeTab = _activeTab;

            if (activeTab?.View.CoreWebView2?.CanGoBack == true)
            {
                activeTab.View.CoreWebView2.GoBack();
                RefreshNavigationButtonsAfterHistoryAction();
                return;
            }

            if (activeTab?.View.CanGoBack == true)
            {
                activeTab.View.GoBack();
                RefreshNavigationButtonsAfterHistoryAction();
            }
        }

        /// <summary>
        /// Mirrors the back handler: the core's history is used when it is ready, then the
        /// control's, and the buttons are refreshed after the move.
        /// </summary>
        private void ForwardButton_Click(object sender, RoutedEventArgs e)
        {
            var activeTab = _activeTab;

            if (activeTab?.View.CoreWebView2?.CanGoForward == true)
            {
                activeTab.View.CoreWebView2.GoForward();
                RefreshNavigationButtonsAfterHistoryAction();
                return;
            }

            if (activeTab?.View.CanGoForward == true)
            {
                activeTab.View.GoForward();
                RefreshNavigationButtonsAfterHistoryAction();
            }
        }

        /// <summary>
        /// On the home page a plain Reload is not used. NavigateToFluxHomePage runs instead, so the
        /// blocked count, title and address bar are reset as well.
        /// </summary>
        private void ReloadButton_Click(object sender, RoutedEventArgs e)
        {
            if (_activeTab == null)
            {
                return;
            }

            if (_activeTab.IsFluxHomePageVisible)
            {
                NavigateToFluxHomePage(_activeTab);
                return;
            }

            _activeTab.View.Reload();
        }

        private void HomeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_activeTab != null)
            {
                NavigateToFluxHomePage(_activeTab);
            }
        }

        /// <summary>
        /// The handler is async void because WPF event handlers return void. The await keeps the
        /// handler running until the tab has been opened.
        /// </summary>
        private async void NewTabButton_Click(object sender, RoutedEventArgs e)
        {
            await OpenNewTabAsync(null);
        }

        /// <summary>
        /// The button update is queued on the dispatcher instead of run at once, so it happens
        /// after the current click handler returns and after any history change has gone through.
        /// </summary>
        private void RefreshNavigationButtonsAfterHistoryAction()
        {
            Dispatcher.BeginInvoke(new Action(UpdateNavigationButtons));
        }

        /// <summary>
        /// Returns false when there is no tab. Otherwise it reads the core's history when
        /// initialised and the WPF control's property before that.
        /// </summary>
        private bool CanTabGoBack(BrowserTab? tab)
        {
            if (tab?.View.CoreWebView2 != null)
            {
                return tab.View.CoreWebView2.CanGoBack;
            }

            return tab?.View.CanGoBack ?? false;
        }

        /// <summary>
        /// Uses the same order as CanTabGoBack: no tab gives false, then the core when ready, then
        /// the control.
        /// </summary>
        private bool CanTabGoForward(BrowserTab? tab)
        {
            if (tab?.View.CoreWebView2 != null)
            {
                return tab.View.CoreWebView2.CanGoForward;
            }

            return tab?.View.CanGoForward ?? false;
        }

        /// <summary>
        /// Sets both history buttons from the active tab, so with no active tab both are disabled.
        /// </summary>
        private void UpdateNavigationButtons()
        {
            BackButton.IsEnabled = CanTabGoBack(_activeTab);
            ForwardButton.IsEnabled = CanTabGoForward(_activeTab);
        }

        private sealed class FluxHomeArtworkHookMarker
        {
        }

        /// <summary>
        /// Holds one tab: its WebView2, the header controls that show it, and the per-tab state
        /// that the status bar, title and address bar read when the tab becomes active.
        /// </summary>
        private sealed class BrowserTab
        {
            public BrowserTab(WebView2 view, Border tabBorder, TextBlock titleText, Button closeButton)
            {
                View = view;
                TabBorder = tabBorder;
                TitleText = titleText;
                CloseButton = closeButton;
            }

            public WebView2 View { get; }

            public Border TabBorder { get; }

            public TextBlock TitleText { get; }

            public Button CloseButton { get; }

            /// <summary>
            /// Shown in the status text and set back to zero whenever the home page is loaded.
            /// </summary>
            public int BlockedRequestCount { get; set; }

            /// <summary>
            /// Set when the home page is loaded and cleared just before any other navigation. While
            /// it is set, the title shows the home page name and reload reopens the home page.
            /// </summary>
            public bool IsFluxHomePageVisible { get; set; }

            /// <summary>
            /// Holds the last status set by SetTabStatus, starting at "Ready", so switching tabs
            /// can show each tab's own status.
            /// </summary>
            public string PageStatus { get; set; } = "Ready";

            /// <summary>
            /// Set to empty whenever the tab goes to the home page.
            /// </summary>
            public string YouTubeDefaultsAddress { get; set; } = string.Empty;

            public string ContextMenuLinkAddress { get; set; } = string.Empty;

            /// <summary>
            /// Both levels start at 1.
            /// </summary>
            public double VolumeBoostLevel { get; set; } = 1;

            public double PageZoomLevel { get; set; } = 1;
        }

        /// <summary>
        /// One saved bookmark, with its title, its address and its creation time.
        /// </summary>
        private sealed class BookmarkItem
        {
            public string Title { get; set; } = string.Empty;

            public string Address { get; set; } = string.Empty;

            /// <summary>
            /// Defaults to the UTC time at which the object is created, unless a stored value
            /// replaces it.
            /// </summary>
            public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        }
    }
}
