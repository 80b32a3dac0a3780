/*
 * Records crash information for a client start launched as an update attempt. `Initialize` sets
 * the attempt context and creates a safety store only when a context is given. `Register` hooks
 * the WPF dispatcher, AppDomain and unobserved-task exception events once per process. Each
 * captured crash appends a log line, then writes details that include the last 40 startup log
 * lines. Without a context, logging and capture do nothing, and errors while recording are
 * swallowed so the handlers never throw.
 */
using AldaRio.Shared;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace AldaRio.Client;

internal static class ClientStartupCrashMonitor
{
    private static readonly object Sync = new();
    private static ClientUpdateAttemptContext? _context;
    private static ClientUpdateSafetyStore? _store;
    private static bool _initialized;

    public static ClientUpdateAttemptContext? CurrentContext
    {
        get
        {
            lock (Sync)
                return _context;
        }
    }

    /// <summary>
    /// Can be called again to replace the context and store; passing null turns logging and capture
    /// off. Handlers read the context at crash time, so its order relative to `Register` does not
    /// matter.
    /// </summary>
    public static void Initialize(ClientUpdateAttemptContext? context)
    {
        lock (Sync)
        {
            _context = context;
            _store = context is null ? null : new ClientUpdateSafetyStore();
        }
    }

    /// <summary>
    /// `_initialized` stops the handlers from being subscribed twice; a later call, even with
    /// another `Application`, is ignored.
    /// </summary>
    public static void Register(Application app)
    {
        lock (Sync)
        {
            if (_initialized)
                return;

            app.DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            _initialized = true;
        }
    }

    /// <summary>
    /// Does nothing without a context; write failures are ignored so startup logging cannot break
    /// startup.
    /// </summary>
    public static void LogStage(string message)
    {
        var context = CurrentContext;
        if (context is null)
            return;

        try
        {
            _store?.AppendStartupLog(context.AttemptId, message);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Uses the first "--update-attempt" flag (any case) and the argument after it. Example:
    /// ["--update-attempt", "ctx.json"] returns true with "ctx.json". A flag that is last, or
    /// followed by a blank argument, returns false.
    /// </summary>
    public static bool TryResolveAttemptContext(string[] args, out string contextPath)
    {
        contextPath = string.Empty;
        for (var i = 0; i < args.Length; i++)
        {
            if (!string.Equals(args[i], "--update-attempt", StringComparison.OrdinalIgnoreCase))
                continue;

            if (i + 1 >= args.Length)
                return false;

            contextPath = args[i + 1];
            return !string.IsNullOrWhiteSpace(contextPath);
        }

        return false;
    }

    /// <summary>
    /// Dispatcher exceptions are recorded as terminating with exit code -1; `e.Handled` is left
    /// unchanged.
    /// </summary>
    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        CaptureCrash(
            stage: "dispatcher-unhandled-exception",
            exception: e.Exception,
            isTerminating: true,
            exitCode: -1);
    }

    /// <summary>
    /// An exit code is recorded only when the runtime reports termination; an exception object that
    /// is not an `Exception` is recorded as unknown.
    /// </summary>
    private static void OnCurrentDomainUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        CaptureCrash(
            stage: "appdomain-unhandled-exception",
            exception: e.ExceptionObject as Exception,
            isTerminating: e.IsTerminating,
            exitCode: e.IsTerminating ? -1 : null);
    }

    /// <summary>
    /// Recorded as non-terminating with no exit code; the exception is not marked observed here.
    /// </summary>
    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        CaptureCrash(
            stage: "task-unobserved-exception",
            exception: e.Exception,
            isTerminating: false,
            exitCode: null);
    }

    /// <summary>
    /// Needs both a context and a store. The log line is written before the details, so the tail
    /// read at the end already includes this crash's entry.
    /// </summary>
    private static void CaptureCrash(string stage, Exception? exception, bool isTerminating, int? exitCode)
    {
        var context = CurrentContext;
        var store = _store;
        if (context is null || store is null)
            return;

        try
        {
            store.AppendStartupLog(
                context.AttemptId,
                $"Crash captured at stage '{stage}': {exception?.GetType().FullName ?? "unknown"} {exception?.Message}");

            store.WriteCrashDetails(
                context.AttemptId,
                new ClientStartupCrashDetails(
                    DateTimeOffset.UtcNow,
                    stage,
                    exception?.Message ?? "Unhandled startup failure.",
                    exitCode,
                    AppContext.BaseDirectory,
                    Environment.ProcessPath ?? string.Empty,
                    ClientUpdateSafetyStore.CaptureMachineInfo(),
                    exception is null
                        ? null
                        : new ClientExceptionInfo(
                            exception.GetType().FullName ?? exception.GetType().Name,
                            exception.Message,
                            exception.ToString(),
                            exception.Source,
                            isTerminating),
                    store.ReadStartupLogTail(context.AttemptId, 40)));
        }
        catch
        {
        }
    }
}
