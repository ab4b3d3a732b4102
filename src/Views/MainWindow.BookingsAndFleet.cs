/*
 * Handles several parts of the main window: the stored SimBrief user id, the bookings list and its
 * cancel and start actions, and the free-flight panel. It also fills two aircraft pickers: one for
 * the free-flight departure airport and one for a booking before the flight. Server calls go
 * through _api. _api.LastRules decides whether free flight needs a fleet aircraft and whether
 * event or tour bookings are exempt from the cap. Each picker keeps its full list in a field
 * (_ffFleetAll, _pfFleetAll), and every change to a search box or checkbox rebuilds the combo box
 * from that list. Free-flight fields can be filled from the latest SimBrief plan or from an
 * imported plan file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using aldeZa.Models;
using aldeZa.Services;
using aldeZa.Services.Api;
using aldeZa.Services.Simulator;

namespace aldeZa.Views;

public partial class MainWindow : Window
{
    private void LoadSettings()
    {
        // This path is built the same way in BtnSaveSettings_Click and BtnFillFromSimBrief_Click,
        // so all three must change together. If the file is absent, the text box keeps whatever it
        // already held.
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "fenreRix", "simbrief_user.txt");
        if (File.Exists(path))
            SetSimBriefUser.Text = File.ReadAllText(path).Trim();

        var ver = Assembly.GetExecutingAssembly().GetName().Version;
        // If the version is null, the null-conditionals leave every part empty and the label reads
        // "v..".
        SetVersion.Text = $"fenreRix Client v{ver?.Major}.{ver?.Minor}.{ver?.Build}";
    }

    private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fenreRix");
        // CreateDirectory does nothing when the folder already exists, and WriteAllText needs the
        // folder to be there.
        Directory.CreateDirectory(dir);
        // An empty box is saved as an empty file, and BtnFillFromSimBrief_Click treats that as
        // "not configured".
        File.WriteAllText(Path.Combine(dir, "simbrief_user.txt"), SetSimBriefUser.Text.Trim());
        LblStatus.Text = "Impostazioni salvate.";
        // Returns to the panel stored in _panelBeforeSettings, which BtnFillFromSimBrief_Click
        // records before it opens Settings.
        ShowPanel(_panelBeforeSettings);
    }

    // --- Bookings ---
    private async System.Threading.Tasks.Task LoadBookings()
    {
        try
        {
            var bookings = await _api.GetBookingsAsync();
            // The cutoff is taken in UTC. A timestamp with an offset is parsed to UTC; one without
            // is taken as UTC.
            var cutoffUtc = DateTime.UtcNow.AddHours(-24);
            // Because && binds tighter than ||, the first clause keeps every booking whose status
            // is neither cancelled nor completed. A cancelled booking stays only if BookedAt
            // parses and falls within the last 24 hours, so one booked 30 hours ago, or one with
            // an unparseable date, is dropped.
            _bookings = bookings.FindAll(b =>
                b.Status != "cancelled" && b.Status != "completed" ||
                (b.Status == "cancelled" && DateTime.TryParse(b.BookedAt, null, DateTimeStyles.AdjustToUniversal, out var cd) && cd > cutoffUtc) ||
                (b.Status == "completed" && IsRecentCompletedBooking(b, cutoffUtc)));
            LstBookings.ItemsSource = _bookings;
            // The empty-list label is also where load errors are written, so it shares that text.
            LblNoBookings.Visibility = _bookings.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to load bookings");
            LblNoBookings.Text = "Errore nel caricamento prenotazioni";
            LblNoBookings.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// UpdatedAt is tried first and BookedAt is the fallback. A booking made three days ago but
    /// updated two hours ago is kept, and a booking is dropped only when neither date parses to a
    /// time after the cutoff.
    /// </summary>
    private static bool IsRecentCompletedBooking(BookingInfo booking, DateTime cutoffUtc)
    {
        if (DateTime.TryParse(booking.UpdatedAt, null, DateTimeStyles.AdjustToUniversal, out var updatedAt) && updatedAt > cutoffUtc) return true;
        return DateTime.TryParse(booking.BookedAt, null, DateTimeStyles.AdjustToUniversal, out var bookedAt) && bookedAt > cutoffUtc;
    }

    private void LstBookings_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedBooking = LstBookings.SelectedItem as BookingInfo;
        // Only a "booked" booking can start a flight, while cancel is also allowed for "active".
        // This matches the guard in BtnCancelBooking_Click.
        BtnStartFlight.IsEnabled = _selectedBooking != null && _selectedBooking.Status == "booked";
        BtnCancelBooking.IsEnabled = _selectedBooking != null &&
            (_selectedBooking.Status == "booked" || _selectedBooking.Status == "active");
        // Runs on every selection change, including when the selection becomes null.
        SeedAtcNotepadFromCurrentFlight();
    }

    private async void BtnCancelBooking_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedBooking == null) return;
        // The status check is repeated here because the button's enabled state was set from an
        // earlier snapshot of the selection.
        if (_selectedBooking.Status != "booked" && _selectedBooking.Status != "active") return;

        // An "active" booking (stuck bid) first ends ACARS via LiveEndAsync,
        // then the booking is cancelled.
        bool wasActive = _selectedBooking.Status == "active";
        // Taken before the awaits, so a booking selected meanwhile is not the one cancelled.
        var bookingId = _selectedBooking.Id;
        try
        {
            // Disabled during the calls so the cancel can't be sent twice. It is re-enabled only
            // in the catch; after a success it stays disabled until the next selection change sets
            // it again.
            BtnCancelBooking.IsEnabled = false;
            if (wasActive)
            {
                try { await _api.LiveEndAsync(); }
                catch (Exception lex)
                {
                    // Non-fatal: even if the live-end POST fails, still attempt the cancel.
                    Serilog.Log.Warning(lex, "LiveEnd during stuck-booking cancel failed (non-critical)");
                }
            }
            // Reached whether or not the live-end call succeeded.
            await _api.CancelBookingAsync(bookingId);
            LblStatus.Text = wasActive
                ? "Volo bloccato annullato: prenotazione e aereo liberati."
                : "Prenotazione cancellata.";
            // LoadBookings catches its own errors, so the outer catch below covers failures of
            // CancelBookingAsync.
            await LoadBookings();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to cancel booking");
            LblStatus.Text = "Errore nella cancellazione della prenotazione.";
            BtnCancelBooking.IsEnabled = true;
        }
    }

    private async void BtnRefreshBookings_Click(object sender, RoutedEventArgs e)
    {
        await LoadBookings();
    }

    private void BtnStartFlight_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedBooking == null) return;
        // Only "booked" bookings get here, because the button is enabled only for them. The second
        // argument is passed as null.
        ShowPreFlight(_selectedBooking, null);
    }

    private void BtnReconnect_Click(object sender, RoutedEventArgs e)
    {
        // This handler only disconnects the simulator link.
        _sim.Disconnect();
        LblStatus.Text = "Riconnessione in corso…";
    }

    // --- Free Flight ---

    private void BtnFreeFlight_Click(object sender, RoutedEventArgs e)
    {
        // Acts as a toggle. Opening the panel hides the other search panels so only one is shown
        // at a time.
        if (PanelFreeFlight.Visibility == Visibility.Visible)
        {
            PanelFreeFlight.Visibility = Visibility.Collapsed;
        }
        else
        {
            PanelFreeFlight.Visibility = Visibility.Visible;
            PanelRouteSearch.Visibility = Visibility.Collapsed;
            PanelEvents.Visibility = Visibility.Collapsed;
            PanelTours.Visibility = Visibility.Collapsed;
            PanelFerry.Visibility = Visibility.Collapsed;

            // Show fleet mode only if the server requires it.
            bool fleetMode = _api.LastRules?.FreeflightFleetRequired == true;
            PanelFfFleetAircraft.Visibility = fleetMode ? Visibility.Visible : Visibility.Collapsed;
            PanelFfFreeAircraft.Visibility  = fleetMode ? Visibility.Collapsed : Visibility.Visible;
            LblFfFleetStatus.Visibility = Visibility.Collapsed;
            // Clears a list left from an earlier airport before any new load.
            CmbFfFleetAircraft.ItemsSource = null;

            // Auto-fill DEP with the pilot's last airport (fleet mode only).
            if (fleetMode && !string.IsNullOrEmpty(_pilotLastAirport))
            {
                // Setting Text raises TxtFfDep_TextChanged synchronously and clears the list
                // first. The load is started only afterwards, so its result is not wiped.
                TxtFfDep.Text = _pilotLastAirport;
                // Not awaited. LoadFfFleetAircraftAsync catches its own errors and shows them in
                // the status label.
                _ = LoadFfFleetAircraftAsync(_pilotLastAirport);
            }
        }
    }

    private async void TxtFfDep_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_api.LastRules?.FreeflightFleetRequired != true) return;
        var icao = TxtFfDep.Text.Trim().ToUpperInvariant();
        // Codes shorter than three characters send no request.
        if (icao.Length >= 3) await LoadFfFleetAircraftAsync(icao);
    }

    private void TxtFfDep_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_api.LastRules?.FreeflightFleetRequired != true) return;
        // Any edit to the departure drops the loaded list so aircraft from another airport can't
        // be picked. The list is refilled on lost focus or from FillFreeFlightFromOfp.
        _ffFleetAll.Clear();
        CmbFfFleetAircraft.ItemsSource = null;
        LblFfFleetStatus.Visibility = Visibility.Collapsed;
    }

    private async System.Threading.Tasks.Task LoadFfFleetAircraftAsync(string icao)
    {
        try
        {
            LblFfFleetStatus.Text = "Caricamento aerei...";
            LblFfFleetStatus.Visibility = Visibility.Visible;

            var response = await _api.GetFleetAtAirportAsync(icao);
            // Replaces the whole list. On failure the catch leaves _ffFleetAll as it was, which
            // after a TextChanged is empty.
            _ffFleetAll = response.Items;
            // The search is reset so the new airport's full list is shown.
            TxtFfFleetSearch.Text = "";
            ApplyFfFleetFilter();

            if (_ffFleetAll.Count == 0)
            {
                LblFfFleetStatus.Text = $"Nessun aereo disponibile a {icao} per le tue abilitazioni.";
            }
            else
            {
                LblFfFleetStatus.Text = $"{_ffFleetAll.Count} aerei disponibili a {icao}";
            }
        }
        catch (Exception ex)
        {
            LblFfFleetStatus.Text = $"Errore: {ex.Message}";
        }
    }

    private void TxtFfFleetSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFfFleetFilter();
    }

    private void ApplyFfFleetFilter()
    {
        var filter = TxtFfFleetSearch.Text.Trim();
        // An empty filter binds the same list instance. Otherwise the match is a case-insensitive
        // substring test on DisplayLabel, so "a32" matches "A320".
        var filtered = string.IsNullOrEmpty(filter)
            ? _ffFleetAll
            : _ffFleetAll.Where(a => a.DisplayLabel.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();

        CmbFfFleetAircraft.ItemsSource = filtered;
        CmbFfFleetAircraft.DisplayMemberPath = "DisplayLabel";
        // The first match is auto-selected, and an empty result leaves the selection as the combo
        // box sets it.
        if (filtered.Count > 0)
            CmbFfFleetAircraft.SelectedIndex = 0;
    }

    /// <summary>
    /// Computes pax/cargo cap exemption. Non-event booking → false (cap applies).
    /// Reservation with a virtual aircraft → true.
    /// Event/Tour → driven by <see cref="RulesConfig.EventPositionIndependent"/> or
    /// <see cref="RulesConfig.TourPositionIndependent"/>.
    /// </summary>
    private bool ComputeBookingIsVirtual(BookingInfo booking)
    {
        // Checks run in order: a virtual aircraft always exempts, a non-event booking never does,
        // and missing rules count as not exempt. EventType "Tour" matches case-insensitively and
        // uses TourPositionIndependent; any other event type uses EventPositionIndependent.
        if (booking.AircraftIsVirtual) return true;
        if (booking.EventId == null) return false;
        var rules = _api.LastRules;
        if (rules == null) return false;
        return string.Equals(booking.EventType, "tour", StringComparison.OrdinalIgnoreCase)
            ? rules.TourPositionIndependent
            : rules.EventPositionIndependent;
    }

    private async System.Threading.Tasks.Task LoadPreFlightFleetPickerAsync(BookingInfo booking)
    {
        try
        {
            LblPfFleetStatus.Visibility = Visibility.Visible;
            LblPfFleetStatus.Text = "Caricamento aeromobili…";

            var response = await _api.GetCandidateAircraftForBookingAsync(booking.Id);
            // A null Items becomes an empty list, so the count and filter below always have a list
            // to work on.
            _pfFleetAll = response.Items ?? new List<AircraftAtAirportInfo>();
            _pfPickerIsVirtual = response.IsVirtual;

            // Overlay the pilot's lease ids on the candidate list.
            try
            {
                // A failure here is only logged at Debug level; the picker is still shown, just
                // without lease flags.
                var myLeaseIds = await _api.GetMyLeasedAircraftIdsAsync();
                foreach (var a in _pfFleetAll)
                    if (myLeaseIds.Contains(a.Id)) a.IsMyLease = true;
            }
            catch (Exception leaseEx)
            {
                Serilog.Log.Debug(leaseEx, "Failed to overlay lease ids on fleet picker");
            }

            // The message depends on whether the picker is virtual (any qualified fleet aircraft)
            // or limited to aircraft at response.Departure.
            if (_pfFleetAll.Count == 0)
                LblPfFleetStatus.Text = response.IsVirtual
                    ? "Nessun aereo qualificato disponibile in flotta."
                    : $"Nessun aereo disponibile a {response.Departure}. Effettua prima un ferry.";
            else
                LblPfFleetStatus.Text = response.IsVirtual
                    ? $"{_pfFleetAll.Count} aerei in flotta (selezione fittizia: l'aereo non sarà spostato)."
                    : $"{_pfFleetAll.Count} aerei disponibili a {response.Departure}.";

            // Apply initial filter.
            ApplyPfFleetFilter();
        }
        catch (Exception ex)
        {
            LblPfFleetStatus.Visibility = Visibility.Visible;
            LblPfFleetStatus.Text = $"Errore: {ex.Message}";
        }
    }

    private void TxtPfFleetSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyPfFleetFilter();
    }

    private void ChkPfMyReservationsOnly_Changed(object sender, RoutedEventArgs e)
    {
        ApplyPfFleetFilter();
    }

    private async System.Threading.Tasks.Task UpdateReservationBadgeAsync(int aircraftId)
    {
        try
        {
            var ids = await _api.GetMyReservedAircraftIdsAsync();
            // The badge is only ever made visible here and never hidden. If the id is absent or
            // the call fails, it keeps its previous state.
            if (!ids.Contains(aircraftId)) return;
            PfReservationBadge.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Failed to refresh reservation badge");
        }
    }

    private async System.Threading.Tasks.Task UpdateLeaseBadgeAsync(int aircraftId)
    {
        try
        {
            var leases = await _api.GetMyLeasesAsync();
            var match = leases.FirstOrDefault(l => l.AircraftId == aircraftId);
            if (match == null) return;
            PfLeaseBadge.Visibility = Visibility.Visible;
            // Formula "bare" gives the BARE text, and any other value gives ALL-IN. F0 rounds the
            // commission, so 12.5 shows as 12 or 13 depending on rounding.
            PfLeaseBadgeText.Text = match.Formula == "bare"
                ? $"💰 Lease BARE — fee VA {match.VaCommissionPct:F0}%"
                : $"💰 Lease ALL-IN — fee VA {match.VaCommissionPct:F0}%";
            // The check is on PfPaymentModeBadge while the text set is PfPaymentModeText.
            if (PfPaymentModeBadge != null)
                PfPaymentModeText.Text = "💸 Niente stipendio (ricavi al pilota)";
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Failed to refresh lease badge");
        }
    }

    private void ApplyPfFleetFilter()
    {
        var filter = TxtPfFleetSearch.Text.Trim();
        // The null-conditional treats a missing checkbox as unchecked.
        var onlyMine = ChkPfMyReservationsOnly?.IsChecked == true;

        IEnumerable<AircraftAtAirportInfo> items = _pfFleetAll;
        if (onlyMine)
            items = items.Where(a => a.IsMyReservation || a.IsMyLease);
        if (!string.IsNullOrEmpty(filter))
            items = items.Where(a => a.DisplayLabel.Contains(filter, StringComparison.OrdinalIgnoreCase));

        // The result is materialised once, so the binding and the count use the same snapshot.
        var filtered = items.ToList();
        CmbPfFleetAircraft.ItemsSource = filtered;
        CmbPfFleetAircraft.DisplayMemberPath = "DisplayLabel";
        if (filtered.Count > 0)
            CmbPfFleetAircraft.SelectedIndex = 0;
    }

    private void BtnCancelFreeFlight_Click(object sender, RoutedEventArgs e)
    {
        PanelFreeFlight.Visibility = Visibility.Collapsed;
    }

    private async void BtnFillFromSimBrief_Click(object sender, RoutedEventArgs e)
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "fenreRix", "simbrief_user.txt");
        // Reads the saved file rather than the settings text box, so an id typed but not saved is
        // ignored.
        var simBriefUser = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        if (string.IsNullOrEmpty(simBriefUser))
        {
            LblFfStatus.Text = "SimBrief ID non configurato. Apertura impostazioni…";
            // Records the current panel so BtnSaveSettings_Click can return to it.
            _panelBeforeSettings = GetCurrentPanel();
            // Reloads the settings text before showing Settings.
            LoadSettings();
            ShowPanel("Settings");
            return;
        }

        LblFfStatus.Text = "Caricamento piano SimBrief…";
        try
        {
            var ofp = await SimBriefService.FetchLatestAsync(simBriefUser);
            // A null plan is reported rather than filling the form.
            if (ofp == null)
            {
                LblFfStatus.Text = "Nessun piano trovato su SimBrief.";
                return;
            }
            FillFreeFlightFromOfp(ofp);
            LblFfStatus.Text = $"Importato: {ofp.FlightNumber} {ofp.DepartureIcao}→{ofp.ArrivalIcao}";
        }
        catch (Exception ex)
        {
            LblFfStatus.Text = "Errore nel caricamento del piano SimBrief.";
            Serilog.Log.Error(ex, "SimBrief fetch failed");
        }
    }

    private void BtnFillFromPlan_Click(object sender, RoutedEventArgs e)
    {
        var ofp = ImportFlightPlanFile();
        // A null result leaves the form untouched.
        if (ofp == null) return;
        FillFreeFlightFromOfp(ofp);
        LblFfStatus.Text = $"Piano importato ({ofp.FlightPlanSource}): {ofp.DepartureIcao}→{ofp.ArrivalIcao}";
    }

    /// <summary>
    /// Only non-empty strings and positive numbers overwrite a field, so values the plan lacks keep
    /// what the user typed.
    /// </summary>
    private void FillFreeFlightFromOfp(SimBriefOfp ofp)
    {
        if (!string.IsNullOrEmpty(ofp.DepartureIcao)) TxtFfDep.Text = ofp.DepartureIcao;
        if (!string.IsNullOrEmpty(ofp.ArrivalIcao)) TxtFfArr.Text = ofp.ArrivalIcao;
        if (!string.IsNullOrEmpty(ofp.AlternateIcao)) TxtFfAlt.Text = ofp.AlternateIcao;
        if (!string.IsNullOrEmpty(ofp.AircraftIcao)) TxtFfAircraftIcao.Text = ofp.AircraftIcao;

        if (ofp.CruiseAltitudeFt > 0) TxtFfCruiseAlt.Text = ofp.CruiseAltitudeFt.ToString();
        if (ofp.CruiseTasKts > 0) TxtFfCruiseSpd.Text = ofp.CruiseTasKts.ToString();
        // F0 drops the fraction, so 1234.6 becomes "1235".
        if (ofp.DistanceNm > 0) TxtFfDistNm.Text = ofp.DistanceNm.ToString("F0");
        if (ofp.EstBlockTimeMin > 0) TxtFfBlockTime.Text = ofp.EstBlockTimeMin.ToString();
        if (ofp.Passengers > 0) TxtFfPax.Text = ofp.Passengers.ToString();
        if (!string.IsNullOrEmpty(ofp.RouteText)) TxtFfRoute.Text = ofp.RouteText;
        if (!string.IsNullOrEmpty(ofp.Item18)) TxtFfItem18.Text = ofp.Item18;
        // The multiplier is 1.0 when ChkFfKg is checked and 1/2.20462 otherwise. For example,
        // CargoLbs 4409.24 with the box unchecked gives "2000", and with it checked gives "4409".
        var ffKgMul = ChkFfKg.IsChecked == true ? 1.0 : 1.0 / 2.20462;
        if (ofp.CargoLbs > 0) TxtFfCargo.Text = $"{ofp.CargoLbs * ffKgMul:F0}";
        if (ofp.FuelRampLbs > 0) TxtFfFuel.Text = $"{ofp.FuelRampLbs * ffKgMul:F0}";
        if (ofp.ZfwLbs > 0) TxtFfZfw.Text = $"{ofp.ZfwLbs * ffKgMul:F0}";
        if (ofp.TowLbs > 0) TxtFfTow.Text = $"{ofp.TowLbs * ffKgMul:F0}";

        var rules = ofp.FlightRules ?? "IFR";
        // A null FlightRules becomes "IFR", index 0. "VFR", "Y" and "Z" map to 1, 2 and 3, and any
        // other value also falls back to 0.
        CmbFfFlightRules.SelectedIndex = rules switch { "VFR" => 1, "Y" => 2, "Z" => 3, _ => 0 };

        if (_api.LastRules?.FreeflightFleetRequired == true)
        {
            // Setting TxtFfDep above cleared the fleet list through TextChanged, and no LostFocus
            // follows a change made in code, so the list for the new departure is loaded here.
            var dep = TxtFfDep.Text.Trim().ToUpperInvariant();
            if (dep.Length >= 3) _ = LoadFfFleetAircraftAsync(dep);
        }
    }
}
