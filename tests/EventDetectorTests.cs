/*
 * Drives EventDetector one FlightData snapshot at a time and checks which FlightEvents each update
 * appends. Events are edge-triggered: the first snapshot only sets the baseline, and later ones
 * report changes against the previous snapshot. Light changes must persist for three ticks before
 * they are reported. The detector's Events list keeps growing for the whole test, so Feed returns
 * only the slice that a single Update added.
 */
using Xunit;
using aldeZa.Models;
using aldeZa.Services.Flight;

namespace aldeZa.Tests;

public class EventDetectorTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test starts with an unseeded
    /// detector.
    /// </summary>
    private readonly EventDetector _det = new();

    /// <summary>
    /// The phase defaults to Cruise. Whatever phase is passed is stamped on the events in lower
    /// case, so the landing below carries "approach".
    /// </summary>
    private List<FlightEvent> Feed(FlightData d, FlightPhase phase = FlightPhase.Cruise)
    {
        var before = _det.Events.Count;
        _det.Update(d, phase);
        return _det.Events.Skip(before).ToList();
    }

    private static FlightEventType[] Types(List<FlightEvent> events) => events.Select(e => e.EventType).ToArray();

    [Fact]
    public void FirstSnapshotOnlySeeds()
    {
        var busy = new FlightData { Engine1Running = true, GearPosition = 0, FlapsPct = 50, LightBeacon = true,
            LightLanding = true, AutopilotMaster = true, Paused = true, SimRate = 4 };
        // Engines, lights, autopilot, pause and a sim rate of 4 are all present from the start,
        // yet the first update only seeds and the identical second one finds no edge.
        Assert.Empty(Feed(busy));
        Assert.Empty(Feed(busy));
    }

    [Fact]
    public void EdgesOfEnginesGroundGearAndFlapsAreReported()
    {
        Feed(new FlightData { OnGround = true, GearPosition = 1 });
        Assert.Equal(new[] { FlightEventType.EngineStart },
            Types(Feed(new FlightData { OnGround = true, GearPosition = 1, Engine2Running = true }, FlightPhase.TaxiOut)));
        Assert.Equal(new[] { FlightEventType.Takeoff },
            Types(Feed(new FlightData { GearPosition = 1, Engine2Running = true, GroundSpeedKts = 150 }, FlightPhase.Takeoff)));
        Assert.Equal(new[] { FlightEventType.GearUp },
            Types(Feed(new FlightData { GearPosition = 0, Engine2Running = true })));
        // Flap percentages are reported as a rounded step: 9 becomes "10", and 11.5 falls in the
        // same step, so it raises no event.
        var flaps = Feed(new FlightData { GearPosition = 0, Engine2Running = true, FlapsPct = 9 });
        Assert.Equal(FlightEventType.FlapsChange, Assert.Single(flaps).EventType);
        Assert.Equal("10", flaps[0].Value);
        Assert.Empty(Feed(new FlightData { GearPosition = 0, Engine2Running = true, FlapsPct = 11.5 }));  // same notch
        Assert.Equal(new[] { FlightEventType.GearDown },
            Types(Feed(new FlightData { GearPosition = 1, Engine2Running = true, FlapsPct = 11.5 })));
        // The Landing value is the touchdown vertical speed rounded to whole feet per minute, so
        // -182.6 becomes "-183".
        var landing = Feed(new FlightData { OnGround = true, GearPosition = 1, Engine2Running = true, FlapsPct = 11.5,
            TouchdownVsFpm = -182.6 }, FlightPhase.Approach);
        Assert.Equal(FlightEventType.Landing, Assert.Single(landing).EventType);
        Assert.Equal("-183", landing[0].Value);
        Assert.Equal("approach", landing[0].Phase);
        // With Engine2Running dropped and no other engine running, this produces EngineStop.
        Assert.Equal(new[] { FlightEventType.EngineStop },
            Types(Feed(new FlightData { OnGround = true, GearPosition = 1, FlapsPct = 11.5 }, FlightPhase.TaxiIn)));
    }

    [Fact]
    public void LightsAreReportedAfterThreeConsecutiveTicks()
    {
        Feed(new FlightData());
        Feed(new FlightData());   // the first compared tick sets the light baseline
        var on = new FlightData { LightBeacon = true, LightLanding = true };
        Assert.Empty(Feed(on));
        Assert.Empty(Feed(on));
        // Third tick with the landing light on; the beacon flickers off, which restarts its count.
        Assert.Equal(new[] { FlightEventType.LightsLandingOn }, Types(Feed(new FlightData { LightLanding = true })));
        // The beacon's count restarted on the tick it was missing, so it needs three fresh ticks:
        // two silent, then the report.
        Assert.Empty(Feed(on));
        Assert.Empty(Feed(on));
        Assert.Equal(new[] { FlightEventType.LightsBeaconOn }, Types(Feed(on)));
        // Once a light state has been reported, it is not repeated while it stays steady.
        Assert.Empty(Feed(on));
    }
}
