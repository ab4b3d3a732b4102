using aldeZa.Models;
using Serilog;

namespace aldeZa.Services.Flight;

/// <summary>
/// Detects flight events by comparing previous and current FlightData snapshots.
/// </summary>
public class EventDetector
{
    private readonly List<FlightEvent> _events = new();
    private FlightData? _prev;
    private int _lastFlapsNotch = -1;

    // Debounce state for discrete light events.
    private const int LightConfirmTicks = 3;
    /// <summary>
    /// Measured on wall-clock UtcNow, not sim time, so a higher sim rate does not shorten it.
    /// </summary>
    private static readonly TimeSpan ParkingBrakeCooldown = TimeSpan.FromSeconds(3);
    private bool _confirmedBeacon;                // last accepted beacon state
    private bool _confirmedLanding;               // last accepted landing-light state
    private int _beaconChangeTicks;               // pending-change counter
    private int _landingChangeTicks;              // pending-change counter
    private bool _lightsInitialized;
    private DateTime _lastParkingBrakeEvent = DateTime.MinValue;

    public IReadOnlyList<FlightEvent> Events => _events;

    /// <summary>
    /// Fires every time a new event is emitted.
    /// </summary>
    public event Action<FlightEvent>? EventDetected;

    /// <summary>
    /// Inject an event from an external source.
    /// </summary>
    public void InjectEvent(FlightEvent evt)
    {
        // Bypasses Emit, so the event is stored exactly as given and its log line omits IAS.
        _events.Add(evt);
        EventDetected?.Invoke(evt);
        Log.Information("Event: {Type} at {Alt:F0}ft (phase={Phase}) {Details}",
            evt.EventType, evt.AltitudeFt, evt.Phase, evt.Details);
    }

    public void Reset()
    {
        _prev = null;
        _events.Clear();
        _lastFlapsNotch = -1;
        _lastParkingBrakeEvent = DateTime.MinValue;
        // The confirmed light states are left as they are. Clearing this flag makes the next
        // Update re-seed them from the first snapshot instead.
        _lightsInitialized = false;
        _beaconChangeTicks = _landingChangeTicks = 0;
    }

    public void RestoreEvents(IEnumerable<FlightEvent> events)
    {
        // Restored events are appended without notifying EventDetected and without logging.
        _events.AddRange(events);
    }

    public void Update(FlightData current, FlightPhase phase)
    {
        // The first snapshot after construction or Reset only seeds the baseline, so nothing is
        // ever emitted on that tick.
        if (_prev is null)
        {
            _prev = current;
            return;
        }

        // Engine start/stop
        var prevEngine = _prev.AnyEngineRunning;
        var curEngine = current.AnyEngineRunning;
        if (!prevEngine && curEngine)
            Emit(FlightEventType.EngineStart, current, phase);
        else if (prevEngine && !curEngine)
            Emit(FlightEventType.EngineStop, current, phase);

        // Parking brake (cooldown: ignores rapid toggles within 3s; suppressed when
        // GS ≥ 50kts to avoid spam during takeoff roll)
        if (_prev.ParkingBrake != current.ParkingBrake &&
            DateTime.UtcNow - _lastParkingBrakeEvent >= ParkingBrakeCooldown &&
            current.GroundSpeedKts < 50)
        {
            // The cooldown starts only when an event is emitted. A toggle dropped by the cooldown
            // or the speed check is lost, not deferred, because _prev still advances at the end of
            // Update.
            _lastParkingBrakeEvent = DateTime.UtcNow;
            if (current.ParkingBrake)
                Emit(FlightEventType.ParkingBrakeOn, current, phase);
            else
                Emit(FlightEventType.ParkingBrakeOff, current, phase);
        }

        // Takeoff (airborne after being on ground, but not during landing/taxi-in with low speed)
        if (_prev.OnGround && !current.OnGround)
        {
            // && binds tighter than ||, so this reads (not Landing and not TaxiIn) or GS ≥ 100. A
            // bounce during Landing or TaxiIn below 100 kts is not reported as a takeoff.
            if (phase != FlightPhase.Landing && phase != FlightPhase.TaxiIn ||
                current.GroundSpeedKts >= 100)
                Emit(FlightEventType.Takeoff, current, phase);
        }
        // Landing
        else if (!_prev.OnGround && current.OnGround)
        {
            // The value is the touchdown vertical speed with no decimals, for example -182.6 gives
            // "-183".
            Emit(FlightEventType.Landing, current, phase,
                value: current.TouchdownVsFpm.ToString("F0"));
        }

        // Gear events
        if (_prev.GearPosition == 1 && current.GearPosition == 0)
            Emit(FlightEventType.GearUp, current, phase);
        else if (_prev.GearPosition == 0 && current.GearPosition == 1)
            Emit(FlightEventType.GearDown, current, phase);

        // Flaps — bucket into 5% notches to ignore jitter
        var flapsNotch = (int)(Math.Round(current.FlapsPct / 5.0) * 5);
        // The first notch seen only sets the baseline, so the starting flap setting never raises
        // FlapsChange. Reset returns this to -1 to repeat that.
        if (_lastFlapsNotch < 0) _lastFlapsNotch = flapsNotch;
        if (flapsNotch != _lastFlapsNotch)
        {
            Emit(FlightEventType.FlapsChange, current, phase,
                value: flapsNotch.ToString(),
                details: $"{_lastFlapsNotch}% → {flapsNotch}%");
            _lastFlapsNotch = flapsNotch;
        }

        // Lights (beacon + landing) are debounced: we require the new state
        // to persist for 3 consecutive ticks before accepting it.
        if (!_lightsInitialized)
        {
            _confirmedBeacon = current.LightBeacon;
            _confirmedLanding = current.LightLanding;
            _lightsInitialized = true;
        }
        CheckLightDebounced(ref _confirmedBeacon, ref _beaconChangeTicks,
            current.LightBeacon, FlightEventType.LightsBeaconOn, FlightEventType.LightsBeaconOff,
            current, phase);
        CheckLightDebounced(ref _confirmedLanding, ref _landingChangeTicks,
            current.LightLanding, FlightEventType.LightsLandingOn, FlightEventType.LightsLandingOff,
            current, phase);

        // Autopilot
        if (!_prev.AutopilotMaster && current.AutopilotMaster)
            Emit(FlightEventType.AutopilotOn, current, phase);
        else if (_prev.AutopilotMaster && !current.AutopilotMaster)
            Emit(FlightEventType.AutopilotOff, current, phase);

        // Stall (airborne only)
        if (!_prev.StallWarning && current.StallWarning && current.AltitudeAglFt > 100)
            Emit(FlightEventType.Stall, current, phase);

        // Overspeed
        if (!_prev.OverspeedWarning && current.OverspeedWarning)
            Emit(FlightEventType.Overspeed, current, phase);

        // Excessive G (rising edge only)
        if (Math.Abs(current.GForce) > 2.5 && Math.Abs(_prev.GForce) <= 2.5)
            Emit(FlightEventType.ExcessiveG, current, phase, value: current.GForce.ToString("F2"));

        // Sim rate change
        if (Math.Abs(_prev.SimRate - current.SimRate) > 0.01)
            Emit(FlightEventType.SimRateChange, current, phase, value: current.SimRate.ToString("F2"));

        // Pause
        if (!_prev.Paused && current.Paused)
            Emit(FlightEventType.Pause, current, phase);

        // Crash
        if (!_prev.Crashed && current.Crashed)
            Emit(FlightEventType.Crash, current, phase);

        // Every comparison above uses the previous snapshot, so this assignment must stay last.
        _prev = current;
    }

    /// <summary>
    /// Debounced event emission for a binary state that the simulator publishes as a
    /// discrete toggle. Confirms the new state after LightConfirmTicks consecutive
    /// ticks at the new value; a tick at the old value cancels any pending change.
    /// </summary>
    private void CheckLightDebounced(ref bool confirmed, ref int changeTicks, bool curOn,
        FlightEventType onType, FlightEventType offType,
        FlightData d, FlightPhase phase)
    {
        if (curOn != confirmed)
        {
            // Counts consecutive ticks that disagree with the confirmed state. With confirmed off,
            // the inputs on, on, on emit LightsOn on the third tick. The inputs on, off, on, on,
            // on restart the count at the off tick and emit on the fifth.
            changeTicks++;
            if (changeTicks >= LightConfirmTicks)
            {
                confirmed = curOn;
                changeTicks = 0;
                if (curOn)
                    Emit(onType, d, phase);
                else
                    Emit(offType, d, phase);
            }
        }
        else
        {
            changeTicks = 0;
        }
    }

    private void Emit(FlightEventType type, FlightData d, FlightPhase phase,
        string value = "", string details = "")
    {
        var evt = new FlightEvent
        {
            EventType = type,
            Timestamp = DateTime.UtcNow,
            Latitude = d.Latitude,
            Longitude = d.Longitude,
            AltitudeFt = d.AltitudeFt,
            AltitudeAglFt = d.AltitudeAglFt,
            IndicatedAltitudeFt = d.IndicatedAltitudeFt,
            PressureAltitudeFt = d.PressureAltitudeFt,
            IasKts = d.IndicatedAirspeedKts,
            GroundSpeedKts = d.GroundSpeedKts,
            Heading = d.HeadingMagnetic,
            VerticalSpeedFpm = d.VerticalSpeedFpm,
            Phase = phase.ToServerString(),
            Value = value,
            Details = details
        };
        _events.Add(evt);
        // Handlers run synchronously inside Update. An exception thrown by a handler leaves Update
        // before _prev advances, so the same edges are compared again on the next tick.
        EventDetected?.Invoke(evt);
        Log.Information("Event: {Type} at {Alt:F0}ft {IAS:F0}kts (phase={Phase})",
            type, d.AltitudeFt, d.IndicatedAirspeedKts, phase);
    }
}
