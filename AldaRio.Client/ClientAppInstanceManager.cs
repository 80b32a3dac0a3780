/*
 * Reserves an app id for this running client by holding a named mutex for each id in the
 * session-local namespace, so two instances in one session cannot hold the same id. Acquire first
 * tries the ids stored in the settings, then up to 32 random ones. On success it writes the chosen
 * id, the known-id list and the node fields back into the settings. The returned lease keeps the
 * mutex until it is disposed.
 */
using System.Security.Cryptography;

namespace AldaRio.Client;

internal static class ClientAppInstanceManager
{
    /// <summary>
    /// If every candidate and all 32 generated ids are taken, it throws InvalidOperationException
    /// and leaves the settings unchanged.
    /// </summary>
    public static ClientAppInstanceLease Acquire(ClientLocalSettings settings, string defaultAppId, string defaultNodeId)
    {
        var nodeId = NormalizeNodeId(defaultNodeId);
        var effectiveNodeId = string.IsNullOrWhiteSpace(settings.NodeId) ? nodeId : NormalizeNodeId(settings.NodeId);
        var nodeName = string.IsNullOrWhiteSpace(settings.NodeName) ? Environment.MachineName : settings.NodeName.Trim();
        var candidateIds = BuildCandidateAppIds(settings, defaultAppId);

        foreach (var candidate in candidateIds)
        {
            if (!TryAcquireMutex(candidate, out var mutex))
                continue;

            settings.NodeId = effectiveNodeId;
            settings.NodeName = nodeName;
            settings.AppId = candidate;
            // Known ids become the candidate list: earlier entries kept, trimmed, lowercased and
            // without case-insensitive repeats.
            settings.KnownAppIds = candidateIds;
            return new ClientAppInstanceLease(candidate, mutex!);
        }

        for (var attempt = 0; attempt < 32; attempt++)
        {
            // Generated ids are "app-" plus 8 lowercase hex digits from 4 random bytes.
            var generated = GenerateAppId();
            if (candidateIds.Contains(generated, StringComparer.OrdinalIgnoreCase))
                continue;
            if (!TryAcquireMutex(generated, out var mutex))
                continue;

            candidateIds.Add(generated);
            settings.NodeId = effectiveNodeId;
            settings.NodeName = nodeName;
            settings.AppId = generated;
            settings.KnownAppIds = candidateIds;
            return new ClientAppInstanceLease(generated, mutex!);
        }

        throw new InvalidOperationException("Unable to reserve an app id for this client instance.");
    }

    /// <summary>
    /// The order is the current AppId, then the known ids, and the default only when both give
    /// nothing; each is trimmed and lowercased and case-insensitive repeats are dropped, so " App-1
    /// " with known ["app-1", "app-2"] gives ["app-1", "app-2"].
    /// </summary>
    private static List<string> BuildCandidateAppIds(ClientLocalSettings settings, string defaultAppId)
    {
        var ids = new List<string>();
        Add(ids, settings.AppId);
        foreach (var knownAppId in settings.KnownAppIds ?? [])
            Add(ids, knownAppId);
        if (ids.Count == 0)
            Add(ids, defaultAppId);
        return ids;
    }

    private static bool TryAcquireMutex(string appId, out Mutex? mutex)
    {
        mutex = null;
        var mutexName = BuildMutexName(appId);
        try
        {
            var created = new Mutex(initiallyOwned: false, mutexName);
            // When the previous owner ended without releasing, WaitOne throws
            // AbandonedMutexException yet this thread now owns the mutex, so it counts as
            // acquired.
            try
            {
                // A zero timeout makes a mutex held by another instance fail at once instead of
                // waiting.
                if (!created.WaitOne(TimeSpan.Zero, exitContext: false))
                {
                    created.Dispose();
                    return false;
                }
            }
            catch (AbandonedMutexException)
            {
            }

            mutex = created;
            return true;
        }
        catch
        {
            mutex?.Dispose();
            mutex = null;
            return false;
        }
    }

    private static string BuildMutexName(string appId)
    {
        // Lowercasing here means ids differing only in case share one mutex.
        return "Local\\AldaRio.Client.App." + NormalizeAppId(appId);
    }

    private static string GenerateAppId()
    {
        return $"app-{Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()}";
    }

    private static string NormalizeAppId(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();
    }

    private static string NormalizeNodeId(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();
    }

    internal static void Add(List<string> list, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        var normalized = NormalizeAppId(value);
        if (list.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            return;

        list.Add(normalized);
    }
}

internal sealed class ClientAppInstanceLease(string appId, Mutex mutex) : IDisposable
{
    private Mutex? _mutex = mutex;

    public string AppId { get; } = appId;

    public void Dispose()
    {
        // Exchange makes repeated or concurrent Dispose calls no-ops; a failed release, as on a
        // thread that does not own the mutex, is ignored and the handle is still disposed.
        var mutex = Interlocked.Exchange(ref _mutex, null);
        if (mutex is null)
            return;

        try
        {
            mutex.ReleaseMutex();
        }
        catch
        {
        }
        finally
        {
            mutex.Dispose();
        }
    }
}
