// Stand-in for the FSUIPC client library (not served by NuGet): only what the adapters call.
// Placeholder until the simulator stand-in serves it: no simulator, so Open() always fails.
namespace FSUIPC;

public class FSUIPCException : Exception
{
    public FSUIPCException(string message) : base(message) { }
}

public class Offset<T>
{
    public Offset(int address) : this("", address, 0) { }
    public Offset(int address, int length) : this("", address, length) { }
    public Offset(string group, int address) : this(group, address, 0) { }
    public Offset(string group, int address, int length)
    {
        Group = group;
        Address = address;
        Length = length;
    }

    public string Group { get; }
    public int Address { get; }
    public int Length { get; }
    public T Value { get; set; } = default!;
}

public class PayloadServices
{
    public double FuelWeightLbs { get; private set; }
    public double FuelCapacityUSGallons { get; private set; }
    public double FuelLevelUSGallons { get; private set; }
    public void RefreshData() => throw new FSUIPCException("FSUIPC is not open");
}

public static class FSUIPCConnection
{
    public static bool IsOpen { get; private set; }
    public static PayloadServices PayloadServices { get; } = new();
    public static void Open() => throw new FSUIPCException("No FSUIPC simulator is running");
    public static void Close() => IsOpen = false;
    public static void Process() => throw new FSUIPCException("FSUIPC is not open");
    public static void Process(string group) => throw new FSUIPCException("FSUIPC is not open");
    public static double ReadLVar(string name) => throw new FSUIPCException("FSUIPC is not open");
}
