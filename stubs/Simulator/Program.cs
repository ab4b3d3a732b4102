// Stand-in for the simulator host programs the app connects to (MSFS with FSUIPC and SimConnect,
// X-Plane). It plays the frames of a scenario file at the times the file gives, holds the last one,
// and serves their values and nothing else: FSUIPC offsets and LVARs and SimConnect simvars to the
// FSUIPC and SimConnect stand-ins over loopback TCP (port SIM_STANDIN_PORT, default 49100), X-Plane
// datarefs as RREF replies over UDP on 127.0.0.1:49000. Each is served only when the scenario has
// values of its kind. The adapters find the simulator by process name: run it under the name
// "flightsimulator" (FSUIPC, SimConnect) or "xplane" (X-Plane).
//
// Scenario (JSON): { "frames": [ { "t": seconds after it starts serving (prints "ready"),
//   "offsets": { "0x0560": raw value as the offset's type holds it, "0x3D00": "a string" },
//   "lvars": { "NAME": number }, "simvars": { "PLANE_LATITUDE": number, "TITLE": "a string" },
//   "datarefs": { "sim/flightmodel/position/latitude": number } } ] }
// A frame changes the values it names; the others keep their last value.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SimulatorStandIn;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: flightsimulator|xplane <scenario.json>");
    return 2;
}

var frames = LoadScenario(args[0]);
bool Serves(string kind) => frames.Any(f => f.Values.Keys.Any(k => k.StartsWith(kind)));
bool fsuipc = Serves("offset:"), simConnect = Serves("simvar:"), xplane = Serves("dataref:");
var clock = new Stopwatch();
var subscriptions = new Dictionary<(IPEndPoint Client, int Index), Subscription>();

try
{
    if (fsuipc || simConnect)
    {
        var tcp = new TcpListener(IPAddress.Loopback, SimLink.Port);
        tcp.Start();
        _ = Task.Run(async () =>
        {
            while (true) _ = Session(await tcp.AcceptTcpClientAsync());
        });
    }
    if (xplane)
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 49000));
        _ = Task.Run(() => ReceiveSubscriptions(udp));
        _ = Task.Run(() => StreamDatarefs(udp));
    }
}
catch (SocketException ex)
{
    Console.Error.WriteLine($"cannot listen: {ex.Message}");
    return 1;
}

clock.Start();
Console.WriteLine($"ready: fsuipc={fsuipc} simconnect={simConnect} xplane={xplane}");
await Task.Delay(Timeout.Infinite);
return 0;

// The values of the last frame whose time has come.
Dictionary<string, JsonElement> CurrentValues()
{
    var now = clock.Elapsed.TotalSeconds;
    return frames.LastOrDefault(f => f.T <= now).Values ?? new();
}

async Task Session(TcpClient client)
{
    using var _ = client;
    try
    {
        var stream = client.GetStream();
        var reader = new StreamReader(stream);
        var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
        while (await reader.ReadLineAsync() is { } line)
            await writer.WriteLineAsync(Answer(line));
    }
    catch (IOException) { }
}

string Answer(string line)
{
    var parts = line.Split(' ', 2);
    var (verb, arg) = (parts[0], parts.Length > 1 ? parts[1] : "");
    var values = CurrentValues();
    string Value(string key) => values.TryGetValue(key, out var v) ? v.GetRawText() : "null";
    return verb switch
    {
        "serves" => (arg == "fsuipc" ? fsuipc : arg == "simconnect" && simConnect) ? "true" : "false",
        "offsets" => "[" + string.Join(",", arg.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(a => Value("offset:" + Convert.ToInt32(a, 16).ToString("X4")))) + "]",
        "lvar" => Value("lvar:" + arg),
        "simvar" => Value("simvar:" + arg),
        _ => "null"
    };
}

// RREF request: "RREF" + 1 byte, int32 frequency (per second, 0 stops), int32 index the replies
// carry, dataref name (null-padded).
async Task ReceiveSubscriptions(UdpClient udp)
{
    while (true)
    {
        UdpReceiveResult r;
        try { r = await udp.ReceiveAsync(); }
        catch (SocketException) { continue; }
        var p = r.Buffer;
        if (p.Length < 13 || Encoding.ASCII.GetString(p, 0, 4) != "RREF") continue;
        int frequency = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(5));
        int index = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(9));
        var dataref = Encoding.ASCII.GetString(p, 13, p.Length - 13).Split('\0')[0];
        lock (subscriptions)
        {
            if (frequency <= 0) subscriptions.Remove((r.RemoteEndPoint, index));
            else subscriptions[(r.RemoteEndPoint, index)] = new Subscription(dataref, frequency);
        }
    }
}

// Each subscriber gets one packet per due moment: "RREF" + 1 byte, then int32 index + float32
// value for each of its due subscriptions whose dataref the scenario serves.
async Task StreamDatarefs(UdpClient udp)
{
    while (true)
    {
        await Task.Delay(10);
        var now = clock.Elapsed.TotalSeconds;
        var values = CurrentValues();
        lock (subscriptions)
        {
            foreach (var client in subscriptions.Where(s => s.Value.Due <= now).GroupBy(s => s.Key.Client))
            {
                var packet = new List<byte>(Encoding.ASCII.GetBytes("RREF\0"));
                foreach (var (key, sub) in client)
                {
                    sub.Due = now + 1.0 / sub.Frequency;
                    if (!values.TryGetValue("dataref:" + sub.Dataref, out var v)) continue;
                    packet.AddRange(BitConverter.GetBytes(key.Index));
                    packet.AddRange(BitConverter.GetBytes((float)v.GetDouble()));
                }
                if (packet.Count > 5)
                {
                    try { udp.Send(packet.ToArray(), client.Key); }
                    catch (SocketException) { }
                }
            }
        }
    }
}

// Frames by time, each holding every value given so far, keyed "offset:<address>", "lvar:<name>",
// "simvar:<name>", "dataref:<name>".
static List<(double T, Dictionary<string, JsonElement> Values)> LoadScenario(string path)
{
    using var doc = JsonDocument.Parse(File.ReadAllText(path));
    var current = new Dictionary<string, JsonElement>();
    var frames = new List<(double, Dictionary<string, JsonElement>)>();
    foreach (var frame in doc.RootElement.GetProperty("frames").EnumerateArray()
                 .OrderBy(f => f.GetProperty("t").GetDouble()))
    {
        foreach (var section in frame.EnumerateObject().Where(s => s.Name != "t"))
        {
            var kind = section.Name switch
            {
                "offsets" => "offset:",
                "lvars" => "lvar:",
                "simvars" => "simvar:",
                "datarefs" => "dataref:",
                _ => throw new InvalidDataException($"unknown section '{section.Name}'")
            };
            foreach (var v in section.Value.EnumerateObject())
                current[kind + (kind == "offset:" ? Convert.ToInt32(v.Name, 16).ToString("X4") : v.Name)] = v.Value.Clone();
        }
        frames.Add((frame.GetProperty("t").GetDouble(), new(current)));
    }
    return frames;
}

internal sealed class Subscription(string dataref, int frequency)
{
    public string Dataref { get; } = dataref;
    public int Frequency { get; } = frequency;
    public double Due { get; set; }
}
