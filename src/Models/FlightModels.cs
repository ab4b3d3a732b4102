/*
 * Plain data types shared by the tracking code. FlightData holds one simulator snapshot, the enums
 * name flight phases, simulators and event kinds, and FlightEvent and TrackPoint are the records
 * kept during a flight. FlightManager hands each snapshot to its detectors and the track log, and
 * BuildPirep turns the kept events and track points into the report's lists. The extension methods
 * turn enum values into the text the portal and the window use.
 */
namespace aldeZa.Models;

/// <summary>
/// One simulator snapshot, filled by the adapters and read by the flight services and the window.
/// </summary>
public class FlightData
{
    // Position
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double AltitudeFt { get; set; }
    public double AltitudeAglFt { get; set; }
    public double IndicatedAltitudeFt { get; set; }
    public double PressureAltitudeFt { get; set; }

    // Attitude and speeds
    public double HeadingMagnetic { get; set; }
    public double HeadingTrue { get; set; }
    public double Pitch { get; set; }
    public double Bank { get; set; }
    public double IndicatedAirspeedKts { get; set; }
    public double TrueAirspeedKts { get; set; }
    public double GroundSpeedKts { get; set; }
    public double VerticalSpeedFpm { get; set; }
    public double Mach { get; set; }

    // Engines
    public int NumEngines { get; set; }
    public bool Engine1Running { get; set; }
    public bool Engine2Running { get; set; }
    public bool Engine3Running { get; set; }
    public bool Engine4Running { get; set; }
    public double Engine1N1 { get; set; }
    public double Engine2N1 { get; set; }
    public double Engine3N1 { get; set; }
    public double Engine4N1 { get; set; }
    /// <summary>
    /// True when any of the four flags is set, whatever NumEngines says. Flags for engines the
    /// aircraft lacks stay false unless an adapter sets them.
    /// </summary>
    public bool AnyEngineRunning => Engine1Running || Engine2Running || Engine3Running || Engine4Running;
    /// <summary>
    /// Largest N1 over all four slots. Slots never set stay 0, so on a twin the result is the
    /// larger of Engine1N1 and Engine2N1 as long as neither is negative.
    /// </summary>
    public double MaxN1 => Math.Max(Math.Max(Engine1N1, Engine2N1), Math.Max(Engine3N1, Engine4N1));

    // Fuel
    public double FuelTotalWeightLbs { get; set; }
    public double FuelTotalGallons { get; set; }
    public double FuelCapacityGallons { get; set; }
    public double FuelFlowTotalPph { get; set; }

    // Configuration
    public int GearPosition { get; set; }
    public int FlapsIndex { get; set; }
    public double FlapsPct { get; set; }
    public double SpoilerPct { get; set; }
    public bool LightNav { get; set; }
    public bool LightBeacon { get; set; }
    public bool LightLanding { get; set; }
    public bool LightTaxi { get; set; }
    public bool LightStrobe { get; set; }
    public bool ParkingBrake { get; set; }
    public bool AutopilotMaster { get; set; }
    public double AutopilotHeading { get; set; }
    public double AutopilotAltitude { get; set; }

    // Weights
    public double TotalWeightLbs { get; set; }
    public double EmptyWeightLbs { get; set; }
    public double MaxGrossWeightLbs { get; set; }

    // Status
    public bool OnGround { get; set; }
    public double TouchdownVsFpm { get; set; }
    public bool StallWarning { get; set; }
    public bool OverspeedWarning { get; set; }
    /// <summary>
    /// Defaults to 1.0 so a snapshot whose G is never filled reads as 1 g rather than 0.
    /// </summary>
    public double GForce { get; set; } = 1.0;
    public bool Crashed { get; set; }
    /// <summary>
    /// Defaults to 1.0 (normal rate). FlightManager marks sim rate as used when this is more than
    /// 0.01 away from 1.0, so a default of 0 would flag every flight.
    /// </summary>
    public double SimRate { get; set; } = 1.0;
    public bool Paused { get; set; }

    // Weather
    public double WindSpeedKts { get; set; }
    public double WindDirectionDeg { get; set; }
    public double OutsideAirTempC { get; set; }

    // Aircraft
    public string AircraftTitle { get; set; } = "";
    public string AircraftIcaoType { get; set; } = "";
    public string AircraftRegistration { get; set; } = "";
}

/// <summary>
/// Declared in flight order. The names go to the portal through ToServerString, and a resumed
/// flight parses the saved name back with Enum.TryParse, falling back to Preflight, so renaming a
/// value changes both.
/// </summary>
public enum FlightPhase
{
    Preflight,
    TaxiOut,
    Takeoff,
    Climb,
    Cruise,
    Descent,
    Approach,
    Landing,
    TaxiIn,
    Arrived,
    ColdAndDark
}

public enum SimulatorType
{
    None,
    Msfs2020,
    Msfs2024,
    XPlane11,
    XPlane12
}

/// <summary>
/// ToServerString spells out the three two-word phases because the fallback only lowercases the
/// name. Climb gives "climb", but ColdAndDark alone would give "coldanddark" instead of
/// "cold_and_dark".
/// </summary>
public static class FlightModelExtensions
{
    /// <summary>
    /// The phase as the portal names it: "taxi_out" for TaxiOut.
    /// </summary>
    public static string ToServerString(this FlightPhase phase) => phase switch
    {
        FlightPhase.TaxiOut => "taxi_out",
        FlightPhase.TaxiIn => "taxi_in",
        FlightPhase.ColdAndDark => "cold_and_dark",
        _ => phase.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Text shown for a simulator; None and any value not listed get the fallback text.
    /// </summary>
    public static string ToDisplayName(this SimulatorType sim) => sim switch
    {
        SimulatorType.Msfs2020 => "MSFS 2020",
        SimulatorType.Msfs2024 => "MSFS 2024",
        SimulatorType.XPlane11 => "X-Plane 11",
        SimulatorType.XPlane12 => "X-Plane 12",
        _ => "Nessuno"
    };
}

/// <summary>
/// BuildPirep sends each name converted to snake case, so renaming a value changes the portal's
/// type text: TaxiSpeedExceeded goes out as "taxi_speed_exceeded".
/// </summary>
public enum FlightEventType
{
    EngineStart,
    EngineStop,
    ParkingBrakeOn,
    ParkingBrakeOff,
    Takeoff,
    Landing,
    GearUp,
    GearDown,
    FlapsChange,
    LightsBeaconOn,
    LightsBeaconOff,
    LightsLandingOn,
    LightsLandingOff,
    AutopilotOn,
    AutopilotOff,
    Stall,
    Overspeed,
    ExcessiveG,
    SimRateChange,
    Pause,
    Crash,
    TaxiSpeedExceeded,
    BeaconLightViolation,
    LandingLightViolation,
    StrobeLightViolation
}

/// <summary>
/// Position and speeds are copied from the snapshot at the moment of the event. Phase is held as
/// text, unlike TrackPoint's enum, and BuildPirep passes it through unchanged while Value and
/// Details go into each event's data map.
/// </summary>
public class FlightEvent
{
    public FlightEventType EventType { get; set; }
    public DateTime Timestamp { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double AltitudeFt { get; set; }
    public double AltitudeAglFt { get; set; }
    public double IndicatedAltitudeFt { get; set; }
    public double PressureAltitudeFt { get; set; }
    public double IasKts { get; set; }
    public double GroundSpeedKts { get; set; }
    public double Heading { get; set; }
    public double VerticalSpeedFpm { get; set; }
    public string Phase { get; set; } = "";
    public string Value { get; set; } = "";
    public string Details { get; set; } = "";
}

/// <summary>
/// One sample of the track log. BuildPirep rounds its altitudes, speeds and wind to whole numbers
/// and sends Phase through ToServerString. The last point's FuelTotalLbs is the end fuel when no
/// live snapshot is left.
/// </summary>
public class TrackPoint
{
    public DateTime Timestamp { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double AltitudeFt { get; set; }
    public double IndicatedAltitudeFt { get; set; }
    public double PressureAltitudeFt { get; set; }
    public double GroundSpeedKts { get; set; }
    public double IndicatedAirspeedKts { get; set; }
    public double HeadingMagnetic { get; set; }
    public double VerticalSpeedFpm { get; set; }
    public FlightPhase Phase { get; set; }
    public double FuelTotalLbs { get; set; }
    public bool OnGround { get; set; }
    public bool AutopilotActive { get; set; }
    public int GearPosition { get; set; }
    public int FlapsIndex { get; set; }
    public double WindSpeedKts { get; set; }
    public double WindDirectionDeg { get; set; }
    public double OutsideAirTempC { get; set; }
}
