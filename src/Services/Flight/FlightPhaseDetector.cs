/*
 * Advances a flight phase one telemetry sample at a time: Update picks the evaluator for
 * CurrentPhase, stores the phase it returns, and logs and reports any change. The evaluators share
 * per-transition tick counters and timestamps as instance state. Transitions that depend on them
 * need consecutive qualifying calls, and one non-qualifying sample restarts the count. Reset
 * clears all of it, while ForcePhase sets only the phase and leaves counters untouched. Arrived
 * stays put until Reset.
 */
using aldeZa.Models;

namespace aldeZa.Services.Flight;

/// <summary>
/// 10-phase flight state machine.
/// Several transitions require N consecutive ticks of supporting data (anti-flicker).
/// </summary>
public class FlightPhaseDetector
{
    // Thresholds
    private const double TaxiSpeedThreshold = 31.0;       // kts
    /// <summary>
    /// Vertical speeds between -300 and +300 fpm count as level flight for Climb and Descent. +300
    /// is also the climb rate that triggers a go-around from Approach.
    /// </summary>
    private const double ClimbVsThreshold = 300.0;         // fpm
    private const double DescentVsThreshold = -300.0;      // fpm
    /// <summary>
    /// The cruise exit band is wider than the entry band: a climb at 400 fpm neither enters cruise
    /// from Climb nor leaves Cruise.
    /// </summary>
    private const double CruiseExitClimbVs = 500.0;        // fpm — exit cruise on sustained climb
    private const double CruiseExitDescentVs = -500.0;     // fpm — exit cruise on sustained descent
    private const int CruiseExitTicksRequired = 3;         // sustained ticks to exit cruise
    /// <summary>
    /// Descent switches to Approach on the first sample below this height, with no tick count.
    /// </summary>
    private const double ApproachAglThreshold = 10000.0;   // ft
    private const double MinCruiseAglThreshold = 2000.0;   // ft
    private const double TakeoffAglThreshold = 200.0;      // ft
    /// <summary>
    /// Shared by the Climb→Cruise, Climb→Descent, Descent→Climb and Descent→Cruise transitions;
    /// aborted takeoff and go-around use a literal 3 instead.
    /// </summary>
    private const int PhaseTransitionTicksRequired = 5;    // ticks before phase change
    private const double RunwayExitHeadingDelta = 25.0;    // degrees
    private const double NearlyStoppedKts = 5.0;

    // State tracking
    private int _cruiseExitTicks;
    /// <summary>
    /// Each counter belongs to one transition and is zeroed when that transition fires.
    /// </summary>
    private int _climbToCruiseTicks;
    private int _climbToDescentTicks;
    private int _descentToCruiseTicks;
    private int _descentToClimbTicks;
    private int _approachToClimbTicks;
    private int _takeoffToTaxiTicks;
    /// <summary>
    /// These hold wall-clock UTC times, so the parked dwell is measured in real minutes rather than
    /// in ticks.
    /// </summary>
    private DateTime? _parkedWithEnginesUtc;
    private DateTime? _stoppedNoBrakeUtc;
    /// <summary>
    /// Holds the heading from the first Landing tick, the reference for detecting a runway exit.
    /// </summary>
    private double? _landingHeading;

    public FlightPhase CurrentPhase { get; private set; } = FlightPhase.Preflight;

    public void Reset()
    {
        // Every counter and timestamp must be cleared too, or a new flight could inherit partial
        // counts.
        CurrentPhase = FlightPhase.Preflight;
        _cruiseExitTicks = 0;
        _climbToCruiseTicks = 0;
        _climbToDescentTicks = 0;
        _descentToCruiseTicks = 0;
        _descentToClimbTicks = 0;
        _approachToClimbTicks = 0;
        _takeoffToTaxiTicks = 0;
        _parkedWithEnginesUtc = null;
        _stoppedNoBrakeUtc = null;
        _landingHeading = null;
    }

    /// <summary>
    /// Restore a persisted phase after app restart — skips the normal Preflight start.
    /// </summary>
    public void ForcePhase(FlightPhase phase) => CurrentPhase = phase;

    /// <summary>Processes one telemetry tick. Returns true if phase changed.</summary>
    public bool Update(FlightData d)
    {
        var prev = CurrentPhase;
        // The default arm returns the current phase for any enum value not listed.
        CurrentPhase = CurrentPhase switch
        {
            FlightPhase.Preflight  => EvalPreflight(d),
            FlightPhase.TaxiOut    => EvalTaxiOut(d),
            FlightPhase.Takeoff    => EvalTakeoff(d),
            FlightPhase.Climb      => EvalClimb(d),
            FlightPhase.Cruise     => EvalCruise(d),
            FlightPhase.Descent    => EvalDescent(d),
            FlightPhase.Approach   => EvalApproach(d),
            FlightPhase.Landing    => EvalLanding(d),
            FlightPhase.TaxiIn     => EvalTaxiIn(d),
            FlightPhase.Arrived    => FlightPhase.Arrived, // terminal state
            _                      => CurrentPhase
        };

        // Returns true only when the evaluator produced a different phase.
        if (CurrentPhase != prev)
        {
            Serilog.Log.Information("Flight phase: {From} → {To}", prev, CurrentPhase);
            return true;
        }
        return false;
    }

    // ── Phase evaluators ──

    private static FlightPhase EvalPreflight(FlightData d)
    {
        // Engine running + on ground + parking brake off → start taxi
        if (d.OnGround && d.AnyEngineRunning && !d.ParkingBrake && d.GroundSpeedKts > 2)
            return FlightPhase.TaxiOut;
        // Or simply moving on ground
        if (d.OnGround && d.AnyEngineRunning && d.GroundSpeedKts > NearlyStoppedKts)
            return FlightPhase.TaxiOut;
        // Both checks need an engine running on the ground. At 3 kts with the brake off this
        // enters TaxiOut; at 3 kts with the brake set it waits until above 5 kts.
        return FlightPhase.Preflight;
    }

    private FlightPhase EvalTaxiOut(FlightData d)
    {
        // Leaves TaxiOut on a single sample, either on the ground above 31 kts or as soon as the
        // aircraft is airborne.
        if (d.OnGround && d.GroundSpeedKts > TaxiSpeedThreshold)
            return FlightPhase.Takeoff;
        if (!d.OnGround)
            return FlightPhase.Takeoff; // Direct airborne (small runway / bush)
        return FlightPhase.TaxiOut;
    }

    private FlightPhase EvalTakeoff(FlightData d)
    {
        // Airborne but still at or below 200 ft AGL keeps the phase at Takeoff.
        if (!d.OnGround && d.AltitudeAglFt > TakeoffAglThreshold)
            return FlightPhase.Climb;

        // Aborted takeoff — back to taxi
        if (d.OnGround && d.GroundSpeedKts < TaxiSpeedThreshold)
        {
            // Three consecutive ground samples under 31 kts abort back to TaxiOut; any other
            // sample zeroes the count.
            _takeoffToTaxiTicks++;
            if (_takeoffToTaxiTicks >= 3)
            {
                _takeoffToTaxiTicks = 0;
                return FlightPhase.TaxiOut;
            }
        }
        else
            _takeoffToTaxiTicks = 0;

        return FlightPhase.Takeoff;
    }

    private FlightPhase EvalClimb(FlightData d)
    {
        // Transition to cruise when VS stabilizes below threshold + AGL above minimum
        if (d.VerticalSpeedFpm > DescentVsThreshold && d.VerticalSpeedFpm < ClimbVsThreshold
            && d.AltitudeAglFt > MinCruiseAglThreshold)
        {
            // Zeroing the opposite counter means only an unbroken run of one kind of sample
            // reaches 5. Level flight at or below 2000 ft AGL falls to the final branch and resets
            // both.
            _climbToDescentTicks = 0;
            _climbToCruiseTicks++;
            if (_climbToCruiseTicks >= PhaseTransitionTicksRequired)
            {
                _climbToCruiseTicks = 0;
                return FlightPhase.Cruise;
            }
        }
        else if (d.VerticalSpeedFpm < DescentVsThreshold)
        {
            _climbToCruiseTicks = 0;
            _climbToDescentTicks++;
            if (_climbToDescentTicks >= PhaseTransitionTicksRequired)
            {
                _climbToDescentTicks = 0;
                return FlightPhase.Descent;
            }
        }
        else
        {
            _climbToCruiseTicks = 0;
            _climbToDescentTicks = 0;
        }
        return FlightPhase.Climb;
    }

    private FlightPhase EvalCruise(FlightData d)
    {
        // Exit cruise on sustained vertical motion
        if (d.VerticalSpeedFpm < CruiseExitDescentVs || d.VerticalSpeedFpm > CruiseExitClimbVs)
        {
            _cruiseExitTicks++;
            if (_cruiseExitTicks >= CruiseExitTicksRequired)
            {
                _cruiseExitTicks = 0;
                // The direction comes from the sample that completes the count. With samples of
                // +600, -600 and -600 fpm the counter reaches 3 and the result is Descent.
                return d.VerticalSpeedFpm < CruiseExitDescentVs ? FlightPhase.Descent : FlightPhase.Climb;
            }
        }
        else
            _cruiseExitTicks = 0;

        return FlightPhase.Cruise;
    }

    private FlightPhase EvalDescent(FlightData d)
    {
        // This check comes first, so below 10000 ft AGL the vertical speed is ignored. Both
        // counters are cleared so a later Descent starts fresh.
        if (d.AltitudeAglFt < ApproachAglThreshold)
        {
            _descentToClimbTicks = 0;
            _descentToCruiseTicks = 0;
            return FlightPhase.Approach;
        }

        // Going back up
        if (d.VerticalSpeedFpm > ClimbVsThreshold && d.AltitudeAglFt > ApproachAglThreshold)
        {
            _descentToCruiseTicks = 0;
            // Five consecutive samples above +300 fpm return to Climb.
            _descentToClimbTicks++;
            if (_descentToClimbTicks >= PhaseTransitionTicksRequired)
            {
                _descentToClimbTicks = 0;
                return FlightPhase.Climb;
            }
        }
        else if (d.VerticalSpeedFpm > DescentVsThreshold && d.VerticalSpeedFpm < ClimbVsThreshold
                 && d.AltitudeAglFt > ApproachAglThreshold)
        {
            _descentToClimbTicks = 0;
            // Five consecutive level samples return to Cruise.
            _descentToCruiseTicks++;
            if (_descentToCruiseTicks >= PhaseTransitionTicksRequired)
            {
                _descentToCruiseTicks = 0;
                return FlightPhase.Cruise;
            }
        }
        else
        {
            _descentToCruiseTicks = 0;
            _descentToClimbTicks = 0;
        }
        return FlightPhase.Descent;
    }

    private FlightPhase EvalApproach(FlightData d)
    {
        // The first ground sample moves to Landing, which means the first Landing tick is the
        // touchdown sample.
        if (d.OnGround)
            return FlightPhase.Landing;

        // Go-around
        if (d.VerticalSpeedFpm > ClimbVsThreshold && d.AltitudeAglFt > TakeoffAglThreshold)
        {
            // Three consecutive samples climbing above 300 fpm and higher than 200 ft AGL count as
            // a go-around.
            _approachToClimbTicks++;
            if (_approachToClimbTicks >= 3)
            {
                _approachToClimbTicks = 0;
                return FlightPhase.Climb;
            }
        }
        else
            _approachToClimbTicks = 0;

        return FlightPhase.Approach;
    }

    /// <summary>
    /// Every exit below nulls _landingHeading, so the next landing captures its own heading and ??=
    /// keeps the first one.
    /// </summary>
    private FlightPhase EvalLanding(FlightData d)
    {
        // Capture landing heading on first tick on ground
        _landingHeading ??= d.HeadingMagnetic;

        // Go-around
        if (!d.OnGround && d.AltitudeAglFt > TakeoffAglThreshold)
        {
            _landingHeading = null;
            return FlightPhase.Climb;
        }

        // Nearly stopped
        if (d.OnGround && d.GroundSpeedKts < NearlyStoppedKts)
        {
            // Slowing below 5 kts on the ground ends the landing roll.
            _landingHeading = null;
            return FlightPhase.TaxiIn;
        }

        // Runway exit — turning off runway (heading changed >25° from landing heading)
        if (d.OnGround && HeadingDelta(_landingHeading.Value, d.HeadingMagnetic) > RunwayExitHeadingDelta)
        {
            _landingHeading = null;
            return FlightPhase.TaxiIn;
        }

        return FlightPhase.Landing;
    }

    private static double HeadingDelta(double hdg1, double hdg2)
    {
        // The result is the smallest angle between the two headings. For 350 and 10: |340| % 360 =
        // 340, which is over 180, giving 20.
        var delta = Math.Abs(hdg1 - hdg2) % 360;
        return delta > 180 ? 360 - delta : delta;
    }

    /// <summary>
    /// There are three routes to Arrived: brake set with engines off at once, brake set with
    /// engines running after 5 minutes, or stopped with the brake off after 2 minutes.
    /// </summary>
    private FlightPhase EvalTaxiIn(FlightData d)
    {
        // Parked with parking brake set and engines off
        if (d.OnGround && d.ParkingBrake && d.GroundSpeedKts < 2.0 && !d.AnyEngineRunning)
        {
            return FlightPhase.Arrived;
        }

        // Engines running but parked >5min
        if (d.OnGround && d.ParkingBrake && d.GroundSpeedKts < 2.0 && d.AnyEngineRunning)
        {
            // ??= keeps the first qualifying time. The else branch clears it, so any movement,
            // brake release or engine shutdown restarts the 5-minute wait.
            _parkedWithEnginesUtc ??= DateTime.UtcNow;
            if ((DateTime.UtcNow - _parkedWithEnginesUtc.Value).TotalMinutes >= 5.0)
                return FlightPhase.Arrived;
        }
        else
            _parkedWithEnginesUtc = null;

        // Stopped without parking brake
        if (d.OnGround && !d.ParkingBrake && d.GroundSpeedKts < 1.0)
        {
            // Stopping below 1 kt without the brake must last 2 minutes. Rolling again or setting
            // the brake clears the timer.
            _stoppedNoBrakeUtc ??= DateTime.UtcNow;
            if ((DateTime.UtcNow - _stoppedNoBrakeUtc.Value).TotalMinutes >= 2.0)
                return FlightPhase.Arrived;
        }
        else
            _stoppedNoBrakeUtc = null;

        return FlightPhase.TaxiIn;
    }
}
