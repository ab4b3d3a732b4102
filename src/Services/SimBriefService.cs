/*
 * Requests the latest flight plan for one user from the SimBrief fetcher as JSON and copies
 * selected fields, section by section, into a new SimBriefOfp. A missing section or key leaves the
 * model's default in place. The SafeStr, ParseInt, ParseDouble and ParseNullableDouble helpers
 * turn odd-typed JSON values into an empty string, 0 or null instead of failing. Weight and fuel
 * values become pounds only after all of them are read and params.units has been checked. A
 * non-success fetch status or any exception yields null instead of a partial result.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using aldeZa.Models;

namespace aldeZa.Services;

/// <summary>
/// Fetches the latest OFP from the SimBrief XML fetcher (JSON mode) for a
/// SimBrief username or numeric user id and maps it into a
/// <see cref="SimBriefOfp"/>.
/// </summary>
public class SimBriefService
{
    private const string BaseUrl = "https://www.simbrief.com/api/xml.fetcher.php";
    /// <summary>
    /// One client is reused for every fetch. Its 15-second timeout surfaces as an exception, which
    /// the catch at the end of FetchLatestAsync turns into null.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    public static async Task<SimBriefOfp?> FetchLatestAsync(string usernameOrId)
    {
        // Null, empty or whitespace-only input returns null before any request is sent.
        if (string.IsNullOrWhiteSpace(usernameOrId)) return null;
        try
        {
            // Input that parses as a whole number is sent as userid, anything else as username:
            // "123456" gives userid=123456 and "pilot01" gives username=pilot01. The trimmed value
            // is URL-escaped in both cases.
            var isNumeric = long.TryParse(usernameOrId.Trim(), out _);
            var idParam = isNumeric ? "userid" : "username";
            var url = $"{BaseUrl}?{idParam}={Uri.EscapeDataString(usernameOrId.Trim())}&json=1";

            // GetStringAsync throws on a non-success HTTP status, so server errors end in the
            // catch block and return null.
            var json = await _http.GetStringAsync(url);
            // The JsonDocument is disposed when the method returns. Every value is therefore
            // copied into the OFP as a plain string or number, and no JsonElement is kept.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Check fetch status
            if (root.TryGetProperty("fetch", out var fetchEl) &&
                fetchEl.TryGetProperty("status", out var statusEl))
            {
                // The status must equal "Success" exactly, case included. When the fetch block or
                // its status key is absent, the check is skipped and mapping goes ahead.
                var status = SafeStr(statusEl);
                if (status != "Success")
                {
                    Serilog.Log.Warning("SimBrief fetch failed: {Status}", status);
                    return null;
                }
            }

            var ofp = new SimBriefOfp();
            ofp.FlightPlanSource = "simbrief"; // marker for UI badge

            // General
            if (root.TryGetProperty("general", out var gen))
            {
                // Raw altitude values are logged before parsing, so the log still shows what
                // arrived when ParseInt reduces a value to 0.
                if (gen.TryGetProperty("cruise_altitude", out var cruiseAltRaw))
                    Serilog.Log.Debug("SimBrief raw cruise_altitude: {Val}", cruiseAltRaw.ToString());
                if (gen.TryGetProperty("initial_altitude", out var initAltRaw))
                    Serilog.Log.Debug("SimBrief raw initial_altitude: {Val}", initAltRaw.ToString());
                // The airline code and flight number are joined with no separator, so "ABC" and
                // "123" give "ABC123". With no airline key, the number alone is kept.
                ofp.FlightNumber = gen.TryGetProperty("icao_airline", out var airline) ? SafeStr(airline) : "";
                if (gen.TryGetProperty("flight_number", out var flightNumber))
                    ofp.FlightNumber += SafeStr(flightNumber);
                // Read cruise first, fall back to initial if the first is
                // missing or 0.
                if (gen.TryGetProperty("cruise_altitude", out var craAlt))
                    ofp.CruiseAltitudeFt = ParseInt(craAlt);
                // ParseInt returns 0 for non-numeric strings as well as for 0, so a value such as
                // "FL350" also triggers this fallback. If both keys are missing or unparseable,
                // the altitude stays 0.
                if (ofp.CruiseAltitudeFt == 0 && gen.TryGetProperty("initial_altitude", out var iniAlt))
                    ofp.CruiseAltitudeFt = ParseInt(iniAlt);
                // Distance and Mach go through ParseDouble, which reads invariant-culture text
                // with thousands separators, so "1,234.5" gives 1234.5.
                if (gen.TryGetProperty("route_distance", out var dist))
                    ofp.DistanceNm = ParseDouble(dist);
                if (gen.TryGetProperty("route", out var route))
                    ofp.RouteText = SafeStr(route);
                if (gen.TryGetProperty("cruise_mach", out var ma))
                    ofp.CruiseMach = ParseDouble(ma);
                if (gen.TryGetProperty("cruise_tas", out var tas))
                    ofp.CruiseTasKts = ParseInt(tas);
                if (gen.TryGetProperty("costindex", out var ci))
                    ofp.CostIndex = ParseInt(ci);
                if (gen.TryGetProperty("passengers", out var pax))
                    ofp.Passengers = ParseInt(pax);
                if (gen.TryGetProperty("avg_wind_comp", out var wc))
                    ofp.AvgWindComp = ParseInt(wc);
                if (gen.TryGetProperty("avg_wind_dir", out var wd))
                    ofp.AvgWindDir = ParseInt(wd);
                if (gen.TryGetProperty("avg_wind_spd", out var ws))
                    ofp.AvgWindSpd = ParseInt(ws);
                // When the rule key is absent, FlightRules keeps its "IFR" default from
                // SimBriefOfp.
                if (gen.TryGetProperty("rule", out var rule))
                {
                    // Flight rules come as single letters:
                    //   I = IFR, V = VFR, Y = IFR-then-VFR, Z = VFR-then-IFR.
                    // Blank or unknown letters default to IFR.
                    var ruleStr = SafeStr(rule).ToUpperInvariant();
                    if (string.IsNullOrEmpty(ruleStr))
                        ruleStr = "I";
                    // After upper-casing, "v" maps to "VFR" and "y" and "z" map to "Y" and "Z".
                    // Any other letter, such as "X", or the "I" substituted for a blank value,
                    // falls to the "IFR" arm.
                    ofp.FlightRules = ruleStr switch
                    {
                        "V" => "VFR",
                        "Y" => "Y", // IFR then VFR — keep verbatim
                        "Z" => "Z", // VFR then IFR — keep verbatim
                        _   => "IFR",
                    };
                }
            }

            // Origin
            if (root.TryGetProperty("origin", out var orig))
            {
                ofp.DepartureIcao = orig.TryGetProperty("icao_code", out var oi) ? SafeStr(oi) : "";
                ofp.DepartureName = orig.TryGetProperty("name", out var on) ? SafeStr(on) : "";
                if (orig.TryGetProperty("plan_rwy", out var oRwy))
                    ofp.DepartureRunway = SafeStr(oRwy);
                if (orig.TryGetProperty("elevation", out var oElev))
                    ofp.DepartureElevFt = ParseInt(oElev);
                // The || chain stops at the first key that exists, so pos_lat wins over lat. If
                // that value cannot be parsed, the latitude becomes null and the later key is not
                // tried.
                if (orig.TryGetProperty("pos_lat", out var oLat) ||
                    orig.TryGetProperty("lat", out oLat))
                    ofp.DepartureLat = ParseNullableDouble(oLat);
                // Longitude accepts four key spellings, tried in this order, with the same
                // first-present-wins rule.
                if (orig.TryGetProperty("pos_long", out var oLon) ||
                    orig.TryGetProperty("pos_lon", out oLon) ||
                    orig.TryGetProperty("lon", out oLon) ||
                    orig.TryGetProperty("long", out oLon))
                    ofp.DepartureLon = ParseNullableDouble(oLon);
            }

            // Destination
            if (root.TryGetProperty("destination", out var dest))
            {
                ofp.ArrivalIcao = dest.TryGetProperty("icao_code", out var di) ? SafeStr(di) : "";
                ofp.ArrivalName = dest.TryGetProperty("name", out var dn) ? SafeStr(dn) : "";
                if (dest.TryGetProperty("plan_rwy", out var dRwy))
                    ofp.ArrivalRunway = SafeStr(dRwy);
                if (dest.TryGetProperty("elevation", out var dElev))
                    ofp.ArrivalElevFt = ParseInt(dElev);
                // Destination coordinates use the same key order and first-present-wins rule as
                // the origin.
                if (dest.TryGetProperty("pos_lat", out var dLat) ||
                    dest.TryGetProperty("lat", out dLat))
                    ofp.ArrivalLat = ParseNullableDouble(dLat);
                if (dest.TryGetProperty("pos_long", out var dLon) ||
                    dest.TryGetProperty("pos_lon", out dLon) ||
                    dest.TryGetProperty("lon", out dLon) ||
                    dest.TryGetProperty("long", out dLon))
                    ofp.ArrivalLon = ParseNullableDouble(dLon);
            }

            // Alternate
            if (root.TryGetProperty("alternate", out var alt))
            {
                ofp.AlternateIcao = alt.TryGetProperty("icao_code", out var ai) ? SafeStr(ai) : "";
                ofp.AlternateName = alt.TryGetProperty("name", out var an) ? SafeStr(an) : "";
            }

            // Aircraft
            if (root.TryGetProperty("aircraft", out var ac))
            {
                // The aircraft block reads the key icaocode, unlike the icao_code key of the
                // airport blocks. The registration keeps its empty default when reg is absent.
                ofp.AircraftIcao = ac.TryGetProperty("icaocode", out var ai) ? SafeStr(ai) : "";
                ofp.AircraftName = ac.TryGetProperty("name", out var an) ? SafeStr(an) : "";
                if (ac.TryGetProperty("reg", out var reg))
                    ofp.AircraftReg = SafeStr(reg);
            }

            // Weights
            if (root.TryGetProperty("weights", out var wt))
            {
                // Weights are stored as read, in whatever unit the plan uses. The Lbs properties
                // hold pounds only after the conversion step further down has run.
                if (wt.TryGetProperty("oew", out var wOew))
                    ofp.OewLbs = ParseDouble(wOew);
                if (wt.TryGetProperty("est_zfw", out var wZfw))
                    ofp.ZfwLbs = ParseDouble(wZfw);
                if (wt.TryGetProperty("est_tow", out var wTow))
                    ofp.TowLbs = ParseDouble(wTow);
                if (wt.TryGetProperty("est_ldw", out var wLdw))
                    ofp.LdwLbs = ParseDouble(wLdw);
                if (wt.TryGetProperty("payload", out var wPayload))
                    ofp.PayloadLbs = ParseDouble(wPayload);
                if (wt.TryGetProperty("cargo", out var wCargo))
                    ofp.CargoLbs = ParseDouble(wCargo);
                // pax_count replaces the passenger count from the general block only when it
                // parses above zero. A missing, zero or non-numeric value keeps the earlier
                // figure.
                if (wt.TryGetProperty("pax_count", out var wPax))
                    if (ParseInt(wPax) > 0) ofp.Passengers = ParseInt(wPax);
            }

            // Fuel
            if (root.TryGetProperty("fuel", out var fuel))
            {
                if (fuel.TryGetProperty("plan_ramp", out var fRamp))
                    ofp.FuelRampLbs = ParseDouble(fRamp);
                if (fuel.TryGetProperty("min_takeoff", out var fTo))
                    ofp.FuelTakeoffLbs = ParseDouble(fTo);
                if (fuel.TryGetProperty("plan_landing", out var fLd))
                    ofp.FuelLandingLbs = ParseDouble(fLd);
                if (fuel.TryGetProperty("contingency", out var fCont))
                    ofp.FuelContingencyLbs = ParseDouble(fCont);
                if (fuel.TryGetProperty("alternate", out var fAlt))
                    ofp.FuelAlternateLbs = ParseDouble(fAlt);
                if (fuel.TryGetProperty("reserve", out var fRes))
                    ofp.FuelReserveLbs = ParseDouble(fRes);
                if (fuel.TryGetProperty("taxi", out var fTax))
                    ofp.FuelTaxiLbs = ParseDouble(fTax);
                if (fuel.TryGetProperty("avg_fuel_flow", out var fFlow))
                    ofp.AvgFuelFlowLbs = ParseDouble(fFlow);
            }

            // Times
            if (root.TryGetProperty("times", out var t))
            {
                // Times are divided by 60 with integer division, so 3725 becomes 62 and the
                // remaining 5 is dropped.
                if (t.TryGetProperty("est_time_enroute", out var enroute))
                    ofp.EstTimeEnrouteMin = ParseInt(enroute) / 60;
                if (t.TryGetProperty("est_block", out var block))
                    ofp.EstBlockTimeMin = ParseInt(block) / 60;
                if (t.TryGetProperty("taxi_out", out var taxiOut))
                    ofp.TaxiOutMin = ParseInt(taxiOut) / 60;
                if (t.TryGetProperty("taxi_in", out var taxiIn))
                    ofp.TaxiInMin = ParseInt(taxiIn) / 60;
            }

            // ATC
            if (root.TryGetProperty("atc", out var atc))
            {
                // ATC fields are copied verbatim. A value that is not a JSON string, such as a
                // number, becomes an empty string through SafeStr.
                if (atc.TryGetProperty("section18", out var s18))
                    ofp.Item18 = SafeStr(s18);
                if (atc.TryGetProperty("callsign", out var cs))
                    ofp.AtcCallsign = SafeStr(cs);
                if (atc.TryGetProperty("initial_spd", out var spd))
                    ofp.AtcInitialSpd = SafeStr(spd);
                if (atc.TryGetProperty("initial_alt", out var ialt))
                    ofp.AtcInitialAlt = SafeStr(ialt);
                if (atc.TryGetProperty("route", out var atcRoute))
                    ofp.AtcRoute = SafeStr(atcRoute);
                if (atc.TryGetProperty("flightplan_text", out var fpt))
                    ofp.AtcFlightPlan = SafeStr(fpt);
            }

            // Params — record the SimBrief weight-system units so the kg→lb
            // conversion below only applies to kg-system flights.
            if (root.TryGetProperty("params", out var prm) &&
                prm.TryGetProperty("units", out var unitsEl))
            {
                var raw = SafeStr(unitsEl);
                if (string.IsNullOrEmpty(raw)) raw = "lbs";
                // Units text containing "kg" in any case, such as "KGS" or "kg", selects "kgs".
                // Anything else, including an empty value, selects "lbs". Without a params.units
                // key, WeightsUnit keeps its "lbs" default.
                ofp.WeightsUnit = raw.Contains("kg", StringComparison.OrdinalIgnoreCase) ? "kgs" : "lbs";
            }
            // This runs only after every weight and fuel value has been read, so each is
            // multiplied exactly once by the kilograms-to-pounds factor: 1000 kg becomes 2204.62
            // lb. Distance, altitudes, speeds, times and counts are left as they are.
            if (ofp.WeightsUnit == "kgs")
            {
                ofp.OewLbs *= 2.20462;
                ofp.ZfwLbs *= 2.20462;
                ofp.TowLbs *= 2.20462;
                ofp.LdwLbs *= 2.20462;
                ofp.PayloadLbs *= 2.20462;
                ofp.CargoLbs *= 2.20462;
                ofp.FuelRampLbs *= 2.20462;
                ofp.FuelTakeoffLbs *= 2.20462;
                ofp.FuelLandingLbs *= 2.20462;
                ofp.FuelContingencyLbs *= 2.20462;
                ofp.FuelAlternateLbs *= 2.20462;
                ofp.FuelReserveLbs *= 2.20462;
                ofp.FuelTaxiLbs *= 2.20462;
                ofp.AvgFuelFlowLbs *= 2.20462;
            }

            // Navlog / waypoints for map
            if (root.TryGetProperty("navlog", out var navlog))
            {
                // Only an array under navlog.fix is read. Any other shape, such as a single
                // object, leaves Waypoints empty.
                if (navlog.TryGetProperty("fix", out var fixes))
                {
                    if (fixes.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var fix in fixes.EnumerateArray())
                        {
                            // Lat/lon may come as strings with comma decimal
                            // separators ("41,801944"); ParseNullableDouble
                            // normalises commas to dots.
                            string? ident = fix.TryGetProperty("ident", out var identEl) ? SafeStr(identEl) : null;
                            // Unlike the airport blocks, fixes are read only from the pos_lat and
                            // pos_long keys, with no alternative spellings.
                            double? lat = fix.TryGetProperty("pos_lat", out var latEl) ? ParseNullableDouble(latEl) : null;
                            double? lon = fix.TryGetProperty("pos_long", out var lonEl) ? ParseNullableDouble(lonEl) : null;
                            // A fix lacking an ident or either coordinate is skipped rather than
                            // added with defaults. Kept fixes stay in navlog order.
                            if (!string.IsNullOrEmpty(ident) && lat.HasValue && lon.HasValue)
                                ofp.Waypoints.Add(new PlannedWaypoint { Ident = ident, Lat = lat.Value, Lon = lon.Value });
                        }
                    }
                }
            }

            return ofp;
        }
        catch (Exception ex)
        {
            // Any exception from the request, JSON parsing or mapping is logged and turned into
            // null, so callers never receive a partly filled OFP.
            Serilog.Log.Error(ex, "SimBrief fetch error");
            return null;
        }
    }

    /// <summary>
    /// Returns the text only for JSON strings. Numbers, booleans, null and objects all become "",
    /// never null.
    /// </summary>
    private static string SafeStr(System.Text.Json.JsonElement el) =>
        el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : "";

    /// <summary>
    /// JSON numbers are read with GetInt32, and strings go through int.TryParse with the current
    /// culture. So "35000" gives 35000, while "FL350", "12.5" or a null or boolean value gives 0.
    /// </summary>
    private static int ParseInt(System.Text.Json.JsonElement el) =>
        el.ValueKind == JsonValueKind.Number ? el.GetInt32() : int.TryParse(SafeStr(el), out var v) ? v : 0;

    /// <summary>
    /// Numbers are read directly. Strings are parsed with invariant culture, allowing exponents and
    /// thousands separators, and anything unparseable gives 0.
    /// </summary>
    private static double ParseDouble(System.Text.Json.JsonElement el) =>
        el.ValueKind == JsonValueKind.Number ? el.GetDouble()
            : double.TryParse(SafeStr(el),
                System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Parses a SimBrief coordinate value (string OR number) into a nullable
    /// double. Lat/lon may arrive as strings or numbers, and strings may use
    /// comma decimal separators (e.g. "45,22391"). Normalise to
    /// invariant-culture double.
    /// </summary>
    private static double? ParseNullableDouble(System.Text.Json.JsonElement el)
    {
        // Unlike ParseDouble, this returns null rather than 0 for JSON null, empty or unparseable
        // values, so a genuine 0 coordinate stays distinct from missing data.
        if (el.ValueKind == JsonValueKind.Null || el.ValueKind == JsonValueKind.Undefined)
            return null;
        if (el.ValueKind == JsonValueKind.Number)
            return el.GetDouble();
        // Booleans, objects and arrays also reach this point, become an empty string through
        // SafeStr and return null.
        var s = SafeStr(el).Trim();
        if (string.IsNullOrEmpty(s)) return null;
        // This first attempt leaves out AllowThousands, so "45,22391" fails here instead of being
        // read as 4522391, and moves on to the comma replacement.
        if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d))
            return d;
        // Swapping commas for dots turns "45,22391" into 45.22391.
        if (double.TryParse(s.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d2))
            return d2;
        // Strip cardinal suffix (N/S/E/W) if present and retry
        var stripped = s.Replace("N", "", StringComparison.OrdinalIgnoreCase)
                        .Replace("S", "", StringComparison.OrdinalIgnoreCase)
                        .Replace("E", "", StringComparison.OrdinalIgnoreCase)
                        .Replace("W", "", StringComparison.OrdinalIgnoreCase)
                        .Replace("+", "")
                        .Trim();
        // The sign comes from the original text: an uppercase S or W, or a leading minus, makes
        // the result negative. So "33.9S" gives -33.9 and "151.2E" gives 151.2.
        var isNegative = s.IndexOf('S') >= 0 || s.IndexOf('W') >= 0
                   || s.StartsWith("-", StringComparison.Ordinal);
        // Math.Abs removes any sign left in the stripped text, so only the rule above decides the
        // sign.
        if (double.TryParse(stripped.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d3))
            return isNegative ? -Math.Abs(d3) : Math.Abs(d3);
        // Reached when all three parse attempts fail.
        return null;
    }
}

/// <summary>
/// Holds the values filled in by SimBriefService.FetchLatestAsync. Strings default to empty,
/// numbers to 0 and coordinates to null, so any field the feed lacks keeps its default.
/// </summary>
public class SimBriefOfp
{
    public string FlightNumber { get; set; } = "";
    public string DepartureIcao { get; set; } = "";
    public string DepartureName { get; set; } = "";
    public int DepartureElevFt { get; set; }
    public string ArrivalIcao { get; set; } = "";
    public string ArrivalName { get; set; } = "";
    public int ArrivalElevFt { get; set; }
    public double? DepartureLat { get; set; }
    public double? DepartureLon { get; set; }
    public double? ArrivalLat { get; set; }
    public double? ArrivalLon { get; set; }
    public double DistanceNm { get; set; }
    public int CruiseAltitudeFt { get; set; }
    public double CruiseMach { get; set; }
    public int CruiseTasKts { get; set; }
    public int CostIndex { get; set; }
    public string AlternateIcao { get; set; } = "";
    public string AlternateName { get; set; } = "";
    public string DepartureRunway { get; set; } = "";
    public string ArrivalRunway { get; set; } = "";
    public int Passengers { get; set; }
    /// <summary>
    /// Weight and fuel properties hold pounds once the conversion in FetchLatestAsync has run, even
    /// when WeightsUnit is "kgs"; in that case WeightsUnit only records the original unit.
    /// </summary>
    public double CargoLbs { get; set; }
    public double PayloadLbs { get; set; }
    public double OewLbs { get; set; }
    public double ZfwLbs { get; set; }
    public double TowLbs { get; set; }
    public double LdwLbs { get; set; }
    public double FuelRampLbs { get; set; }
    public double FuelTakeoffLbs { get; set; }
    public double FuelLandingLbs { get; set; }
    public double FuelContingencyLbs { get; set; }
    public double FuelAlternateLbs { get; set; }
    public double FuelReserveLbs { get; set; }
    public double FuelTaxiLbs { get; set; }
    public double AvgFuelFlowLbs { get; set; }
    /// <summary>
    /// Whole minutes, truncated by integer division.
    /// </summary>
    public int EstTimeEnrouteMin { get; set; }
    public int EstBlockTimeMin { get; set; }
    public int TaxiOutMin { get; set; }
    public int TaxiInMin { get; set; }
    public int AvgWindComp { get; set; }
    public int AvgWindDir { get; set; }
    public int AvgWindSpd { get; set; }
    public string RouteText { get; set; } = "";
    public string AircraftIcao { get; set; } = "";
    public string AircraftName { get; set; } = "";
    public string AircraftReg { get; set; } = "";
    /// <summary>
    /// Fixes in navlog order, each with an ident and both coordinates. Empty when the feed has no
    /// navlog array.
    /// </summary>
    public List<PlannedWaypoint> Waypoints { get; set; } = new();
    public string Item18 { get; set; } = "";
    public string FlightRules { get; set; } = "IFR";
    public string AtcCallsign { get; set; } = "";
    public string AtcInitialSpd { get; set; } = "";
    public string AtcInitialAlt { get; set; } = "";
    public string AtcRoute { get; set; } = "";
    public string AtcFlightPlan { get; set; } = "";
    /// <summary>
    /// SimBrief's weight unit ("lbs" or "kgs"). Parsed from
    /// <c>params.units</c>; defaults to lbs.
    /// </summary>
    public string WeightsUnit { get; set; } = "lbs";
    /// <summary>
    /// Identifies which provider feed produced this OFP (currently only
    /// "simbrief").
    /// </summary>
    public string FlightPlanSource { get; set; } = "";
}
