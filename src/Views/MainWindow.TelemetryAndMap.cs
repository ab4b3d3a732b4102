/*
 * Drives the main window's live flight display from OnTick, which takes a sample from the flight
 * service or the simulator depending on flight state. While tracking it fills the telemetry, time,
 * fuel, distance, arrival and top-of-descent readouts; in pre-flight it runs the pre-flight
 * checks; in other states it fills a short dashboard. Airport coordinates come from the flight
 * plan when present and are otherwise fetched through the API, with in-progress flags and a
 * failed-ICAO set shared by both lookups so the same code is not retried. The aircraft checklist
 * drawer keeps its progress in _clState and rebuilds its controls after each change. The WebView
 * map gets route, track and other-pilot data through script calls, and counters keep track drawing
 * and distance summing incremental until ResetMap clears them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using aldeZa.Models;
using aldeZa.Services;

namespace aldeZa.Views;

public partial class MainWindow
{
    // ─── Tick: telemetry + button visibility ─────────────

    private void OnTick(object? sender, EventArgs e)
    {
        FlightData? data = null;

        // Toggle "Torna al volo" button visibility per current panel.
        UpdateBackToTrackButton(GetCurrentPanel());

        // Flight state machine sampling — only runs while tracking is active.
        if (_flight.State == Services.Flight.FlightState.Tracking)
        {
            // While tracking, the sample comes from _flight.Tick(); in every other state the
            // simulator is polled directly. In either case data may be null, so each consumer
            // below checks it.
            data = _flight.Tick();
        }
        else
        {
            data = _sim.Poll();
        }

        // While tracking, update telemetry grid + progress strip.
        if (_flight.State == Services.Flight.FlightState.Tracking)
        {
            if (data != null)
            {
                UpdateTelemetry(data);
                TryAutoSelectChecklist(data.AircraftTitle);
            }

            // Tracking elapsed → Flight panel
            var trackingElapsed = DateTime.UtcNow - _trackingStart;
            // Hours are taken from TotalHours so that flights longer than a day keep counting. For
            // example, 1 h 5 min 30 s of tracking shows "01:05".
            FltTime.Text = $"{(int)trackingElapsed.TotalHours:D2}:{trackingElapsed.Minutes:D2}";

            // Time since takeoff.
            var track = _flight.TrackLog;
            // TakeoffUtc stays null until takeoff has been recorded, so before liftoff the field
            // shows a dash rather than a running time.
            if (_flight.TakeoffUtc is { } tu)
            {
                var fSpan = DateTime.UtcNow - tu;
                FltFlightTime.Text = $"{(int)fSpan.TotalHours:D2}:{fSpan.Minutes:D2}";
            }
            else
            {
                FltFlightTime.Text = "—";
            }

            if (data is not null)
            {
                // Fuel used is the larger of two estimates: the drop in tank weight since the
                // start, or the flow-integrated total. This keeps the figure from going down when
                // a refuel raises the tank weight. For example, a start of 10000 lbs, 8000 lbs now
                // and 2100 by flow shows 2100 lbs, or 953 kg in kg mode.
                var usedFuelLbs = Math.Max(
                    _flight.FuelStartLbs - data.FuelTotalWeightLbs,
                    _flight.FuelUsedByFlowLbs);
                if (_pfUseKg)
                    FltFuel.Text = $"{usedFuelLbs / 2.20462:F0} kg";
                else
                    FltFuel.Text = $"{usedFuelLbs:F0} lbs";
            }

            // TechOps distance: running Haversine over the track log (cached).
            if (track.Count > 1)
            {
                // Only segments added since the last call are summed, starting at the previous
                // count, so the total grows without re-walking the whole log. For example, with 5
                // points counted before and 8 now, i runs 5..7 and adds the 4→5, 5→6 and 6→7 legs.
                // The floor of 1 keeps i-1 valid on the first pass.
                for (int i = Math.Max(1, _lastDistTrackCount); i < track.Count; i++)
                {
                    _cachedTrackDistanceNm += HaversineNm(track[i - 1].Latitude, track[i - 1].Longitude,
                                                          track[i].Latitude,
                                                          track[i].Longitude);
                }
                _lastDistTrackCount = track.Count;
                FltDist.Text = $"{_cachedTrackDistanceNm:F0} nm";
            }

            // Map: draw track
            UpdateMapTrack(track);

            // Live map: refresh ogni 7 tick
            if (data is not null)
            {
                // The counter only advances on ticks that carry sim data, so the other-pilots
                // refresh runs on every seventh such tick. The call is not awaited, so the UI tick
                // never waits on the network.
                _liveMapRefreshCounter++;
                if (_liveMapRefreshCounter >= 7)
                {
                    _liveMapRefreshCounter = 0;
                    _ = RefreshOtherPilotsMapAsync(data);
                }
            }
        }
        else if (_flight.State == Services.Flight.FlightState.PreFlight)
        {
            // Pre-flight: check conditions and update checklist
            UpdateChecklist(data);
        }
        else
        {
            // Other states: if sim data present, update the dashboard.
            if (data != null)
            {
                // Outside tracking and pre-flight the dashboard mirrors raw sim values, with fuel
                // always in pounds regardless of the kg setting.
                TAircraftDash.Text = string.IsNullOrEmpty(data.AircraftTitle) ? "—" : data.AircraftTitle;
                TPosDash.Text = $"{data.Latitude:F3}, {data.Longitude:F3}";
                TGndDash.Text = data.OnGround ? "Yes" : "No";
                TFuelDash.Text = $"{data.FuelTotalWeightLbs:F0} lbs";
                TryAutoSelectChecklist(data.AircraftTitle);
            }
        }

        // Queue count — visible anywhere (phase-independent)
        var queued = _api.OfflineQueueCount + _flight.PendingPirepCount;
        // The count adds items queued by the API client while offline to PIREPs the flight service
        // still holds. An empty string hides the label when nothing is pending.
        LblQueue.Text = queued > 0 ? $"Queued: {queued}" : "";

        // Sim disconnect inline message
        if (_flight.IsSimTemporarilyLost)
        {
            // The message is written only while the sim is flagged as temporarily lost, and it
            // shows the seconds counted by the flight service.
            SimDisconnectText.Text = $"Simulatore disconnesso ({_flight.SimDisconnectedSeconds}s) — riconnessione in corso…";
        }
    }

    /// <summary>
    /// Fills the tracking telemetry grid from one sample, then the arrival and top-of-descent
    /// fields, which can start an arrival-coordinate lookup.
    /// </summary>
    private void UpdateTelemetry(FlightData d)
    {
        TLat.Text = d.Latitude.ToString("F5");
        TLon.Text = d.Longitude.ToString("F5");
        TAlt.Text = d.IndicatedAltitudeFt.ToString("F0");
        TAgl.Text = d.AltitudeAglFt.ToString("F0");
        
        // Display FL when at or above 10000 ft or in cruise
        if (d.IndicatedAltitudeFt >= 10000 || _flight.CurrentPhase == FlightPhase.Cruise)
        {
            // Flight levels are pressure altitude in hundreds of feet, zero-padded to three
            // digits. For example, 35040 ft becomes 350.4, rounds to 350, and shows as "FL350". A
            // non-positive pressure altitude falls back to plain feet, even in cruise.
            if (d.PressureAltitudeFt > 0)
            {
                int fl = (int)System.Math.Round(d.PressureAltitudeFt / 100.0);
                TAltQne.Text = $"FL{fl:D3}";
            }
            else
            {
                TAltQne.Text = d.PressureAltitudeFt.ToString("F0");
            }
        }
        else
        {
            TAltQne.Text = d.PressureAltitudeFt.ToString("F0");
        }

        TIas.Text = d.IndicatedAirspeedKts.ToString("F0");
        TGs.Text = d.GroundSpeedKts.ToString("F0");
        // The three-section format puts a sign on climbs and descents and shows level flight as a
        // bare "0". For example, 1200 shows as "+1200" and -800 as "-800".
        TVs.Text = d.VerticalSpeedFpm.ToString("+0;-0;0");
        THdg.Text = $"{d.HeadingMagnetic:F0}°";
        TGnd.Text = d.OnGround ? "Yes" : "No";
        TEng.Text = d.AnyEngineRunning ? "Running" : "Off";
        // Any gear position above zero shows Down, so gear in transit also reads Down.
        TGear.Text = d.GearPosition > 0 ? "Down" : "Up";
        TFlaps.Text = d.FlapsIndex.ToString();
        TFuel.Text = d.FuelTotalWeightLbs.ToString("F0");
        TRate.Text = $"{d.SimRate:F0}x";
        UpdateTodAndArrivalTelemetry(d);
    }

    /// <summary>
    /// Computes the ARR and TOD readouts as "distance / time" from the live great-circle distance
    /// to the destination. It shows a not-available text when that distance cannot yet be computed.
    /// </summary>
    private void UpdateTodAndArrivalTelemetry(FlightData d)
    {
        var remainingNm = GetRemainingDistanceNm(d);
        if (remainingNm is null)
        {
            TTod.Text = "CALCOLO NON DISPONIBILE";
            TArr.Text = "CALCOLO NON DISPONIBILE";
            return;
        }
        
        // ARR: distanza / tempo all'aeroporto destinazione
        string arrDist = $"{remainingNm.Value:F0}";
        // A negative ground speed is clamped to zero. Times are only computed from 30 kts upward,
        // so taxi or stationary speeds show a dash rather than a huge ETA.
        double arrGs = Math.Max(0, d.GroundSpeedKts);
        string arrTime;
        // Within 0.1 nm of the destination the time is shown as a dash instead of a near-zero
        // value.
        if (arrGs >= 30 && remainingNm.Value > 0.1)
        {
            double arrMinutes = (remainingNm.Value / arrGs) * 60.0;
            arrTime = FormatMinutes(arrMinutes);
        }
        else
        {
            arrTime = "—";
        }
        TArr.Text = $"{arrDist} / {arrTime}";
        
        // TOD: calcolo con distanza e tempo
        // Must show "TROPPO VICINI / CALCOLO NON POSSIBILE" when remaining distance is at most 10 nm
        if (remainingNm.Value <= 10)
        {
            TTod.Text = "TROPPO VICINI / CALCOLO NON POSSIBILE";
            return;
        }
        
        // The descent is planned to 2000 ft above the arrival field. An unknown elevation counts
        // as 0, and a negative elevation is clamped to 0.
        double descentTargetFt = Math.Max(0, _arrivalAirportElevationFt ?? 0) + 2000.0;
        double heightAboveTargetFt = Math.Max(0, d.IndicatedAltitudeFt - descentTargetFt);
        double optimisticNm = Math.Max(0, remainingNm.Value - 5.0);
        // A 3° path loses tan(3°) × 6076.12 ≈ 318.4 ft per nm. For example, at 35000 ft with a 500
        // ft field, the target is 2500 ft and 32500 ft must be lost, which takes about 102 nm.
        // With 200 nm remaining, 195 nm minus 102 puts TOD about 93 nm ahead, or 12m at 450 kts.
        double descentFtPerNm = 6076.12 * Math.Tan(3.0 * Math.PI / 180.0);
        double descentDistanceNm = heightAboveTargetFt / descentFtPerNm;

        double distanceToTodNm = optimisticNm - descentDistanceNm;

        string todDist;
        string todTime;

        // Zero or less means the aircraft is already past the computed TOD point, so both fields
        // read NOW.
        if (distanceToTodNm <= 0)
        {
            todDist = "NOW";
            todTime = "NOW";
        }
        else
        {
            todDist = $"{distanceToTodNm:F0}";
            if (arrGs >= 30)
            {
                double todMinutes = (distanceToTodNm / arrGs) * 60.0;

                todTime = FormatMinutes(todMinutes);
            }
            else
            {
                todTime = "—";
            }
        }

        TTod.Text = $"{todDist} / {todTime}";
    }

    /// <summary>
    /// Distanza residua alla destinazione (Haversine) se le coordinate di arrivo del piano sono valide,
    /// altrimenti avvia la ricerca delle coordinate e restituisce null.
    /// </summary>
    private double? GetRemainingDistanceNm(FlightData d)
    {
        var arrLat = _flight.PlanData?.ArrivalLat;
        var arrLon = _flight.PlanData?.ArrivalLon;
        // The plan's arrival coordinates are used only when both are present, finite and inside
        // the latitude and longitude ranges. Otherwise the distance is treated as unknown.
        if (arrLat is not null && arrLon is not null &&
            !double.IsNaN(arrLat.Value) && !double.IsInfinity(arrLat.Value) &&
            !double.IsNaN(arrLon.Value) && !double.IsInfinity(arrLon.Value) &&
            arrLat.Value is >= -90.0 and <= 90.0 && arrLon.Value is >= -180.0 and <= 180.0)
        {
            var liveDistNm = HaversineNm(
                d.Latitude, d.Longitude,
                arrLat.Value, arrLon.Value);
            if (!double.IsNaN(liveDistNm) && !double.IsInfinity(liveDistNm) && liveDistNm >= 0)
                return liveDistNm;
        }

        // The lookup is started without awaiting it, and null is returned. Once the lookup writes
        // coordinates into the plan, a later call takes the Haversine path.
        _ = EnsureArrivalCoordinatesAsync();
        return null;
    }

    /// <summary>
    /// Fills the plan's arrival coordinates and the arrival elevation from the API when the plan
    /// lacks them. It returns early when a plan is missing, the coordinates are already set, the
    /// ICAO is out of range, a lookup for that ICAO has failed before, or the same ICAO is already
    /// in flight.
    /// </summary>
    private async System.Threading.Tasks.Task EnsureArrivalCoordinatesAsync()
    {
        var plan = _flight.PlanData;
        if (plan is null)
            return;
        if (plan.ArrivalLat is not null && plan.ArrivalLon is not null)
            return;

        // The plan's arrival ICAO is preferred over the booking's. It is trimmed and upper-cased
        // so the failed set and the in-progress comparison match regardless of formatting.
        var arrIcao = (plan.ArrivalIcao ?? _selectedBooking?.ArrivalIcao ?? "").Trim().ToUpperInvariant();
        if (arrIcao.Length < 3 || arrIcao.Length > 7)
            return;
        if (_airportCoordLookupFailed.Contains(arrIcao))
            return;
        // The in-progress flag and ICAO are set before the first await, so a second call made
        // while the request is pending returns here instead of issuing a duplicate request.
        if (_arrivalCoordLookupInProgress && string.Equals(_arrivalCoordLookupIcao, arrIcao, StringComparison.Ordinal))
            return;

        _arrivalCoordLookupInProgress = true;
        _arrivalCoordLookupIcao = arrIcao;
        try
        {
            var arrivalLookup = await _api.GetAirportCoordinatesAsync(arrIcao);
            if (arrivalLookup is not null &&
                arrivalLookup.Latitude is >= -90.0 and <= 90.0 &&
                arrivalLookup.Longitude is >= -180.0 and <= 180.0)
            {
                // The coordinates are written into the plan object itself, which is where
                // GetRemainingDistanceNm and SetupMapRoute read them.
                plan.ArrivalLat = arrivalLookup.Latitude;
                plan.ArrivalLon = arrivalLookup.Longitude;
                _arrivalAirportElevationFt = arrivalLookup.ElevationFt;
            }
            else
            {
                _airportCoordLookupFailed.Add(arrIcao);
            }
        }
        catch
        {
            // Any exception, like an out-of-range or null answer, adds the ICAO to the failed set
            // shared with departure lookups, and no retry is made for it later.
            _airportCoordLookupFailed.Add(arrIcao);
        }
        finally
        {
            // Clearing the flag in finally lets a later call for a different or the same ICAO
            // proceed after any outcome.
            _arrivalCoordLookupInProgress = false;
        }
    }

    /// <summary>
    /// The booking's distance takes precedence over the plan's. Zero or negative values in either
    /// are treated as absent, and null is returned when neither qualifies.
    /// </summary>
    private double? GetPlannedDistanceNm()
    {
        if (_selectedBooking?.DistanceNm is > 0m and decimal bookingDist)
            return (double)bookingDist;

        if (_flight.PlanData?.DistanceNm is double planDist and > 0)
            return planDist;

        return null;
    }

    private static string FormatMinutes(double minutes)
    {
        // NaN, infinite or negative input shows a dash.
        if (double.IsNaN(minutes) || double.IsInfinity(minutes) || minutes < 0) return "—";
        int rounded = (int)Math.Round(minutes);
        int h = rounded / 60;
        int m = rounded % 60;
        // Minutes are rounded before splitting. For example, 125.4 rounds to 125 and shows "2h
        // 05m", while 45 shows "45m".
        return h <= 0 ? $"{m}m" : $"{h}h {m:D2}m";
    }

    // ─── Pre-flight checklist ────────────────────────────

    private void UpdateChecklist(FlightData? d)
    {
        // 1. Simulatore connesso
        bool simConnected = _sim.IsConnected;
        SetCheckItem(ChkSim, "Simulatore connesso", simConnected);

        // 2. A terra
        bool onGround = d?.OnGround ?? false;
        SetCheckItem(ChkGround, "A terra", onGround);

        // 3. Freno di stazionamento inserito
        bool parkingBrake = d?.ParkingBrake ?? false;
        SetCheckItem(ChkBrake, "Freno parcheggio", parkingBrake);

        // 4. Motori spenti
        bool enginesOff = d?.AnyEngineRunning == false;
        // The comparison with false makes missing data count as not passed, since a null sample
        // gives null, not false.
        SetCheckItem(ChkEngine, "Motori spenti", enginesOff);

        // 5. Posizione aeroporto di partenza (≤ 3 NM)
        UpdatePositionCheck(d);

        // Enable the "Begin Tracking" button when the simulator is connected
        BtnBeginTracking.IsEnabled = simConnected;
        // Only the sim connection gates the Begin Tracking button. Ground, brake and engine
        // failures only change the message to a warning, and the position check does not affect
        // the message.
        if (!simConnected)
        {
            PfCheckMsg.Text = "In attesa della connessione al simulatore…";
        }
        else if (!onGround || !parkingBrake || !enginesOff)
        {
            PfCheckMsg.Text = "⚠ Alcune condizioni non soddisfatte — puoi iniziare ugualmente (penalità possibili)";
        }
        else
        {
            PfCheckMsg.Text = "Tutti i controlli superati — pronto al tracking!";
        }
    }

    /// <summary>
    /// Proximity check del gate di partenza. Sempre superata per i booking
    /// "Free Flight" e per quelli di evento/tour.
    /// </summary>
    private void UpdatePositionCheck(FlightData? d)
    {
        if (_selectedBooking?.IsFreeFlight ?? false)
        {
            SetCheckItem(ChkPosition, "Posizione (free flight)", true);
            return;
        }

        // Free-flight and event or tour bookings both pass before any ICAO or coordinate work, so
        // no lookup is started for them.
        if (_selectedBooking is { } virtualBooking && ComputeBookingIsVirtual(virtualBooking))
        {
            SetCheckItem(ChkPosition, "Posizione (evento/tour: spostamento disattivato)", true);
            return;
        }

        // Risolvi ICAO partenza: dal piano SimBrief o dalla prenotazione selezionata.
        var dep = _flight.PlanData?.DepartureIcao;
        var bookingDep = _selectedBooking?.DepartureIcao;
        // The plan's departure ICAO is preferred; blank values fall through to the booking, then
        // to empty, which shows the unknown-airport warning.
        var depIcao = (!string.IsNullOrWhiteSpace(dep) ? dep :
                       !string.IsNullOrWhiteSpace(bookingDep) ? bookingDep : "")
                      .Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(depIcao))
        {
            ChkPosition.Text = "⚠ Posizione: aeroporto di partenza non noto";
            ChkPosition.Foreground = (Brush)FindResource("YellowBrush");
            return;
        }

        if (d == null || !_sim.IsConnected)
        {
            ChkPosition.Text = "☐ Posizione: in attesa del simulatore";
            ChkPosition.Foreground = (Brush)FindResource("RedBrush");
            return;
        }

        // Risolvi coordinate dell'aeroporto di partenza (preferisci piano SimBrief, fallback cache)
        double? depLat = _flight.PlanData?.DepartureLat;
        double? depLon = _flight.PlanData?.DepartureLon;
        if (depLat is null || depLon is null)
        {
            // The cached departure coordinates are used only if they were fetched for this same
            // ICAO, so a cache from a previous booking is never applied to a new one.
            if (string.Equals(_departureLookupIcao, depIcao, StringComparison.Ordinal))
            {
                depLat = _departureLat;
                depLon = _departureLon;
            }
        }

        // Se ancora mancanti → lancia lookup async e mostra placeholder
        if (depLat is null || depLon is null)
        {
            // The lookup runs in the background, and the placeholder stays until a later
            // pre-flight tick finds the cached coordinates.
            _ = EnsureDepartureCoordinatesAsync(depIcao);
            ChkPosition.Text = $"☐ Posizione: caricamento coordinate {depIcao}…";
            ChkPosition.Foreground = (Brush)FindResource("YellowBrush");
            return;
        }

        double distNm = HaversineNm(d.Latitude, d.Longitude, depLat.Value, depLon.Value);
        // Being within 3 NM of the departure airport's reference point passes. A larger distance
        // is only a yellow warning, not a failure.
        if (distNm <= 3.0)
        {
            SetCheckItem(ChkPosition, $"Posizione: a {depIcao} ({distNm:F1} NM)", true);
        }
        else
        {
            ChkPosition.Text = $"⚠ Posizione: lontano da {depIcao} ({distNm:F1} NM)";
            ChkPosition.Foreground = (Brush)FindResource("YellowBrush");
        }
    }

    /// <summary>
    /// Recupera le coordinate dell'aeroporto di decollo tramite l'API.
    /// Ignora chiamate concorrenti per lo stesso ICAO e ICAO già falliti.
    /// </summary>
    private async System.Threading.Tasks.Task EnsureDepartureCoordinatesAsync(string icao)
    {
        if (string.IsNullOrEmpty(icao) || icao.Length < 3 || icao.Length > 7)
            return;
        if (_airportCoordLookupFailed.Contains(icao))
            return;
        if (_departureCoordLookupInProgress && string.Equals(_departureCoordLookupIcao, icao, StringComparison.Ordinal))
            return;

        _departureCoordLookupInProgress = true;
        _departureCoordLookupIcao = icao;
        try
        {
            var resp = await _api.GetAirportCoordinatesAsync(icao);
            if (resp is not null
                && resp.Latitude is >= -90.0 and <= 90.0
                && resp.Longitude is >= -180.0 and <= 180.0)
            {
                // Unlike the arrival lookup, results are kept in window fields tagged with the
                // ICAO rather than written into the plan.
                _departureLat = resp.Latitude;
                _departureLon = resp.Longitude;
                _departureLookupIcao = icao;
            }
            else
            {
                _airportCoordLookupFailed.Add(icao);
            }
        }
        catch
        {
            _airportCoordLookupFailed.Add(icao);
        }
        finally
        {
            _departureCoordLookupInProgress = false;
        }
    }

    /// <summary>
    /// Check items show a ticked or empty box and switch between the GreenBrush and RedBrush
    /// resources.
    /// </summary>
    private void SetCheckItem(TextBlock tb, string label, bool ok)
    {
        tb.Text = ok ? $"☑ {label}" : $"☐ {label}";
        tb.Foreground = ok ? (Brush)FindResource("GreenBrush") : (Brush)FindResource("RedBrush");
    }

    // ─── Haversine (NM) ──────────────────────────────────

    private static double HaversineNm(double lat1, double lon1, double lat2, double lon2)
    {
        const double R = 3440.065; // Earth radius in NM
        const double toRad = Math.PI / 180.0;
        double dLat = (lat2 - lat1) * toRad;
        double dLon = (lon2 - lon1) * toRad;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                   Math.Cos(lat1 * toRad) * Math.Cos(lat2 * toRad) *
                   Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // The atan2 form of the haversine gives the central angle in radians. Times the Earth
        // radius in nautical miles, one degree of latitude is about 3440.065 × π/180 ≈ 60.04 nm.
        double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        return R * c;
    }

    // ─── Checklist drawer (popup overlay) ────────────────

    private void InitChecklistDropdown()
    {
        // Index 0 is a placeholder with no Tag. Selecting it sends the selection handler down its
        // clearing branch, and each definition item carries its definition in Tag for the lookup
        // by reference.
        CmbChecklistAircraft.Items.Clear();
        CmbChecklistAircraft.Items.Add(new ComboBoxItem { Content = "— Select —" });
        foreach (var def in _checklist.Definitions)
        {
            CmbChecklistAircraft.Items.Add(new ComboBoxItem
            {
                Content = def.Aircraft,
                Tag = def
            });
        }
        CmbChecklistAircraft.SelectedIndex = 0;
    }

    private void BtnChecklist_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the drawer. Opening it also closes the METAR panel and stops its refresh timer,
        // so the two overlays are not shown together.
        if (ChecklistOverlay.Visibility == Visibility.Visible)
        {
            ChecklistOverlay.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Chiudi METAR prima di aprire checklist
            PanelMetar.Visibility = Visibility.Collapsed;
            _metarTimer?.Stop();
            
            ChecklistOverlay.Visibility = Visibility.Visible;
        }
    }

    private void BtnCloseChecklist_Click(object sender, RoutedEventArgs e)
    {
        ChecklistOverlay.Visibility = Visibility.Collapsed;
    }

    private void CmbChecklistAircraft_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Choosing a definition builds a fresh state from the checklist service, so switching
        // aircraft, or reselecting one, discards the previous ticks.
        if (CmbChecklistAircraft.SelectedItem is ComboBoxItem cbi && cbi.Tag is ChecklistDefinition def)
        {
            _clState = _checklist.CreateState(def);
            RenderChecklistPhase();
        }
        else
        {
            _clState = null;
            ClItemsPanel.Children.Clear();
            LblClPhase.Text = "No checklist";
            LblClPage.Text = "";
            ClPhaseIndicators.Children.Clear();
        }
    }

    private void TryAutoSelectChecklist(string? aircraftTitle)
    {
        // Remembering the last title means matching runs once per distinct title rather than every
        // tick. It also means a manual choice is not overridden until the sim reports a different
        // aircraft.
        if (string.IsNullOrEmpty(aircraftTitle) || aircraftTitle == _lastDetectedAircraftTitle)
            return;
        _lastDetectedAircraftTitle = aircraftTitle;

        var match = _checklist.FindByAircraftTitle(aircraftTitle);
        if (match == null) return;

        // Find the matching item in the ComboBox and select it (skips index 0 "— Select —")
        for (int i = 1; i < CmbChecklistAircraft.Items.Count; i++)
        {
            if (CmbChecklistAircraft.Items[i] is ComboBoxItem cbi && cbi.Tag is ChecklistDefinition def && ReferenceEquals(def, match))
            {
                // The index is set only when it differs, because setting it raises
                // SelectionChanged and would create a new state, dropping the pilot's ticks.
                if (CmbChecklistAircraft.SelectedIndex != i)
                    CmbChecklistAircraft.SelectedIndex = i;
                break;
            }
        }
    }

    private void RenderChecklistPhase()
    {
        // Rebuilds the current phase from scratch: page label, prev/next enablement, one checkbox
        // per item with its saved state, then the phase dots.
        ClItemsPanel.Children.Clear();
        if (_clState == null) return;

        var phase = _clState.CurrentPhase;
        LblClPhase.Text = phase.Name;
        LblClPage.Text = $"{_clState.CurrentPhaseIndex + 1} / {_clState.PhaseCount}";

        BtnClPrev.IsEnabled = _clState.CurrentPhaseIndex > 0;
        BtnClNext.IsEnabled = _clState.CurrentPhaseIndex < _clState.PhaseCount - 1;

        for (int i = 0; i < phase.Items.Count; i++)
        {
            // Each checkbox captures its own copy of the index; capturing the loop variable would
            // make every handler write to the last position.
            int idx = i; // capture for lambda
            bool isChecked = _clState.CurrentChecked[i];
            var cb = new CheckBox
            {
                Content = phase.Items[i],
                IsChecked = isChecked,
                FontSize = 12,
                Margin = new Thickness(0, 3, 0, 3),
                Foreground = isChecked
                    ? (Brush)FindResource("GreenBrush")
                    : (Brush)FindResource("TextBrush"),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Check and uncheck write straight into the state for the current phase, recolour only
            // this box, and redraw the dots so completion shows at once.
            cb.Checked += (_, _) =>
            {
                if (_clState == null) return;
                _clState.CurrentChecked[idx] = true;
                cb.Foreground = (Brush)FindResource("GreenBrush");
                UpdatePhaseIndicators();
            };
            cb.Unchecked += (_, _) =>
            {
                if (_clState == null) return;
                _clState.CurrentChecked[idx] = false;
                cb.Foreground = (Brush)FindResource("TextBrush");
                UpdatePhaseIndicators();
            };
            ClItemsPanel.Children.Add(cb);
        }

        UpdatePhaseIndicators();
    }

    private void UpdatePhaseIndicators()
    {
        ClPhaseIndicators.Children.Clear();
        if (_clState == null) return;

        for (int i = 0; i < _clState.PhaseCount; i++)
        {
            bool complete = _clState.IsPhaseComplete(i);
            bool current = i == _clState.CurrentPhaseIndex;
            // Fill priority is complete (green) over current (blue) over other phases. A finished
            // current phase therefore shows green, not blue.
            var dot = new Ellipse
            {
                Width = 10,
                Height = 10,
                Margin = new Thickness(2),
                Fill = complete
                    ? (Brush)FindResource("GreenBrush")
                    : current
                        ? (Brush)FindResource("BlueBrush")
                        : (Brush)FindResource("Surface2Brush"),
                ToolTip = _clState.Definition.Phases[i].Name
            };
            // Capture index for lambda click jump
            int phaseIdx = i;
            // Clicking a dot jumps to that phase and re-renders, which also rebuilds the dots with
            // the new current one.
            dot.MouseLeftButtonUp += (_, _) =>
            {
                if (_clState == null) return;
                _clState.CurrentPhaseIndex = phaseIdx;
                RenderChecklistPhase();
            };
            dot.Cursor = System.Windows.Input.Cursors.Hand;
            ClPhaseIndicators.Children.Add(dot);
        }
    }

    private void BtnClPrev_Click(object sender, RoutedEventArgs e)
    {
        // The guards mirror the button enablement, so an out-of-range index is not reached even if
        // the handler fires while a button is disabled.
        if (_clState == null || _clState.CurrentPhaseIndex <= 0) return;
        _clState.CurrentPhaseIndex--;
        RenderChecklistPhase();
    }

    private void BtnClNext_Click(object sender, RoutedEventArgs e)
    {
        if (_clState == null || _clState.CurrentPhaseIndex >= _clState.PhaseCount - 1) return;
        _clState.CurrentPhaseIndex++;
        RenderChecklistPhase();
    }

    private void BtnClCheckAll_Click(object sender, RoutedEventArgs e)
    {
        if (_clState == null) return;
        _clState.CheckAll();
        RenderChecklistPhase();
    }

    /// <summary>
    /// Skip marks items through CheckAll, then advances unless already on the last phase, where it
    /// only re-renders.
    /// </summary>
    private void BtnClSkip_Click(object sender, RoutedEventArgs e)
    {
        if (_clState == null) return;
        _clState.CheckAll();
        if (_clState.CurrentPhaseIndex < _clState.PhaseCount - 1)
            _clState.CurrentPhaseIndex++;
        RenderChecklistPhase();
    }

    private void BtnClReset_Click(object sender, RoutedEventArgs e)
    {
        if (_clState == null) return;
        _clState.ResetAll();
        RenderChecklistPhase();
    }

    // ─── Map ─────────────────────────────────────────────

    private async void SetupMapRoute()
    {
        // Clears the map and draws a route from the aircraft's current sim position to the
        // booking's arrival. It is async void, so any failure is caught and logged here rather
        // than reaching a caller.
        if (!_mapReady) return;
        try
        {
            await MapWebView.ExecuteScriptAsync("resetMap()");

            var data = _sim.Poll();
            if (data == null || _selectedBooking is null) return;

            var oLat = data.Latitude;
            var oLon = data.Longitude;
            if (double.IsNaN(oLat) || double.IsInfinity(oLat) ||
                double.IsNaN(oLon) || double.IsInfinity(oLon)) return;

            // The ICAO labels fall back to DEP and ARR, and they are escaped because they go
            // inside single-quoted JavaScript strings.
            var depIcao   = _selectedBooking.DepartureIcao ?? "DEP";
            var arrIcao   = _selectedBooking.ArrivalIcao   ?? "ARR";
            // The arrival comes from the plan, looked up on the server when the plan has none. NaN
            // leaves the map without a route.
            await EnsureArrivalCoordinatesAsync();
            var aLat = _flight.PlanData?.ArrivalLat ?? double.NaN;
            var aLon = _flight.PlanData?.ArrivalLon ?? double.NaN;

            // Numbers are formatted with the invariant culture so the decimal separator is always
            // a dot in the generated JavaScript, whatever the Windows locale.
            var script = $"setRoute({oLat.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {oLon.ToString(System.Globalization.CultureInfo.InvariantCulture)}, " +
                         $"'{EscapeJs(depIcao)}', {aLat.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {aLon.ToString(System.Globalization.CultureInfo.InvariantCulture)}, " +
                         $"'{EscapeJs(arrIcao)}')";
            await MapWebView.ExecuteScriptAsync(script);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to setup map route");
        }
    }

    private async void UpdateMapTrack(IReadOnlyList<TrackPoint> track)
    {
        // Returns at once if the map is not ready, no new points exist, or an earlier call is
        // still awaiting script calls. As async void, a call from the next tick could otherwise
        // overlap this one.
        if (!_mapReady || track.Count <= _lastTrackCount || _mapTrackUpdateInProgress) return;
        try
        {
            _mapTrackUpdateInProgress = true;

            int from = _lastTrackCount;
            int endIndex = track.Count;
            // The count is advanced before the loop, so points already taken, including skipped
            // ones, are not sent again even if a later script call throws.
            _lastTrackCount = endIndex;

            for (int i = from; i < endIndex; i++)
            {
                var pt = track[i];
                if (double.IsNaN(pt.Latitude) || double.IsInfinity(pt.Latitude) ||
                    double.IsNaN(pt.Longitude) || double.IsInfinity(pt.Longitude) ||
                    pt.Latitude < -90 || pt.Latitude > 90 ||
                    pt.Longitude < -180 || pt.Longitude > 180)
                    continue;

                // Filtro discontinuita': scarta punti con spostamento > 30 NM dal precedente
                if (_hasLastRenderedTrackPoint &&
                    HaversineNm(_lastRenderedTrackLat, _lastRenderedTrackLon, pt.Latitude, pt.Longitude) > 30.0)
                    continue;

                // Points are sent one script call at a time, each awaited, in log order with the
                // heading for the marker.
                await MapWebView.ExecuteScriptAsync($"addTrackPoint(" + pt.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + pt.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ", " + pt.HeadingMagnetic.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");

                // Only points actually drawn update the reference position that the 30 NM jump
                // filter compares against.
                _lastRenderedTrackLat = pt.Latitude;
                _lastRenderedTrackLon = pt.Longitude;
                _hasLastRenderedTrackPoint = true;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to update map track");
        }
        finally
        {
            _mapTrackUpdateInProgress = false;
        }
    }

    private async void ResetMap()
    {
        if (!_mapReady) return;
        try
        {
            await MapWebView.ExecuteScriptAsync("resetMap()");
            // The counters are cleared only after the map script succeeds. The next tick then
            // redraws the track from the start and re-sums the distance from zero.
            _lastTrackCount = 0;
            _cachedTrackDistanceNm = 0.0;
            _lastDistTrackCount = 0;
            _liveMapRefreshCounter = 0;
            _hasLastRenderedTrackPoint = false;
            _mapTrackUpdateInProgress = false;
        }
        catch { }
    }

    private async System.Threading.Tasks.Task RefreshOtherPilotsMapAsync(FlightData ownData)
    {
        if (!_mapReady) return;
        // The flag stops overlapping refreshes when the network call takes longer than the
        // seven-tick interval.
        if (_liveMapRefreshInProgress) return;
        if (double.IsNaN(ownData.Latitude) || double.IsInfinity(ownData.Latitude) || double.IsNaN(ownData.Longitude) || double.IsInfinity(ownData.Longitude))
            return;

        try
        {
            _liveMapRefreshInProgress = true;
            var pilots = await _api.GetLiveFlightsAsync();
            var json = System.Text.Json.JsonSerializer.Serialize(
                pilots,
                new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower });
            // The JSON is sent as Base64 so its quotes and backslashes cannot break the
            // single-quoted JavaScript literal, and snake_case names are used for the map script.
            var base64 = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));

            // A missing pilot id is sent as 0. The script receives the own id and position
            // alongside the list.
            var ownPilotId = _api.PilotId ?? 0;
            await MapWebView.ExecuteScriptAsync($"updateOtherPilotsFromBase64('{base64}', {ownPilotId}, {ownData.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {ownData.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture)})");
            await MapWebView.ExecuteScriptAsync("setOtherPilotsStatus('online', false)");
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Failed to refresh other pilots on map");
            try
            {
                // On failure the map is told the feed is offline. A second failure here is
                // ignored, so nothing escapes the unawaited task.
                await MapWebView.ExecuteScriptAsync("setOtherPilotsStatus('offline', true)");
            }
            catch { }
        }
        finally
        {
            _liveMapRefreshInProgress = false;
        }
    }

    private static string EscapeJs(string s)
    {
        // Backslashes are doubled first, so the backslashes then added before quotes are not
        // doubled again. For example, O'Hare becomes O\'Hare.
        return s.Replace("\\", "\\\\").Replace("'", "\\'");
    }
}
