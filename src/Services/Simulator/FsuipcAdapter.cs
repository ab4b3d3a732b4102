using FSUIPC;
using aldeZa.Models;
using System.Diagnostics;
using Serilog;

namespace aldeZa.Services.Simulator;

/// <summary>
/// FSUIPC-based adapter for MSFS 2020 and 2024.
/// Reads all flight data from the simulator's internal variables
/// via FSUIPC and returns a FlightData snapshot.
/// </summary>
public class FsuipcAdapter : ISimulatorAdapter
{
    public SimulatorType SimulatorType { get; private set; } = SimulatorType.Msfs2024;

    private bool _connected;
    private System.Timers.Timer? _pollTimer;
    private readonly object _pollLock = new();
    private string? _lastAircraftTitle;
    private AddonLightProfile? _addonProfile;

    // FSUIPC offset definitions
    private readonly Offset<long> _lat = new(0x0560);           // Latitude (× 90 / (10001750 × 65536 × 65536))
    private readonly Offset<long> _lon = new(0x0568);           // Longitude (deg × 360 / (1<<64))
    private readonly Offset<long> _altMsl = new(0x0570);        // Altitude MSL (metres × 65536 × 65536)
    private readonly Offset<int>  _indicatedAlt = new(0x3324);  // Altimeter reading (feet)
    private readonly Offset<double> _pressureAlt = new(0x34B0); // Pressure altitude (metres)
    private readonly Offset<int>  _groundAlt = new(0x0020);     // Ground altitude (metres × 256)
    private readonly Offset<uint> _hdgTrue = new(0x0580);       // True heading
    private readonly Offset<short> _magVar = new(0x02A0);       // Magnetic variation (360 × actual / 65536)
    private readonly Offset<int>  _ias = new(0x02BC);           // IAS (knots × 128)
    private readonly Offset<int>  _tas = new(0x02B8);           // TAS (knots × 128)
    private readonly Offset<int>  _gs = new(0x02B4);            // Ground speed (m/s × 65536)
    private readonly Offset<int>  _vs = new(0x02C8);            // Vertical speed (m/s × 256)
    private readonly Offset<ushort> _mach = new(0x11C6);        // Mach (×20480)
    private readonly Offset<int>  _pitch = new(0x0578);         // Pitch (360 × actual / (1<<32))
    private readonly Offset<int>  _bank = new(0x057C);          // Bank (360 × actual / (1<<32))
    private readonly Offset<ushort> _numEngines = new(0x0AEC);  // Number of engines
    private readonly Offset<ushort> _eng1Comb = new(0x0894);    // Engine 1 combustion
    private readonly Offset<ushort> _eng2Comb = new(0x092C);    // Engine 2 combustion
    private readonly Offset<ushort> _eng1N1 = new(0x0898);      // N1 engine 1 (÷ 16384 × 100)
    private readonly Offset<ushort> _eng2N1 = new(0x0930);      // N1 engine 2
    private readonly Offset<ushort> _eng3Comb = new(0x09C4);    // Engine 3 combustion
    private readonly Offset<ushort> _eng4Comb = new(0x0A5C);    // Engine 4 combustion
    private readonly Offset<double> _totalWeight = new(0x30C0); // Total loaded weight (lbs)
    private readonly Offset<int> _fuelWtGal = new(0x0AF4);      // Fuel weight per gallon (lbs × 256)
    private readonly Offset<int> _tankCenter = new(0x0B74);     // Center tank level
    private readonly Offset<int> _tankLeftMain = new(0x0B7C);   // Left main tank level
    private readonly Offset<int> _tankRightMain = new(0x0B94);  // Right main tank level
    private readonly Offset<int> _tankLeftAux = new(0x0B84);    // Left aux tank level
    private readonly Offset<int> _tankRightAux = new(0x0B9C);   // Right aux tank level
    private readonly Offset<int> _capCenter = new(0x0B78);      // Center tank capacity
    private readonly Offset<int> _capLeftMain = new(0x0B80);    // Left main capacity
    private readonly Offset<int> _capRightMain = new(0x0B98);   // Right main capacity
    private readonly Offset<int> _capLeftAux = new(0x0B88);     // Left aux capacity
    private readonly Offset<int> _capRightAux = new(0x0BA0);    // Right aux capacity
    private readonly Offset<double> _eng1FuelFlow = new(0x0918); // Engine 1 fuel flow
    private readonly Offset<double> _eng2FuelFlow = new(0x09B0); // Engine 2 fuel flow
    private readonly Offset<double> _eng3FuelFlow = new(0x0A48); // Engine 3 fuel flow
    private readonly Offset<double> _eng4FuelFlow = new(0x0AE0); // Engine 4 fuel flow
    private readonly Offset<int> _gearHandle = new(0x0BEC);     // Gear handle position
    private readonly Offset<int> _flapsHandle = new(0x0BDC);   // Flaps handle (×16383)
    private readonly Offset<int> _flapsCount = new(0x0BE0);    // Number of flap positions
    private readonly Offset<int> _spoilerHdl = new(0x0BD0);    // Spoiler handle position
    private readonly Offset<ushort> _lights = new(0x0D0C);      // Lights bitmask
    private readonly Offset<int> _apMaster = new(0x07BC);       // AP master switch
    private readonly Offset<ushort> _apHeading = new(0x07CC);   // AP heading bug (degrees × 65536/360)
    private readonly Offset<int> _apAlt = new(0x07D4);          // AP altitude (metres × 65536)
    private readonly Offset<short> _onGround = new(0x0366);     // On ground flag
    private readonly Offset<short> _parkingBrake = new(0x0BC8); // Parking brake
    private readonly Offset<byte>  _stallWarn = new(0x036C);    // Stall warning flag
    private readonly Offset<byte>  _overspeed = new(0x036D);    // Overspeed warning flag
    private readonly Offset<short> _crashed = new(0x0840);      // Crash flag
    private readonly Offset<ushort> _simRate = new(0x0C1A);     // Sim rate (raw value / 256 = actual rate)
    private readonly Offset<short> _gForce = new(0x11BA);       // G-force (÷ 625 = G)
    private readonly Offset<short>  _paused = new(0x0264);     // Sim paused flag (non-zero = paused)
    private readonly Offset<int> _landingVs = new(0x030C);      // Landing vertical speed (m/s × 256)
    private readonly Offset<ushort> _windSpeed = new(0x0E90);   // Wind speed (knots)
    private readonly Offset<ushort> _windDir = new(0x0E92);     // Wind direction (degrees × 65536/360)
    private readonly Offset<short>  _oat = new(0x0E8C);         // OAT (°C × 256)
    private readonly Offset<ushort> _kohlsman = new(0x0330);    // Kohlsman setting
    private readonly Offset<string> _acTitle = new(0x3D00, 256); // Aircraft title string
    private readonly Offset<string> _atcType = new(0x0608, 24); // Aircraft ICAO type designator
    private readonly Offset<string> _atcId = new(0x313C, 12);   // Aircraft registration/tail number

    public bool IsConnected => _connected;

    public event Action<FlightData>? FlightDataUpdated;

    /// <summary>
    /// Returns false rather than throwing when the sim is absent or FSUIPC fails, so callers can
    /// simply retry.
    /// </summary>
    public Task<bool> ConnectAsync() => Task.Run(() =>
    {
        try
        {
            // Only attempt FSUIPC when MSFS is actually running.
            bool simRunning = false;
            var procs = Process.GetProcesses();
            try
            {
                foreach (var p in procs)
                {
                    try
                    {
                        var name = p.ProcessName.ToLowerInvariant();
                        // Matches any process whose name contains "flightsimulator". The first
                        // match wins and sets the version from whether the name also contains
                        // "2024".
                        if (name.Contains("flightsimulator"))
                        {
                            simRunning = true;
                            SimulatorType = name.Contains("2024") ? SimulatorType.Msfs2024 : SimulatorType.Msfs2020;
                            break;
                        }
                    }
                    catch { /* skip inaccessible processes */ }
                }
            }
            finally
            {
                // Every Process object from the snapshot is disposed, including the ones never
                // inspected.
                foreach (var p in procs) p.Dispose();
            }

            if (!simRunning)
            {
                Log.Debug("FSUIPC skipped — no MSFS process detected");
                return false;
            }

            // Open() runs only after a sim process is found, and its failures surface as the
            // exceptions caught below.
            FSUIPCConnection.Open();

            _connected = true;

            // Poll at 1 Hz. A reconnect after a read error replaces the timer of the lost session.
            _pollTimer?.Dispose();
            _pollTimer = new System.Timers.Timer(1000);
            // The timer raises Elapsed on thread-pool threads. A tick that finds the previous read
            // still running is skipped (see OnPollTick).
            _pollTimer.Elapsed += OnPollTick;
            _pollTimer.Start();

            Log.Information("Connected to simulator via FSUIPC");
            return true;
        }
        catch (FSUIPCException ex)
        {
            Log.Warning(ex, "FSUIPC connection failed: {Reason}", ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "FSUIPC not available");
            return false;
        }
    });

    public void Disconnect()
    {
        // The timer is stopped before the connection is closed so no new tick starts reading
        // during Close().
        _pollTimer?.Stop();
        _pollTimer?.Dispose();
        _pollTimer = null;
        // Close failures are ignored so Disconnect always finishes and clears the connected state.
        try { FSUIPCConnection.Close(); } catch { }
        _connected = false;
        Log.Information("Disconnected from FSUIPC");
    }

    public FlightData? GetFlightData()
    {
        // Returns null when not connected, so callers and the timer get no snapshot and no event.
        if (!_connected) return null;

        try
        {
            // A single Process() call refreshes every declared offset. All reads below use this
            // one snapshot.
            FSUIPCConnection.Process();

            double altMslMetres = _altMsl.Value / 65536.0 / 65536.0;
            double groundAltMetres = _groundAlt.Value / 256.0;
            double magVarDeg = _magVar.Value * 360.0 / 65536.0;
            double fuelWtPerGal = _fuelWtGal.Value / 256.0;

            var fd = new FlightData
            {
                // Position
                Latitude = _lat.Value * 90.0 / (10001750.0 * 65536.0 * 65536.0),
                Longitude = _lon.Value * 360.0 / 1.8446744073709552e+19,
                AltitudeFt = altMslMetres * 3.28084, // metres → feet

                // Altitudes
                IndicatedAltitudeFt = _indicatedAlt.Value,
                PressureAltitudeFt = _pressureAlt.Value * 3.28084, // metres → feet
                AltitudeAglFt = (altMslMetres - groundAltMetres) * 3.28084,

                // Orientation
                HeadingTrue = _hdgTrue.Value * 360.0 / 0x100000000L,
                HeadingMagnetic = (_hdgTrue.Value * 360.0 / 0x100000000L)
                                - magVarDeg,
                Pitch = _pitch.Value * 360.0 / 0x100000000L,
                Bank = _bank.Value * 360.0 / 0x100000000L,

                // Speeds
                IndicatedAirspeedKts = _ias.Value / 128.0,
                GroundSpeedKts = _gs.Value / 65536.0 * 1.94384,
                TrueAirspeedKts = _tas.Value / 128.0,
                VerticalSpeedFpm = _vs.Value / 256.0 * 196.85, // m/s → fpm
                Mach = _mach.Value / 20480.0,

                // Wind
                WindSpeedKts = _windSpeed.Value,
                WindDirectionDeg = _windDir.Value * 360.0 / 65536.0,
                OutsideAirTempC = _oat.Value / 256.0,

                // Engines
                NumEngines = _numEngines.Value,
                Engine1Running = _eng1Comb.Value > 0,
                Engine2Running = _eng2Comb.Value > 0,
                Engine3Running = _numEngines.Value > 2 && _eng3Comb.Value > 0,
                Engine4Running = _numEngines.Value > 3 && _eng4Comb.Value > 0,
                Engine1N1 = _eng1N1.Value / 16384.0 * 100.0,
                Engine2N1 = _eng2N1.Value / 16384.0 * 100.0
            };

            // Magnetic heading is true heading minus variation, so it can fall outside 0–360.
            // Example: true 2°, variation 5° gives -3°, which wraps to 357°. One correction is
            // enough because both inputs are already within a single turn.
            if (fd.HeadingMagnetic < 0.0)
                fd.HeadingMagnetic += 360.0;
            if (fd.HeadingMagnetic >= 360.0)
                fd.HeadingMagnetic -= 360.0;

            // Fuel — PayloadServices first; the legacy tank offsets are the
            // fallback if PayloadServices is unavailable.
            double FuelFrac(int tankLevel) => tankLevel / 8388608.0; // level/capacity where capacity = 8388608

            // Any exception from PayloadServices switches to the tank offsets. Those offsets were
            // already read in the Process() call above.
            try
            {
                var ps = FSUIPCConnection.PayloadServices;
                ps.RefreshData();
                fd.FuelTotalWeightLbs = ps.FuelWeightLbs;
                fd.FuelCapacityGallons = ps.FuelCapacityUSGallons;
                fd.FuelTotalGallons = ps.FuelLevelUSGallons;
            }
            catch
            {
                // PayloadServices unavailable — compute from legacy tank offsets.
                double center = FuelFrac(_tankCenter.Value) * _capCenter.Value;
                double leftMain = FuelFrac(_tankLeftMain.Value) * _capLeftMain.Value;
                double rightMain = FuelFrac(_tankRightMain.Value) * _capRightMain.Value;
                double leftAux = FuelFrac(_tankLeftAux.Value) * _capLeftAux.Value;
                double rightAux = FuelFrac(_tankRightAux.Value) * _capRightAux.Value;

                fd.FuelTotalGallons = center + leftMain + rightMain + leftAux + rightAux;
                // If the sim reports zero or a negative fuel weight per gallon, 6.7 lbs per gallon
                // is assumed, so the weight is never zeroed out.
                fd.FuelTotalWeightLbs = fd.FuelTotalGallons * (fuelWtPerGal > 0 ? fuelWtPerGal : 6.7);
                fd.FuelCapacityGallons = _capCenter.Value + _capLeftMain.Value + _capRightMain.Value + _capLeftAux.Value + _capRightAux.Value;
            }

            // Engines 1 and 2 always count. Engines 3 and 4 are added only when the engine count
            // says they exist, so stale values in unused slots are ignored.
            double fuelFlow = _eng1FuelFlow.Value + _eng2FuelFlow.Value;
            if (fd.NumEngines > 2)
                fuelFlow += _eng3FuelFlow.Value;
            if (fd.NumEngines > 3)
                fuelFlow += _eng4FuelFlow.Value;
            fd.FuelFlowTotalPph = fuelFlow;

            // Configuration
            fd.GearPosition = _gearHandle.Value > 8000 ? 1 : 0;

            // Flaps
            int flapsMax = _flapsCount.Value > 0 ? _flapsCount.Value : 1;
            // Example: a handle at 8192 with 4 positions gives 8192/16383 × 4 ≈ 2.0, which rounds
            // to index 2.
            fd.FlapsIndex = (int)Math.Round(_flapsHandle.Value / 16383.0 * flapsMax);
            fd.FlapsPct = _flapsHandle.Value / 16383.0 * 100.0;
            // Spoiler handle is 0-16383 — direct fraction.
            fd.SpoilerPct = _spoilerHdl.Value / 16383.0 * 100.0;

            // Lights
            ushort lightBits = _lights.Value;
            fd.LightNav = (lightBits & 0x0001) != 0;
            fd.LightBeacon = (lightBits & 0x0002) != 0;
            fd.LightLanding = (lightBits & 0x0004) != 0;
            fd.LightTaxi = (lightBits & 0x0008) != 0;
            fd.LightStrobe = (lightBits & 0x0010) != 0;

            // Autopilot
            fd.AutopilotMaster = _apMaster.Value != 0;
            fd.AutopilotHeading = _apHeading.Value * 360.0 / 65536.0;
            fd.AutopilotAltitude = _apAlt.Value / 65536.0 * 3.28084; // metres → feet

            // Weight
            fd.TotalWeightLbs = _totalWeight.Value;

            // Aircraft identification — used for addon-aware LVAR routing
            try { fd.AircraftTitle = (_acTitle.Value ?? "").Trim('\0'); } catch { }
            try { fd.AircraftIcaoType = (_atcType.Value ?? "").Trim('\0'); } catch { }
            try { fd.AircraftRegistration = (_atcId.Value ?? "").Trim('\0'); } catch { }

            // On title change: probe-gate + install the right LVAR profile.
            // A title match is verified by reading the profile's probe LVAR
            // before committing; on failure the standard offsets are used.
            if (fd.AircraftTitle != _lastAircraftTitle)
            {
                _lastAircraftTitle = fd.AircraftTitle;
                _addonProfile = AddonProfiles.Detect(fd.AircraftTitle);

                if (_addonProfile != null && !string.IsNullOrEmpty(_addonProfile.ProbeLvar))
                {
                    try
                    {
                        // ReadLVar throws if the probe LVAR can't be read.
                        _ = FSUIPCConnection.ReadLVar(_addonProfile.ProbeLvar);
                    }
                    catch
                    {
                        Log.Warning(
                            "[FSUIPC] Addon profile {Profile} title-matched for '{Title}' but probe LVAR '{Lvar}' not found — falling back to standard offsets",
                            _addonProfile.Name, fd.AircraftTitle, _addonProfile.ProbeLvar);
                        // Clearing the profile here means the standard offsets and the generic
                        // parking-brake fallback apply to this aircraft until its title changes
                        // again.
                        _addonProfile = null;
                    }
                }

                if (_addonProfile != null)
                    Log.Information("[FSUIPC] Addon LVAR profile: {Profile} for '{Title}'",
                        _addonProfile.Name, fd.AircraftTitle);
                else
                    Log.Information("[FSUIPC] No addon profile for '{Title}' — standard offsets",
                        fd.AircraftTitle);
            }

            // Status
            fd.OnGround = _onGround.Value != 0;
            // Any positive value counts as set, so a partly applied brake reads as parked.
            fd.ParkingBrake = _parkingBrake.Value > 0;  // FSUIPC 0x0BC8 is 0-32767, not 0-1
            fd.StallWarning = _stallWarn.Value != 0;
            fd.OverspeedWarning = _overspeed.Value != 0;
            fd.Crashed = _crashed.Value != 0;
            fd.SimRate = _simRate.Value / 256.0;
            fd.GForce = _gForce.Value / 625.0;
            fd.Paused = _paused.Value != 0;

            // Override with addon-specific LVARs when a profile is detected.
            if (_addonProfile != null)
                ApplyAddonLvars(fd, _addonProfile);

            // Fallback: without an addon profile, an A320 parking-brake LVAR
            // that reads set marks the aircraft as parked.
            if (!fd.ParkingBrake
                && _addonProfile is null
                && ReadLVarSafe("FSLA320_ParkBrake") > 0.5)
            {
                fd.ParkingBrake = true;
            }

            // No engine running and ground speed under 1 kt: treat as parked.
            if (!fd.ParkingBrake && !fd.AnyEngineRunning && fd.GroundSpeedKts < 1.0)
            {
                fd.ParkingBrake = true;
            }

            // Touchdown VS — m/s × 256 converted to ft/min, truncated.
            int rawLandingVs = _landingVs.Value;
            // Result is feet per minute: m/s × 60 × 3.28084, with the ×256 scaling removed.
            // Example: raw -768 is -3 m/s, which gives -590.55 and truncates toward zero to -590
            // fpm. The 60L keeps the multiply in 64-bit before it becomes double.
            fd.TouchdownVsFpm = Math.Truncate(rawLandingVs * 60L * 3.28084 / 256.0);

            // Subscribers run on the caller's thread. For polled reads that is a timer thread-pool
            // thread, not the UI thread.
            FlightDataUpdated?.Invoke(fd);
            return fd;
        }
        catch (FSUIPCException ex)
        {
            Log.Error(ex, "FSUIPC read error — connection lost");
            // An FSUIPCException ends the session. Later ticks return null until ConnectAsync runs
            // again, which replaces the poll timer.
            _connected = false;
            return null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "FSUIPC data read error");
            return null;
        }
    }

    private void OnPollTick(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // Polls at 1 Hz; a tick that overlaps a slow read is skipped.
        if (!Monitor.TryEnter(_pollLock)) return;
        try { GetFlightData(); }
        finally { Monitor.Exit(_pollLock); }
    }

    /// <summary>
    /// Read addon-specific LVARs that map to our universal flight data fields.
    /// Routes through the profile's named LVAR slots. Each slot has an IsOn
    /// predicate that handles the aircraft's polarity convention.
    /// </summary>
    private void ApplyAddonLvars(FlightData fd, AddonLightProfile p)
    {
        try
        {
            if (p.Beacon != null)
                fd.LightBeacon = p.Beacon.IsOn(ReadLVarSafe(p.Beacon.Name));
            if (p.Strobe != null)
                fd.LightStrobe = p.Strobe.IsOn(ReadLVarSafe(p.Strobe.Name));
            // Landing is on if either side is on. A missing side counts as off.
            if (p.LandingL != null || p.LandingR != null)
            {
                bool l = p.LandingL != null && p.LandingL.IsOn(ReadLVarSafe(p.LandingL.Name));
                bool r = p.LandingR != null && p.LandingR.IsOn(ReadLVarSafe(p.LandingR.Name));
                fd.LightLanding = l || r;
            }
            if (p.Taxi != null)
                fd.LightTaxi = p.Taxi.IsOn(ReadLVarSafe(p.Taxi.Name));
            if (p.Nav != null)
                fd.LightNav = p.Nav.IsOn(ReadLVarSafe(p.Nav.Name));
            if (p.ParkingBrake != null)
                fd.ParkingBrake = p.ParkingBrake.IsOn(ReadLVarSafe(p.ParkingBrake.Name));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[FSUIPC] Addon LVAR read failed for {Profile}", p.Name);
        }
    }

    /// <summary>Safe wrapper — returns 0 if LVAR not defined.</summary>
    private static double ReadLVarSafe(string name)
    {
        try
        {
            return FSUIPCConnection.ReadLVar(name);
        }
        catch
        {
            // An undefined or unreadable LVAR reads as 0, so callers' IsOn checks and thresholds
            // must treat 0 as off.
            return 0;
        }
    }
}
