/*
 * Overlays decorative artwork on pages that a WebView2 shows from the flux home host. A static
 * class handler catches the Loaded event of every WebView2 and marks each view once in a weak
 * table. It then writes the artwork bytes to a file under local app data and subscribes to
 * NavigationCompleted. On load and after each navigation, ApplyFluxHomeArtworkAsync checks the
 * view's address and injects a script that adds a style sheet and a background element to the
 * page. The file write is guarded by a lock and a static flag, and failures are swallowed.
 */
using IOPath = System.IO.Path;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace ZenteDor;

public partial class MainWindow : Window
{
    // The artwork itself is not part of this source, so a 1x1 transparent WebP stands in for it.
    private const string FluxHomeArtworkWebpBase64 = "UklGRhoAAABXRUJQVlA4TA0AAAAvAAAAEAcQERGIiP4HAA==";

    /// <summary>
    /// Makes the flag check and the file write in PrepareFluxHomeArtworkFile one step across
    /// threads.
    /// </summary>
    private static readonly object FluxHomeArtworkFileLock = new object();
    /// <summary>
    /// Records which views already carry the navigation handler; keys are held weakly, so a
    /// collected view drops out without manual removal.
    /// </summary>
    private static readonly ConditionalWeakTable<Microsoft.Web.WebView2.Wpf.WebView2, FluxHomeArtworkHookMarker> FluxHomeArtworkHookedViews =
        new ConditionalWeakTable<Microsoft.Web.WebView2.Wpf.WebView2, FluxHomeArtworkHookMarker>();
    /// <summary>
    /// Set only after the file has been checked or written, and touched only under the lock.
    /// </summary>
    private static bool _fluxHomeArtworkFilePrepared;

    /// <summary>
    /// A class handler makes the hook apply to every WebView2 in the application, not only those in
    /// this window, once the static constructor has run.
    /// </summary>
    static MainWindow()
    {
        EventManager.RegisterClassHandler(
            typeof(Microsoft.Web.WebView2.Wpf.WebView2),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(FluxHomeArtwork_WebViewLoaded));
    }

    private static void FluxHomeArtwork_WebViewLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Microsoft.Web.WebView2.Wpf.WebView2 view)
        {
            return;
        }

        // WPF can raise Loaded more than once for the same element, such as when it is re-added to
        // the tree, so this check stops the handler from being subscribed twice.
        if (FluxHomeArtworkHookedViews.TryGetValue(view, out _))
        {
            return;
        }

        FluxHomeArtworkHookedViews.Add(view, new FluxHomeArtworkHookMarker());
        // Runs before the first injection, so the file exists by the time the page can request it.
        PrepareFluxHomeArtworkFile();
        view.NavigationCompleted += FluxHomeArtwork_NavigationCompleted;
        // Fire-and-forget, since the call catches its own exceptions. If CoreWebView2 is not
        // created yet, it returns at once and injection waits for the first completed navigation.
        _ = ApplyFluxHomeArtworkAsync(view);
    }

    /// <summary>
    /// async void is forced by the event signature; ApplyFluxHomeArtworkAsync catches everything
    /// inside its body, so nothing reaches the dispatcher.
    /// </summary>
    private static async void FluxHomeArtwork_NavigationCompleted(
        object? sender,
        CoreWebView2NavigationCompletedEventArgs e)
    {
        if (sender is Microsoft.Web.WebView2.Wpf.WebView2 view)
        {
            // Each completed navigation brings a new document without the injected nodes, so the
            // script must run again.
            await ApplyFluxHomeArtworkAsync(view);
        }
    }

    private static void PrepareFluxHomeArtworkFile()
    {
        lock (FluxHomeArtworkFileLock)
        {
            if (_fluxHomeArtworkFilePrepared)
            {
                return;
            }

            // Any path, directory or IO failure is swallowed; the flag stays false, so the next
            // newly hooked view tries again.
            try
            {
                var root = IOPath.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    AppDataFolderName,
                    "FluxHome");
                Directory.CreateDirectory(root);

                var assetPath = IOPath.Combine(root, "flux-listen-console-home.webp");
                var bytes = Convert.FromBase64String(FluxHomeArtworkWebpBase64);
                // Rewrites the file only when it is missing or its bytes differ, avoiding a write
                // on every start.
                if (!File.Exists(assetPath) || !File.ReadAllBytes(assetPath).AsSpan().SequenceEqual(bytes))
                {
                    File.WriteAllBytes(assetPath, bytes);
                }

                _fluxHomeArtworkFilePrepared = true;
            }
            catch
            {
            }
        }
    }

    private static async Task ApplyFluxHomeArtworkAsync(Microsoft.Web.WebView2.Wpf.WebView2 view)
    {
        try
        {
            // Nothing to do until the browser core exists and an address has been set.
            if (view.CoreWebView2 is null || view.Source is null)
            {
                return;
            }

            // Host comparison ignores case, so a host differing from FluxHomeHost only in letter
            // case still qualifies.
            if (!Uri.TryCreate(view.Source.ToString(), UriKind.Absolute, out var currentUri) ||
                !currentUri.Host.Equals(FluxHomeHost, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The script re-checks the hostname inside the page and creates the style and the div
            // only when their ids are absent, so repeated runs on one document add nothing. The
            // div is prepended to body, fixed at z-index 0 with pointer events off, while .page
            // sits at z-index 2 so content stays above and clickable. The image URL is relative to
            // the page address and matches the file name written above. Opacity drops from 0.24 to
            // 0.17 below 800px width, and to 0.12 when reduced transparency is requested.
            await view.CoreWebView2.ExecuteScriptAsync(
                """
                (() => {
                    if (window.location.hostname !== "flux.home" || !document.body || !document.head) {
                        return;
                    }

                    const artworkId = "flux-home-listen-artwork";
                    const styleId = "flux-home-listen-artwork-style";

                    if (!document.getElementById(styleId)) {
                        const style = document.createElement("style");
                        style.id = styleId;
                        style.textContent = `
                            :root {
                                --flux-listen-artwork-opacity: 0.24;
                            }

                            body {
                                position: relative !important;
                                isolation: isolate;
                            }

                            #${artworkId} {
                                position: fixed;
                                inset: 0;
                                z-index: 0;
                                pointer-events: none;
                                overflow: hidden;
                                opacity: var(--flux-listen-artwork-opacity);
                                background-image: url("flux-listen-console-home.webp");
                                background-repeat: no-repeat;
                                background-size: cover;
                                background-position: 30% center;
                            }

                            #${artworkId}::after {
                                content: "";
                                position: absolute;
                                inset: 0;
                                background:
                                    radial-gradient(
                                        circle at 47% 48%,
                                        rgba(4, 5, 13, 0.16) 0%,
                                        rgba(4, 5, 13, 0.46) 54%,
                                        rgba(4, 5, 13, 0.84) 100%),
                                    linear-gradient(
                                        90deg,
                                        rgba(4, 5, 13, 0.18) 0%,
                                        rgba(4, 5, 13, 0.38) 48%,
                                        rgba(4, 5, 13, 0.82) 100%);
                            }

                            .page {
                                position: relative !important;
                                z-index: 2 !important;
                            }

                            .panel {
                                background: rgba(5, 7, 19, 0.74) !important;
                                box-shadow:
                                    0 28px 90px rgba(0, 0, 0, 0.42),
                                    inset 0 1px 0 rgba(255, 255, 255, 0.055) !important;
                                -webkit-backdrop-filter: blur(7px);
                                backdrop-filter: blur(7px);
                            }

                            @media (max-width: 800px) {
                                :root {
                                    --flux-listen-artwork-opacity: 0.17;
                                }

                                #${artworkId} {
                                    background-position: 38% center;
                                }

                                .panel {
                                    background: rgba(5, 7, 19, 0.84) !important;
                                }
                            }

                            @media (prefers-reduced-transparency: reduce) {
                                :root {
                                    --flux-listen-artwork-opacity: 0.12;
                                }

                                .panel {
                                    background: rgba(5, 7, 19, 0.94) !important;
                                    -webkit-backdrop-filter: none;
                                    backdrop-filter: none;
                                }
                            }
                        `;
                        document.head.appendChild(style);
                    }

                    if (!document.getElementById(artworkId)) {
                        const artwork = document.createElement("div");
                        artwork.id = artworkId;
                        artwork.setAttribute("aria-hidden", "true");
                        document.body.prepend(artwork);
                    }
                })();
                """);
        }
        catch
        {
            // Decorative artwork should never break navigation.
        }
    }
}
