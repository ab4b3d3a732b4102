using aldeZa.Models;

namespace aldeZa.Services.Simulator;

/// <summary>
/// A connection to one simulator: FSUIPC, SimConnect or X-Plane over UDP.
/// </summary>
public interface ISimulatorAdapter
{
    SimulatorType SimulatorType { get; }
    bool IsConnected { get; }
    event Action<FlightData>? FlightDataUpdated;
    Task<bool> ConnectAsync();
    FlightData? GetFlightData();
    void Disconnect();
}
