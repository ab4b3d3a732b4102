/*
 * Round-trips FlightStateStore's saved flight snapshot and its queue of pending PIREP files on
 * disk. The store's folder is fixed, so every test deletes flight_state.json and the
 * pending_pireps folder both before and after it runs. The collection keeps these tests from
 * running alongside others that touch the same files. The constructor fails unless that folder
 * lies inside TestSetup.DataHome, so the cleanup only deletes files there.
 */
using Xunit;
using aldeZa.Models;
using aldeZa.Services.Flight;

namespace aldeZa.Tests;

/// <summary>FlightStateStore's paths are static: every test touching them joins this collection.</summary>
[CollectionDefinition(Name)]
public class StateFileCollection { public const string Name = "FlightStateStore files"; }

[Collection(StateFileCollection.Name)]
public sealed class FlightStateStoreTests : IDisposable
{
    /// <summary>
    /// This must match the folder the store writes to, because the tests read and delete files here
    /// directly.
    /// </summary>
    private static readonly string BaseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fenreRix");
    private readonly FlightStateStore _store = new();

    public FlightStateStoreTests()
    {
        // This guards the deletions below: if the local application data folder does not resolve
        // inside TestSetup.DataHome, the test fails before anything is removed.
        Assert.StartsWith(TestSetup.DataHome, BaseDir);
        // Cleaning up at construction clears files left by a run that stopped before Dispose.
        Dispose();
    }

    public void Dispose()
    {
        // File.Delete throws when the folder itself is missing, so a missing folder ends the
        // cleanup early.
        if (!Directory.Exists(BaseDir)) return;
        File.Delete(Path.Combine(BaseDir, "flight_state.json"));
        if (Directory.Exists(Path.Combine(BaseDir, "pending_pireps")))
            Directory.Delete(Path.Combine(BaseDir, "pending_pireps"), recursive: true);
    }

    [Fact]
    public void SnapshotIsSavedLoadedAndCleared()
    {
        Assert.Null(_store.LoadFlightState());
        // The snapshot sets fields of every kind: a nested booking, enum phases, a UTC time, lists
        // and a negative rate. This lets the load check the whole serialisation, while Route is
        // left unset.
        _store.SaveFlightState(new FlightStateSnapshot
        {
            FlightId = "F-77",
            Booking = new BookingInfo { Id = 42, DepartureIcao = "LIRF", ArrivalIcao = "LIML" },
            CurrentPhase = "Cruise",
            TakeoffUtc = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc),
            TrackLog = [new TrackPoint { Latitude = 41.8, Phase = FlightPhase.Climb }],
            Events = [new FlightEvent { EventType = FlightEventType.Takeoff }],
            LandingRateFpm = -210,
        });
        Assert.True(_store.HasRecoverableState());

        var loaded = _store.LoadFlightState()!;
        Assert.Equal("F-77", loaded.FlightId);
        Assert.Equal(42, loaded.Booking!.Id);
        Assert.Equal("LIML", loaded.Booking.ArrivalIcao);
        Assert.Equal("Cruise", loaded.CurrentPhase);
        Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), loaded.TakeoffUtc);
        Assert.Equal(FlightPhase.Climb, Assert.Single(loaded.TrackLog).Phase);
        Assert.Equal(FlightEventType.Takeoff, Assert.Single(loaded.Events).EventType);
        Assert.Equal(-210, loaded.LandingRateFpm);
        // A field that was never set stays null after the round trip.
        Assert.Null(loaded.Route);

        _store.ClearFlightState();
        Assert.False(_store.HasRecoverableState());
        Assert.Null(_store.LoadFlightState());
    }

    [Fact]
    public void UnreadableStateFileIsDiscarded()
    {
        Directory.CreateDirectory(BaseDir);
        // Truncated JSON that cannot be deserialised.
        File.WriteAllText(Path.Combine(BaseDir, "flight_state.json"), "{\"flightId\": ");
        // HasRecoverableState reports true because the file exists. After the failed load it
        // reports false, so the unreadable file is not offered again.
        Assert.True(_store.HasRecoverableState());
        Assert.Null(_store.LoadFlightState());
        Assert.False(_store.HasRecoverableState());
    }

    [Fact]
    public void PendingPirepsAreSavedListedAndDeleted()
    {
        Assert.Equal(0, _store.PendingPirepCount);
        _store.SavePendingPirep(new PirepSubmission { DepartureIcao = "LIRF", ArrivalIcao = "LIML", LandingRateFpm = -150 });
        _store.SavePendingPirep(new PirepSubmission { DepartureIcao = "LIML", ArrivalIcao = "EDDM" });
        Assert.Equal(2, _store.PendingPirepCount);

        var pending = _store.LoadPendingPireps();
        // Each PIREP is stored as its own file and the listing order is not fixed, so arrivals are
        // sorted before comparing.
        Assert.Equal(["EDDM", "LIML"], pending.Select(p => p.Pirep.ArrivalIcao).Order());
        var first = pending.Single(p => p.Pirep.ArrivalIcao == "LIML");
        Assert.Equal(-150, first.Pirep.LandingRateFpm);

        // Deleting takes the file path from the listing and removes only that entry.
        _store.DeletePendingPirep(first.FilePath);
        Assert.Equal(1, _store.PendingPirepCount);
        Assert.Equal("EDDM", Assert.Single(_store.LoadPendingPireps()).Pirep.ArrivalIcao);
    }
}
