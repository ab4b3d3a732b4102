using System.Text.Json;
using System.Text.Json.Serialization;
using aldeZa.Models;

namespace aldeZa.Services.Flight;

/// <summary>
/// Codified ATC scratchpad content. Stored alongside the flight state so it survives a crash
/// or accidental close.
/// </summary>
public class AtcScratchpadState
{
    public string MetarIcao { get; set; } = "";
    public string AtcDep { get; set; } = "";
    public string AtcArr { get; set; } = "";
    public string Frequencies { get; set; } = "";
    public string DepartureClearance { get; set; } = "";
    /// <summary>Arrival taxi + gate instructions.</summary>
    public string ArrivalTaxiGate { get; set; } = "";
    public string Notes { get; set; } = "";

    /// <summary>
    /// Whitespace-only fields count as empty, so a pad holding only spaces reports no content.
    /// </summary>
    public bool HasContent =>
        !string.IsNullOrWhiteSpace(MetarIcao) ||
        !string.IsNullOrWhiteSpace(AtcDep) ||
        !string.IsNullOrWhiteSpace(AtcArr) ||
        !string.IsNullOrWhiteSpace(Frequencies) ||
        !string.IsNullOrWhiteSpace(DepartureClearance) ||
        !string.IsNullOrWhiteSpace(ArrivalTaxiGate) ||
        !string.IsNullOrWhiteSpace(Notes);

    /// <summary>Shallow copy.</summary>
    public AtcScratchpadState Clone() => new()
    {
        MetarIcao = MetarIcao,
        AtcDep = AtcDep,
        AtcArr = AtcArr,
        Frequencies = Frequencies,
        DepartureClearance = DepartureClearance,
        ArrivalTaxiGate = ArrivalTaxiGate,
        Notes = Notes,
    };
}

/// <summary>
/// Complete snapshot of all flight-writable state, persisted so an interrupted
/// flight can be resumed.
/// </summary>
public class FlightStateSnapshot
{
    // Persisted write timestamp — useful for log / debugging
    public DateTime SavedAtUtc { get; set; } = DateTime.UtcNow;

    // Flight identity
    public string FlightId { get; set; } = "";
    /// <summary>
    /// Nullable parts are left out of the JSON when null and stay null after a restore.
    /// </summary>
    public BookingInfo? Booking { get; set; }
    public RouteInfo? Route { get; set; }

    // Phase
    public string CurrentPhase { get; set; } = "Preflight";

    // Tracking
    public DateTime TrackingStartUtc { get; set; }
    public DateTime? TakeoffUtc { get; set; }
    public DateTime? LandingUtc { get; set; }
    /// <summary>
    /// Saved whole on every SaveFlightState, so the file size and write time grow with the flight's
    /// length.
    /// </summary>
    public List<TrackPoint> TrackLog { get; set; } = new();   // may be large
    public List<FlightEvent> Events { get; set; } = new();
    public List<Violation> Violations { get; set; } = new();
    public string Network { get; set; } = "OFFLINE";
    public string OverrideAircraftIcao { get; set; } = "";

    // Snapshot fields (accumulated maxima/minima)
    public double FuelStartLbs { get; set; }
    public double FuelUsedByFlowLbs { get; set; }
    public double MaxAltitude { get; set; }
    public double MaxIas { get; set; }
    public double MaxGs { get; set; }
    public double MaxVs { get; set; }
    /// <summary>
    /// MinVs is the lowest vertical speed, usually the steepest descent, and MaxVs is the highest.
    /// </summary>
    public double MinVs { get; set; }
    public double MaxGForce { get; set; }
    public int PauseCount { get; set; }
    public int PauseTotalSeconds { get; set; }
    public bool SimRateUsed { get; set; }

    // Landing
    public double? LandingRateFpm { get; set; }
    public double? LandingPitch { get; set; }
    public double? LandingBank { get; set; }
    public double? LandingGForce { get; set; }
    public double? LandingIas { get; set; }
    public int? LandingWindDir { get; set; }
    public int? LandingWindSpeedKts { get; set; }

    // Budget counters
    public int TaxiSpeedViolations { get; set; }
    public int BeaconViolations { get; set; }
    public int LandingLightViolations { get; set; }
    public int StrobeViolations { get; set; }

    // Takeoff conditions
    public double? TakeoffWeightLbs { get; set; }
    public int? TakeoffWindDir { get; set; }
    public int? TakeoffWindSpeedKts { get; set; }

    // ATC Scratchpad content
    public AtcScratchpadState AtcScratchpad { get; set; } = new();

    // METAR snapshots
    public string? DepMetar { get; set; }
    public string? ArrMetar { get; set; }

    // Full OFP data (so SID/STAR/alternate/wind info is restored)
    public SimBriefOfp? PlanData { get; set; }
}
