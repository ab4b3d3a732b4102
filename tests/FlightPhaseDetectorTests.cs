/*
 * Feeds FlightPhaseDetector FlightData snapshots built by D and checks both the bool that Update
 * returns and CurrentPhase. Update returns true only on the tick the phase actually changes. Step
 * and Hold state how many consecutive ticks a condition needs before the phase moves. ForcePhase
 * lets a test begin mid-flight.
 */
using Xunit;
using aldeZa.Models;
using aldeZa.Services.Flight;

namespace aldeZa.Tests;

public class FlightPhaseDetectorTests
{
    private readonly FlightPhaseDetector _det = new();

    private static FlightData D(bool ground = false, double gs = 0, double agl = 0, double vs = 0,
        bool engines = true, bool brake = false, double hdg = 90) => new()
    {
        OnGround = ground, GroundSpeedKts = gs, AltitudeAglFt = agl, VerticalSpeedFpm = vs,
        Engine1Running = engines, ParkingBrake = brake, HeadingMagnetic = hdg
    };

    /// <summary>Feeds d n times: the phase holds for n-1 ticks and becomes `to` on the n-th.</summary>
    private void Step(FlightData d, int n, FlightPhase to)
    {
        var from = _det.CurrentPhase;
        for (int i = 1; i < n; i++)
        {
            Assert.False(_det.Update(d));
            Assert.Equal(from, _det.CurrentPhase);
        }
        Assert.True(_det.Update(d));
        Assert.Equal(to, _det.CurrentPhase);
    }

    /// <summary>
    /// Feeds d n times and asserts that no tick changes the phase.
    /// </summary>
    private void Hold(FlightData d, int n)
    {
        var from = _det.CurrentPhase;
        for (int i = 0; i < n; i++) Assert.False(_det.Update(d));
        Assert.Equal(from, _det.CurrentPhase);
    }

    [Fact]
    public void WholeFlightRunsThroughEveryPhase()
    {
        // A parked aircraft with engines off and the brake set stays in its starting phase.
        Hold(D(ground: true, engines: false, brake: true), 3);
        // A ground speed of 10 kts leaves the start phase in a single tick. At 20 kts the aircraft
        // is still taxiing; at 40 kts it moves to Takeoff.
        Step(D(ground: true, gs: 10), 1, FlightPhase.TaxiOut);
        Hold(D(ground: true, gs: 20), 2);
        Step(D(ground: true, gs: 40), 1, FlightPhase.Takeoff);
        // Airborne at 150 ft AGL stays in Takeoff. Reaching 500 ft while climbing switches to
        // Climb.
        Hold(D(agl: 150, vs: 1500), 2);
        Step(D(agl: 500, vs: 1500), 1, FlightPhase.Climb);
        // Five level ticks in a row; a climbing tick restarts the streak.
        Hold(D(agl: 30000, vs: 0), 4);
        Hold(D(agl: 30000, vs: 1500), 1);
        Step(D(agl: 30000, vs: 0), 5, FlightPhase.Cruise);
        // Three ticks of firm descent; a level tick restarts the streak.
        Hold(D(agl: 30000, vs: -1000), 2);
        Hold(D(agl: 30000, vs: -200), 1);
        Step(D(agl: 29000, vs: -1000), 3, FlightPhase.Descent);
        // At 12000 ft AGL the phase is still Descent, and at 9000 ft it becomes Approach, so the
        // boundary lies between those heights.
        Hold(D(agl: 12000, vs: -1000), 3);
        Step(D(agl: 9000, vs: -1000), 1, FlightPhase.Approach);
        Hold(D(agl: 50, vs: -700), 3);
        // Touching down at 130 kts enters Landing on the first ground tick.
        Step(D(ground: true, gs: 130), 1, FlightPhase.Landing);
        // At 60 kts the phase stays Landing. Slowing to 15 kts with the heading 50 degrees off the
        // runway's 90 ends it.
        Hold(D(ground: true, gs: 60, hdg: 100), 2);
        Step(D(ground: true, gs: 15, hdg: 140), 1, FlightPhase.TaxiIn);   // turned off the runway
        Hold(D(ground: true, gs: 12), 3);
        // Engines off with the brake set ends the flight in Arrived.
        Step(D(ground: true, engines: false, brake: true), 1, FlightPhase.Arrived);
        // Arrived is final: even a climbing airborne snapshot leaves it unchanged.
        Hold(D(agl: 5000, vs: 2000), 1);
    }

    [Fact]
    public void LandingStopsIntoTaxiInWhenNearlyStopped()
    {
        _det.ForcePhase(FlightPhase.Landing);
        Hold(D(ground: true, gs: 40), 2);
        // At 3 kts, Landing moves to TaxiIn with no change of heading; being nearly stopped is
        // enough.
        Step(D(ground: true, gs: 3), 1, FlightPhase.TaxiIn);
    }

    [Fact]
    public void GoAroundFromApproachNeedsThreeClimbingTicks()
    {
        _det.ForcePhase(FlightPhase.Approach);
        Hold(D(agl: 800, vs: 1500), 2);
        Hold(D(agl: 800, vs: 0), 1);
        // The level tick restarted the count, so three fresh climbing ticks are needed for the
        // go-around.
        Step(D(agl: 900, vs: 1500), 3, FlightPhase.Climb);
    }

    [Fact]
    public void AbortedTakeoffReturnsToTaxiOutAfterThreeSlowTicks()
    {
        Step(D(ground: true, gs: 10), 1, FlightPhase.TaxiOut);
        Step(D(ground: true, gs: 60), 1, FlightPhase.Takeoff);
        // Two ticks at 25 kts, then one at 45 kts that restarts the count, so three slow ticks in
        // a row are needed to return to TaxiOut.
        Hold(D(ground: true, gs: 25), 2);
        Hold(D(ground: true, gs: 45), 1);
        Step(D(ground: true, gs: 20), 3, FlightPhase.TaxiOut);
    }
}
