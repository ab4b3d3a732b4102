using Serilog;
using aldeZa.Models;

namespace aldeZa.Services.Simulator;

/// <summary>
/// Manages simulator auto-detection: tries FSUIPC → SimConnect → X-Plane UDP,
/// exposes polling of the connected adapter, handles reconnection.
/// </summary>
public class SimulatorConnectionManager
{
    private readonly SimConnectAdapter _simConnectAdapter;
    private readonly FsuipcAdapter _fsuipcAdapter;
    private readonly XPlaneAdapter _xplaneAdapter;
    private ISimulatorAdapter? _activeAdapter;
    private CancellationTokenSource? _cts;
    private Task? _detectTask;

    /// <summary>
    /// Fires when connection state changes (true = connected, false = disconnected).
    /// </summary>
    public event Action<bool, SimulatorType>? ConnectionChanged;

    public bool IsConnected => _activeAdapter?.IsConnected ?? false;
    public SimulatorType ConnectedSim => _activeAdapter?.SimulatorType ?? SimulatorType.None;
    public ISimulatorAdapter? ActiveAdapter => _activeAdapter;

    /// <summary>
    /// Human-readable connection type: "fsuipc", "simconnect", "xplane-udp", or "unknown".
    /// </summary>
    public string ConnectionTypeName => _activeAdapter switch
    {
        SimConnectAdapter => "simconnect",
        FsuipcAdapter => "fsuipc",
        XPlaneAdapter => "xplane-udp",
        _ => "unknown"
    };

    public SimulatorConnectionManager(SimConnectAdapter simConnectAdapter, FsuipcAdapter fsuipcAdapter, XPlaneAdapter xplaneAdapter)
    {
        _simConnectAdapter = simConnectAdapter;
        _fsuipcAdapter = fsuipcAdapter;
        _xplaneAdapter = xplaneAdapter;
    }

    /// <summary>
    /// Start the auto-detect loop. Tries FSUIPC first (covers MSFS + P3D + FS9/X + X-Plane),
    /// then SimConnect (MSFS), then X-Plane UDP fallback.
    /// </summary>
    public void StartAutoDetect()
    {
        // A second call while the loop is running does nothing; StopAutoDetect clears the task so
        // detection can be started again.
        if (_detectTask != null) return;
        _cts = new CancellationTokenSource();
        _detectTask = Task.Run(() => AutoDetectLoop(_cts.Token));
        Log.Information("Simulator auto-detect started");
    }

    public void StopAutoDetect()
    {
        _cts?.Cancel();
        // Disconnect raises ConnectionChanged(false) even when nothing was connected, so listeners
        // may see a disconnect without an earlier connect.
        Disconnect();
        _detectTask = null;
    }

    public void Disconnect()
    {
        _activeAdapter?.Disconnect();
        _activeAdapter = null;
        ConnectionChanged?.Invoke(false, SimulatorType.None);
    }

    /// <summary>
    /// Try once to connect: FSUIPC first (works with all FS platforms + DiServer),
    /// then SimConnect (MSFS native), then X-Plane UDP fallback.
    /// </summary>
    public async Task<bool> TryConnectAsync()
    {
        // Returns early so a live connection is never replaced by a lower-priority adapter on a
        // later retry.
        if (IsConnected) return true;

        // 1. Try FSUIPC first — works for MSFS, P3D, FS2020, FS9/X, X-Plane
        //    and auto-detects the sim via IPC_SimConnected / DiServerFsType
        if (await _fsuipcAdapter.ConnectAsync())
        {
            // The order of the three attempts is the priority: the first adapter that connects
            // wins and the rest are not tried.
            _activeAdapter = _fsuipcAdapter;
            ConnectionChanged?.Invoke(true, _activeAdapter.SimulatorType);
            Log.Information("Connected via FSUIPC");
            return true;
        }

        // 2. SimConnect — native MSFS connection (no DLL injection needed)
        if (await _simConnectAdapter.ConnectAsync())
        {
            _activeAdapter = _simConnectAdapter;
            ConnectionChanged?.Invoke(true, _activeAdapter.SimulatorType);
            Log.Information("Connected via SimConnect");
            return true;
        }

        // 3. X-Plane UDP — fallback when neither FSUIPC nor SimConnect are available
        if (await _xplaneAdapter.ConnectAsync())
        {
            _activeAdapter = _xplaneAdapter;
            ConnectionChanged?.Invoke(true, _activeAdapter.SimulatorType);
            Log.Information("Connected via X-Plane UDP");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Poll flight data from connected simulator. Returns null if not connected.
    /// </summary>
    public FlightData? Poll()
    {
        // An adapter that reports itself disconnected is dropped here, and
        // ConnectionChanged(false) fires once, on the first poll that notices it.
        if (_activeAdapter == null || !_activeAdapter.IsConnected)
        {
            if (_activeAdapter != null)
            {
                Log.Warning("Lost connection to {Sim}", _activeAdapter.SimulatorType);
                _activeAdapter = null;
                ConnectionChanged?.Invoke(false, SimulatorType.None);
            }
            return null;
        }

        return _activeAdapter.GetFlightData();
    }

    private async Task AutoDetectLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Retries every 5 seconds only while disconnected, so a dropped simulator is picked up
            // again without user action.
            // An attempt that connects after StopAutoDetect is disconnected again.
            if (!IsConnected)
            {
                if (await TryConnectAsync() && ct.IsCancellationRequested) Disconnect();
            }
            // Cancellation during the delay ends the loop at once instead of waiting out the
            // remaining seconds.
            try { await Task.Delay(5000, ct); }
            catch (TaskCanceledException) { break; }
        }
    }
}
