/*
 * Offers recovery of an interrupted flight and shows how many PIREPs are still waiting to be sent.
 * CheckRecoverableFlight shows or hides the recovery banner based on _flight. Resuming copies the
 * booking, plan and tracking start back from _flight and reopens the Flight panel through
 * ShowFlightMonitor. Discarding awaits the flight service and keeps both banner buttons disabled
 * until that call finishes.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using aldeZa.Models;
using aldeZa.Services;
using aldeZa.ViewModels;
using Serilog;
using System;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
using WpfPoint = System.Windows.Point;
using WpfRectangle = System.Windows.Shapes.Rectangle;

namespace aldeZa.Views;

public partial class MainWindow
{
    // ===== RECOVERY =====
    void CheckRecoverableFlight()
    {
        // Collapsing here as well as showing below means a repeated check also hides a banner left
        // over from an earlier call.
        if (!_flight.HasRecoverableFlight) { RecoveryBanner.Visibility = Visibility.Collapsed; return; }
        
        RecoveryBanner.Visibility = Visibility.Visible;
        LblRecoveryText.Text = "Volo interrotto trovato — vuoi riprendere il tracking?";
    }

    void BtnResumeFlight_Click(object sender, RoutedEventArgs e)
    {
        // The banner is hidden before the attempt, so it stays hidden even when the resume fails
        // and only the status text reports the failure.
        RecoveryBanner.Visibility = Visibility.Collapsed;
        if (_flight.TryResumeFromDisk())
        {
            // These fields are read back from _flight only after a successful resume, so the panel
            // setup below sees the recovered booking and plan.
            _selectedBooking = _flight.ActiveBooking;
            _currentOfp = _flight.PlanData;
            _trackingStart = _flight.TrackingStartUtc;

            // Apply the same units the original flight used.
            if (_currentOfp is not null && !string.IsNullOrWhiteSpace(_currentOfp.WeightsUnit))
                _pfUseKg = _currentOfp.WeightsUnit == "kgs";

            // The route codes returned by ShowFlightMonitor feed both the status line and the log
            // entry, and TrackLog.Count gives the number of recovered points.
            var (dpt, arr) = ShowFlightMonitor();
            LblStatus.Text = $"Volo ripreso: {dpt} → {arr} ({_flight.TrackLog.Count} punti recuperati)";
            Log.Information("Flight resumed from UI: {Dep}→{Arr}", dpt, arr);
        }
        else
        {
            LblStatus.Text = "Nessun volo da recuperare";
        }
    }

    /// <summary>
    /// Opens the Flight panel for a tracked flight, new or resumed: route label, a clean event
    /// feed and banners, map counters at zero, scratchpad and map route.
    /// </summary>
    private (string Dep, string Arr) ShowFlightMonitor()
    {
        // Without a selected booking, both ends show "???" instead of failing.
        var dpt = _selectedBooking?.DepartureIcao ?? "???";
        var arr = _selectedBooking?.ArrivalIcao ?? "???";
        FltRoute.Text = $"{dpt} → {arr}";

        // Rebuild state for a fresh resumed monitoring window. Old event feed,
        // banners and map tracking start must not carry over from the pre-recovery session.
        EventsPanel.Children.Clear();
        ViolationBanner.Visibility = Visibility.Collapsed;
        SimDisconnectBanner.Visibility = Visibility.Collapsed;
        _lastTrackCount = 0;
        _cachedTrackDistanceNm = 0;
        _lastDistTrackCount = 0;
        _hasLastRenderedTrackPoint = false;
        _mapTrackUpdateInProgress = false;

        LoadAtcScratchpadFromFlightOrSeed();
        ShowPanel("Flight");
        SetupMapRoute();
        return (dpt, arr);
    }

    async void BtnDiscardFlight_Click(object sender, RoutedEventArgs e)
    {
        RecoveryBanner.Visibility = Visibility.Collapsed;
        LblStatus.Text = "Scarto del volo in corso…";
        // Both buttons stay disabled while the discard is awaited, so a second click can't start a
        // resume or discard meanwhile. The finally block re-enables them whether the call succeeds
        // or throws.
        BtnDiscardFlight.IsEnabled = false;
        BtnResumeFlight.IsEnabled = false;
        try
        {
            await _flight.DiscardRecoverableStateAsync();
            ClearAtcScratchpadAfterFlightEnd();
            LblStatus.Text = "Volo interrotto scartato (prenotazione e aereo liberati)";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Discard flight failed");
            // When the call throws, ClearAtcScratchpadAfterFlightEnd is skipped, because it runs
            // only after the awaited call returns.
            LblStatus.Text = "Volo scartato localmente — riprovare se la prenotazione risulta ancora attiva";
        }
        finally
        {
            BtnDiscardFlight.IsEnabled = true;
            BtnResumeFlight.IsEnabled = true;
        }
    }

    void UpdatePendingPirepBanner()
    {
        var count = _flight.PendingPirepCount;
        // Only a positive count shows the banner; zero or less collapses it.
        if (count > 0)
        {
            PendingPirepBanner.Visibility = Visibility.Visible;
            LblPendingPireps.Text = $"{count} PIREP in attesa di invio (offline)";
        }
        else
        {
            PendingPirepBanner.Visibility = Visibility.Collapsed;
        }
    }
}
