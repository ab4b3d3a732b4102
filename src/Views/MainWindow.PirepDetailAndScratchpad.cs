/*
 * Builds the PIREP detail panel by fetching one report through the API client and appending
 * section headers, label/value rows and colored score bars to PirepDetailContent, so the order of
 * the calls is the on-screen layout. It also keeps the ATC scratchpad text boxes in step with the
 * flight service. Each edit copies all fields into the flight and, while tracking, restarts a save
 * timer, and closing the window forces an immediate save. A suppression flag stops programmatic
 * writes into the boxes from being handled as user edits. Button handlers toggle the
 * METAR/scratchpad and briefing panels, hiding the other overlays and stopping the METAR timer
 * whenever its panel is hidden.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using aldeZa.Services.Api;
using aldeZa.Services.Flight;
using aldeZa.Models;
using Serilog;

namespace aldeZa.Views;

public partial class MainWindow : Window
{
    // ─── PIREP Detail Panel ───

    private async Task LoadPirepDetail(int pirepId)
    {
        // Clears rows left from a previously shown PIREP and puts up a placeholder while the
        // request is in flight.
        PirepDetailContent.Children.Clear();
        PirepDetailContent.Children.Add(new TextBlock { Text = "Loading...", FontSize = 13, Foreground = (Brush)FindResource("SubtextBrush"), Margin = new Thickness(0, 8, 0, 8) });

        try
        {
            // If this call throws, the outer catch replaces the placeholder with an error message.
            var d = await _api.GetPirepDetailAsync(pirepId);
            // Removes the placeholder; every later call appends, so the sequence below is the
            // display order.
            PirepDetailContent.Children.Clear();

            // Header
            LblPirepDetailTitle.Text = $"{d.FlightNumber}  {d.DepartureIcao} → {d.ArrivalIcao}";

            // ── Flight Info ──
            AddDetailSection("Flight Info");
            AddDetailRow("Flight ID", d.FlightId);
            AddDetailRow("Date", d.DisplayDate);
            AddDetailRow("Route", $"{d.DepartureIcao} → {d.ArrivalIcao}");
            AddDetailRow("Aircraft", $"{d.AircraftIcao}  {d.AircraftReg}");
            if (!string.IsNullOrEmpty(d.AircraftTitle))
                AddDetailRow("Title", d.AircraftTitle);
            AddDetailRow("Simulator", d.Simulator);
            // Shown upper-cased here, while the events check further down compares the raw value
            // against lowercase "accepted".
            AddDetailRow("Status", d.Status.ToUpperInvariant());

            // ── Times & Distance ──
            AddDetailSection("Times & Distance");
            AddDetailRow("Block Time", d.DisplayBlockTime);
            AddDetailRow("Flight Time", d.DisplayFlightTime);
            // Optional values are skipped when absent; F0 rounds to whole miles, so 412.6 shows as
            // "413 nm".
            if (d.PlannedDistanceNm.HasValue)
                AddDetailRow("Planned Distance", $"{d.PlannedDistanceNm.Value:F0} nm");
            if (d.ActualDistanceNm.HasValue)
                AddDetailRow("Actual Distance", $"{d.ActualDistanceNm.Value:F0} nm");

            // ── Fuel & Weight ──
            AddDetailSection("Fuel & Weight");
            if (d.FuelUsedLbs.HasValue)
                AddDetailRow("Fuel Used", $"{d.FuelUsedLbs.Value:N0} lbs");
            // This row needs both values, so a start value without an end value is not shown.
            if (d.FuelStartLbs.HasValue && d.FuelEndLbs.HasValue)
                AddDetailRow("Fuel Start / End", $"{d.FuelStartLbs.Value:N0} / {d.FuelEndLbs.Value:N0} lbs");
            if (d.TowLbs.HasValue)
                AddDetailRow("TOW", $"{d.TowLbs.Value:N0} lbs");
            if (d.ZfwLbs.HasValue)
                AddDetailRow("ZFW", $"{d.ZfwLbs.Value:N0} lbs");

            // ── Landing ──
            AddDetailSection("Landing");
            // Landing rate is always shown, with no presence check, unlike the optional rows
            // around it.
            AddDetailRow("Landing Rate", $"{d.LandingRateFpm:F0} fpm");
            if (d.LandingPitch.HasValue)
                AddDetailRow("Pitch / Bank", $"{d.LandingPitch.Value:F1}° / {d.LandingBank ?? 0:F1}°");
            if (d.LandingGForce.HasValue)
                AddDetailRow("G-Force", $"{d.LandingGForce.Value:F2}");
            if (d.LandingIas.HasValue)
                AddDetailRow("IAS", $"{d.LandingIas.Value:F0} kts");
            // D3 pads the direction to three digits, so 90 shows as "090° / 12 kts"; both parts
            // must be present.
            if (d.TakeoffWindDir.HasValue && d.TakeoffWindSpeed.HasValue)
                AddDetailRow("Takeoff Wind", $"{d.TakeoffWindDir.Value:D3}° / {d.TakeoffWindSpeed.Value} kts");
            if (d.LandingWindDir.HasValue && d.LandingWindSpeed.HasValue)
                AddDetailRow("Landing Wind", $"{d.LandingWindDir.Value:D3}° / {d.LandingWindSpeed.Value} kts");

            // ── Performance ──
            AddDetailSection("Performance");
            if (d.MaxAltitudeFt.HasValue)
                AddDetailRow("Max Altitude", $"{d.MaxAltitudeFt.Value:N0} ft");
            if (d.MaxIasKts.HasValue)
                AddDetailRow("Max IAS", $"{d.MaxIasKts.Value} kts");
            if (d.MaxGsKts.HasValue)
                AddDetailRow("Max GS", $"{d.MaxGsKts.Value} kts");
            // The plus sign is literal text and a missing minimum falls back to 0, so 2500 and
            // -1800 give "+2500 / -1800 fpm".
            if (d.MaxVsFpm.HasValue)
                AddDetailRow("Max VS", $"+{d.MaxVsFpm.Value} / {d.MinVsFpm ?? 0} fpm");
            if (d.MaxGForce.HasValue)
                AddDetailRow("Max G-Force", $"{d.MaxGForce.Value:F2}");
            if (d.ScoreTotal.HasValue)
            {
                // This section appears only when a total exists; the percentages in the labels are
                // display text and are not used in any calculation here.
                AddDetailSection("Score Breakdown");
                AddScoreBar("Total", d.ScoreTotal.Value);
                if (d.ScoreLanding.HasValue) AddScoreBar("Landing (35%)", d.ScoreLanding.Value);
                if (d.ScoreSafety.HasValue) AddScoreBar("Safety (30%)", d.ScoreSafety.Value);
                if (d.ScoreCompliance.HasValue) AddScoreBar("Compliance (20%)", d.ScoreCompliance.Value);
                if (d.ScoreEfficiency.HasValue) AddScoreBar("Efficiency (15%)", d.ScoreEfficiency.Value);
            }

            // ── Simulation ──
            if (d.SimRateUsed == true || (d.PauseCount.HasValue && d.PauseCount.Value > 0))
            {
                // Shown only when sim rate was used or at least one pause happened; a pause count
                // of 0 counts as none.
                AddDetailSection("Simulation");
                if (d.SimRateUsed == true) AddDetailRow("Sim Rate Used", "Yes");
                if (d.PauseCount.HasValue && d.PauseCount.Value > 0)
                    AddDetailRow("Pauses", $"{d.PauseCount.Value} ({d.PauseTotalSeconds ?? 0}s total)");
            }

            // ── Economy ──
            if (d.Revenue.HasValue || d.Profit.HasValue)
            {
                // The header depends on revenue or profit only, so an expenses value on its own is
                // never shown.
                AddDetailSection("Economy");
                if (d.Revenue.HasValue) AddDetailRow("Revenue", $"${d.Revenue.Value:N0}");
                if (d.Expenses.HasValue) AddDetailRow("Expenses", $"${d.Expenses.Value:N0}");
                if (d.Profit.HasValue) AddDetailRow("Profit", $"${d.Profit.Value:N0}");
            }

            // ── Events ──
            if (d.Status == "accepted")
            {
                // Events are loaded only for accepted PIREPs, and any failure is swallowed so the
                // details already built stay on screen.
                try
                {
                    var events = await _api.GetPirepEventsAsync(pirepId);
                    if (events.Count > 0)
                    {
                        AddDetailSection($"Flight Events ({events.Count})");
                        foreach (var evt in events)
                        {
                            // Each event becomes a horizontal row of fixed-width labels (70, 200
                            // and optionally 100), which keeps the columns aligned across events.
                            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                            row.Children.Add(MakeLabel(evt.DisplayTime, 70, "SubtextBrush"));
                            row.Children.Add(MakeLabel(evt.DisplayType, 200, "TextBrush"));
                            if (!string.IsNullOrEmpty(evt.Phase))
                                row.Children.Add(MakeLabel(evt.Phase, 100, "SubtextBrush"));
                            PirepDetailContent.Children.Add(row);
                        }
                    }
                }
                catch { /* non-fatal */ }
            }
        }
        catch (Exception ex)
        {
            // Removes any rows appended before the failure so that only the error remains.
            PirepDetailContent.Children.Clear();
            PirepDetailContent.Children.Add(new TextBlock { Text = "Failed to load PIREP: " + ex.Message, FontSize = 13, Foreground = (Brush)FindResource("RedBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
            Log.Warning(ex, "Failed to load PIREP detail {Id}", pirepId);
        }
    }

    private void AddDetailSection(string title)
    {
        // The larger top margin separates one group of rows from the previous group.
        PirepDetailContent.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("BlueBrush"), Margin = new Thickness(0, 14, 0, 6) });
    }

    private void AddDetailRow(string label, string value)
    {
        // A fixed 160-pixel label column with a star value column lines up every label/value pair
        // in the panel.
        var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var lbl = new TextBlock { Text = label, FontSize = 12, Foreground = (Brush)FindResource("SubtextBrush") };
        Grid.SetColumn(lbl, 0); row.Children.Add(lbl);
        var val = new TextBlock { Text = value, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextBrush") };
        Grid.SetColumn(val, 1); row.Children.Add(val);
        PirepDetailContent.Children.Add(row);
    }

    private void AddScoreBar(string label, double score)
    {
        var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });

        var lbl = new TextBlock { Text = label, FontSize = 12, Foreground = (Brush)FindResource("SubtextBrush"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(lbl, 0); row.Children.Add(lbl);

        // Score bar visual
        var barBg = new Border { Background = (Brush)FindResource("Surface1Brush"), Height = 12, CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center };
        // Color thresholds: 80 and above is green, 50 up to 80 is yellow, below 50 is red. Width
        // is clamped to 0–100 and then scaled by 1.5, so 72 gives a 108-pixel yellow bar, 120 caps
        // at 150 and -5 gives 0.
        var barFill = new Border
        {
            Background = score >= 80 ? (Brush)FindResource("GreenBrush") : score >= 50 ? (Brush)FindResource("YellowBrush") : (Brush)FindResource("RedBrush"),
            Height = 12, CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left,
            Width = Math.Max(0, Math.Min(100, score)) * 1.5  // rough scale
        };
        // Both borders sit in one grid cell; the fill is added later, so it draws over the
        // background track, and left alignment makes it grow from the left.
        var barGrid = new Grid();
        barGrid.Children.Add(barBg);
        barGrid.Children.Add(barFill);
        Grid.SetColumn(barGrid, 1); row.Children.Add(barGrid);

        // The number is not clamped, so a score of 120 reads "120%" while its bar stops at full
        // width.
        var val = new TextBlock { Text = $"{score:F0}%", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("TextBrush"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(val, 2); row.Children.Add(val);

        PirepDetailContent.Children.Add(row);
    }

    /// <summary>
    /// All seven boxes share one handler; subscribing twice would run the sync twice on each
    /// keystroke, so this should be called once.
    /// </summary>
    private void HookAtcScratchpadPersistence()
    {
        TxtMetarIcao.TextChanged += AtcScratchpadField_TextChanged;
        TxtAtcDep.TextChanged += AtcScratchpadField_TextChanged;
        TxtAtcArr.TextChanged += AtcScratchpadField_TextChanged;
        TxtAtcFrequencies.TextChanged += AtcScratchpadField_TextChanged;
        TxtAtcDepartureClearance.TextChanged += AtcScratchpadField_TextChanged;
        TxtAtcArrivalTaxi.TextChanged += AtcScratchpadField_TextChanged;
        TxtAtcNotes.TextChanged += AtcScratchpadField_TextChanged;
    }

    private void AtcScratchpadField_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skipped while ApplyAtcScratchpadToUi writes the boxes, so loading a saved state does not
        // start a sync and save for every field.
        if (_suppressAtcScratchpadSync)
            return;
        SyncAtcScratchpadToFlight(forceStateSave: false);
    }

    /// <summary>
    /// Identifier fields are trimmed and upper-cased, while free-text fields are kept exactly as
    /// typed, including whitespace and line breaks.
    /// </summary>
    private AtcScratchpadState ReadAtcScratchpadFromUi() => new()
    {
        MetarIcao = TxtMetarIcao.Text.Trim().ToUpperInvariant(),
        AtcDep = TxtAtcDep.Text.Trim().ToUpperInvariant(),
        AtcArr = TxtAtcArr.Text.Trim().ToUpperInvariant(),
        Frequencies = TxtAtcFrequencies.Text,
        DepartureClearance = TxtAtcDepartureClearance.Text,
        ArrivalTaxiGate = TxtAtcArrivalTaxi.Text,
        Notes = TxtAtcNotes.Text,
    };

    private void ApplyAtcScratchpadToUi(AtcScratchpadState state)
    {
        // The finally block resets the flag even if a setter throws; otherwise every later edit
        // would be ignored.
        _suppressAtcScratchpadSync = true;
        try
        {
            TxtMetarIcao.Text = state.MetarIcao ?? "";
            TxtAtcDep.Text = state.AtcDep ?? "";
            TxtAtcArr.Text = state.AtcArr ?? "";
            TxtAtcFrequencies.Text = state.Frequencies ?? "";
            TxtAtcDepartureClearance.Text = state.DepartureClearance ?? "";
            TxtAtcArrivalTaxi.Text = state.ArrivalTaxiGate ?? "";
            TxtAtcNotes.Text = state.Notes ?? "";
        }
        finally
        {
            _suppressAtcScratchpadSync = false;
        }
    }

    private void SyncAtcScratchpadToFlight(bool forceStateSave)
    {
        // The flight receives the current text in every state; only saving depends on the flight
        // being tracked.
        _flight.SetAtcScratchpad(ReadAtcScratchpadFromUi());
        if (_flight.State != FlightState.Tracking)
            return;
        if (forceStateSave)
        {
            // Stopping the pending timer first prevents a second, redundant save after the forced
            // one.
            _atcScratchpadSaveTimer.Stop();
            _flight.ForceStateSave();
        }
        else
        {
            // Stop followed by Start restarts the interval, so continuous typing keeps postponing
            // the save until typing pauses.
            _atcScratchpadSaveTimer.Stop();
            _atcScratchpadSaveTimer.Start();
        }
    }

    /// <summary>Show scratchpad from the active flight, falling back to OFP text when nothing was saved.</summary>
    private void LoadAtcScratchpadFromFlightOrSeed()
    {
        var scratch = _flight.AtcScratchpad;
        // Saved content wins, and no seeding takes place when the flight already holds a
        // scratchpad.
        if (scratch.HasContent)
        {
            ApplyAtcScratchpadToUi(scratch);
            return;
        }
        // After seeding, the sync pushes the seeded text into the flight so it becomes the saved
        // scratchpad.
        SeedAtcNotepadFromCurrentFlight();
        SyncAtcScratchpadToFlight(forceStateSave: false);
    }

    private void ClearAtcScratchpadAfterFlightEnd()
    {
        // The timer is stopped first so a pending save cannot write the old text after it has been
        // cleared.
        _atcScratchpadSaveTimer.Stop();
        _flight.SetAtcScratchpad(new AtcScratchpadState());
        // Applying through the suppressed path blanks the boxes without the change flowing back
        // into the flight.
        ApplyAtcScratchpadToUi(new AtcScratchpadState());
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        try
        {
            // Saves any edits still waiting on the timer right away; a failure is only logged, so
            // closing goes ahead.
            SyncAtcScratchpadToFlight(forceStateSave: true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to persist ATC scratchpad on window closing");
        }
    }

    private void BtnMetar_Click(object sender, RoutedEventArgs e)
    {
        // Acts as a toggle: hiding the panel also stops the METAR refresh timer, which may not
        // exist yet.
        if (PanelMetar.Visibility == Visibility.Visible)
        {
            PanelMetar.Visibility = Visibility.Collapsed;
            _metarTimer?.Stop();
        }
        else
        {
            PanelMetar.Visibility = Visibility.Visible;
            // Opening hides the checklist overlay and reloads the scratchpad each time, then
            // starts refreshing METARs.
            ChecklistOverlay.Visibility = Visibility.Collapsed;
            LoadAtcScratchpadFromFlightOrSeed();
            StartMetarAutoRefresh();
        }
    }

    private void BtnCloseMetar_Click(object sender, RoutedEventArgs e)
    {
        PanelMetar.Visibility = Visibility.Collapsed;
        _metarTimer?.Stop();
    }

    private void BtnBriefing_Click(object sender, RoutedEventArgs e)
    {
        if (PanelBriefing.Visibility == Visibility.Visible)
        {
            PanelBriefing.Visibility = Visibility.Collapsed;
            return;
        }

        // Opening the briefing hides the other overlays and stops METAR refreshes, and fills the
        // review before the panel becomes visible.
        ChecklistOverlay.Visibility = Visibility.Collapsed;
        PanelMetar.Visibility = Visibility.Collapsed;
        _metarTimer?.Stop();
        PopulateBriefingReview();
        PanelBriefing.Visibility = Visibility.Visible;
    }

    private void BtnCloseBriefing_Click(object sender, RoutedEventArgs e)
    {
        PanelBriefing.Visibility = Visibility.Collapsed;
    }
}
