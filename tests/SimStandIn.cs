using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Xunit;

namespace aldeZa.Tests;

/// <summary>
/// One frame of a scenario for the simulator stand-in (stubs/Simulator): at T seconds from start it
/// sets the values it names, the others hold. Offsets by address with the raw value as the adapter's
/// Offset type holds it (a number, or a string for string offsets); datarefs by name.
/// </summary>
public sealed record SimFrame(double T,
    Dictionary<int, object>? Offsets = null,
    Dictionary<string, double>? Lvars = null,
    Dictionary<string, object>? Simvars = null,
    Dictionary<string, double>? Datarefs = null);

/// <summary>
/// Tests that start the simulator stand-in belong here and run alone: the adapters see any simulator
/// process on the machine, and X-Plane binds fixed UDP ports.
/// </summary>
[CollectionDefinition(SimStandIn.Collection, DisableParallelization = true)]
public sealed class SimStandInCollection;

/// <summary>
/// Starts the simulator stand-in with a scenario under a process name the adapters detect
/// ("flightsimulator" for FSUIPC and SimConnect, "xplane" for X-Plane) and waits until it serves.
/// It listens on a free TCP port, set as SIM_STANDIN_PORT for this process too, and the SimConnect
/// stand-in is copied where SimConnectAdapter looks for the SDK. Stop or Dispose kills it.
/// </summary>
public sealed class SimStandIn : IDisposable
{
    public const string Collection = "Simulator stand-in";
    private const string PortVariable = "SIM_STANDIN_PORT";

    private readonly Process _process;
    private readonly string _dir;
    private bool _stopped;

    public int Port { get; }

    public static SimStandIn Start(string processName, params SimFrame[] frames)
    {
        var scenario = new
        {
            frames = frames.Select(f => new
            {
                t = f.T,
                offsets = f.Offsets?.ToDictionary(o => $"0x{o.Key:X4}", o => o.Value),
                lvars = f.Lvars,
                simvars = f.Simvars,
                datarefs = f.Datarefs
            })
        };
        var path = Path.Combine(TestSetup.DataHome, $"scenario-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(scenario,
            new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull }));
        return new SimStandIn(processName, path);
    }

    public SimStandIn(string processName, string scenarioPath)
    {
        _dir = Path.Combine(TestSetup.DataHome, $"simulator-{Guid.NewGuid():N}");
        Directory.CreateDirectory(_dir);
        var link = Path.Combine(_dir, processName);
        File.CreateSymbolicLink(link, Built("StandInSimulator"));

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable(PortVariable, Port.ToString());
        InstallSimConnect();

        var start = new ProcessStartInfo(link, [scenarioPath])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment[PortVariable] = Port.ToString();
        _process = Process.Start(start)!;
        var ready = _process.StandardOutput.ReadLineAsync();
        if (!ready.Wait(TimeSpan.FromSeconds(20)) || ready.Result?.StartsWith("ready") != true)
        {
            Stop();
            throw new InvalidOperationException("Simulator stand-in did not start: " + _process.StandardError.ReadToEnd());
        }
    }

    /// <summary>Copies the SimConnect stand-in into the lib folder under LocalApplicationData.</summary>
    public static void InstallSimConnect()
    {
        var lib = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lanrelixACARS", "lib");
        Directory.CreateDirectory(lib);
        File.Copy(Built("StandInSimConnect"), Path.Combine(lib, "Microsoft.FlightSimulator.SimConnect.dll"), true);
    }

    private static string Built(string key) => typeof(SimStandIn).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    public void Stop()
    {
        if (_stopped) return;
        _stopped = true;
        try
        {
            if (!_process.HasExited) _process.Kill(true);
            _process.WaitForExit(5000);
        }
        catch (InvalidOperationException) { }
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    public void Dispose()
    {
        Stop();
        _process.Dispose();
    }
}
