/*
 * Code-behind for the main window's ferry, pre-flight, flight-log and summary panels: it turns
 * clicks and selections into `_api` and `_flight` calls and writes the results back into labels
 * and panels. The ferry section goes from airport choice to aircraft list, to a live cost
 * estimate, then to a request. Its table and my-requests list reload after every successful
 * request or cancel. Pre-flight imports from SimBrief or a plan file both merge into the shared
 * `_currentOfp` and then redraw through `ShowPreFlight`. At flight end, abort, submit and discard
 * each reset the flight state, map and ATC scratchpad before going back to the Dashboard.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Extensions.DependencyInjection;
using aldeZa.Models;
using aldeZa.Services;
using aldeZa.Services.Flight;
using Serilog;

namespace aldeZa.Views;

public partial class MainWindow : System.Windows.Window
{
    #region Ferry request

    // Selected request row — used by the Cancel button to know which id to abort.
    private MyFerryRequestItem? _selectedMyRequest;

    private void LstMyRequests_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The `as` cast yields null when nothing is selected, or the item is not a
        // `MyFerryRequestItem`, so the Cancel button is disabled in both cases.
        _selectedMyRequest = LstMyRequests.SelectedItem as MyFerryRequestItem;
        // Only enable Cancel for cancellable rows.
        BtnCancelFerryReq.IsEnabled =
            _selectedMyRequest is not null && _selectedMyRequest.Cancellable;
    }

    private async void BtnCancelFerryReq_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Re-checks the selection and `Cancellable` because the handler can still be reached after
        // the row's state has changed.
        if (_selectedMyRequest is null || !_selectedMyRequest.Cancellable) return;

        // A request in the "moving" state gets a longer warning about partial refund and return
        // time; every other cancellable status gets the short question.
        var msg = _selectedMyRequest.Status == "moving"
            ? "Annullare questo ferry? Riceverai un rimborso parziale (solo la tratta non percorsa) e l'aereo impiegherà lo stesso tempo per tornare indietro."
            : "Annullare questa richiesta ferry?";
        var confirm = System.Windows.MessageBox.Show(msg, "Annulla ferry",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            // Disabled during the call to block a second cancel. On success it stays disabled
            // until a new selection change enables it again.
            BtnCancelFerryReq.IsEnabled = false;
            var result = await _api.CancelFerryAsync(_selectedMyRequest.Id);
            if (result.Success)
            {
                // Refund and return parts are added only when positive. For example, Refund 12.5
                // and ReturnMinutes 0 give "✅ Ferry annullato. Rimborso: $12.50".
                var refundInfo = result.Refund > 0 ? $" Rimborso: ${result.Refund:F2}" : "";
                var returnInfo = result.ReturnMinutes > 0 ? $" Rientro in ~{result.ReturnMinutes} min." : "";
                LblMyRequestsStatus.Text = $"✅ Ferry annullato.{refundInfo}{returnInfo}";
                // Both lists are reloaded so the cancelled row and the aircraft's ferry state
                // match the server.
                LoadMyFerryRequests();
                LoadFerries();
            }
            else
            {
                // Prefers the server's Message, then Error, then a generic text. The button is
                // re-enabled so the user can retry.
                LblMyRequestsStatus.Text = result.Message ?? result.Error ?? "Errore.";
                BtnCancelFerryReq.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            LblMyRequestsStatus.Text = "Errore: " + ex.Message;
            Serilog.Log.Error(ex, "Cancel ferry request failed");
            BtnCancelFerryReq.IsEnabled = true;
        }
    }

    private async void CmbFerryReqAirport_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Cleared first so aircraft from the previously chosen airport never stay listed while the
        // new list loads or when the selection is not an airport.
        CmbFerryReqAircraft.ItemsSource = null;
        if (CmbFerryReqAirport.SelectedItem is not AirportWithAircraftInfo apt) return;
        try
        {
            LblFerryReqStatus.Text = "Caricamento aerei…";
            var resp = await _api.GetAircraftAtAirportAsync(apt.Icao);
            CmbFerryReqAircraft.ItemsSource = resp.Items;
            // Preselects the first aircraft so an estimate can be computed without a further
            // click; an empty list leaves nothing selected.
            if (resp.Items.Count > 0) CmbFerryReqAircraft.SelectedIndex = 0;
            LblFerryReqStatus.Text = $"{resp.Items.Count} aerei disponibili a {apt.Icao}";
            // Fire-and-forget: `RefreshFerryEstimate` catches its own exceptions and reports them
            // in `LblFerryEstimate`.
            _ = RefreshFerryEstimate();
        }
        catch (Exception ex)
        {
            LblFerryReqStatus.Text = "Errore nel caricamento aerei.";
            Serilog.Log.Error(ex, "Failed to load aircraft at airport {Icao}", apt.Icao);
        }
    }

    private async void BtnFerryRequest_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A request needs an aircraft; without one, only a status hint is shown.
        if (CmbFerryReqAircraft.SelectedItem is not AircraftAtAirportInfo aircraft)
        {
            LblFerryReqStatus.Text = "Seleziona un aereo.";
            return;
        }
        var dest = TxtFerryReqDest.Text.Trim().ToUpperInvariant();
        // Destinations shorter than 3 characters are sent as null. For example, " lirf " becomes
        // "LIRF", while "ab" becomes null.
        var destIcao = dest.Length >= 3 ? dest : null;

        // Determine ferry mode from the dropdown
        var mode = "request"; // default = free
        // The mode comes from the selected item's Tag string. If there is no selection or the Tag
        // is not a string, "request" stays in place.
        if (CmbFerryReqMode.SelectedItem is System.Windows.Controls.ComboBoxItem modeItem
            && modeItem.Tag is string modeTag)
            mode = modeTag;

        try
        {
            BtnFerryRequest.IsEnabled = false;
            // For the status text only: when no destination is typed, the pilot's last known
            // airport is shown, or "?" if that is unknown too.
            var destLabel = destIcao ?? _pilotLastAirport ?? "?";
            LblFerryReqStatus.Text = $"Richiesta ferry per {aircraft.Registration} → {destLabel}…";
            var resp = await _api.CreateFerryRequestAsync(aircraft.Id, destIcao, mode);

            if (resp.Success)
            {
                // Uses a soft `as` cast so a missing brush resource keeps the current colour
                // instead of throwing.
                LblFerryReqStatus.Foreground = FindResource("GreenBrush") as System.Windows.Media.Brush ?? LblFerryReqStatus.Foreground;
                LblFerryReqStatus.Text = resp.Message ?? $"✅ Ferry richiesto per {aircraft.Registration}!";
                // Refresh the ferry table and my-requests immediately
                LoadFerries();
                LoadMyFerryRequests();
                // These returns still pass through the finally block, so the button is re-enabled
                // on every path.
                return;
            }
            else
            {
                LblFerryReqStatus.Text = resp.Message ?? resp.Error ?? "Errore nella richiesta.";
                return;
            }
        }
        catch (Exception ex)
        {
            LblFerryReqStatus.Text = "Errore: " + ex.Message;
            Serilog.Log.Error(ex, "Ferry request failed for aircraft {Id} mode {Mode}", aircraft.Id, mode);
        }
        finally
        {
            BtnFerryRequest.IsEnabled = true;
        }
    }

    /// <summary>
    /// Fills the airport dropdown; a failure is only logged, leaving the previous items in place.
    /// </summary>
    private async Task LoadFerryRequestAirports()
    {
        try
        {
            var resp = await _api.GetAirportsWithAircraftAsync();
            CmbFerryReqAirport.ItemsSource = resp.Items;
        }
        catch (Exception ex) { Serilog.Log.Error(ex, "Failed to load ferry request airports"); }
    }

    #endregion

    // -----------------------------------------------------------------------
    // Ferry cost estimate — live preview in PanelFerry as user picks aircraft
    // -----------------------------------------------------------------------
    private void CmbFerryReqMode_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Skips the estimate while the ferry panel is missing or hidden, so mode changes made
        // elsewhere trigger no API call.
        if (PanelFerry is null || PanelFerry.Visibility != System.Windows.Visibility.Visible) return;
        _ = RefreshFerryEstimate();
    }

    /// <summary>
    /// Recomputes the cost preview label from the current mode, aircraft and destination. It is
    /// started without awaiting from the airport and mode handlers.
    /// </summary>
    private async Task RefreshFerryEstimate()
    {
        // Guard for the case where the label element is not available yet.
        if (LblFerryEstimate is null) return;
        // Mode resolution is the same as in `BtnFerryRequest_Click`, so the preview and the
        // request agree on the mode.
        var mode = "request";
        if (CmbFerryReqMode.SelectedItem is System.Windows.Controls.ComboBoxItem modeItem
            && modeItem.Tag is string modeTag)
            mode = modeTag;

        // Free mode: gratis, no API call needed
        if (mode == "request")
        {
            // The free mode has no cost, so it returns before the aircraft check and shows the
            // text even when no aircraft is selected.
            LblFerryEstimate.Text = "Gratuito — un altro pilota volerà l'aereo per te.";
            LblFerryEstimate.Foreground = FindResource("GreenBrush") as System.Windows.Media.Brush
                                          ?? LblFerryEstimate.Foreground;
            return;
        }

        if (CmbFerryReqAircraft.SelectedItem is not AircraftAtAirportInfo aircraft)
        {
            // For paid modes without an aircraft, the preview is blanked instead of keeping an old
            // quote.
            LblFerryEstimate.Text = "";
            return;
        }
        var dest = TxtFerryReqDest.Text.Trim().ToUpperInvariant();
        // Uses the same 3-character rule as the request so the quoted destination matches what
        // would be sent.
        var destIcao = dest.Length >= 3 ? dest : null;

        try
        {
            // Yellow "calculating" state is shown while the request is in flight.
            LblFerryEstimate.Foreground = FindResource("YellowBrush") as System.Windows.Media.Brush
                                          ?? LblFerryEstimate.Foreground;
            LblFerryEstimate.Text = "Calcolo costo…";
            var quote = await _api.EstimateFerryAsync(aircraft.Id, destIcao, mode);
            // A non-empty Error from the server is shown in red and stops before the cost line.
            if (!string.IsNullOrEmpty(quote.Error))
            {
                LblFerryEstimate.Foreground = FindResource("RedBrush") as System.Windows.Media.Brush
                                              ?? LblFerryEstimate.Foreground;
                LblFerryEstimate.Text = quote.Error;
                return;
            }
            // "instant" shows no time; any other paid mode shows the estimated minutes. For
            // example, EstMinutes 45 gives "Automatico (~45 min)".
            var modeLabel = mode == "instant" ? "Istantaneo" : $"Automatico (~{quote.EstMinutes} min)";
            var label = $"💰 {modeLabel}: ${quote.Cost:F2}  |  Distanza: {quote.DistanceNm:F0} NM  |  Saldo: ${quote.Balance:F2}";
            // When the balance cannot cover the cost, the full quote stays visible in red with a
            // warning appended.
            if (!quote.CanAfford)
            {
                LblFerryEstimate.Foreground = FindResource("RedBrush") as System.Windows.Media.Brush
                                              ?? LblFerryEstimate.Foreground;
                LblFerryEstimate.Text = label + "  ⚠️ Saldo insufficiente!";
                return;
            }
            LblFerryEstimate.Foreground = FindResource("YellowBrush") as System.Windows.Media.Brush
                                          ?? LblFerryEstimate.Foreground;
            LblFerryEstimate.Text = label;
        }
        catch (Exception ex)
        {
            // Network or parse failures show a muted message instead of a stale quote.
            LblFerryEstimate.Foreground = FindResource("SubtextBrush") as System.Windows.Media.Brush
                                          ?? LblFerryEstimate.Foreground;
            LblFerryEstimate.Text = "Impossibile stimare il costo.";
            Serilog.Log.Error(ex, "Ferry estimate failed");
        }
    }

    #region Pre-Flight

    private void ChkPfKg_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // The box being checked means lbs, so `useKg` is its negation; a null check state counts
        // as unchecked, meaning kg.
        bool useKg = !ChkPfKg.IsChecked.GetValueOrDefault();
        // Returning when the unit has not changed keeps repeated events from converting the
        // numbers twice.
        if (useKg == _pfUseKg) return;
        // Convert existing values
        double factor = useKg ? 0.45359290943563974 : 2.20462; // lbs→kg or kg→lbs
        ConvertWeightField(PfCargo, factor);
        ConvertWeightField(PfZfw, factor);
        ConvertWeightField(PfTow, factor);
        ConvertWeightField(PfFuel, factor);
        // The flag is updated only after the fields are converted. `ShowSummary` also reads it to
        // pick the fuel unit.
        _pfUseKg = useKg;
        var label = _pfUseKg ? "kg" : "lbs";
        UpdatePfWeightLabels(label);
    }

    private static void ConvertWeightField(System.Windows.Controls.TextBox tb, double factor)
    {
        // Empty, non-numeric, zero or negative text is left untouched; only positive numbers are
        // converted and written with no decimals.
        if (double.TryParse(tb.Text.Trim(), out var val) && val > 0)
            tb.Text = (val * factor).ToString("F0");
    }

    private async void BtnImportSimBrief_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var configPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "fenreRix", "simbrief_user.txt");
        // The SimBrief ID is read from a text file under the local application data folder. A
        // missing file or blank content means no ID.
        var id = System.IO.File.Exists(configPath) ? System.IO.File.ReadAllText(configPath).Trim() : null;

        if (string.IsNullOrEmpty(id))
        {
            PfCheckMsg.Text = "Imposta prima l'ID SimBrief (usa il pulsante SimBrief nella Dashboard).";
            return;
        }

        BtnImportSimBrief.IsEnabled = false;
        // The button shows progress and is disabled so the fetch cannot start twice; the finally
        // block restores both.
        BtnImportSimBrief.Content = "Fetching…";

        try
        {
            var ofp = await SimBriefService.FetchLatestAsync(id);
            // A null result means SimBrief returned no plan; the existing pre-flight data stays as
            // it is.
            if (ofp is null)
            {
                PfCheckMsg.Text = "Nessun piano di volo SimBrief trovato.";
                return;
            }

            // Validate: SimBrief route must match booking route before accepting.
            // Skip validation for Free Flights.
            if (_selectedBooking is not null &&
                !_selectedBooking.IsFreeFlight)
            {
                // Both ends must match the booking ignoring case. For example, "lirf" equals
                // "LIRF", while a swapped departure and arrival is rejected.
                if (!string.Equals(ofp.DepartureIcao, _selectedBooking.DepartureIcao, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(ofp.ArrivalIcao, _selectedBooking.ArrivalIcao, StringComparison.OrdinalIgnoreCase))
                {
                    PfCheckMsg.Text = $"La rotta SimBrief ({ofp.DepartureIcao}→{ofp.ArrivalIcao}) non corrisponde alla prenotazione ({_selectedBooking.DepartureIcao}→{_selectedBooking.ArrivalIcao}).";
                    return;
                }
            }

            // Merge: only overwrite non-zero/non-empty values from SimBrief
            if (_currentOfp is null) _currentOfp = new SimBriefOfp();
            // `_currentOfp` is shared with the plan-file import, so data from both sources builds
            // up in one object.
            var o = _currentOfp;

            // OFP fields — only overwrite if SimBrief has a value
            if (ofp.CruiseAltitudeFt > 0) o.CruiseAltitudeFt = ofp.CruiseAltitudeFt;
            if (!string.IsNullOrEmpty(ofp.RouteText)) o.RouteText = ofp.RouteText;
            if (!string.IsNullOrEmpty(ofp.AlternateIcao)) o.AlternateIcao = ofp.AlternateIcao;
            if (!string.IsNullOrEmpty(ofp.AlternateName)) o.AlternateName = ofp.AlternateName;
            if (ofp.CruiseTasKts > 0) o.CruiseTasKts = ofp.CruiseTasKts;
            if (ofp.CruiseMach > 0) o.CruiseMach = ofp.CruiseMach;
            if (ofp.CostIndex > 0) o.CostIndex = ofp.CostIndex;
            if (ofp.EstBlockTimeMin > 0) o.EstBlockTimeMin = ofp.EstBlockTimeMin;
            if (ofp.EstTimeEnrouteMin > 0) o.EstTimeEnrouteMin = ofp.EstTimeEnrouteMin;
            if (ofp.Passengers > 0) o.Passengers = ofp.Passengers;
            if (ofp.CargoLbs > 0) o.CargoLbs = ofp.CargoLbs;
            if (ofp.ZfwLbs > 0) o.ZfwLbs = ofp.ZfwLbs;
            if (ofp.TowLbs > 0) o.TowLbs = ofp.TowLbs;
            if (ofp.FuelRampLbs > 0) o.FuelRampLbs = ofp.FuelRampLbs;
            // Direction and component are copied only together with a positive wind speed, so the
            // three wind values always come from the same source.
            if (ofp.AvgWindSpd > 0)
            {
                o.AvgWindSpd = ofp.AvgWindSpd;
                o.AvgWindDir = ofp.AvgWindDir;
                o.AvgWindComp = ofp.AvgWindComp;
            }
            if (!string.IsNullOrEmpty(ofp.Item18)) o.Item18 = ofp.Item18;
            if (!string.IsNullOrEmpty(ofp.DepartureRunway)) o.DepartureRunway = ofp.DepartureRunway;
            if (!string.IsNullOrEmpty(ofp.ArrivalRunway)) o.ArrivalRunway = ofp.ArrivalRunway;
            if (!string.IsNullOrEmpty(ofp.FlightRules)) o.FlightRules = ofp.FlightRules;
            // Coordinates are nullable, so only present values overwrite; zero counts as a valid
            // value here.
            if (ofp.DepartureLat.HasValue) o.DepartureLat = ofp.DepartureLat;
            if (ofp.DepartureLon.HasValue) o.DepartureLon = ofp.DepartureLon;
            if (ofp.ArrivalLat.HasValue) o.ArrivalLat = ofp.ArrivalLat;
            if (ofp.ArrivalLon.HasValue) o.ArrivalLon = ofp.ArrivalLon;
            if (!string.IsNullOrEmpty(ofp.AircraftIcao)) o.AircraftIcao = ofp.AircraftIcao;

            // ATC fields
            if (!string.IsNullOrEmpty(ofp.AtcCallsign)) o.AtcCallsign = ofp.AtcCallsign;
            if (!string.IsNullOrEmpty(ofp.AtcRoute)) o.AtcRoute = ofp.AtcRoute;
            if (!string.IsNullOrEmpty(ofp.AtcFlightPlan)) o.AtcFlightPlan = ofp.AtcFlightPlan;
            if (!string.IsNullOrEmpty(ofp.AtcInitialSpd)) o.AtcInitialSpd = ofp.AtcInitialSpd;
            if (!string.IsNullOrEmpty(ofp.AtcInitialAlt)) o.AtcInitialAlt = ofp.AtcInitialAlt;

            // Route distance
            if (ofp.DistanceNm > 0) o.DistanceNm = ofp.DistanceNm;

            // Waypoints (for map display)
            if (ofp.Waypoints.Count > 0) o.Waypoints = ofp.Waypoints;

            // Weights unit — always from SimBrief
            o.WeightsUnit = ofp.WeightsUnit;

            // Redraws the pre-flight panel from the merged object; `_selectedBooking` may be null
            // here.
            ShowPreFlight(_selectedBooking, _currentOfp);
            PfCheckMsg.Text = "Dati SimBrief importati.";
        }
        catch (Exception ex)
        {
            PfCheckMsg.Text = "Errore nell'importazione SimBrief.";
            Serilog.Log.Error(ex, "SimBrief import in PreFlight failed");
        }
        finally
        {
            BtnImportSimBrief.IsEnabled = true;
            BtnImportSimBrief.Content = "Import SimBrief";
        }
    }

    private void BtnImportPlanPf_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Returns null both when the dialog is cancelled and when parsing fails; the parse error
        // was already shown in a message box.
        var plan = ImportFlightPlanFile();
        if (plan is null) return;

        // Validate route matches booking
        if (_selectedBooking is not null && !_selectedBooking.IsFreeFlight)
        {
            if (!string.Equals(plan.DepartureIcao, _selectedBooking.DepartureIcao, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(plan.ArrivalIcao, _selectedBooking.ArrivalIcao, StringComparison.OrdinalIgnoreCase))
            {
                PfCheckMsg.Text = $"La rotta del piano ({plan.DepartureIcao}→{plan.ArrivalIcao}) non corrisponde alla prenotazione ({_selectedBooking.DepartureIcao}→{_selectedBooking.ArrivalIcao}).";
                return;
            }
        }

        // Merge: only overwrite non-zero/non-empty values
        if (_currentOfp is null) _currentOfp = new SimBriefOfp();
        var o = _currentOfp;

        // The file merge takes only route, altitude, alternate, runway, rules and coordinate
        // fields; the weights, fuel and ATC data from SimBrief stay as they were.
        if (plan.CruiseAltitudeFt > 0) o.CruiseAltitudeFt = plan.CruiseAltitudeFt;
        if (!string.IsNullOrEmpty(plan.RouteText)) o.RouteText = plan.RouteText;
        if (!string.IsNullOrEmpty(plan.AlternateIcao)) o.AlternateIcao = plan.AlternateIcao;
        if (!string.IsNullOrEmpty(plan.AlternateName)) o.AlternateName = plan.AlternateName;
        if (!string.IsNullOrEmpty(plan.DepartureRunway)) o.DepartureRunway = plan.DepartureRunway;
        if (!string.IsNullOrEmpty(plan.ArrivalRunway)) o.ArrivalRunway = plan.ArrivalRunway;
        if (!string.IsNullOrEmpty(plan.FlightRules)) o.FlightRules = plan.FlightRules;
        if (plan.DepartureLat.HasValue) o.DepartureLat = plan.DepartureLat;
        if (plan.DepartureLon.HasValue) o.DepartureLon = plan.DepartureLon;
        if (plan.ArrivalLat.HasValue) o.ArrivalLat = plan.ArrivalLat;
        if (plan.ArrivalLon.HasValue) o.ArrivalLon = plan.ArrivalLon;
        // Set unconditionally, so the latest import defines the source shown in the status text.
        o.FlightPlanSource = plan.FlightPlanSource;

        ShowPreFlight(_selectedBooking, _currentOfp);
        PfCheckMsg.Text = "Piano di volo importato (" + plan.FlightPlanSource + ").";
    }

    private SimBriefOfp? ImportFlightPlanFile()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import Flight Plan",
            Filter = "Flight Plans|*.lnmpln;*.pln|Little NavMap (*.lnmpln)|*.lnmpln|MSFS/GPlan (*.pln)|*.pln|All files (*.*)|*.*",
            FilterIndex = 1
        };
        // `ShowDialog` returns a nullable bool, so both false and null count as cancel.
        if (dlg.ShowDialog() != true) return null;

        // The parser picks its format from the file; a null result means the file could not be
        // read as a flight plan.
        var result = Services.FlightPlanImportService.Import(dlg.FileName);
        if (result is null)
            System.Windows.MessageBox.Show("Could not parse the selected flight plan file.", "Import Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        return result;
    }

    private async void BtnAbortFlight_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var confirm = System.Windows.MessageBox.Show(
            "Are you sure you want to abort this flight?",
            "Abort Flight",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        // Order matters: the flight is stopped locally first, then the server booking is
        // cancelled, and the bookings are reloaded only after the UI has been reset.
        if (confirm == System.Windows.MessageBoxResult.Yes)
        {
            _flight.AbortFlight();
            await CancelServerBookingIfNeededAsync();
            ClearAtcScratchpadAfterFlightEnd();
            ResetMap();
            ShowPanel("Dashboard");
            await LoadBookings();
            LblStatus.Text = "Flight aborted";
        }
    }

    #endregion

    #region Flight Log

    /// <summary>
    /// Inserting at index 0 puts the newest event at the top of the live log.
    /// </summary>
    private void AddEventToLog(FlightEvent evt)
    {
        var text = new System.Windows.Controls.TextBlock
        {
            Text = $"{evt.Timestamp:HH:mm:ss}  {evt.EventType}  {evt.Value}",
            FontSize = 11,
            Foreground = IsViolation(evt.EventType)
                ? (System.Windows.Media.Brush)FindResource("RedBrush")
                : (System.Windows.Media.Brush)FindResource("TextBrush"),
            Margin = new System.Windows.Thickness(0, 1, 0, 1)
        };
        EventsPanel.Children.Insert(0, text);
    }

    /// <summary>
    /// Violation events are drawn in red both in the live log and in the summary list.
    /// </summary>
    private static bool IsViolation(FlightEventType t) => t is
        FlightEventType.Stall or
        FlightEventType.Overspeed or
        FlightEventType.ExcessiveG or
        FlightEventType.Crash or
        FlightEventType.TaxiSpeedExceeded or
        FlightEventType.BeaconLightViolation or
        FlightEventType.LandingLightViolation or
        FlightEventType.StrobeLightViolation;

    private void ShowViolationAlert(FlightEventType type, string details)
    {
        // Taxi and light violations get short readable labels; every other type uses its enum
        // name, such as "Stall".
        string label = type switch
        {
            FlightEventType.TaxiSpeedExceeded => "TAXI SPEED",
            FlightEventType.BeaconLightViolation => "BEACON LIGHT",
            FlightEventType.LandingLightViolation => "LANDING LIGHTS",
            FlightEventType.StrobeLightViolation => "STROBE LIGHTS",
            _ => type.ToString()
        };
        ViolationText.Text = label + ": " + details;
        ViolationBanner.Visibility = System.Windows.Visibility.Visible;
        // Stop then Start restarts `_violationTimer`'s interval, so each new violation begins a
        // fresh countdown.
        _violationTimer.Stop();
        _violationTimer.Start();
        LblStatus.Text = "VIOLATION: " + label;
    }

    #endregion

    #region Summary

    private void ShowSummary()
    {
        // The PIREP is built here only for display; `BtnSubmitPirep_Click` builds a fresh one
        // before sending.
        var pirep = _flight.BuildPirep();

        // A missing landing rate shows as 0 fpm.
        var rate = _flight.LandingRateFpm ?? 0;
        SumRate.Text = $"{rate:F0} fpm";
        SumRateLabel.Text = LandingRateCalculator.RateLanding(rate);
        // Colour is based on the absolute rate. For example, -150 fpm is green, -250 is yellow,
        // and -450 is red.
        SumRate.Foreground = Math.Abs(rate) < 200 ? (System.Windows.Media.Brush)FindResource("GreenBrush")
                           : Math.Abs(rate) < 400 ? (System.Windows.Media.Brush)FindResource("YellowBrush")
                                                  : (System.Windows.Media.Brush)FindResource("RedBrush");

        // When Score is null, the score labels are left as they are.
        if (pirep.Score is not null)
        {
            SumScore.Text = $"{pirep.Score.Total:F1}";
            SumScoreLand.Text = $"Landing: {pirep.Score.Landing:F0}";
            SumScoreSafe.Text = $"Safety: {pirep.Score.Safety:F0}";
            SumScoreComp.Text = $"Compliance: {pirep.Score.Compliance:F0}";
            SumScoreEff.Text = $"Efficiency: {pirep.Score.Efficiency:F0}";
        }

        SumRoute.Text = $"{pirep.DepartureIcao} → {pirep.ArrivalIcao}";
        SumBlock.Text = $"{pirep.BlockTimeMinutes} min";
        SumFlight.Text = $"{pirep.FlightTimeMinutes} min";
        SumDist.Text = $"{pirep.ActualDistanceNm:F0} nm";
        // PIREP fuel is always in lbs and is divided by 2.20462 only for display when the
        // pre-flight unit is kg. For example, 4409 lbs shows as "2000 kg".
        SumFuelUsed.Text = _pfUseKg
            ? $"{pirep.FuelUsedLbs / 2.20462:F0} kg"
            : $"{pirep.FuelUsedLbs:F0} lbs";
        SumMaxAlt.Text = $"{pirep.MaxAltitudeFt:N0} ft";
        SumMaxIas.Text = $"{pirep.MaxIasKts} kts";
        SumEvents.Text = _flight.Events.Count.ToString();
        SumViolations.Text = _flight.Violations.Count.ToString();
        SumViolations.Foreground = _flight.Violations.Count > 0
            ? (System.Windows.Media.Brush)FindResource("RedBrush")
            : (System.Windows.Media.Brush)FindResource("TextBrush");

        // Remarks and status are cleared and Submit is re-enabled so each summary starts fresh.
        TxtRemarks.Text = "";

        SumStatus.Text = "";
        BtnSubmitPirep.IsEnabled = true;

        // Unlike the live log, the summary lists events in the order of `_flight.Events` and shows
        // Details before Value.
        SumEventsPanel.Children.Clear();
        foreach (var evt in _flight.Events)
        {
            var text = new System.Windows.Controls.TextBlock
            {
                Text = $"{evt.Timestamp:HH:mm:ss}  {evt.EventType}  {evt.Details}{evt.Value}",
                FontSize = 11,
                Foreground = IsViolation(evt.EventType)
                    ? (System.Windows.Media.Brush)FindResource("RedBrush")
                    : (System.Windows.Media.Brush)FindResource("TextBrush"),
                Margin = new System.Windows.Thickness(0, 1, 0, 1)
            };
            SumEventsPanel.Children.Add(text);
        }

        ShowPanel("Summary");
    }

    private async void BtnSubmitPirep_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Disabled at once to prevent a double submission; it is not re-enabled in this method.
        BtnSubmitPirep.IsEnabled = false;
        SumStatus.Text = "Submitting…";

        var pirep = _flight.BuildPirep();
        // Whitespace-only remarks are sent as null; other remarks are trimmed.
        pirep.Remarks = string.IsNullOrWhiteSpace(TxtRemarks.Text) ? null : TxtRemarks.Text.Trim();
        var result = await _flight.SubmitPirepAsync(pirep);

        if (result is not null)
        {
            SumStatus.Text = "PIREP submitted! Flight ID: " + result.FlightId;
            LblStatus.Text = $"PIREP submitted — Score: {result.ScoreTotal:F1}";
        }
        else
        {
            // Offline: the PIREP is queued and sent once connectivity returns.
            SumStatus.Text = "Offline — PIREP salvato, verrà inviato alla riconnessione";
            LblStatus.Text = "PIREP queued (offline)";
            UpdatePendingPirepBanner();
        }

        // The flight is reset whether the send succeeded or was queued, so the same flight cannot
        // be submitted twice from this screen.
        _flight.Reset();
        ClearAtcScratchpadAfterFlightEnd();
        ResetMap();

        // Refresh profile stats
        try
        {
            // Profile refresh is best-effort: any error is swallowed and the old values stay.
            var me = await _api.GetMeAsync();
            LblFlights.Text = me.TotalFlights.ToString();
            LblHours.Text = me.TotalHours.ToString("F1");
            _pilotLastAirport = me.LastAirport;
            UpdatePilotLocationLabel();
        }
        catch { }

        // Brief delay so the pilot sees the success message before returning to Dashboard
        var delayTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        // The timer stops itself in its first Tick, so it fires once after 3 seconds.
        delayTimer.Tick += (_, _) =>
        {
            delayTimer.Stop();
            ShowPanel("Dashboard");
            _ = LoadBookings();
        };
        delayTimer.Start();
    }

    private async void BtnDiscardPirep_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var confirm = System.Windows.MessageBox.Show(
            "Sei sicuro di voler scartare questo volo? Il PIREP non verrà inviato.",
            "Scarta Volo",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (confirm == System.Windows.MessageBoxResult.Yes)
        {
            // Discard resets instead of aborting but otherwise follows the same cleanup order as
            // `BtnAbortFlight_Click`, including the server booking cancel.
            _flight.Reset();
            await CancelServerBookingIfNeededAsync();
            ClearAtcScratchpadAfterFlightEnd();
            ResetMap();
            ShowPanel("Dashboard");
            await LoadBookings();
            LblStatus.Text = "Volo scartato — PIREP non inviato";
        }
    }

    #endregion
}
