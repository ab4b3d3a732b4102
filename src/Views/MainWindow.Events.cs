/*
 * Drives the main window's tour, ferry and pilot-transfer panels by calling _api, then turning
 * each reply into label text, list contents and button states. The tour panel fetches events and
 * keeps only tours. Selecting a tour picks its buttons from the registration state and any
 * rejected legs, and both fly buttons end in BookAndFlyEventLeg, which books and then opens the
 * pre-flight view. The ferry panel loads its lists without awaiting them, and selecting a ferry
 * enables booking. Transfers are either realtime, which runs a one-second DispatcherTimer
 * countdown through the shared _transit* fields, or instant and paid. Both update _pilotInTransit
 * and _pilotLastAirport, which UpdatePilotLocationLabel renders.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using aldeZa.Models;
using aldeZa.Services;
using Serilog;

namespace aldeZa.Views;

public partial class MainWindow
{
    //  BOOK AND FLY EVENT LEG 

    private async Task BookAndFlyEventLeg(EventInfo ev, EventLegInfo leg)
    {
        // Eligibility is checked before any network call. The leg's own block reason is shown when
        // it has one, otherwise a generic message about insufficient qualifications.
        if (!leg.BookingEligible)
        {
            LblStatus.Text = string.IsNullOrWhiteSpace(leg.BookingBlockReason)
                ? "Prenotazione tappa bloccata: abilitazioni insufficienti."
                : leg.BookingBlockReason;
            return;
        }

        try
        {
            LblStatus.Text = $"Prenotazione tappa {leg.LegNumber}…";
            // The response supplies the booking id, the route and the distance. The event and leg
            // details below come from the local objects, so nothing is fetched again.
            var response = await _api.BookEventLegAsync(ev.Id, leg.LegNumber);

            // FlightNumber joins the event name and leg number: event "Alpi" leg 3 gives "Alpi
            // L3". A null DistanceNm stays null, and any other value is converted to decimal.
            var booking = new BookingInfo
            {
                Id = response.BookingId,
                DepartureIcao = response.DepartureIcao,
                ArrivalIcao = response.ArrivalIcao,
                DistanceNm = response.DistanceNm is not null ? (decimal)response.DistanceNm.Value : null,
                FlightNumber = $"{ev.Name} L{leg.LegNumber}",
                EventId = ev.Id,
                EventName = ev.Name,
                EventType = ev.Type,
                LegNumber = leg.LegNumber,
                EventLegNotes = response.EventLegNotes,
                IsFreeFlight = false,
                Status = "booked",
            };

            LoadBookings();

            // The event, tour and ferry panels are hidden so the pre-flight view opened next is
            // not covered by them.
            PanelEvents.Visibility = Visibility.Collapsed;
            PanelTours.Visibility = Visibility.Collapsed;
            PanelFerry.Visibility = Visibility.Collapsed;

            ShowPreFlight(booking);
        }
        catch (Exception ex)
        {
            // Failures are sorted by searching the exception text for a status code, checked in
            // the order 409, 422, 403. These mean a leg already booked, rejected legs that must be
            // flown again, and a missing registration. Any other text gets a generic message.
            var msg = ex.Message.Contains("409") ? "Hai già una prenotazione attiva per questa tappa."
                : ex.Message.Contains("422") ? "Devi prima rivolare le tappe rifiutate."
                : ex.Message.Contains("403") ? "Devi prima registrarti."
                : "Errore nella prenotazione della tappa.";
            LblStatus.Text = msg;
            Log.Error(ex, "Event leg booking failed");
        }
    }

    //  TOURS 

    private void BtnTours_Click(object sender, RoutedEventArgs e)
    {
        // A second click on the sidebar button closes the open panel and moves the indicator back
        // to Dashboard.
        if (PanelTours.Visibility == Visibility.Visible)
        {
            PanelTours.Visibility = Visibility.Collapsed;
            UpdateSidebarActiveIndicator("Dashboard");
            return;
        }

        // The dashboard is shown first, then the sibling overlay panels are collapsed so only the
        // tour panel is visible.
        ShowPanel("Dashboard");
        PanelTours.Visibility = Visibility.Visible;
        PanelFreeFlight.Visibility = Visibility.Collapsed;
        PanelRouteSearch.Visibility = Visibility.Collapsed;
        PanelEvents.Visibility = Visibility.Collapsed;
        PanelFerry.Visibility = Visibility.Collapsed;
        UpdateSidebarActiveIndicator("Tours");

        // The task is discarded, but LoadTours catches its own exceptions.
        _ = LoadTours();
    }

    private async void BtnRefreshTours_Click(object sender, RoutedEventArgs e)
    {
        await LoadTours();
    }

    private void BtnCloseTours_Click(object sender, RoutedEventArgs e)
    {
        PanelTours.Visibility = Visibility.Collapsed;
    }

    private async Task LoadTours()
    {
        try
        {
            // Only items of type "tour" from this single call with 1 and 50 are kept.
            var result = await _api.GetEventsAsync(1, 50);
            _tours = result.Items.Where(ev => ev.Type == "tour").ToList();

            foreach (var tour in _tours)
            {
                var reg = tour.Registration;
                if (reg is not null)
                {
                    // Each registered tour gets a progress tag. A completed tour gets a completed
                    // tag; otherwise the tag is the effective leg over the leg count, so
                    // EffectiveLeg 2 of 5 legs gives "[tappa 2/5]". Null Legs count as 0, and
                    // unregistered tours get no tag here.
                    tour.StatusLabel = reg.Status == "completed"
                        ? "[completato]"
                        : $"[tappa {reg.EffectiveLeg}/{tour.Legs?.Count ?? 0}]";
                }
            }

            // Clearing ItemsSource before assigning the new list makes the list rebind its items.
            LstTours.ItemsSource = null;
            LstTours.ItemsSource = _tours;

            LblNoTours.Visibility = _tours.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The detail pane is hidden after every reload and reopens when a tour is selected.
            PanelTourDetail.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load tours");
            LblNoTours.Text = "Errore nel caricamento tour";
            LblNoTours.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Fills the detail pane from the selected tour and chooses which of the four action buttons to
    /// show from its registration. A null selection only hides the pane.
    /// </summary>
    private void LstTours_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedTour = LstTours.SelectedItem as EventInfo;
        if (_selectedTour is null)
        {
            PanelTourDetail.Visibility = Visibility.Collapsed;
            return;
        }

        LblTourName.Text = _selectedTour.Name;
        LblTourDesc.Text = _selectedTour.Description ?? "";
        LstTourLegs.ItemsSource = _selectedTour.Legs;

        var reg = _selectedTour.Registration;
        int totalLegs = _selectedTour.Legs?.Count ?? 0;

        if (reg is not null)
        {
            // The next leg follows the effective leg, so EffectiveLeg 2 gives L3.
            int nextLeg = reg.EffectiveLeg + 1;
            // Rejected legs take precedence over completion. A tour marked completed that still
            // has a rejected leg takes the re-fly branch.
            var rejectedLegs = _selectedTour.Legs?
                .Where(l => l.PirepStatus == "rejected")
                .ToList();
            bool hasRejected = rejectedLegs is not null && rejectedLegs.Count > 0;

            if (reg.Status == "completed" && !hasRejected)
            {
                LblTourProgress.Text = $"Tour completato! ({totalLegs}/{totalLegs} tappe)";
                BtnRegisterTour.Visibility = Visibility.Collapsed;
                BtnFlyTourLeg.Visibility = Visibility.Collapsed;
                BtnReflyLeg.Visibility = Visibility.Collapsed;
                BtnUnregisterTour.Visibility = Visibility.Collapsed;
            }
            else if (hasRejected)
            {
                var rejLabels = string.Join(", ", rejectedLegs!.Select(l => $"L{l.LegNumber}"));
                LblTourProgress.Text = $"Progresso: {reg.CurrentLeg}/{totalLegs} — Tappe rifiutate: {rejLabels}";
                BtnRegisterTour.Visibility = Visibility.Collapsed;
                BtnFlyTourLeg.Visibility = Visibility.Collapsed;
                BtnUnregisterTour.Visibility = Visibility.Collapsed;
                var firstRejected = rejectedLegs![0];
                // The label names the first rejected leg, and the count when there are several:
                // rejected L2 and L4 give "Rivola L2 (2 rifiutate)". BtnReflyLeg_Click books that
                // same first rejected leg.
                BtnReflyLeg.Content = rejectedLegs.Count == 1
                    ? $"Rivola L{firstRejected.LegNumber} (rifiutata)"
                    : $"Rivola L{firstRejected.LegNumber} ({rejectedLegs.Count} rifiutate)";
                BtnReflyLeg.Visibility = Visibility.Visible;
            }
            else
            {
                LblTourProgress.Text = $"Progresso: {reg.EffectiveLeg}/{totalLegs} — Prossima tappa: L{nextLeg}";
                BtnRegisterTour.Visibility = Visibility.Collapsed;
                // The fly button hides once the next leg passes the last one. For example,
                // EffectiveLeg 5 of 5 gives nextLeg 6, so the button is hidden.
                BtnFlyTourLeg.Visibility = nextLeg <= totalLegs ? Visibility.Visible : Visibility.Collapsed;
                BtnFlyTourLeg.Content = $"Vola Tappa L{nextLeg}";
                BtnReflyLeg.Visibility = Visibility.Collapsed;
                // Unregistering is offered only while the status is exactly "registered".
                BtnUnregisterTour.Visibility = reg.Status == "registered" ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        else
        {
            // For an unregistered tour, only the register button is shown.
            LblTourProgress.Text = $"{totalLegs} tappe";
            BtnRegisterTour.Visibility = Visibility.Visible;
            BtnFlyTourLeg.Visibility = Visibility.Collapsed;
            BtnReflyLeg.Visibility = Visibility.Collapsed;
            BtnUnregisterTour.Visibility = Visibility.Collapsed;
        }

        PanelTourDetail.Visibility = Visibility.Visible;
    }

    private async void BtnRegisterTour_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTour is null) return;

        try
        {
            // The button stays disabled during the request so it can't be sent twice, and the
            // finally block enables it again on every path.
            BtnRegisterTour.IsEnabled = false;
            await _api.RegisterForEventAsync(_selectedTour.Id);
            LblStatus.Text = $"Registrato al tour {_selectedTour.Name}!";
            // Reloading brings in the new Registration, and it also hides the detail pane until
            // the tour is selected again.
            await LoadTours();
        }
        catch (Exception ex)
        {
            LblStatus.Text = "Errore nella registrazione.";
            Log.Error(ex, "Tour registration failed");
        }
        finally
        {
            BtnRegisterTour.IsEnabled = true;
        }
    }

    private async void BtnUnregisterTour_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTour is null) return;

        try
        {
            BtnUnregisterTour.IsEnabled = false;
            await _api.UnregisterFromEventAsync(_selectedTour.Id);
            LblStatus.Text = $"Disiscritto dal tour {_selectedTour.Name}.";
            await LoadTours();
        }
        catch (Exception ex)
        {
            LblStatus.Text = "Errore nella disiscrizione.";
            Log.Error(ex, "Tour unregister failed");
        }
        finally
        {
            BtnUnregisterTour.IsEnabled = true;
        }
    }

    private async void BtnFlyTourLeg_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTour is null || _selectedTour.Legs is null || _selectedTour.Legs.Count == 0)
            return;

        // The button is disabled for the whole booking and enabled again in finally, including the
        // early return when no leg matches.
        var btn = sender as Button;
        if (btn is not null) btn.IsEnabled = false;

        try
        {
            var reg = _selectedTour.Registration;
            // Without a registration, the effective leg counts as 0, so leg 1 is booked. Legs are
            // matched by LegNumber, not by position in the list.
            int nextLeg = (reg?.EffectiveLeg ?? 0) + 1;
            var leg = _selectedTour.Legs.FirstOrDefault(l => l.LegNumber == nextLeg);
            if (leg is null) return;

            await BookAndFlyEventLeg(_selectedTour, leg);
        }
        finally
        {
            if (btn is not null) btn.IsEnabled = true;
        }
    }

    private async void BtnReflyLeg_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTour is null || _selectedTour.Legs is null)
            return;

        var btn = sender as Button;
        if (btn is not null) btn.IsEnabled = false;

        try
        {
            // Only the first leg with status "rejected" in list order is re-flown, matching the
            // label built when the tour was selected.
            var rejectedLeg = _selectedTour.Legs
                .FirstOrDefault(l => l.PirepStatus == "rejected");
            if (rejectedLeg is null) return;

            await BookAndFlyEventLeg(_selectedTour, rejectedLeg);
        }
        finally
        {
            if (btn is not null) btn.IsEnabled = true;
        }
    }

    //  FERRY FLIGHTS 

    private void BtnFerry_Click(object sender, RoutedEventArgs e)
    {
        // Same toggle as the tour button: a second click closes the panel and resets the
        // indicator.
        if (PanelFerry.Visibility == Visibility.Visible)
        {
            PanelFerry.Visibility = Visibility.Collapsed;
            UpdateSidebarActiveIndicator("Dashboard");
            return;
        }

        ShowPanel("Dashboard");
        PanelFerry.Visibility = Visibility.Visible;
        PanelFreeFlight.Visibility = Visibility.Collapsed;
        PanelRouteSearch.Visibility = Visibility.Collapsed;
        PanelEvents.Visibility = Visibility.Collapsed;
        PanelTours.Visibility = Visibility.Collapsed;
        UpdateSidebarActiveIndicator("Ferry");

        // Three loads start at once without awaiting. LoadFerries and LoadMyFerryRequests catch
        // and log their own errors.
        _ = LoadFerries();
        _ = LoadFerryRequestAirports();
        _ = LoadMyFerryRequests();
    }

    private async void BtnRefreshFerries_Click(object sender, RoutedEventArgs e)
    {
        await LoadFerries();
    }

    private void BtnCloseFerry_Click(object sender, RoutedEventArgs e)
    {
        PanelFerry.Visibility = Visibility.Collapsed;
    }

    private void ChkFerryMyAirport_Changed(object sender, RoutedEventArgs e)
    {
        // The panel is checked for null because this handler can fire while the XAML is still
        // loading. Reloading happens only while the panel is open.
        if (PanelFerry == null || PanelFerry.Visibility != Visibility.Visible) return;
        _ = LoadFerries();
    }

    private async Task LoadFerries()
    {
        try
        {
            LblFerryStatus.Text = "Caricamento…";
            // The filter applies only when the box is checked (IsChecked == true). An unchecked or
            // indeterminate box, or a null _pilotLastAirport, means no filter.
            string? filterIcao = ChkFerryMyAirport.IsChecked == true ? _pilotLastAirport : null;
            var result = await _api.GetFerriesAsync(filterIcao);
            // A null result becomes an empty list, so the count label shows 0.
            _ferries = result?.Items ?? new List<FerryFlightInfo>();

            LstFerries.ItemsSource = null;
            LstFerries.ItemsSource = _ferries;

            LblNoFerries.Visibility = _ferries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            LblFerryStatus.Text = $"{_ferries.Count} ferry disponibili";
            // Every reload clears the current selection and disables booking until a ferry is
            // picked again.
            BtnBookFerry.IsEnabled = false;
            _selectedFerry = null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load ferries");
            LblNoFerries.Text = "Errore nel caricamento ferry";
            LblNoFerries.Visibility = Visibility.Visible;
            LblFerryStatus.Text = "";
        }
    }

    private void LstFerries_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedFerry = LstFerries.SelectedItem as FerryFlightInfo;
        BtnBookFerry.IsEnabled = _selectedFerry is not null;
    }

    private async void BtnBookFerry_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedFerry is null) return;

        try
        {
            BtnBookFerry.IsEnabled = false;
            LblFerryStatus.Text = $"Prenotazione ferry {_selectedFerry.RouteLabel}…";

            var response = await _api.BookFerryAsync(_selectedFerry.Id);

            // A reply with Success false is reported through its Message rather than an exception.
            // The finally block still enables the button again.
            if (!response.Success)
            {
                LblFerryStatus.Text = response.Message ?? "Errore nella prenotazione.";
                return;
            }

            LblFerryStatus.Text = $"Ferry prenotato! {_selectedFerry.RouteLabel}";
            LoadBookings();

            // The panel closes either way. The pre-flight view opens only when the reply includes
            // the booking.
            if (response.Booking is not null)
            {
                PanelFerry.Visibility = Visibility.Collapsed;
                ShowPreFlight(response.Booking);
            }
            else
            {
                PanelFerry.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            LblFerryStatus.Text = $"Errore: {ex.Message}";
            Log.Error(ex, "Ferry booking failed");
        }
        finally
        {
            // Booking is enabled again only if a ferry is still selected.
            BtnBookFerry.IsEnabled = _selectedFerry is not null;
        }
    }

    //  PILOT TRANSFER 

    private async void BtnTransferRealtime_Click(object sender, RoutedEventArgs e)
    {
        // The input is trimmed and upper-cased, so " lirf " becomes "LIRF". Only a minimum length
        // of 3 is checked here.
        string icao = TxtTransferIcao.Text.Trim().ToUpperInvariant();
        if (icao.Length < 3) { LblTransferStatus.Text = "Inserisci un ICAO valido."; return; }

        var confirm = MessageBox.Show(
            "Vuoi iniziare il trasferimento gratuito verso " + icao + "?\n\n" +
            "⚠ Il trasferimento può essere annullato, ma dovrai attendere\n" +
            "il tempo di rientro prima di poter volare.",
            "Conferma trasferimento", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            BtnTransferRealtime.IsEnabled = false;
            BtnTransferInstant.IsEnabled = false;
            // ClearValue removes the red brush the instant handler may have set locally, so the
            // label uses its normal colour again.
            LblTransferStatus.ClearValue(TextBlock.ForegroundProperty);
            LblTransferStatus.Text = "Trasferimento verso " + icao + "…";

            var result = await _api.TransferPilotAsync(icao, "realtime");

            // A positive ETA means the pilot is now in transit. The countdown runs for ETA × 60
            // seconds (45 min gives 2700 s) and starts from the last known airport, or "???" when
            // that is unknown. An ETA of zero or less counts as arrival at once.
            if (result.EtaMinutes > 0)
            {
                LblTransferStatus.Text = $"✅ In trasferimento verso {icao} — arrivo in ~{result.EtaMinutes} min ({result.DistanceNm:F0} nm)";
                _pilotInTransit = true;
                StartTransitCountdown(_pilotLastAirport ?? "???", icao, result.EtaMinutes * 60);
                // An earlier cancel may have hidden the button, and a new outbound transit can be
                // cancelled.
                BtnCancelTransit.Visibility = Visibility.Visible;
                BtnCancelTransit.IsEnabled = true;
                UpdatePilotLocationLabel();
            }
            else
            {
                LblTransferStatus.Text = "✅ Trasferito a " + icao + "!";
                _pilotInTransit = false;
                // On immediate arrival, the location is set directly and any banner left from an
                // earlier transit is hidden.
                _pilotLastAirport = icao;
                TransitBanner.Visibility = Visibility.Collapsed;
                UpdatePilotLocationLabel();
            }
        }
        catch (Exception ex)
        {
            LblTransferStatus.Text = $"Errore: {ex.Message}";
            Log.Error(ex, "Transfer realtime failed");
        }
        finally
        {
            // Both transfer buttons are enabled again on every path, whether the transfer
            // succeeded or failed.
            BtnTransferRealtime.IsEnabled = true;
            BtnTransferInstant.IsEnabled = true;
        }
    }

    private async void BtnTransferInstant_Click(object sender, RoutedEventArgs e)
    {
        string icao = TxtTransferIcao.Text.Trim().ToUpperInvariant();
        if (icao.Length < 3) { LblTransferStatus.Text = "Inserisci un ICAO valido."; return; }

        // Get cost estimate before confirming
        string costInfo = "";
        // The estimate only adds cost details to the confirmation. If it fails or returns an
        // Error, costInfo stays empty and the confirmation is still shown.
        try
        {
            var est = await _api.EstimateTransferAsync(icao);
            if (string.IsNullOrEmpty(est.Error))
            {
                costInfo = $"\nCosto: ${est.InstantCost:F2} ({est.DistanceNm:F0} nm)" +
                           $"\nSaldo: ${est.Balance:F2}";
                // When the balance can't cover the cost, the handler stops before the confirmation
                // dialog.
                if (!est.CanAfford)
                {
                    LblTransferStatus.Text = "⚠️ Saldo insufficiente per il trasferimento istantaneo.";
                    // The red brush set here is cleared when a transfer is next attempted.
                    LblTransferStatus.Foreground = FindResource("RedBrush") as System.Windows.Media.Brush ?? LblTransferStatus.Foreground;
                    return;
                }
            }
        }
        catch { /* proceed without cost info */ }

        var confirm = MessageBox.Show(
            "Confermi il trasferimento istantaneo a pagamento verso " + icao + "?" + costInfo,
            "Conferma trasferimento istantaneo", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            BtnTransferRealtime.IsEnabled = false;
            BtnTransferInstant.IsEnabled = false;
            LblTransferStatus.ClearValue(TextBlock.ForegroundProperty);
            LblTransferStatus.Text = "Trasferimento istantaneo verso " + icao + "…";

            // An instant transfer has no countdown, so the location changes at once. Ferries are
            // reloaded because the "my airport" filter depends on _pilotLastAirport.
            var result = await _api.TransferPilotAsync(icao, "instant");
            LblTransferStatus.Text = $"✅ Trasferito istantaneamente a {icao}! Costo: ${result.Cost:F2} ({result.DistanceNm:F0} nm)";
            _pilotLastAirport = icao;
            UpdatePilotLocationLabel();
            _ = LoadFerries();
        }
        catch (Exception ex)
        {
            LblTransferStatus.Text = $"Errore: {ex.Message}";
            Log.Error(ex, "Transfer instant failed");
        }
        finally
        {
            BtnTransferRealtime.IsEnabled = true;
            BtnTransferInstant.IsEnabled = true;
        }
    }

    // TRANSIT BANNER

    private void UpdateTransitBanner(TransitResponse transit)
    {
        // Applies the server's transit state. A transit uses the server's remaining seconds, and a
        // return leg can't be cancelled, so the cancel button is hidden and disabled for it. No
        // transit hides the banner and stops the timer. _pilotInTransit is not changed here.
        if (transit.InTransit && transit.Transit is not null)
        {
            StartTransitCountdown(transit.Transit.FromIcao, transit.Transit.ToIcao, transit.Transit.RemainingSec);
            BtnCancelTransit.Visibility = transit.Transit.IsReturn ? Visibility.Collapsed : Visibility.Visible;
            BtnCancelTransit.IsEnabled = !transit.Transit.IsReturn;
        }
        else
        {
            TransitBanner.Visibility = Visibility.Collapsed;
            StopTransitTimer();
        }
    }

    /// <summary>
    /// Stores the route and time in the shared fields, then draws the label at once so the banner
    /// never shows stale text during the first second. Any running timer is stopped before a new
    /// one starts, so only one timer decrements _transitRemainingSec.
    /// </summary>
    private void StartTransitCountdown(string from, string to, int remainingSec)
    {
        _transitFromIcao = from;
        _transitToIcao = to;
        _transitRemainingSec = remainingSec;
        UpdateTransitLabel();
        TransitBanner.Visibility = Visibility.Visible;

        StopTransitTimer();
        _transitTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _transitTimer.Tick += TransitTimer_Tick;
        _transitTimer.Start();
    }

    /// <summary>
    /// Counts down one second per tick on the local clock, with no check against the server. At
    /// zero, the pilot is placed at the destination, the banner is hidden, and the location and
    /// bookings are refreshed. A starting value of 0 or less ends the countdown on the first tick.
    /// </summary>
    private void TransitTimer_Tick(object? sender, EventArgs e)
    {
        _transitRemainingSec--;
        if (_transitRemainingSec <= 0)
        {
            StopTransitTimer();
            _pilotInTransit = false;
            _pilotLastAirport = _transitToIcao;
            TransitBanner.Visibility = Visibility.Collapsed;
            LblStatus.Text = "Trasferimento completato — ora sei a " + _transitToIcao;
            UpdatePilotLocationLabel();
            LoadBookings();
            return;
        }
        UpdateTransitLabel();
    }

    private void UpdateTransitLabel()
    {
        // Negative values are clamped to 0. An hour or more shows hours, so 3725 s gives "1h 02m
        // 05s"; less than an hour gives minutes and seconds, so 125 s gives "2m 05s".
        var ts = TimeSpan.FromSeconds(Math.Max(0, _transitRemainingSec));
        string timeStr = ts.TotalHours >= 1
            ? $"{(int)ts.TotalHours}h {ts.Minutes:D2}m {ts.Seconds:D2}s"
            : $"{ts.Minutes}m {ts.Seconds:D2}s";
        LblTransitInfo.Text = $"In trasferimento: {_transitFromIcao} → {_transitToIcao} — Arrivo tra {timeStr}";
    }

    /// <summary>
    /// Unsubscribing Tick before dropping the timer stops the old timer from calling the handler
    /// again. The method does nothing when no timer exists.
    /// </summary>
    private void StopTransitTimer()
    {
        if (_transitTimer is not null)
        {
            _transitTimer.Stop();
            _transitTimer.Tick -= TransitTimer_Tick;
            _transitTimer = null;
        }
    }

    /// <summary>
    /// Being in transit takes precedence over the stored airport. The empty case clears only the
    /// text and leaves the foreground as it was.
    /// </summary>
    private void UpdatePilotLocationLabel()
    {
        if (_pilotInTransit)
        {
            LblPilotLocation.Text = "✈ in volo...";
            LblPilotLocation.Foreground = (System.Windows.Media.Brush)FindResource("YellowBrush");
        }
        else if (!string.IsNullOrEmpty(_pilotLastAirport))
        {
            LblPilotLocation.Text = "📍 " + _pilotLastAirport;
            LblPilotLocation.Foreground = (System.Windows.Media.Brush)FindResource("GreenBrush");
        }
        else
        {
            LblPilotLocation.Text = "";
        }
    }

    private async void BtnCancelTransit_Click(object sender, RoutedEventArgs e)
    {
        // Relies on the local flag, which the dashboard sets from the server's transit state before
        // UpdateTransitBanner runs.
        if (!_pilotInTransit) return;

        var confirm = MessageBox.Show(
            "Annullare il trasferimento?\n\nTornerai all'aeroporto di partenza impiegando lo stesso tempo già trascorso.",
            "Annulla trasferimento", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            BtnCancelTransit.IsEnabled = false;
            // A successful cancel returns the return leg, which restarts the countdown with
            // ReturnMinutes × 60. The cancel button is hidden because a return can't be cancelled,
            // as in UpdateTransitBanner. A failure shows Message, then Error, then a fallback, and
            // enables the button again.
            var result = await _api.CancelTransitAsync();
            if (result.Success)
            {
                LblTransferStatus.Text = $"Trasferimento annullato. Rientro a {result.ToIcao} in ~{result.ReturnMinutes} min.";
                StartTransitCountdown(result.FromIcao, result.ToIcao, result.ReturnMinutes * 60);
                BtnCancelTransit.Visibility = Visibility.Collapsed;
            }
            else
            {
                LblTransferStatus.Text = result.Message ?? result.Error ?? "Impossibile annullare.";
                BtnCancelTransit.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            LblTransferStatus.Text = $"Errore: {ex.Message}";
            Log.Error(ex, "Cancel transit failed");
            BtnCancelTransit.IsEnabled = true;
        }
    }

    /// <summary>
    /// Debounces the estimate. Each keystroke cancels the pending request and waits 400 ms, so
    /// typing "LIR" then "F" quickly cancels the "LIR" request during its delay.
    /// EstimateTransferAsync gets no token, so the check after it drops replies that arrive after
    /// newer input.
    /// </summary>
    private async void TxtTransferIcao_TextChanged(object sender, TextChangedEventArgs e)
    {
        _transferEstimateCts?.Cancel();
        string icao = TxtTransferIcao.Text.Trim().ToUpperInvariant();
        // Input shorter than 3 characters cancels any pending estimate and clears the label.
        if (icao.Length < 3)
        {
            LblTransferEstimate.Text = "";
            return;
        }

        _transferEstimateCts = new CancellationTokenSource();
        var token = _transferEstimateCts.Token;

        try
        {
            await Task.Delay(400, token);
            if (token.IsCancellationRequested) return;

            var result = await _api.EstimateTransferAsync(icao);
            if (token.IsCancellationRequested) return;

            if (!string.IsNullOrEmpty(result.Error))
            {
                LblTransferEstimate.Foreground = FindResource("RedBrush") as System.Windows.Media.Brush ?? LblTransferEstimate.Foreground;
                LblTransferEstimate.Text = result.Error;
                return;
            }

            // Minutes are formatted with hours when needed: 135 gives "2h 15min", and 40 gives
            // "40min".
            var ts = TimeSpan.FromMinutes(result.TimeMin);
            string timeStr = ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}h {ts.Minutes}min" : $"{ts.Minutes}min";
            LblTransferEstimate.Foreground = FindResource("YellowBrush") as System.Windows.Media.Brush ?? LblTransferEstimate.Foreground;
            LblTransferEstimate.Text = $"{result.FromIcao} → {result.ToIcao} · {result.DistanceNm:F0} nm · ⏱ {timeStr} · 💰 Istantaneo: ${result.InstantCost:F2} (Saldo: ${result.Balance:F2})";
            // The label is first set yellow with the full estimate. It is then turned red with a
            // warning appended when the instant cost is unaffordable.
            if (!result.CanAfford)
            {
                LblTransferEstimate.Foreground = FindResource("RedBrush") as System.Windows.Media.Brush ?? LblTransferEstimate.Foreground;
                LblTransferEstimate.Text += "  ⚠️ Saldo insufficiente per istantaneo!";
            }
        }
        catch (OperationCanceledException)
        {
            // superseded
        }
        catch (Exception ex)
        {
            // Any other failure is logged and clears the estimate so no stale figures remain.
            Log.Error(ex, "Transfer estimate failed");
            LblTransferEstimate.Text = "";
        }
    }

    /// <summary>
    /// Lists the pilot's own ferry requests and shows that panel only when there is at least one.
    /// The selection is reset and cancelling is disabled. On failure, the error is only logged and
    /// the previous list stays.
    /// </summary>
    private async Task LoadMyFerryRequests()
    {
        try
        {
            var result = await _api.GetMyFerryRequestsAsync();
            var items = result?.Items ?? new List<MyFerryRequestItem>();
            LstMyRequests.ItemsSource = null;
            LstMyRequests.ItemsSource = items;
            PanelMyRequests.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            _selectedMyRequest = null;
            BtnCancelFerryReq.IsEnabled = false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load my ferry requests");
        }
    }
}
