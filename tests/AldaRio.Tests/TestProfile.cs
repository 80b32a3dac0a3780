using System.Runtime.CompilerServices;

namespace AldaRio.Tests;

// Every test runs on a throw-away profile: the client's settings, logs and update folders
// (ApplicationData / LocalApplicationData) land under a temporary HOME, never in the real one.
internal static class TestProfile
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "aldario-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
    }
}
