/*
 * Picks one startup path before any window appears: run as restart helper, redirect to a preferred
 * installed client, forward an activation link to an already running instance, or open the main
 * window here. The checks run in that order, and each early exit switches to explicit shutdown and
 * ends the process. The crash monitor is registered first and initialized before the redirect
 * check, so every later stage can log through it. The runtime instance id is built once and shared
 * by activation forwarding and the main window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace AldaRio.Client.CS;

public partial class App : Application
{
    private static readonly string CurrentClientVersion = Assembly.GetExecutingAssembly().GetName().Version is {} version
        ? $"{version.Major}.{version.Minor}.{version.Build}"
        : "0.0.0";

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ClientStartupCrashMonitor.Register(this);
        // In restart-helper mode the process only runs the restart plan and exits with the plan's
        // result code, so none of the normal startup below runs.
        if (RestartHelper.TryResolvePlanPath(e.Args, out var restartPlanPath))
        {
            // Explicit shutdown mode keeps the application alive until Shutdown is called, even
            // though no window is ever opened on this path.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var restartExitCode = RestartHelper.Run(restartPlanPath);
            Shutdown(restartExitCode);
            return;
        }

        // Without an attempt-context argument the monitor is still initialized with null, so
        // LogStage calls below work on every path.
        if (ClientStartupCrashMonitor.TryResolveAttemptContext(e.Args, out var attemptContextPath))
        {
            var updateSafetyStore = new ClientUpdateSafetyStore();
            var attemptContext = updateSafetyStore.LoadAttemptContext(attemptContextPath);
            ClientStartupCrashMonitor.Initialize(attemptContext);
            ClientStartupCrashMonitor.LogStage($"Startup attempt context loaded from '{attemptContextPath}'.");
        }
        else
        {
            ClientStartupCrashMonitor.Initialize(null);
        }

        // The redirect is checked only after monitor initialization, so a launch that hands off to
        // another executable still went through crash-monitor setup.
        if (TryRedirectToPreferredInstalledClient(e.Args))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown();
            return;
        }

        ClientStartupCrashMonitor.LogStage("Registering URI protocol and activation broker.");
        ClientUriProtocolRegistrar.TryRegisterCurrentApplication();

        ClientActivationRequest? activationRequest = null;
        var localSettingsStore = new ClientLocalSettingsStore();
        var currentRuntimeInstanceId = ClientActivationBroker.BuildRuntimeInstanceId(localSettingsStore.InstanceKey);
        if (ClientActivationBroker.TryResolveFromArgs(e.Args, out var parsedActivationRequest))
        {
            activationRequest = parsedActivationRequest;
            // When another instance accepts the activation request, this process exits without
            // showing a window. Otherwise the request is kept and replayed into the new main
            // window.
            if (await ClientActivationBroker.TryForwardToRunningInstanceAsync(
                    activationRequest,
                    currentRuntimeInstanceId,
                    CancellationToken.None))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Shutdown();
                return;
            }
        }

        ClientStartupCrashMonitor.LogStage("Creating main window.");
        var mainWindow = new MainWindow(currentRuntimeInstanceId);
        MainWindow = mainWindow;
        mainWindow.Show();
        ClientStartupCrashMonitor.LogStage("Main window shown.");
        if (activationRequest is not null)
        {
            // The request is started without being awaited. Passing false lets the activation
            // apply even while connected.
            _ = mainWindow.HandleActivationRequestAsync(activationRequest, allowOnlyWhenDisconnected: false);
        }

        if (TryResolveResumeState(e.Args, out var resumeStatePath))
        {
            _ = mainWindow.ResumeFromStateFileAsync(resumeStatePath);
        }
    }

    /// <summary>
    /// Returns true only after starting the preferred executable with the same arguments, and the
    /// caller then shuts this process down. It returns false, and startup continues normally, when
    /// a helper flag is present, the own path is unknown or missing, or the store offers no
    /// existing target file.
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

        var updateSafetyStore = new ClientUpdateSafetyStore();
        var preferredLaunchTarget = updateSafetyStore.TryGetPreferredLaunchTarget(currentProcessPath, CurrentClientVersion);
        if (preferredLaunchTarget is null
            || string.IsNullOrWhiteSpace(preferredLaunchTarget.ExecutablePath)
            || !File.Exists(preferredLaunchTarget.ExecutablePath))
        {
            return false;
        }

        // The working directory is the target's folder, falling back to this application's base
        // directory when the folder cannot be derived.
        var startInfo = new ProcessStartInfo(preferredLaunchTarget.ExecutablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(preferredLaunchTarget.ExecutablePath) ?? AppContext.BaseDirectory
        };

        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        Process.Start(startInfo);
        return true;
    }

    /// <summary>
    /// The match is exact and case-insensitive: "--Restart-Helper" matches, but
    /// "--restart-helper=1" does not.
    /// </summary>
    private static bool ShouldSkipPreferredLaunchRedirect(IReadOnlyList<string> args)
    {
        for (var index = 0; index < args.Count; index += 1)
        {
            if (string.Equals(args[index], "--update-attempt", StringComparison.OrdinalIgnoreCase)
                || string.Equals(args[index], "--restart-helper", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Uses only the first "--resume-state". For example, ["--resume-state", "s.json"] yields
    /// "s.json", while a trailing flag with no value, or a blank value, yields false.
    /// </summary>
    private static bool TryResolveResumeState(string[] args, out string resumeStatePath)
    {
        resumeStatePath = string.Empty;
        for (var index = 0; index < args.Length; index += 1)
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
