using System.IO;
using AldaRio.Shared;
using Microsoft.Win32;

namespace AldaRio.Client;

internal static class ClientUriProtocolRegistrar
{
    /// <summary>
    /// Writes the scheme under HKCU\Software\Classes, so only the current user is affected. Returns
    /// false off Windows, when the process path is unknown or missing, or on any registry error.
    /// </summary>
    public static bool TryRegisterCurrentApplication()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            return false;
        }

        try
        {
            executablePath = Path.GetFullPath(executablePath);
            using var schemeKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{AccessKeyDeepLink.Scheme}");
            schemeKey.SetValue(string.Empty, "URL:AldaRio Client");
            // An empty "URL Protocol" value marks the key as a URL scheme handler.
            schemeKey.SetValue("URL Protocol", string.Empty);
            using (var iconKey = schemeKey.CreateSubKey("DefaultIcon"))
            {
                iconKey.SetValue(string.Empty, $"\"{executablePath}\",0");
            }

            using (var commandKey = schemeKey.CreateSubKey(@"shell\open\command"))
            {
                // %1 is quoted so a link reaches the client as one argument.
                commandKey.SetValue(string.Empty, $"\"{executablePath}\" \"%1\"");
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
