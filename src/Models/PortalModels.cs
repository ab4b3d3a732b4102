/*
 * Types that carry what the portal sends back: login, pilot profile, airline rules, events and
 * their legs, leg bookings, banners, client version and filed reports, plus a route row the client
 * builds. Most are plain property bags. The report list row and detail add read-only Display
 * properties that format date, route, block time and score through PirepFormat. RulesConfig is
 * handed to FlightManager.ApplyRulesConfig, which copies each limit that has a value into
 * RuleEngine.
 */
namespace aldeZa.Models;

// Portal replies, read by ApiService with snake_case names.

public class AuthResponse
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public int ExpiresIn { get; set; }
    /// <summary>
    /// Pilot and Rules stay null when the reply leaves them out; FlightManager.ApplyRulesConfig
    /// accepts a null Rules and then uses defaults throughout.
    /// </summary>
    public AuthPilot? Pilot { get; set; }
    public RulesConfig? Rules { get; set; }
}

public class AuthPilot
{
    public int Id { get; set; }
}

public class PilotProfile
{
    public string PilotId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string RankName { get; set; } = "";
    public string? RankShortName { get; set; }
    public string? HubIcao { get; set; }
    public string? LastAirport { get; set; }
    public int TotalFlights { get; set; }
    public double TotalHours { get; set; }
}

/// <summary>
/// The airline's rules: booking rules for the window and the limits RuleEngine checks. A limit the
/// portal leaves out keeps RuleEngine's default.
/// </summary>
public class RulesConfig
{
    /// <summary>
    /// The three booking flags are plain bools, so a reply without them reads as false. The four
    /// limits below are nullable so that an absent value can be told apart from zero.
    /// </summary>
    public bool FreeflightFleetRequired { get; set; }
    public bool EventPositionIndependent { get; set; }
    public bool TourPositionIndependent { get; set; }
    public int? MaxTaxiSpeedKts { get; set; }
    public int? LandingLightsAltFt { get; set; }
    public bool? BeaconRequired { get; set; }
    public bool? LandingLightsRequired { get; set; }
}

public class EventInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string Type { get; set; } = "";
    public List<EventLegInfo>? Legs { get; set; }
    public EventRegistrationInfo? Registration { get; set; }
    /// <summary>Set by the window from the registration, shown in the lists.</summary>
    public string StatusLabel { get; set; } = "";
}

public class EventLegInfo
{
    public int LegNumber { get; set; }
    public string DepartureIcao { get; set; } = "";
    public string ArrivalIcao { get; set; } = "";
    public double? DistanceNm { get; set; }
    public string? PirepStatus { get; set; }
    /// <summary>
    /// Starts as true, so a leg whose reply carries no eligibility field counts as bookable;
    /// BookingBlockReason only matters when this is false.
    /// </summary>
    public bool BookingEligible { get; set; } = true;
    public string? BookingBlockReason { get; set; }
}

public class EventRegistrationInfo
{
    public string Status { get; set; } = "";
    public int CurrentLeg { get; set; }
    public int EffectiveLeg { get; set; }
}

public class BookLegResponse
{
    public int BookingId { get; set; }
    public string DepartureIcao { get; set; } = "";
    public string ArrivalIcao { get; set; } = "";
    public double? DistanceNm { get; set; }
    public string? EventLegNotes { get; set; }
}

public class BannerItem
{
    public string? BannerText { get; set; }
    public string? ImageUrl { get; set; }
}

public class ClientVersionInfo
{
    public string Version { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string? Sha256 { get; set; }
    public string? Changelog { get; set; }
}

/// <summary>
/// A row of the pilot's filed reports. The raw fields keep the portal's values, and the Display
/// properties give ready-made text.
/// </summary>
public class PirepListItem
{
    public int Id { get; set; }
    public string FlightNumber { get; set; } = "";
    public string DepartureIcao { get; set; } = "";
    public string ArrivalIcao { get; set; } = "";
    public string AircraftIcao { get; set; } = "";
    public int BlockTimeMinutes { get; set; }
    public double LandingRateFpm { get; set; }
    /// <summary>
    /// Null when the portal gave no score; DisplayScore then shows a dash.
    /// </summary>
    public double? ScoreTotal { get; set; }
    public string Status { get; set; } = "";
    public string SubmittedAt { get; set; } = "";

    /// <summary>
    /// Day/month/year when SubmittedAt parses, otherwise the text as received.
    /// </summary>
    public string DisplayDate => PirepFormat.Date(SubmittedAt);
    /// <summary>
    /// Departure and arrival joined by an arrow, e.g. "EGLL → LIRF".
    /// </summary>
    public string DisplayRoute => $"{DepartureIcao} → {ArrivalIcao}";
    public string DisplayBlockTime => PirepFormat.Minutes(BlockTimeMinutes);
    /// <summary>
    /// Rounded to a whole number by the F0 format, e.g. 87.6 becomes "88".
    /// </summary>
    public string DisplayScore => ScoreTotal.HasValue ? $"{ScoreTotal.Value:F0}" : "—";
}

/// <summary>
/// Full view of one filed report. Fields that are nullable are the ones a report may not carry.
/// FlightId is text here while the list row's Id is a number.
/// </summary>
public class PirepDetail
{
    public string FlightId { get; set; } = "";
    public string FlightNumber { get; set; } = "";
    public string DepartureIcao { get; set; } = "";
    public string ArrivalIcao { get; set; } = "";
    public string AircraftIcao { get; set; } = "";
    public string AircraftReg { get; set; } = "";
    public string? AircraftTitle { get; set; }
    public string Simulator { get; set; } = "";
    public string Status { get; set; } = "";
    public string SubmittedAt { get; set; } = "";
    public int BlockTimeMinutes { get; set; }
    public int FlightTimeMinutes { get; set; }
    public double? PlannedDistanceNm { get; set; }
    public double? ActualDistanceNm { get; set; }
    public double? FuelStartLbs { get; set; }
    public double? FuelEndLbs { get; set; }
    public double? FuelUsedLbs { get; set; }
    public double? TowLbs { get; set; }
    public double? ZfwLbs { get; set; }
    public double LandingRateFpm { get; set; }
    public double? LandingPitch { get; set; }
    public double? LandingBank { get; set; }
    public double? LandingGForce { get; set; }
    public double? LandingIas { get; set; }
    public int? TakeoffWindDir { get; set; }
    public int? TakeoffWindSpeed { get; set; }
    public int? LandingWindDir { get; set; }
    public int? LandingWindSpeed { get; set; }
    public int? MaxAltitudeFt { get; set; }
    public int? MaxIasKts { get; set; }
    public int? MaxGsKts { get; set; }
    public int? MaxVsFpm { get; set; }
    public int? MinVsFpm { get; set; }
    public double? MaxGForce { get; set; }
    public double? ScoreTotal { get; set; }
    public double? ScoreLanding { get; set; }
    public double? ScoreSafety { get; set; }
    public double? ScoreCompliance { get; set; }
    public double? ScoreEfficiency { get; set; }
    public bool? SimRateUsed { get; set; }
    public int? PauseCount { get; set; }
    public int? PauseTotalSeconds { get; set; }
    public double? Revenue { get; set; }
    public double? Expenses { get; set; }
    public double? Profit { get; set; }

    /// <summary>
    /// Same formatting as the list row, so the detail and the list show identical date and time
    /// text.
    /// </summary>
    public string DisplayDate => PirepFormat.Date(SubmittedAt);
    public string DisplayBlockTime => PirepFormat.Minutes(BlockTimeMinutes);
    public string DisplayFlightTime => PirepFormat.Minutes(FlightTimeMinutes);
}

/// <summary>A point of a filed PIREP's track; nothing reads its fields yet.</summary>
public class PirepTrackEntry
{
}

/// <summary>A route search result as the route list shows it (built from RouteInfo).</summary>
public class RouteSearchItem
{
    /// <summary>
    /// DistanceNm is decimal here, while the leg and booking replies use nullable double.
    /// </summary>
    public int Id { get; set; }
    public string FlightNumber { get; set; } = "";
    public string DepartureIcao { get; set; } = "";
    public string ArrivalIcao { get; set; } = "";
    public decimal DistanceNm { get; set; }
    /// <summary>
    /// Starts as an empty list so a route with no types can be iterated without a null check.
    /// </summary>
    public List<AircraftTypeInfo> AircraftTypes { get; set; } = [];
    public bool IsBookable { get; set; }
    public string? BookingBlockReason { get; set; }
    public int AvailableCount { get; set; }
}

internal static class PirepFormat
{
    /// <summary>
    /// DateTime.TryParse follows the current culture. A parsed value is printed as dd/MM/yyyy, and
    /// text it cannot read is returned as given.
    /// </summary>
    public static string Date(string iso) =>
        DateTime.TryParse(iso, out var dt) ? dt.ToString("dd/MM/yyyy") : iso;

    /// <summary>
    /// Whole hours, then the remaining minutes padded to two digits: 125 gives "2:05", 45 gives
    /// "0:45".
    /// </summary>
    public static string Minutes(int minutes) => $"{minutes / 60}:{minutes % 60:D2}";
}
