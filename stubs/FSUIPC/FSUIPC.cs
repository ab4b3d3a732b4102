// Stand-in for the FSUIPC client library (not served by NuGet): only what the adapters call.
// Its values come from the simulator stand-in (stubs/Simulator), which serves a scenario's raw
// offsets and LVARs; an offset the scenario does not give reads as zeroed memory.
using System.Collections;
using System.Text.Json;
using SimulatorStandIn;

namespace FSUIPC;

public class FSUIPCException : Exception
{
    public FSUIPCException(string message) : base(message) { }
    public FSUIPCException(string message, Exception inner) : base(message, inner) { }
}

internal interface IOffset
{
    int Address { get; }
    void Load(JsonElement raw);
}

/// <summary>An offset registers itself in its group; Process(group) refreshes the group's offsets.</summary>
public class Offset<T> : IOffset
{
    public Offset(int address) : this("", address, 0) { }
    public Offset(int address, int length) : this("", address, length) { }
    public Offset(string group, int address) : this(group, address, 0) { }
    public Offset(string group, int address, int length)
    {
        _address = address;
        _length = length;
        Load(default);
        FSUIPCConnection.Register(group, this);
    }

    private readonly int _address;
    private readonly int _length;
    public T Value { get; private set; } = default!;

    int IOffset.Address => _address;

    /// <summary>Decodes the served value as T; an undefined element (not served) is zeroed memory.</summary>
    void IOffset.Load(JsonElement raw) => Load(raw);

    private void Load(JsonElement raw)
    {
        bool served = raw.ValueKind is JsonValueKind.Number or JsonValueKind.String;
        long n = raw.ValueKind != JsonValueKind.Number ? 0
            : raw.TryGetInt64(out var l) ? l : (long)raw.GetDouble();
        object value = default(T) switch
        {
            long => n,
            int => (int)n,
            uint => (uint)n,
            short => (short)n,
            ushort => (ushort)n,
            byte => (byte)n,
            double => raw.ValueKind == JsonValueKind.Number ? raw.GetDouble() : 0.0,
            _ when typeof(T) == typeof(string) => Text(served ? raw.ToString() : ""),
            _ when typeof(T) == typeof(BitArray) => new BitArray(BitConverter.GetBytes(n).Take(_length).ToArray()),
            _ => throw new NotSupportedException($"Offset type {typeof(T)}")
        };
        Value = (T)value;
    }

    // A string offset holds at most its length in characters.
    private string Text(string s) => s.Length > _length ? s[.._length] : s;
}

/// <summary>Fuel from the simulator's tank offsets: level (fraction × 8388608) and capacity in US gallons.</summary>
public class PayloadServices
{
    private static readonly (int Level, int Capacity)[] Tanks =
        [(0x0B74, 0x0B78), (0x0B7C, 0x0B80), (0x0B84, 0x0B88), (0x0B94, 0x0B98), (0x0B9C, 0x0BA0)];
    private const int FuelWeightPerGallon = 0x0AF4; // lbs × 256

    public double FuelWeightLbs { get; private set; }
    public double FuelCapacityUSGallons { get; private set; }
    public double FuelLevelUSGallons { get; private set; }

    public void RefreshData()
    {
        var addresses = Tanks.SelectMany(t => new[] { t.Level, t.Capacity }).Append(FuelWeightPerGallon).ToArray();
        var raw = FSUIPCConnection.Read(addresses);
        double Number(int address) => raw[address].ValueKind == JsonValueKind.Number ? raw[address].GetDouble() : 0;
        FuelCapacityUSGallons = Tanks.Sum(t => Number(t.Capacity));
        FuelLevelUSGallons = Tanks.Sum(t => Number(t.Level) / 8388608.0 * Number(t.Capacity));
        FuelWeightLbs = FuelLevelUSGallons * Number(FuelWeightPerGallon) / 256.0;
    }
}

public static class FSUIPCConnection
{
    private static readonly object Sync = new();
    private static readonly Dictionary<string, List<IOffset>> Groups = new();
    private static SimLink? _link;

    public static bool IsOpen => _link != null;
    public static PayloadServices PayloadServices { get; } = new();

    internal static void Register(string group, IOffset offset)
    {
        lock (Sync)
        {
            if (!Groups.TryGetValue(group, out var list)) Groups[group] = list = new();
            list.Add(offset);
        }
    }

    /// <summary>Links to the simulator stand-in; an open link is replaced by a new one.</summary>
    public static void Open()
    {
        Close();
        SimLink link;
        try { link = new SimLink(); }
        catch (Exception ex) { throw new FSUIPCException("No simulator is running", ex); }
        try
        {
            if (!link.Ask("serves fsuipc").GetBoolean())
                throw new FSUIPCException("The simulator does not serve FSUIPC");
        }
        catch (Exception ex)
        {
            link.Dispose();
            throw ex as FSUIPCException ?? new FSUIPCException("No answer from the simulator", ex);
        }
        _link = link;
    }

    public static void Close()
    {
        var link = Interlocked.Exchange(ref _link, null);
        link?.Dispose();
    }

    /// <summary>Refreshes the offsets of the default group.</summary>
    public static void Process() => Process("");

    /// <summary>Refreshes only the offsets registered in this group.</summary>
    public static void Process(string group)
    {
        IOffset[] offsets;
        lock (Sync) offsets = Groups.TryGetValue(group, out var list) ? list.ToArray() : [];
        var raw = Read(offsets.Select(o => o.Address).Distinct().ToArray());
        foreach (var o in offsets) o.Load(raw[o.Address]);
    }

    public static double ReadLVar(string name)
    {
        var value = Ask("lvar " + name);
        if (value.ValueKind != JsonValueKind.Number)
            throw new FSUIPCException($"LVAR {name} not found");
        return value.GetDouble();
    }

    internal static Dictionary<int, JsonElement> Read(int[] addresses)
    {
        var values = Ask("offsets " + string.Join(' ', addresses.Select(a => a.ToString("X4"))));
        return addresses.Zip(values.EnumerateArray()).ToDictionary(p => p.First, p => p.Second);
    }

    /// <summary>A lost link closes the connection and throws FSUIPCException.</summary>
    private static JsonElement Ask(string request)
    {
        var link = _link ?? throw new FSUIPCException("FSUIPC is not open");
        try { return link.Ask(request); }
        catch (Exception ex)
        {
            Interlocked.CompareExchange(ref _link, null, link);
            link.Dispose();
            throw new FSUIPCException("Lost the link to the simulator", ex);
        }
    }
}
