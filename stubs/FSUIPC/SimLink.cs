// Part of the stand-ins for the FSUIPC client library and the SimConnect managed SDK: their link
// to the simulator stand-in (stubs/Simulator) over loopback TCP. One request line, one JSON reply
// line: "serves fsuipc|simconnect", "offsets <hex> <hex>...", "lvar <name>", "simvar <name>".
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace SimulatorStandIn;

internal sealed class SimLink : IDisposable
{
    /// <summary>Environment variable with the simulator stand-in's TCP port.</summary>
    public const string PortVariable = "SIM_STANDIN_PORT";
    public const int DefaultPort = 49100;

    public static int Port =>
        int.TryParse(Environment.GetEnvironmentVariable(PortVariable), out var port) ? port : DefaultPort;

    private readonly TcpClient _tcp = new() { ReceiveTimeout = 5000 };
    private readonly StreamReader _in;
    private readonly StreamWriter _out;
    private readonly object _lock = new();

    /// <summary>Connects to the simulator stand-in; throws SocketException when none listens.</summary>
    public SimLink()
    {
        _tcp.Connect(IPAddress.Loopback, Port);
        var stream = _tcp.GetStream();
        _in = new StreamReader(stream);
        _out = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
    }

    /// <summary>Sends one request and returns the reply; throws IOException when the link is gone.</summary>
    public JsonElement Ask(string request)
    {
        lock (_lock)
        {
            _out.WriteLine(request);
            var line = _in.ReadLine() ?? throw new IOException("The simulator closed the link");
            return JsonDocument.Parse(line).RootElement.Clone();
        }
    }

    public void Dispose() => _tcp.Dispose();
}
