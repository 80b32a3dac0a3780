/*
 * Decides at process start which launch path the client takes: run a restart plan and exit, hand
 * off to a preferred installed build, forward an activation link to an already running instance,
 * or show the main window. The crash monitor is registered and initialized before the other steps,
 * so each later stage can be logged. Command-line switches are matched ignoring case. A redirected
 * process receives the same argument list unchanged.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace AldaRio.Client;

public partial class App : Application
{
    private static readonly string CurrentClientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version is { } version
        ? $"{version.Major}.{version.Minor}.{version.Build}"
        : "0.0.0";

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ClientStartupCrashMonitor.Register(this);

        if (RestartHelper.TryResolvePlanPath(e.Args, out var planPath))
        {
            // No window is shown on this path, so explicit shutdown mode keeps the app open until
            // Shutdown is called. The restart plan's return value becomes the process exit code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var restartExitCode = RestartHelper.Run(planPath);
            Shutdown(restartExitCode);
            return;
        }

        // Initialize runs on both branches, and receives null when the arguments name no attempt
        // context file.
        if (ClientStartupCrashMonitor.TryResolveAttemptContext(e.Args, out var attemptContextPath))
        {
            var updateSafetyStore = new ClientUpdateSafetyStore();
            ClientStartupCrashMonitor.Initialize(updateSafetyStore.LoadAttemptContext(attemptContextPath));
            ClientStartupCrashMonitor.LogStage($"Startup attempt context loaded from '{attemptContextPath}'.");
        }
        else
        {
            ClientStartupCrashMonitor.Initialize(null);
        }

        // When a preferred build was started, this process exits before it registers the protocol
        // or creates a window.
        if (TryRedirectToPreferredInstalledClient(e.Args))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown();
            return;
        }

        ClientStartupCrashMonitor.LogStage("Registering URI protocol and activation broker.");
        ClientUriProtocolRegistrar.TryRegisterCurrentApplication();
        ClientActivationRequest? activationRequest = null;
        var instanceKey = new ClientLocalSettingsStore().InstanceKey;
        // The runtime instance id comes from the persisted instance key and is passed to both the
        // forwarding attempt and the main window.
        var currentRuntimeInstanceId = ClientActivationBroker.BuildRuntimeInstanceId(instanceKey);
        if (ClientActivationBroker.TryResolveFromArgs(e.Args, out var resolvedActivationRequest))
        {
            activationRequest = resolvedActivationRequest;
            // If a running instance accepted the request, this process quits. Otherwise the
            // request is kept and handed to the new window after it is shown.
            if (await ClientActivationBroker.TryForwardToRunningInstanceAsync(activationRequest, currentRuntimeInstanceId, CancellationToken.None))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Shutdown();
                return;
            }
        }

        ClientStartupCrashMonitor.LogStage("Creating main window.");
        var window = new MainWindow(currentRuntimeInstanceId);
        MainWindow = window;
        window.Show();
        ClientStartupCrashMonitor.LogStage("Main window shown.");
        if (ShouldStartMinimized(e.Args))
        {
            window.StartMinimizedToTray();
        }

        if (activationRequest is not null)
        {
            // The returned task is discarded, so exceptions from it are not observed here. The
            // same holds for the resume call below.
            _ = window.HandleActivationRequestAsync(activationRequest, allowOnlyWhenDisconnected: false);
        }

        if (TryResolveResumeState(e.Args, out var resumeStatePath))
        {
            _ = window.ResumeFromStateFileAsync(resumeStatePath);
        }
    }

    /// <summary>
    /// Returns true only when another executable was actually started. Each guard returns false so
    /// that startup continues in this process: a skip switch is present, the process path is
    /// unresolvable or missing, or initialBootstrapper mode is set and this process is not the
    /// recorded initial executable.
    /// </summary>
    private static bool TryRedirectToPreferredInstalledClient(IReadOnlyList<string> args)
    {
        if (ShouldSkipPreferredLaunchRedirect(args))
        {
            return false;
        }

        var currentProcessPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentProcessPath))
        {
            return false;
        }

        currentProcessPath = Path.GetFullPath(currentProcessPath);
        if (!File.Exists(currentProcessPath))
        {
            return false;
        }

        var settings = new ClientLocalSettingsStore().Load();
        if (string.Equals(ClientUpdateLaunchMode.Normalize(settings.UpdateLaunchMode), "initialBootstrapper", StringComparison.OrdinalIgnoreCase) &&
            !IsSamePath(settings.InitialExecutablePath, currentProcessPath))
        {
            return false;
        }

        var updateSafetyStore = new ClientUpdateSafetyStore();
        // The store chooses the target from the current path and version. A null target, a blank
        // path or a missing file means there is nothing to redirect to.
        var preferredTarget = updateSafetyStore.TryGetPreferredLaunchTarget(currentProcessPath, CurrentClientVersion);
        if (preferredTarget is null ||
            string.IsNullOrWhiteSpace(preferredTarget.ExecutablePath) ||
            !File.Exists(preferredTarget.ExecutablePath))
        {
            return false;
        }

        var startInfo = new ProcessStartInfo(preferredTarget.ExecutablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(preferredTarget.ExecutablePath) ?? AppContext.BaseDirectory
        };

        foreach (var argument in args)
        {
            // ArgumentList passes each argument separately, so values containing spaces need no
            // manual quoting.
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            Process.Start(startInfo);
            return true;
        }
        catch (Exception error)
        {
            // A failed start is recorded against the target before startup falls back to the
            // current process.
            updateSafetyStore.RecordPreferredLaunchFailure(preferredTarget, currentProcessPath, CurrentClientVersion, error);
            return false;
        }
    }

    /// <summary>
    /// Both paths are resolved to full paths, stripped of trailing separators and compared ignoring
    /// case, so "C:\App\" matches "c:\app". A null or blank side is never equal, not even to
    /// another blank. If resolution throws on malformed input, the raw trimmed strings are compared
    /// instead.
    /// </summary>
    private static bool IsSamePath(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        try
        {
            var normalizedLeft = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var normalizedRight = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Launches carrying the update-attempt or restart-helper switch stay in this exact executable
    /// and are never redirected.
    /// </summary>
    private static bool ShouldSkipPreferredLaunchRedirect(IReadOnlyList<string> args)
    {
        for (var index = 0; index < args.Count; index++)
        {
            if (string.Equals(args[index], "--update-attempt", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(args[index], "--restart-helper", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool ShouldStartMinimized(IReadOnlyList<string> args)
    {
        return args.Any(argument => string.Equals(argument, "--minimized", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only the first --resume-state switch counts. If it is the last argument or its value is
    /// blank, the method returns false without searching further. For example, ["--resume-state",
    /// "s.json"] yields "s.json".
    /// </summary>
    private static bool TryResolveResumeState(string[] args, out string resumeStatePath)
    {
        resumeStatePath = string.Empty;
        for (var index = 0; index < args.Length; index++)
        {
            if (!string.Equals(args[index], "--resume-state", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (index + 1 >= args.Length)
            {
                return false;
            }

            resumeStatePath = args[index + 1];
            return !string.IsNullOrWhiteSpace(resumeStatePath);
        }

        return false;
    }
}
