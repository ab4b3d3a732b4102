/*
 * Pins how LandingRateCalculator turns a stream of frames into landing rates. A rate is produced
 * only on the frame where the aircraft goes from airborne to on ground. Every such rate is kept in
 * AllLandingRates, and LandingRateFpm holds the hardest one since the last go-around.
 */
using Xunit;
using aldeZa.Models;
using aldeZa.Services.Flight;

namespace aldeZa.Tests;

public class LandingRateCalculatorTests
{
    private readonly LandingRateCalculator _calc = new();

    /// <summary>
    /// Feeds one airborne frame and then one on-ground frame, which is the transition Update needs
    /// before it returns a rate.
    /// </summary>
    private double? Touchdown(double vs)
    {
        Assert.Null(_calc.Update(new FlightData { OnGround = false }));
        return _calc.Update(new FlightData { OnGround = true, TouchdownVsFpm = vs });
    }

    [Fact]
    public void WorstOfSeveralTouchdownsIsKept()
    {
        Assert.Null(_calc.Update(new FlightData { OnGround = true, TouchdownVsFpm = -900 }));   // never flown yet
        Assert.Equal(-180, Touchdown(-180));
        Assert.Null(_calc.Update(new FlightData { OnGround = true, TouchdownVsFpm = -180 }));  // still rolling
        // A positive touchdown value comes back negative, so rates are kept as descents. Here 320
        // becomes -320, which is then the hardest rate.
        Assert.Equal(-320, Touchdown(320));
        Assert.Equal(-150, Touchdown(-150));
        Assert.Equal(-320, _calc.LandingRateFpm);
        Assert.Equal(new double[] { -180, -320, -150 }, _calc.AllLandingRates);
    }

    [Fact]
    public void GoAroundClearsTheRateButKeepsTheHistory()
    {
        Touchdown(-400);
        _calc.ResetForGoAround();
        Assert.Null(_calc.LandingRateFpm);
        Touchdown(-120);
        Assert.Equal(-120, _calc.LandingRateFpm);
        Assert.Equal(2, _calc.AllLandingRates.Count);
    }

    /// <summary>
    /// Each pair brackets a boundary by magnitude, and the sign makes no difference. -59.9 and 60
    /// split Butter from Smooth, and 299 and -300 split Acceptable from Hard.
    /// </summary>
    [Theory]
    [InlineData(-59.9, "Butter")]
    [InlineData(60, "Smooth")]
    [InlineData(-120, "Good")]
    [InlineData(299, "Acceptable")]
    [InlineData(-300, "Hard")]
    [InlineData(-500, "Crash Landing")]
    public void RateLandingGradesByMagnitude(double fpm, string grade) =>
        Assert.Equal(grade, LandingRateCalculator.RateLanding(fpm));
}
