/*
 * Keeps the on-disk records that make client self-updates recoverable: per-attempt context,
 * startup log and crash files named by attempt id, plus one shared history file holding update
 * entries and auto-update suppressions. In this class every access to the history file runs under
 * _sync. Each change reloads the whole state, edits it, trims it and writes it back, so no copy is
 * held between calls. Loading can also find an older history copy under the roaming
 * application-data folder, merge it in and save the result. Queries over the history choose the
 * installed version, the rollback target and the preferred executable to launch.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using AldaRio.Shared;

namespace AldaRio.Client;

/// <summary>
/// The lock is per instance, so separate instances or separate processes are not serialized against
/// each other on the history file.
/// </summary>
internal sealed class ClientUpdateSafetyStore
{
    /// <summary>
    /// A preferred launch target is skipped once at least this many failed or rolled-back
    /// launch-failure entries match it; see IsPreferredLaunchBlockedLocked.
    /// </summary>
    private const int PreferredLaunchFailureThreshold = 3;
    /// <summary>
    /// Used only to recognize an older history copy kept in a folder named after this instance.
    /// </summary>
    private readonly string _instanceKey;
    private readonly string _stateRoot;
    private readonly string _logsRoot;
    private readonly string _historyPath;
    private readonly object _sync = new();

    /// <summary>
    /// The instance key and both roots are read once from the settings store, and the folders are
    /// created here so later writes can assume their directories exist.
    /// </summary>
    public ClientUpdateSafetyStore()
    {
        var settingsStore = new ClientLocalSettingsStore();
        _instanceKey = settingsStore.InstanceKey;
        _stateRoot = settingsStore.StateRoot;
        _logsRoot = settingsStore.LogsRoot;
        _historyPath = Path.Combine(_stateRoot, "client-update-history.json");

        Directory.CreateDirectory(_stateRoot);
        Directory.CreateDirectory(_logsRoot);
    }

    public string StateRoot => _stateRoot;

    public string HistoryPath => _historyPath;

    /// <summary>
    /// The attempt id goes into each file name as given, so an attempt's context, log and crash
    /// files share it and DeleteAttemptArtifacts can find them together.
    /// </summary>
    public string GetAttemptContextPath(string attemptId) =>
        Path.Combine(_stateRoot, $"client-update-attempt-{attemptId}.json");

    public string GetStartupLogPath(string attemptId) =>
        Path.Combine(_logsRoot, $"client-startup-{attemptId}.log");

    public string GetCrashPath(string attemptId) =>
        Path.Combine(_stateRoot, $"client-crash-{attemptId}.json");

    /// <summary>
    /// Overwrites any earlier context saved for the same attempt id.
    /// </summary>
    public void SaveAttemptContext(ClientUpdateAttemptContext context)
    {
        File.WriteAllText(
            GetAttemptContextPath(context.AttemptId),
            JsonSerializer.Serialize(context, ProxyJsonContext.Options),
            Encoding.UTF8);
    }

    /// <summary>
    /// Takes a full path rather than an attempt id; a missing file and a read or parse failure both
    /// yield null, so callers cannot tell them apart.
    /// </summary>
    public ClientUpdateAttemptContext? LoadAttemptContext(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ClientUpdateAttemptContext>(File.ReadAllText(path, Encoding.UTF8), ProxyJsonContext.Options);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the log if needed and prefixes each line with a bracketed round-trip ("O") UTC
    /// timestamp.
    /// </summary>
    public void AppendStartupLog(string attemptId, string message)
    {
        File.AppendAllText(
            GetStartupLogPath(attemptId),
            $"[{DateTimeOffset.UtcNow:O}] {message}{Environment.NewLine}",
            Encoding.UTF8);
    }

    /// <summary>
    /// maxLines below 1 is raised to 1, so a call with 0 still returns the last line; the whole
    /// file is read before the tail is taken, and a missing or unreadable file gives an empty list.
    /// </summary>
    public IReadOnlyList<string> ReadStartupLogTail(string attemptId, int maxLines = 40)
    {
        var path = GetStartupLogPath(attemptId);
        if (!File.Exists(path))
        {
            return [];
        }

        try
        {
            return File.ReadAllLines(path, Encoding.UTF8)
                .TakeLast(Math.Max(1, maxLines))
                .ToArray();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Overwrites any crash details saved earlier for this attempt.
    /// </summary>
    public void WriteCrashDetails(string attemptId, ClientStartupCrashDetails details)
    {
        File.WriteAllText(
            GetCrashPath(attemptId),
            JsonSerializer.Serialize(details, ProxyJsonContext.Options),
            Encoding.UTF8);
    }

    /// <summary>
    /// Same rule as LoadAttemptContext: missing or unparseable files both give null.
    /// </summary>
    public ClientStartupCrashDetails? TryLoadCrashDetails(string attemptId)
    {
        var path = GetCrashPath(attemptId);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ClientStartupCrashDetails>(File.ReadAllText(path, Encoding.UTF8), ProxyJsonContext.Options);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Newest attempt first by StartedAtUtc; the list is a fresh copy, so callers can use it after
    /// the lock is released.
    /// </summary>
    public IReadOnlyList<ClientUpdateHistoryEntry> LoadHistoryEntries()
    {
        lock (_sync)
        {
            return LoadHistoryStateLocked().Entries
                .OrderByDescending(entry => entry.StartedAtUtc)
                .ToList();
        }
    }

    /// <summary>
    /// Nothing is recorded when both identifiers are blank. Otherwise any suppression that
    /// MatchesVersion pairs with the arguments is replaced by one stamped now, and only the 20
    /// newest are kept, so suppressing a 21st distinct version drops the oldest.
    /// </summary>
    public void SuppressAutoUpdateVersion(string? versionId, string? version, string reason)
    {
        if (string.IsNullOrWhiteSpace(versionId) && string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        lock (_sync)
        {
            // forUpdate makes read failures other than bad JSON throw, so the save below cannot
            // replace an unreadable file with an empty state.
            var state = LoadHistoryStateLocked(forUpdate: true);
            var suppressions = state.AutoUpdateSuppressions
                .Where(item => !MatchesVersion(item.VersionId, item.Version, versionId, version))
                .ToList();
            suppressions.Add(new ClientAutoUpdateSuppression(
                NormalizeOptional(versionId),
                NormalizeOptional(version),
                DateTimeOffset.UtcNow,
                NormalizeOptional(reason)));
            suppressions = suppressions
                .OrderByDescending(item => item.SuppressedAtUtc)
                .Take(20)
                .ToList();
            SaveHistoryStateLocked(new ClientUpdateHistoryState(state.Entries, suppressions));
        }
    }

    /// <summary>
    /// With both arguments blank nothing matches; ids decide when both sides have one, otherwise
    /// version strings.
    /// </summary>
    public bool IsAutoUpdateSuppressed(string? versionId, string? version)
    {
        lock (_sync)
        {
            return LoadHistoryStateLocked().AutoUpdateSuppressions.Any(item =>
                MatchesVersion(item.VersionId, item.Version, versionId, version));
        }
    }

    /// <summary>
    /// Walks the history newest first and returns the first succeeded or manualRollback entry whose
    /// target is the running executable, matched by normalized full path or by a non-blank target
    /// version equal to currentVersion. The returned id and version are trimmed, with blanks turned
    /// into null.
    /// </summary>
    public ClientInstalledVersionInfo? TryGetCurrentInstalledVersion(string currentExecutablePath, string? currentVersion)
    {
        var normalizedCurrentPath = NormalizePath(currentExecutablePath);

        foreach (var entry in LoadHistoryEntries())
        {
            if (!string.Equals(entry.Outcome, "succeeded", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(entry.Outcome, "manualRollback", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.Equals(NormalizePath(entry.TargetExecutablePath), normalizedCurrentPath, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(entry.TargetVersion)
                    && string.Equals(entry.TargetVersion, currentVersion, StringComparison.OrdinalIgnoreCase)))
            {
                return new ClientInstalledVersionInfo(
                    NormalizeOptional(entry.TargetVersionId),
                    NormalizeOptional(entry.TargetVersion),
                    entry.TargetExecutablePath);
            }
        }

        return null;
    }

    /// <summary>
    /// Replaces the entry with the same attempt id, compared ignoring case, or adds it, then keeps
    /// the 40 newest by StartedAtUtc; an entry older than all 40 kept ones is dropped by the same
    /// call that adds it.
    /// </summary>
    public void UpsertHistoryEntry(ClientUpdateHistoryEntry entry)
    {
        lock (_sync)
        {
            var state = LoadHistoryStateLocked(forUpdate: true);
            var index = state.Entries.FindIndex(candidate => string.Equals(candidate.AttemptId, entry.AttemptId, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                state.Entries[index] = entry;
            }
            else
            {
                state.Entries.Add(entry);
            }

            var ordered = state.Entries
                .OrderByDescending(candidate => candidate.StartedAtUtc)
                .Take(40)
                .ToList();

            SaveHistoryStateLocked(new ClientUpdateHistoryState(ordered, state.AutoUpdateSuppressions));
        }
    }

    /// <summary>
    /// Only succeeded entries count here, not manualRollback. The newest one that installed the
    /// running executable, by path or non-blank version, and whose source executable still exists
    /// becomes the rollback target; its folder falls back to the app base directory when the path
    /// yields none.
    /// </summary>
    public ClientUpdateRollbackCandidate? TryGetRollbackCandidate(string currentExecutablePath, string? currentVersion)
    {
        var normalizedCurrentPath = NormalizePath(currentExecutablePath);

        foreach (var entry in LoadHistoryEntries())
        {
            if (!string.Equals(entry.Outcome, "succeeded", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Skip when neither the normalized target path nor a non-blank target version matches
            // the running client.
            if (!string.Equals(NormalizePath(entry.TargetExecutablePath), normalizedCurrentPath, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(entry.TargetVersion)
                    || !string.Equals(entry.TargetVersion, currentVersion, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // A source that no longer exists cannot be launched, so the search moves on to an
            // older succeeded entry.
            if (string.IsNullOrWhiteSpace(entry.SourceExecutablePath) || !File.Exists(entry.SourceExecutablePath))
            {
                continue;
            }

            return new ClientUpdateRollbackCandidate(
                entry.AttemptId,
                entry.SourceVersionId,
                entry.SourceVersion,
                entry.SourceExecutablePath,
                Path.GetDirectoryName(entry.SourceExecutablePath) ?? AppContext.BaseDirectory);
        }

        return null;
    }

    /// <summary>
    /// Replays the history oldest to newest by completion time, or start time when unfinished,
    /// letting each usable entry overwrite ownerTarget so the last one wins. Succeeded and
    /// manualRollback entries point at their target unless it is blocked; failed and rolledBack
    /// entries point back at their source; pending and any other outcome change nothing.
    /// </summary>
    public ClientPreferredLaunchTarget? TryGetPreferredLaunchTarget(string currentExecutablePath, string? currentVersion)
    {
        var normalizedCurrentPath = NormalizePath(currentExecutablePath);
        ClientPreferredLaunchTarget? ownerTarget = null;
        lock (_sync)
        {
            var state = LoadHistoryStateLocked();
            foreach (var entry in state.Entries
                         .OrderBy(candidate => candidate.CompletedAtUtc ?? candidate.StartedAtUtc)
                         .ThenBy(candidate => candidate.StartedAtUtc))
            {
                if (string.Equals(entry.Outcome, "pending", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string? candidatePath = null;
                string? candidateVersionId = null;
                string? candidateVersion = null;
                if (string.Equals(entry.Outcome, "succeeded", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entry.Outcome, "manualRollback", StringComparison.OrdinalIgnoreCase))
                {
                    candidatePath = entry.TargetExecutablePath;
                    candidateVersionId = entry.TargetVersionId;
                    candidateVersion = entry.TargetVersion;
                    // The block check counts over the whole entry list, not just entries seen so
                    // far in this replay.
                    if (IsPreferredLaunchBlockedLocked(state.Entries, candidatePath, candidateVersionId, candidateVersion))
                    {
                        continue;
                    }
                }
                else if (string.Equals(entry.Outcome, "rolledBack", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(entry.Outcome, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    candidatePath = entry.SourceExecutablePath;
                    candidateVersionId = entry.SourceVersionId;
                    candidateVersion = entry.SourceVersion;
                }

                // An entry whose executable is gone leaves the earlier choice in place instead of
                // clearing it.
                if (!string.IsNullOrWhiteSpace(candidatePath) && File.Exists(candidatePath))
                {
                    ownerTarget = new ClientPreferredLaunchTarget(
                        NormalizeOptional(candidateVersionId),
                        NormalizeOptional(candidateVersion),
                        candidatePath);
                }
            }
        }

        if (ownerTarget is null)
        {
            return null;
        }

        var preferredPath = NormalizePath(ownerTarget.ExecutablePath);
        // No switch is needed when the chosen executable is the one already running.
        if (string.Equals(preferredPath, normalizedCurrentPath, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Equal non-blank versions plus equal file names also count as the running client even in
        // different folders: a target app.exe in another folder with the running app.exe's version
        // returns null.
        if (!string.IsNullOrWhiteSpace(ownerTarget.Version)
            && string.Equals(ownerTarget.Version, currentVersion, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFileName(preferredPath), Path.GetFileName(normalizedCurrentPath), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return ownerTarget;
    }

    /// <summary>
    /// Adds a history entry under a fresh id (the preferred-launch- prefix plus a hyphen-free
    /// GUID), started and completed now. It carries the preferredLaunch and failed markers and a
    /// summary containing "could not be started", which IsPreferredLaunchBlockedLocked counts, so
    /// repeated failures for one target stop it from being chosen.
    /// </summary>
    public void RecordPreferredLaunchFailure(
        ClientPreferredLaunchTarget preferred,
        string sourceExecutablePath,
        string? sourceVersion,
        Exception exception)
    {
        var utcNow = DateTimeOffset.UtcNow;
        // Label falls back from version to version id to the literal "unknown".
        var targetVersion = NormalizeOptional(preferred.Version) ?? NormalizeOptional(preferred.VersionId) ?? "unknown";
        UpsertHistoryEntry(new ClientUpdateHistoryEntry(
            $"preferred-launch-{Guid.NewGuid():N}",
            utcNow,
            utcNow,
            "preferredLaunch",
            "failed",
            NormalizeOptional(sourceVersion),
            string.IsNullOrWhiteSpace(sourceVersion) ? "unknown" : sourceVersion!,
            sourceExecutablePath,
            NormalizeOptional(preferred.VersionId),
            targetVersion,
            preferred.ExecutablePath,
            $"Preferred updated client could not be started. The initial client will continue. {exception.GetType().Name}: {exception.Message}",
            false));
    }

    /// <summary>
    /// keepStartupLog lets a caller keep the log for later reading while the context and crash
    /// files go; each delete ignores errors.
    /// </summary>
    public void DeleteAttemptArtifacts(string attemptId, bool keepStartupLog = false)
    {
        TryDelete(GetAttemptContextPath(attemptId));
        TryDelete(GetCrashPath(attemptId));
        if (!keepStartupLog)
        {
            TryDelete(GetStartupLogPath(attemptId));
        }
    }

    /// <summary>
    /// Reads only process and environment details, touches no files, and needs no instance.
    /// </summary>
    public static ClientMachineInfo CaptureMachineInfo()
    {
        return new ClientMachineInfo(
            Environment.MachineName,
            Environment.UserName,
            RuntimeInformation.OSDescription,
            Environment.OSVersion.VersionString,
            RuntimeInformation.FrameworkDescription,
            RuntimeInformation.ProcessArchitecture.ToString(),
            Environment.ProcessorCount);
    }

    // A caller that saves the state back (forUpdate) gets a read error: a file that cannot be read just now is not overwritten
    // with an empty state. Content that is not valid JSON still reads as empty, so updates and rollbacks go on past it.
    private ClientUpdateHistoryState LoadHistoryStateLocked(bool forUpdate = false)
    {
        // With no current file, an older copy found elsewhere is saved straight away so later
        // loads read it from the current path.
        if (!File.Exists(_historyPath))
        {
            var migrated = TryLoadPreviousHistoryState();
            if (migrated is not null)
            {
                SaveHistoryStateLocked(migrated);
                return migrated;
            }

            return new ClientUpdateHistoryState(new List<ClientUpdateHistoryEntry>(), new List<ClientAutoUpdateSuppression>());
        }

        try
        {
            // JSON lacking a list yields null there, replaced below with an empty list so callers
            // can enumerate without checks.
            var current = JsonSerializer.Deserialize<ClientUpdateHistoryState>(File.ReadAllText(_historyPath, Encoding.UTF8), ProxyJsonContext.Options);
            var currentState = current is null
                ? new ClientUpdateHistoryState(new List<ClientUpdateHistoryEntry>(), new List<ClientAutoUpdateSuppression>())
                : new ClientUpdateHistoryState(
                    current.Entries ?? new List<ClientUpdateHistoryEntry>(),
                    current.AutoUpdateSuppressions ?? new List<ClientAutoUpdateSuppression>());

            // Even with a current file, every load searches for an older copy and, if one is
            // found, saves the merged state again.
            var previous = TryLoadPreviousHistoryState();
            if (previous is null)
            {
                return currentState;
            }

            var merged = MergeHistoryStates(currentState, previous);
            SaveHistoryStateLocked(merged);
            return merged;
        }
        catch (Exception ex) when (!forUpdate || ex is JsonException)
        {
            // Read-only callers reach this for any failure, including one thrown while saving a
            // merged state.
            return new ClientUpdateHistoryState(new List<ClientUpdateHistoryEntry>(), new List<ClientAutoUpdateSuppression>());
        }
    }

    /// <summary>
    /// Rewrites the whole file; every caller holds _sync.
    /// </summary>
    private void SaveHistoryStateLocked(ClientUpdateHistoryState state)
    {
        File.WriteAllText(
            _historyPath,
            JsonSerializer.Serialize(state, ProxyJsonContext.Options),
            Encoding.UTF8);
    }

    /// <summary>
    /// Entries are keyed by attempt id ignoring case, current ones seen first, and a later
    /// duplicate replaces the kept one only when IsBetterHistoryEntry prefers it; entries without
    /// an id are dropped. Suppressions keep the newest per key, and both lists are cut to the 20
    /// and 40 limits used elsewhere.
    /// </summary>
    private static ClientUpdateHistoryState MergeHistoryStates(
        ClientUpdateHistoryState current,
        ClientUpdateHistoryState previous)
    {
        var entriesByAttempt = new Dictionary<string, ClientUpdateHistoryEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in current.Entries.Concat(previous.Entries))
        {
            if (string.IsNullOrWhiteSpace(entry.AttemptId))
            {
                continue;
            }

            if (!entriesByAttempt.TryGetValue(entry.AttemptId, out var existing)
                || IsBetterHistoryEntry(entry, existing))
            {
                entriesByAttempt[entry.AttemptId] = entry;
            }
        }

        var suppressions = current.AutoUpdateSuppressions.Concat(previous.AutoUpdateSuppressions)
            .GroupBy(item => item.VersionId + "|" + item.Version, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(item => item.SuppressedAtUtc).First())
            .OrderByDescending(item => item.SuppressedAtUtc)
            .Take(20)
            .ToList();

        return new ClientUpdateHistoryState(
            entriesByAttempt.Values
                .OrderByDescending(entry => entry.StartedAtUtc)
                .Take(40)
                .ToList(),
            suppressions);
    }

    /// <summary>
    /// An incoming finished entry replaces a pending one; otherwise the later completion-or-start
    /// time wins, including a pending entry that is later, and ties keep the existing entry, which
    /// across files is the current file's.
    /// </summary>
    private static bool IsBetterHistoryEntry(ClientUpdateHistoryEntry incoming, ClientUpdateHistoryEntry existing)
    {
        if (string.Equals(existing.Outcome, "pending", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(incoming.Outcome, "pending", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return (incoming.CompletedAtUtc ?? incoming.StartedAtUtc)
            > (existing.CompletedAtUtc ?? existing.StartedAtUtc);
    }

    /// <summary>
    /// Searches every subfolder of the roaming application-data folder for other files with the
    /// history file name that pass either folder test, newest write first. It returns the first
    /// that parses and holds any entry or suppression; any failure in the search itself gives null.
    /// </summary>
    private ClientUpdateHistoryState? TryLoadPreviousHistoryState()
    {
        try
        {
            var roamingRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AldaRio");
            if (!Directory.Exists(roamingRoot))
            {
                return null;
            }

            var candidates = Directory.EnumerateFiles(roamingRoot, "client-update-history.json", SearchOption.AllDirectories)
                .Where(path => !string.Equals(path, _historyPath, StringComparison.OrdinalIgnoreCase))
                .Select(path => new FileInfo(path))
                .Where(file => BelongsToCurrentGeneratedInstance(file) || IsLegacyClientHistory(file))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ToList();

            foreach (var candidate in candidates)
            {
                try
                {
                    var migrated = JsonSerializer.Deserialize<ClientUpdateHistoryState>(File.ReadAllText(candidate.FullName, Encoding.UTF8), ProxyJsonContext.Options);
                    // A parseable but empty copy is passed over so an older non-empty one can
                    // still be used.
                    if (migrated?.Entries?.Count > 0 || migrated?.AutoUpdateSuppressions?.Count > 0)
                    {
                        return new ClientUpdateHistoryState(
                            migrated?.Entries ?? new List<ClientUpdateHistoryEntry>(),
                            migrated?.AutoUpdateSuppressions ?? new List<ClientAutoUpdateSuppression>());
                    }
                }
                catch
                {
                    // Ignore invalid local copies and continue with the next candidate.
                }
            }
        }
        catch
        {
            // Migration from old folders is best-effort only.
        }

        return null;
    }

    /// <summary>
    /// Accepts a file whose folder is named state inside a folder named after this instance key,
    /// with a path under the shared root.
    /// </summary>
    private bool BelongsToCurrentGeneratedInstance(FileInfo file)
    {
        return string.Equals(file.Directory?.Parent?.Name, _instanceKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(file.Directory?.Name, "state", StringComparison.OrdinalIgnoreCase)
            && file.FullName.StartsWith(ClientLocalSettingsStore.SharedRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts a state folder anywhere below the client instances path tested here, whatever
    /// instance it belongs to.
    /// </summary>
    private static bool IsLegacyClientHistory(FileInfo file)
    {
        return string.Equals(file.Directory?.Name, "state", StringComparison.OrdinalIgnoreCase)
            && file.FullName.Contains($"{Path.DirectorySeparatorChar}AldaRio{Path.DirectorySeparatorChar}Client{Path.DirectorySeparatorChar}instances{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank becomes an empty string; otherwise the full path loses trailing separators, so C:\A\
    /// and C:\A compare equal.
    /// </summary>
    private static string NormalizePath(string? path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort cleanup only.
        }
    }

    /// <summary>
    /// Trims surrounding whitespace and turns blank text into null, so stored optional values are
    /// either null or non-blank.
    /// </summary>
    private static string? NormalizeOptional(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }

    /// <summary>
    /// Counts failed or rolledBack entries aimed at this target, by normalized path or
    /// MatchesVersion, that look like launch failures: trigger preferredLaunch or a summary
    /// containing one of the listed phrases. Three or more block it; two still allow it. A blank
    /// path never blocks, even when versions match.
    /// </summary>
    private static bool IsPreferredLaunchBlockedLocked(
        IEnumerable<ClientUpdateHistoryEntry> entries,
        string? executablePath,
        string? versionId,
        string? version)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return false;
        }

        var normalizedPath = NormalizePath(executablePath);
        return entries.Count(entry =>
        {
            if (!string.Equals(entry.Outcome, "failed", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(entry.Outcome, "rolledBack", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var entryPathMatches = string.Equals(NormalizePath(entry.TargetExecutablePath), normalizedPath, StringComparison.OrdinalIgnoreCase);
            var entryVersionMatches = MatchesVersion(entry.TargetVersionId, entry.TargetVersion, versionId, version);
            if (!entryPathMatches && !entryVersionMatches)
            {
                return false;
            }

            return string.Equals(entry.Trigger, "preferredLaunch", StringComparison.OrdinalIgnoreCase)
                || (entry.Summary?.Contains("could not be started", StringComparison.OrdinalIgnoreCase) ?? false)
                || (entry.Summary?.Contains("blocked", StringComparison.OrdinalIgnoreCase) ?? false)
                || (entry.Summary?.Contains("заблокирована", StringComparison.OrdinalIgnoreCase) ?? false);
        }) >= PreferredLaunchFailureThreshold;
    }

    /// <summary>
    /// When both sides have an id, only ids decide, so equal version strings with different ids do
    /// not match; otherwise both versions must be non-blank and equal ignoring case.
    /// </summary>
    private static bool MatchesVersion(string? leftVersionId, string? leftVersion, string? rightVersionId, string? rightVersion)
    {
        if (!string.IsNullOrWhiteSpace(leftVersionId) && !string.IsNullOrWhiteSpace(rightVersionId))
        {
            return string.Equals(leftVersionId, rightVersionId, StringComparison.OrdinalIgnoreCase);
        }

        return !string.IsNullOrWhiteSpace(leftVersion)
               && !string.IsNullOrWhiteSpace(rightVersion)
               && string.Equals(leftVersion, rightVersion, StringComparison.OrdinalIgnoreCase);
    }
}
