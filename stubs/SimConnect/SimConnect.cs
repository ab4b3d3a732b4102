// Stand-in for the SimConnect managed SDK assembly (Microsoft.FlightSimulator.SimConnect), which
// SimConnectAdapter loads at run time from its lib folder: only the types and members the adapter
// creates and calls. Simvars come from the simulator stand-in (stubs/Simulator).
using System.Runtime.InteropServices;
using System.Text.Json;
using SimulatorStandIn;

namespace Microsoft.FlightSimulator.SimConnect;

/// <summary>A connection to the simulator; throws COMException when none serves SimConnect.</summary>
public sealed class SimConnect : IDisposable
{
    internal SimLink Link { get; }

    public SimConnect(string name, IntPtr windowHandle, int userEventWin32, WaitHandle? eventHandle, int configIndex)
    {
        try { Link = new SimLink(); }
        catch (Exception ex) { throw new COMException("No simulator is running", ex); }
        bool served;
        try { served = Link.Ask("serves simconnect").GetBoolean(); }
        catch (Exception ex) { Link.Dispose(); throw new COMException("No answer from the simulator", ex); }
        if (!served)
        {
            Link.Dispose();
            throw new COMException("The simulator does not serve SimConnect");
        }
    }

    public void Dispose() => Link.Dispose();
}

/// <summary>Reads simvars by name ("TURB_ENG_N1:1" for an indexed one).</summary>
public sealed class AircraftRequests
{
    private readonly SimConnect _simConnect;

    public AircraftRequests(SimConnect simConnect, int objectId) => _simConnect = simConnect;

    /// <summary>A number as double, a string as string, null when the simulator does not serve it;
    /// a lost link throws COMException.</summary>
    public object? get(string name)
    {
        JsonElement value;
        try { value = _simConnect.Link.Ask("simvar " + name); }
        catch (Exception ex) { throw new COMException("Lost the link to the simulator", ex); }
        return value.ValueKind switch
        {
            JsonValueKind.Number => value.GetDouble(),
            JsonValueKind.String => value.GetString(),
            _ => null
        };
    }
}
