/*
 * Builds the pre-flight briefing view, fetches METAR text and live ATC frequencies, and handles
 * the Settings panel's navigation for the main window. The briefing merges the selected or active
 * booking with the current OFP into titled label/value cards. METAR requests come from the lookup
 * box, the departure/arrival buttons or a 30-minute timer, and each result replaces the previous
 * card. ATC lookups take DEP/ARR ICAO codes, a route hint and a network, download that network's
 * live controller list, filter stations by airport, route and region, then print a deduplicated,
 * sorted list. Settings remembers which panel was visible so the back button can return to it.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using aldeZa.Models;
using aldeZa.Services;
using aldeZa.Services.Flight;

namespace aldeZa.Views;

public partial class MainWindow : Window
{
    // ══════════════════════════════════════════════════════════
    //  PRE-FLIGHT REVIEW POPULATION
    // ══════════════════════════════════════════════════════════

    private void PopulateBriefingReview()
    {
        // Clearing first makes every call a full rebuild, so repeated calls replace the sections
        // instead of appending duplicates.
        BriefingContent.Children.Clear();

        // A booking picked in the UI takes precedence over the one attached to the running flight;
        // the OFP alone is enough to produce a briefing.
        var booking = _selectedBooking ?? _flight.ActiveBooking;
        var ofp = _currentOfp;

        if (booking == null && ofp == null)
        {
            LblBriefingEmpty.Visibility = Visibility.Visible;
            return;
        }
        LblBriefingEmpty.Visibility = Visibility.Collapsed;

        // Weight unit
        var wu = _pfUseKg ? "kg" : "lbs";
        // OFP weights are held in pounds, so the factor is a divisor: 10000 lbs / 2.20462 shows
        // 4536 in kg mode, while lbs mode divides by 1.
        var wuFactor = _pfUseKg ? 2.20462 : 1.0;

        // --- Flight Plan ---
        var items = new List<(string, string)>
        {
            ("Flight", booking?.IsFreeFlight == true ? "Free Flight" : (!string.IsNullOrWhiteSpace(booking?.FlightNumber) ? booking!.FlightNumber : ofp?.FlightNumber ?? "—")),
            ("Flight Rules", ofp?.FlightRules ?? booking?.FlightRules ?? "—"),
            ("Network", _flight.Network ?? "OFFLINE"),
        };

        // Names come from the booking when there is one, otherwise from the OFP; the OFP runway is
        // appended in either case, giving text ending in "  (RWY 16R)".
        var depText = booking != null
            ? $"{booking.DepartureIcao} — {booking.DepartureName}"
            : !string.IsNullOrEmpty(ofp?.DepartureIcao) ? $"{ofp!.DepartureIcao} — {ofp.DepartureName}" : "—";
        if (!string.IsNullOrEmpty(ofp?.DepartureRunway)) depText += $"  (RWY {ofp.DepartureRunway})";
        items.Add(("Departure", depText));

        var arrText = booking != null
            ? $"{booking.ArrivalIcao} — {booking.ArrivalName}"
            : !string.IsNullOrEmpty(ofp?.ArrivalIcao) ? $"{ofp!.ArrivalIcao} — {ofp.ArrivalName}" : "—";
        if (!string.IsNullOrEmpty(ofp?.ArrivalRunway)) arrText += $"  (RWY {ofp.ArrivalRunway})";
        items.Add(("Arrival", arrText));

        // The flight's aircraft override wins over the OFP type, which wins over the booking type.
        items.Add(("Aircraft Type", !string.IsNullOrEmpty(_flight.OverrideAircraftIcao)
            ? _flight.OverrideAircraftIcao
            : !string.IsNullOrEmpty(ofp?.AircraftIcao) ? ofp!.AircraftIcao : booking?.AircraftTypeIcao ?? "—"));
        // Shows only the ICAO when the OFP has no alternate name.
        items.Add(("Alternate", !string.IsNullOrEmpty(ofp?.AlternateIcao)
            ? (string.IsNullOrEmpty(ofp.AlternateName) ? ofp.AlternateIcao : $"{ofp.AlternateIcao} — {ofp.AlternateName}")
            : "—"));

        // The OFP distance is used only when positive; otherwise the booking distance, and a
        // result of 0 shows a dash.
        var distNm = ofp?.DistanceNm > 0 ? ofp.DistanceNm : (double)(booking?.DistanceNm ?? 0);
        items.Add(("Distance", distNm > 0 ? $"{distNm:F0} nm" : "—"));
        var cruiseFt = ofp?.CruiseAltitudeFt ?? 0;
        items.Add(("Cruise Altitude", cruiseFt > 0 ? $"{cruiseFt:N0} ft" : "—"));
        // Mach 0.78 with 450 kts TAS gives "M0.78 / 450 kts TAS"; with no Mach but a TAS, only
        // "450 kts TAS".
        var cruiseStr = ofp != null && ofp.CruiseMach > 0
            ? $"M{ofp.CruiseMach:F2}" + (ofp.CruiseTasKts > 0 ? $" / {ofp.CruiseTasKts} kts TAS" : "")
            : ofp?.CruiseTasKts > 0 ? $"{ofp!.CruiseTasKts} kts TAS" : "—";
        items.Add(("Cruise Speed", cruiseStr));
        // Falls back to the en-route time when no block time is given; 135 minutes formats as "2h
        // 15m".
        var blockMin = ofp?.EstBlockTimeMin > 0 ? ofp!.EstBlockTimeMin : (ofp?.EstTimeEnrouteMin ?? 0);
        items.Add(("Block Time", blockMin > 0 ? $"{blockMin / 60}h {blockMin % 60:D2}m" : "—"));

        // Event leg notes appear only when a booking exists and its notes are not blank.
        if (booking != null && !string.IsNullOrWhiteSpace(booking.EventLegNotes))
            items.Add(("Leg Notes", booking.EventLegNotes));

        // Sections appear in BriefingContent in the order these calls are made.
        AddBriefingSection("Flight Plan", items);

        // --- Route ---
        var routeItems = new List<(string, string)>
        {
            ("Route", string.IsNullOrWhiteSpace(ofp?.RouteText) ? "—" : ofp!.RouteText),
        };
        // Item 18 gets a row only when the OFP has one, while the route row always exists and
        // shows a dash when empty.
        if (!string.IsNullOrWhiteSpace(ofp?.Item18))
            routeItems.Add(("Item 18", ofp.Item18));
        AddBriefingSection("Route", routeItems);

        // --- Weight & Fuel ---
        var wfItems = new List<(string, string)>
        {
            ("Passengers", ofp?.Passengers > 0 ? ofp.Passengers.ToString() : "—"),
            ($"Cargo ({wu})", ofp != null && ofp.CargoLbs > 0 ? (ofp.CargoLbs / wuFactor).ToString("F0") : "—"),
            ($"ZFW ({wu})",   ofp != null && ofp.ZfwLbs > 0 ? (ofp.ZfwLbs / wuFactor).ToString("F0") : "—"),
            ($"TOW ({wu})",   ofp != null && ofp.TowLbs > 0 ? (ofp.TowLbs / wuFactor).ToString("F0") : "—"),
            ($"Fuel Ramp ({wu})", ofp != null && ofp.FuelRampLbs > 0 ? (ofp.FuelRampLbs / wuFactor).ToString("F0") : "—"),
        };
        // Every weight row uses the same divisor and unit suffix chosen at the top, so labels and
        // values stay in one unit.
        AddBriefingSection("Weight & Fuel", wfItems);
    }

    /// <summary>
    /// Each item becomes a two-column row with a fixed 130-pixel label column and a value column
    /// that takes the remaining width and wraps. FindResource throws if a named style or brush is
    /// missing from the window's resources.
    /// </summary>
    private void AddBriefingSection(string title, List<(string Label, string Value)> items)
    {
        var border = new Border
        {
            Background = (Brush)FindResource("MantleBrush"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 8),
        };

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("SectionHeaderStyle") });

        foreach (var (label, value) in items)
        {
            var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var lbl = new TextBlock
            {
                Text = label,
                Style = (Style)FindResource("BodyTextStyle"),
                Foreground = (Brush)FindResource("SubtextBrush"),
            };
            Grid.SetColumn(lbl, 0);

            // Empty values are replaced by a dash here, so callers can pass empty strings.
            var val = new TextBlock
            {
                Text = string.IsNullOrEmpty(value) ? "—" : value,
                Style = (Style)FindResource("BodyTextStyle"),
                TextWrapping = TextWrapping.Wrap,
                IsHitTestVisible = true,
            };
            Grid.SetColumn(val, 1);

            grid.Children.Add(lbl);
            grid.Children.Add(val);
            panel.Children.Add(grid);
        }

        border.Child = panel;
        BriefingContent.Children.Add(border);
    }

    private static async Task<string?> FetchMetarRawAsync(string icao)
    {
        // The ICAO is URL-escaped before it goes into the query string.
        var url = $"https://metar.vatsim.net/metar.php?id={Uri.EscapeDataString(icao)}";
        // A request that runs past 10 seconds is cancelled; the exception reaches
        // FetchAndDisplayMetar's catch block, which shows it as an error.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return await _metarHttp.GetStringAsync(url, cts.Token);
    }

    private void StartMetarAutoRefresh()
    {
        // The previous timer is stopped before it is replaced, so repeated calls leave one timer
        // ticking.
        _metarTimer?.Stop();
        _metarTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        // DispatcherTimer ticks on the UI thread, so the handler can read the lookup text box
        // directly.
        _metarTimer.Tick += (s, e) => RefreshCurrentMetar();
        _metarTimer.Start();
    }

    private void RefreshCurrentMetar()
    {
        // Only four-character entries are fetched; shorter or longer text is ignored with no
        // message.
        var icao = TxtMetarIcao.Text.Trim().ToUpper();
        if (icao.Length == 4)
            _ = FetchAndDisplayMetar(icao);
    }

    private void BtnFetchMetar_Click(object sender, RoutedEventArgs e)
    {
        RefreshCurrentMetar();
    }

    private void TxtMetarIcao_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) RefreshCurrentMetar();
    }

    private void BtnMetarDep_Click(object sender, RoutedEventArgs e)
    {
        // Uses the selected booking only, not the flight's active booking, and does nothing when
        // no booking is selected.
        var icao = _selectedBooking?.DepartureIcao;
        if (!string.IsNullOrEmpty(icao))
        {
            TxtMetarIcao.Text = icao;
            // Also fills the ATC departure box, so a later frequency lookup uses the same airport.
            TxtAtcDep.Text = icao;
            _ = FetchAndDisplayMetar(icao);
        }
    }

    private void BtnMetarArr_Click(object sender, RoutedEventArgs e)
    {
        var icao = _selectedBooking?.ArrivalIcao;
        if (!string.IsNullOrEmpty(icao))
        {
            TxtMetarIcao.Text = icao;
            TxtAtcArr.Text = icao;
            _ = FetchAndDisplayMetar(icao);
        }
    }

    /// <summary>
    /// Fills only empty ATC boxes, so codes the user has typed are never overwritten.
    /// </summary>
    private void SeedAtcNotepadFromCurrentFlight()
    {
        if (_selectedBooking != null)
        {
            if (string.IsNullOrWhiteSpace(TxtAtcDep.Text) && !string.IsNullOrWhiteSpace(_selectedBooking.DepartureIcao))
                TxtAtcDep.Text = _selectedBooking.DepartureIcao.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(TxtAtcArr.Text) && !string.IsNullOrWhiteSpace(_selectedBooking.ArrivalIcao))
                TxtAtcArr.Text = _selectedBooking.ArrivalIcao.Trim().ToUpperInvariant();
            // With a booking selected, the free-flight fields are never consulted, even if the
            // booking has no ICAO.
            return;
        }

        var depFf = TxtFfDep.Text.Trim().ToUpperInvariant();
        var arrFf = TxtFfArr.Text.Trim().ToUpperInvariant();
        // Free-flight codes are copied only when exactly four characters long after trimming.
        if (string.IsNullOrWhiteSpace(TxtAtcDep.Text) && depFf.Length == 4) TxtAtcDep.Text = depFf;
        if (string.IsNullOrWhiteSpace(TxtAtcArr.Text) && arrFf.Length == 4) TxtAtcArr.Text = arrFf;
    }

    /// <summary>
    /// An async void event handler, so the try/catch keeps a network or parse failure out of the
    /// dispatcher and shows it in the text box.
    /// </summary>
    private async void BtnAtcFetchFreq_Click(object sender, RoutedEventArgs e)
    {
        var dep = TxtAtcDep.Text.Trim().ToUpperInvariant();
        var arr = TxtAtcArr.Text.Trim().ToUpperInvariant();
        var routeHint = ResolveAtcRouteHint();
        var network = GetAtcSelectedNetwork();
        // The lookup proceeds when at least one of the two codes is four characters long.
        if (dep.Length != 4 && arr.Length != 4)
        {
            TxtAtcFrequencies.Text = "Inserisci DEP e/o ARR ICAO (4 lettere).";
            return;
        }
        // The other box, unless it also holds four letters, is ignored, so a partial entry
        // matches no station.
        if (dep.Length != 4) dep = "";
        if (arr.Length != 4) arr = "";

        TxtAtcFrequencies.Text = $"Loading live frequencies from {network}...";
        try
        {
            // Status messages from the lookup, such as the OFFLINE notice or "nothing found",
            // replace the loading text just like a real result.
            TxtAtcFrequencies.Text = await FetchLiveAtcFrequenciesAsync(dep, arr, network, routeHint);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to fetch live ATC frequencies for {Dep}/{Arr} on {Network}", dep, arr, network);
            TxtAtcFrequencies.Text = $"Errore fetch frequenze: {ex.Message}";
        }
    }

    /// <summary>
    /// The pre-flight route box is preferred while that panel is open, because it can hold edits
    /// not yet in the OFP.
    /// </summary>
    private string ResolveAtcRouteHint()
    {
        // Use whatever briefing data is already loaded — never open SimBrief here.
        if (PanelPreFlight.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(PfRoute.Text))
            return PfRoute.Text;
        if (!string.IsNullOrWhiteSpace(_currentOfp?.RouteText))
            return _currentOfp.RouteText;
        return string.Empty;
    }

    /// <summary>
    /// Order: the running flight's network, then the combo box of whichever of the pre-flight or
    /// free-flight panels is visible, then either combo box regardless of visibility, and finally
    /// OFFLINE. For example, no active network, pre-flight hidden, free flight visible with "IVAO"
    /// selected returns "IVAO".
    /// </summary>
    private string GetAtcSelectedNetwork()
    {
        var active = (_flight.Network ?? string.Empty).Trim().ToUpperInvariant();
        if (active is "VATSIM" or "IVAO")
            return active;

        var pre = (CmbPfNetwork.SelectedItem as ComboBoxItem)?.Content?.ToString()?.Trim().ToUpperInvariant() ?? string.Empty;
        if (PanelPreFlight.Visibility == Visibility.Visible && pre is "VATSIM" or "IVAO")
            return pre;

        var free = (CmbFfNetwork.SelectedItem as ComboBoxItem)?.Content?.ToString()?.Trim().ToUpperInvariant() ?? string.Empty;
        if (PanelFreeFlight.Visibility == Visibility.Visible && free is "VATSIM" or "IVAO")
            return free;

        if (pre is "VATSIM" or "IVAO") return pre;
        if (free is "VATSIM" or "IVAO") return free;
        return "OFFLINE";
    }

    /// <summary>
    /// GetAtcSelectedNetwork only returns VATSIM, IVAO or OFFLINE, so anything that is not OFFLINE
    /// or IVAO here goes to VATSIM.
    /// </summary>
    private static async Task<string> FetchLiveAtcFrequenciesAsync(string dep, string arr, string network, string routeHint)
    {
        if (network == "OFFLINE")
            return "Network impostato su OFFLINE: nessuna frequenza live disponibile.";

        return network == "IVAO"
            ? await FetchIvaoAtcFrequenciesAsync(dep, arr, routeHint)
            : await FetchVatsimAtcFrequenciesAsync(dep, arr, routeHint);
    }

    private static async Task<string> FetchVatsimAtcFrequenciesAsync(string dep, string arr, string routeHint)
    {
        var json = await _vatsimHttp.GetStringAsync("https://data.vatsim.net/v3/vatsim-data.json");
        using var doc = JsonDocument.Parse(json);

        // A feed with no controllers array produces a message instead of an error.
        if (!doc.RootElement.TryGetProperty("controllers", out var controllers) || controllers.ValueKind != JsonValueKind.Array)
            return "Nessun dato controller disponibile da VATSIM.";

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lines = new List<string>();
        foreach (var controller in controllers.EnumerateArray())
        {
            // Controllers with either field missing are skipped one by one rather than failing the
            // whole list.
            if (!controller.TryGetProperty("callsign", out var csProp)) continue;
            if (!controller.TryGetProperty("frequency", out var freqProp)) continue;

            var callsign = (csProp.GetString() ?? string.Empty).Trim().ToUpperInvariant();
            var frequency = NormalizeFrequency((freqProp.GetString() ?? string.Empty).Trim());
            if (string.IsNullOrWhiteSpace(callsign) || string.IsNullOrWhiteSpace(frequency)) continue;
            if (!IsRelevantAtcCallsign(callsign, dep, arr, routeHint)) continue;

            // The callsign and frequency pair is the dedup key, so one station listed twice
            // appears once, while one callsign on two frequencies keeps both lines.
            var key = $"{callsign}|{frequency}";
            if (!seen.Add(key)) continue;

            // Padding the callsign to 20 characters lines up the frequency column in a monospace
            // box.
            lines.Add($"{callsign,-20} {frequency}");
        }

        if (lines.Count == 0)
            return "Nessuna frequenza live trovata (TWR/GND/APP/DEP/CTR/ACC) per la tratta indicata.";

        // The lines start with the callsign, so sorting orders them by callsign; the network name
        // goes above as a header.
        lines.Sort(StringComparer.OrdinalIgnoreCase);
        return "VATSIM" + Environment.NewLine + string.Join(Environment.NewLine, lines);
    }

    private static async Task<string> FetchIvaoAtcFrequenciesAsync(string dep, string arr, string routeHint)
    {
        var json = await _ivaoHttp.GetStringAsync("https://api.ivao.aero/v2/tracker/whazzup");
        using var doc = JsonDocument.Parse(json);
        // Returns a message rather than failing when no ATC array is found in any known location.
        if (!TryGetIvaoAtcArray(doc.RootElement, out var atcs))
            return "Nessun dato controller disponibile da IVAO.";

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lines = new List<string>();
        foreach (var atc in atcs.EnumerateArray())
        {
            // Property lookups accept both casings and numeric values, so a field that is missing
            // or of another type becomes an empty string and the entry is skipped.
            var callsign = GetJsonStringProperty(atc, "callsign", "Callsign").Trim().ToUpperInvariant();
            var frequency = NormalizeFrequency(GetIvaoFrequency(atc));
            if (string.IsNullOrWhiteSpace(callsign) || string.IsNullOrWhiteSpace(frequency)) continue;
            if (!IsRelevantAtcCallsign(callsign, dep, arr, routeHint)) continue;

            var key = $"{callsign}|{frequency}";
            if (!seen.Add(key)) continue;
            lines.Add($"{callsign,-20} {frequency}");
        }

        if (lines.Count == 0)
            return "Nessuna frequenza live trovata (TWR/GND/APP/DEP/CTR/ACC) per la tratta indicata su IVAO.";

        lines.Sort(StringComparer.OrdinalIgnoreCase);
        return "IVAO" + Environment.NewLine + string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// A frequency nested under atcSession is preferred; the top-level fields are tried only when
    /// that one is absent or blank.
    /// </summary>
    private static string GetIvaoFrequency(JsonElement atc)
    {
        if (atc.TryGetProperty("atcSession", out var session) && session.ValueKind == JsonValueKind.Object)
        {
            var freq = GetJsonStringProperty(session, "frequency", "Frequency", "freq");
            if (!string.IsNullOrWhiteSpace(freq)) return freq;
        }

        return GetJsonStringProperty(atc, "frequency", "Frequency", "freq");
    }

    /// <summary>
    /// Checks clients.atcs, clients.atc, root atcs and root atc, in that order, and returns the
    /// first one that is an array.
    /// </summary>
    private static bool TryGetIvaoAtcArray(JsonElement root, out JsonElement atcArray)
    {
        if (root.TryGetProperty("clients", out var clients) && clients.ValueKind == JsonValueKind.Object)
        {
            if (clients.TryGetProperty("atcs", out atcArray) && atcArray.ValueKind == JsonValueKind.Array) return true;
            if (clients.TryGetProperty("atc", out atcArray) && atcArray.ValueKind == JsonValueKind.Array) return true;
        }

        if (root.TryGetProperty("atcs", out atcArray) && atcArray.ValueKind == JsonValueKind.Array) return true;
        if (root.TryGetProperty("atc", out atcArray) && atcArray.ValueKind == JsonValueKind.Array) return true;

        // The out parameter must be assigned on every path, so it is reset to the default element
        // when no array matched.
        atcArray = default;
        return false;
    }

    /// <summary>
    /// The first listed name present with a string or number value wins; null, object or array
    /// values fall through to the next name, and numbers return their raw JSON text, such as
    /// "118.7".
    /// </summary>
    private static string GetJsonStringProperty(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (!element.TryGetProperty(name, out var prop)) continue;
            if (prop.ValueKind == JsonValueKind.String) return prop.GetString() ?? string.Empty;
            if (prop.ValueKind == JsonValueKind.Number) return prop.GetRawText();
        }

        return string.Empty;
    }

    private static string NormalizeFrequency(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        // Commas are accepted as decimal points, so "118,7" parses as 118.7 and becomes "118.700".
        if (double.TryParse(raw.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var mhz))
        {
            // Values over 1000 are read as kHz: 118700 becomes 118.700.
            if (mhz > 1000d) mhz /= 1000d;
            return mhz.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Text that does not parse is kept as trimmed text instead of being dropped.
        return raw.Trim();
    }

    /// <summary>
    /// A station matches when its callsign contains a route ICAO, DEP or ARR; failing that, a _CTR,
    /// _ACC or _FSS station matches when its callsign starts with the two-letter prefix of any of
    /// those codes. For example, DEP "LIRF" adds prefix "LI", so "LIRR_CTR" matches even though it
    /// names neither airport.
    /// </summary>
    private static bool IsRelevantAtcCallsign(string callsign, string dep, string arr, string routeHint)
    {
        var routeIcaos = ExtractRouteIcaoTokens(routeHint);
        foreach (var route in routeIcaos)
        {
            if (callsign.Contains(route, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // The length checks matter because Contains("") is always true, and the click handler
        // blanks codes that are not four letters.
        if ((dep.Length > 0 && callsign.Contains(dep, StringComparison.OrdinalIgnoreCase)) ||
            (arr.Length > 0 && callsign.Contains(arr, StringComparison.OrdinalIgnoreCase)))
            return true;

        if (callsign.EndsWith("_CTR", StringComparison.OrdinalIgnoreCase) ||
            callsign.EndsWith("_ACC", StringComparison.OrdinalIgnoreCase) ||
            callsign.EndsWith("_FSS", StringComparison.OrdinalIgnoreCase))
        {
            var regions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (dep.Length >= 2) regions.Add(dep[..2]);
            if (arr.Length >= 2) regions.Add(arr[..2]);
            foreach (var icao in routeIcaos)
            {
                if (icao.Length >= 2)
                    regions.Add(icao[..2]);
            }

            foreach (var region in regions)
            {
                if (callsign.StartsWith(region, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only four-character, all-letter chunks are kept, so "LIRF DCT TIBER UL995 LFPG" yields LIRF
    /// and LFPG and drops the airway, the waypoint and DCT.
    /// </summary>
    private static HashSet<string> ExtractRouteIcaoTokens(string routeHint)
    {
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(routeHint))
            return tokens;

        var chunks = routeHint.ToUpperInvariant().Split(
            [' ', '\t', '\r', '\n', '-', '>', '.', ',', ';', ':', '/', '\\', '(', ')', '[', ']', '{', '}'],
            StringSplitOptions.RemoveEmptyEntries);

        foreach (var chunk in chunks)
        {
            if (chunk.Length != 4) continue;
            if (!chunk.All(char.IsLetter)) continue;
            tokens.Add(chunk);
        }

        return tokens;
    }

    private async Task FetchAndDisplayMetar(string icao)
    {
        try
        {
            var result = await FetchMetarRawAsync(icao);
            // The old content is cleared only after the response arrives, so the previous card
            // stays visible while a request is in flight.
            MetarResults.Children.Clear();

            // A blank reply or one starting with "No METAR" gets a plain notice instead of a card.
            if (string.IsNullOrWhiteSpace(result) || result.StartsWith("No METAR"))
            {
                MetarResults.Children.Add(new TextBlock
                {
                    Text = $"No METAR available for {icao}",
                    FontSize = 12,
                    Foreground = (Brush)FindResource("SubtextBrush"),
                    Margin = new Thickness(0, 8, 0, 0),
                });
                return;
            }

            var metarRaw = result.Trim();

            var card = new Border
            {
                Background = (Brush)FindResource("Surface0Brush"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 8),
            };

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = icao,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("BlueBrush"),
                Margin = new Thickness(0, 0, 0, 6),
            });
            panel.Children.Add(new TextBlock
            {
                Text = metarRaw,
                FontSize = 13,
                Foreground = (Brush)FindResource("TextBrush"),
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Consolas"),
            });
            // The stamp uses local time, so it shows when this fetch finished, not the observation
            // time inside the METAR.
            panel.Children.Add(new TextBlock
            {
                Text = $"Updated: {DateTime.Now:HH:mm}",
                FontSize = 10,
                Foreground = (Brush)FindResource("SubtextBrush"),
                Margin = new Thickness(0, 6, 0, 0),
            });

            card.Child = panel;
            MetarResults.Children.Add(card);

            // Scroll to the newest METAR card
            card.BringIntoView();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to fetch METAR for {ICAO}", icao);
            // On failure the old card is removed, so a stale METAR is never left next to the error
            // message.
            MetarResults.Children.Clear();
            MetarResults.Children.Add(new TextBlock
            {
                Text = $"Error fetching METAR: {ex.Message}",
                FontSize = 12,
                Foreground = (Brush)FindResource("RedBrush"),
                Margin = new Thickness(0, 8, 0, 0),
            });
        }
    }

    /// <summary>
    /// Panels are checked in a fixed order and the first visible one wins; when none is visible,
    /// Dashboard is assumed.
    /// </summary>
    private string GetCurrentPanel()
    {
        if (PanelFlight.Visibility == Visibility.Visible) return "Flight";
        if (PanelPreFlight.Visibility == Visibility.Visible) return "PreFlight";
        if (PanelSummary.Visibility == Visibility.Visible) return "Summary";
        if (PanelLogbook.Visibility == Visibility.Visible) return "Logbook";
        if (PanelPirepDetail.Visibility == Visibility.Visible) return "PirepDetail";
        if (PanelSettings.Visibility == Visibility.Visible) return "Settings";
        return "Dashboard";
    }

    private void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        // This must be recorded before ShowPanel, because once Settings is visible GetCurrentPanel
        // would return "Settings".
        _panelBeforeSettings = GetCurrentPanel();
        // Settings are loaded before the panel is shown, so its controls already hold the stored
        // values when it appears.
        LoadSettings();
        ShowPanel("Settings");
    }

    private void BtnBackFromSettings_Click(object sender, RoutedEventArgs e)
    {
        // Returns to whatever panel was open when Settings was entered, using the name recorded on
        // entry.
        ShowPanel(_panelBeforeSettings);
    }
}
