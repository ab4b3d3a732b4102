/*
 * Drives RuleEngine.Check with single frames and a phase, then reads back the events it raises.
 * The tests cover the consecutive-check counts, once-per-breach reporting, exemptions, grace
 * periods and per-rule counters. One engine is made per test, so counts carry over from one Check
 * to the next within a test.
 */
using Xunit;
using aldeZa.Models;
using aldeZa.Services.Flight;

namespace aldeZa.Tests;

public class RuleEngineTests
{
    private readonly RuleEngine _rules = new();

    /// <summary>
    /// A taxi frame with the engine running and beacon and landing lights on, so only the speed can
    /// raise an event here. N1 defaults to 30.
    /// </summary>
    private static FlightData Taxi(double gs, double n1 = 30) => new()
    {
        OnGround = true, GroundSpeedKts = gs, Engine1Running = true, Engine1N1 = n1, LightBeacon = true, LightLanding = true
    };

    /// <summary>
    /// An airborne frame with the beacon on and the engine running, so only the landing-light rule
    /// is in play.
    /// </summary>
    private static FlightData Air(double alt, bool landingLight, int gear = 0) => new()
    {
        AltitudeFt = alt, LightLanding = landingLight, GearPosition = gear, Engine1Running = true, LightBeacon = true
    };

    /// <summary>
    /// Reduces the events to their types. Tests that need Details call _rules.Check directly.
    /// </summary>
    private FlightEventType[] Check(FlightData d, FlightPhase phase) =>
        _rules.Check(d, phase).Select(e => e.EventType).ToArray();

    [Fact]
    public void TaxiSpeedInTaxiOutIsDebouncedAndReportedOncePerBreach()
    {
        // In TaxiOut a breach must hold for three checks in a row, so the first two checks at 40
        // kts return nothing.
        Assert.Empty(Check(Taxi(40), FlightPhase.TaxiOut));
        Assert.Empty(Check(Taxi(40), FlightPhase.TaxiOut));
        Assert.Empty(Check(Taxi(20), FlightPhase.TaxiOut));   // back under the limit: count restarts
        Assert.Empty(Check(Taxi(40), FlightPhase.TaxiOut));
        Assert.Empty(Check(Taxi(40), FlightPhase.TaxiOut));
        // The third consecutive fast check reports. The 45 kts check that follows is the same
        // breach and adds nothing, and the slow check at 20 kts ends it.
        Assert.Equal(new[] { FlightEventType.TaxiSpeedExceeded }, Check(Taxi(40), FlightPhase.TaxiOut));
        Assert.Empty(Check(Taxi(45), FlightPhase.TaxiOut));
        Assert.Empty(Check(Taxi(20), FlightPhase.TaxiOut));
        for (int i = 0; i < 2; i++) Assert.Empty(Check(Taxi(40), FlightPhase.TaxiOut));
        Assert.Equal(new[] { FlightEventType.TaxiSpeedExceeded }, Check(Taxi(40), FlightPhase.TaxiOut));
        // Both counters record two breaches, not the number of fast frames.
        Assert.Equal(2, _rules.TaxiSpeedViolations);
        Assert.Equal(2, _rules.Violations.Count);
    }

    [Fact]
    public void TaxiSpeedInTaxiInIsReportedAtOnce()
    {
        Assert.Equal(new[] { FlightEventType.TaxiSpeedExceeded }, Check(Taxi(35), FlightPhase.TaxiIn));
        Assert.Empty(Check(Taxi(35), FlightPhase.TaxiIn));
    }

    [Fact]
    public void TakeoffThrustExemptsTaxiOutSpeed()
    {
        // At 90 N1 no fast frame counts. At 65 N1 counting starts fresh and reports on the third
        // check.
        for (int i = 0; i < 5; i++) Assert.Empty(Check(Taxi(60, n1: 90), FlightPhase.TaxiOut));
        Assert.Empty(Check(Taxi(60, n1: 65), FlightPhase.TaxiOut));
        Assert.Empty(Check(Taxi(60, n1: 65), FlightPhase.TaxiOut));
        Assert.Equal(new[] { FlightEventType.TaxiSpeedExceeded }, Check(Taxi(60, n1: 65), FlightPhase.TaxiOut));
    }

    [Fact]
    public void RunwayExitGraceHoldsTaxiInSpeed()
    {
        // Reporting the Landing to TaxiIn change starts a grace during which speed is not flagged.
        _rules.NotifyPhaseChange(FlightPhase.Landing, FlightPhase.TaxiIn);
        Assert.Empty(Check(Taxi(45), FlightPhase.TaxiIn));
        Assert.Empty(Check(Taxi(25), FlightPhase.TaxiIn));   // under the limit: the grace ends early
        Assert.Equal(new[] { FlightEventType.TaxiSpeedExceeded }, Check(Taxi(45), FlightPhase.TaxiIn));
    }

    [Fact]
    public async Task BeaconOffIsFlaggedOnlyAfterTheEngineStartGrace()
    {
        var noBeacon = new FlightData { OnGround = true, Engine1Running = true };
        for (int i = 0; i < 10; i++) Assert.Empty(Check(noBeacon, FlightPhase.Preflight));   // 15 s grace from engine start
        // The grace is timed from engine start in real time, so this test really waits and takes
        // over 15 seconds.
        await Task.Delay(TimeSpan.FromSeconds(15.5));
        // After the grace, six checks in a row are needed: five are silent, the sixth reports and
        // the seventh adds nothing.
        for (int i = 0; i < 5; i++) Assert.Empty(Check(noBeacon, FlightPhase.Preflight));
        Assert.Equal(new[] { FlightEventType.BeaconLightViolation }, Check(noBeacon, FlightPhase.Preflight));
        Assert.Empty(Check(noBeacon, FlightPhase.Preflight));
        Assert.Equal(1, _rules.BeaconViolations);
    }

    [Fact]
    public void LandingLightsAreCheckedOutsideTheWindowAroundTheLimit()
    {
        for (int i = 0; i < 5; i++) Assert.Empty(Check(Air(5000, landingLight: false), FlightPhase.Approach));
        // Below the window with lights off, the sixth consecutive check reports, as with the
        // beacon.
        Assert.Equal(new[] { FlightEventType.LandingLightViolation }, Check(Air(5000, landingLight: false), FlightPhase.Approach));
        Assert.Empty(Check(Air(5000, landingLight: false), FlightPhase.Approach));
        // Inside 8500–11500 ft nothing is flagged, and the breach ends.
        for (int i = 0; i < 8; i++) Assert.Empty(Check(Air(10000, landingLight: false), FlightPhase.Climb));
        // Lights on above the window count only with the gear down.
        for (int i = 0; i < 8; i++) Assert.Empty(Check(Air(20000, landingLight: true), FlightPhase.Cruise));
        for (int i = 0; i < 5; i++) Assert.Empty(Check(Air(20000, landingLight: true, gear: 1), FlightPhase.Cruise));
        // Called directly so the test can read the event's Details text.
        var last = _rules.Check(Air(20000, landingLight: true, gear: 1), FlightPhase.Cruise);
        Assert.Equal("Landing lights on above 11500 ft", Assert.Single(last).Details);
        Assert.Equal(2, _rules.LandingLightViolations);
    }
}
