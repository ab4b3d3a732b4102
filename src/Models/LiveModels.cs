/*
 * Request and response shapes for live flight tracking: a start request opens a tracked flight and
 * returns its ids, update requests then report position, speeds, phase and fuel, and the map reads
 * other pilots as LiveMapPilot entries. The identity fields that the start request requires are
 * nullable in the update request, so any of them can be left out of a given update.
 */
namespace aldeZa.Models;

public class LiveStartRequest
{
    /// <summary>
    /// FlightId and BookingId are both optional; a free flight can start with neither.
    /// </summary>
    public string? FlightId { get; set; }
    public int? BookingId { get; set; }
    public string Callsign { get; set; } = "";
    public string AircraftIcao { get; set; } = "";
    public string AircraftReg { get; set; } = "";
    public string AircraftTitle { get; set; } = "";
    public string DepartureIcao { get; set; } = "";
    public string ArrivalIcao { get; set; } = "";
    public double Lat { get; set; }
    public double Lon { get; set; }
    public int Alt { get; set; }
    /// <summary>
    /// Defaults to "freeflight" when the caller does not set a type.
    /// </summary>
    public string FlightType { get; set; } = "freeflight";
}

public class LiveUpdateRequest
{
    public double Lat { get; set; }
    public double Lon { get; set; }
    public int Alt { get; set; }
    public int IndicatedAlt { get; set; }
    public double Hdg { get; set; }
    public int Gs { get; set; }
    public int Ias { get; set; }
    public int Vs { get; set; }
    public double? FuelRemainingLbs { get; set; }
    public double? DistanceRemainingNm { get; set; }
    public string? Eta { get; set; }
    public string Phase { get; set; } = "";
    public string? AircraftIcao { get; set; }
    public string? AircraftReg { get; set; }
    public string? AircraftTitle { get; set; }
    public string? DepartureIcao { get; set; }
    public string? ArrivalIcao { get; set; }
    public string? Callsign { get; set; }
    public string? FlightType { get; set; }
}

public class LiveFlightResponse
{
    public int Id { get; set; }
    public string FlightId { get; set; } = "";
    public int PilotId { get; set; }
}

public class LiveUpdateResponse
{
    public bool Updated { get; set; }
}

public class LiveMapPilot
{
    public int PilotId { get; set; }
    public string PilotCode { get; set; } = "";
    public string PilotName { get; set; } = "";
    public string Callsign { get; set; } = "";
    public string DepartureIcao { get; set; } = "";
    public string ArrivalIcao { get; set; } = "";
    public double CurrentLat { get; set; }
    public double CurrentLon { get; set; }
    /// <summary>
    /// Altitude, heading and ground speed are nullable while latitude and longitude are not, so a
    /// pilot can be placed on the map without them.
    /// </summary>
    public int? CurrentAltFt { get; set; }
    public double? CurrentHdg { get; set; }
    public int? CurrentGsKts { get; set; }
    public string CurrentPhase { get; set; } = "";
    public string LastUpdate { get; set; } = "";
}

public class AirportCoordinatesResponse
{
    public string Icao { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    /// <summary>
    /// Nullable, so an airport without a known elevation still yields coordinates.
    /// </summary>
    public int? ElevationFt { get; set; }
}
