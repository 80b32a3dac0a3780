using System.IO;

namespace AldaRio.Client;

internal static class ClientWindowsStartupService
{
    private const string ShortcutFileName = "AldaRio Client.lnk";

    /// <summary>
    /// Adds or removes the Startup folder shortcut. No path is needed to disable. Failures come
    /// back in error rather than as exceptions.
    /// </summary>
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
            var shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), ShortcutFileName);
            if (!enabled)
            {
                // File.Delete does not throw for an absent file, so disabling twice still
                // succeeds.
                File.Delete(shortcutPath);
                return true;
            }

            var fullTargetPath = Path.GetFullPath(targetPath!);
            // Late bound through dynamic, so a mistyped shortcut member fails only at run time and
            // lands in error.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!)!;
            var shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = fullTargetPath;
            shortcut.Arguments = "--minimized";
            shortcut.WorkingDirectory = Path.GetDirectoryName(fullTargetPath);
            shortcut.Save();
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
