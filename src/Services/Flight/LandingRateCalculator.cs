using aldeZa.Models;

namespace aldeZa.Services.Flight;

/// <summary>
/// Landing rate tracking. Detects every airborne → ground transition and reads the
/// sim's touchdown vertical speed snapshot (FSUIPC 0x030C).
/// Every touchdown is recorded; the worst one is kept as the landing rate.
/// </summary>
public class LandingRateCalculator
{
    public double? LandingRateFpm { get; private set; }
    public bool TouchdownJustDetected { get; private set; }

    /// <summary>All touchdowns during the flight — exposed for debugging / PIREP reporting.</summary>
    public List<double> AllLandingRates { get; } = new();

    /// <summary>
    /// Set while airborne and cleared on the first ground tick, so each touchdown is counted once;
    /// a flight starting on the ground records nothing until it has flown.
    /// </summary>
    private bool _wasAirborne;

    public void Reset()
    {
        _wasAirborne = false;
        LandingRateFpm = null;
        AllLandingRates.Clear();
        TouchdownJustDetected = false;
    }

    /// <summary>Manually set landing rate (e.g. from SimConnect event).</summary>
    public void ForceRate(double rate)
    {
        // Overwrites the worst-rate rule: a forced value replaces LandingRateFpm even when it is
        // gentler than an earlier touchdown.
        LandingRateFpm = rate;
        AllLandingRates.Add(rate);
    }

    /// <summary>
    /// Go-around: clear the current landing rate so the next touchdown is captured.
    /// Keep existing readings in the history.
    /// </summary>
    public void ResetForGoAround()
    {
        // The history is kept, so AllLandingRates still includes the rejected touchdown after a
        // go-around.
        LandingRateFpm = null;
        Serilog.Log.Information("Landing rate reset for go-around (history: {Count} touchdowns)", AllLandingRates.Count);
    }

    public double? Update(FlightData d)
    {
        // Cleared on every call, so it is true only for the single tick of the touchdown.
        TouchdownJustDetected = false;

        if (!d.OnGround)
        {
            _wasAirborne = true;
            return null;
        }

        if (!_wasAirborne) return null;

        _wasAirborne = false;
        TouchdownJustDetected = true;

        // Touchdown VS snapshot from FSUIPC 0x030C, normalized to a negative value.
        var rate = d.TouchdownVsFpm;
        // Sign is normalized so "worse" always means more negative; 250 and -250 both become -250.
        if (rate > 0)
            rate = -rate;

        Serilog.Log.Information("Landing rate from FSUIPC 0x030C: {Rate:F0} fpm (landing #{Num})",
            rate, AllLandingRates.Count + 1);

        AllLandingRates.Add(rate);
        // The lowest value wins. With touchdowns of -180 then -320, LandingRateFpm ends at -320.
        if (LandingRateFpm == null || rate < LandingRateFpm.Value)
            LandingRateFpm = rate;
        return rate;
    }

    public static string RateLanding(double fpm)
    {
        // Grading uses the magnitude, so the sign does not matter; 120 fpm exactly grades as Good,
        // since each band is strictly below its limit.
        var abs = Math.Abs(fpm);
        return abs switch
        {
            < 60  => "Butter",
            < 120 => "Smooth",
            < 200 => "Good",
            < 300 => "Acceptable",
            < 500 => "Hard",
            _     => "Crash Landing"
        };
    }
}
