/*
 * Data sent to and received from the server when a flight report is filed: PirepSubmission gathers
 * planned and measured values for one flight, with nested track points, planned waypoints, timed
 * events and a score, and PirepResponse carries back the stored report with its score breakdown.
 * PirepEventEntry is the only class that computes anything, turning its raw timestamp and type
 * into display text.
 */
namespace aldeZa.Models;

using System.Text.Json.Serialization;

public class PirepSubmission
{
    public int? BookingId { get; set; }
    public int? RouteId { get; set; }
    public string AircraftIcao { get; set; } = "";
    public string AircraftReg { get; set; } = "";
    public string AircraftTitle { get; set; } = "";
    public string? SimAircraftIcao { get; set; }
    public string? SimAircraftTitle { get; set; }
    public string DepartureIcao { get; set; } = "";
    public string ArrivalIcao { get; set; } = "";
    public string? AlternateIcao { get; set; }
    public string? FlightRules { get; set; }
    public double PlannedDistanceNm { get; set; }
    public double ActualDistanceNm { get; set; }
    public int BlockTimeMinutes { get; set; }
    public int FlightTimeMinutes { get; set; }
    public double FuelStartLbs { get; set; }
    public double FuelEndLbs { get; set; }
    public double FuelUsedLbs { get; set; }
    public int Pax { get; set; }
    public double CargoLbs { get; set; }
    public double ZfwLbs { get; set; }
    public double TowLbs { get; set; }
    public double LandingRateFpm { get; set; }
    public double LandingPitch { get; set; }
    public double LandingBank { get; set; }
    public double LandingGForce { get; set; }
    public double LandingIas { get; set; }
    /// <summary>
    /// Keeps every recorded touchdown rate, beside the single LandingRateFpm; null when none were
    /// gathered.
    /// </summary>
    public List<double>? AllLandingRates { get; set; }
    public int MaxAltitudeFt { get; set; }
    public int MaxIasKts { get; set; }
    public int MaxGsKts { get; set; }
    public int MaxVsFpm { get; set; }
    public int MinVsFpm { get; set; }
    public double MaxGForce { get; set; }
    public bool SimRateUsed { get; set; }
    public int PauseCount { get; set; }
    public int PauseTotalSeconds { get; set; }
    public string? Remarks { get; set; }
    public string FlightPlanSource { get; set; } = "";
    public int? PlannedCruiseAltFt { get; set; }
    public int? CruiseSpeedKts { get; set; }
    public string? RouteText { get; set; }
    public string Simulator { get; set; } = "";
    /// <summary>
    /// ConnectionType, AcarsVersion and Network keep these defaults unless the caller sets them, so
    /// a report built without them still sends "simconnect", "1.0" and "OFFLINE".
    /// </summary>
    public string ConnectionType { get; set; } = "simconnect";
    public string AcarsVersion { get; set; } = "1.0";
    public string Network { get; set; } = "OFFLINE";
    public double? PlannedFuelLbs { get; set; }
    public int? PlannedBlockTimeMin { get; set; }
    public double? PlannedTowLbs { get; set; }
    public double? PlannedZfwLbs { get; set; }
    public int? CostIndex { get; set; }
    public string? AtcFpl { get; set; }
    public int? TakeoffWindDir { get; set; }
    public int? TakeoffWindSpeedKts { get; set; }
    public int? LandingWindDir { get; set; }
    public int? LandingWindSpeedKts { get; set; }
    public string? DepMetar { get; set; }
    public string? ArrMetar { get; set; }
    public List<PlannedWaypoint>? PlannedWaypoints { get; set; }
    public PirepScore? Score { get; set; }
    public List<PirepTrackPoint>? TrackLog { get; set; }
    public List<PirepEventEntry>? Events { get; set; }
    public string? IdempotencyKey { get; set; }
}

public class PirepEventEntry
{
    public string Type { get; set; } = "";
    public string Timestamp { get; set; } = "";
    public string? Phase { get; set; }
    /// <summary>
    /// Values are typed as object; System.Text.Json fills them as JsonElement, so readers must
    /// unwrap them rather than cast to number or string.
    /// </summary>
    public Dictionary<string, object>? Data { get; set; }

    public string DisplayTime
    {
        get
        {
            // A timestamp that DateTime.TryParse cannot read, including an empty one, is shown
            // unchanged; one with a Z or an offset is converted to local time before formatting.
            if (!DateTime.TryParse(Timestamp, out var dt)) return Timestamp;
            // Only the time of day is kept, so events on different days can show the same text.
            return dt.ToString("HH:mm:ss");
        }
    }

    /// <summary>
    /// Only underscores change and case is kept: "gear_down" becomes "gear down".
    /// </summary>
    public string DisplayType => Type.Replace("_", " ");
}


public class PlannedWaypoint
{
    public string Ident { get; set; } = "";
    public double Lat { get; set; }
    public double Lon { get; set; }
}

public class PirepScore
{
    public double Total { get; set; }
    public double Landing { get; set; }
    public double Compliance { get; set; }
    public double Efficiency { get; set; }
    public double Safety { get; set; }
}

public class PirepTrackPoint
{
    public double Lat { get; set; }
    public double Lon { get; set; }
    public int Alt { get; set; }
    public int IndicatedAlt { get; set; }
    public int PressureAlt { get; set; }
    public double Hdg { get; set; }
    public int Ias { get; set; }
    public int Gs { get; set; }
    public int Vs { get; set; }
    public double FuelLbs { get; set; }
    public bool ApActive { get; set; }
    public int Gear { get; set; }
    public int Flaps { get; set; }
    public int? WindDir { get; set; }
    public int? WindSpeed { get; set; }
    public double? Oat { get; set; }
    public string Timestamp { get; set; } = "";
    public string Phase { get; set; } = "";
}

public class PirepResponse
{
    /// <summary>
    /// Binds the key pirep_id onto Id whatever naming policy the serializer uses.
    /// </summary>
    [JsonPropertyName("pirep_id")]
    public int Id { get; set; }
    public string FlightId { get; set; } = "";
    public int PilotId { get; set; }
    public string Status { get; set; } = "";
    public string DepartureIcao { get; set; } = "";
    public string ArrivalIcao { get; set; } = "";
    public double LandingRateFpm { get; set; }
    public double ScoreTotal { get; set; }
    public double ScoreLanding { get; set; }
    public double ScoreCompliance { get; set; }
    public double ScoreEfficiency { get; set; }
    public double ScoreSafety { get; set; }
}
