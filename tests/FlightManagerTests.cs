/*
 * Runs FlightManager against the real simulator adapters, replaying scripted SimFrames through
 * SimStandIn so that the FSUIPC adapter reads them. Each test uses a Rig, which owns the adapters,
 * the SimStandIn process and ApiService, and disposes them all. Rig also erases the saved flight
 * state so it cannot carry over into the next test. The normal sequence is StartPreFlight,
 * BeginTracking, repeated Tick until a condition holds, then BuildPirep. Other tests cover offline
 * PIREP submission, resuming with a second manager, and a simulator connection that drops and
 * returns.
 */
using aldeZa.Models;
using aldeZa.Services;
using aldeZa.Services.Api;
using aldeZa.Services.Flight;
using aldeZa.Services.Simulator;
using Xunit;

namespace aldeZa.Tests;

/// <summary>
/// FlightManager joined as the program joins it (real adapters, ApiService logged out so every
/// portal call takes the offline path), flying a made-up flight on the simulator stand-in over FSUIPC.
/// </summary>
[Collection(SimStandIn.Collection)]
public class FlightManagerTests
{
    /// <summary>
    /// These are bit flags OR-ed into the lights field; the default Nav | Beacon is 3. Dropping
    /// Landing in the 5.5 s climb frame is what produces the single violation.
    /// </summary>
    private const int Nav = 1, Beacon = 2, Landing = 4, Strobe = 16;

    /// <summary>One moment of the flight in a pilot's units, as the FSUIPC offsets hold it (field at 0 m).</summary>
    private static SimFrame F(double t, double alt = 0, double ias = 0, double vs = 0, double hdg = 90,
        bool ground = true, bool engines = true, bool brake = false, int lights = Nav | Beacon,
        bool gear = true, double fuel = 1.0, double lat = 41.80, double n1 = 25, double flaps = 0,
        int touchdown = 0, double g = 1.0) => new(t, Offsets: new()
    {
        [0x0560] = (long)(lat / 90.0 * 10001750.0 * 65536.0 * 65536.0),
        [0x0568] = (long)(12.25 / 360.0 * 1.8446744073709552e+19),
        [0x0570] = (long)Math.Round(alt / 3.28084 * 65536.0 * 65536.0), [0x0020] = 0,
        [0x0580] = (uint)(hdg / 360.0 * 4294967296.0), [0x02A0] = 0,
        [0x02BC] = (int)(ias * 128), [0x02B4] = (int)(ias / 1.94384 * 65536), [0x02C8] = (int)Math.Round(vs / 196.85 * 256),
        [0x0AEC] = 2, [0x0894] = engines ? 1 : 0, [0x092C] = engines ? 1 : 0,
        [0x0898] = (int)(engines ? n1 / 100 * 16384 : 0), [0x0918] = engines ? 1500.0 : 0.0, [0x09B0] = engines ? 1500.0 : 0.0,
        [0x0B7C] = (int)(fuel * 8388608), [0x0B80] = 1000, [0x0AF4] = 1715, [0x30C0] = 150000.0,
        [0x0BEC] = gear ? 16383 : 0, [0x0BDC] = (int)(flaps / 100 * 16383), [0x0BE0] = 4,
        [0x0D0C] = lights, [0x0366] = ground ? 1 : 0, [0x0BC8] = brake ? 32767 : 0,
        [0x0C1A] = 256, [0x11BA] = (int)(g * 625), [0x030C] = touchdown,
        [0x0E90] = 8, [0x0E92] = (int)(240 / 360.0 * 65536),
        [0x3D00] = "Generic Twin Test", [0x0608] = "B738",
    });

    /// <summary>Parked → taxi → take-off → climb (landing lights off: one violation) → cruise → descent → landing → parked.</summary>
    private static readonly SimFrame[] Flight =
    [
        F(0, engines: false, brake: true, lights: Nav),
        F(1, brake: true),
        F(2.5, ias: 12, hdg: 100),
        F(4.5, ias: 80, hdg: 270, n1: 90, lights: Nav | Beacon | Landing | Strobe),
        F(5.5, alt: 1500, ias: 160, vs: 2000, hdg: 275, ground: false, gear: false, n1: 90, lat: 41.85, lights: Nav | Beacon | Strobe),
        F(7.5, alt: 5000, ias: 250, hdg: 290, ground: false, gear: false, n1: 80, lat: 41.95, lights: Nav | Beacon | Landing | Strobe),
        F(9.5, alt: 4000, ias: 250, vs: -1500, hdg: 300, ground: false, gear: false, lat: 42.10, lights: Nav | Beacon | Landing | Strobe),
        F(11, alt: 800, ias: 140, vs: -700, hdg: 320, ground: false, flaps: 50, lat: 42.25, lights: Nav | Beacon | Landing | Strobe),
        F(12.5, ias: 120, vs: -190, hdg: 320, flaps: 50, fuel: 0.75, lat: 42.30, touchdown: -256, g: 1.6, lights: Nav | Beacon | Landing),
        F(13.5, ias: 3, hdg: 320, fuel: 0.75, lat: 42.30),
        F(14.5, ias: 15, hdg: 10, fuel: 0.75, lat: 42.31),
        F(16, engines: false, brake: true, fuel: 0.75, lat: 42.31),
    ];

    /// <summary>
    /// Both the whole-flight test and the resume test use this list. The resumed manager starts at
    /// Cruise, so it should report exactly these phases.
    /// </summary>
    private static readonly FlightPhase[] PhasesAfterCruise =
        [FlightPhase.Descent, FlightPhase.Approach, FlightPhase.Landing, FlightPhase.TaxiIn, FlightPhase.Arrived];

    /// <summary>
    /// Groups everything one scenario needs so that a using block tears it all down, even when an
    /// assertion fails.
    /// </summary>
    private sealed class Rig : IDisposable
    {
        public readonly FsuipcAdapter Fsuipc = new();
        public readonly SimConnectAdapter SimConnect = new();
        public readonly XPlaneAdapter XPlane = new();
        public readonly SimulatorConnectionManager Sim;
        public readonly ApiService Api = new();
        /// <summary>
        /// This field is mutable so the connection-loss test can dispose the process and start a
        /// new one.
        /// </summary>
        public SimStandIn? StandIn;

        public Rig(params SimFrame[] frames)
        {
            Sim = new SimulatorConnectionManager(SimConnect, Fsuipc, XPlane);
            // A simulator process is started only when frames are given, so the offline-submission
            // test runs without one.
            if (frames.Length > 0) StandIn = SimStandIn.Start("flightsimulator", frames);
        }

        /// <summary>
        /// Every manager gets its own FlightStateStore. Dispose clears the saved state through yet
        /// another store, so the saved flight is shared across store instances. This is what lets a
        /// second manager resume the first one's flight.
        /// </summary>
        public FlightManager NewManager() => new(Api, Sim, new FlightStateStore());

        /// <summary>
        /// StartPreFlight must come before BeginTracking. The booking and OFP values set here (42,
        /// 7, 260 nm, 5000 ft) are the values the PIREP assertions check. The network, override
        /// type and useKg passed to BeginTracking are read back after a resume as Network,
        /// OverrideAircraftIcao and WeightsUnit.
        /// </summary>
        public FlightManager Begin(bool useKg = false, FlightManager? fm = null)
        {
            fm ??= NewManager();
            fm.StartPreFlight(new BookingInfo
            {
                Id = 42, RouteId = 7, FlightNumber = "AZA123", DepartureIcao = "LIRF", ArrivalIcao = "LIML",
                AircraftTypeIcao = "B738", Status = "booked"
            }, ofp: new SimBriefOfp { DistanceNm = 260, CruiseAltitudeFt = 5000, FlightPlanSource = "simbrief" });
            fm.BeginTracking("VATSIM", "B38M", useKg);
            return fm;
        }

        /// <summary>Ticks at the window's pace, faster: five per second.</summary>
        public static void TickUntil(FlightManager fm, Func<bool> done, double seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is tested before every tick, so a scenario that is already finished
            // does not tick at all. The final assertion turns a scenario that stalls past the time
            // limit into a failure instead of a silent pass.
            while (!done() && DateTime.UtcNow < until) { fm.Tick(); Thread.Sleep(200); }
            Assert.True(done(), "Scenario did not reach the expected point");
        }

        public void Dispose()
        {
            Fsuipc.Disconnect();
            SimConnect.Disconnect();
            XPlane.Disconnect();
            StandIn?.Dispose();
            Api.Dispose();
            // Clearing the state last stops a saved flight, such as the one the resume test
            // writes, from making HasRecoverableFlight true in a later test.
            new FlightStateStore().ClearFlightState();
        }
    }

    [Fact]
    public async Task A_whole_flight_runs_from_preflight_to_completed_and_builds_its_pirep()
    {
        using var rig = new Rig(Flight);
        Assert.True(await rig.Sim.TryConnectAsync());
        var fm = rig.NewManager();
        List<FlightState> states = [];
        List<FlightPhase> phases = [];
        List<FlightEventType> violations = [];
        List<double> landings = [];
        // Handlers are attached before Begin, so the PreFlight state change is captured as the
        // first entry.
        fm.StateChanged += states.Add;
        fm.PhaseChanged += phases.Add;
        fm.ViolationOccurred += (type, _) => violations.Add(type);
        fm.LandingDetected += landings.Add;
        rig.Begin(fm: fm);

        Rig.TickUntil(fm, () => fm.State == FlightState.Completed);

        Assert.Equal([FlightState.PreFlight, FlightState.Tracking, FlightState.Completed], states);
        Assert.Equal([FlightPhase.TaxiOut, FlightPhase.Takeoff, FlightPhase.Climb, FlightPhase.Cruise, .. PhasesAfterCruise], phases);
        FlightEventType[] key = [FlightEventType.EngineStart, FlightEventType.ParkingBrakeOff, FlightEventType.Takeoff,
            FlightEventType.LandingLightViolation, FlightEventType.Landing, FlightEventType.EngineStop, FlightEventType.ParkingBrakeOn];
        // Intersect keeps the order of fm.Events and drops unlisted types and repeats, so this
        // checks that the key events occurred in exactly this order.
        Assert.Equal(key, fm.Events.Select(e => e.EventType).Intersect(key));
        Assert.Equal([FlightEventType.LandingLightViolation], violations);
        Assert.Equal([FlightEventType.LandingLightViolation], fm.Violations.Select(v => v.Type));
        Assert.Equal([-196.0], landings);
        Assert.Equal(-196, fm.LandingRateFpm);
        Assert.True(fm.TrackLog.Count >= 3);
        Assert.NotNull(fm.TakeoffUtc);

        var p = fm.BuildPirep();
        Assert.Equal((42, 7, "B38M", "B738", "LIRF", "LIML"), (p.BookingId, p.RouteId, p.AircraftIcao, p.SimAircraftIcao, p.DepartureIcao, p.ArrivalIcao));
        Assert.Equal((260.0, 5000, "simbrief"), (p.PlannedDistanceNm, p.PlannedCruiseAltFt, p.FlightPlanSource));
        // Latitude moves from 41.80 to 42.31, about 0.51 degrees. At 60 nm per degree that is
        // roughly 30.6 nm, well inside 25–40 nm.
        Assert.InRange(p.ActualDistanceNm, 25, 40);
        // The end fuel is exactly 0.75 of the start fuel, matching the fuel fraction that drops
        // from 1.0 to 0.75 in the frames from touchdown onward.
        Assert.Equal((6699.21875, 5024.4140625, 6699.21875 - 5024.4140625), (p.FuelStartLbs, p.FuelEndLbs, p.FuelUsedLbs));
        Assert.Equal((-196.0, 1.6, 120.0, 150000.0), (p.LandingRateFpm, p.LandingGForce, p.LandingIas, p.TowLbs));
        Assert.Equal([-196.0], p.AllLandingRates!);
        Assert.Equal((5000, 250, 2000, -1500, 1.6), (p.MaxAltitudeFt, p.MaxIasKts, p.MaxVsFpm, p.MinVsFpm, p.MaxGForce));
        // Every frame carries 240 and 8 in its wind fields, and no frame pauses or changes the sim
        // rate.
        Assert.Equal((false, 0, 240, 8), (p.SimRateUsed, p.PauseCount, p.TakeoffWindDir, p.TakeoffWindSpeedKts));
        // The connection type is fsuipc because SimStandIn feeds the FSUIPC adapter.
        Assert.Equal(("MSFS 2020", "fsuipc", "VATSIM"), (p.Simulator, p.ConnectionType, p.Network));
        Assert.Equal(fm.TrackLog.Count, p.TrackLog!.Count);
        Assert.Equal(fm.Events.Count, p.Events!.Count);
        // Event types appear in the PIREP in snake_case. The violation is tied to the climb, the
        // 5.5 s frame that has the landing light off.
        Assert.Contains(p.Events, e => e.Type == "landing_light_violation" && e.Phase == "climb");
        Assert.Null(p.Score);
    }

    [Fact]
    public async Task Submitting_offline_keeps_the_pirep_on_disk_and_returns_null()
    {
        using var rig = new Rig();
        var fm = rig.NewManager();
        // A random Remarks value lets the test find its own file among any others in the pending
        // folder.
        var pirep = new PirepSubmission { DepartureIcao = "LIRF", ArrivalIcao = "LIML", Remarks = Guid.NewGuid().ToString("N") };

        // With ApiService logged out, submission returns null and keeps the PIREP on disk instead
        // of sending it.
        Assert.Null(await fm.SubmitPirepAsync(pirep));

        var pending = Directory.GetFiles(Path.Combine(TestSetup.DataHome, "fenreRix", "pending_pireps"))
            .Where(f => File.ReadAllText(f).Contains(pirep.Remarks)).ToList();
        Assert.Single(pending);
        // Deleting the matched file keeps the shared pending folder from growing across runs.
        File.Delete(pending[0]);
    }

    [Fact]
    public async Task A_second_manager_resumes_the_saved_flight_and_flies_it_to_the_end()
    {
        using var rig = new Rig(Flight);
        Assert.True(await rig.Sim.TryConnectAsync());
        // Tracking in kilograms means the resumed manager must restore the "kgs" weight unit.
        var first = rig.Begin(useKg: true);
        Rig.TickUntil(first, () => first.CurrentPhase == FlightPhase.Cruise);
        // The state is saved at this moment, while the first manager sits at Cruise, so the second
        // manager resumes from exactly there.
        first.ForceStateSave();

        var fm = rig.NewManager();
        List<FlightPhase> phases = [];
        fm.PhaseChanged += phases.Add;
        // HasRecoverableFlight reports the saved flight before TryResumeFromDisk loads it into
        // this manager.
        Assert.True(fm.HasRecoverableFlight);
        Assert.True(fm.TryResumeFromDisk());

        Assert.Equal((FlightState.Tracking, FlightPhase.Cruise, "LIRF", "kgs", "VATSIM", "B38M"),
            (fm.State, fm.CurrentPhase, fm.ActiveBooking!.DepartureIcao, fm.PlanData!.WeightsUnit, fm.Network, fm.OverrideAircraftIcao));
        // Track points, events and violations are restored with their original timestamps, not
        // recorded again.
        Assert.Equal(first.TrackLog.Select(t => t.Timestamp), fm.TrackLog.Select(t => t.Timestamp));
        Assert.Equal(first.Events.Select(e => (e.EventType, e.Timestamp)), fm.Events.Select(e => (e.EventType, e.Timestamp)));
        Assert.Equal(first.Violations.Select(v => v.Type), fm.Violations.Select(v => v.Type));
        Assert.Equal((first.TrackingStartUtc, first.TakeoffUtc, first.FuelStartLbs), (fm.TrackingStartUtc, fm.TakeoffUtc, fm.FuelStartLbs));
        var resumedPoints = fm.TrackLog.Count;

        Rig.TickUntil(fm, () => fm.State == FlightState.Completed);

        Assert.Equal(PhasesAfterCruise, phases);
        Assert.Equal(-196, fm.LandingRateFpm);
        Assert.True(fm.TrackLog.Count > resumedPoints);
        var p = fm.BuildPirep();
        Assert.Contains(p.Events!, e => e.Type == "takeoff");
        Assert.Contains(p.Events!, e => e.Type == "landing");
        // The violation from the climb appears exactly once; resuming neither loses it nor
        // duplicates it.
        Assert.Single(p.Events!, e => e.Type == "landing_light_violation");
        // The fuel used matches the uninterrupted flight, which shows the restored FuelStartLbs is
        // used rather than a fresh reading.
        Assert.Equal(6699.21875 - 5024.4140625, p.FuelUsedLbs);
    }

    [Fact]
    public async Task Tracking_waits_through_a_simulator_loss_and_goes_on_when_it_returns()
    {
        using var rig = new Rig(F(0));
        Assert.True(await rig.Sim.TryConnectAsync());
        var fm = rig.Begin();
        List<bool> changes = [];
        fm.SimTrackingConnectionChanged += changes.Add;
        // Fuel used by flow becoming positive shows that ticks are reading live data before the
        // connection is cut.
        Rig.TickUntil(fm, () => fm.FuelUsedByFlowLbs > 0);

        rig.StandIn!.Dispose();
        Assert.Null(fm.Tick());
        // Sleeping a little over a second lets SimDisconnectedSeconds reach at least 1.
        Thread.Sleep(1100);
        Assert.Null(fm.Tick());
        Assert.True(fm.IsSimTemporarilyLost);
        Assert.True(fm.SimDisconnectedSeconds >= 1);
        // The event fires once with false for the loss, not once for each failing tick.
        Assert.Equal([false], changes);
        var fuelByFlow = fm.FuelUsedByFlowLbs;

        rig.StandIn = SimStandIn.Start("flightsimulator", F(0));
        // Reconnecting goes through the shared connection manager. The same FlightManager
        // continues with no resume step.
        Assert.True(await rig.Sim.TryConnectAsync());
        Assert.NotNull(fm.Tick());

        Assert.Equal([false, true], changes);
        Assert.Equal((FlightState.Tracking, false, 0), (fm.State, fm.IsSimTemporarilyLost, fm.SimDisconnectedSeconds));
        // No fuel burns for the time without data.
        Assert.Equal(fuelByFlow, fm.FuelUsedByFlowLbs);
    }
}
