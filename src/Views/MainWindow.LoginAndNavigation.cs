/*
 * Drives the main window from sign-in to sign-out, plus panel switching and the paged logbook. A
 * login click checks the fields, rewrites the server address to https, calls the API and, on
 * success, hands off to ShowApp. ShowApp loads the pilot profile and transit state, starts
 * simulator auto-detection and the timers, and begins update checks and event-banner rotation.
 * Logout stops those timers and handlers in turn and brings back the login panel. ShowPanel
 * toggles every panel's visibility and keeps the sidebar highlight and back-to-track button in
 * step, while _logbookPage and _logbookTotal are shared by the logbook loader and its paging
 * buttons.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using aldeZa.Models;
using aldeZa.Services;
using aldeZa.Services.Flight;
using aldeZa.Services.Simulator;

namespace aldeZa.Views;

public partial class MainWindow
{
    // ══════════════════════════════════════
    // Login / Auth events
    // ══════════════════════════════════════

    private async void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        // Server and username are trimmed but the password is taken verbatim, so leading or
        // trailing spaces in it count.
        var server = TxtServer.Text.Trim();
        var username = TxtUsername.Text.Trim();
        var password = TxtPassword.Password;

        // Any blank field stops here before a request is made, and the button is never disabled on
        // this path.
        if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            LblError.Text = "Tutti i campi sono obbligatori";
            return;
        }

        // Enforce HTTPS
        if (!server.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            if (server.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                server = "https://" + server.Substring(7); // replace http with https
                TxtServer.Text = server;
            }
            else
            {
                server = "https://" + server; // add https
                TxtServer.Text = server;
            }
        }

        LblError.Text = "";
        // The button stays disabled for the whole await so repeated clicks cannot start parallel
        // logins; the finally block restores it on every outcome.
        BtnLogin.IsEnabled = false;
        BtnLogin.Content = "Connessione…";

        try
        {
            await _api.LoginAsync(server, username, password);
            // Credentials are saved only after LoginAsync returns without throwing, so a failed
            // attempt never overwrites stored ones.
            SaveCredentials();
            ShowApp();
        }
        catch (Exception ex)
        {
            var msg = ex.Message;
            // Errors are classified by searching the exception text: a 401 or 403 anywhere in it
            // means bad credentials, and the word "connection" in any case means the server was
            // not reached.
            if (msg.Contains("401") || msg.Contains("403"))
            {
                LblError.Text = "Credenziali non valide";
            }
            else if (msg.Contains("connection", StringComparison.OrdinalIgnoreCase))
            {
                LblError.Text = "Impossibile raggiungere il server";
            }
            else
            {
                // Other messages are cut to their first 80 characters so a long exception text
                // cannot stretch the error label.
                LblError.Text = "Errore: " + (msg.Length > 80 ? msg[..80] : msg);
            }
        }
        finally
        {
            BtnLogin.IsEnabled = true;
            BtnLogin.Content = "Login";
        }
    }

    /// <summary>
    /// Runs once a login has succeeded. The profile and transit loads each sit in their own try
    /// block, so a failure there only changes a label or flag and the later startup steps still
    /// run.
    /// </summary>
    private async void ShowApp()
    {
        LoginPanel.Visibility = Visibility.Collapsed;
        AppShell.Visibility = Visibility.Visible;
        // Hands the flight service the rules object the API client holds at this point, which is
        // why this runs after LoginAsync has completed.
        _flight.ApplyRulesConfig(_api.LastRules);

        // Load pilot profile
        try
        {
            var profile = await _api.GetMeAsync();
            LblPilot.Text = $"{profile.PilotId}  |  {profile.DisplayName}";
            // The short rank name is preferred and the full name is the fallback; when both are
            // empty the label shows a dash, and the tooltip carries the full name only when it
            // exists.
            var rankText = !string.IsNullOrEmpty(profile.RankShortName) ? profile.RankShortName : profile.RankName;
            LblRank.Text = string.IsNullOrEmpty(rankText) ? "—" : rankText;
            LblRank.ToolTip = string.IsNullOrEmpty(profile.RankName) ? null : profile.RankName;
            LblHub.Text = string.IsNullOrEmpty(profile.HubIcao) ? "—" : profile.HubIcao;
            LblFlights.Text = profile.TotalFlights.ToString();
            LblHours.Text = profile.TotalHours.ToString("F1");
            // The last airport is stored before the location label is refreshed, because
            // UpdatePilotLocationLabel reads this field.
            _pilotLastAirport = profile.LastAirport;
            UpdatePilotLocationLabel();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to load pilot info");
            LblPilot.Text = "Errore nel caricamento profilo pilota";
        }

        // Load pilot transit status
        try
        {
            var transit = await _api.GetTransitAsync();
            _pilotInTransit = transit.InTransit;
            UpdateTransitBanner(transit);
            // The location label is refreshed a second time so it reflects the transit flag set
            // just above.
            UpdatePilotLocationLabel();
        }
        catch
        {
            // Any failure is treated as "not in transit", and the transit banner is left
            // untouched.
            _pilotInTransit = false;
        }

        // Start sim auto-detection
        _sim.ConnectionChanged += OnSimConnectionChanged;
        _sim.StartAutoDetect();
        _timer.Start();

        // Pre-load checklist dropdown
        InitChecklistDropdown();

        // Load upcoming bookings
        await LoadBookings();

        // Check for crash-recoverable flight
        CheckRecoverableFlight();

        // Show banner if there are queued PIREPs from previous session
        UpdatePendingPirepBanner();

        // Silently retry any queued PIREPs in background
        _ = _flight.FlushPendingPirepsAsync();

        // Check for client update
        _ = CheckForUpdateAsync();

        // Auto-recheck for update every 15 minutes
        _updateCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        // A new timer is created on every ShowApp call; logout stops the current one.
        _updateCheckTimer.Tick += async (_, _) =>
        {
            await CheckForUpdateAsync();
        };
        _updateCheckTimer.Start();

        // Load event banner
        _ = LoadEventBannersAsync();
    }

    private async Task CheckForUpdateAsync()
    {
        try
        {
            var info = await _api.CheckClientVersionAsync();
            // CheckUpdate yields null when the server reports no newer version, and then the
            // banner is left as it is.
            var newer = UpdateService.CheckUpdate(info);
            if (newer != null)
            {
                // The restart note is added only while a flight is being tracked.
                var extra = _flight.State == FlightState.Tracking
                    ? "  (il volo in corso verrà ripreso dopo il riavvio)"
                    : "";
                LblUpdateText.Text = $"Nuova versione {newer.Version} disponibile!  {newer.Changelog}{extra}";
                UpdateBanner.Visibility = Visibility.Visible;
                Serilog.Log.Information("Update available: {Version}", newer.Version);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Update check failed");
        }
    }

    private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The version is fetched again instead of reusing the banner's result, so the download
        // always targets the current release. No try block is needed: CheckClientVersionAsync and
        // DownloadAndApplyAsync catch their own failures and answer null or false.
        var info = await _api.CheckClientVersionAsync();
        var newer = UpdateService.CheckUpdate(info);
        // Returns silently when the second check finds no newer version, for example if the
        // version data could not be fetched.
        if (newer == null) return;

        // Warn pilot if flight is active — it will be persisted and restored after restart
        if (_flight.State == FlightState.Tracking)
        {
            // Any answer other than Yes, including closing the dialog, cancels the update and
            // leaves the flight running.
            if (MessageBox.Show(
                "È disponibile un aggiornamento. Il volo in corso verrà salvato automaticamente e ripreso dopo il riavvio.\n\nVuoi aggiornare ora?",
                "Aggiornamento disponibile",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information) != MessageBoxResult.Yes)
                return;

            // Force immediate write of the flight state.
            _flight.ForceStateSave();
            Serilog.Log.Information("Flight state saved before update restart");
        }
        BtnUpdate.IsEnabled = false;
        BtnUpdate.Content = "Download 0%…";

        // The progress callback goes through Dispatcher.Invoke so a percentage reported from any
        // thread updates the button on the UI thread.
        var ok = await UpdateService.DownloadAndApplyAsync(
            newer.DownloadUrl,
            pct => Dispatcher.Invoke(() => BtnUpdate.Content = $"Download {pct}%…"),
            newer.Sha256);

        if (ok)
        {
            // The application exits only after the download has been applied successfully.
            Application.Current.Shutdown();
        }
        else
        {
            // A null LastError falls back to a generic text; the button is re-enabled and the
            // detail is shown as its tooltip so the user can retry.
            var detail = UpdateService.LastError ?? "Errore sconosciuto";
            BtnUpdate.Content = "Errore — Riprova";
            BtnUpdate.ToolTip = detail;
            BtnUpdate.IsEnabled = true;
            Serilog.Log.Warning("Update failed: {Error}", detail);
        }
    }

    private async Task LoadEventBannersAsync()
    {
        try
        {
            var items = await _api.GetEventBannersAsync();
            // A null or empty list hides the banner and leaves any earlier items and index
            // unchanged.
            if (items is null || items.Count == 0)
            {
                EventBanner.Visibility = Visibility.Collapsed;
                return;
            }
            // A fresh list restarts the rotation at its first item.
            _bannerItems = items;
            _bannerIndex = 0;
            EventBanner.Visibility = Visibility.Visible;
            ShowNextBanner();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to load event banners");
        }
    }

    private void ShowNextBanner()
    {
        // This guard keeps the modulo below from dividing by zero on an empty list.
        if (_bannerItems.Count == 0) return;
        // The previous cycle timer is stopped before a new one can be created, so only one
        // rotation runs at a time.
        _bannerCycleTimer?.Stop();

        // The modulo keeps the index in range even if the list has shrunk, e.g. index 5 with 3
        // items selects item 2.
        var item = _bannerItems[_bannerIndex % _bannerItems.Count];

        // The text overlay is shown only for a non-blank caption, so an image-only banner has no
        // empty strip.
        if (!string.IsNullOrWhiteSpace(item.BannerText))
        {
            BannerText.Text = "✈  " + item.BannerText;
            BannerOverlay.Visibility = Visibility.Visible;
        }
        else
        {
            BannerText.Text = string.Empty;
            BannerOverlay.Visibility = Visibility.Collapsed;
        }

        // Only absolute https URLs are loaded; anything else clears the image rather than keeping
        // the previous banner's.
        if (!string.IsNullOrWhiteSpace(item.ImageUrl) &&
            Uri.TryCreate(item.ImageUrl, UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttps)
        {
            try
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = uri;
                // OnLoad caching reads the whole image when it is loaded, so the bitmap does not
                // keep the source open afterwards.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                BannerImage.Source = bitmap;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to load banner image");
                BannerImage.Source = null;
            }
        }
        else
        {
            BannerImage.Source = null;
        }

        // A single banner stays on screen with no timer; with more items the display cycles every
        // 4 seconds, e.g. 3 items show 0, 1, 2, 0 and so on.
        if (_bannerItems.Count > 1)
        {
            _bannerCycleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _bannerCycleTimer.Tick += (_, _) =>
            {
                // The tick stops its own timer, and ShowNextBanner then creates the next one, so
                // each timer fires exactly once.
                _bannerCycleTimer.Stop();
                _bannerIndex = (_bannerIndex + 1) % _bannerItems.Count;
                ShowNextBanner();
            };
            _bannerCycleTimer.Start();
        }
    }

    private void LblVersion_Click(object sender, MouseButtonEventArgs e)
    {
        try
        {
            var baseUrl = _api.BaseUrl.TrimEnd('/');
            // Without a base address there is nothing to open, so the click does nothing.
            if (string.IsNullOrEmpty(baseUrl)) return;

            var path = "/wp-json/sicacars/v1/client/changelog";
            if (Uri.TryCreate(baseUrl + path, UriKind.Absolute, out var validUri))
            {
                // Only allow http/https schemes
                if (validUri.Scheme == Uri.UriSchemeHttps || validUri.Scheme == Uri.UriSchemeHttp)
                {
                    // UseShellExecute hands the address to the system's default handler, normally
                    // the browser.
                    Process.Start(new ProcessStartInfo(validUri.AbsoluteUri) { UseShellExecute = true });
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure to open the page is logged and otherwise ignored, so a click never
            // crashes the window.
            Serilog.Log.Warning(ex, "Failed to open changelog URL");
        }
    }

    private void BtnLogout_Click(object sender, RoutedEventArgs e)
    {
        // Warn if a flight is active — logout would lose all tracking data.
        if (_flight.State == Services.Flight.FlightState.Tracking)
        {
            // Confirmation is asked only while tracking; in any other state logout goes ahead
            // immediately.
            if (MessageBox.Show(
                "Hai un volo attivo. Se esci, i dati del volo andranno persi.\n\nVuoi davvero uscire?",
                "Conferma logout",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }

        // All timers are stopped and the simulator handler is removed before the flight is aborted
        // and the session ended, so no tick or connection event can touch a flight that has been
        // dropped.
        _timer.Stop();
        if (_updateCheckTimer != null) _updateCheckTimer.Stop();
        if (_bannerCycleTimer != null) _bannerCycleTimer.Stop();
        _violationTimer.Stop();
        _sim.ConnectionChanged -= OnSimConnectionChanged;
        _sim.StopAutoDetect();
        _flight.AbortFlight();
        _api.Logout();

        AppShell.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        // Only the password is cleared; the server and username stay filled in for the next login.
        TxtPassword.Clear();
        LblError.Text = "";
        // Resetting to the dashboard means the next login does not reopen whatever panel was last
        // in use.
        ShowPanel("Dashboard");
    }

    // ══════════════════════════════════════
    // Sim connection events
    // ══════════════════════════════════════

    private void OnSimConnectionChanged(bool connected, SimulatorType simType)
    {
        // The whole update is marshalled to the UI thread because the labels can only be changed
        // there.
        Dispatcher.Invoke(() =>
        {
            if (connected)
            {
                var displayName = simType.ToDisplayName();
                // Warning when FSUIPC is not connected
                if (_sim.ActiveAdapter is SimConnectAdapter simConnect && !simConnect.IsFsuipcConnected)
                {
                    LblSim.Text = $"● {displayName} — FSUIPC mancante";
                    LblSim.Foreground = (Brush)FindResource("YellowBrush");
                    TSimStatus.Text = $"{displayName} (FSUIPC7 non avviato/installato)";
                    LblStatus.Text = $"Connesso a {displayName} — installa/avvia FSUIPC7 per poter avviare il volo.";
                }
                else
                {
                    LblSim.Text = $"● {displayName}";
                    LblSim.Foreground = (Brush)FindResource("GreenBrush");
                    TSimStatus.Text = displayName;
                    LblStatus.Text = $"Connesso a {displayName}";
                }
            }
            else
            {
                LblSim.Text = "● Sim non connesso";
                LblSim.Foreground = (Brush)FindResource("RedBrush");
                TSimStatus.Text = "Non connesso";
                LblStatus.Text = "Simulatore non connesso — avvia MSFS/X-Plane (e FSUIPC7 su MSFS).";
            }
        });
    }

    // ══════════════════════════════════════
    // Panel navigation
    // ══════════════════════════════════════

    private void ShowPanel(string panel)
    {
        // The checklist overlay and METAR panel are closed on every switch, even when the same
        // panel is requested again.
        ChecklistOverlay.Visibility = Visibility.Collapsed;
        PanelMetar.Visibility = Visibility.Collapsed;
        // Each panel is visible only when its exact name matches, so an unknown name hides every
        // main panel.
        PanelDashboard.Visibility = panel == "Dashboard" ? Visibility.Visible : Visibility.Collapsed;
        PanelPreFlight.Visibility = panel == "PreFlight" ? Visibility.Visible : Visibility.Collapsed;
        PanelFlight.Visibility = panel == "Flight" ? Visibility.Visible : Visibility.Collapsed;
        PanelSummary.Visibility = panel == "Summary" ? Visibility.Visible : Visibility.Collapsed;
        PanelLogbook.Visibility = panel == "Logbook" ? Visibility.Visible : Visibility.Collapsed;
        PanelPirepDetail.Visibility = panel == "PirepDetail" ? Visibility.Visible : Visibility.Collapsed;
        PanelSettings.Visibility = panel == "Settings" ? Visibility.Visible : Visibility.Collapsed;
        UpdateBackToTrackButton(panel);

        // Map every panel to its owning sidebar button.
        string? navTag = panel switch
        {
            "Dashboard" => "Dashboard",
            "Logbook" or "PirepDetail" => "Logbook",
            "Settings" => "Settings",
            // Pre‑flight and sub‑panels don't have their own buttons — keep Dashboard active
            "Flight" => "Dashboard",
            "PreFlight" => "Dashboard",
            "Summary" => "Dashboard",
            // Fallback: keep Dashboard active for any unknown panel
            _ => "Dashboard",
        };
        // The switch never gives null, and "Dashboard" has no entry in the sidebar button map, so
        // Dashboard-owned panels leave every listed button unmarked.
        UpdateSidebarActiveIndicator(navTag);

        // Hide dashboard sub-panels when switching away from Dashboard
        if (panel != "Dashboard")
        {
            // These sub-panels are only hidden here and never shown, so returning to the dashboard
            // keeps them collapsed.
            PanelRouteSearch.Visibility = Visibility.Collapsed;
            PanelEvents.Visibility = Visibility.Collapsed;
            PanelTours.Visibility = Visibility.Collapsed;
            PanelFreeFlight.Visibility = Visibility.Collapsed;
            PanelFerry.Visibility = Visibility.Collapsed;
        }

        // Stop METAR auto-refresh when leaving flight panel
        _metarTimer?.Stop();
    }

    private void UpdateBackToTrackButton(string currentPanel)
    {
        // The button appears only during tracking and on a panel other than Flight; the name is
        // compared without regard to case.
        var shouldShow = _flight.State == FlightState.Tracking &&
                         !string.Equals(currentPanel, "Flight", StringComparison.OrdinalIgnoreCase);

        BtnBackToTrack.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
        BtnBackToTrack.IsEnabled = shouldShow;
    }

    private void BtnBackToTrack_Click(object sender, RoutedEventArgs e)
    {
        // Rechecked at click time, since tracking may have ended after the button was shown.
        if (_flight.State == FlightState.Tracking)
        {
            ShowPanel("Flight");
            LblStatus.Text = "Tracking attivo";
        }
    }

    private void BtnDashboard_Click(object sender, RoutedEventArgs e) => ShowPanel("Dashboard");

    private void BtnSidebarToggle_Click(object sender, RoutedEventArgs e)
    {
        _sidebarExpanded = !_sidebarExpanded;
        // 180 units is the expanded width and 60 the collapsed one; collapsing hides every text
        // label, leaving only the buttons.
        var targetWidth = _sidebarExpanded ? 180.0 : 60.0;
        var visibility = _sidebarExpanded ? Visibility.Visible : Visibility.Collapsed;

        SidebarColumn.Width = new GridLength(targetWidth);
        LblNavTrack.Visibility = visibility;
        LblNavRoutes.Visibility = visibility;
        LblNavEvents.Visibility = visibility;
        LblNavTours.Visibility = visibility;
        LblNavFerry.Visibility = visibility;
        LblNavChecklist.Visibility = visibility;
        LblNavMetar.Visibility = visibility;
        LblNavBriefing.Visibility = visibility;
        LblNavLogbook.Visibility = visibility;
        LblNavSettings.Visibility = visibility;
        LblNavLogout.Visibility = visibility;
    }

    /// <summary>
    /// Marks the sidebar button matching <paramref name="navTag"/> as active (Tag = "__active__");
    /// every other button's Tag remains its own nav tag.
    /// </summary>
    private void UpdateSidebarActiveIndicator(string? navTag)
    {
        _activeNavTag = navTag;

        // The map is rebuilt on every call; a tag with no entry here, such as "Dashboard", matches
        // no button, so all of them keep their own tag.
        var buttons = new Dictionary<string, Button>
        {
            ["Routes"] = BtnNavRoutes, ["Events"] = BtnNavEvents, ["Tours"] = BtnNavTours,
            ["Ferry"] = BtnNavFerry, ["Checklist"] = BtnChecklist, ["Metar"] = BtnNavMetar,
            ["Logbook"] = BtnNavLogbook, ["Settings"] = BtnNavSettings
        };

        foreach (var kvp in buttons)
            kvp.Value.Tag = kvp.Key == navTag ? "__active__" : kvp.Key;
    }

    private void BtnLogbook_Click(object sender, RoutedEventArgs e)
    {
        // Opening the logbook always starts from page 1, whatever page was last shown.
        _logbookPage = 1;
        ShowPanel("Logbook");
        _ = LoadLogbook();
    }
    // ══════════════════════════════════════
    // Logbook
    // ══════════════════════════════════════

    private async Task LoadLogbook()
    {
        try
        {
            // Clearing before the request removes stale rows while the new page is loading.
            LogbookList.Children.Clear();
            // The requested page is snapshotted so the check below can tell whether the user paged
            // again during the await.
            var page = _logbookPage;
            var response = await _api.GetMyPirepsAsync(page, LogbookPerPage);
            // A reply for a page left meanwhile is dropped, and the list is cleared again so two
            // loads of the same page do not both append their rows.
            if (page != _logbookPage) return;
            LogbookList.Children.Clear();
            // The total is kept for BtnLogbookNext_Click, which works out the page count from it
            // without another request.
            _logbookTotal = response.Total;
            var items = response.Items;

            // An empty page shows a single placeholder line instead of rows.
            if (items.Count == 0)
            {
                LogbookList.Children.Add(new TextBlock
                {
                    Text = "No flights yet.",
                    FontSize = 12,
                    Foreground = (Brush)FindResource("SubtextBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 20, 0, 0)
                });
            }
            else
            {
                foreach (var f in items)
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
                    row.Cursor = System.Windows.Input.Cursors.Hand;

                    row.Children.Add(MakeLabel(f.DisplayDate, 90, "SubtextBrush"));
                    row.Children.Add(MakeLabel(f.FlightNumber, 80, "BlueBrush", true));
                    row.Children.Add(MakeLabel(f.DisplayRoute, 110, "TextBrush"));
                    row.Children.Add(MakeLabel(f.AircraftIcao, 60, "SubtextBrush"));
                    row.Children.Add(MakeLabel(f.DisplayBlockTime, 70, "SubtextBrush"));
                    row.Children.Add(MakeLabel($"{f.LandingRateFpm:F0} fpm", 80, "TextBrush"));
                    row.Children.Add(MakeLabel(f.DisplayScore, 50, "GreenBrush"));
                    row.Children.Add(MakeLabel(f.Status, 70, "SubtextBrush"));
                    // The PIREP id travels in the row's Tag and is read back as an int by
                    // LogbookRow_Click.
                    row.Tag = f.Id;
                    row.MouseLeftButtonUp += LogbookRow_Click;
                    // A transparent background makes the whole row clickable, gaps between labels
                    // included, not just the text.
                    row.Background = System.Windows.Media.Brushes.Transparent;
                    LogbookList.Children.Add(row);
                }
            }

            // The page count is rounded up and never below 1; with 45 flights and, say, 20 per
            // page, ceil(2.25) gives 3 pages, and 0 flights still gives "Page 1 / 1".
            var totalPages = Math.Max(1, (int)Math.Ceiling((double)_logbookTotal / LogbookPerPage));
            LblLogbookPage.Text = $"Page {_logbookPage} / {totalPages}";
            BtnLogbookPrev.IsEnabled = _logbookPage > 1;
            BtnLogbookNext.IsEnabled = _logbookPage < totalPages;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to load logbook");
        }
    }

    /// <summary>
    /// Fixed widths line up the columns across rows, and overlong text is cut with an ellipsis;
    /// FindResource throws if the brush key is missing.
    /// </summary>
    private TextBlock MakeLabel(string text, double width, string brush, bool bold = false)
    {
        return new TextBlock
        {
            Text = text,
            Width = width,
            FontSize = 12,
            FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            Foreground = (System.Windows.Media.Brush)FindResource(brush),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    private void BtnLogbookPrev_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens on page 1, so the page number never drops below 1.
        if (_logbookPage > 1) { _logbookPage--; _ = LoadLogbook(); }
    }

    private void BtnLogbookNext_Click(object sender, RoutedEventArgs e)
    {
        // Uses the total from the last successful load, so the page limit can lag behind the
        // server until the next load.
        var totalPages = Math.Max(1, (int)Math.Ceiling((double)_logbookTotal / LogbookPerPage));
        if (_logbookPage < totalPages) { _logbookPage++; _ = LoadLogbook(); }
    }

    private void LogbookRow_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks on anything without an int Tag, such as the placeholder text, are ignored.
        if (sender is FrameworkElement fe && fe.Tag is int pirepId)
        {
            ShowPanel("PirepDetail");
            _ = LoadPirepDetail(pirepId);
        }
    }

    private void BtnPirepDetailBack_Click(object sender, RoutedEventArgs e)
    {
        // Only visibility changes here: the logbook rows already built stay in place and are not
        // fetched again.
        ShowPanel("Logbook");
    }
}
