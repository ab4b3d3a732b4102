/*
 * Reads a flight plan file and fills a SimBriefOfp with airports, flight rules, cruise altitude, a
 * space-separated route string, positioned waypoints and a great-circle distance. Import picks a
 * parser by file extension. The Little Navmap parser reads nested Ident and Pos elements with
 * decimal coordinates, while the MSFS parser reads flat elements and ATCWaypoint nodes whose
 * positions are degree-minute-second strings. Each parser builds the route text first and then
 * walks the waypoints again to sum Haversine leg distances. Any exception is logged and turned
 * into a null result.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;
using aldeZa.Models;

namespace aldeZa.Services;

/// <summary>
/// Imports a flight plan from an external file (LNMPLN or PLN) and maps it to a SimBriefOfp.
/// </summary>
public static class FlightPlanImportService
{
    /// <summary>
    /// Returns null for a blank or missing path, an unknown extension, a missing root element or
    /// any parse exception. The extension test ignores case, so "Plan.PLN" goes to ParsePln.
    /// </summary>
    public static SimBriefOfp? Import(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return null;

        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        try
        {
            return ext switch
            {
                ".lnmpln" => ParseLnmpln(filePath),
                ".pln" => ParsePln(filePath),
                _ => null
            };
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to import flight plan from {File}", filePath);
            return null;
        }
    }

    // ── Little Navmap LNMPLN (XML) ───────────────────────────────

    private static SimBriefOfp? ParseLnmpln(string filePath)
    {
        // With DTD processing prohibited, a document carrying a DTD throws, and Import returns
        // null.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var reader = XmlReader.Create(filePath, settings);
        var doc = XDocument.Load(reader);
        var root = doc.Root?.Element("Flightplan");
        if (root == null) return null;

        var ofp = new SimBriefOfp { FlightPlanSource = "lnmpln" };

        // Header
        var header = root.Element("Header");
        if (header != null)
        {
            var fpType = header.Element("FlightplanType")?.Value ?? "";
            // Any type other than IFR or VFR, including an absent one, defaults to IFR.
            ofp.FlightRules = fpType.Equals("IFR", StringComparison.OrdinalIgnoreCase) ? "IFR"
                : fpType.Equals("VFR", StringComparison.OrdinalIgnoreCase) ? "VFR" : "IFR";

            if (int.TryParse(header.Element("CruisingAlt")?.Value, out var alt) && alt > 0)
                ofp.CruiseAltitudeFt = alt;
            // CruisingAltF is used only when CruisingAlt was absent, unparsable or not positive,
            // so a valid CruisingAlt wins.
            if (int.TryParse(header.Element("CruisingAltF")?.Value, out var altF) && altF > 0 && ofp.CruiseAltitudeFt == 0)
                ofp.CruiseAltitudeFt = altF;
        }

        // Departure
        var dep = root.Element("Departure");
        if (dep != null)
        {
            // Idents are upper-cased so the later checks that drop the airports from the route
            // text match whatever casing the file uses.
            ofp.DepartureIcao = dep.Element("ICAO")?.Element("Ident")?.Value?.ToUpperInvariant() ?? "";
            ofp.DepartureName = dep.Element("Name")?.Value ?? "";
            ofp.DepartureRunway = dep.Element("Runway")?.Element("Name")?.Value ?? "";
        }

        // Destination
        var dest = root.Element("Destination");
        if (dest != null)
        {
            ofp.ArrivalIcao = dest.Element("ICAO")?.Element("Ident")?.Value?.ToUpperInvariant() ?? "";
            ofp.ArrivalName = dest.Element("Name")?.Value ?? "";
            ofp.ArrivalRunway = dest.Element("Runway")?.Element("Name")?.Value ?? "";
        }

        // Alternate
        var alternates = root.Element("Alternates");
        // Only the first listed alternate is kept.
        var firstAlt = alternates?.Elements("Alternate").FirstOrDefault();
        if (firstAlt != null)
        {
            ofp.AlternateIcao = firstAlt.Element("ICAO")?.Element("Ident")?.Value?.ToUpperInvariant() ?? "";
            ofp.AlternateName = firstAlt.Element("Name")?.Value ?? "";
        }

        // Waypoints
        var waypoints = root.Element("Waypoints")?.Elements("Waypoint");
        if (waypoints != null)
        {
            // Build route text with airways between waypoints
            var routeParts = new List<string>();
            string? prevAirway = null;
            var waypointsList = root.Element("Waypoints")?.Elements("Waypoint").ToList() ?? new List<XElement>();
            for (int i = 0; i < waypointsList.Count; i++)
            {
                var ident = waypointsList[i].Element("ICAO")?.Element("Ident")?.Value?.ToUpperInvariant() ?? "";
                if (string.IsNullOrEmpty(ident)) continue;
                // Airport idents are skipped before their airway is read, so they never change
                // prevAirway.
                if (ident == ofp.DepartureIcao || ident == ofp.ArrivalIcao) continue;

                var airway = waypointsList[i].Element("Airway")?.Value;
                // An airway name goes in only when it differs from the previous waypoint's airway
                // and the route already has an entry. Example: A (no airway), B on UL9, C on UL9,
                // D on UN1 gives "A UL9 B C UN1 D".
                if (!string.IsNullOrEmpty(airway) && routeParts.Count > 0 && prevAirway != airway)
                    routeParts.Add(airway);
                // Updated even to null, so leaving an airway for a direct leg and rejoining it
                // later repeats the airway name.
                prevAirway = airway;

                routeParts.Add(ident);
            }

            ofp.RouteText = string.Join(" ", routeParts);
        }

        // Calculate distance from waypoint coordinates
        CalculateDistanceFromWaypoints(root.Element("Waypoints")?.Elements("Waypoint"), ofp);

        Serilog.Log.Information("Imported LNMPLN: {Dep}→{Arr}, rules={Rules}, alt={Alt}",
            ofp.DepartureIcao, ofp.ArrivalIcao, ofp.FlightRules, ofp.CruiseAltitudeFt);
        return ofp;
    }

    // ── MSFS .PLN (XML) ──────────────────────────────────────────

    private static SimBriefOfp? ParsePln(string filePath)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var reader = XmlReader.Create(filePath, settings);
        var doc = XDocument.Load(reader);
        var root = doc.Root?.Element("FlightPlan.FlightPlan");
        if (root == null) return null;

        var ofp = new SimBriefOfp { FlightPlanSource = "pln" };

        var fpType = root.Element("FPType")?.Value ?? "";
        ofp.FlightRules = fpType.Equals("IFR", StringComparison.OrdinalIgnoreCase) ? "IFR"
            : fpType.Equals("VFR", StringComparison.OrdinalIgnoreCase) ? "VFR" : "IFR";

        // A missing or non-positive CruisingAlt leaves the altitude unchanged, and this format has
        // no second altitude field to fall back on.
        if (int.TryParse(root.Element("CruisingAlt")?.Value, out var alt) && alt > 0)
            ofp.CruiseAltitudeFt = alt;

        ofp.DepartureIcao = root.Element("DepartureID")?.Value?.ToUpperInvariant() ?? "";
        ofp.DepartureName = root.Element("DepartureName")?.Value ?? "";
        ofp.DepartureRunway = root.Element("DepartureRunway")?.Value ?? "";

        ofp.ArrivalIcao = root.Element("DestinationID")?.Value?.ToUpperInvariant() ?? "";
        ofp.ArrivalName = root.Element("DestinationName")?.Value ?? "";
        ofp.ArrivalRunway = root.Element("DestinationRunway")?.Value ?? "";

        ofp.AlternateIcao = root.Element("AlternateID")?.Value?.ToUpperInvariant() ?? "";
        ofp.AlternateName = root.Element("AlternateName")?.Value ?? "";

        // ATC Waypoints
        var waypoints = root.Elements("ATCWaypoint").ToList();
        // An empty ATCWaypoint list leaves the route text unset.
        if (waypoints.Count > 0)
        {
            var routeParts = new List<string>();
            string? prevAirway = null;

            foreach (var wp in waypoints)
            {
                var ident = wp.Attribute("id")?.Value?.ToUpperInvariant() ?? "";
                if (string.IsNullOrEmpty(ident)) continue;
                if (ident == ofp.DepartureIcao || ident == ofp.ArrivalIcao) continue;

                var airway = wp.Element("ATCAirway")?.Value;
                // Here an airway can open the route, since the route need not already hold an
                // entry. Consecutive waypoints on one airway emit its name once: X and Y both on
                // UL9 give "UL9 X Y".
                if (!string.IsNullOrEmpty(airway) && airway != prevAirway)
                {
                    routeParts.Add(airway);
                    prevAirway = airway;
                }
                else if (string.IsNullOrEmpty(airway))
                {
                    prevAirway = null;
                }

                routeParts.Add(ident);
            }

            ofp.RouteText = string.Join(" ", routeParts);
        }

        CalculateDistanceFromAtcWaypoints(waypoints, ofp);

        Serilog.Log.Information("Imported PLN: {Dep}→{Arr}, rules={Rules}, alt={Alt}",
            ofp.DepartureIcao, ofp.ArrivalIcao, ofp.FlightRules, ofp.CruiseAltitudeFt);
        return ofp;
    }

    // ── Distance & Coordinate Calculation ────────────────────────

    private static void CalculateDistanceFromWaypoints(IEnumerable<XElement>? waypoints, SimBriefOfp ofp)
    {
        // Every waypoint with a parsable Lat and Lon counts toward distance and endpoints,
        // including the airports that the route text omits. Only waypoints with an ident are added
        // to ofp.Waypoints.
        if (waypoints == null) return;

        double totalDist = 0;
        double? prevLat = null, prevLon = null;
        double? firstLat = null, firstLon = null;
        double? lastLat = null, lastLon = null;

        foreach (var wp in waypoints)
        {
            var pos = wp.Element("Pos");
            if (pos == null) continue;

            // Invariant culture reads dot decimals the same on any machine. A waypoint missing
            // either value is skipped, and the next leg is measured from the last good position.
            if (!double.TryParse(pos.Attribute("Lat")?.Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var lat)) continue;
            if (!double.TryParse(pos.Attribute("Lon")?.Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var lon)) continue;

            var ident = wp.Element("ICAO")?.Element("Ident")?.Value?.ToUpperInvariant() ?? "";
            if (!string.IsNullOrEmpty(ident))
                ofp.Waypoints.Add(new PlannedWaypoint { Ident = ident, Lat = lat, Lon = lon });

            // The first and last positioned waypoints become the departure and arrival
            // coordinates.
            if (firstLat == null) { firstLat = lat; firstLon = lon; }
            lastLat = lat; lastLon = lon;

            if (prevLat != null && prevLon != null)
                totalDist += HaversineNm(prevLat.Value, prevLon.Value, lat, lon);

            prevLat = lat; prevLon = lon;
        }

        if (firstLat.HasValue && firstLon.HasValue) { ofp.DepartureLat = firstLat; ofp.DepartureLon = firstLon; }
        if (lastLat.HasValue && lastLon.HasValue) { ofp.ArrivalLat = lastLat; ofp.ArrivalLon = lastLon; }
        // With fewer than two positioned waypoints the sum is zero, and DistanceNm is left as it
        // was.
        if (totalDist > 0) ofp.DistanceNm = totalDist;
    }

    /// <summary>
    /// Accumulates like the LNMPLN version, but positions come from WorldPosition strings and
    /// idents from the id attribute.
    /// </summary>
    private static void CalculateDistanceFromAtcWaypoints(List<XElement> waypoints, SimBriefOfp ofp)
    {
        double totalDist = 0;
        double? prevLat = null, prevLon = null;
        double? firstLat = null, firstLon = null;
        double? lastLat = null, lastLon = null;

        foreach (var wp in waypoints)
        {
            var worldPos = wp.Element("WorldPosition")?.Value;
            if (string.IsNullOrEmpty(worldPos)) continue;

            // MSFS format: "N 51° 28' 19.20\",W 000° 27' 42.00\",+0002000.00"
            var (lat, lon) = ParseWorldPosition(worldPos);
            // A parse failure arrives as a NaN latitude, and the waypoint is skipped.
            if (double.IsNaN(lat)) continue;

            var ident = wp.Attribute("id")?.Value?.ToUpperInvariant() ?? "";
            if (!string.IsNullOrEmpty(ident))
                ofp.Waypoints.Add(new PlannedWaypoint { Ident = ident, Lat = lat, Lon = lon });

            if (firstLat == null) { firstLat = lat; firstLon = lon; }
            lastLat = lat; lastLon = lon;

            if (prevLat != null && prevLon != null)
                totalDist += HaversineNm(prevLat.Value, prevLon.Value, lat, lon);

            prevLat = lat; prevLon = lon;
        }

        if (firstLat.HasValue && firstLon.HasValue) { ofp.DepartureLat = firstLat; ofp.DepartureLon = firstLon; }
        if (lastLat.HasValue && lastLon.HasValue) { ofp.ArrivalLat = lastLat; ofp.ArrivalLon = lastLon; }
        if (totalDist > 0) ofp.DistanceNm = totalDist;
    }

    /// <summary>
    /// Converts only the first two comma fields and ignores the third, which is altitude. Any
    /// exception from ParseDms becomes NaN for both values.
    /// </summary>
    private static (double lat, double lon) ParseWorldPosition(string worldPos)
    {
        // Format: "N 51° 28' 19.20\",W 000° 27' 42.00\",+0002000.00"
        try
        {
            var parts = worldPos.Split(',');
            if (parts.Length < 2) return (double.NaN, double.NaN);

            var lat = ParseDms(parts[0].Trim());
            var lon = ParseDms(parts[1].Trim());
            return (lat, lon);
        }
        catch
        {
            return (double.NaN, double.NaN);
        }
    }

    private static double ParseDms(string dms)
    {
        // Parse "N 51° 28' 19.20\"" or "W 000° 27' 42.00\""
        bool negative = dms.StartsWith("S", StringComparison.OrdinalIgnoreCase)
                     || dms.StartsWith("W", StringComparison.OrdinalIgnoreCase);
        // The hemisphere letter sets the sign and is then stripped. Example: W 000° 27' 42.00"
        // gives 0 + 27/60 + 42/3600 = 0.461667, returned as -0.461667.
        dms = dms.TrimStart('N', 'S', 'E', 'W', 'n', 's', 'e', 'w');

        var degIdx = dms.IndexOf('°');
        var minIdx = dms.IndexOf('\'');
        var secIdx = dms.IndexOf('"');

        // Without a degree sign the result is NaN, and a missing minute mark gives zero minutes.
        if (degIdx < 0) return double.NaN;

        double deg = double.Parse(dms[..degIdx], System.Globalization.CultureInfo.InvariantCulture);
        double min = minIdx > degIdx ? double.Parse(dms[(degIdx + 1)..minIdx].Trim(), System.Globalization.CultureInfo.InvariantCulture) : 0;
        double sec = secIdx > minIdx ? double.Parse(dms[(minIdx + 1)..secIdx].Trim(), System.Globalization.CultureInfo.InvariantCulture) : 0;

        double result = deg + min / 60.0 + sec / 3600.0;
        return negative ? -result : result;
    }

    internal static double HaversineNm(double lat1, double lon1, double lat2, double lon2)
    {
        // A radius in nautical miles gives the result in nautical miles. Example: one degree of
        // latitude gives a ≈ 7.615e-5 and a central angle of 0.017453 rad, about 60.04 NM.
        const double R = 3440.065; // Earth radius in NM
        var dLat = (lat2 - lat1) * Math.PI / 180.0;
        var dLon = (lon2 - lon1) * Math.PI / 180.0;
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0) *
                Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return R * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }
}
