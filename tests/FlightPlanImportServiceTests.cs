/*
 * Checks that FlightPlanImportService.Import reads two XML flight plan formats, chosen by file
 * extension, into one result. The result holds uppercased airport idents, the waypoint list with
 * decimal coordinates, the summed route distance and the arrival latitude. Each test instance gets
 * its own temporary folder, which Write fills and Dispose removes with everything in it.
 */
using Xunit;
using aldeZa.Services;

namespace aldeZa.Tests;

public sealed class FlightPlanImportServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh folder whose name is
    /// the prefix plus a random suffix.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("aldeZa-plan-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    // Three points one degree of latitude apart along 12° W: about 2 × 60.04 NM.
    private const string Pln = """
        <?xml version="1.0" encoding="UTF-8"?>
        <SimBase.Document Type="AceXML" version="1,0">
          <FlightPlan.FlightPlan>
            <FPType>IFR</FPType>
            <DepartureID>lirf</DepartureID>
            <DestinationID>LIML</DestinationID>
            <ATCWaypoint id="LIRF"><WorldPosition>N 41° 0' 0.00",W 12° 0' 0.00",+000010.00</WorldPosition></ATCWaypoint>
            <ATCWaypoint id="ELBAX"><ATCAirway>UL9</ATCAirway><WorldPosition>N 42° 0' 0.00",W 12° 0' 0.00",+035000.00</WorldPosition></ATCWaypoint>
            <ATCWaypoint id="LIML"><WorldPosition>N 43° 0' 0.00",W 12° 0' 0.00",+000300.00</WorldPosition></ATCWaypoint>
          </FlightPlan.FlightPlan>
        </SimBase.Document>
        """;

    private const string Lnmpln = """
        <?xml version="1.0" encoding="UTF-8"?>
        <LittleNavmap>
          <Flightplan>
            <Header><FlightplanType>IFR</FlightplanType><CruisingAlt>35000</CruisingAlt></Header>
            <Departure><ICAO><Ident>LIRF</Ident></ICAO></Departure>
            <Destination><ICAO><Ident>liml</Ident></ICAO></Destination>
            <Waypoints>
              <Waypoint><ICAO><Ident>LIRF</Ident></ICAO><Pos Lon="-12.0" Lat="41.0"/></Waypoint>
              <Waypoint><ICAO><Ident>ELBAX</Ident></ICAO><Airway>UL9</Airway><Pos Lon="-12.0" Lat="42.0"/></Waypoint>
              <Waypoint><ICAO><Ident>LIML</Ident></ICAO><Pos Lon="-12.0" Lat="43.0"/></Waypoint>
            </Waypoints>
          </Flightplan>
        </LittleNavmap>
        """;

    /// <summary>
    /// Both formats must give the same result. The .pln plan writes the departure in lower case and
    /// the other format writes the arrival in lower case, so uppercasing is checked on each
    /// airport. The upper-case extension shows that the extension is matched regardless of case.
    /// </summary>
    [Theory]
    [InlineData("route.pln", Pln)]
    [InlineData("route.LNMPLN", Lnmpln)]
    public void PlanFileGivesAirportsWaypointsAndDistance(string name, string text)
    {
        var ofp = FlightPlanImportService.Import(Write(name, text));
        Assert.NotNull(ofp);
        Assert.Equal("LIRF", ofp.DepartureIcao);
        Assert.Equal("LIML", ofp.ArrivalIcao);
        Assert.Equal(["LIRF", "ELBAX", "LIML"], ofp.Waypoints.Select(w => w.Ident));
        // The degrees-minutes-seconds text of the .pln and the decimal attributes of the other
        // format must both come out as 42 and -12, with west negative.
        Assert.Equal(42.0, ofp.Waypoints[1].Lat, 6);
        Assert.Equal(-12.0, ofp.Waypoints[1].Lon, 6);
        // With one decimal place, both sides are rounded before comparing. 120.08 becomes 120.1,
        // so the summed legs must fall between 120.05 and 120.15 NM.
        Assert.Equal(120.08, ofp.DistanceNm, 1);
        Assert.Equal(43.0, ofp.ArrivalLat!.Value, 6);
    }

    [Fact]
    public void UnknownExtensionOrMissingFileGivesNull()
    {
        // Valid content under an unhandled extension gives null, so the extension alone chooses
        // the parser. A path that doesn't exist also gives null rather than throwing.
        Assert.Null(FlightPlanImportService.Import(Write("route.fms", Pln)));
        Assert.Null(FlightPlanImportService.Import(Path.Combine(_dir, "missing.pln")));
    }
}
