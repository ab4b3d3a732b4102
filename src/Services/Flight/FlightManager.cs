/*
 * Runs one tracked flight from booking to report. StartPreFlight loads the booking and
 * BeginTracking gives the flight a new id. Tick is then polled repeatedly: each simulator snapshot
 * passes through the owned detectors (phase, events, rules, landing rate, track) and into running
 * figures. Portal calls are chained on one task so they neither block the tick nor overlap. The
 * flight is saved to FlightStateStore on phase changes and every 30 s, so TryResumeFromDisk can
 * rebuild it. On Arrived the flight completes; BuildPirep assembles the report, and
 * SubmitPirepAsync parks it on disk for FlushPendingPirepsAsync when sending fails.
 */
using System.IO;
using System.Text.Json;
using aldeZa.Models;
using aldeZa.Services.Api;
using aldeZa.Services.Simulator;
using Serilog;

namespace aldeZa.Services.Flight;

public enum FlightState
{
    Idle,
    PreFlight,
    Tracking,
    Completed
}

/// <summary>
/// The flight's lifecycle: pre-flight, tracking, completion, PIREP and crash recovery.
/// Idle → PreFlight (StartPreFlight) → Tracking (BeginTracking or TryResumeFromDisk) → Completed
/// (phase Arrived); AbortFlight and Reset go back to Idle.
/// </summary>
public class FlightManager
{
    /// <summary>Snapshot written to disk at least this often while tracking, and on each phase change.</summary>
    private static readonly TimeSpan StateSaveInterval = TimeSpan.FromSeconds(30);
    /// <summary>Live position to the portal every ~5 s, as ApiService.LiveUpdateAsync expects.</summary>
    private static readonly TimeSpan LiveUpdateInterval = TimeSpan.FromSeconds(5);

    private readonly ApiService _api;
    private readonly SimulatorConnectionManager _sim;
    private readonly FlightStateStore _store;

    /// <summary>
    /// Owned parts. They are subscribed to once in the constructor and cleared by ResetFlight,
    /// never replaced, so the handlers stay attached across flights.
    /// </summary>
    private readonly FlightPhaseDetector _phase = new();
    private readonly EventDetector _events = new();
    private readonly RuleEngine _rules = new();
    private readonly LandingRateCalculator _landing = new();
    private readonly TrackLogRecorder _track = new();

    /// <summary>
    /// Set to a new GUID without hyphens by BeginTracking, restored by TryResumeFromDisk, and sent
    /// in the live start request.
    /// </summary>
    private string _flightId = "";
    /// <summary>
    /// Latest snapshot with data. OnEventDetected reads it for takeoff weight and wind, and
    /// BuildPirep for end fuel, ZFW and simulator aircraft fields.
    /// </summary>
    private FlightData? _lastData;
    private SimulatorType _simType;
    private string? _connectionType;
    /// <summary>
    /// Null means the next tick counts no elapsed time. It is cleared on reset and when the
    /// simulator is lost, so the gap is not billed to fuel flow or pause time.
    /// </summary>
    private DateTime? _lastTickUtc;
    private DateTime _lastSaveUtc;
    private DateTime _lastLiveUtc;
    private DateTime _simLostUtc;
    /// <summary>
    /// Moment of Arrived; BuildPirep ends block time here, or at the current time while this is
    /// null.
    /// </summary>
    private DateTime? _completedUtc;
    /// <summary>
    /// Both flags are raised by BeginTracking. Only _needLiveStart is raised by a resume, so a
    /// resumed flight keeps its saved start fuel.
    /// </summary>
    private bool _needFuelStart;
    private bool _needLiveStart;
    /// <summary>
    /// Paused value of the previous tick, so a pause is counted once on its first paused tick.
    /// </summary>
    private bool _wasPaused;
    /// <summary>
    /// Kept as a double to sum fractional tick gaps; truncated to whole seconds when saved or
    /// reported.
    /// </summary>
    private double _pauseSeconds;
    /// <summary>Portal calls run one after another on this chain, never on the tick.</summary>
    private Task _portal = Task.CompletedTask;

    // Flight figures kept for the PIREP and the snapshot.
    private DateTime? _landingUtc;
    /// <summary>
    /// All start at 0 after reset, so _maxVs is never below 0 and _minVs never above 0.
    /// </summary>
    private double _maxAltitude, _maxIas, _maxGs, _maxVs, _minVs, _maxGForce;
    private int _pauseCount;
    private bool _simRateUsed;
    private double? _landingPitch, _landingBank, _landingGForce, _landingIas;
    private int? _landingWindDir, _landingWindSpeed;
    /// <summary>
    /// Taken once, at the first Takeoff event, from the snapshot of that tick.
    /// </summary>
    private double? _takeoffWeight;
    private int? _takeoffWindDir, _takeoffWindSpeed;

    public FlightManager(ApiService api, SimulatorConnectionManager sim, FlightStateStore store)
    {
        _api = api;
        _sim = sim;
        _store = store;
        _events.EventDetected += OnEventDetected;
        // Rule violations are passed straight on to the window.
        _rules.ViolationDetected += (type, details) => ViolationOccurred?.Invoke(type, details);
    }

    public FlightState State { get; private set; } = FlightState.Idle;
    public FlightPhase CurrentPhase { get; private set; } = FlightPhase.Preflight;
    public BookingInfo? ActiveBooking { get; private set; }
    public SimBriefOfp? PlanData { get; private set; }
    public string Network { get; private set; } = "OFFLINE";
    public string? OverrideAircraftIcao { get; private set; }

    /// <summary>Detector events and rule-violation events, in the order they happened.</summary>
    public IReadOnlyList<FlightEvent> Events => _events.Events;
    public IReadOnlyList<Violation> Violations => _rules.Violations;
    public IReadOnlyList<TrackPoint> TrackLog => _track.Points;
    /// <summary>
    /// Left at default until BeginTracking or a resume sets it; block time counts from here.
    /// </summary>
    public DateTime TrackingStartUtc { get; private set; }
    public DateTime? TakeoffUtc { get; private set; }
    public double FuelStartLbs { get; private set; }
    public double FuelUsedByFlowLbs { get; private set; }
    /// <summary>
    /// Null until the first touchdown. It is set back to null on a touch-and-go, and BuildPirep
    /// sends 0 when it is still null.
    /// </summary>
    public double? LandingRateFpm { get; private set; }

    public bool IsSimTemporarilyLost { get; private set; }
    /// <summary>
    /// Whole seconds since the simulator went silent; 0 when it is not lost.
    /// </summary>
    public int SimDisconnectedSeconds =>
        IsSimTemporarilyLost ? (int)(DateTime.UtcNow - _simLostUtc).TotalSeconds : 0;
    public int PendingPirepCount => _store.PendingPirepCount;
    public bool HasRecoverableFlight => _store.HasRecoverableState();
    /// <summary>
    /// ResetFlight leaves this alone, so only a resume or SetAtcScratchpad replaces it.
    /// </summary>
    public AtcScratchpadState AtcScratchpad { get; private set; } = new();

    public event Action<FlightState>? StateChanged;
    public event Action<FlightPhase>? PhaseChanged;
    public event Action<FlightEvent>? EventOccurred;
    public event Action<double>? LandingDetected;
    public event Action<FlightEventType, string>? ViolationOccurred;
    public event Action<bool>? SimTrackingConnectionChanged;
    /// <summary>Raised with a short description ("EGLL → LIRF") of each deferred PIREP sent.</summary>
    public event Action<string>? DeferredPirepSubmitted;

    /// <summary>The portal's limits for RuleEngine; a limit left out (or no rules) keeps RuleEngine's default.</summary>
    public void ApplyRulesConfig(RulesConfig? rules)
    {
        // A fresh RuleEngine supplies the defaults. A limit missing now therefore goes back to the
        // default even if an earlier call had set it: a previous 25 kts taxi limit followed by a
        // null limit gives the default again.
        var defaults = new RuleEngine();
        _rules.MaxTaxiSpeedKts = rules?.MaxTaxiSpeedKts ?? defaults.MaxTaxiSpeedKts;
        _rules.LandingLightsAltFt = rules?.LandingLightsAltFt ?? defaults.LandingLightsAltFt;
        _rules.BeaconRequired = rules?.BeaconRequired ?? defaults.BeaconRequired;
        _rules.LandingLightsRequired = rules?.LandingLightsRequired ?? defaults.LandingLightsRequired;
        Log.Information("Rules applied: taxi {Taxi} kts, landing lights {Ll} ft, beacon {Beacon}, landing lights required {LlReq}",
            _rules.MaxTaxiSpeedKts, _rules.LandingLightsAltFt, _rules.BeaconRequired, _rules.LandingLightsRequired);
    }

    public void StartPreFlight(BookingInfo booking, SimBriefOfp? ofp = null)
    {
        // Clears everything from a previous flight first, so no figures, events or track points
        // carry over into the new booking.
        ResetFlight();
        ActiveBooking = booking;
        PlanData = ofp;
        Log.Information("Pre-flight: {Dep} → {Arr} (booking {Id})", booking.DepartureIcao, booking.ArrivalIcao, booking.Id);
        SetState(FlightState.PreFlight);
    }

    /// <summary>
    /// PreFlight → Tracking with the pilot's pre-flight choices: network ("OFFLINE", "VATSIM",
    /// "IVAO"), the aircraft type the pilot flies instead of the booked one (blank for none) and
    /// the weight units (kept in the plan's WeightsUnit so a resumed flight shows the same).
    /// </summary>
    public void BeginTracking(string network, string? overrideAircraftIcao, bool useKg)
    {
        // Only PreFlight may start tracking; a second call during tracking would otherwise replace
        // the flight id mid-flight.
        if (State != FlightState.PreFlight)
        {
            Log.Warning("BeginTracking ignored in state {State}", State);
            return;
        }
        // Trimmed but not recased: " vatsim " becomes "vatsim". Blank becomes "OFFLINE".
        Network = string.IsNullOrWhiteSpace(network) ? "OFFLINE" : network.Trim();
        OverrideAircraftIcao = string.IsNullOrWhiteSpace(overrideAircraftIcao) ? null : overrideAircraftIcao.Trim();
        // An empty plan is created when none was given, so the weight unit has somewhere to live
        // and is saved with the state.
        PlanData ??= new SimBriefOfp();
        PlanData.WeightsUnit = useKg ? "kgs" : "lbs";
        _flightId = Guid.NewGuid().ToString("N");
        TrackingStartUtc = DateTime.UtcNow;
        // Fuel at start and the live start wait for the first tick with simulator data.
        _needFuelStart = true;
        _needLiveStart = true;
        Log.Information("Tracking started: {Dep} → {Arr}, network {Network}, aircraft {Ac}",
            ActiveBooking?.DepartureIcao, ActiveBooking?.ArrivalIcao, Network, OverrideAircraftIcao ?? ActiveBooking?.AircraftTypeIcao);
        SetState(FlightState.Tracking);
        // Saved at once, so a crash before the first periodic save can still be resumed.
        SaveState();
    }

    /// <summary>
    /// Polls the simulator once. While tracking, the snapshot goes in this order to the phase
    /// detector, the event detector, the rule engine, the landing-rate calculator and the track
    /// log; then the flight figures, the live position and the periodic save. Null when the
    /// simulator gave no data.
    /// </summary>
    public FlightData? Tick()
    {
        // The simulator is polled in every state so the window always gets fresh data; only
        // tracking goes on past the next line.
        var d = _sim.Poll();
        if (State != FlightState.Tracking) return d;
        var now = DateTime.UtcNow;

        // On the first empty poll the simulator is marked lost and the change event is raised
        // once. Later empty polls just return null, and the flight stays in Tracking.
        if (d is null)
        {
            if (!IsSimTemporarilyLost)
            {
                IsSimTemporarilyLost = true;
                _simLostUtc = now;
                // No time passes for fuel and pauses while there is no data.
                _lastTickUtc = null;
                Log.Warning("Simulator lost while tracking — waiting for it to return");
                SimTrackingConnectionChanged?.Invoke(false);
            }
            return null;
        }
        // First data after a loss: the flag is cleared and reconnection is signalled before the
        // snapshot is processed normally.
        if (IsSimTemporarilyLost)
        {
            IsSimTemporarilyLost = false;
            Log.Information("Simulator back after {Seconds}s — tracking goes on", (int)(now - _simLostUtc).TotalSeconds);
            SimTrackingConnectionChanged?.Invoke(true);
        }

        // Seconds since the previous tick with data, e.g. 1.0 for ticks a second apart. It is 0 on
        // the first tick and on the first tick after a loss.
        var dt = _lastTickUtc is { } last ? (now - last).TotalSeconds : 0;
        _lastTickUtc = now;
        _lastData = d;
        // Refreshed every tick, so the report names the simulator and connection of the last data
        // received.
        _simType = _sim.ConnectedSim;
        _connectionType = _sim.ConnectionTypeName;
        if (_needFuelStart)
        {
            _needFuelStart = false;
            FuelStartLbs = d.FuelTotalWeightLbs;
        }

        // The previous phase is captured before Update so the rule engine is told the transition
        // from and to.
        var prev = _phase.CurrentPhase;
        var phaseChanged = _phase.Update(d);
        CurrentPhase = _phase.CurrentPhase;
        if (phaseChanged)
        {
            _rules.NotifyPhaseChange(prev, CurrentPhase);
            // Touch-and-go: the next touchdown gives the landing rate.
            if (prev == FlightPhase.Landing && CurrentPhase == FlightPhase.Climb)
            {
                _landing.ResetForGoAround();
                LandingRateFpm = null;
            }
            PhaseChanged?.Invoke(CurrentPhase);
        }

        // Detector events come first. Rule results are then injected into the same list, so Events
        // holds both in the order they were produced within a tick.
        _events.Update(d, CurrentPhase);
        foreach (var evt in _rules.Check(d, CurrentPhase))
            _events.InjectEvent(evt);

        // Update yields a rate only on a touchdown tick. LandingRateFpm is then taken from the
        // calculator's kept value, which may belong to an earlier touchdown.
        if (_landing.Update(d) is double rate)
        {
            LandingRateFpm = _landing.LandingRateFpm;
            // Landing conditions belong to the touchdown that gives the landing rate (the worst).
            if (LandingRateFpm == rate)
            {
                _landingUtc = now;
                _landingPitch = d.Pitch;
                _landingBank = d.Bank;
                _landingGForce = d.GForce;
                _landingIas = d.IndicatedAirspeedKts;
                _landingWindDir = (int)Math.Round(d.WindDirectionDeg);
                _landingWindSpeed = (int)Math.Round(d.WindSpeedKts);
            }
            // Raised for every touchdown, kept or not.
            LandingDetected?.Invoke(rate);
        }

        _track.Record(d, CurrentPhase);
        UpdateFigures(d, dt);
        SendLivePosition(d, now);

        // Complete saves on its own and moves the state to Completed. Later ticks then stop at the
        // state check above, so completion runs once.
        if (CurrentPhase == FlightPhase.Arrived)
            Complete(now);
        else if (phaseChanged || now - _lastSaveUtc >= StateSaveInterval)
            SaveState();
        return d;
    }

    public void AbortFlight()
    {
        // Live end is queued only while tracking. Reset runs at once without waiting for the
        // portal call.
        if (State == FlightState.Tracking)
            Portal("live end", _api.LiveEndAsync);
        Log.Information("Flight aborted in state {State}", State);
        Reset();
    }

    /// <summary>Back to idle: clears the flight and its persisted state (the scratchpad stays with the window).</summary>
    public void Reset()
    {
        // Clears the saved flight state too, so the interrupted flight can no longer be resumed.
        ResetFlight();
        ActiveBooking = null;
        PlanData = null;
        _store.ClearFlightState();
        SetState(FlightState.Idle);
    }

    public PirepSubmission BuildPirep()
    {
        var b = ActiveBooking;
        var plan = PlanData;
        var d = _lastData;
        // A report built before completion uses the current time as its end.
        var end = _completedUtc ?? DateTime.UtcNow;
        // End fuel falls back from the last snapshot to the last track point, then to start fuel,
        // which makes the tank drop 0.
        var fuelEnd = d?.FuelTotalWeightLbs ?? (_track.Points.Count > 0 ? _track.Points[^1].FuelTotalLbs : FuelStartLbs);
        // Distance flown is the sum of great-circle legs between consecutive track points: points
        // A, B, C give AB + BC. With fewer than two points it is 0.
        double flown = 0;
        for (int i = 1; i < _track.Points.Count; i++)
            flown += FlightPlanImportService.HaversineNm(_track.Points[i - 1].Latitude, _track.Points[i - 1].Longitude,
                                 _track.Points[i].Latitude, _track.Points[i].Longitude);

        // First picks the first non-blank value in the order given, so a pilot's override type
        // wins over booking, simulator and plan. Block time is truncated whole minutes. Flight
        // time needs both takeoff and landing times, else it is 0. Fuel used with 10000 lbs at
        // start, 7000 at end and 3200 by flow is 3200. ZFW is the simulator's total minus fuel
        // when a total weight is known, otherwise the plan's.
        return new PirepSubmission
        {
            BookingId = b is { Id: > 0 } ? b.Id : null,
            RouteId = b?.RouteId,
            AircraftIcao = First(OverrideAircraftIcao, b?.AircraftTypeIcao, d?.AircraftIcaoType, plan?.AircraftIcao),
            AircraftReg = First(b?.AircraftReg, plan?.AircraftReg, d?.AircraftRegistration),
            AircraftTitle = First(b?.AircraftName, b?.AircraftTypeName, d?.AircraftTitle),
            SimAircraftIcao = NullIfBlank(d?.AircraftIcaoType),
            SimAircraftTitle = NullIfBlank(d?.AircraftTitle),
            DepartureIcao = First(b?.DepartureIcao, plan?.DepartureIcao),
            ArrivalIcao = First(b?.ArrivalIcao, plan?.ArrivalIcao),
            AlternateIcao = NullIfBlank(plan?.AlternateIcao),
            FlightRules = NullIfBlank(plan?.FlightRules) ?? b?.FlightRules,
            PlannedDistanceNm = plan is { DistanceNm: > 0 } ? plan.DistanceNm : (double)(b?.DistanceNm ?? 0),
            ActualDistanceNm = Math.Round(flown, 1),
            BlockTimeMinutes = (int)(end - TrackingStartUtc).TotalMinutes,
            FlightTimeMinutes = TakeoffUtc is { } to && _landingUtc is { } ld ? (int)(ld - to).TotalMinutes : 0,
            FuelStartLbs = FuelStartLbs,
            FuelEndLbs = fuelEnd,
            // As the window shows it: the larger of the tank drop and the flow-integrated figure.
            FuelUsedLbs = Math.Max(FuelStartLbs - fuelEnd, FuelUsedByFlowLbs),
            Pax = plan?.Passengers ?? 0,
            CargoLbs = plan?.CargoLbs ?? 0,
            ZfwLbs = d is { TotalWeightLbs: > 0 } ? d.TotalWeightLbs - d.FuelTotalWeightLbs : plan?.ZfwLbs ?? 0,
            TowLbs = _takeoffWeight ?? 0,
            LandingRateFpm = LandingRateFpm ?? 0,
            LandingPitch = _landingPitch ?? 0,
            LandingBank = _landingBank ?? 0,
            LandingGForce = _landingGForce ?? 0,
            LandingIas = _landingIas ?? 0,
            AllLandingRates = _landing.AllLandingRates.ToList(),
            MaxAltitudeFt = (int)Math.Round(_maxAltitude),
            MaxIasKts = (int)Math.Round(_maxIas),
            MaxGsKts = (int)Math.Round(_maxGs),
            MaxVsFpm = (int)Math.Round(_maxVs),
            MinVsFpm = (int)Math.Round(_minVs),
            MaxGForce = _maxGForce,
            SimRateUsed = _simRateUsed,
            PauseCount = _pauseCount,
            PauseTotalSeconds = (int)_pauseSeconds,
            FlightPlanSource = plan?.FlightPlanSource ?? "",
            PlannedCruiseAltFt = plan is { CruiseAltitudeFt: > 0 } ? plan.CruiseAltitudeFt : null,
            CruiseSpeedKts = plan is { CruiseTasKts: > 0 } ? plan.CruiseTasKts : null,
            RouteText = NullIfBlank(plan?.RouteText),
            Simulator = _simType == SimulatorType.None ? "" : _simType.ToDisplayName(),
            ConnectionType = _connectionType ?? new PirepSubmission().ConnectionType,
            AcarsVersion = UpdateService.CurrentVersion,
            Network = Network,
            PlannedFuelLbs = plan is { FuelRampLbs: > 0 } ? plan.FuelRampLbs : null,
            PlannedBlockTimeMin = plan is { EstBlockTimeMin: > 0 } ? plan.EstBlockTimeMin : null,
            PlannedTowLbs = plan is { TowLbs: > 0 } ? plan.TowLbs : null,
            PlannedZfwLbs = plan is { ZfwLbs: > 0 } ? plan.ZfwLbs : null,
            CostIndex = plan is { CostIndex: > 0 } ? plan.CostIndex : null,
            AtcFpl = NullIfBlank(plan?.AtcFlightPlan),
            TakeoffWindDir = _takeoffWindDir,
            TakeoffWindSpeedKts = _takeoffWindSpeed,
            LandingWindDir = _landingWindDir,
            LandingWindSpeedKts = _landingWindSpeed,
            PlannedWaypoints = plan is { Waypoints.Count: > 0 } ? plan.Waypoints : null,
            // Score stays with the portal: the client has no rule for it.
            Score = null,
            TrackLog = _track.Points.Select(p => new PirepTrackPoint
            {
                Lat = p.Latitude,
                Lon = p.Longitude,
                Alt = (int)Math.Round(p.AltitudeFt),
                IndicatedAlt = (int)Math.Round(p.IndicatedAltitudeFt),
                PressureAlt = (int)Math.Round(p.PressureAltitudeFt),
                Hdg = p.HeadingMagnetic,
                Ias = (int)Math.Round(p.IndicatedAirspeedKts),
                Gs = (int)Math.Round(p.GroundSpeedKts),
                Vs = (int)Math.Round(p.VerticalSpeedFpm),
                FuelLbs = p.FuelTotalLbs,
                ApActive = p.AutopilotActive,
                Gear = p.GearPosition,
                Flaps = p.FlapsIndex,
                WindDir = (int)Math.Round(p.WindDirectionDeg),
                WindSpeed = (int)Math.Round(p.WindSpeedKts),
                Oat = p.OutsideAirTempC,
                Timestamp = p.Timestamp.ToString("o"),
                Phase = p.Phase.ToServerString()
            }).ToList(),
            // Event types in the portal's snake_case ("landing_detected" style).
            Events = _events.Events.Select(e => new PirepEventEntry
            {
                Type = JsonNamingPolicy.SnakeCaseLower.ConvertName(e.EventType.ToString()),
                Timestamp = e.Timestamp.ToString("o"),
                Phase = e.Phase,
                Data = new Dictionary<string, object>
                {
                    ["lat"] = e.Latitude, ["lon"] = e.Longitude, ["alt"] = e.AltitudeFt,
                    ["agl"] = e.AltitudeAglFt, ["indicated_alt"] = e.IndicatedAltitudeFt,
                    ["pressure_alt"] = e.PressureAltitudeFt, ["ias"] = e.IasKts, ["gs"] = e.GroundSpeedKts,
                    ["hdg"] = e.Heading, ["vs"] = e.VerticalSpeedFpm, ["value"] = e.Value, ["details"] = e.Details
                }
            }).ToList()
        };
    }

    /// <summary>The portal's reply, or null when the report could not be sent and waits on disk. Never throws.</summary>
    public async Task<PirepResponse?> SubmitPirepAsync(PirepSubmission pirep)
    {
        try
        {
            // Any exception, network or server, lands in the catch. The report is then written to
            // the store instead of being lost.
            var res = await _api.SubmitPirepAsync(pirep);
            Log.Information("PIREP submitted: {Dep} → {Arr}, flight {FlightId}", pirep.DepartureIcao, pirep.ArrivalIcao, res.FlightId);
            return res;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "PIREP submit failed — saved for deferred submission");
            _store.SavePendingPirep(pirep);
            return null;
        }
    }

    /// <summary>
    /// 0 when idle, 1 while a flush runs. CompareExchange lets only one flush run, and a second
    /// caller returns at once without waiting.
    /// </summary>
    private int _flushing;

    /// <summary>Sends the saved reports oldest first; stops at the first that fails, which stays for next time.</summary>
    public async Task FlushPendingPirepsAsync()
    {
        if (Interlocked.CompareExchange(ref _flushing, 1, 0) != 0) return;
        try
        {
            // Sorted by file name with ordinal comparison, so the order does not depend on the
            // current culture.
            foreach (var (file, pirep) in _store.LoadPendingPireps().OrderBy(p => Path.GetFileName(p.FilePath), StringComparer.Ordinal))
            {
                try
                {
                    await _api.SubmitPirepAsync(pirep);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Deferred PIREP not sent yet: {File}", Path.GetFileName(file));
                    // Stops the whole run so later reports are not sent ahead of this one; the
                    // finally block still frees the flag.
                    return;
                }
                // A file is deleted only after its send succeeded; a failed send leaves it for the
                // next flush.
                _store.DeletePendingPirep(file);
                Log.Information("Deferred PIREP sent: {Dep} → {Arr}", pirep.DepartureIcao, pirep.ArrivalIcao);
                DeferredPirepSubmitted?.Invoke($"{pirep.DepartureIcao} → {pirep.ArrivalIcao}");
            }
        }
        finally
        {
            Interlocked.Exchange(ref _flushing, 0);
        }
    }

    /// <summary>Restores the interrupted flight from disk and goes on tracking it.</summary>
    public bool TryResumeFromDisk()
    {
        // Nothing is changed when no saved state exists.
        var s = _store.LoadFlightState();
        if (s is null) return false;

        ResetFlight();
        ActiveBooking = s.Booking;
        PlanData = s.PlanData;
        Network = s.Network;
        OverrideAircraftIcao = string.IsNullOrWhiteSpace(s.OverrideAircraftIcao) ? null : s.OverrideAircraftIcao;
        _flightId = s.FlightId;
        // An unknown phase name resumes as Preflight. ForcePhase makes the detector continue from
        // the restored phase instead of starting over.
        CurrentPhase = Enum.TryParse<FlightPhase>(s.CurrentPhase, out var phase) ? phase : FlightPhase.Preflight;
        _phase.ForcePhase(CurrentPhase);
        _events.RestoreEvents(s.Events);
        _rules.RestoreState(s.Violations, s.TaxiSpeedViolations, s.BeaconViolations, s.LandingLightViolations, s.StrobeViolations);
        _track.RestorePoints(s.TrackLog);

        TrackingStartUtc = s.TrackingStartUtc;
        TakeoffUtc = s.TakeoffUtc;
        _landingUtc = s.LandingUtc;
        // ResetFlight left _needFuelStart false and nothing here raises it, so the first tick
        // keeps this restored start fuel.
        FuelStartLbs = s.FuelStartLbs;
        FuelUsedByFlowLbs = s.FuelUsedByFlowLbs;
        _maxAltitude = s.MaxAltitude;
        _maxIas = s.MaxIas;
        _maxGs = s.MaxGs;
        _maxVs = s.MaxVs;
        _minVs = s.MinVs;
        _maxGForce = s.MaxGForce;
        _pauseCount = s.PauseCount;
        _pauseSeconds = s.PauseTotalSeconds;
        _simRateUsed = s.SimRateUsed;
        // The calculator gets the saved rate back, so later touchdowns are compared against it.
        if (s.LandingRateFpm is double rate) _landing.ForceRate(rate);
        LandingRateFpm = s.LandingRateFpm;
        _landingPitch = s.LandingPitch;
        _landingBank = s.LandingBank;
        _landingGForce = s.LandingGForce;
        _landingIas = s.LandingIas;
        _landingWindDir = s.LandingWindDir;
        _landingWindSpeed = s.LandingWindSpeedKts;
        _takeoffWeight = s.TakeoffWeightLbs;
        _takeoffWindDir = s.TakeoffWindDir;
        _takeoffWindSpeed = s.TakeoffWindSpeedKts;
        AtcScratchpad = s.AtcScratchpad ?? new();

        // The portal's live flight is started again on the first tick with data.
        _needLiveStart = true;
        Log.Information("Flight resumed from disk: {Dep} → {Arr}, phase {Phase}, {Points} track points, {Events} events",
            ActiveBooking?.DepartureIcao, ActiveBooking?.ArrivalIcao, CurrentPhase, _track.Points.Count, _events.Events.Count);
        // Always resumes as Tracking. A snapshot saved by Complete carries phase Arrived, so the
        // next tick with data reaches Complete again if the detector still reports Arrived.
        SetState(FlightState.Tracking);
        return true;
    }

    /// <summary>
    /// Ends the interrupted flight on the portal (live flight, booking), then clears the saved
    /// state. The state is cleared even when the portal fails; the failure then reaches the caller.
    /// </summary>
    public async Task DiscardRecoverableStateAsync()
    {
        // The booking is read before anything is cleared, because the finally block deletes the
        // saved state.
        var booking = _store.LoadFlightState()?.Booking;
        try
        {
            await _api.LiveEndAsync();
            // Only a booking with a positive id is cancelled; the live end is attempted either
            // way.
            if (booking is { Id: > 0 })
                await _api.CancelBookingAsync(booking.Id);
            Log.Information("Interrupted flight discarded (booking {Id})", booking?.Id);
        }
        finally
        {
            _store.ClearFlightState();
        }
    }

    public void ForceStateSave()
    {
        // Outside Tracking and Completed there is no flight worth saving, so the call does
        // nothing.
        if (State is FlightState.Tracking or FlightState.Completed)
            SaveState();
    }

    /// <summary>
    /// Stored as a copy, so later edits by the caller do not change the saved state until set
    /// again.
    /// </summary>
    public void SetAtcScratchpad(AtcScratchpadState state) => AtcScratchpad = state.Clone();

    // ── Inside ──

    private void SetState(FlightState state)
    {
        // No event is raised when the state does not change.
        if (State == state) return;
        State = state;
        StateChanged?.Invoke(state);
    }

    /// <summary>Arrived: the flight is complete; the state stays on disk until the PIREP is handled.</summary>
    private void Complete(DateTime now)
    {
        // Set before saving so BuildPirep ends block time at the arrival tick.
        _completedUtc = now;
        SaveState();
        // Queued behind any live update still running, so the end reaches the portal last.
        Portal("live end", _api.LiveEndAsync);
        Log.Information("Flight completed: landing rate {Rate} fpm, {Events} events, {Violations} violations",
            LandingRateFpm, _events.Events.Count, _rules.Violations.Count);
        SetState(FlightState.Completed);
    }

    private void OnEventDetected(FlightEvent evt)
    {
        // Only the first takeoff counts, so a touch-and-go does not move the takeoff time or
        // weight. _lastData is already this tick's snapshot, since Tick sets it before the event
        // detector runs.
        if (evt.EventType == FlightEventType.Takeoff && TakeoffUtc is null)
        {
            TakeoffUtc = evt.Timestamp;
            if (_lastData is { } d)
            {
                _takeoffWeight = d.TotalWeightLbs;
                _takeoffWindDir = (int)Math.Round(d.WindDirectionDeg);
                _takeoffWindSpeed = (int)Math.Round(d.WindSpeedKts);
            }
        }
        EventOccurred?.Invoke(evt);
    }

    private void UpdateFigures(FlightData d, double dt)
    {
        // Running extremes over every tick with data; after a resume they continue from the saved
        // values.
        _maxAltitude = Math.Max(_maxAltitude, d.AltitudeFt);
        _maxIas = Math.Max(_maxIas, d.IndicatedAirspeedKts);
        _maxGs = Math.Max(_maxGs, d.GroundSpeedKts);
        _maxVs = Math.Max(_maxVs, d.VerticalSpeedFpm);
        _minVs = Math.Min(_minVs, d.VerticalSpeedFpm);
        _maxGForce = Math.Max(_maxGForce, d.GForce);
        // Same tolerance as EventDetector's SimRateChange.
        if (Math.Abs(d.SimRate - 1.0) > 0.01) _simRateUsed = true;
        if (d.Paused)
        {
            // A paused tick after a non-paused one starts a new pause. Time is added with this
            // tick's gap, which is 0 on the first tick after a loss.
            if (!_wasPaused) _pauseCount++;
            _pauseSeconds += dt;
        }
        else
        {
            // Fuel flow is per simulator hour, so sim time = wall time × sim rate.
            FuelUsedByFlowLbs += d.FuelFlowTotalPph * dt / 3600.0 * d.SimRate;
        }
        _wasPaused = d.Paused;
    }

    private void SendLivePosition(FlightData d, DateTime now)
    {
        var b = ActiveBooking;
        // Each field takes its first non-blank source, and an empty string when none is set.
        var aircraft = First(OverrideAircraftIcao, b?.AircraftTypeIcao, d.AircraftIcaoType);
        var reg = First(b?.AircraftReg, d.AircraftRegistration);
        var callsign = First(PlanData?.AtcCallsign, b?.FlightNumber);
        var dep = First(b?.DepartureIcao, PlanData?.DepartureIcao);
        var arr = First(b?.ArrivalIcao, PlanData?.ArrivalIcao);
        // The first tick with data sends the live start instead of an update and returns. The
        // first update then waits at least 5 s after it.
        if (_needLiveStart)
        {
            _needLiveStart = false;
            _lastLiveUtc = now;
            var start = new LiveStartRequest
            {
                FlightId = _flightId,
                BookingId = b is { Id: > 0 } ? b.Id : null,
                Callsign = callsign,
                AircraftIcao = aircraft,
                AircraftReg = reg,
                AircraftTitle = d.AircraftTitle,
                DepartureIcao = dep,
                ArrivalIcao = arr,
                Lat = d.Latitude,
                Lon = d.Longitude,
                Alt = (int)Math.Round(d.AltitudeFt)
            };
            Portal("live start", () => _api.LiveStartAsync(start));
            return;
        }
        // A call still running (or retrying) skips this update instead of queueing behind it.
        if (now - _lastLiveUtc < LiveUpdateInterval || !_portal.IsCompleted) return;
        _lastLiveUtc = now;
        // Remaining distance is given only when the plan carries arrival coordinates, as a
        // great-circle figure to one decimal.
        double? remaining = PlanData is { ArrivalLat: { } aLat, ArrivalLon: { } aLon }
            ? Math.Round(FlightPlanImportService.HaversineNm(d.Latitude, d.Longitude, aLat, aLon), 1) : null;
        var update = new LiveUpdateRequest
        {
            Lat = d.Latitude,
            Lon = d.Longitude,
            Alt = (int)Math.Round(d.AltitudeFt),
            IndicatedAlt = (int)Math.Round(d.IndicatedAltitudeFt),
            Hdg = d.HeadingMagnetic,
            Gs = (int)Math.Round(d.GroundSpeedKts),
            Ias = (int)Math.Round(d.IndicatedAirspeedKts),
            Vs = (int)Math.Round(d.VerticalSpeedFpm),
            FuelRemainingLbs = d.FuelTotalWeightLbs,
            DistanceRemainingNm = remaining,
            Phase = CurrentPhase.ToServerString(),
            AircraftIcao = aircraft,
            AircraftReg = reg,
            AircraftTitle = d.AircraftTitle,
            DepartureIcao = dep,
            ArrivalIcao = arr,
            Callsign = callsign
        };
        Portal("live update", () => _api.LiveUpdateAsync(update));
    }

    /// <summary>Runs a portal call after the previous one, off the tick; a failure is logged and tracking goes on.</summary>
    private void Portal(string what, Func<Task> call)
    {
        // ContinueWith with an async lambda yields a task of a task. Unwrap makes _portal finish
        // only when the call itself finishes, so the next call really waits. Exceptions are caught
        // inside, so the chain never faults and later calls still run. TaskScheduler.Default keeps
        // the calls on the thread pool.
        _portal = _portal.ContinueWith(async _ =>
        {
            try { await call(); }
            catch (Exception ex) { Log.Warning(ex, "Portal {What} failed — tracking goes on", what); }
        }, TaskScheduler.Default).Unwrap();
    }

    private void SaveState()
    {
        // The 30 s interval in Tick is measured from here, whichever path triggered the save.
        _lastSaveUtc = DateTime.UtcNow;
        // Lists are copied with ToList so the snapshot handed to the store does not change as
        // later ticks add points and events.
        _store.SaveFlightState(new FlightStateSnapshot
        {
            FlightId = _flightId,
            Booking = ActiveBooking,
            CurrentPhase = CurrentPhase.ToString(),
            TrackingStartUtc = TrackingStartUtc,
            TakeoffUtc = TakeoffUtc,
            LandingUtc = _landingUtc,
            TrackLog = _track.Points.ToList(),
            Events = _events.Events.ToList(),
            Violations = _rules.Violations.ToList(),
            Network = Network,
            OverrideAircraftIcao = OverrideAircraftIcao ?? "",
            FuelStartLbs = FuelStartLbs,
            FuelUsedByFlowLbs = FuelUsedByFlowLbs,
            MaxAltitude = _maxAltitude,
            MaxIas = _maxIas,
            MaxGs = _maxGs,
            MaxVs = _maxVs,
            MinVs = _minVs,
            MaxGForce = _maxGForce,
            PauseCount = _pauseCount,
            PauseTotalSeconds = (int)_pauseSeconds,
            SimRateUsed = _simRateUsed,
            LandingRateFpm = LandingRateFpm,
            LandingPitch = _landingPitch,
            LandingBank = _landingBank,
            LandingGForce = _landingGForce,
            LandingIas = _landingIas,
            LandingWindDir = _landingWindDir,
            LandingWindSpeedKts = _landingWindSpeed,
            TaxiSpeedViolations = _rules.TaxiSpeedViolations,
            BeaconViolations = _rules.BeaconViolations,
            LandingLightViolations = _rules.LandingLightViolations,
            TakeoffWeightLbs = _takeoffWeight,
            TakeoffWindDir = _takeoffWindDir,
            TakeoffWindSpeedKts = _takeoffWindSpeed,
            AtcScratchpad = AtcScratchpad,
            PlanData = PlanData
        });
    }

    /// <summary>Clears the parts and the flight figures for a new flight.</summary>
    private void ResetFlight()
    {
        // Flight data only. Booking, plan, state, scratchpad and the portal chain are left as they
        // are; Reset and the start paths handle those.
        _phase.Reset();
        _events.Reset();
        _rules.Reset();
        _landing.Reset();
        _track.Reset();
        CurrentPhase = FlightPhase.Preflight;
        Network = "OFFLINE";
        OverrideAircraftIcao = null;
        _flightId = "";
        _lastData = null;
        _simType = SimulatorType.None;
        _connectionType = null;
        _lastTickUtc = null;
        _completedUtc = null;
        _needFuelStart = _needLiveStart = false;
        IsSimTemporarilyLost = false;
        TrackingStartUtc = default;
        TakeoffUtc = null;
        FuelStartLbs = FuelUsedByFlowLbs = 0;
        LandingRateFpm = null;
        _landingUtc = null;
        _maxAltitude = _maxIas = _maxGs = _maxVs = _minVs = _maxGForce = 0;
        _pauseCount = 0;
        _pauseSeconds = 0;
        _wasPaused = _simRateUsed = false;
        _landingPitch = _landingBank = _landingGForce = _landingIas = null;
        _landingWindDir = _landingWindSpeed = null;
        _takeoffWeight = null;
        _takeoffWindDir = _takeoffWindSpeed = null;
    }

    /// <summary>
    /// Example: null, " " and "A320" give "A320"; all blank gives an empty string.
    /// </summary>
    private static string First(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    /// <summary>
    /// Turns blank text into null so optional report fields are sent as null rather than as empty
    /// text.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
