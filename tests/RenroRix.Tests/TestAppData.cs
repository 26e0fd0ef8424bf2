using System.Runtime.CompilerServices;

namespace RenroRix.Tests;

// Points LocalApplicationData (and so AppDataPaths) at a temp folder before any test touches it, and TMPDIR (where
// named pipes are sockets, a folder .NET reads once) at a folder of this test process that the host stand-in shares.
internal static class TestAppData
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "renrorix-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(Root, "tmp")).FullName);
    }

    internal static string NewDir()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
