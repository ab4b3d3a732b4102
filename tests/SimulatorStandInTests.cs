/*
 * Each test starts SimStandIn under a process name with one frame of made-up values. It then
 * connects through SimulatorConnectionManager or one adapter directly and checks the FlightData
 * that comes back. The raw values are built by inverting each conversion the adapters apply, so
 * each assert traces a number from its served form to the unit FlightData exposes. Rig owns the
 * adapters, the manager and the served simulator, and it logs every ConnectionChanged event so
 * tests can check that connect and loss are each reported once.
 */
using aldeZa.Models;
using aldeZa.Services.Simulator;
using Xunit;

namespace aldeZa.Tests;

/// <summary>
/// SimulatorConnectionManager and its adapters against the simulator stand-in: which adapter wins,
/// how each decodes the raw values of a made-up scenario, and losing the simulator.
/// </summary>
[Collection(SimStandIn.Collection)]
public class SimulatorStandInTests
{
    private sealed class Rig : IDisposable
    {
        public readonly SimConnectAdapter SimConnect = new();
        public readonly FsuipcAdapter Fsuipc = new();
        public readonly XPlaneAdapter XPlane = new();
        public readonly SimulatorConnectionManager Manager;
        public readonly SimStandIn Sim;
        /// <summary>
        /// Each entry holds the connected flag and simulator type of one ConnectionChanged event,
        /// in the order they were raised.
        /// </summary>
        public readonly List<(bool, SimulatorType)> Changes = [];

        public Rig(string processName, params SimFrame[] frames)
        {
            // The simulator is served before the manager exists, so the first connect attempt
            // already finds it.
            Sim = SimStandIn.Start(processName, frames);
            Manager = new SimulatorConnectionManager(SimConnect, Fsuipc, XPlane);
            // The handler can run on whichever thread raises the event, so appends are taken under
            // a lock on the list.
            Manager.ConnectionChanged += (connected, sim) => { lock (Changes) Changes.Add((connected, sim)); };
        }

        /// <summary>Polls until the snapshot satisfies the condition (the adapters fill some values later).</summary>
        public FlightData PollUntil(Func<FlightData, bool> done)
        {
            // Gives up after five seconds, checking every 100 ms. On timeout it returns the last
            // snapshot even if the condition failed, so the asserts that follow show the mismatch.
            // It throws only when no snapshot arrived at all.
            var until = DateTime.UtcNow.AddSeconds(5);
            FlightData? fd;
            while (((fd = Manager.Poll()) == null || !done(fd)) && DateTime.UtcNow < until) Thread.Sleep(100);
            return fd ?? throw new InvalidOperationException("No flight data");
        }

        public void Dispose()
        {
            // Every adapter is disconnected, including those never chosen, before the served
            // simulator is disposed.
            Fsuipc.Disconnect();
            SimConnect.Disconnect();
            XPlane.Disconnect();
            Sim.Dispose();
        }
    }

    /// <summary>
    /// Used as both an offset value and a simvar value, so the title assert shows which source was
    /// read.
    /// </summary>
    private const string Title = "Generic Twin 738 Test";

    [Fact]
    public async Task Fsuipc_wins_when_served_and_decodes_raw_offsets()
    {
        // Built by inverting the decoder. lat = raw × 90 / (10001750 × 2^32) gives back 45.5, and
        // lon = raw × 360 / 2^64 gives 9.25.
        long latRaw = (long)(45.5 / 90.0 * 10001750.0 * 65536.0 * 65536.0);
        long lonRaw = (long)(9.25 / 360.0 * 1.8446744073709552e+19);
        uint hdgRaw = 23860929;   // ≈ 2° true
        short magVarRaw = 910;    // ≈ 5°: magnetic wraps below 0 to ≈ 357°
        // Both offsets and simvars are served. The simvar TITLE differs from the offset title, so
        // the title assert also shows the data came from FSUIPC.
        using var rig = new Rig("flightsimulator", new SimFrame(0,
            Offsets: new()
            {
                [0x0560] = latRaw, [0x0568] = lonRaw,
                [0x0570] = 1000L << 32,            // 1000 m MSL
                [0x0020] = 200 * 256,              // ground 200 m
                [0x3324] = 3300,                   // altimeter reading ft
                [0x34B0] = 1000.0,                 // pressure altitude m
                [0x0580] = hdgRaw, [0x02A0] = magVarRaw,
                [0x02BC] = 250 * 128,              // IAS kts
                [0x02B8] = 280 * 128,              // TAS kts
                [0x02B4] = 130 * 65536,            // GS m/s
                [0x02C8] = -5 * 256,               // VS m/s
                [0x0894] = 1,                      // engine 1 combustion
                [0x0D0C] = 0x16,                   // beacon, landing, strobe
                [0x0366] = 1, [0x030C] = -768,     // on ground, touchdown -3 m/s
                [0x0BC8] = 0,
                [0x07CC] = 16384,                  // AP heading 90°
                [0x07D4] = 3048 * 65536,           // AP altitude 3048 m
                [0x3D00] = Title, [0x0608] = "B738",
            },
            Lvars: new() { ["FSLA320_ParkBrake"] = 1 },
            Simvars: new() { ["TITLE"] = "served too" }));

        // With the process named flightsimulator, the connection reports Msfs2020, and connecting
        // raises exactly one event.
        Assert.True(await rig.Manager.TryConnectAsync());
        Assert.Equal(("fsuipc", SimulatorType.Msfs2020), (rig.Manager.ConnectionTypeName, rig.Manager.ConnectedSim));
        Assert.Equal([(true, SimulatorType.Msfs2020)], rig.Changes);

        var fd = rig.Manager.Poll()!;
        Assert.Equal(45.5, fd.Latitude, 6);
        Assert.Equal(9.25, fd.Longitude, 6);
        // The 1000 in the high 32 bits is metres, and 1000 × 3.28084 = 3280.84 ft.
        Assert.Equal(1000 * 3.28084, fd.AltitudeFt, 6);
        // AGL is the MSL altitude minus the ground height of 200 m, which gives 800 m or 2624.67
        // ft.
        Assert.Equal(800 * 3.28084, fd.AltitudeAglFt, 6);
        Assert.Equal(3300, fd.IndicatedAltitudeFt);
        Assert.Equal(1000 * 3.28084, fd.PressureAltitudeFt, 6);
        // 16384 out of 65536 is a quarter turn, or 90°. The autopilot altitude converts as 3048 m
        // × 3.28084 ≈ 10000 ft.
        Assert.Equal((90.0, 3048 * 3.28084), (fd.AutopilotHeading, fd.AutopilotAltitude));
        double hdgTrue = hdgRaw * 360.0 / 0x100000000L;
        Assert.Equal(hdgTrue, fd.HeadingTrue, 6);
        // True 2.0° minus 910 × 360 / 65536 ≈ 4.999° is negative, so 360 is added, giving about
        // 357.0°.
        Assert.Equal(hdgTrue - magVarRaw * 360.0 / 65536.0 + 360.0, fd.HeadingMagnetic, 6);
        Assert.Equal((250.0, 280.0), (fd.IndicatedAirspeedKts, fd.TrueAirspeedKts));
        // 130 m/s × 1.94384 = 252.70 kts, and the vertical speed is -5 m/s × 196.85 = -984.25 fpm.
        Assert.Equal(130 * 1.94384, fd.GroundSpeedKts, 6);
        Assert.Equal(-5 * 196.85, fd.VerticalSpeedFpm, 6);
        // 0x16 sets bits 1, 2 and 4. These asserts map bit 0 to nav, 1 to beacon, 2 to landing, 3
        // to taxi and 4 to strobe.
        Assert.Equal((false, true, true, false, true),
            (fd.LightNav, fd.LightBeacon, fd.LightLanding, fd.LightTaxi, fd.LightStrobe));
        Assert.True(fd.OnGround);
        // -768 / 256 = -3 m/s, and -3 × 196.85 = -590.55.
        Assert.Equal(-590, fd.TouchdownVsFpm);                 // truncated toward zero
        Assert.True(fd.ParkingBrake);                          // only the A320 brake LVAR says so
        Assert.Equal((Title, "B738"), (fd.AircraftTitle, fd.AircraftIcaoType));
    }

    [Theory]
    [InlineData("IniBuilds A300-600R", "INI")]
    [InlineData("IniBuilds A310-300", "A310")]
    public async Task Fsuipc_reads_the_light_switches_of_an_addon_profile(string title, string prefix)
    {
        // Taxi on dim and nav on flash (position 2) are lit; position 1 of these switches is off.
        using var rig = new Rig("flightsimulator", new SimFrame(0,
            Offsets: new() { [0x3D00] = title, [0x0D0C] = 0 },
            Lvars: new()
            {
                [prefix + "_BEACON_LIGHT_SWITCH"] = 1, [prefix + "_POTENTIOMETER_24"] = 1,
                [prefix + "_TAXI_LIGHTS_SWITCH"] = 2, [prefix + "_NAV_LOGO_LIGHT_SWITCH"] = 2,
            }));
        Assert.True(await rig.Manager.TryConnectAsync());

        var fd = rig.Manager.Poll()!;
        // Unlike the taxi and nav switches, the beacon switch counts as lit at position 1.
        Assert.Equal((true, false, true, true), (fd.LightBeacon, fd.LightStrobe, fd.LightTaxi, fd.LightNav));
    }

    [Fact]
    public async Task Fsuipc_polls_once_a_second_after_reconnecting()
    {
        var frame = new SimFrame(0, Offsets: new() { [0x3D00] = Title });
        using var rig = new Rig("flightsimulator", frame);
        Assert.True(await rig.Manager.TryConnectAsync());
        // The served simulator stops without a disconnect call, so the adapter must discover the
        // loss on its own poll timer.
        rig.Sim.Stop();
        var until = DateTime.UtcNow.AddSeconds(5);
        while (rig.Fsuipc.IsConnected && DateTime.UtcNow < until) Thread.Sleep(100);
        Assert.False(rig.Fsuipc.IsConnected);                  // a timer tick met the lost link

        // The second serve reuses the same frame, and it is disposed at the end of the test before
        // rig.
        using var again = SimStandIn.Start("flightsimulator", frame);
        Assert.True(await rig.Manager.TryConnectAsync());
        // Subscribing only after reconnecting counts the ticks of whatever timers are running at
        // that point.
        int ticks = 0;
        rig.Fsuipc.FlightDataUpdated += _ => Interlocked.Increment(ref ticks);
        Thread.Sleep(3500);
        // Over 3.5 s, one timer ticking once a second gives about 3 ticks. A timer left over from
        // the first connection would roughly double that, past the upper bound of 4.
        Assert.InRange(ticks, 2, 4);                           // one poll timer, not two
    }

    [Fact]
    public async Task SimConnect_connects_when_only_simvars_are_served()
    {
        // No offsets are served, so the manager falls back to SimConnect and the adapter runs
        // without the FSUIPC overlay.
        using var rig = new Rig("flightsimulator", new SimFrame(0, Simvars: new()
        {
            ["PLANE_LATITUDE"] = 45.5, ["PLANE_LONGITUDE"] = 9.25,
            ["PLANE_ALTITUDE"] = 3280.0, ["PLANE_ALT_ABOVE_GROUND"] = 2624.0,
            ["INDICATED_ALTITUDE"] = 3300.0,
            ["PRESSURE_ALTITUDE"] = 1000.0,                    // in metres: converted to feet
            ["PLANE_HEADING_DEGREES_TRUE"] = 92.0, ["PLANE_HEADING_DEGREES_MAGNETIC"] = 90.0,
            ["AIRSPEED_INDICATED"] = 250.0, ["GROUND_VELOCITY"] = 252.0, ["VERTICAL_SPEED"] = -985.0,
            ["LIGHT_NAV"] = 1.0, ["LIGHT_ON_STATES"] = 0x16,  // the mask overrides the single lights
            ["SIM_ON_GROUND"] = 1.0,
            ["TITLE"] = Title, ["ATC_TYPE"] = "TT:ATCCOM.AC_MODEL_B738.0.text", ["ATC_MODEL"] = "B738",
        }));

        Assert.True(await rig.Manager.TryConnectAsync());
        Assert.Equal(("simconnect", SimulatorType.Msfs2020), (rig.Manager.ConnectionTypeName, rig.Manager.ConnectedSim));
        Assert.False(rig.SimConnect.IsFsuipcConnected);

        var fd = rig.Manager.Poll()!;
        // These simvars are already in feet, knots and fpm, so they pass through unchanged. Only
        // pressure altitude is converted.
        Assert.Equal((45.5, 9.25, 3280.0, 2624.0, 3300.0), (fd.Latitude, fd.Longitude, fd.AltitudeFt, fd.AltitudeAglFt, fd.IndicatedAltitudeFt));
        Assert.Equal(1000 * 3.28084, fd.PressureAltitudeFt, 6);
        Assert.Equal((92.0, 90.0, 250.0, 252.0, -985.0),
            (fd.HeadingTrue, fd.HeadingMagnetic, fd.IndicatedAirspeedKts, fd.GroundSpeedKts, fd.VerticalSpeedFpm));
        Assert.Equal((false, true, true, false, true),
            (fd.LightNav, fd.LightBeacon, fd.LightLanding, fd.LightTaxi, fd.LightStrobe));
        Assert.True(fd.OnGround);
        Assert.Equal(0, fd.TouchdownVsFpm);                    // only the FSUIPC overlay gives it
        Assert.Equal((Title, "B738"), (fd.AircraftTitle, fd.AircraftIcaoType));
    }

    [Fact]
    public async Task SimConnect_takes_lights_ground_and_touchdown_from_the_fsuipc_overlay()
    {
        // With FSUIPC served the manager picks FSUIPC, so the adapter is connected directly.
        using var rig = new Rig("flightsimulator", new SimFrame(0,
            Offsets: new() { [0x0D0C] = 0x16, [0x0366] = 1, [0x030C] = -512, [0x0264] = 1 },
            Simvars: new() { ["TITLE"] = Title, ["LIGHT_ON_STATES"] = 0x01, ["SIM_ON_GROUND"] = 0.0 }));

        // ConnectAsync on the adapter also attaches the overlay when offsets are served, as
        // IsFsuipcConnected shows.
        Assert.True(await rig.SimConnect.ConnectAsync());
        Assert.True(rig.SimConnect.IsFsuipcConnected);

        var fd = rig.SimConnect.GetFlightData()!;
        // On its own, the simvar mask 0x01 would light only nav, and SIM_ON_GROUND says airborne.
        // The overlay's 0x16 and on-ground flag replace both.
        Assert.Equal((false, true, true, false, true),
            (fd.LightNav, fd.LightBeacon, fd.LightLanding, fd.LightTaxi, fd.LightStrobe));
        Assert.True(fd.OnGround);
        // -512 / 256 = -2 m/s, and -2 × 196.85 = -393.7, which is truncated to -393.
        Assert.Equal(-393, fd.TouchdownVsFpm);
        // This comes from the overlay offset 0x0264 = 1, since no simvar is served for it.
        Assert.True(fd.Paused);
        Assert.Equal(Title, fd.AircraftTitle);
    }

    [Fact]
    public async Task XPlane_connects_over_udp_and_decodes_datarefs()
    {
        const string P = "sim/flightmodel/position/";
        // Position datarefs come in metres and m/s and are converted, while the other values are
        // already in feet, knots and fpm. Light bits come from the overlay at 0x0D04, not 0x0D0C
        // as with FSUIPC.
        using var rig = new Rig("xplane", new SimFrame(0,
            Datarefs: new()
            {
                [P + "latitude"] = 45.5, [P + "longitude"] = 9.25,
                [P + "elevation"] = 1000, [P + "y_agl"] = 800,         // metres
                ["sim/cockpit2/gauges/indicators/altitude_ft_pilot"] = 3300,
                ["sim/flightmodel2/position/pressure_altitude"] = 3280,
                [P + "indicated_airspeed"] = 250, [P + "groundspeed"] = 130, // kts, m/s
                [P + "vh_ind_fpm"] = -984, [P + "vh_ind_fpm2"] = -590,
                [P + "mag_psi"] = 90, [P + "true_psi"] = 92,
                ["sim/flightmodel/failures/onground_any"] = 1,
            },
            // The XPUIPC overlay: aircraft identity and lights
            Offsets: new() { [0x3D00] = Title, [0x0608] = "B738", [0x0D04] = 0x16 }));

        Assert.True(await rig.Manager.TryConnectAsync());
        Assert.Equal(("xplane-udp", SimulatorType.XPlane12), (rig.Manager.ConnectionTypeName, rig.Manager.ConnectedSim));

        // The adapters fill some values later, so polling waits until the overlay's title has
        // arrived.
        var fd = rig.PollUntil(d => d.AircraftTitle != "");
        Assert.Equal((45.5, 9.25), (fd.Latitude, fd.Longitude));
        Assert.Equal(1000 * 3.28084, fd.AltitudeFt, 3);
        Assert.Equal(800 * 3.28084, fd.AltitudeAglFt, 3);
        Assert.Equal((3300.0, 3280.0), (fd.IndicatedAltitudeFt, fd.PressureAltitudeFt));
        Assert.Equal(130 * 1.94384, fd.GroundSpeedKts, 3);
        Assert.Equal((250.0, -984.0, 90.0, 92.0), (fd.IndicatedAirspeedKts, fd.VerticalSpeedFpm, fd.HeadingMagnetic, fd.HeadingTrue));
        Assert.Equal((false, true, true, false, true),
            (fd.LightNav, fd.LightBeacon, fd.LightLanding, fd.LightTaxi, fd.LightStrobe));
        Assert.True(fd.OnGround);
        // The touchdown rate is read from vh_ind_fpm2, while the vertical speed comes from
        // vh_ind_fpm.
        Assert.Equal(-590, fd.TouchdownVsFpm);
        Assert.Equal((Title, "B738"), (fd.AircraftTitle, fd.AircraftIcaoType));
    }

    [Theory]
    [InlineData("fsuipc")]
    [InlineData("simconnect")]
    public async Task Losing_the_simulator_ends_polling_and_reports_once(string served)
    {
        // The frame serves only one source, so that source's adapter must be the one connected.
        using var rig = new Rig("flightsimulator", served == "fsuipc"
            ? new SimFrame(0, Offsets: new() { [0x3D00] = Title })
            : new SimFrame(0, Simvars: new() { ["TITLE"] = Title }));
        Assert.True(await rig.Manager.TryConnectAsync());
        Assert.Equal(served, rig.Manager.ConnectionTypeName);
        Assert.NotNull(rig.Manager.Poll());

        // Polling continues after Stop until the loss is noticed and a second change is logged, or
        // until five seconds pass.
        rig.Sim.Stop();
        var until = DateTime.UtcNow.AddSeconds(5);
        while (rig.Changes.Count < 2 && DateTime.UtcNow < until)
        {
            rig.Manager.Poll();
            Thread.Sleep(100);
        }

        // Once the link is lost, Poll keeps returning null without reconnecting or logging again.
        // The list holds exactly the connect and one disconnect with SimulatorType.None.
        Assert.Null(rig.Manager.Poll());
        Assert.Null(rig.Manager.Poll());
        Assert.Equal([(true, SimulatorType.Msfs2020), (false, SimulatorType.None)], rig.Changes);
        Assert.False(rig.Manager.IsConnected);
    }
}
