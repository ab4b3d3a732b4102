using aldeZa.Models;

namespace aldeZa.Services.Flight;

/// <summary>
/// Checks flight data against configured limits and raises violations immediately.
/// </summary>
public class RuleEngine
{
    // ==============================================================
    // Configuration
    // ==============================================================
    public int MaxTaxiSpeedKts         { get; set; } = 31;
    /// <summary>
    /// The window is symmetric around this value. With 10000 the lights-off check applies below
    /// 8500 ft and the lights-on check above 11500 ft, and nothing is flagged in between.
    /// </summary>
    public int LandingLightsAltFt      { get; set; } = 10000;
    public bool BeaconRequired         { get; set; } = true;
    public bool LandingLightsRequired  { get; set; } = true;

    // ==============================================================
    // Risk constants
    // ==============================================================

    private const double PhaseTransitionGsKts  = 31;

    /// <summary>
    /// Compared with a strict greater-than, so exactly 65 is still treated as taxiing and the speed
    /// rule applies.
    /// </summary>
    private const double TakeoffThrustN1       = 65;   // N1 above which TaxiOut speed counts as takeoff roll

    // ==============================================================
    // Callbacks
    // ==============================================================

    public event Action<FlightEventType, string>? ViolationDetected;

    // ==============================================================
    // State
    // ==============================================================
    private readonly HashSet<FlightEventType> _activeViolations = new();
    private readonly List<Violation> _violations = new();
    /// <summary>
    /// Shared by the beacon and landing-light rules. The sixth consecutive tick in the bad state is
    /// the first one that can emit.
    /// </summary>
    private const int LightGraceTicks = 6;   // sustained state required before flagging

    /// <summary>
    /// Exposes the live list rather than a copy, so callers see entries added by later checks and
    /// cleared by Reset.
    /// </summary>
    public IReadOnlyList<Violation> Violations => _violations;

    private int _taxiSpeedCount;
    private int _beaconCount;
    private int _landingLightCount;

    public int TaxiSpeedViolations => _taxiSpeedCount;
    public int BeaconViolations     => _beaconCount;
    public int LandingLightViolations => _landingLightCount;

    // ==============================================================
    // Light tick counters and grace periods that suppress the
    // taxi-speed rule after phase transitions (runway exit /
    // rejected takeoff).
    // ==============================================================
    private int _beaconOffTicks;
    private int _landingLightBreachTicks;

    private DateTime? _taxiInGraceUntil;
    private DateTime? _taxiOutGraceUntil;

    private const int TaxiInGraceSeconds  = 15;  // after landing & runway exit
    private const int TaxiOutGraceSeconds = 5;   // after rejected takeoff

    // ==============================================================
    // Taxi-speed debounce: require N consecutive ticks above the
    // limit before flagging.
    //   - TaxiOut:  3 ticks
    //   - TaxiIn:   flagged on the first tick
    // ==============================================================
    private int _taxiSpeedDebounceTicks;
    /// <summary>
    /// The counter keeps growing past this value while the speed stays high. Repeats are held back
    /// by the de-dup set, not by the counter.
    /// </summary>
    private const int TaxiSpeedDebounceTicks = 3;

    /// <summary>Reset all state for a new flight leg.</summary>
    public void Reset()
    {
        _activeViolations.Clear();
        _violations.Clear();
        _taxiSpeedCount = 0;
        _beaconCount = 0;
        _landingLightCount = 0;
        _beaconOffTicks = 0;
        _landingLightBreachTicks = 0;
        _taxiInGraceUntil = null;
        _taxiOutGraceUntil = null;
        _taxiSpeedDebounceTicks = 0;
        _beaconEngineGraceUntil = null;
        // Clearing this to false means that if engines are already running on the first Check
        // after a reset, that tick counts as an engine start and arms the beacon grace.
        _prevAnyEngineRunning = false;
    }

    /// <summary>Restore state from a saved leg (crash recovery / reconnect).</summary>
    public void RestoreState(List<Violation> violations,
        int taxiCount, int beaconCount, int llCount, int strobeCount)
    {
        _violations.Clear();
        _violations.AddRange(violations);

        // Counters are restored as given and are not recomputed from the violation list, so the
        // caller must keep the two consistent.
        _taxiSpeedCount = taxiCount;
        _beaconCount = beaconCount;
        _landingLightCount = llCount;

        // Re-arm de-dup: any restored violation type should not
        // be flagged again without going through its OFF state first.
        _activeViolations.Clear();
        // Every restored type is marked active. A type that later stays in its bad state after
        // restore is not reported again until that rule's reset branch removes it.
        foreach (var v in violations)
            _activeViolations.Add(v.Type);
    }

    // ==============================================================
    // Beacon grace period – no violation up to 15 s after any
    // engine start. Re-armed on every engine start.
    // ==============================================================
    private DateTime? _beaconEngineGraceUntil;
    private const int BeaconEngineStartGraceSeconds = 15;
    private bool _prevAnyEngineRunning;

    /// <summary>
    /// Notification from the phase manager that a phase transition
    /// occurred.  Used to start grace periods for the taxi-speed rule.
    /// </summary>
    public void NotifyPhaseChange(FlightPhase from, FlightPhase to)
    {
        // Landing → TaxiIn: aircraft exited the runway onto a taxiway.
        if (from is FlightPhase.Landing && to is FlightPhase.TaxiIn)
        {
            // Each new Landing to TaxiIn transition restarts the 15 s window from now.
            _taxiInGraceUntil = DateTime.UtcNow.AddSeconds(TaxiInGraceSeconds);
            Serilog.Log.Information(
                "RuleEngine: TaxiIn grace period active for {Seconds}s (runway exit)",
                TaxiInGraceSeconds);
        }

        // Takeoff → TaxiOut: take-off was aborted before getting airborne.
        if (from is FlightPhase.Takeoff && to is FlightPhase.TaxiOut)
        {
            // The window lasts 5 s from the transition. It is shorter than the TaxiIn window.
            _taxiOutGraceUntil = DateTime.UtcNow.AddSeconds(TaxiOutGraceSeconds);
            Serilog.Log.Information(
                "RuleEngine: TaxiOut grace period active for {Seconds}s (rejected takeoff)",
                TaxiOutGraceSeconds);
        }
    }

    /// <summary>
    /// Check the current flight data against all configured rules.
    /// Returns zero or more violation events to be added to the event buffer.
    /// </summary>
    public List<FlightEvent> Check(FlightData d, FlightPhase phase)
    {
        var events = new List<FlightEvent>();

        // ---- Arm beacon grace period on engine-start transition ----
        // Grace applies whenever engines transition from all-off to running,
        // regardless of whether the aircraft is on the ground.
        if (d.AnyEngineRunning && !_prevAnyEngineRunning)
        {
            // The grace starts when the previous tick had no engine running. Later engine starts
            // while another engine is already running do not re-arm it.
            _beaconEngineGraceUntil = DateTime.UtcNow.AddSeconds(BeaconEngineStartGraceSeconds);
            Serilog.Log.Information(
                "RuleEngine: Beacon grace period active for {Seconds}s (engine start)",
                BeaconEngineStartGraceSeconds);
        }
        // This must be updated every tick, before the beacon rule, so the edge is detected exactly
        // once per off-to-running change.
        _prevAnyEngineRunning = d.AnyEngineRunning;

        // ---- End a grace period once ground speed is within the taxi limit ----
        bool taxiInGraceActive = _taxiInGraceUntil.HasValue
            && DateTime.UtcNow < _taxiInGraceUntil.Value;
        // A grace window ends early on the first tick at or below the limit. A later overspeed
        // inside the original 15 s is then checked normally.
        if (taxiInGraceActive && phase == FlightPhase.TaxiIn
            && d.GroundSpeedKts <= MaxTaxiSpeedKts)
        {
            _taxiInGraceUntil = null;
            taxiInGraceActive = false;
        }
        bool taxiOutGraceActive = _taxiOutGraceUntil.HasValue
            && DateTime.UtcNow < _taxiOutGraceUntil.Value;
        // The same early-ending rule applies to the rejected-takeoff window. Both windows suppress
        // the rule in either taxi phase while they are active.
        if (taxiOutGraceActive && phase == FlightPhase.TaxiOut
            && d.GroundSpeedKts <= MaxTaxiSpeedKts)
        {
            _taxiOutGraceUntil = null;
            taxiOutGraceActive = false;
        }

        // ---- Taxi speed ----
        // Enforced on the ground during TaxiOut and TaxiIn,
        // unless a grace period is active.
        if (d.OnGround && (phase is FlightPhase.TaxiOut or FlightPhase.TaxiIn)
            && !taxiInGraceActive && !taxiOutGraceActive)
        {
            // Rolling take-off is legitimate, exempt from speed rule
            if (phase == FlightPhase.TaxiOut && d.MaxN1 > TakeoffThrustN1)
            {
                // Above takeoff thrust, the debounce counter and the de-dup entry are both
                // cleared. A later overspeed at taxi thrust therefore needs a full 3 ticks again.
                _taxiSpeedDebounceTicks = 0;
                _activeViolations.Remove(FlightEventType.TaxiSpeedExceeded);
            }
            else if (d.GroundSpeedKts > MaxTaxiSpeedKts)
            {
                // TaxiIn: flagged immediately
                if (phase == FlightPhase.TaxiIn)
                {
                    var v = TryEmit(FlightEventType.TaxiSpeedExceeded, d, phase,
                        $"{d.GroundSpeedKts:F0}",
                        $"GS {d.GroundSpeedKts:F0} kts > limit {MaxTaxiSpeedKts} kts");
                    // The counter rises only when TryEmit actually emits, so a sustained overspeed
                    // counts once.
                    if (v is not null) { events.Add(v); _taxiSpeedCount++; }
                }
                else
                {
                    // TaxiOut: debounced
                    _taxiSpeedDebounceTicks++;
                    // This condition is first true on the third consecutive overspeed tick. Any
                    // tick at or below the limit, or outside the rule's conditions, restarts the
                    // count.
                    if (_taxiSpeedDebounceTicks >= TaxiSpeedDebounceTicks)
                    {
                        var v = TryEmit(FlightEventType.TaxiSpeedExceeded, d, phase,
                            $"{d.GroundSpeedKts:F0}",
                            $"GS {d.GroundSpeedKts:F0} kts > limit {MaxTaxiSpeedKts} kts");
                        if (v is not null) { events.Add(v); _taxiSpeedCount++; }
                    }
                }
            }
            else
            {
                _taxiSpeedDebounceTicks = 0;
                _activeViolations.Remove(FlightEventType.TaxiSpeedExceeded);
            }
        }
        else
        {
            // Rule not applicable: reset
            _taxiSpeedDebounceTicks = 0;
            // Leaving the taxi phases or becoming airborne re-arms the rule, so the next overspeed
            // is reported as a new violation.
            _activeViolations.Remove(FlightEventType.TaxiSpeedExceeded);
        }

        // ---- Beacon light ----
        // Grace period on engine start
        bool beaconGraceActive = _beaconEngineGraceUntil.HasValue
            && DateTime.UtcNow < _beaconEngineGraceUntil.Value;
        // The rule is skipped during the engine-start grace, and the off-tick counter is reset.
        // Off-ticks start counting only after the grace ends.
        if (BeaconRequired && d.AnyEngineRunning && !d.LightBeacon && !beaconGraceActive)
        {
            // sustained state required before flagging
            _beaconOffTicks++;
            if (_beaconOffTicks >= LightGraceTicks)
            {
                var v = TryEmit(FlightEventType.BeaconLightViolation, d, phase, "", "Beacon light off with engines running");
                if (v is not null) { events.Add(v); _beaconCount++; }
            }
        }
        else
        {
            _beaconOffTicks = 0;
            // Turning the beacon on, shutting down all engines, or disabling the rule clears the
            // active flag, so the next breach is reported again.
            _activeViolations.Remove(FlightEventType.BeaconLightViolation);
        }

        // ---- Landing lights ----
        // Checked while airborne, outside ColdAndDark and TaxiOut.
        if (LandingLightsRequired && !d.OnGround
            && phase != FlightPhase.ColdAndDark
            && phase != FlightPhase.TaxiOut)
        {
            // This is the lower bound of the window (limit minus 1500) and is used by the
            // lights-off check.
            var lowerBoundFt = LandingLightsAltFt - 1500;
            // This is the upper bound of the window (limit plus 1500) and is used by the lights-on
            // check.
            var upperBoundFt = LandingLightsAltFt + 1500;
            // Triggers violation if Landing light is off low or opposite
            bool isLowWithoutLights  = (d.AltitudeFt < lowerBoundFt && !d.LightLanding);
            // The lights-on breach counts only when GearPosition equals 1. With any other value,
            // lights on above the window are not flagged.
            bool isHighWithLights    = (d.AltitudeFt > upperBoundFt && d.LightLanding && d.GearPosition == 1);
            if (isLowWithoutLights || isHighWithLights)
            {
                _landingLightBreachTicks++;
                // Both breach kinds share one counter and one event type. Switching from one
                // breach to the other without a clean tick in between does not restart the count.
                if (_landingLightBreachTicks >= LightGraceTicks)
                {
                    var value   = $"{d.AltitudeFt:F0}";
                    // If both conditions could hold at once, the lights-off text takes precedence.
                    var details = isLowWithoutLights
                        ? $"Landing lights off below {lowerBoundFt} ft"
                        : $"Landing lights on above {upperBoundFt} ft";
                    var v = TryEmit(FlightEventType.LandingLightViolation, d, phase, value, details);
                    if (v is not null) { events.Add(v); _landingLightCount++; }
                }
            }
            else
            {
                _landingLightBreachTicks = 0;
                _activeViolations.Remove(FlightEventType.LandingLightViolation);
            }
        }
        else
        {
            // Reset when initial condition fails or rule disabled
            _landingLightBreachTicks = 0;
            _activeViolations.Remove(FlightEventType.LandingLightViolation);
        }
        return events;
    }

    // ==============================================================
    // Internal helpers
    // ==============================================================

    /// <summary>
    /// De-dup helper: a violation type is reported at most once per state.
    /// Callers must remove the type from the active set before re-arming.
    /// </summary>
    private FlightEvent? TryEmit(FlightEventType type,
        FlightData d, FlightPhase phase, string value, string details)
    {
        // HashSet.Add returns false when the type is already present. That is the mechanism that
        // allows one report per continuous breach.
        if (!_activeViolations.Add(type))
            return null; // already raised, suppress duplicate

        var ev = new FlightEvent
        {
            EventType       = type,
            Timestamp       = DateTime.UtcNow,
            Latitude        = d.Latitude,
            Longitude       = d.Longitude,
            AltitudeFt      = d.AltitudeFt,
            AltitudeAglFt   = d.AltitudeAglFt,
            IndicatedAltitudeFt = d.IndicatedAltitudeFt,
            PressureAltitudeFt  = d.PressureAltitudeFt,
            IasKts          = d.IndicatedAirspeedKts,
            GroundSpeedKts  = d.GroundSpeedKts,
            Heading         = d.HeadingMagnetic,
            VerticalSpeedFpm= d.VerticalSpeedFpm,
            Phase           = phase.ToServerString(),
            Value           = value,
            Details         = details
        };
        // This stores a separate record with its own timestamp read. It can differ slightly from
        // the event's Timestamp.
        _violations.Add(new Violation
        {
            Type          = type,
            Timestamp     = DateTime.UtcNow,
            Phase         = phase.ToServerString(),
            Details       = details,
            Latitude      = d.Latitude,
            Longitude     = d.Longitude,
            AltitudeFt    = d.AltitudeFt,
            AltitudeAglFt = d.AltitudeAglFt,
            IndicatedAltitudeFt = d.IndicatedAltitudeFt,
            PressureAltitudeFt  = d.PressureAltitudeFt,
            IasKts        = d.IndicatedAirspeedKts,
            GroundSpeedKts= d.GroundSpeedKts,
            Heading       = d.HeadingMagnetic,
            VerticalSpeedFpm = d.VerticalSpeedFpm
        });
        // Handlers run synchronously inside Check. An exception thrown by a handler propagates out
        // of Check before the event list is returned.
        ViolationDetected?.Invoke(type, details);
        Serilog.Log.Warning("VIOLATION: {Type} — {Details}", type, details);
        return ev;
    }
}

/// <summary>A recorded rule violation with the aircraft state at that moment.</summary>
public class Violation
{
    public FlightEventType Type      { get; set; }
    public DateTime         Timestamp { get; set; }
    public string           Phase     { get; set; } = "";
    public string           Details   { get; set; } = "";
    public double Latitude              { get; set; }
    public double Longitude             { get; set; }
    public double AltitudeFt            { get; set; }
    public double AltitudeAglFt         { get; set; }
    public double IndicatedAltitudeFt   { get; set; }
    public double PressureAltitudeFt    { get; set; }
    public double IasKts                { get; set; }
    public double GroundSpeedKts        { get; set; }
    public double Heading               { get; set; }
    public double VerticalSpeedFpm      { get; set; }
}
