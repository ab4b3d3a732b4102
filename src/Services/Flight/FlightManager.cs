using aldeZa.Models;
using aldeZa.Services.Api;
using aldeZa.Services.Simulator;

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
/// API skeleton: the bodies come with the FlightManager issue.
/// </summary>
public class FlightManager
{
    private readonly ApiService _api;
    private readonly SimulatorConnectionManager _sim;
    private readonly FlightStateStore _store;

    public FlightManager(ApiService api, SimulatorConnectionManager sim, FlightStateStore store)
    {
        _api = api;
        _sim = sim;
        _store = store;
    }

    public FlightState State { get; private set; } = FlightState.Idle;
    public FlightPhase CurrentPhase { get; private set; } = FlightPhase.Preflight;
    public BookingInfo? ActiveBooking { get; private set; }
    public SimBriefOfp? PlanData { get; private set; }
    public string Network { get; private set; } = "OFFLINE";
    public string? OverrideAircraftIcao { get; private set; }

    public IReadOnlyList<FlightEvent> Events => throw new NotImplementedException();
    public IReadOnlyList<Violation> Violations => throw new NotImplementedException();
    public IReadOnlyList<TrackPoint> TrackLog => throw new NotImplementedException();
    public DateTime TrackingStartUtc { get; private set; }
    public DateTime? TakeoffUtc { get; private set; }
    public double FuelStartLbs { get; private set; }
    public double FuelUsedByFlowLbs { get; private set; }
    public double? LandingRateFpm { get; private set; }

    public bool IsSimTemporarilyLost { get; private set; }
    public int SimDisconnectedSeconds => throw new NotImplementedException();
    public int PendingPirepCount => throw new NotImplementedException();
    public bool HasRecoverableFlight => throw new NotImplementedException();
    public AtcScratchpadState AtcScratchpad { get; private set; } = new();

    public event Action<FlightState>? StateChanged;
    public event Action<FlightPhase>? PhaseChanged;
    public event Action<FlightEvent>? EventOccurred;
    public event Action<double>? LandingDetected;
    public event Action<FlightEventType, string>? ViolationOccurred;
    public event Action<bool>? SimTrackingConnectionChanged;
    /// <summary>Raised with a short description ("EGLL → LIRF") of each deferred PIREP sent.</summary>
    public event Action<string>? DeferredPirepSubmitted;

    public void ApplyRulesConfig(RulesConfig? rules) => throw new NotImplementedException();
    public void StartPreFlight(BookingInfo booking, SimBriefOfp? ofp = null) => throw new NotImplementedException();
    /// <summary>
    /// PreFlight → Tracking with the pilot's pre-flight choices: network ("OFFLINE", "VATSIM",
    /// "IVAO"), the aircraft type the pilot flies instead of the booked one (blank for none) and
    /// the weight units (kept in the plan's WeightsUnit so a resumed flight shows the same).
    /// </summary>
    public void BeginTracking(string network, string? overrideAircraftIcao, bool useKg) => throw new NotImplementedException();
    public FlightData? Tick() => throw new NotImplementedException();
    public void AbortFlight() => throw new NotImplementedException();
    public void Reset() => throw new NotImplementedException();
    public PirepSubmission BuildPirep() => throw new NotImplementedException();
    public Task<PirepResponse?> SubmitPirepAsync(PirepSubmission pirep) => throw new NotImplementedException();
    public Task FlushPendingPirepsAsync() => throw new NotImplementedException();
    public bool TryResumeFromDisk() => throw new NotImplementedException();
    public Task DiscardRecoverableStateAsync() => throw new NotImplementedException();
    public void ForceStateSave() => throw new NotImplementedException();
    public void SetAtcScratchpad(AtcScratchpadState state) => throw new NotImplementedException();
}
