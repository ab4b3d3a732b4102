/*
 * Runs the pre-flight screen and the route and event panels of the main window. ShowPreFlight
 * checks that no flight is being tracked, that the pilot is not in transit and, for real bookings,
 * that the pilot is at the departure airport. It then aborts any earlier pre-flight, starts a new
 * one on _flight and fills the panel from the booking and an optional SimBrief OFP.
 * BtnBeginTracking_Click reads the panel back, works out an aircraft override and passes it to
 * _flight.BeginTracking. Route search pages through _api results, and booking a route picks an
 * aircraft, calls CreateBookingAsync and reloads the bookings; the event panel lists non-tour
 * events and hands the pilot's next leg to BookAndFlyEventLeg.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using aldeZa.Helpers;
using aldeZa.Models;
using aldeZa.Services;
using Serilog;

namespace aldeZa.Views;

public partial class MainWindow : Window
{
    #region Event Handlers

    // ===== Pre-Flight =====

    private void ShowPreFlight(BookingInfo booking, SimBriefOfp? ofp = null)
    {
        // Check if already in a flight
        if (_flight.State == Services.Flight.FlightState.Tracking)
        {
            // A flight that is being tracked blocks any new pre-flight; only a flight in the
            // PreFlight state is replaced further down.
            MessageBox.Show("Hai già un volo in corso. Devi completarlo o annullarlo prima di iniziarne un altro.",
                "Volo in corso", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Check if user is in transit — block new flights
        if (_pilotInTransit)
        {
            MessageBox.Show("Sei attualmente in trasferimento verso un altro aeroporto.\n" +
                          "Attendi il completamento del trasferimento prima di iniziare un volo.",
                "Trasferimento in corso", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Airport validation: block booking if pilot is not at departure airport
        // or the pilot's position is unknown
        var isVirtualBooking = ComputeBookingIsVirtual(booking);
        // Free flights and virtual bookings skip the position check; every other booking needs a
        // known last airport equal to the departure ICAO, compared without case.
        if (!booking.IsFreeFlight && !isVirtualBooking)
        {
            // An empty _pilotLastAirport counts as unknown and blocks the booking just like a
            // different airport. The compare ignores case, so "lirf" matches "LIRF", while "LIML"
            // against "LIRF" is stopped.
            if (string.IsNullOrEmpty(_pilotLastAirport) ||
                !string.Equals(_pilotLastAirport, booking.DepartureIcao, StringComparison.OrdinalIgnoreCase))
            {
                var atInfo = string.IsNullOrEmpty(_pilotLastAirport)
                    ? "La tua posizione attuale non è nota."
                    : $"Ti trovi a {_pilotLastAirport}, ma la partenza è da {booking.DepartureIcao}.";

                MessageBox.Show(
                    $"Non puoi iniziare questo volo.\n{atInfo}\n\nDevi prima effettuare un volo ferry verso l'aeroporto di partenza.",
                    "Aeroporto errato", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // Abort any existing pre-flight before starting a new one
        if (_flight.State == Services.Flight.FlightState.PreFlight)
        {
            // The previous booking is read before AbortFlight so that it is still at hand for the
            // cancel below.
            var prevBooking = _flight.ActiveBooking;
            _flight.AbortFlight();

            // Cancel the server booking for the abandoned pre-flight
            if (prevBooking != null && prevBooking.Id > 0 && prevBooking.Id != booking.Id)
            {
                // A cancel is sent only for a positive id that differs from the new booking's id
                // and has status "booked" or "active". Reopening the same booking therefore makes
                // no cancel call.
                if (prevBooking.Status == "booked" || prevBooking.Status == "active")
                {
                    // The cancel runs on the thread pool and is not awaited, so the new pre-flight
                    // opens at once; a failure is only logged.
                    _ = Task.Run(async () =>
                    {
                        try { await _api.CancelBookingAsync(prevBooking.Id); }
                        catch (Exception ex) { Log.Warning(ex, "Failed to cancel previous booking {Id}", prevBooking.Id); }
                    });
                }
            }
        }

        // BtnBeginTracking_Click and CancelServerBookingIfNeededAsync read _selectedBooking later;
        // _currentOfp stays null when there is no SimBrief data.
        _selectedBooking = booking;
        _currentOfp = ofp; // may be null if no SimBrief data
        _flight.StartPreFlight(booking, ofp: ofp);

        // Reset coordinate caches for each new flight
        _arrivalAirportElevationFt = null;
        // The coordinate lookup flags, ICAOs, departure coordinates and failed-airport set are
        // cleared, so lookups from the previous flight's airports are not reused for this one.
        _arrivalCoordLookupInProgress = false;
        _arrivalCoordLookupIcao = null;
        _departureCoordLookupInProgress = false;
        _departureCoordLookupIcao = null;
        _departureLat = null;
        _departureLon = null;
        _departureLookupIcao = null;
        _airportCoordLookupFailed.Clear();

        // Flight info
        PfFlight.Text = (booking.IsFreeFlight ? "Free Flight" : booking.FlightNumber) ?? "Free Flight";

        // Show badges for special booking types
        PfFerryBadge.Visibility = booking.IsFerry ? Visibility.Visible : Visibility.Collapsed;
        // The maintenance badge needs both a ferry booking and IsMaintenanceFerry equal to 1; its
        // text adds FerryMaintenanceType after the label.
        if (booking.IsFerry && booking.IsMaintenanceFerry == 1)
        {
            PfMaintenanceBadge.Visibility = Visibility.Visible;
            PfMaintenanceBadgeText.Text = "🔧 Manutenzione " + booking.FerryMaintenanceType;
        }
        else
        {
            PfMaintenanceBadge.Visibility = Visibility.Collapsed;
        }
        // Both badges start hidden so an earlier booking's badges do not carry over. The two
        // update calls below are not awaited, and a booking without AircraftId keeps both badges
        // hidden.
        PfReservationBadge.Visibility = Visibility.Collapsed; // loaded async
        PfLeaseBadge.Visibility = Visibility.Collapsed; // loaded async
        // Load reservation + lease badge status async (don't block UI)
        if (booking.AircraftId.HasValue)
        {
            UpdateReservationBadgeAsync(booking.AircraftId.Value);
            UpdateLeaseBadgeAsync(booking.AircraftId.Value);
        }

        // Flight rules: use OFP's value, falling back to booking's value or default IFR.
        var flightRules = ofp?.FlightRules ?? booking.FlightRules ?? "IFR";
        // The OFP value wins over the booking's value. The match is case-sensitive: "VFR" gives
        // index 1, "Y" gives 2, "Z" gives 3, and anything else, including "IFR" or "vfr", gives
        // index 0.
        CmbPfFlightRules.SelectedIndex = flightRules switch
        {
            "VFR" => 1,
            "Y" => 2,
            "Z" => 3,
            _ => 0,
        };

        // Airports + runways from OFP
        var depRwy = ofp?.DepartureRunway;
        var arrRwy = ofp?.ArrivalRunway;
        // The runway suffix is added only when the OFP gives one; for example runway "16R" appends
        // "  (RWY 16R)" after the ICAO and name.
        PfDep.Text = booking.DepartureIcao + " — " + booking.DepartureName
            + (!string.IsNullOrEmpty(depRwy) ? $"  (RWY {depRwy})" : "");
        PfArr.Text = booking.ArrivalIcao + " — " + booking.ArrivalName
            + (!string.IsNullOrEmpty(arrRwy) ? $"  (RWY {arrRwy})" : "");

        // Leg notes (free text from event admin)
        if (!string.IsNullOrWhiteSpace(booking.EventLegNotes))
        {
            PfLegNotes.Text = booking.EventLegNotes;
            PfLegNotesRow.Visibility = Visibility.Visible;
        }
        else
        {
            PfLegNotes.Text = string.Empty;
            PfLegNotesRow.Visibility = Visibility.Collapsed;
        }

        // Event leg with null aircraft → show fleet picker
        _pfPickerActive = false;
        // The picker state is reset on every call, so a picker opened for an earlier booking does
        // not stay active for this one.
        _pfPickerIsVirtual = false;
        _pfFleetAll = new System.Collections.Generic.List<AircraftAtAirportInfo>();
        PanelPfFleetPicker.Visibility = Visibility.Collapsed;
        CmbPfFleetAircraft.ItemsSource = null;
        TxtPfFleetSearch.Text = string.Empty;
        LblPfFleetStatus.Visibility = Visibility.Collapsed;

        // There are three modes. An event leg with no aircraft gets the fleet picker, filled by
        // LoadPreFlightFleetPickerAsync without awaiting; a booking with allowed types gets the
        // type combo; a free flight or a booking with no allowed types gets the free text box.
        if (!booking.IsFreeFlight && booking.EventId != null && booking.AircraftId == null)
        {
            CmbPfAircraftType.Visibility = Visibility.Collapsed;
            TxtPfAircraftType.Visibility = Visibility.Collapsed;
            PanelPfFleetPicker.Visibility = Visibility.Visible;
            _pfPickerActive = true;
            LoadPreFlightFleetPickerAsync(booking);
        }
        else if (!booking.IsFreeFlight && booking.AllowedAircraftTypes.Count > 0)
        {
            // Populate dropdown with allowed types
            CmbPfAircraftType.ItemsSource = booking.AllowedAircraftTypes;

            // Pre-select the type that was booked (matching by ICAO code)
            var bookedIcao = booking.AircraftTypeIcao;
            var selectedIndex = 0;
            if (!string.IsNullOrEmpty(bookedIcao))
            {
                // FindIndex returns -1 when the booked ICAO is not among the allowed types, and
                // the line below then selects the first type instead.
                selectedIndex = booking.AllowedAircraftTypes.FindIndex(
                    t => string.Equals(t.IcaoCode, bookedIcao, StringComparison.OrdinalIgnoreCase));
                if (selectedIndex < 0) selectedIndex = 0;
            }
            CmbPfAircraftType.SelectedIndex = selectedIndex;

            CmbPfAircraftType.Visibility = Visibility.Visible;
            TxtPfAircraftType.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Free flight or legacy booking: show text field
            CmbPfAircraftType.Visibility = Visibility.Collapsed;
            // The text box is filled with the OFP's aircraft ICAO, or left empty when there is no
            // OFP.
            TxtPfAircraftType.Visibility = Visibility.Visible;
            TxtPfAircraftType.Text = ofp?.AircraftIcao ?? "";
        }

        // Alternate from OFP
        PfAlternate.Text = !string.IsNullOrEmpty(ofp?.AlternateIcao)
            ? ofp.AlternateIcao + " — " + ofp.AlternateName : "";

        // Distance: prefer API, fall back to OFP
        PfDist.Text = booking.DistanceNm != null
            ? $"{booking.DistanceNm:F0}"
            : ofp != null && ofp.DistanceNm > 0
                ? $"{ofp.DistanceNm:F0}" : "";

        // Cruise + speed (Mach if available)
        PfCruise.Text = ofp?.CruiseAltitudeFt > 0 ? $"{ofp.CruiseAltitudeFt}" : "";
        // Mach takes priority. Mach 0.78 with 450 kts gives "M0.78 / 450 kts TAS", TAS alone gives
        // "450 kts TAS", and with neither the field is left empty.
        if (ofp != null && ofp.CruiseMach > 0)
            PfSpeed.Text = $"M{ofp.CruiseMach:F2}" + (ofp.CruiseTasKts > 0 ? $" / {ofp.CruiseTasKts} kts TAS" : "");
        else if (ofp?.CruiseTasKts > 0)
            PfSpeed.Text = $"{ofp.CruiseTasKts} kts TAS";
        else
            PfSpeed.Text = "";

        // Est time enroute
        var timeEnroute = ofp?.EstBlockTimeMin > 0 ? ofp.EstBlockTimeMin : ofp?.EstTimeEnrouteMin ?? 0;
        // Block time is preferred over enroute time. The minutes are split with integer division
        // into hours and two-digit minutes, so 135 gives "2h 15m" and 0 leaves the field empty.
        PfTime.Text = timeEnroute > 0 ? $"{timeEnroute / 60}h {timeEnroute % 60:D2}m" : "";

        // ICAO Route
        PfRoute.Text = !string.IsNullOrEmpty(ofp?.RouteText) ? ofp.RouteText : "";

        // Item 18 from OFP
        PfItem18.Text = ofp?.Item18 ?? "";

        // Passengers
        PfPax.Text = ofp?.Passengers > 0 ? $"{ofp.Passengers}" : "";

        // Weights: use OFP data, respecting its weight unit
        if (ofp != null)
            _pfUseKg = ofp.WeightsUnit == "kgs";

        // _pfUseKg follows the OFP's unit only when an OFP is present; without one it keeps its
        // previous value. The box is set to the inverse of _pfUseKg, so it is checked for pounds.
        ChkPfKg.IsChecked = !_pfUseKg;
        var unit = _pfUseKg ? "kg" : "lbs";
        // The OFP's Lbs fields are divided by this factor for display. For example, 4409 lbs in kg
        // is 4409 / 2.20462 ≈ 1999.9, written "2000"; in lbs the factor of 1 leaves the value
        // unchanged.
        var factor = _pfUseKg ? 2.20462 : 1.0;
        UpdatePfWeightLabels(unit);
        // A missing OFP or a zero weight leaves the field empty instead of showing 0.
        PfCargo.Text = ofp != null && ofp.CargoLbs > 0 ? (ofp.CargoLbs / factor).ToString("F0") : "";
        PfZfw.Text = ofp != null && ofp.ZfwLbs > 0 ? (ofp.ZfwLbs / factor).ToString("F0") : "";
        PfTow.Text = ofp != null && ofp.TowLbs > 0 ? (ofp.TowLbs / factor).ToString("F0") : "";
        PfFuel.Text = ofp != null && ofp.FuelRampLbs > 0 ? (ofp.FuelRampLbs / factor).ToString("F0") : "";

        // The panel is shown only after every field has been filled.
        ShowPanel("PreFlight");
    }

    /// <summary>
    /// Writes the unit into the four pre-flight weight labels, giving for example "ZFW (kg)".
    /// </summary>
    private void UpdatePfWeightLabels(string unit)
    {
        LblPfCargo.Text = "Cargo (" + unit + ")";
        LblPfZfw.Text = "ZFW (" + unit + ")";
        LblPfTow.Text = "TOW (" + unit + ")";
        LblPfFuel.Text = "Fuel Ramp (" + unit + ")";
    }

    private async void BtnBeginTracking_Click(object sender, RoutedEventArgs e)
    {
        // Runs only from PreFlight, so a second click after tracking has begun does nothing.
        if (_flight.State != Services.Flight.FlightState.PreFlight) return;
        // The button is enabled as soon as a simulator is connected; FSUIPC is still needed on
        // MSFS before a flight can start (see the connection status line).
        if (!_sim.IsConnected)
        {
            PfCheckMsg.Text = "In attesa della connessione al simulatore…";
            return;
        }
        // Only the SimConnect adapter is checked for FSUIPC; any other adapter can go on once it
        // is connected.
        if (_sim.ActiveAdapter is Services.Simulator.SimConnectAdapter sc && !sc.IsFsuipcConnected)
        {
            PfCheckMsg.Text = "FSUIPC7 non connesso — installa/avvia FSUIPC7 per poter avviare il volo.";
            return;
        }

        // The network is the selected combo item's text, trimmed and upper-cased; with nothing
        // selected it is "OFFLINE".
        var network = (CmbPfNetwork.SelectedItem as ComboBoxItem)?.Content?.ToString()?.Trim().ToUpperInvariant() ?? "OFFLINE";

        // Aircraft type: the fleet picker (event leg without aircraft), else the allowed-types
        // combo, else the free text field. The booked type itself is no override.
        string? aircraftIcao;
        // With the picker active, a selected fleet aircraft is required and its TypeIcao becomes
        // the requested type.
        if (_pfPickerActive)
        {
            if (CmbPfFleetAircraft.SelectedItem is not AircraftAtAirportInfo picked)
            {
                PfCheckMsg.Text = "Seleziona un aereo della flotta.";
                return;
            }
            aircraftIcao = picked.TypeIcao;
            if (_selectedBooking != null)
            {
                // A real (not virtual) pick is attached to the booking on the portal first.
                if (!_pfPickerIsVirtual)
                {
                    // A failed assignment stops here with the error shown on the panel, before the
                    // local booking or _flight is changed.
                    try
                    {
                        await _api.AssignAircraftToBookingAsync(_selectedBooking.Id, picked.Id);
                    }
                    catch (Exception ex)
                    {
                        PfCheckMsg.Text = "Errore nell'assegnazione dell'aereo: " + ex.Message;
                        Log.Warning(ex, "Assigning aircraft {AircraftId} to booking {BookingId} failed", picked.Id, _selectedBooking.Id);
                        return;
                    }
                }
                // The local booking takes the picked aircraft's id and registration after the
                // assignment, and also for a virtual pick that made no portal call.
                _selectedBooking.AircraftId = picked.Id;
                _selectedBooking.AircraftReg = picked.Registration;
            }
        }
        else if (CmbPfAircraftType.Visibility == Visibility.Visible)
            aircraftIcao = (CmbPfAircraftType.SelectedItem as AircraftTypeInfo)?.IcaoCode;
        else
            aircraftIcao = TxtPfAircraftType.Text.Trim().ToUpperInvariant();
        // A blank type, or one equal to the booked type ignoring case, becomes null so
        // BeginTracking gets no override; for example, booked "A320" and entered "a320" give null.
        if (string.IsNullOrWhiteSpace(aircraftIcao) ||
            string.Equals(aircraftIcao, _selectedBooking?.AircraftTypeIcao, StringComparison.OrdinalIgnoreCase))
            aircraftIcao = null;

        // BeginTracking runs only after every check has passed; if it throws, the message is shown
        // and the flight monitor is not opened.
        try
        {
            _flight.BeginTracking(network, aircraftIcao, _pfUseKg);
        }
        catch (Exception ex)
        {
            PfCheckMsg.Text = "Errore nell'avvio del tracking: " + ex.Message;
            Log.Error(ex, "Begin tracking failed");
            return;
        }
        // The start time is read from _flight after tracking begins, so the window and the flight
        // service hold the same value.
        _trackingStart = _flight.TrackingStartUtc;

        FltPhase.Text = _flight.CurrentPhase.ToString();
        var (dpt, arr) = ShowFlightMonitor();
        LblStatus.Text = $"Tracking avviato: {dpt} → {arr} ({network})";
        Log.Information("Tracking started from UI: {Dep}→{Arr} on {Network}", dpt, arr, network);
    }

    /// <summary>
    /// Unlike BtnBackFromPreFlight_Click, this path also cancels the server booking. The order is
    /// abort, then cancel, then the panel switch, then LoadBookings.
    /// </summary>
    private async void BtnBackToDashboard_Click(object sender, RoutedEventArgs e)
    {
        // Abort any active flight
        _flight.AbortFlight();

        // Cancel server booking if pre-flight was active
        await CancelServerBookingIfNeededAsync();

        ShowPanel("Dashboard");
        await LoadBookings();
    }

    /// <summary>
    /// Aborts locally but makes no cancel call, so no change is sent for the server booking.
    /// </summary>
    private async void BtnBackFromPreFlight_Click(object sender, RoutedEventArgs e)
    {
        // Abort the pre-flight
        _flight.AbortFlight();
        ShowPanel("Dashboard");
        await LoadBookings();
    }

    /// <summary>
    /// Reads _selectedBooking as ShowPreFlight set it. A null booking, a non-positive id or any
    /// status other than "booked" or "active" returns without a call.
    /// </summary>
    private async Task CancelServerBookingIfNeededAsync()
    {
        var booking = _selectedBooking;
        if (booking == null || booking.Id <= 0) return;
        if (booking.Status is not ("booked" or "active")) return;

        try
        {
            await _api.CancelBookingAsync(booking.Id);
        }
        catch (Exception ex)
        {
            // A failed cancel is logged and swallowed, so the caller still goes on to the
            // dashboard.
            Log.Warning(ex, "Failed to cancel server booking {BookingId}", booking.Id);
        }
    }

    private void ChkFfKg_Changed(object sender, RoutedEventArgs e)
    {
        // Checked means pounds and unchecked means kilograms, the same way the pre-flight box is
        // set from _pfUseKg.
        var unit = ChkFfKg.IsChecked == true ? "lbs" : "kg";
        LblFfCargo.Text = "Cargo (" + unit + ")";
        LblFfFuel.Text = "Fuel (" + unit + ")";
        LblFfZfw.Text = "ZFW (" + unit + ")";
        LblFfTow.Text = "TOW (" + unit + ")";
    }

    // ===== Route Search & Booking =====

    private void BtnRouteSearch_Click(object sender, RoutedEventArgs e)
    {
        // The dashboard is shown first, then the route search panel toggles; the free flight,
        // events, tours and ferry panels are hidden either way.
        ShowPanel("Dashboard");

        // Toggle route search panel (mutually exclusive with other panels)
        PanelRouteSearch.Visibility = PanelRouteSearch.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
        PanelFreeFlight.Visibility = Visibility.Collapsed;
        PanelEvents.Visibility = Visibility.Collapsed;
        PanelTours.Visibility = Visibility.Collapsed;
        PanelFerry.Visibility = Visibility.Collapsed;

        // The sidebar indicator moves to Routes only when the panel opens; closing the panel
        // leaves the indicator where it is.
        if (PanelRouteSearch.Visibility == Visibility.Visible)
        {
            UpdateSidebarActiveIndicator("Routes");
        }
    }

    private async void BtnSearchRoutes_Click(object sender, RoutedEventArgs e)
    {
        // A new search always restarts from page 1.
        _routeSearchPage = 1;
        await SearchRoutes();
    }

    private async void ChkRouteFilter_Changed(object sender, RoutedEventArgs e)
    {
        // Auto-search when a filter checkbox changes (only if search panel is open)
        if (PanelRouteSearch.Visibility == Visibility.Visible)
        {
            _routeSearchPage = 1;
            await SearchRoutes();
        }
    }

    private async void BtnRoutePrevPage_Click(object sender, RoutedEventArgs e)
    {
        // Page 1 is the lower bound, so Previous does nothing there.
        if (_routeSearchPage <= 1) return;
        _routeSearchPage--;
        await SearchRoutes();
    }

    private async void BtnRouteNextPage_Click(object sender, RoutedEventArgs e)
    {
        // The page size matches the size passed to SearchRoutesAsync. Example: 41 routes
        // give 3 pages; 0 routes give 0 here, so Next does nothing.
        var totalPages = (int)Math.Ceiling((double)_routeSearchTotal / RouteSearchPerPage);
        if (_routeSearchPage >= totalPages) return;
        _routeSearchPage++;
        await SearchRoutes();
    }

    private async Task SearchRoutes()
    {
        try
        {
            LblRouteSearchStatus.Text = "Searching…";

            // Empty inputs are passed as null to SearchRoutesAsync, so an empty DEP field means no
            // departure filter unless "My Airport" fills it.
            var query = TxtRouteSearch.Text.Trim();
            var depIcao = TxtRouteSearchDep.Text.Trim().ToUpperInvariant();

            // "My Airport" checkbox overrides the DEP field with pilot's last known airport
            if (ChkRouteMyAirport.IsChecked == true && !string.IsNullOrEmpty(_pilotLastAirport))
                depIcao = _pilotLastAirport;

            var arrIcao = TxtRouteSearchArr.Text.Trim().ToUpperInvariant();
            var myRatings = ChkRouteMyRatings.IsChecked == true;
            var availableOnly = ChkRouteAircraftAvail.IsChecked == true;

            var result = await _api.SearchRoutesAsync(
                string.IsNullOrEmpty(query) ? null : query,
                string.IsNullOrEmpty(depIcao) ? null : depIcao,
                string.IsNullOrEmpty(arrIcao) ? null : arrIcao,
                _routeSearchPage,
                RouteSearchPerPage,
                myRatings,
                availableOnly);

            // Each result is copied into a RouteSearchItem for the list; BookingEligible becomes
            // IsBookable, which the selection and book handlers check.
            var items = result.Items.ConvertAll(r => new RouteSearchItem
            {
                Id = r.Id,
                FlightNumber = r.FlightNumber,
                DepartureIcao = r.DepartureIcao,
                ArrivalIcao = r.ArrivalIcao,
                DistanceNm = r.DistanceNm,
                AircraftTypes = r.AircraftTypes,
                IsBookable = r.BookingEligible,
                BookingBlockReason = r.BookingBlockReason,
                AvailableCount = r.AvailableCount
            });

            // _routeSearchTotal is kept so BtnRouteNextPage_Click can count pages.
            _routeSearchTotal = result.Total;

            LstRouteResults.ItemsSource = items;

            // The label always counts at least one page, so 0 routes show "Pagina 1/1". If 41
            // routes fill 3 pages, Next is enabled on pages 1 and 2 only.
            var totalPages = Math.Max(1, (int)Math.Ceiling((double)_routeSearchTotal / RouteSearchPerPage));
            LblRoutePage.Text = $"Pagina {_routeSearchPage}/{totalPages}  ({_routeSearchTotal} rotte)";
            BtnRoutePrevPage.IsEnabled = _routeSearchPage > 1;
            BtnRouteNextPage.IsEnabled = _routeSearchPage < totalPages;

            LblRouteSearchStatus.Text = _routeSearchTotal == 0 ? "Nessuna rotta trovata." : "";
        }
        catch (Exception ex)
        {
            LblRouteSearchStatus.Text = "Errore nella ricerca rotte.";
            Log.Error(ex, "Route search failed");
        }
    }

    private async void BtnBookRoute_Click(object sender, RoutedEventArgs e)
    {
        if ((LstRouteResults.SelectedItem is not RouteSearchItem route))
            return;

        // A route that cannot be booked shows the server's reason, or a default text when the
        // reason is blank, and stops before any call.
        if (!route.IsBookable)
        {
            LblRouteSearchStatus.Text = string.IsNullOrWhiteSpace(route.BookingBlockReason)
                ? "Abilitazioni insufficienti per questa rotta."
                : route.BookingBlockReason;
            return;
        }

        try
        {
            // The button is disabled while loading and re-enabled in finally, whichever path
            // returns.
            BtnBookRoute.IsEnabled = false;
            LblRouteSearchStatus.Text = "Caricamento aerei disponibili…";

            // Fetch available aircraft at departure airport filtered by route's allowed types
            var available = await _api.GetAvailableAircraftForRouteAsync(route.Id);
            // A null or empty aircraft list ends here, and the message names the departure ICAO.
            if (available.Items == null || available.Items.Count == 0)
            {
                LblRouteSearchStatus.Text = $"Nessun aereo idoneo disponibile alla partenza ({route.DepartureIcao}).";
                return;
            }

            // Auto-select if only one aircraft available
            if (available.Items.Count == 1)
            {
                // A single aircraft is booked directly, without showing the selection panel.
                await DoBookRoute(route, available.Items[0].Id, available.Items[0].DisplayLabel);
                return;
            }

            // Show aircraft selection panel
            LblAircraftSelectTitle.Text = $"Seleziona aeromobile per {route.FlightNumber} ({route.DepartureIcao} → {route.ArrivalIcao})";
            // With several aircraft the combo is filled and the first is preselected;
            // BtnConfirmBooking_Click then books the chosen one.
            CmbRouteAircraft.ItemsSource = available.Items;
            CmbRouteAircraft.SelectedIndex = 0;
            PanelAircraftSelect.Visibility = Visibility.Visible;
            LblRouteSearchStatus.Text = "";
        }
        catch (Exception ex)
        {
            LblRouteSearchStatus.Text = "Errore nel caricamento aerei disponibili.";
            Log.Error(ex, "Failed to load available aircraft for route");
        }
        finally
        {
            BtnBookRoute.IsEnabled = true;
        }
    }

    private async void BtnConfirmBooking_Click(object sender, RoutedEventArgs e)
    {
        // The route comes from the list's current selection; changing that selection hides the
        // aircraft panel (see LstRouteResults_SelectionChanged), which keeps the combo and the
        // route paired.
        if (LstRouteResults.SelectedItem is not RouteSearchItem route)
            return;

        if (CmbRouteAircraft.SelectedItem is not AircraftAtAirportInfo selectedAircraft)
            return;

        await DoBookRoute(route, selectedAircraft.Id, selectedAircraft.DisplayLabel);
    }

    /// <summary>
    /// Books the route with the chosen aircraft, then closes the aircraft selection and reloads
    /// the bookings; errors are shown on the route search status line.
    /// </summary>
    private async Task DoBookRoute(RouteSearchItem route, int aircraftId, string label)
    {
        try
        {
            LblRouteSearchStatus.Text = $"Prenotazione {route.FlightNumber} con {label}…";
            await _api.CreateBookingAsync(new CreateBookingRequest
            {
                RouteId = route.Id,
                AircraftId = aircraftId
            });
            PanelAircraftSelect.Visibility = Visibility.Collapsed;
            CmbRouteAircraft.ItemsSource = null;
            LblRouteSearchStatus.Text = $"✅ Prenotato {route.FlightNumber} ({route.DepartureIcao} → {route.ArrivalIcao}) con {label}";
            LblStatus.Text = $"Volo {route.FlightNumber} prenotato.";
            // Bookings are reloaded only after a successful create; on failure the panel and its
            // combo are left as they were and the error goes to the status line.
            await LoadBookings();
        }
        catch (Exception ex)
        {
            LblRouteSearchStatus.Text = "Errore nella prenotazione: " + ex.Message;
            Log.Error(ex, "Route booking failed for route {RouteId} aircraft {AircraftId}", route.Id, aircraftId);
        }
    }

    private void BtnCancelAircraftSelect_Click(object sender, RoutedEventArgs e)
    {
        // Closing the selection clears the combo and the status line but keeps the route list and
        // its selection.
        PanelAircraftSelect.Visibility = Visibility.Collapsed;
        CmbRouteAircraft.ItemsSource = null;
        LblRouteSearchStatus.Text = "";
    }

    private void BtnCloseRouteSearch_Click(object sender, RoutedEventArgs e)
    {
        // Closes both panels; the results stay bound to the list.
        PanelRouteSearch.Visibility = Visibility.Collapsed;
        PanelAircraftSelect.Visibility = Visibility.Collapsed;
    }

    private void LstRouteResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reset aircraft selection panel when results change
        PanelAircraftSelect.Visibility = Visibility.Collapsed;

        // The Book button follows IsBookable. A route that cannot be booked shows its reason, or
        // the default text, and no selection disables the button.
        if (LstRouteResults.SelectedItem is RouteSearchItem item)
        {
            BtnBookRoute.IsEnabled = item.IsBookable;
            LblRouteSearchStatus.Text = item.IsBookable
                ? ""
                : string.IsNullOrWhiteSpace(item.BookingBlockReason)
                    ? "Abilitazioni insufficienti per questa rotta."
                    : item.BookingBlockReason;
        }
        else
        {
            BtnBookRoute.IsEnabled = false;
        }
    }

    // ─── Events ───

    private void BtnEvents_Click(object sender, RoutedEventArgs e)
    {
        // Toggle events panel
        if (PanelEvents.Visibility == Visibility.Visible)
        {
            // A second click on an open events panel closes it and moves the sidebar indicator
            // back to Dashboard.
            PanelEvents.Visibility = Visibility.Collapsed;
            UpdateSidebarActiveIndicator("Dashboard");
            return;
        }

        // Opening shows the dashboard, hides the other four panels and starts LoadEvents without
        // awaiting; LoadEvents catches its own errors.
        ShowPanel("Dashboard");
        PanelEvents.Visibility = Visibility.Visible;
        PanelFreeFlight.Visibility = Visibility.Collapsed;
        PanelRouteSearch.Visibility = Visibility.Collapsed;
        PanelTours.Visibility = Visibility.Collapsed;
        PanelFerry.Visibility = Visibility.Collapsed;
        UpdateSidebarActiveIndicator("Events");
        _ = LoadEvents();
    }

    private async void BtnRefreshEvents_Click(object sender, RoutedEventArgs e)
    {
        await LoadEvents();
    }

    private void BtnCloseEvents_Click(object sender, RoutedEventArgs e)
    {
        PanelEvents.Visibility = Visibility.Collapsed;
    }

    private async Task LoadEvents()
    {
        try
        {
            // Only page 1 with 50 events is requested, and tour-type events are dropped, so a page
            // made up of tours leaves the list empty.
            var response = await _api.GetEventsAsync(1, 50);
            _events = response.Items.Where(ev => ev.Type != "tour").ToList();

            foreach (var ev in _events)
            {
                var reg = ev.Registration;
                // The label shows the registration status in brackets, or an empty string when the
                // pilot has no registration.
                ev.StatusLabel = reg != null
                    ? $"[{reg.Status}]"
                    : "";
            }

            // ItemsSource is cleared before it is assigned, so the list rebinds to the new _events
            // list.
            LstEvents.ItemsSource = null;
            LstEvents.ItemsSource = _events;
            LblNoEvents.Visibility = _events.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Reset detail panel
            PanelEventDetail.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load events");
            LblNoEvents.Text = "Errore nel caricamento eventi";
            LblNoEvents.Visibility = Visibility.Visible;
        }
    }

    private void LstEvents_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedEvent = LstEvents.SelectedItem as EventInfo;
        // A cleared selection hides the details and leaves the buttons as they were.
        if (_selectedEvent == null)
        {
            PanelEventDetail.Visibility = Visibility.Collapsed;
            return;
        }

        LblEventName.Text = _selectedEvent.Name;
        LblEventDesc.Text = _selectedEvent.Description ?? "";
        LstEventLegs.ItemsSource = _selectedEvent.Legs;

        var reg = _selectedEvent.Registration;
        if (reg != null)
        {
            // With EffectiveLeg 2 and five legs the progress reads "Tappa 2/5". A registration
            // always hides Register; Fly shows unless the status is "completed" or there are no
            // legs, and Unregister shows only while the status is "registered".
            LblEventProgress.Text = $"Stato: {reg.Status} — Tappa {reg.EffectiveLeg}/{_selectedEvent.Legs?.Count ?? 0}";
            BtnRegisterEvent.Visibility = Visibility.Collapsed;

            // Show "Vola" button if pilot is registered/in_progress and has legs
            BtnFlyEvent.Visibility = reg.Status != "completed" &&
                (_selectedEvent.Legs?.Count ?? 0) > 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Show "Disiscriviti" button if pilot is registered (not yet started)
            BtnUnregisterEvent.Visibility = reg.Status == "registered"
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        else
        {
            // Without a registration only the Register button is offered.
            LblEventProgress.Text = "";
            BtnRegisterEvent.Visibility = Visibility.Visible;
            BtnFlyEvent.Visibility = Visibility.Collapsed;
            BtnUnregisterEvent.Visibility = Visibility.Collapsed;
        }

        PanelEventDetail.Visibility = Visibility.Visible;
    }

    private async void BtnRegisterEvent_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedEvent == null) return;

        try
        {
            // Disabled during the call and re-enabled in finally; on success LoadEvents refreshes
            // the list, which also hides the detail panel.
            BtnRegisterEvent.IsEnabled = false;
            await _api.RegisterForEventAsync(_selectedEvent.Id);
            LblStatus.Text = "Registrato a " + _selectedEvent.Name + "!";
            await LoadEvents();
        }
        catch (Exception ex)
        {
            LblStatus.Text = "Errore nella registrazione.";
            Log.Error(ex, "Event registration failed");
        }
        finally
        {
            BtnRegisterEvent.IsEnabled = true;
        }
    }

    private async void BtnUnregisterEvent_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedEvent == null) return;

        try
        {
            // Disabled during the call and re-enabled in finally; on success the reload clears the
            // registration shown for this event.
            BtnUnregisterEvent.IsEnabled = false;
            await _api.UnregisterFromEventAsync(_selectedEvent.Id);
            LblStatus.Text = "Disiscritto da " + _selectedEvent.Name + ".";
            await LoadEvents();
        }
        catch (Exception ex)
        {
            LblStatus.Text = "Errore nella disiscrizione.";
            Log.Error(ex, "Event unregister failed");
        }
        finally
        {
            BtnUnregisterEvent.IsEnabled = true;
        }
    }

    private async void BtnFlyEventLeg_Click(object sender, RoutedEventArgs e)
    {
        // An event without legs does nothing and leaves the button enabled.
        if (_selectedEvent == null || _selectedEvent.Legs == null || _selectedEvent.Legs.Count == 0)
            return;

        // Disable button to prevent double-click
        if (sender is Button btn) btn.IsEnabled = false;

        try
        {
            // Determine which leg to fly next
            var reg = _selectedEvent.Registration;
            // The next leg is EffectiveLeg + 1, with no registration counting as 0: a pilot at leg
            // 2 gets leg 3 and an unregistered pilot gets leg 1. If no leg has that number, for
            // example after the last one, the first leg in the list is used.
            var nextLeg = (reg?.EffectiveLeg ?? 0) + 1;
            var leg = _selectedEvent.Legs.FirstOrDefault(l => l.LegNumber == nextLeg)
                      ?? _selectedEvent.Legs[0];

            await BookAndFlyEventLeg(_selectedEvent, leg);
        }
        finally
        {
            // The sender button is re-enabled whether BookAndFlyEventLeg completes or throws.
            if (sender is Button btn2) btn2.IsEnabled = true;
        }
    }

    #endregion
}
