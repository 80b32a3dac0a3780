using System.IO;
using Microsoft.Win32;

namespace AldaRio.Client;

internal static class ClientWindowsStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "AldaRio Client";

    public static bool Apply(bool enabled, string? targetPath, out string? error)
    {
        error = null;
        if (!OperatingSystem.IsWindows())
        {
            error = "Start with Windows is available only on Windows.";
            return false;
        }

        if (enabled && string.IsNullOrWhiteSpace(targetPath))
        {
            error = "The client executable path is unknown.";
            return false;
        }

        try
        {
            using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (enabled)
            {
                runKey.SetValue(RunValueName, $"\"{Path.GetFullPath(targetPath!)}\" --minimized");
            }
            else
            {
                runKey.DeleteValue(RunValueName, throwOnMissingValue: false);
            }

            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }
}
