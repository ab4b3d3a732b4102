using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace aldeZa.Tests;

/// <summary>
/// Runs before any test. Points LocalApplicationData (XDG_DATA_HOME on Linux) at a temporary
/// folder, so FlightStateStore never touches the real home. WPF is not on Linux: when reflection
/// over BookingInfo (its StatusBadgeBrush, left out of JSON) asks for PresentationCore, it gets an
/// empty in-memory assembly holding just the Brush type name.
/// </summary>
internal static class TestSetup
{
    public static readonly string DataHome =
        Path.Combine(Path.GetTempPath(), "aldeZa-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

        Assembly? presentationCore = null;
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            if (name.Name != "PresentationCore") return null;
            if (presentationCore is null)
            {
                var builder = new PersistedAssemblyBuilder(new AssemblyName("PresentationCore"), typeof(object).Assembly);
                builder.DefineDynamicModule("PresentationCore")
                    .DefineType("System.Windows.Media.Brush", TypeAttributes.Public | TypeAttributes.Abstract)
                    .CreateType();
                using var image = new MemoryStream();
                builder.Save(image);
                image.Position = 0;
                presentationCore = context.LoadFromStream(image);
            }
            return presentationCore;
        };
    }
}
