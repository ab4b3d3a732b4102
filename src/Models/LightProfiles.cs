namespace aldeZa.Models;

using System.Runtime.InteropServices;

/// <summary>
/// Maps one logical light of an add-on aircraft model to an LVAR and a
/// predicate deciding whether the light is on.
/// </summary>
public class LvarMapping
{
    /// <summary>LVAR variable name (must match what the sim exposes exactly).</summary>
    public required string Name { get; init; }

    /// <summary>
    /// Predicate evaluating against the raw LVAR value. Most LVARs are 0/1
    /// booleans but some expose enum-style integers, percent values, etc.
    /// </summary>
    public required Func<double, bool> IsOn { get; init; }
}

/// <summary>
/// A profile is selected by matching the sim's aircraft title against TitlePatterns; an unmapped
/// light is left null.
/// </summary>
public class AddonLightProfile
{
    public required string Name { get; init; }
    public required string[] TitlePatterns { get; init; }

    // Optional probe LVAR.
    public string? ProbeLvar { get; init; }

    public LvarMapping? Beacon { get; init; }
    public LvarMapping? Strobe { get; init; }
    public LvarMapping? LandingL { get; init; }
    public LvarMapping? LandingR { get; init; }
    public LvarMapping? Taxi { get; init; }
    public LvarMapping? Nav { get; init; }

    /// <summary>Optional parking brake mapping.</summary>
    public LvarMapping? ParkingBrake { get; init; }

    // True when the profile maps at least one light.
    public bool HasAnyLight =>
        Beacon is not null || Strobe is not null || LandingL is not null ||
        LandingR is not null || Taxi is not null || Nav is not null;
}
