/*
 * Checks when TrackLogRecorder.Record adds a point. It never adds one within Interval of the last
 * point. Otherwise it adds one when the magnetic heading has turned far enough from the last
 * recorded point, or when ForceInterval has passed regardless of heading.
 */
using Xunit;
using aldeZa.Models;
using aldeZa.Services.Flight;

namespace aldeZa.Tests;

public class TrackLogRecorderTests
{
    /// <summary>
    /// Only the heading is set, so heading and time are the only factors that can decide.
    /// </summary>
    private static FlightData Hdg(double heading) => new() { HeadingMagnetic = heading };

    [Fact]
    public void NothingIsRecordedWithinTheMinimumInterval()
    {
        var rec = new TrackLogRecorder();
        Assert.NotNull(rec.Record(Hdg(90), FlightPhase.Climb));
        Assert.Null(rec.Record(Hdg(180), FlightPhase.Climb));
        Assert.Single(rec.Points);
    }

    [Fact]
    public void HeadingChangeBelowTheThresholdIsSkipped()
    {
        // Setting Interval to zero removes the minimum gap, and a one-hour ForceInterval stops
        // time from forcing a point, leaving heading alone in play.
        var rec = new TrackLogRecorder { Interval = TimeSpan.Zero, ForceInterval = TimeSpan.FromHours(1) };
        Assert.NotNull(rec.Record(Hdg(100), FlightPhase.Cruise));
        // Change is measured from the last recorded point, not the last sample. 101.5 is 1.5° from
        // 100 and is skipped, while 102 is 2° away and is kept.
        Assert.Null(rec.Record(Hdg(101.5), FlightPhase.Cruise));
        Assert.NotNull(rec.Record(Hdg(102), FlightPhase.Cruise));
        Assert.NotNull(rec.Record(Hdg(1), FlightPhase.Cruise));
        Assert.NotNull(rec.Record(Hdg(359), FlightPhase.Cruise));   // 2° across north
        // 359 to 0 is 1° across north, which is under the threshold.
        Assert.Null(rec.Record(Hdg(0), FlightPhase.Cruise));
        Assert.Equal(new double[] { 100, 102, 1, 359 }, rec.Points.Select(p => p.HeadingMagnetic));
    }

    [Theory]
    [InlineData(10, false)]
    [InlineData(31, true)]
    public void SameHeadingIsRecordedOnceTheForceIntervalHasPassed(int secondsSinceLast, bool recorded)
    {
        var rec = new TrackLogRecorder();
        // A restored point dated in the past sets the time since the last record without waiting.
        // The default ForceInterval must lie between 10 and 31 seconds.
        rec.RestorePoints([new TrackPoint { Timestamp = DateTime.UtcNow.AddSeconds(-secondsSinceLast), HeadingMagnetic = 90 }]);
        Assert.Equal(recorded, rec.Record(Hdg(90), FlightPhase.Cruise) is not null);
    }
}
