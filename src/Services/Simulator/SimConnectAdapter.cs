/*
 * Connects to a running Microsoft Flight Simulator through a SimConnect managed assembly found at
 * runtime, then reads a full FlightData snapshot once per second and raises FlightDataUpdated with
 * each one. ConnectAsync must succeed first: it finds the simulator process, loads the SDK
 * assembly and creates the SimConnect and AircraftRequests objects by reflection, opens FSUIPC if
 * it can, and starts the poll timer. Each timer tick calls GetFlightData under a lock. That method
 * reads SimVars one at a time, corrects altitude, engine and fuel values, and takes lights,
 * parking brake, ground and pause state from FSUIPC offsets or addon LVARs when FSUIPC is open.
 * Otherwise it uses SimConnect. A SimConnect COM error marks the adapter disconnected, and
 * Disconnect releases the timer, SimConnect and FSUIPC.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using Serilog;
using aldeZa.Models;

namespace aldeZa.Services.Simulator;

/// <summary>
/// Reads live flight data from MSFS via SimConnect, polled once per second.
/// Loads the SimConnect managed DLL (Microsoft.FlightSimulator.SimConnect.dll)
/// at runtime from the SDK installation. Compatible with MSFS 2020 and 2024.
/// </summary>
public class SimConnectAdapter : ISimulatorAdapter
{
    /// <summary>
    /// Typed as dynamic because the SimConnect types come from an assembly loaded at runtime, so
    /// every member call on it is resolved late.
    /// </summary>
    private dynamic? _simConnect;
    private dynamic? _aircraftRequests;
    private System.Timers.Timer? _pollTimer;
    private readonly object _pollLock = new object();
    /// <summary>
    /// Set only after SimConnect creation succeeds, and cleared by Disconnect or by a COM error
    /// during a poll. While it is false, GetFlightData returns null.
    /// </summary>
    private bool _connected;
    private SimulatorType _simType = SimulatorType.Msfs2020;
    private Assembly? _sdkAssembly;
    /// <summary>
    /// Can go false during a session when an FSUIPC read throws. From then on every poll uses the
    /// SimConnect light, brake, ground and pause variables until the next ConnectAsync.
    /// </summary>
    private bool _fsuipcConnected;
    /// <summary>
    /// Chosen again only when the aircraft title changes. It stays null when no title match or LVAR
    /// probe succeeds.
    /// </summary>
    private AddonLightProfile? _addonProfile;
    /// <summary>
    /// Makes the fuel fallback diagnostic log only once for the life of this adapter instance, even
    /// if the aircraft changes.
    /// </summary>
    private bool _fuelDiagLogged;
    /// <summary>
    /// Compared against each poll's TITLE so addon detection runs once per aircraft and not on
    /// every tick.
    /// </summary>
    private string _lastAircraftTitle = "";
    /// <summary>
    /// Starts at MinValue so the first ApplyAddonLvars call logs at once. Later calls log at most
    /// once per 60 seconds.
    /// </summary>
    private DateTime _lastLvarDiagLog = DateTime.MinValue;

    // FSUIPC lights via programmatic offsets (FSUIPCConnection.OpenFSUIPCMemMap)
    private readonly FSUIPC.Offset<ushort> _fsuipcLights = new("sc_overlay", 0x0D0C);
    /// <summary>
    /// All offsets share one group name, so the single Process call in GetFlightData refreshes them
    /// together. Their Value properties show the last processed read. The ground offset is two
    /// bytes and is exposed as a BitArray.
    /// </summary>
    private readonly FSUIPC.Offset<short>  _fsuipcParkBrake = new("sc_overlay", 0x0BC8);
    private readonly FSUIPC.Offset<short>  _fsuipcPaused = new("sc_overlay", 0x0264);
    private readonly FSUIPC.Offset<int>    _fsuipcLandingVs = new("sc_overlay", 0x030C);
    private readonly FSUIPC.Offset<System.Collections.BitArray> _fsuipcOnGround = new("sc_overlay", 0x0366, 2);

    public SimulatorType SimulatorType => _simType;
    public bool IsConnected => _connected;
    public bool IsFsuipcConnected => _fsuipcConnected;
    /// <summary>
    /// Raised from GetFlightData on a timer thread-pool thread while the poll lock is held, so
    /// handlers that touch UI must marshal themselves.
    /// </summary>
    public event Action<FlightData>? FlightDataUpdated;

    /// <summary>
    /// Runs the blocking detection and loading on a worker thread. It returns false when no
    /// simulator process or SimConnect SDK is found, and no timer is started in that case.
    /// </summary>
    public async Task<bool> ConnectAsync()
    {
        return await Task.Run(() =>
        {
            var simType = DetectMsfs();
            if (simType == null) return false;

            _simType = simType.Value;

            // On failure this returns before _connected is set, so a later GetFlightData still
            // returns null.
            if (!TryCreateSimConnect()) return false;

            _connected = true;

            // Try FSUIPC — used for lights, parking brake, pause and ground state
            try
            {
                // An FSUIPC connection that is already open is reused rather than reopened. Any
                // open failure only disables the FSUIPC paths and does not fail the connect.
                if (!FSUIPC.FSUIPCConnection.IsOpen)
                    FSUIPC.FSUIPCConnection.Open();
                _fsuipcConnected = true;
                Log.Information("FSUIPC overlay active — reading lights from FSUIPC");
            }
            catch
            {
                _fsuipcConnected = false;
                Log.Information("FSUIPC not available — using SimConnect for lights");
            }

            // System.Timers.Timer raises Elapsed on thread-pool threads, so ticks can overlap when
            // a poll takes more than a second. _pollLock serializes them.
            _pollTimer = new System.Timers.Timer(1000); // 1 Hz
            _pollTimer.Elapsed += OnPollTick;
            _pollTimer.Start();

            Log.Information("Connected to {SimType} via SimConnect", _simType);
            return true;
        });
    }

    /// <summary>
    /// Stopping the timer first prevents new ticks, but a tick already running can still finish its
    /// poll while the fields below are cleared.
    /// </summary>
    public void Disconnect()
    {
        _pollTimer?.Stop();
        _pollTimer?.Dispose();
        _pollTimer = null;

        // SimConnect.Dispose() may throw during native cleanup; ignore it.
        if (_simConnect != null)
        {
            try { _simConnect.Dispose(); }
            catch { }
            _simConnect = null;
        }

        // With this null, GetFlightData returns null straight away, including for a tick still in
        // flight.
        _aircraftRequests = null;
        _connected = false;

        // Close FSUIPC via FSUIPC.NET overlay
        if (_fsuipcConnected)
        {
            try { FSUIPC.FSUIPCConnection.Close(); } catch { }
            _fsuipcConnected = false;
        }

        Log.Information("Disconnected from SimConnect");
    }

    /// <summary>
    /// Polls all SimVars through the AircraftRequests wrapper, one call per variable.
    /// </summary>
    public FlightData? GetFlightData()
    {
        // This is a precondition: it needs a successful ConnectAsync and no COM error since then.
        // Otherwise there is no snapshot and no event.
        if (!_connected || _aircraftRequests == null) return null;

        var req = _aircraftRequests;
        if (req == null) return null;

        // Every read and every write of the detection and diagnostic fields below happens under
        // this lock, one poll at a time.
        lock (_pollLock)
        {
        try
        {

        // Helper: read a single double SimVar by name
        double Get(string name, double fallback = 0)
        {
            // Missing or unconvertible values become the fallback, but a COMException is rethrown
            // so the outer handler can treat it as a lost connection.
            try
            {
                var val = req.get(name);
                return val != null ? Convert.ToDouble(val) : fallback;
            }
            catch (Exception ex) when (ex is not COMException) { return fallback; }
        }

        var d = new FlightData
        {
            // Position
            Latitude = Get("PLANE_LATITUDE"),
            Longitude = Get("PLANE_LONGITUDE"),
            AltitudeFt = Get("PLANE_ALTITUDE"),
            AltitudeAglFt = Get("PLANE_ALT_ABOVE_GROUND"),
            IndicatedAltitudeFt = Get("INDICATED_ALTITUDE"),
            PressureAltitudeFt = Get("PRESSURE_ALTITUDE"),
        };

        // Pressure altitude sanity: some aircraft report it in metres.
        // Convert when the feet value matches true or indicated altitude and the raw value does not.
        double indicatedAlt = d.IndicatedAltitudeFt;
        // Only values above 100 are checked. Example: raw 3000 with true altitude 9800 gives 3000
        // × 3.28084 = 9842.5, which is within 1500 of 9800 while 3000 is 6800 away, so 9842.5 ft
        // is used.
        double rawPressureAlt = d.PressureAltitudeFt;
        if (rawPressureAlt > 100.0)
        {
            double pressureAltFromMetres = rawPressureAlt * 3.28084;
            bool looksLikeMetres = false;
            foreach (var referenceAlt in new[] { d.AltitudeFt, indicatedAlt })
            {
                if (referenceAlt < 500.0) continue;
                // The tolerance is the larger of 1500 ft and 10% of the reference. At 20000 ft it
                // is 2000. References below 500 ft are skipped because low values cannot tell the
                // units apart.
                double tolerance = Math.Max(1500.0, referenceAlt * 0.1);
                if (Math.Abs(pressureAltFromMetres - referenceAlt) < tolerance
                    && Math.Abs(rawPressureAlt - referenceAlt) > tolerance)
                {
                    looksLikeMetres = true;
                    break;
                }
            }
            if (looksLikeMetres) d.PressureAltitudeFt = pressureAltFromMetres;
        }

        // If pressure altitude still disagrees with the aircraft's altitude, use that instead
        double sanityAlt = d.AltitudeFt;
        // True altitude is the reference unless both altitudes exceed 500 ft and differ by more
        // than 3000. Example: indicated 10000 and true 10200 keeps 10200, and a pressure altitude
        // of 5000 is then more than max(2000, 1020) away, so it becomes 10200.
        if (indicatedAlt > 500.0 && d.AltitudeFt > 500.0 && Math.Abs(indicatedAlt - d.AltitudeFt) > 3000.0)
            sanityAlt = indicatedAlt;
        if (sanityAlt > 500.0 && Math.Abs(d.PressureAltitudeFt - sanityAlt) > Math.Max(2000.0, sanityAlt * 0.1))
            d.PressureAltitudeFt = sanityAlt;

        // Altimeter on standard pressure: report true altitude as indicated altitude
        double kohlsmanMb = Get("KOHLSMAN_SETTING_MB");
        // Only settings within 0.5 mb of 1013.25 count as standard. Example: 1013.2 replaces
        // indicated altitude with true altitude, while 1013.9 keeps the indicated reading.
        if (kohlsmanMb > 900.0 && kohlsmanMb < 1100.0 && Math.Abs(kohlsmanMb - 1013.25) < 0.5)
            d.IndicatedAltitudeFt = d.AltitudeFt;

        // Attitude
        d.HeadingTrue = Get("PLANE_HEADING_DEGREES_TRUE");
        d.HeadingMagnetic = Get("PLANE_HEADING_DEGREES_MAGNETIC");
        d.Pitch = Get("PLANE_PITCH_DEGREES");
        d.Bank = Get("PLANE_BANK_DEGREES");

        // Speeds
        d.IndicatedAirspeedKts = Get("AIRSPEED_INDICATED");
        d.TrueAirspeedKts = Get("AIRSPEED_TRUE");
        d.GroundSpeedKts = Get("GROUND_VELOCITY");
        d.VerticalSpeedFpm = Get("VERTICAL_SPEED");
        d.Mach = Get("AIRSPEED_MACH");

        // Environment
        d.WindSpeedKts = Get("AMBIENT_WIND_VELOCITY");
        d.WindDirectionDeg = Get("AMBIENT_WIND_DIRECTION");
        d.OutsideAirTempC = Get("AMBIENT_TEMPERATURE");

        // Engines — combustion flag, overridden below by N1 > 15%,
        // since some aircraft report GENERAL_ENG_COMBUSTION inconsistently.
        d.NumEngines = (int)Get("NUMBER_OF_ENGINES");
        d.Engine1Running = Get("GENERAL_ENG_COMBUSTION:1") > 0.5;
        d.Engine2Running = Get("GENERAL_ENG_COMBUSTION:2") > 0.5;
        if (d.NumEngines > 2) d.Engine3Running = Get("GENERAL_ENG_COMBUSTION:3") > 0.5;
        if (d.NumEngines > 3) d.Engine4Running = Get("GENERAL_ENG_COMBUSTION:4") > 0.5;
        d.Engine1N1 = Get("TURB_ENG_N1:1");
        d.Engine2N1 = Get("TURB_ENG_N1:2");
        if (d.NumEngines > 2) d.Engine3N1 = Get("TURB_ENG_N1:3");
        if (d.NumEngines > 3) d.Engine4N1 = Get("TURB_ENG_N1:4");

        // N1 > 15% => engine running even when the combustion flag says otherwise.
        // 15% sits above the starter-spin range (~10-12%) and below typical ground idle (~25%).
        if (!d.Engine1Running && d.Engine1N1 > 15.0) d.Engine1Running = true;
        if (!d.Engine2Running && d.Engine2N1 > 15.0) d.Engine2Running = true;
        if (d.NumEngines > 2 && !d.Engine3Running && d.Engine3N1 > 15.0) d.Engine3Running = true;
        if (d.NumEngines > 3 && !d.Engine4Running && d.Engine4N1 > 15.0) d.Engine4Running = true;

        double totalFuelFlow = 0;
        // At least engines 1 and 2 are summed even when NUMBER_OF_ENGINES reports 0 or 1. A
        // four-engine aircraft sums indices 1 to 4.
        for (int i = 1; i <= Math.Max(d.NumEngines, 2); i++)
        {
            totalFuelFlow += Get($"ENG_FUEL_FLOW_PPH:{i}");
        }
        d.FuelFlowTotalPph = totalFuelFlow;

        // Fuel — FUEL_TOTAL_QUANTITY returns gallons,
        // FUEL_TOTAL_QUANTITY_WEIGHT returns lbs directly (no conversion needed)
        d.FuelTotalGallons = Get("FUEL_TOTAL_QUANTITY");
        d.FuelTotalWeightLbs = Get("FUEL_TOTAL_QUANTITY_WEIGHT");
        d.FuelCapacityGallons = Get("FUEL_TOTAL_CAPACITY");

        // If weight is 0, fall back to sum of tank quantities × weight per gallon
        if (d.FuelTotalWeightLbs < 1.0)
        {
            double wpg = Get("FUEL_WEIGHT_PER_GALLON");
            // Example: 500 gallons across the listed tanks with FUEL_WEIGHT_PER_GALLON reading 0
            // gives 500 × 6.7 = 3350 lbs.
            if (wpg < 1.0) wpg = 6.7; // Jet-A default

            // Sum quantities of common tanks
            string[] tankVars = {
                "FUEL_TANK_CENTER_QUANTITY", "FUEL_TANK_CENTER2_QUANTITY", "FUEL_TANK_CENTER3_QUANTITY",
                "FUEL_TANK_LEFT_MAIN_QUANTITY", "FUEL_TANK_RIGHT_MAIN_QUANTITY",
                "FUEL_TANK_LEFT_AUX_QUANTITY", "FUEL_TANK_RIGHT_AUX_QUANTITY",
                "FUEL_TANK_LEFT_TIP_QUANTITY", "FUEL_TANK_RIGHT_TIP_QUANTITY",
                "FUEL_TANK_EXTERNAL1_QUANTITY", "FUEL_TANK_EXTERNAL2_QUANTITY"
            };
            double tankSum = 0;
            foreach (var tv in tankVars) tankSum += Get(tv);
            if (tankSum > 0)
            {
                d.FuelTotalWeightLbs = tankSum * wpg;
                if (d.FuelTotalGallons < 1.0) d.FuelTotalGallons = tankSum;
            }

            // Logged only on the first poll that falls back, so a long flight with zero fuel
            // weight produces one warning.
            if (!_fuelDiagLogged)
            {
                _fuelDiagLogged = true;
                Log.Warning("[Fuel-Diag] FUEL_TOTAL_QUANTITY_WEIGHT=0 for '{Title}'. wpg={Wpg:F1} tankGallons={TankGal:F1} fuelFlow={Flow:F0} finalFuelLbs={FuelLbs:F0}",
                    (object?)req.get("TITLE"), wpg, tankSum, d.FuelFlowTotalPph, d.FuelTotalWeightLbs);
            }
        }

        // Controls
        d.GearPosition = Get("GEAR_HANDLE_POSITION") > 0.5 ? 1 : 0;
        d.FlapsIndex = (int)Get("FLAPS_HANDLE_INDEX");
        d.FlapsPct = Get("TRAILING_EDGE_FLAPS_LEFT_PERCENT");
        d.SpoilerPct = Get("SPOILERS_HANDLE_POSITION");

        // Aircraft identity
        try { d.AircraftTitle = req.get("TITLE")?.ToString() ?? ""; } catch { }
        try { d.AircraftIcaoType = req.get("ATC_TYPE")?.ToString() ?? ""; } catch { }
        try { d.AircraftRegistration = req.get("ATC_ID")?.ToString() ?? ""; } catch { }

        // Fallback: if ATC_TYPE is empty or doesn't look like an ICAO type code,
        // use the ATC_MODEL SimVar instead
        if (string.IsNullOrEmpty(d.AircraftIcaoType)
            || d.AircraftIcaoType.Length > 4
            || d.AircraftIcaoType.Contains('.'))
        {
            // Runs when ATC_TYPE is empty, longer than four characters or contains a dot. Example:
            // "B738" is kept, while a seven-character value is replaced by ATC_MODEL only if that
            // is non-empty.
            try
            {
                var model = req.get("ATC_MODEL")?.ToString() ?? "";
                if (!string.IsNullOrEmpty(model))
                    d.AircraftIcaoType = model;
            }
            catch { }
        }

        // Addon aircraft LVAR detection (title-matched first, LVAR-probe fallback runs below)
        if (d.AircraftTitle != _lastAircraftTitle)
        {
            // Runs only when the title differs from the last one, so detection, probe validation
            // and LVAR probing happen once per aircraft.
            _lastAircraftTitle = d.AircraftTitle;
            _addonProfile = AddonProfiles.Detect(d.AircraftTitle);

            // Title-match validation: if a title-matched profile's probe LVAR doesn't
            // resolve (e.g. modified install where assets were renamed),
            // drop the title match and let the LVAR-probe fallback try instead of
            // reading all-zero lights for the rest of the flight.
            if (_addonProfile != null && _fsuipcConnected && !string.IsNullOrEmpty(_addonProfile.ProbeLvar))
            {
                try
                {
                    // A throw from ReadLVar is taken to mean the probe LVAR is absent. The value
                    // read is not used.
                    FSUIPC.FSUIPCConnection.ReadLVar(_addonProfile.ProbeLvar);
                }
                catch
                {
                    Log.Warning("Addon profile {Profile} title-matched for '{Title}' but probe LVAR '{Lvar}' not found — falling back to FSUIPC offsets",
                        _addonProfile.Name, d.AircraftTitle, _addonProfile.ProbeLvar);
                    _addonProfile = null;
                }
            }

            // Fallback: LVAR-based detection for aircraft without distinctive titles
            if (_addonProfile == null && _fsuipcConnected)
                _addonProfile = AddonProfiles.DetectByLvarProbe();

            // The LVAR-probe fallback runs only with FSUIPC open, so without FSUIPC only a title
            // match can yield a profile.
            if (_addonProfile != null)
            {
                // The label comes from running title detection a second time and does not track
                // which branch above produced the profile.
                var method = AddonProfiles.Detect(d.AircraftTitle) != null ? "title+probe" : "lvar-probe";
                Log.Information("Addon LVAR profile: {Profile} for '{Title}' (via {Method})",
                    _addonProfile.Name, d.AircraftTitle, method);
            }
            else
            {
                Log.Information("No addon profile for '{Title}' — standard FSUIPC offsets", d.AircraftTitle);
            }
        }

        // Lights: read from FSUIPC offsets (fastest, no LVAR needed)
        if (_fsuipcConnected)
        {
            try
            {
                // Refreshes every offset in the group in one exchange. This must come before any
                // Value is read below, including the ground and pause offsets read later in this
                // method.
                FSUIPC.FSUIPCConnection.Process("sc_overlay");

                // Bit 0 is nav, bit 1 beacon, bit 2 landing, bit 3 taxi and bit 4 strobe. Example:
                // 0x13 turns on nav, beacon and strobe.
                var l = _fsuipcLights.Value;
                d.LightNav = (l & 0x01) != 0;
                d.LightBeacon = (l & 0x02) != 0;
                d.LightLanding = (l & 0x04) != 0;
                d.LightTaxi = (l & 0x08) != 0;
                d.LightStrobe = (l & 0x10) != 0;

                // Parking brake from FSUIPC
                d.ParkingBrake = _fsuipcParkBrake.Value > 0;

                // Override lights with addon LVARs
                if (_addonProfile != null)
                    ApplyAddonLvars(d, _addonProfile);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "FSUIPC read failed — falling back to SimConnect");
                // Clearing the flag sends the ground, touchdown and pause reads below, and every
                // later poll, through SimConnect.
                _fsuipcConnected = false;
                ReadLightsFromSimConnect(d, Get);
                d.ParkingBrake = Get("BRAKE_PARKING_INDICATOR") > 0.5;
            }
        }
        else
        {
            ReadLightsFromSimConnect(d, Get);
            d.ParkingBrake = Get("BRAKE_PARKING_INDICATOR") > 0.5;
        }

        // Override: parking brake is always SET when parked (not running, not moving)
        if (!d.ParkingBrake && !d.AnyEngineRunning && d.GroundSpeedKts < 1.0)
            d.ParkingBrake = true;

        // Autopilot
        d.AutopilotMaster = Get("AUTOPILOT_MASTER") > 0.5;
        d.AutopilotHeading = Get("AUTOPILOT_HEADING_LOCK_DIR");
        d.AutopilotAltitude = Get("AUTOPILOT_ALTITUDE_LOCK_VAR");

        // Weight
        d.TotalWeightLbs = Get("TOTAL_WEIGHT");
        d.MaxGrossWeightLbs = Get("MAX_GROSS_WEIGHT");
        d.EmptyWeightLbs = Get("EMPTY_WEIGHT");

        // State — OnGround uses FSUIPC offset 0x0366 (per-wheel contact, True if
        // ANY wheel touching). Fall back to SIM_ON_GROUND if FSUIPC isn't connected.
        if (_fsuipcConnected)
        {
            // Only the first bit of the two-byte BitArray decides OnGround.
            d.OnGround = _fsuipcOnGround.Value[0];

            // FSUIPC offset 0x030C holds last-touchdown VS in m/s × 256.
            // Convert: × 60 (s→min) × 3.28084 (m→ft) ÷ 256 → ft/min, truncated.
            int rawLandingVs = _fsuipcLandingVs.Value;
            // Multiplying by 60L before scaling avoids int overflow. Example: raw −768 gives −768
            // × 60 × 3.28084 ÷ 256 = −590.55, truncated to −590 fpm.
            d.TouchdownVsFpm = Math.Truncate(rawLandingVs * 60L * 3.28084 / 256.0);
        }
        else
        {
            d.OnGround = Get("SIM_ON_GROUND") > 0.5;
        }
        d.StallWarning = Get("STALL_WARNING") > 0.5;
        d.OverspeedWarning = Get("OVERSPEED_WARNING") > 0.5;
        // The fallback of 1.0 reports a normal 1 G when the variable cannot be read, instead of 0.
        d.GForce = Get("G_FORCE", 1.0);
        d.Crashed = Get("CRASH_FLAG") > 0.5;

        // Sim state
        d.SimRate = Get("SIMULATION_RATE", 1.0);
        // With FSUIPC any nonzero pause offset means paused. Without it SIM_DISABLED is used,
        // which is a different SimVar from pause.
        if (_fsuipcConnected)
            d.Paused = _fsuipcPaused.Value != 0;
        else
            d.Paused = Get("SIM_DISABLED") > 0.5;

        // Subscribers get the same object that is returned, so changes made by a handler are
        // visible to the caller.
        FlightDataUpdated?.Invoke(d);
        return d;
        }
        catch (COMException ex)
        {
            Log.Error(ex, "SimConnect COM error — connection lost");
            // A lost connection leaves the timer running. Later ticks return null at the
            // _connected check until Disconnect or a new ConnectAsync.
            _connected = false;
            if (_fsuipcConnected)
            {
                try { FSUIPC.FSUIPCConnection.Close(); } catch { }
                _fsuipcConnected = false;
            }
            return null;
        }
        }
    }

    /// <summary>
    /// Overrides only the lights and the parking brake that the profile defines. Others keep their
    /// FSUIPC offset values. Each entry's IsOn rule turns the raw LVAR number into on or off.
    /// </summary>
    private void ApplyAddonLvars(FlightData fd, AddonLightProfile p)
    {
        try
        {
            // These stay 0 in the diagnostic log when the profile lacks that light or when the
            // read fails.
            double beaRaw = 0, lndLRaw = 0, lndRRaw = 0;
            if (p.Beacon != null)
            {
                beaRaw = ReadLVarSafe(p.Beacon.Name);
                fd.LightBeacon = p.Beacon.IsOn(beaRaw);
            }
            if (p.Strobe != null)
                fd.LightStrobe = p.Strobe.IsOn(ReadLVarSafe(p.Strobe.Name));
            if (p.LandingL != null || p.LandingR != null)
            {
                lndLRaw = p.LandingL != null ? ReadLVarSafe(p.LandingL.Name) : 0;
                lndRRaw = p.LandingR != null ? ReadLVarSafe(p.LandingR.Name) : 0;
                // Landing counts as on when either side is on. A profile may define only one side,
                // and the missing side counts as off.
                var lndL = p.LandingL != null && p.LandingL.IsOn(lndLRaw);
                var lndR = p.LandingR != null && p.LandingR.IsOn(lndRRaw);
                fd.LightLanding = lndL || lndR;
            }
            if (p.Taxi != null)
                fd.LightTaxi = p.Taxi.IsOn(ReadLVarSafe(p.Taxi.Name));
            if (p.Nav != null)
                fd.LightNav = p.Nav.IsOn(ReadLVarSafe(p.Nav.Name));
            if (p.ParkingBrake != null)
                fd.ParkingBrake = p.ParkingBrake.IsOn(ReadLVarSafe(p.ParkingBrake.Name));

            // Diagnostic: log raw LVAR values + derived on/off every 60s
            if (DateTime.UtcNow - _lastLvarDiagLog > TimeSpan.FromSeconds(60))
            {
                // Logged at most once a minute, so per-second polling does not flood the debug
                // log.
                _lastLvarDiagLog = DateTime.UtcNow;
                Log.Debug("[LVAR-Diag] {Profile}: Beacon={Beacon:F1} LandL={LandL:F1} LandR={LandR:F1} → beaconOn={BeaconOn} landingOn={LandingOn}",
                    p.Name, beaRaw, lndLRaw, lndRRaw, fd.LightBeacon, fd.LightLanding);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Addon LVAR read failed for {Profile}", p.Name);
        }
    }

    /// <summary>
    /// A missing or failing LVAR reads as 0, which the profile's IsOn rule then judges like any
    /// other value.
    /// </summary>
    private static double ReadLVarSafe(string name)
    {
        try { return FSUIPC.FSUIPCConnection.ReadLVar(name); }
        catch { return 0; }
    }

    /// <summary>
    /// Takes the poll's local Get helper as a delegate, so COMExceptions from these reads still
    /// reach GetFlightData's handler.
    /// </summary>
    private static void ReadLightsFromSimConnect(FlightData fd, Func<string, double, double> Get)
    {
        fd.LightBeacon = Get("LIGHT_BEACON", 0) > 0.5;
        fd.LightLanding = Get("LIGHT_LANDING", 0) > 0.5;
        fd.LightNav = Get("LIGHT_NAV", 0) > 0.5;
        fd.LightStrobe = Get("LIGHT_STROBE", 0) > 0.5;
        fd.LightTaxi = Get("LIGHT_TAXI", 0) > 0.5;
        // The fallback is −1, so an unreadable mask keeps the per-light values. A readable mask
        // overrides all five using the same bit layout as the FSUIPC lights offset.
        int lightMask = (int)Get("LIGHT_ON_STATES", -1);
        if (lightMask >= 0)
        {
            fd.LightNav = (lightMask & 0x01) != 0;
            fd.LightBeacon = (lightMask & 0x02) != 0;
            fd.LightLanding = (lightMask & 0x04) != 0;
            fd.LightTaxi = (lightMask & 0x08) != 0;
            fd.LightStrobe = (lightMask & 0x10) != 0;
        }
    }

    /// <summary>
    /// Exists only to call GetFlightData. The snapshot goes out through FlightDataUpdated.
    /// </summary>
    private void OnPollTick(object? sender, System.Timers.ElapsedEventArgs e)
    {
        GetFlightData();
    }

    #region SimConnect loading

    /// <summary>
    /// Returns the type of the first matching process in enumeration order, or null when none
    /// matches.
    /// </summary>
    private static SimulatorType? DetectMsfs()
    {
        SimulatorType? result = null;
        var processes = Process.GetProcesses();
        try
        {
            foreach (var p in processes)
            {
                try
                {
                    var name = p.ProcessName.ToLowerInvariant();
                    // "flightsimulator2024" is tested first because "flightsimulator" is also part
                    // of it. A process that throws, for example one that has exited, is skipped.
                    if (result == null)
                    {
                        if (name.Contains("flightsimulator2024"))
                            result = SimulatorType.Msfs2024;
                        else if (name.Contains("flightsimulator"))
                            result = SimulatorType.Msfs2020;
                    }
                }
                catch { }
            }
        }
        finally
        {
            // Every Process object from the snapshot is disposed, including ones that did not
            // match.
            foreach (var p in processes) p.Dispose();
        }
        return result;
    }

    /// <summary>
    /// On success it has set _sdkAssembly, _simConnect and _aircraftRequests. Any failure is logged
    /// and returns false without throwing.
    /// </summary>
    private bool TryCreateSimConnect()
    {
        try
        {
            _sdkAssembly = TryLoadSimConnectAssembly();
            if (_sdkAssembly == null)
            {
                Log.Warning("SimConnect SDK DLL not found");
                return false;
            }

            Log.Information("SimConnect assembly loaded: {FullName}", _sdkAssembly.FullName);

            // Types are looked up by full name because the assembly is loaded at runtime and
            // cannot be referenced at compile time.
            var simConnectType = _sdkAssembly.GetType("Microsoft.FlightSimulator.SimConnect.SimConnect");
            var acrType = _sdkAssembly.GetType("Microsoft.FlightSimulator.SimConnect.AircraftRequests");

            if (simConnectType == null || acrType == null)
            {
                // Log available types to help identify the correct namespace
                try
                {
                    var allTypes = _sdkAssembly.GetExportedTypes();
                    // Only the first 20 type names are logged, along with the total count, to keep
                    // the warning short.
                    var typeNames = string.Join(", ", allTypes.Select(t => t.FullName).Take(20));
                    Log.Warning("SimConnect types not found. SimConnect={Sc}, AircraftRequests={Ar}. " +
                        "Available types ({Count}): {Types}",
                        simConnectType != null, acrType != null,
                        allTypes.Length, typeNames);
                }
                catch (Exception refEx)
                {
                    Log.Warning(refEx, "SimConnect types not found and could not enumerate types");
                }
                return false;
            }

            // The constructor opens the SimConnect session with a zero window handle. It throws,
            // and this method returns false, when the simulator refuses the connection.
            _simConnect = Activator.CreateInstance(simConnectType, "lanrelixACARS", IntPtr.Zero, 1026, null, 0);

            // AircraftRequests wrapper serves all SimVar reads
            _aircraftRequests = Activator.CreateInstance(acrType, _simConnect, 0);
            // The AircraftRequests instance is built on the SimConnect session created just above,
            // so it must be created after it.
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SimConnect SDK not available");
            return false;
        }
    }

    /// <summary>
    /// Locates Microsoft.FlightSimulator.SimConnect.dll from known installation paths,
    /// or loads it by assembly name if already on the probing path.
    /// </summary>
    private static Assembly? TryLoadSimConnectAssembly()
    {
        // The application's own folder under local app data, listed first in the search order
        // below.
        var appDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "lanrelixACARS", "lib");

        // Step 1: Extract embedded DLLs to AppData
        ExtractEmbeddedDll("SimConnect.dll", appDataDir);
        // Extraction runs on every connect, so the local app data folder holds the embedded copies
        // before the search starts.
        ExtractEmbeddedDll("Microsoft.FlightSimulator.SimConnect.dll", appDataDir);

        // Step 2: Try loading SimConnect managed DLL from AppData or SDK paths
        var searchPaths = new[]
        {
            // Prefer AppData (extracted embedded copy)
            appDataDir,
            // MSFS 2024 SDK (default install path)
            @"C:\MSFS 2024 SDK\SimConnect SDK\lib\managed",
            // MSFS 2020 SDK (default install path)
            @"C:\MSFS SDK\SimConnect SDK\lib\managed",
            // Alternative Program Files locations
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Microsoft Flight Simulator SDK", "SimConnect SDK", "lib", "managed"),
        };

        // The first folder that contains the managed DLL wins. Later folders are not checked even
        // if loading from this one fails.
        foreach (var basePath in searchPaths)
        {
            var dllPath = Path.Combine(basePath, "Microsoft.FlightSimulator.SimConnect.dll");
            if (File.Exists(dllPath))
            {
                // Also pre-load native SimConnect.dll from the same directory
                // then from the parent SDK directory (SimConnect.dll lives one level up)
                var searchDirs = new[] { basePath, Path.GetDirectoryName(basePath) ?? basePath };
                // The parent directory is tried second. For an SDK path that is the SimConnect SDK
                // lib folder one level above managed.
                foreach (var searchDir in searchDirs)
                {
                    var nativePath = Path.Combine(searchDir, "SimConnect.dll");
                    if (File.Exists(nativePath))
                    {
                        try
                        {
                            NativeLibrary.Load(nativePath);
                            Log.Information("Pre-loaded native {Dll} from {Path}", "SimConnect.dll", searchDir);
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "Failed to pre-load native {Dll}", "SimConnect.dll");
                        }
                        // The search stops at the first native DLL found, whether the load
                        // succeeded or only logged a warning.
                        break;
                    }
                }

                Log.Information("Loading SimConnect managed DLL from {Path}", dllPath);
                // An exception from LoadFrom is not caught here. TryCreateSimConnect catches it
                // and reports that the SDK is unavailable.
                return Assembly.LoadFrom(dllPath);
            }
        }

        // Last resort: try loading by assembly name (if on probing path)
        try { return Assembly.Load("Microsoft.FlightSimulator.SimConnect"); }
        catch { return null; }
    }

    /// <summary>
    /// The manifest resource name must equal the file name. Failures are only logged, so the search
    /// goes on with the other paths.
    /// </summary>
    private static void ExtractEmbeddedDll(string resourceName, string targetDir)
    {
        try
        {
            var targetPath = Path.Combine(targetDir, resourceName);
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            // When the resource is not embedded, nothing is written and the SDK paths are searched
            // instead.
            if (stream == null) return;

            // Skip when a file of the same size is already there
            if (File.Exists(targetPath) && new FileInfo(targetPath).Length == stream.Length)
                return; // Already correct size

            // Creates the folder if needed, and File.Create overwrites any existing file whose
            // length differs from the resource.
            Directory.CreateDirectory(targetDir);
            using var fs = File.Create(targetPath);
            stream.CopyTo(fs);
            Log.Debug("Extracted embedded {Dll} to {Path}", resourceName, targetDir);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to extract embedded {Dll}", resourceName);
        }
    }

    #endregion
}
