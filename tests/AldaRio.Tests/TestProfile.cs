using System.Runtime.CompilerServices;

namespace AldaRio.Tests;

// Every test runs on a throw-away profile: the client's settings, logs and update folders
// (ApplicationData / LocalApplicationData) land under a temporary HOME, never in the real one.
internal static class TestProfile
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "aldario-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs when the test assembly loads, before any test resolves a special folder, so every
    /// settings, log and update path already sees the temporary HOME and XDG directories.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        var configHome = Directory.CreateDirectory(Path.Combine(Root, ".config")).FullName;
        var dataHome = Directory.CreateDirectory(Path.Combine(Root, ".local", "share")).FullName;
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
    }
}
