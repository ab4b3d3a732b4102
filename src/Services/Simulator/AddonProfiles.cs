/*
 * Maps the aircraft loaded in the simulator to a profile that lists, for each of beacon, strobe,
 * landing, taxi and nav lights and the parking brake, an L:Var name and a predicate that turns its
 * raw double into on or off. Detect matches the aircraft title against each profile's patterns,
 * and DetectByLvarProbe, used when that finds nothing, tries reading each profile's probe variable
 * through FSUIPCConnection. Both walk the same static array in order, so its order sets the
 * priority whenever several profiles could match. The shared predicate fields and the L helper
 * only build that array. The class holds no mutable state, and only the probe path touches FSUIPC.
 */
using FSUIPC;
using aldeZa.Models;

namespace aldeZa.Services.Simulator;

/// <summary>
/// Built-in catalog of known add-on aircraft + the L:Var names that
/// drive their cabin light switches.
///
/// Lookup strategy:
///   1. SimConnect delivers the aircraft TITLE string (e.g.
///      "Fenix A320 CFM"). Each profile carries a list of case-insensitive
///      substrings — first hit wins.
///   2. If no title prefix matched, the caller can probe each profile's
///      <see cref="AddonLightProfile.ProbeLvar"/> with
///      FSUIPCConnection.ReadLVar; the first one that reads without an
///      error picks the profile.
/// </summary>
public static class AddonProfiles
{
    /// <summary>
    /// Pairs an L:Var name with the predicate that decides whether its raw value means lit. One
    /// predicate instance can back many mappings, since the shared Func fields below are reused
    /// across profiles.
    /// </summary>
    private static LvarMapping L(string name, Func<double, bool> isOn)
        => new() { Name = name, IsOn = isOn };

    /// <summary>
    /// Match an SU2+ aircraft title against the profile list.
    /// Returns <c>null</c> when no profile claims this title — the caller
    /// can then fall back to <see cref="DetectByLvarProbe"/>.
    /// </summary>
    public static AddonLightProfile? Detect(string? aircraftTitle)
    {
        // A null or empty title returns null at once without scanning any profile, leaving the
        // caller to try the probe path.
        if (string.IsNullOrEmpty(aircraftTitle)) return null;
        // Both title and pattern are upper-cased with the invariant culture, which makes the match
        // case-insensitive. For example, "Fenix A320 CFM" becomes "FENIX A320 CFM", which contains
        // "FENIX", so the Fenix profile is returned.
        var t = aircraftTitle.ToUpperInvariant();
        // Profiles are tried in array order and the first hit returns at once, so an earlier entry
        // with a broader pattern claims titles that a later entry would also match.
        foreach (var p in All)
        {
            // Within a profile each pattern is tried in turn. For "iniBuilds A310-300", the A300
            // entry's "INIBUILDS A300", "INI A300" and "A300-600" all miss, then the A310 entry's
            // "INIBUILDS A310" hits.
            foreach (var pat in p.TitlePatterns)
            {
                // This is plain substring containment, not prefix or whole-word matching, so short
                // patterns such as "CRJ", "FSS" or "A310" hit anywhere in the title. Each pattern
                // is upper-cased again on every comparison.
                if (t.Contains(pat.ToUpperInvariant())) return p;
            }
        }
        // No pattern of any profile occurs in the title.
        return null;
    }

    /// <summary>
    /// Last-resort detection — call only when SimConnect title didn't
    /// match. ReadLVar blocks on the FSUIPC lock so don't hammer it.
    /// </summary>
    public static AddonLightProfile? DetectByLvarProbe()
    {
        // Same array order as Detect, so the first profile whose probe reads wins even when a
        // later profile's probe would read too. Each attempt goes through ReadLVar, so a miss
        // costs one blocking read per profile.
        foreach (var p in All)
        {
            // Profiles without a probe name are skipped. A probe need not be one of the profile's
            // mapped variables: the FBW A380X entry probes an EFIS button but reads its parking
            // brake from the A32NX lever.
            if (string.IsNullOrEmpty(p.ProbeLvar)) continue;
            // Success means only that the read did not throw. Any exception counts as the variable
            // being absent on the loaded aircraft.
            try
            {
                // The value read is discarded, so a probe variable that reads 0 still selects the
                // profile.
                _ = FSUIPCConnection.ReadLVar(p.ProbeLvar);
                return p;
            }
            catch
            {
                // LVar doesn't exist on this addon — try the next one.
            }
        }
        // Every probe threw or was skipped. The caller gets null, just as from a failed title
        // match.
        return null;
    }

    // Helpers — most addons expose light switches as 0/1 doubles, but a
    // few use 0/1/2 or 0..100 percentage.
    private static readonly Func<double, bool> On  = v => v > 0.5;
    /// <summary>
    /// Counts any value away from zero as lit, including negatives and fractions, so 0.3 and 2 read
    /// on and only values near 0 read off. On, above, instead needs more than 0.5, so it reads 0.3
    /// as off. The Fenix strobe uses NotOff.
    /// </summary>
    private static readonly Func<double, bool> NotOff = v => Math.Abs(v) > 0.001;
    /// <summary>
    /// True only near zero, for switches whose lit position is 0. The A300 and A310 landing
    /// switches and the Duke beacon and nav use it, so for them 1 and 2 both read off.
    /// </summary>
    private static readonly Func<double, bool> Eq0 = v => Math.Abs(v)       < 0.001;
    /// <summary>
    /// True only near 2. On the Fenix landing lights, 2 reads lit while 0 and 1 read off. The 0.001
    /// tolerance in these comparisons absorbs small floating-point error in the value read.
    /// </summary>
    private static readonly Func<double, bool> Eq2 = v => Math.Abs(v - 2.0) < 0.001;
    /// <summary>
    /// NotOne is for a three-position switch whose middle position 1 is off, so both 0 and 2 (such
    /// as steady and flash, or bright and dim) read as lit.
    /// </summary>
    private static readonly Func<double, bool> NotOne = v => Math.Abs(v - 1.0) >= 0.001;

    /// <summary>
    /// Must stay after the predicate fields: static initializers run in textual order, so placing
    /// this array above them would pass null delegates into L. Array order is the priority for both
    /// detection methods, and entries set only the switches they map. Some mappings reuse one
    /// L:Var. The PMDG 737 beacon and strobe read the same switch, so they always agree. The CJ3+
    /// splits one 0-100 value by threshold: 80 reads landing on and taxi off, 10 reads taxi on, and
    /// 50 reads neither.
    /// </summary>
    public static readonly AddonLightProfile[] All = new[]
    {
        // ─── A320 family ────────────────────────────────────────────────
        new AddonLightProfile
        {
            // As the first entry, any title containing "Fenix" resolves here before other profiles
            // are tested, and its probe is its own beacon switch. The inline predicates further
            // down work like the shared ones. The A350's v < 1.5 reads 0 and 1 as lit and 2 as
            // off. The Hawk beacon's |v - 1| > 0.5 reads 0 and 2 as lit and 1 as off. The TBM,
            // King Air and F-16 entries share LIGHTING_* names, so they are told apart only by
            // title or by their different probe variables.
            Name          = "Fenix A320",
            TitlePatterns = new[] { "Fenix" },
            ProbeLvar     = "S_OH_EXT_LT_BEACON",
            Beacon        = L("S_OH_EXT_LT_BEACON",     On),
            Strobe        = L("S_OH_EXT_LT_STROBE",     NotOff),
            LandingL      = L("S_OH_EXT_LT_LANDING_L",  Eq2),
            LandingR      = L("S_OH_EXT_LT_LANDING_R",  Eq2),
            Taxi          = L("S_OH_EXT_LT_NOSE",       On),
            Nav           = L("S_OH_EXT_LT_NAV_LOGO",   On),
            ParkingBrake  = L("S_MIP_PARKING_BRAKE",    On),
        },
        new AddonLightProfile
        {
            Name          = "Aerosoft CRJ",
            TitlePatterns = new[] { "CRJ", "ASCRJ" },
            ProbeLvar     = "ASCRJ_PARK_BRAKE",
            Beacon        = L("ASCRJ_EXTL_BEACON",      On),
            Strobe        = L("ASCRJ_EXTL_STROBE",      On),
            LandingL      = L("ASCRJ_OVHD_LDG_LEFT",    On),
            LandingR      = L("ASCRJ_OVHD_LDG_RIGHT",   On),
            Taxi          = L("ASCRJ_OVHD_LDG_TAXI",    On),
            Nav           = L("ASCRJ_EXTL_NAV",         On),
            ParkingBrake  = L("ASCRJ_PARK_BRAKE",       On),
        },
        // ─── IniBuilds ──────────────────────────────────────────────────
        new AddonLightProfile
        {
            // Same overhead layout as A310.
            Name          = "IniBuilds A300",
            TitlePatterns = new[] { "IniBuilds A300", "INI A300", "A300-600" },
            ProbeLvar     = "INI_BEACON_LIGHT_SWITCH",
            Beacon        = L("INI_BEACON_LIGHT_SWITCH",        On),
            Strobe        = L("INI_POTENTIOMETER_24",           NotOne),          // 0=AUTO, 1=OFF
            LandingL      = L("INI_LANDING_LIGHT_L_SWITCH",     Eq0),             // 0=AUTO, 1=ON, 2=RETR
            LandingR      = L("INI_LANDING_LIGHT_R_SWITCH",     Eq0),
            Taxi          = L("INI_TAXI_LIGHTS_SWITCH",         NotOne),          // 0=BRIGHT, 1=OFF, 2=DIM
            Nav           = L("INI_NAV_LOGO_LIGHT_SWITCH",      NotOne),          // 0=STEADY, 1=OFF, 2=FLASH
            ParkingBrake  = null,
        },
        // ─── IniBuilds A310 ────────────────────────────────────────────
        new AddonLightProfile
        {
            Name          = "IniBuilds A310",
            TitlePatterns = new[] { "IniBuilds A310", "INI A310", "A310" },
            ProbeLvar     = "A310_BEACON_LIGHT_SWITCH",
            Beacon        = L("A310_BEACON_LIGHT_SWITCH",       On),
            Strobe        = L("A310_POTENTIOMETER_24",          NotOne),
            LandingL      = L("A310_LANDING_LIGHT_L_SWITCH",    Eq0),
            LandingR      = L("A310_LANDING_LIGHT_R_SWITCH",    Eq0),
            Taxi          = L("A310_TAXI_LIGHTS_SWITCH",        NotOne),
            Nav           = L("A310_NAV_LOGO_LIGHT_SWITCH",     NotOne),
            ParkingBrake  = null,
        },
        // ─── IniBuilds A350 — single switch per light. ─────────────────
        new AddonLightProfile
        {
            Name          = "IniBuilds A350",
            TitlePatterns = new[] { "IniBuilds A350", "INI A350", "A350-900", "A350-1000" },
            ProbeLvar     = "INI_LIGHTS_BEACON",
            Beacon        = L("INI_LIGHTS_BEACON",              On),
            Strobe        = L("INI_LIGHTS_STROBE",              v => v < 1.5),    // 0=ON, 1=AUTO
            LandingL      = L("INI_LIGHTS_LANDING",             On),    // single switch, both
            Taxi          = L("INI_LIGHTS_NOSE",                v => v < 1.5),    // 0=TAXI, 1=TO/OFF, 2=LDG
            Nav           = L("INI_LIGHTS_NAV",                 On),
            ParkingBrake  = null,
        },
        new AddonLightProfile
        {
            Name          = "IniBuilds A320",
            TitlePatterns = new[] { "IniBuilds A320", "INI320" },
            ProbeLvar     = "INI_STROBE_LIGHT_SWITCH",
            // Only the strobe switch is mapped for this aircraft.
            Strobe        = L("INI_STROBE_LIGHT_SWITCH",        v => v < 1.5),
            ParkingBrake  = null,
        },
        // ─── PMDG ──────────────────────────────────────────────────────
        new AddonLightProfile
        {
            Name          = "PMDG 737",
            TitlePatterns = new[] { "PMDG 737", "PMDG737" },
            ProbeLvar     = "switch_693_73X",
            Beacon        = L("switch_124_73X", On),
            Strobe        = L("switch_124_73X", On),  // shared with beacon
            LandingL      = L("switch_113_73X", On),
            LandingR      = L("switch_114_73X", On),
            Taxi          = L("switch_117_73X", On),
            Nav           = L("switch_123_73X", On),
            ParkingBrake  = L("switch_693_73X", On),
        },
        new AddonLightProfile
        {
            Name          = "PMDG 777",
            TitlePatterns = new[] { "PMDG 777", "PMDG777", "B777" },
            ProbeLvar     = "switch_114_a",
            Beacon        = L("switch_114_a", On),
            Strobe        = L("switch_122_a", On),
            LandingL      = L("switch_22_a",  On),
            LandingR      = L("switch_24_a",  On),
            Taxi          = L("switch_121_a", On),
            Nav           = L("switch_115_a", On),
            ParkingBrake  = L("switch_515_a", On),
        },
        // ─── FlightSim Studio E1XX ─────────────────────────────────────
        new AddonLightProfile
        {
            Name          = "FSS E1XX",
            TitlePatterns = new[] { "FSS", "E170", "E175", "E190", "E195" },
            ProbeLvar     = "FSS_EXX_PARKBRAKE_BV_LEVER",
            Beacon        = L("FSS_EXX_OVHD_EXLT_RED_BCN_SWITCH", On),
            Strobe        = L("FSS_EXX_OVHD_EXLT_STROBE_SWITCH",  On),
            LandingL      = L("FSS_EXX_OVHD_EXLT_LANDING_L_SWITCH", On),
            LandingR      = L("FSS_EXX_OVHD_EXLT_LANDING_R_SWITCH", On),
            Taxi          = L("FSS_EXX_OVHD_EXLT_TAXI_NOSE_SWITCH", On),
            Nav           = L("FSS_EXX_OVHD_EXLT_NAV_SWITCH",     On),
            ParkingBrake  = L("FSS_EXX_PARKBRAKE_BV_LEVER",       On),
        },
        // ─── Leonardo MaddogX ──────────────────────────────────────────
        // Only the parking brake is mapped; the overhead lights have no
        // mapping here.
        new AddonLightProfile
        {
            Name          = "Leonardo MaddogX",
            TitlePatterns = new[] { "Leonardo", "Maddog", "MD-82", "MD-83" },
            ProbeLvar     = "vc_parking_brake_knob",
            ParkingBrake  = L("vc_parking_brake_knob", On),
        },
        // ─── TFDi MD-11 ────────────────────────────────────────────────
        new AddonLightProfile
        {
            Name          = "TFDi MD-11",
            TitlePatterns = new[] { "MD-11", "TFDi" },
            ProbeLvar     = "md11_ovhd_lts_ldg_l_sw",
            LandingL      = L("md11_ovhd_lts_ldg_l_sw",  On),
            LandingR      = L("md11_ovhd_lts_ldg_r_sw",  On),
            Taxi          = L("md11_ovhd_lts_nose_sw",   On),
        },
        // ─── FlyByWire parking brake (common) ──────────────────────────
        new AddonLightProfile
        {
            Name          = "FBW A320",
            TitlePatterns = new[] { "A32NX", "FlyByWire A320" },
            ProbeLvar     = "A32NX_PARK_BRAKE_LEVER_POS",
            ParkingBrake  = L("A32NX_PARK_BRAKE_LEVER_POS", On),
        },
        new AddonLightProfile
        {
            Name          = "FBW A380X",
            TitlePatterns = new[] { "A380X", "FlyByWire A380" },
            ProbeLvar     = "A380X_EFIS_L_ARPT_BUTTON_IS_ON",
            ParkingBrake  = L("A32NX_PARK_BRAKE_LEVER_POS", On),    // FBW reuses A32NX LVar even on 380
        },
        // ─── PMDG DC-6 ─────────────────────────────────────────────────
        new AddonLightProfile
        {
            Name          = "PMDG DC-6",
            TitlePatterns = new[] { "PMDG DC-6", "DC-6", "DC6" },
            ProbeLvar     = "dc6_041_obj",
            Beacon        = L("dc6_041_obj",                    On),
            Nav           = L("dc6_040_obj",                    On),
        },
        // ─── LivToAir CJ3+ ─────────────────────────────────────────────
        new AddonLightProfile
        {
            Name          = "LivToAir CJ3+",
            TitlePatterns = new[] { "CJ3", "Citation CJ3", "LivToAir" },
            ProbeLvar     = "AntiColl_Light_Switch",
            Beacon        = L("AntiColl_Light_Switch",          On),
            LandingL      = L("LandingTaxi_Light_Switch",       v => v > 75),    // 0-100% scale, ON when > 75%
            Taxi          = L("LandingTaxi_Light_Switch",       v => v < 25),    // TAXI when < 25%
        },
        // ─── A2A Aerostar 600 ──────────────────────────────────────────
        new AddonLightProfile
        {
            Name          = "A2A Aerostar 600",
            TitlePatterns = new[] { "Aerostar", "A2A Aerostar" },
            ProbeLvar     = "BeaconLightSwitch",
            Beacon        = L("BeaconLightSwitch",              On),
            Strobe        = L("StrobeLightSwitch",              On),
            LandingL      = L("LightLandingLeftSwitch",         On),
            LandingR      = L("LightLandingRightSwitch",        On),
            Nav           = L("NavLightSwitch",                 On),
        },
        // ─── A2A Comanche 250 ──────────────────────────────────────────
        new AddonLightProfile
        {
            Name          = "A2A Comanche 250",
            TitlePatterns = new[] { "Comanche", "PA24", "A2A Comanche" },
            ProbeLvar     = "LandingLightLeftSwitch",
            LandingL      = L("LandingLightLeftSwitch",         On),
            LandingR      = L("LandingLightRightSwitch",        On),
            Nav           = L("NavInstrLightSwitchPct",         On),
        },
        // ─── BlackSquare / generic — TBM 850 ───────────────────────────
        new AddonLightProfile
        {
            Name          = "Black Square TBM850",
            TitlePatterns = new[] { "Black Square TBM", "TBM 850", "TBM850" },
            ProbeLvar     = "var_EADI_Brightness",
            Strobe        = L("LIGHTING_STROBE_1",              On),
            LandingL      = L("LIGHTING_LANDING_1",             On),
            LandingR      = L("LIGHTING_LANDING_2",             On),
            Taxi          = L("LIGHTING_TAXI_1",                On),
            Nav           = L("LIGHTING_NAV_1",                 On),
        },
        // ─── BlackSquare King Air ──────────────────────────────────────
        new AddonLightProfile
        {
            Name          = "Black Square King Air",
            TitlePatterns = new[] { "Black Square King", "Analog King Air" },
            ProbeLvar     = "LIGHTING_BEACON_1",
            Beacon        = L("LIGHTING_BEACON_1",              On),
            Strobe        = L("LIGHTING_STROBE_1",              On),
            Nav           = L("LIGHTING_NAV_1",                 On),
        },
        // ─── BlackSquare Duke ──────────────────────────────────────────
        new AddonLightProfile
        {
            Name          = "Black Square Duke",
            TitlePatterns = new[] { "Black Square Duke", "Beechcraft Duke", "Duke B60" },
            ProbeLvar     = "var_BeaconRecogLights",
            // Duke switches: ON when the value is 0.
            Beacon        = L("var_BeaconRecogLights",          Eq0),
            Nav           = L("var_NavStrobeLights",            Eq0),
        },
        // ─── JustFlight Piper PA-28R-200 Arrow III ─────────────────────
        new AddonLightProfile
        {
            Name          = "JF Piper Arrow III",
            TitlePatterns = new[] { "Piper Arrow", "PA-28R" },
            ProbeLvar     = "CENTRE_LOWER_bcn_light",
            Beacon        = L("CENTRE_LOWER_bcn_light",          On),
            LandingL      = L("CENTRE_LOWER_ldg_light",          On),
            Strobe        = L("CENTRE_LOWER_anticol_light",      On),
        },
        // ─── JustFlight Hawk T1 Trainer ────────────────────────────────
        new AddonLightProfile
        {
            Name          = "JF Hawk T1",
            TitlePatterns = new[] { "Hawk T1", "BAe Hawk" },
            ProbeLvar     = "FWD_RIGHT_Lights_Nav",
            Beacon        = L("FWD_RIGHT_Lights_AntiCol_Lower",  v => Math.Abs(v - 1) > 0.5),    // beacon ON for anything except 1
            LandingL      = L("FWD_MAIN_LdgTaxi",                On),
            Nav           = L("FWD_RIGHT_Lights_Nav",            On),
        },
        // ─── SC Designs F-16C ──────────────────────────────────────────
        new AddonLightProfile
        {
            Name          = "SC Designs F-16C",
            TitlePatterns = new[] { "F-16", "F16C", "SC Designs F16" },
            ProbeLvar     = "Formation Lights",
            Strobe        = L("LIGHTING_STROBE_1",              On),
            LandingL      = L("LIGHTING_LANDING_1",             On),
            Nav           = L("LIGHTING_NAV_1",                 On),
        },
        // ─── SimWorks Kodiak 100 ───────────────────────────────────────
        new AddonLightProfile
        {
            Name          = "SimWorks Kodiak 100",
            TitlePatterns = new[] { "Kodiak", "SimWorks Kodiak" },
            ProbeLvar     = "SWS_LIGHTING_Switch_Light_Landing",
            LandingL      = L("SWS_LIGHTING_Switch_Light_Landing",  On),
        },
        // ─── Flysimware 414A ───────────────────────────────────────────
        new AddonLightProfile
        {
            Name          = "Flysimware 414A",
            TitlePatterns = new[] { "414A", "Flysimware 414" },
            ProbeLvar     = "LIGHT_TAXI",
            Taxi          = L("LIGHT_TAXI",                     On),
        },
    };
}
