/*
 * Sets up the system tray icon and its Open/Exit menu, loads the branded icon from an embedded
 * application resource for both the window and the tray, and hides or restores the window between
 * the taskbar and the tray. It also rebuilds this node's local routes from a server snapshot when
 * the list is empty, reusing proxy settings from saved route profiles. A small command parser
 * turns lines such as `publish --route web --port 8080` into a `LocalRouteEntry` by way of the
 * same validation used for form input. Two list helpers add trimmed values that are not already
 * present, ignoring case.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using WpfTextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using ListBox = System.Windows.Controls.ListBox;
using ScrollChangedEventArgs = System.Windows.Controls.ScrollChangedEventArgs;
using TextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using AldaRio.Shared;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Text;
using System.Windows.Forms;
using DrawingIcon = System.Drawing.Icon;
using SystemMessageBoxButton = System.Windows.MessageBoxButton;
using SystemMessageBoxImage = System.Windows.MessageBoxImage;
using SystemMessageBoxResult = System.Windows.MessageBoxResult;
using UiMessageBox = System.Windows.MessageBox;
using Timer = System.Windows.Threading.DispatcherTimer;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using System.Drawing;

namespace AldaRio.Client;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private void InitializeTrayIcon()
    {
        // Menu and double-click handlers marshal through the window's Dispatcher so that Show,
        // Activate and Close run on the WPF thread.
        _trayMenu.Items.Add(T("Open AldaRio"), null, (_, _) => Dispatcher.Invoke(RestoreFromTray));
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add(T("Exit"), null, (_, _) => Dispatcher.Invoke(() =>
        {
            // The flag is raised before Close() so that it is already true while the closing
            // events run.
            _allowRealClose = true;
            Close();
        }));

        _trayIcon.Text = T("AldaRio Client");
        // The loaded icon is kept in a field; if loading failed, the stock application icon is
        // used so the tray entry still has an image.
        _brandTrayIcon = TryLoadBrandIcon();
        _trayIcon.Icon = _brandTrayIcon ?? SystemIcons.Application;
        _trayIcon.ContextMenuStrip = _trayMenu;
        _trayIcon.Visible = true;
        _trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(RestoreFromTray);
    }

    private void ApplyWindowIcon()
    {
        try
        {
            using var iconStream = OpenBrandIconStream();
            if (iconStream is null)
            {
                return;
            }

            // OnLoad decodes the whole stream now, so disposing the stream at the end of the using
            // block is fine; Freeze makes the frame immutable.
            var frame = BitmapFrame.Create(iconStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            frame.Freeze();
            Icon = frame;
        }
        catch
        {
        }
    }

    private static Stream? OpenBrandIconStream()
    {
        try
        {
            // Returns null both when the resource is absent and when the pack URI lookup throws,
            // so callers only need a null check.
            return Application.GetResourceStream(new Uri("pack://application:,,,/Assets/aldario-app.ico", UriKind.Absolute))?.Stream;
        }
        catch
        {
            return null;
        }
    }

    private static DrawingIcon? TryLoadBrandIcon()
    {
        try
        {
            using var iconStream = OpenBrandIconStream();
            if (iconStream is null)
            {
                return null;
            }

            // The clone is returned so the icon stays usable after the original and its stream are
            // disposed by the using declarations.
            using var icon = new DrawingIcon(iconStream);
            return (System.Drawing.Icon)icon.Clone();
        }
        catch
        {
            return null;
        }
    }

    private void MinimizeToTray()
    {
        Hide();
        ShowInTaskbar = false;
        // The balloon hint (1800 ms timeout) is shown only the first time the window is hidden,
        // because `_trayHintShown` is set afterwards.
        if (!_trayHintShown)
        {
            _trayIcon.ShowBalloonTip(1800, T("AldaRio"), T("Client is still running in the system tray."), ToolTipIcon.Info);
            _trayHintShown = true;
        }
    }

    public void StartMinimizedToTray()
    {
        // Minimized is set first so that RestoreFromTray later finds the Minimized state and
        // switches the window back to Normal.
        WindowState = WindowState.Minimized;
        MinimizeToTray();
    }

    private void RestoreFromTray()
    {
        Show();
        ShowInTaskbar = true;
        // Only a minimized window is reset, so a maximized window keeps its size when it is
        // restored.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        Focus();
    }

    private int RestoreRoutesFromSnapshotIfNeeded(AldaRio.Shared.SnapshotResponseMessage snapshot)
    {
        // Returns 0 without changes while a restore is in progress, when any local route already
        // exists, or when no node id is set.
        if (_isRestoringRoutesFromSnapshot || Routes.Count > 0 || string.IsNullOrWhiteSpace(NodeId))
        {
            return 0;
        }

        // Matches the snapshot's node id against the trimmed NodeId without regard to case, and
        // sorts by route key so the restored order is stable.
        var snapshotRoutes = snapshot.Routes
            .Where(route => string.Equals(route.NodeId, NodeId.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(route => route.RouteKey, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (snapshotRoutes.Count == 0)
        {
            return 0;
        }

        // This method sets the flag and does not clear it, so later calls return 0 for as long as
        // it stays true.
        _isRestoringRoutesFromSnapshot = true;
        foreach (var snapshotRoute in snapshotRoutes)
        {
            // Proxy mode and settings cannot be taken from the snapshot; they come from a matching
            // saved profile, or defaults when none matches.
            var knownState = FindKnownLocalRouteState(snapshotRoute);
            Routes.Add(new LocalRouteEntry
            {
                Kind = snapshotRoute.Kind,
                Transport = snapshotRoute.Transport,
                DisplayName = snapshotRoute.DisplayName,
                RouteKey = snapshotRoute.RouteKey,
                LocalHost = snapshotRoute.LocalHost,
                LocalPort = snapshotRoute.LocalPort,
                RemoteRouteKey = snapshotRoute.RemoteRouteKey ?? string.Empty,
                Notes = snapshotRoute.Notes ?? string.Empty,
                IsEnabled = true,
                TargetProxyMode = knownState?.TargetProxyMode ?? default,
                TargetProxyProfileName = knownState?.TargetProxyProfileName ?? string.Empty,
                ResolvedTargetProxySettings = knownState?.TargetProxySettings
            });
        }

        AppendUiLog(TF("Restored {0} local route(s) from server snapshot.", snapshotRoutes.Count));
        return snapshotRoutes.Count;
    }

    private LocalRouteEntryState? FindKnownLocalRouteState(AldaRio.Shared.RouteRegistration snapshotRoute)
    {
        // Walks every route of every profile and returns the first one whose kind, transport,
        // route key, host and port all equal the snapshot's; keys and host compare without regard
        // to case.
        foreach (var route in _routeProfiles.Values.SelectMany(static routes => routes))
        {
            if (route.Kind != snapshotRoute.Kind ||
                route.Transport != snapshotRoute.Transport ||
                !string.Equals(route.RouteKey, snapshotRoute.RouteKey, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(route.LocalHost, snapshotRoute.LocalHost, StringComparison.OrdinalIgnoreCase) ||
                route.LocalPort != snapshotRoute.LocalPort)
            {
                continue;
            }

            return route;
        }

        return null;
    }

    private static bool TryBuildRouteEntry(
        string routeKind,
        string routeTransport,
        string displayName,
        string routeKey,
        string localHost,
        string localPort,
        string remoteRouteKey,
        string notes,
        out LocalRouteEntry? route,
        out string error)
    {
        route = null;
        error = string.Empty;
        // The port must parse as an integer from 1 to 65535; "0", "70000" or "abc" all fail here
        // before any other check.
        if (!int.TryParse(localPort, out var port) || port is < 1 or > 65535)
        {
            error = ClientLocalization.Translate("Local port must be between 1 and 65535.");
            return false;
        }

        // Unrecognised kind or transport text falls back to Publish and Tcp rather than failing;
        // parsing ignores case.
        var parsedKind = Enum.TryParse<RouteKind>(routeKind, true, out var kind) ? kind : RouteKind.Publish;
        var parsedTransport = Enum.TryParse<TransportKind>(routeTransport, true, out var transport) ? transport : TransportKind.Tcp;
        // Publish routes need their own route key, and Listen routes need the remote key they
        // connect to.
        if (parsedKind == RouteKind.Publish && string.IsNullOrWhiteSpace(routeKey))
        {
            error = ClientLocalization.Translate("Route key is required for published services.");
            return false;
        }

        if (parsedKind == RouteKind.Listen && string.IsNullOrWhiteSpace(remoteRouteKey))
        {
            error = ClientLocalization.Translate("Remote route key is required for listener routes.");
            return false;
        }

        route = new LocalRouteEntry
        {
            Kind = parsedKind,
            Transport = parsedTransport,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? $"{parsedKind}-{port}" : displayName.Trim(),
            RouteKey = routeKey.Trim(),
            LocalHost = string.IsNullOrWhiteSpace(localHost) ? "127.0.0.1" : localHost.Trim(),
            LocalPort = port,
            RemoteRouteKey = remoteRouteKey.Trim(),
            Notes = notes.Trim()
        };
        return true;
    }

    private static LocalRouteEntry ParseRouteCommand(string commandLine)
    {
        var tokens = TokenizeRouteCommand(commandLine);
        if (tokens.Count == 0)
        {
            throw new InvalidOperationException(ClientLocalization.Translate("Command is empty."));
        }

        // Only the first token selects the kind, ignoring case; every later token must be a
        // `--option value` pair.
        var command = tokens[0].ToLowerInvariant();
        if (command is not ("publish" or "listen"))
        {
            throw new InvalidOperationException(ClientLocalization.Translate("Command must start with publish or listen."));
        }

        var optionMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 1; index < tokens.Count; index++)
        {
            var token = tokens[index];
            if (!token.StartsWith("--", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(ClientLocalization.Format("Unexpected token '{0}'. Use --name/--route/--host/--port/--remote/--notes.", token));
            }

            if (index + 1 >= tokens.Count)
            {
                throw new InvalidOperationException(ClientLocalization.Format("Missing value for option '{0}'.", token));
            }

            // Option names ignore case, a repeated option keeps its last value, and names that are
            // not read below are accepted and ignored.
            optionMap[token] = tokens[++index];
        }

        optionMap.TryGetValue("--name", out var name);
        optionMap.TryGetValue("--transport", out var transportValue);
        optionMap.TryGetValue("--route", out var route);
        optionMap.TryGetValue("--host", out var host);
        optionMap.TryGetValue("--port", out var port);
        optionMap.TryGetValue("--remote", out var remote);
        optionMap.TryGetValue("--notes", out var notes);

        if (!TryBuildRouteEntry(
                command == "publish" ? "Publish" : "Listen",
                transportValue ?? "Tcp",
                name ?? string.Empty,
                route ?? string.Empty,
                host ?? "127.0.0.1",
                port ?? string.Empty,
                remote ?? string.Empty,
                notes ?? string.Empty,
                out var entry,
                out var error) || entry is null)
        {
            throw new InvalidOperationException(error);
        }

        return entry;
    }

    /// <summary>
    /// Splits on whitespace outside double quotes; the quotes themselves are dropped, so `--name
    /// "My app"` gives the tokens "--name" and "My app".
    /// </summary>
    private static List<string> TokenizeRouteCommand(string input)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;

        for (var index = 0; index < input.Length; index++)
        {
            var ch = input[index];
            if (ch == '"')
            {
                inQuotes = !inQuotes;
                continue;
            }

            if (char.IsWhiteSpace(ch) && !inQuotes)
            {
                // An empty quoted value such as `""` adds no token, so `--notes ""` at the end of
                // a line fails with a missing-value error.
                if (current.Length > 0)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                }

                continue;
            }

            // Inside quotes a backslash followed by a quote yields a literal quote; any other
            // backslash is kept as is.
            if (ch == '\\' && inQuotes && index + 1 < input.Length && input[index + 1] == '"')
            {
                current.Append('"');
                index++;
                continue;
            }

            current.Append(ch);
        }

        if (inQuotes)
        {
            throw new InvalidOperationException(ClientLocalization.Translate("Unclosed quote in command."));
        }

        if (current.Length > 0)
        {
            tokens.Add(current.ToString());
        }

        return tokens;
    }

    private static readonly Regex VersionRegex = new(@"\d+\.\d+\.\d+\.\d+|\d+\.\d+\.\d+", RegexOptions.Compiled);

    /// <summary>
    /// Null or blank values are skipped; values are trimmed and stored in lowercase, so " Foo " and
    /// "foo" produce one entry "foo".
    /// </summary>
    internal static void AddDistinctLowercase(List<string> target, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var normalized = value.Trim().ToLowerInvariant();
        if (target.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        target.Add(normalized);
    }

    internal static void AddDistinctTrimmed(List<string> target, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var trimmed = value.Trim();
        // Unlike AddDistinctLowercase, the first spelling is kept as given, and a later value that
        // differs only in case is dropped.
        if (target.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        target.Add(trimmed);
    }
}
