using aldeZa.Models;

namespace aldeZa.Services.Flight;

/// <summary>
/// Periodically records track points — position, speed, altitude — while a flight is in progress.
/// 
/// Recording rules:
///   1. Never record sooner than <see cref="Interval"/> (5 s default) after the last record.
///   2. Record if <see cref="ForceInterval"/> (30 s default) has passed since the last record.
///   3. Otherwise record only if the heading has changed by at least <see cref="HeadingThreshold"/> since the last record.
/// </summary>
public class TrackLogRecorder
{
    private readonly List<TrackPoint> _points = new();
    private DateTime _lastRecord = DateTime.MinValue;
    /// <summary>
    /// NaN marks that there is no previous heading, which skips the heading test so the next
    /// allowed tick always records.
    /// </summary>
    private double _lastHeading = double.NaN;
    private DateTime _lastForced = DateTime.MinValue;

    public IReadOnlyList<TrackPoint> Points => _points;

    /// <summary>
    /// Minimum interval between records. Records faster are ignored.
    /// </summary>
    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Force a record after this interval of no recording,
    /// so the track doesn't look badly faceted during slow turns.
    /// </summary>
    public TimeSpan ForceInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Record if the heading changed by at least this many degrees since the last record.
    /// </summary>
    public double HeadingThreshold { get; set; } = 2.0;

    /// <summary>Reset all recording and heading tracking. Call before starting a new recorded leg.</summary>
    public void Reset()
    {
        _points.Clear();
        _lastRecord = DateTime.MinValue;
        _lastHeading = double.NaN;
        _lastForced = DateTime.MinValue;
    }

    /// <summary>Restore previously recorded points (crash recovery). Updates heading tracking state.</summary>
    public void RestorePoints(IEnumerable<TrackPoint> points)
    {
        // Points are appended rather than replacing the list, so call Reset first to avoid
        // duplicating an existing track.
        _points.AddRange(points);
        if (_points.Count > 0)
        {
            // Timing resumes from the last restored point, so Interval and ForceInterval count
            // from that point's timestamp.
            _lastRecord = _points[^1].Timestamp;
            _lastHeading = _points[^1].HeadingMagnetic;
            _lastForced = _lastRecord;
        }
    }

    /// <summary>
    /// Possibly record a track point for the current data.
    /// Returns the recorded point, or null if recording was skipped.
    /// Requires at least <see cref="Interval"/> since the last record; then records if the
    /// heading changed by at least <see cref="HeadingThreshold"/> or <see cref="ForceInterval"/> has passed.
    /// </summary>
    public TrackPoint? Record(FlightData d, FlightPhase phase)
    {
        var now = DateTime.UtcNow;
        // MinValue makes the elapsed time very large, so the first call after Reset passes the
        // interval check.
        var elapsed = now - _lastRecord;

        // Skip until the minimum interval has passed
        if (elapsed < Interval)
            return null;

        // Force record after ForceInterval to ensure track continuity in slow turns
        if (!double.IsNaN(_lastHeading) && (now - _lastForced) < ForceInterval)
        {
            // The difference is folded across north. Headings of 359 and 1 give a raw difference
            // of 358, which becomes 2.
            var headingDelta = Math.Abs(d.HeadingMagnetic - _lastHeading);
            if (headingDelta > 180) headingDelta = 360 - headingDelta;
            // The test is strict, so a change exactly equal to the threshold is recorded.
            if (headingDelta < HeadingThreshold)
                return null; // skip: no heading change, not forced yet
        }

        var point = new TrackPoint
        {
            Timestamp = now,
            Latitude = d.Latitude,
            Longitude = d.Longitude,
            AltitudeFt = d.AltitudeFt,
            IndicatedAltitudeFt = d.IndicatedAltitudeFt,
            PressureAltitudeFt = d.PressureAltitudeFt,
            GroundSpeedKts = d.GroundSpeedKts,
            IndicatedAirspeedKts = d.IndicatedAirspeedKts,
            HeadingMagnetic = d.HeadingMagnetic,
            VerticalSpeedFpm = d.VerticalSpeedFpm,
            Phase = phase,
            FuelTotalLbs = d.FuelTotalWeightLbs,
            OnGround = d.OnGround,
            AutopilotActive = d.AutopilotMaster,
            GearPosition = d.GearPosition,
            FlapsIndex = d.FlapsIndex,
            WindSpeedKts = d.WindSpeedKts,
            WindDirectionDeg = d.WindDirectionDeg,
            OutsideAirTempC = d.OutsideAirTempC
        };

        _points.Add(point);
        _lastRecord = now;
        _lastHeading = d.HeadingMagnetic;
        // This is set together with _lastRecord on every record, so ForceInterval is measured from
        // the most recent record of any kind.
        _lastForced = now;
        return point;
    }
}
