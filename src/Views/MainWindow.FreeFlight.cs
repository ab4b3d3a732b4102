/*
 * Handles the free-flight form. It reads the airports, aircraft and planning fields and gets a
 * booking, either from the API when the rules require a fleet aircraft or built locally. It then
 * fills a SimBriefOfp with any numeric values, converting masses to pounds, and hands both to the
 * pre-flight view along with the chosen network. A helper tests whether a callsign is an ATC
 * position at a given airport.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Serilog;
using aldeZa.Models;
using aldeZa.Services;
using aldeZa.Services.Api;

namespace aldeZa.Views;

public partial class MainWindow
{
    /// <summary>
    /// Static, so all MainWindow instances share them for the life of the process.
    /// </summary>
    private static readonly HttpClient _metarHttp = new();
    private static readonly HttpClient _vatsimHttp = new();
    private static readonly HttpClient _ivaoHttp = new();
    private async void OnFreeFlightCreateClick(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the await runs, so clicking again cannot start a second
        // creation. The finally block turns it back on, even after the early returns below.
        if (sender is Button btn) btn.IsEnabled = false;
        try
        {

        var dep = TxtFfDep.Text.Trim().ToUpperInvariant();
        var arr = TxtFfArr.Text.Trim().ToUpperInvariant();
        // Too-short codes end the handler quietly, with no status message.
        if (dep.Length < 3 || arr.Length < 3) return;
        // Unchecked or indeterminate means kilograms.
        var isKg = ChkFfKg.IsChecked != true;

        // Resolve aircraft from fleet (required when rules demand) or keep free-typed ICAO
        var rules = _api.LastRules;
        // With no rules loaded, LastRules is null and the fleet is not required.
        var fleetRequired = rules?.FreeflightFleetRequired == true;
        AircraftAtAirportInfo? selected = null;
        if (fleetRequired)
        {
            selected = CmbFfFleetAircraft.SelectedItem as AircraftAtAirportInfo;
            if (selected == null)
            {
                LblFfStatus.Text = "Seleziona un aereo della flotta.";
                return;
            }
        }
        // When the fleet is required, selected is non-null here, so the type comes from the fleet
        // entry and the typed ICAO is ignored.
        var aircraftIcao = (!fleetRequired || selected == null)
            ? TxtFfAircraftIcao.Text.Trim().ToUpperInvariant()
            : selected.TypeIcao;

        BookingInfo booking;
        if (fleetRequired)
        {
            try
            {
                LblFfStatus.Text = "Creazione prenotazione...";
                booking = await _api.CreateBookingAsync(new CreateBookingRequest
                {
                    IsFreeFlight = true,
                    DepartureIcao = dep,
                    ArrivalIcao = arr,
                    AircraftId = selected!.Id
                });
                // These are forced whatever the server returns, with "FREE" used when it gives no
                // flight number.
                booking.IsFreeFlight = true;
                if (string.IsNullOrEmpty(booking.FlightNumber))
                    booking.FlightNumber = "FREE";
            }
            catch (Exception ex)
            {
                // On API failure the exception text is shown and the view does not change.
                LblFfStatus.Text = ex.Message;
                return;
            }
        }
        else
        {
            // A local booking that is never sent to the server and has no aircraft id.
            booking = new BookingInfo
            {
                DepartureIcao = dep,
                ArrivalIcao = arr,
                FlightNumber = "FREE",
                IsFreeFlight = true,
                Status = "booked"
            };
        }

        var ofp = new SimBriefOfp
        {
            DepartureIcao = dep,
            ArrivalIcao = arr,
            AlternateIcao = TxtFfAlt.Text.Trim().ToUpperInvariant(),
            AircraftIcao = aircraftIcao,
            RouteText = TxtFfRoute.Text.Trim(),
            Item18 = TxtFfItem18.Text.Trim(),
            WeightsUnit = isKg ? "kgs" : "lbs",
            FlightRules = (CmbFfFlightRules.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "IFR"
        };
        // Only positive values parsed with the current culture override the defaults; blank or
        // invalid fields are skipped.
        if (int.TryParse(TxtFfCruiseAlt.Text.Trim(), out var ca) && ca > 0)
            ofp.CruiseAltitudeFt = ca;
        if (int.TryParse(TxtFfCruiseSpd.Text.Trim(), out var cs) && cs > 0)
            ofp.CruiseTasKts = cs;
        if (double.TryParse(TxtFfDistNm.Text.Trim(), out var nm) && nm > 0)
        {
            ofp.DistanceNm = nm;
            booking.DistanceNm = (decimal)nm;
        }
        if (int.TryParse(TxtFfBlockTime.Text.Trim(), out var bt) && bt > 0)
            ofp.EstBlockTimeMin = bt;
        if (int.TryParse(TxtFfPax.Text.Trim(), out var pax) && pax > 0)
            ofp.Passengers = pax;
        // Converts kilograms to pounds: 1000 kg of fuel becomes 2204.62 lbs, and pound entries
        // pass through ×1.0.
        var massMult = isKg ? 2.20462 : 1.0;
        if (double.TryParse(TxtFfCargo.Text.Trim(), out var cargo) && cargo > 0)
            ofp.CargoLbs = cargo * massMult;
        if (double.TryParse(TxtFfFuel.Text.Trim(), out var fuel) && fuel > 0)
            ofp.FuelRampLbs = fuel * massMult;
        if (double.TryParse(TxtFfZfw.Text.Trim(), out var zfw) && zfw > 0)
            ofp.ZfwLbs = zfw * massMult;
        if (double.TryParse(TxtFfTow.Text.Trim(), out var tow) && tow > 0)
            ofp.TowLbs = tow * massMult;

        PanelFreeFlight.Visibility = Visibility.Collapsed;
        ShowPreFlight(booking, ofp);
        // Set after ShowPreFlight so the pre-flight network matches the free-flight choice.
        CmbPfNetwork.SelectedIndex = CmbFfNetwork.SelectedIndex;
        }
        finally
        {
            if (sender is Button b) b.IsEnabled = true;
        }
    }

    /// <summary>
    /// Needs a 4-letter ICAO and a case-insensitive prefix match, plus one of the listed suffixes
    /// anywhere in the callsign. "LIRF_TWR" with "LIRF" is true, "LIRF_CTR" is false, and "LIR" as
    /// the ICAO is always false.
    /// </summary>
    internal static bool IsAirportAtcCallsign(string cs, string icao) => icao.Length == 4 &&
        cs.StartsWith(icao, StringComparison.OrdinalIgnoreCase) &&
        (cs.Contains("_TWR", StringComparison.OrdinalIgnoreCase) || cs.Contains("_GND", StringComparison.OrdinalIgnoreCase) ||
         cs.Contains("_APP", StringComparison.OrdinalIgnoreCase) || cs.Contains("_DEP", StringComparison.OrdinalIgnoreCase) ||
         cs.Contains("_DEL", StringComparison.OrdinalIgnoreCase) || cs.Contains("_ATIS", StringComparison.OrdinalIgnoreCase) ||
         cs.Contains("_RMP", StringComparison.OrdinalIgnoreCase) || cs.Contains("_FSS", StringComparison.OrdinalIgnoreCase));

}
