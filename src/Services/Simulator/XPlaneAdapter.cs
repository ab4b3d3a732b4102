/*
 * Reads flight data from a running X-Plane over local UDP and turns it into FlightData.
 * ConnectAsync finds an X-Plane process, binds a loopback socket and subscribes each Datarefs
 * entry with an RREF request. A listener thread then stores each incoming float in _values under
 * its index. GetFlightData converts those values into units and flags, and a System.Timers.Timer
 * calls it at a rate that speeds up near the ground. A second thread caches aircraft identity,
 * light bits and parking brake from FSUIPC offsets whenever that connection opens, and
 * GetFlightData prefers them over the UDP values; Disconnect unsubscribes, stops both threads and
 * clears stored values.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using FSUIPC;
using Serilog;
using aldeZa.Models;

namespace aldeZa.Services.Simulator;

/// <summary>
/// X-Plane 11/12 adapter using UDP RREF subscription on port 49000/49008.
/// </summary>
public class XPlaneAdapter : ISimulatorAdapter
{
    /// <summary>
    /// Subscriptions go to XPlanePort from the socket bound to ListenPort, so RREF replies
    /// addressed to that sender arrive on ListenPort.
    /// </summary>
    private const int XPlanePort = 49000;
    private const int ListenPort = 49008;
    /// <summary>
    /// Rate requested for every dataref at connect; Disconnect sends the same requests with rate 0
    /// to stop the stream.
    /// </summary>
    private const int SubscribeHz = 2;
    private const string Host = "127.0.0.1";

    // FSUIPC-overlay state — when an FSUIPC connection can be opened, these offsets supply
    // aircraft info, lights and parking brake, cached for GetFlightData.
    private bool _xpuipcConnected;
    /// <summary>
    /// Disconnect cancels this token, joins the thread for up to 2 seconds, then sets both fields
    /// to null.
    /// </summary>
    private Thread? _xpuipcThread;
    private CancellationTokenSource? _xpuipcCts;
    /// <summary>
    /// Limits overlay failure warnings to one per 30 seconds.
    /// </summary>
    private DateTime _lastXpuipcErrorLog = DateTime.MinValue;
    /// <summary>
    /// All five offsets share the "xp_overlay" group, so the single Process("xp_overlay") call in
    /// XpuipcLoop refreshes them together.
    /// </summary>
    private readonly Offset<string> _xpuipcTitle = new("xp_overlay", 0x3D00, 256);
    private readonly Offset<string> _xpuipcAtcType = new("xp_overlay", 0x0608, 24);
    private readonly Offset<string> _xpuipcAtcId = new("xp_overlay", 0x312C, 12);
    private readonly Offset<ushort> _xpuipcLights = new("xp_overlay", 0x0D04);
    private readonly Offset<short> _xpuipcParkBrake = new("xp_overlay", 0x0BC4);
    /// <summary>
    /// Guards the five cached fields so GetFlightData reads a title, type, registration, lights and
    /// brake written by the same overlay cycle.
    /// </summary>
    private readonly object _xpuipcCacheLock = new();
    private string _cachedXpuipcTitle = "";
    private string _cachedXpuipcIcaoType = "";
    private string _cachedXpuipcRegistration = "";
    private ushort _cachedXpuipcLights;
    private bool _cachedXpuipcParkBrake;

    // Adaptive polling rate: 1Hz normal, every 56ms below 500ft AGL
    private const double NormalIntervalMs = 1000;
    private const double FastIntervalMs = 56;
    private const double FastAglThreshold = 500;
    /// <summary>
    /// Records which interval the timer holds, so OnPollTick writes Interval only when the
    /// near-ground state flips.
    /// </summary>
    private bool _fastPolling;
    /// <summary>
    /// 0 means no tick is running and 1 means one is; set and cleared only with Interlocked in
    /// OnPollTick.
    /// </summary>
    private int _pollInProgress; // Interlocked guard against timer overlap

    /// <summary>
    /// Each Index is sent in the subscription and comes back in every RREF entry, so ListenLoop
    /// stores values under the same key and GetFlightData reads them by these numbers; changing an
    /// index means changing both. Datarefs.Length is also the upper bound of ListenLoop's index
    /// check.
    /// </summary>
    private static readonly (int Index, string Dataref)[] Datarefs =
    [
        (0, "sim/flightmodel/position/latitude"),
        (1, "sim/flightmodel/position/longitude"),
        (2, "sim/flightmodel/position/elevation"),             // meters
        (3, "sim/flightmodel/position/y_agl"),                 // meters
        (4, "sim/flightmodel/position/indicated_airspeed"),    // kts
        (5, "sim/flightmodel/position/true_airspeed"),         // m/s
        (6, "sim/flightmodel/position/groundspeed"),           // m/s
        (7, "sim/flightmodel/position/vh_ind_fpm"),
        (8, "sim/flightmodel/position/mag_psi"),               // magnetic heading
        (9, "sim/flightmodel/position/true_psi"),              // true heading
        (10, "sim/flightmodel/position/true_theta"),           // pitch
        (11, "sim/flightmodel/position/true_phi"),             // bank
        (12, "sim/flightmodel/weight/m_fuel_total"),           // kg
        (13, "sim/flightmodel/weight/m_total"),                // kg
        (14, "sim/cockpit2/controls/flap_ratio"),              // 0-1
        (15, "sim/cockpit2/controls/gear_handle_down"),        // 0 or 1
        (16, "sim/flightmodel/failures/onground_any"),
        (17, "sim/cockpit2/controls/parking_brake_ratio"),
        (18, "sim/cockpit2/switches/beacon_on"),
        (19, "sim/cockpit2/switches/landing_lights_on"),
        (20, "sim/cockpit2/switches/navigation_lights_on"),
        (21, "sim/cockpit2/switches/strobe_lights_on"),
        (22, "sim/cockpit2/switches/taxi_light_on"),
        (23, "sim/cockpit/autopilot/autopilot_mode"),          // 0=off
        (24, "sim/flightmodel/forces/g_nrml"),
        (25, "sim/time/sim_speed"),
        (26, "sim/cockpit2/engine/indicators/N1_percent[0]"),
        (27, "sim/flightmodel/engine/ENGN_running[0]"),
        (28, "sim/cockpit2/engine/indicators/N1_percent[1]"),
        (29, "sim/flightmodel/engine/ENGN_running[1]"),
        (30, "sim/cockpit/autopilot/heading_mag"),
        (31, "sim/cockpit/autopilot/altitude"),                // feet MSL
        (32, "sim/flightmodel/misc/machno"),                   // Mach
        (33, "sim/cockpit2/controls/speedbrake_ratio"),        // 0-1 actual deployment
        (34, "sim/aircraft/engine/acf_num_engines"),           // count
        (35, "sim/cockpit2/gauges/indicators/altitude_ft_pilot"), // indicated altitude (altimeter setting)
        (36, "sim/cockpit2/annunciators/stall_warning"),       // 0 or 1
        (37, "sim/cockpit2/annunciators/speedbrake"),          // 0 or 1 (fully deployed)
        (38, "sim/time/paused"),                               // 0 or 1
        (39, "sim/aircraft/weight/acf_m_fuel_tot"),            // max fuel capacity kg
        (40, "sim/aircraft/weight/acf_m_empty"),               // empty weight kg
        (41, "sim/aircraft/weight/acf_m_max"),                 // max gross weight kg
        (42, "sim/flightmodel/controls/parkbrake"),            // parking brake
        (43, "sim/cockpit/electrical/taxi_light_on"),          // backup taxi light
        (44, "sim/aircraft/view/acf_Vne"),                     // maximum operating airspeed (IAS kts)
        (45, "sim/cockpit2/engine/indicators/fuel_flow_kg_sec[0]"), // engine 1 fuel flow kg/s
        (46, "sim/cockpit2/engine/indicators/fuel_flow_kg_sec[1]"), // engine 2 fuel flow kg/s
        (47, "sim/flightmodel2/misc/has_crashed"),             // 0 or 1
        (48, "sim/flightmodel2/position/pressure_altitude"),   // feet MSL (1013.25 mb baseline)
        (49, "sim/flightmodel/engine/ENGN_running[2]"),        // engine 3 running (count available)
        (50, "sim/flightmodel/engine/ENGN_running[3]"),        // engine 4 running
        (51, "sim/cockpit2/engine/indicators/N1_percent[2]"),  // engine 3 N1
        (52, "sim/cockpit2/engine/indicators/N1_percent[3]"),  // engine 4 N1
        (53, "sim/cockpit2/engine/indicators/fuel_flow_kg_sec[2]"), // engine 3 fuel flow kg/s
        (54, "sim/cockpit2/engine/indicators/fuel_flow_kg_sec[3]"), // engine 4 fuel flow kg/s
        (55, "sim/aircraft/overflow/acf_fuel_den"),            // fuel density
        (56, "sim/flightmodel/position/vh_ind_fpm2"),          // vertical speed (fpm)
        (57, "sim/weather/wind_speed_kts[0]"),                 // surface wind speed kts
        (58, "sim/weather/wind_direction_degt[0]"),            // surface wind direction °true
        (59, "sim/weather/temperature_ambient_c"),             // OAT at aircraft °C
    ];

    /// <summary>
    /// Written by the listener thread and read from timer threads and outside callers, hence
    /// concurrent; a key that never arrived reads as 0 in GetFlightData.
    /// </summary>
    private readonly ConcurrentDictionary<int, float> _values = new();
    /// <summary>
    /// Stays XPlane12 until DetectXPlane reports a version.
    /// </summary>
    private SimulatorType _simType = SimulatorType.XPlane12;

    public SimulatorType SimulatorType => _simType;
    public bool IsConnected => _connected;

    public event Action<FlightData>? FlightDataUpdated;

    public async Task<bool> ConnectAsync()
    {
        // Runs on the thread pool because connecting blocks on a process scan, socket sends and a
        // 1.5 second sleep.
        return await Task.Run(() =>
        {
            // Detect if X-Plane is running
            var detected = DetectXPlane();
            // Without a matching process no socket is opened.
            if (detected == null) return false;

            _simType = detected.Value;

            try
            {
                _udp = new UdpClient();
                // Set before Bind, which is where the option takes effect.
                _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _udp.Client.Bind(new IPEndPoint(IPAddress.Loopback, ListenPort));
                // ListenLoop blocks in Receive; the timeout wakes it every 2 seconds to recheck
                // cancellation even when X-Plane sends nothing.
                _udp.Client.ReceiveTimeout = 2000; // 2s timeout for responsive loop exit

                var remote = new IPEndPoint(IPAddress.Parse(Host), XPlanePort);

                // Subscribe to all datarefs
                foreach (var (index, dataref) in Datarefs)
                {
                    // One 413-byte request per dataref, 60 sends in all.
                    var packet = BuildRrefPacket(index, dataref, SubscribeHz);
                    _udp.Send(packet, packet.Length, remote);
                }

                _cts = new CancellationTokenSource();
                _listenThread = new Thread(ListenLoop) { IsBackground = true, Name = "XPlane-UDP" };
                _listenThread.Start();

                // Gives X-Plane time to answer while the listener fills _values; still empty
                // afterwards means no reply arrived.
                Thread.Sleep(1500);

                // Works because Cleanup clears _values on every earlier teardown, so only replies
                // from this attempt count.
                if (_values.IsEmpty)
                {
                    Log.Warning("X-Plane: No RREF data received after subscribe");
                    // Disconnect rather than Cleanup, so the subscriptions just sent are cancelled
                    // with rate 0.
                    Disconnect();
                    return false;
                }

                _connected = true;
                // Starts the 5-second staleness window in GetFlightData from now.
                _lastReceived = DateTime.UtcNow;

                // Start fixed-rate adaptive polling via System.Timers.Timer on thread pool
                _pollTimer = new System.Timers.Timer(NormalIntervalMs);
                // Elapsed fires on pool threads; the Interlocked guard in OnPollTick drops a tick
                // that overlaps a running one.
                _pollTimer.Elapsed += OnPollTick;
                _pollTimer.Start();

                // Start XPUIPC overlay thread — connects in background and caches FSUIPC-offset data
                _xpuipcCts = new CancellationTokenSource();
                _xpuipcThread = new Thread(XpuipcLoop) { IsBackground = true, Name = "XPlane-XPUIPC" };
                _xpuipcThread.Start();

                Log.Information("Connected to {SimType} via UDP RREF", _simType);
                return true;
            }
            catch (SocketException ex)
            {
                Log.Warning(ex, "X-Plane UDP bind failed (port {Port} in use?)", ListenPort);
                // Closes the socket and stops the listener if it started; no unsubscribe requests
                // are sent on this path.
                Cleanup();
                return false;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "X-Plane adapter connect error");
                Cleanup();
                return false;
            }
        });
    }

    /// <summary>
    /// Bytes 0-4 hold "RREF" and a zero byte, 5-8 the frequency, 9-12 the index, and the name
    /// starts at 13; the array starts zeroed, so bytes after the name are the null padding: 5 + 4 +
    /// 4 + 400 = 413.
    /// </summary>
    private static byte[] BuildRrefPacket(int index, string dataref, int frequency)
    {
        // RREF packet: "RREF" + 0x00 + frequency (int32) + index (int32) + dataref name (400 bytes, null-padded) = 413 bytes
        var packet = new byte[413];
        Encoding.ASCII.GetBytes("RREF\0", 0, 5, packet, 0);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(5), frequency);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(9), index);
        Encoding.ASCII.GetBytes(dataref, 0, dataref.Length, packet, 13);
        return packet;
    }

    public void Disconnect()
    {
        // Stopping the timer first keeps ticks from polling while the socket is being torn down.
        _pollTimer?.Stop();
        _pollTimer?.Dispose();
        _pollTimer = null;

        // Unsubscribe all datarefs
        if (_udp != null)
        {
            try
            {
                var remote = new IPEndPoint(IPAddress.Parse(Host), XPlanePort);
                foreach (var (index, dataref) in Datarefs)
                {
                    var packet = BuildRrefPacket(index, dataref, 0);
                    _udp.Send(packet, packet.Length, remote);
                }
            }
            catch { /* best effort */ }
        }

        _xpuipcCts?.Cancel();
        // Join returns after 2 seconds even if the overlay loop is still inside one of its sleeps.
        _xpuipcThread?.Join(2000);
        _xpuipcThread = null;
        _xpuipcCts = null;
        // Cleared here so GetFlightData falls back to the RREF lights and parking brake at once.
        _xpuipcConnected = false;

        Cleanup();
        _connected = false;
        Log.Information("Disconnected from X-Plane");
    }

    public FlightData? GetFlightData()
    {
        // A dataref that has not arrived yet reads as 0.
        float V(int idx) => _values.TryGetValue(idx, out var v) ? v : 0f;

        if (!_connected) return null;

        // With no RREF packet for over 5 seconds the adapter marks itself disconnected, so
        // IsConnected turns false and the manager's Poll drops it.
        if ((DateTime.UtcNow - _lastReceived).TotalSeconds > 5)
        {
            Log.Warning("X-Plane RREF data timeout — connection lost");
            _connected = false;
            return null;
        }

        try
        {
            var data = new FlightData();

            // Position
            data.Latitude = V(0);
            data.Longitude = V(1);
            // Meters to feet: 1000 m gives 3280.84 ft.
            data.AltitudeFt = V(2) * 3.28084;
            data.AltitudeAglFt = V(3) * 3.28084;
            data.IndicatedAltitudeFt = V(35);
            data.PressureAltitudeFt = V(48);

            // Implausible pressure altitude: fall back to true altitude
            if (data.AltitudeFt > FastAglThreshold && Math.Abs(data.PressureAltitudeFt - data.AltitudeFt) > 2000)
                data.PressureAltitudeFt = data.AltitudeFt;

            // Speeds
            data.HeadingMagnetic = V(8);
            data.HeadingTrue = V(9);
            data.Pitch = V(10);
            data.Bank = V(11);
            data.IndicatedAirspeedKts = V(4);
            // Meters per second to knots: 100 m/s gives 194.384 kts; indicated airspeed above is
            // already in knots.
            data.TrueAirspeedKts = V(5) * 1.94384;
            data.GroundSpeedKts = V(6) * 1.94384;
            data.VerticalSpeedFpm = V(7);
            data.Mach = V(32);

            // Engines
            data.NumEngines = (int)V(34);
            data.Engine1Running = V(27) > 0.5;
            data.Engine2Running = V(29) > 0.5;
            data.Engine1N1 = V(26);
            data.Engine2N1 = V(28);
            if (data.NumEngines > 2)
            {
                data.Engine3Running = V(49) > 0.5;
                data.Engine3N1 = V(51);
            }
            if (data.NumEngines > 3)
            {
                data.Engine4Running = V(50) > 0.5;
                data.Engine4N1 = V(52);
            }

            // Backstop: if N1 is clearly spinning the engine is running, regardless of what
            // the ENGN_running flag says.
            if (!data.Engine1Running && data.Engine1N1 > 15) data.Engine1Running = true;
            if (!data.Engine2Running && data.Engine2N1 > 15) data.Engine2Running = true;
            // Example: with NumEngines 4, ENGN_running[2] at 0 and N1 at 22, engine 3 is counted
            // as running.
            if (data.NumEngines > 2 && !data.Engine3Running && data.Engine3N1 > 15) data.Engine3Running = true;
            if (data.NumEngines > 3 && !data.Engine4Running && data.Engine4N1 > 15) data.Engine4Running = true;

            // Fuel (from aircraft-specific fuel density)
            var density = V(55);
            // Example: density 800 gives 800 × 0.003785 = 3.028 kg per gallon, and 3028 kg of fuel
            // then gives 1000 gallons; a density of 0, as before it arrives, uses 3.04.
            var kgPerGal = density > 0 ? density * 0.003785 : 3.04;
            var fuelKg = V(12);
            data.FuelTotalWeightLbs = fuelKg * 2.20462;
            data.FuelTotalGallons = kgPerGal > 0 ? fuelKg / kgPerGal : fuelKg / 3.04;
            var maxKg = V(39);
            data.FuelCapacityGallons = kgPerGal > 0 ? maxKg / kgPerGal : maxKg / 3.04;
            var flowKg = V(45) + V(46); // fuel_flow_kg_sec 0 + 1 (engines 1 & 2)
            if (data.NumEngines > 2) flowKg += V(53);
            if (data.NumEngines > 3) flowKg += V(54);
            // Kilograms per second to pounds per hour: 0.5 kg/s total gives 0.5 × 2.20462 × 3600 ≈
            // 3968 pph; engines 3 and 4 add only when NumEngines exceeds 2 or 3.
            data.FuelFlowTotalPph = flowKg * 2.20462 * 3600;

            // Aircraft config
            data.GearPosition = V(15) > 0.5 ? 1 : 0;
            data.FlapsPct = V(14) * 100;
            // Map X-Plane 0-1 ratio to nearest of 6 stops
            data.FlapsIndex = (int)Math.Round(V(14) * 5);
            data.SpoilerPct = V(33) * 100;

            // Lights: use XPUIPC raw FSUIPC offsets when available, otherwise fall back to the UDP light datarefs.
            if (_xpuipcConnected)
            {
                ushort lightBits;
                lock (_xpuipcCacheLock)
                {
                    lightBits = _cachedXpuipcLights;
                    data.AircraftTitle = _cachedXpuipcTitle;
                    data.AircraftIcaoType = _cachedXpuipcIcaoType;
                    data.AircraftRegistration = _cachedXpuipcRegistration;
                }
                data.LightNav = (lightBits & 0x01) != 0;
                data.LightBeacon = (lightBits & 0x02) != 0;
                data.LightLanding = (lightBits & 0x04) != 0;
                data.LightTaxi = (lightBits & 0x08) != 0;
                data.LightStrobe = (lightBits & 0x10) != 0;
            }
            else
            {
                ReadLightsFromRref(data);
            }

            // Autopilot
            data.AutopilotMaster = V(23) >= 2; // Master on if mode >= 2
            data.AutopilotHeading = V(30);
            data.AutopilotAltitude = V(31);

            // Weight
            data.TotalWeightLbs = V(13) * 2.20462;
            data.EmptyWeightLbs = V(40) * 2.20462;
            data.MaxGrossWeightLbs = V(41) * 2.20462;

            // Status
            data.OnGround = V(16) > 0.5;
            var tdVs = V(56);
            // Uses index 56 when nonzero, otherwise the current vertical speed from index 7.
            data.TouchdownVsFpm = tdVs != 0 ? tdVs : data.VerticalSpeedFpm;
            if (_xpuipcConnected)
            {
                bool parkBrake;
                lock (_xpuipcCacheLock) parkBrake = _cachedXpuipcParkBrake;
                data.ParkingBrake = parkBrake;
            }
            else
            {
                // Either parking brake dataref above 0.5 counts as set.
                data.ParkingBrake = V(17) > 0.5 || V(42) > 0.5;
            }
            data.StallWarning = V(36) > 0.5;
            // Stays false while Vne is 0, as before that dataref arrives.
            data.OverspeedWarning = V(44) > 0 && V(4) > V(44);
            // A 0 G reading defaults to 1 G, and a sim rate of 0 or less defaults to 1.
            data.GForce = V(24) != 0 ? V(24) : 1.0;
            data.SimRate = V(25) > 0 ? V(25) : 1.0;
            data.Paused = V(38) > 0.5;
            // Example: on the ground at 5.5 G counts as crashed even when has_crashed reads 0.
            data.Crashed = V(47) > 0.5 || (data.OnGround && data.GForce > 5);
            data.WindSpeedKts = V(57);
            data.WindDirectionDeg = V(58);
            data.OutsideAirTempC = V(59);

            // Raised on every successful read, whether the caller is the poll timer or an outside
            // caller such as the manager's Poll.
            FlightDataUpdated?.Invoke(data);
            return data;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "X-Plane data read error");
            // Returns null but leaves _connected unchanged, so the next call tries again.
            return null;
        }
    }

    /// <summary>
    /// Dedicated XPUIPC polling thread. Opens an FSUIPC connection and reads the overlay offsets
    /// every 500ms while connected. Cached values are consumed by GetFlightData to override the
    /// UDP RREF path for aircraft identity (title/type/registration), lights and parking brake.
    /// </summary>
    private void XpuipcLoop()
    {
        Log.Information("XPUIPC thread started");
        // The pattern fails for a null token source too, so the loop also ends once Disconnect
        // sets _xpuipcCts to null.
        while (_xpuipcCts is { Token.IsCancellationRequested: false })
        {
            try
            {
                if (!_xpuipcConnected)
                {
                    // Open is skipped when the static FSUIPC connection is already open.
                    if (!FSUIPCConnection.IsOpen) FSUIPCConnection.Open();
                    _xpuipcConnected = true;
                    Log.Information("XPUIPC overlay active — reading aircraft info via FSUIPC offsets");
                }

                // Reads every offset in the "xp_overlay" group in one exchange; the Value reads
                // below come from that exchange.
                FSUIPCConnection.Process("xp_overlay");

                var lights = _xpuipcLights.Value;
                var parkBrake = _xpuipcParkBrake.Value > 0;
                // Trailing null characters are trimmed, and a null string becomes empty.
                var title = _xpuipcTitle.Value?.Trim('\0') ?? "";
                var atcType = _xpuipcAtcType.Value?.Trim('\0') ?? "";
                var atcId = _xpuipcAtcId.Value?.Trim('\0') ?? "";

                // Values go into locals first so the lock covers only the assignments.
                lock (_xpuipcCacheLock)
                {
                    _cachedXpuipcLights = lights;
                    _cachedXpuipcParkBrake = parkBrake;
                    _cachedXpuipcTitle = title;
                    _cachedXpuipcIcaoType = atcType;
                    _cachedXpuipcRegistration = atcId;
                }

                Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                // The warning is throttled, but every failure still marks the overlay down, closes
                // the connection and waits 5 seconds before trying Open again.
                if ((DateTime.UtcNow - _lastXpuipcErrorLog).TotalSeconds > 30)
                {
                    Log.Warning(ex, "XPUIPC read failed — falling back to UDP datarefs");
                    _lastXpuipcErrorLog = DateTime.UtcNow;
                }
                _xpuipcConnected = false;
                try { FSUIPCConnection.Close(); } catch { }
                Thread.Sleep(5000);
            }
        }
        _xpuipcConnected = false;
        try { FSUIPCConnection.Close(); } catch { }
        Log.Information("XPUIPC thread stopped");
    }

    /// <summary>
    /// Fill light states from the X-Plane beacon/landing/nav/strobe/taxi datarefs.
    /// Used when the XPUIPC overlay isn't available.
    /// </summary>
    private void ReadLightsFromRref(FlightData fd)
    {
        float V(int idx) => _values.TryGetValue(idx, out var v) ? v : 0f;

        fd.LightBeacon = V(18) > 0.5;
        fd.LightLanding = V(19) > 0.5;
        fd.LightNav = V(20) > 0.5;
        fd.LightStrobe = V(21) > 0.5;
        // The taxi light counts as on if either of its two datarefs reports above 0.5.
        fd.LightTaxi = V(22) > 0.5 || V(43) > 0.5;
    }

    private void ListenLoop()
    {
        // Ends when Cleanup cancels or nulls _cts, or when _udp is null.
        while (_cts is { IsCancellationRequested: false })
        {
            try
            {
                if (_udp == null) break;
                var remote = new IPEndPoint(IPAddress.Any, 0);
                var data = _udp.Receive(ref remote);

                // Packets from non-loopback senders are ignored.
                if (!IPAddress.IsLoopback(remote.Address))
                    continue;

                // Packets shorter than 5 bytes or not starting with "RREF" are dropped.
                if (data.Length < 5 || Encoding.ASCII.GetString(data, 0, 4) != "RREF")
                    continue;

                // Parse RREF packets: each entry is [int32 index][float32 value] = 8 bytes
                for (int offset = 5; offset + 8 <= data.Length; offset += 8)
                {
                    // Example: a 45-byte packet holds entries at offsets 5, 13, 21, 29 and 37; any
                    // tail shorter than 8 bytes is ignored.
                    var index = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset));
                    if (index < 0 || index >= Datarefs.Length)
                        continue;
                    var value = BitConverter.ToSingle(data, offset + 4);
                    _values[index] = value;
                }

                // Refreshed for any packet with the RREF header, even if every index in it was
                // skipped.
                _lastReceived = DateTime.UtcNow;
            }
            catch (SocketException) when (_cts?.IsCancellationRequested == true)
            {
                break; // Expected: socket closed or timeout during cancellation
            }
            catch (SocketException)
            {
                // ReceiveTimeout — keep listening
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "X-Plane listener error");
            }
        }
    }

    /// <summary>
    /// Adaptive polling: 1Hz normal, every 56ms when airborne below 500ft AGL.
    /// X-Plane sends RREF at whatever rate we subscribed, so we just adjust our read frequency.
    /// </summary>
    private void OnPollTick(object? sender, ElapsedEventArgs e)
    {
        // Interlocked guard against slow-callback overlap
        if (Interlocked.CompareExchange(ref _pollInProgress, 1, 0) != 0) return;
        try
        {
            var data = GetFlightData();
            // _pollTimer is checked because Disconnect can set it to null while a tick is running.
            if (data != null && _pollTimer != null)
            {
                // Example: on approach at 300 ft AGL the interval drops to 56 ms; once OnGround
                // reports true it returns to 1000 ms.
                bool nearGround = data.AltitudeAglFt < FastAglThreshold && !data.OnGround;
                if (nearGround && !_fastPolling)
                {
                    _pollTimer.Interval = FastIntervalMs;
                    _fastPolling = true;
                }
                else if (!nearGround && _fastPolling)
                {
                    _pollTimer.Interval = NormalIntervalMs;
                    _fastPolling = false;
                }
            }
        }
        finally
        {
            // Released in finally, so a throwing read does not leave later ticks blocked.
            Interlocked.Exchange(ref _pollInProgress, 0);
        }
    }

    private static SimulatorType? DetectXPlane()
    {
        SimulatorType? result = null;
        var processes = Process.GetProcesses();
        try
        {
            foreach (var p in processes)
            {
                // Reading ProcessName can throw for a process that has already exited; such
                // processes are skipped.
                try
                {
                    var name = p.ProcessName.ToLowerInvariant();
                    if (result == null)
                    {
                        // The first matching name wins: one containing "11" gives XPlane11, any
                        // other match, such as "x-plane", gives XPlane12.
                        if (name.Contains("x-plane") || name.Contains("xplane"))
                            result = name.Contains("11") ? SimulatorType.XPlane11 : SimulatorType.XPlane12;
                    }
                }
                catch { }
            }
        }
        finally
        {
            // Every Process object is disposed, matched or not.
            foreach (var p in processes) p.Dispose();
        }

        return result;
    }

    private void Cleanup()
    {
        // Cancelling before Close lets ListenLoop treat the resulting SocketException as a stop
        // and break.
        _cts?.Cancel();
        if (_udp != null)
        {
            try { _udp.Close(); } catch { }
            _udp = null;
        }
        _listenThread = null;
        _cts = null;
        // Clearing makes the empty check in the next ConnectAsync see only fresh replies.
        _values.Clear();
    }

    private UdpClient? _udp;
    private Thread? _listenThread;
    private CancellationTokenSource? _cts;
    private System.Timers.Timer? _pollTimer;
    private bool _connected;
    /// <summary>
    /// Set by the listener on each RREF packet and by ConnectAsync, and read by the 5-second check
    /// in GetFlightData.
    /// </summary>
    private DateTime _lastReceived;
}
