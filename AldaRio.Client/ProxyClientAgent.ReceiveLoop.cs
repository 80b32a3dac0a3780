using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using AldaRio.Shared;

namespace AldaRio.Client;

public sealed partial class ProxyClientAgent : IAsyncDisposable
{
    private enum InboundTunnelWorkKind
    {
        Data,
        HalfClose,
        Close
    }

    /// <summary>
    /// Downloads the package and compares the version inside it with the running one; if they
    /// match, it deletes the download and returns. Otherwise it saves the attempt context and a
    /// pending history entry, schedules a restart into the new executable and ends the process. It
    /// returns normally only when no restart is needed.
    /// </summary>
    private async Task ApplyClientUpdateAsync(
        string targetVersionId,
        string? targetVersion,
        ConnectionProfile profile,
        string downloadPath,
        bool preserveResumeState,
        IReadOnlyCollection<LocalRouteEntry> routes,
        string trigger,
        int delaySeconds,
        CancellationToken cancellationToken)
    {
        var instanceRoot = ResolveClientInstanceRoot(AppContext.BaseDirectory);
        var settingsStore = new ClientLocalSettingsStore();
        var settings = settingsStore.Load();
        settingsStore.Save(settings);
        var resolveDirectoryAfterDownload = ShouldResolveUpdateDirectoryAfterDownload(targetVersionId, targetVersion);
        var stagingDirectory = ResolveSafeUpdateDirectory(resolveDirectoryAfterDownload
            ? ClientLocalSettingsStore.ResolveUpdateStagingDirectory(targetVersionId, settings)
            : ClientLocalSettingsStore.ResolveVersionAppDirectory(targetVersionId, targetVersion, settings));
        // Stored before the download so that a reconnect started during the update uses this
        // profile, since ShouldAutoReconnect needs a non-null profile.
        _lastConnectionProfile = profile;
        await DownloadClientPackageAsync(
            profile,
            targetVersionId,
            downloadPath,
            stagingDirectory,
            settings,
            cancellationToken);
        var executableToRun = FindClientExecutable(stagingDirectory) ?? throw new FileNotFoundException("Downloaded client package does not contain a AldaRio client executable.");

        var downloadedVersion = ReadClientVersionFromExecutable(executableToRun);
        // The comparison ignores case. A blank or unreadable version in the download skips this
        // check and carries on with the update.
        if (!string.IsNullOrWhiteSpace(downloadedVersion) &&
            string.Equals(downloadedVersion, CurrentClientVersion, StringComparison.OrdinalIgnoreCase))
        {
            TryDeleteDirectory(stagingDirectory);
            Log($"Client is already on version {downloadedVersion}. No restart needed.");
            return;
        }

        var appDirectoryToRun = resolveDirectoryAfterDownload
            ? ResolveSafeUpdateDirectory(ResolveFinalUpdateDirectory(targetVersionId, downloadedVersion ?? targetVersion, settings))
            : stagingDirectory;

        // The directories are compared after normalization and without regard to case, so two
        // spellings of the same path do not trigger a move onto itself.
        if (!string.Equals(NormalizeDirectoryPath(stagingDirectory), NormalizeDirectoryPath(appDirectoryToRun), StringComparison.OrdinalIgnoreCase))
        {
            // Directory.Move fails if the destination exists, so any earlier copy at the final
            // path is removed first.
            if (Directory.Exists(appDirectoryToRun))
            {
                TryDeleteDirectory(appDirectoryToRun);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(appDirectoryToRun) ?? ClientLocalSettingsStore.ResolveUpdateInstallRoot(settings));
            Directory.Move(stagingDirectory, appDirectoryToRun);
            stagingDirectory = appDirectoryToRun;
            // Looked up again because the previous path pointed inside the staging directory that
            // was just moved.
            executableToRun = FindClientExecutable(stagingDirectory)
                ?? throw new FileNotFoundException("Downloaded client package does not contain a AldaRio client executable after staging move.");
        }

        // With no resume file, the attempt context records an empty string in its place.
        var resumeFile = preserveResumeState
            ? SaveResumeState(instanceRoot, profile, routes)
            : null;

        var launch = ResolveCurrentClientLaunch();
        var sourceRecord = _updateSafetyStore.TryGetCurrentInstalledVersion(launch.ExecutablePath, CurrentClientVersion);
        // With no installed-version record, both the id and the version fall back to
        // CurrentClientVersion.
        var sourceVersionId = sourceRecord?.VersionId ?? CurrentClientVersion;
        var sourceVersion = sourceRecord?.Version ?? CurrentClientVersion;
        var attemptId = Guid.NewGuid().ToString("N");

        var attemptContext = new ClientUpdateAttemptContext(
            attemptId,
            DateTimeOffset.UtcNow,
            trigger,
            20,
            profile.ServerUrl,
            BuildApiUri(profile, "/api/client-crash-report").ToString(),
            profile.AccessKey,
            profile.NodeId,
            profile.AppId,
            profile.NodeName,
            profile.ProxySettings,
            sourceVersion,
            launch.ExecutablePath,
            launch.WorkingDirectory,
            launch.Arguments.ToArray(),
            sourceVersionId,
            targetVersion ?? downloadedVersion ?? targetVersionId,
            executableToRun,
            Path.GetDirectoryName(executableToRun) ?? AppContext.BaseDirectory,
            Array.Empty<string>(),
            targetVersionId,
            resumeFile ?? string.Empty);
        // The context is written before the restart is scheduled, because the restart receives
        // this context's file path.
        _updateSafetyStore.SaveAttemptContext(attemptContext);
        _updateSafetyStore.UpsertHistoryEntry(new ClientUpdateHistoryEntry(
            attemptContext.AttemptId,
            attemptContext.RequestedAtUtc,
            null,
            trigger,
            "pending",
            attemptContext.SourceVersionId,
            attemptContext.SourceVersion,
            attemptContext.SourceExecutablePath,
            attemptContext.TargetVersionId,
            attemptContext.TargetVersion,
            attemptContext.TargetExecutablePath,
            "Client update package is prepared and waiting for startup validation."));

        // A delay of zero or less is raised to 1 second.
        ScheduleClientRestart(launch, executableToRun, Path.GetDirectoryName(executableToRun) ?? AppContext.BaseDirectory, Array.Empty<string>(), resumeFile, Math.Max(1, delaySeconds), _updateSafetyStore.GetAttemptContextPath(attemptId));
        var targetLabel = targetVersion ?? downloadedVersion ?? targetVersionId;
        Log($"Client update to {targetLabel} is ready. Restarting node.");
        await DisconnectInternalAsync();

        // No token is passed, so exit follows the disconnect even if the caller has cancelled.
        await Task.Delay(TimeSpan.FromSeconds(1.2));
        Environment.Exit(0);
    }

    /// <summary>
    /// Sets up a restart into a previously installed version. The profile is normalized and stored
    /// before the in-progress guard runs, so even an ignored rollback replaces
    /// _lastConnectionProfile.
    /// </summary>
    public async Task RollbackClientAsync(
        string serverUrl,
        string? accessKey,
        string nodeId,
        string appId,
        string? nodeName,
        ProxyConnectionSettings proxySettings,
        IReadOnlyCollection<LocalRouteEntry> routes,
        CancellationToken cancellationToken = default)
    {
        var rollbackCandidate = GetRollbackCandidate()
            ?? throw new InvalidOperationException("A previous client version is not available for rollback.");

        var profile = new ConnectionProfile(
            serverUrl.Trim(),
            accessKey?.Trim() ?? string.Empty,
            NormalizeNodeId(nodeId),
            NormalizeAppId(appId),
            NormalizeNodeName(nodeName),
            proxySettings);
        _lastConnectionProfile = profile;

        // Only one restart or rollback can claim the flag. While it is 1, ShouldAutoReconnect is
        // false, so the disconnect below does not start a reconnect loop.
        if (Interlocked.Exchange(ref _restartRequested, 1) == 1)
        {
            Log("Rollback ignored: reconnect/update is already in progress.");
            return;
        }

        try
        {
            var instanceRoot = ResolveClientInstanceRoot(AppContext.BaseDirectory);
            var resumeFile = SaveResumeState(instanceRoot, profile, routes);
            var launch = ResolveCurrentClientLaunch();
            var sourceRecord = _updateSafetyStore.TryGetCurrentInstalledVersion(launch.ExecutablePath, CurrentClientVersion);
            var attemptId = Guid.NewGuid().ToString("N");
            var currentVersionId = sourceRecord?.VersionId ?? CurrentClientVersion;
            var currentVersion = sourceRecord?.Version ?? CurrentClientVersion;
            // Stops auto-update from moving straight back to the version being left.
            _updateSafetyStore.SuppressAutoUpdateVersion(currentVersionId, currentVersion, $"Manual rollback requested at {DateTimeOffset.UtcNow:O}.");
            _updateSafetyStore.UpsertHistoryEntry(new ClientUpdateHistoryEntry(
                attemptId,
                DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow,
                "manualRollback",
                "manualRollback",
                currentVersionId,
                currentVersion,
                launch.ExecutablePath,
                rollbackCandidate.VersionId,
                rollbackCandidate.Version,
                rollbackCandidate.ExecutablePath,
                $"Manual rollback requested from the client UI. Auto-update back to {currentVersion} is now suppressed until you request it manually."));

            // Fire-and-forget with CancellationToken.None. The process may exit before this report
            // completes.
            _ = TrySendClientVersionReportAsync(
                profile,
                attemptId,
                currentVersionId,
                currentVersion,
                rollbackCandidate.VersionId,
                rollbackCandidate.Version,
                "manualRollback",
                "manual-rollback",
                $"Operator requested a manual rollback from {currentVersion} to {rollbackCandidate.Version}.",
                autoRolledBack: false,
                exception: null,
                logTail: Array.Empty<string>(),
                cancellationToken: CancellationToken.None);

            // Unlike an update, no attempt context path is passed.
            ScheduleClientRestart(launch, rollbackCandidate.ExecutablePath, rollbackCandidate.WorkingDirectory, Array.Empty<string>(), resumeFile, 1, string.Empty);
            Log($"Rolling client back to {rollbackCandidate.Version}.");
            await DisconnectInternalAsync();
            // This delay honours the caller's token. If it is cancelled, an exception is thrown
            // before Exit runs, the finally block clears the flag, and the process keeps running
            // with a restart already scheduled.
            await Task.Delay(TimeSpan.FromSeconds(1.2), cancellationToken);
            Environment.Exit(0);
        }
        finally
        {
            Interlocked.Exchange(ref _restartRequested, 0);
        }
    }

    /// <summary>
    /// Work that may take a while (tunnel open, public HTTP start, TCP open, node control, relay
    /// offers) is moved to the thread pool so reading continues. Data, body, half-close and close
    /// messages are awaited inline, so they are handled in the order they arrived. Any exception
    /// thrown by a handler called inline ends this loop.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        var connectionClosedUnexpectedly = false;
        try
        {
            while (!cancellationToken.IsCancellationRequested && _channel is not null)
            {
                var envelope = await _channel.ReceiveAsync(cancellationToken);
                if (envelope is null)
                {
                    // A null envelope means the channel closed. It counts as unexpected only if
                    // nobody asked the loop to stop.
                    connectionClosedUnexpectedly = !cancellationToken.IsCancellationRequested;
                    break;
                }

                switch (envelope.Kind)
                {
                    case ProxyMessageKind.SnapshotResponse:
                        var snapshot = envelope.Deserialize<SnapshotResponseMessage>();
                        // A snapshot without endpoints keeps the previous list.
                        _lastServiceEndpoints = snapshot.ServiceEndpoints ?? _lastServiceEndpoints;
                        // These flags decide whether tunnel data is sent as binary frames or
                        // base64 JSON, and whether TraceTunnel sends anything.
                        _serverSupportsBinaryTunnelData = snapshot.SupportsBinaryTunnelData;
                        _serverSupportsTunnelDiagnostics = snapshot.SupportsTunnelDiagnostics;
                        LogSnapshotIfMeaningful(snapshot);
                        SnapshotUpdated?.Invoke(snapshot);
                        break;
                    case ProxyMessageKind.OpenTunnelCommand:
                        _ = Task.Run(() => HandleOpenTunnelCommandAsync(envelope.Deserialize<OpenTunnelCommandMessage>(), cancellationToken), cancellationToken);
                        break;
                    case ProxyMessageKind.PublicHttpRequestStart:
                        var publicHttpStart = envelope.Deserialize<PublicHttpRequestStartMessage>();
                        // The exchange is registered before the start handler is queued, so body
                        // messages handled inline right after this find it even if the start task
                        // has not run yet.
                        _publicHttpRequests.GetOrAdd(publicHttpStart.RequestId, requestId => new PublicHttpClientExchange(requestId));
                        _ = Task.Run(() => HandlePublicHttpRequestStartAsync(publicHttpStart, cancellationToken), cancellationToken);
                        break;
                    case ProxyMessageKind.PublicHttpRequestBody:
                        await HandlePublicHttpRequestBodyAsync(envelope.Deserialize<PublicHttpRequestBodyMessage>(), cancellationToken);
                        break;
                    case ProxyMessageKind.PublicHttpAbort:
                        HandlePublicHttpAbort(envelope.Deserialize<PublicHttpAbortMessage>());
                        break;
                    case ProxyMessageKind.PublicTcpOpen:
                        _ = Task.Run(() => HandlePublicTcpOpenAsync(envelope.Deserialize<PublicTcpOpenMessage>(), cancellationToken), cancellationToken);
                        break;
                    case ProxyMessageKind.PublicTcpData:
                        await HandlePublicTcpDataAsync(envelope.Deserialize<PublicTcpDataMessage>(), cancellationToken);
                        break;
                    case ProxyMessageKind.PublicTcpClose:
                        HandlePublicTcpClose(envelope.Deserialize<PublicTcpCloseMessage>());
                        break;
                    case ProxyMessageKind.TunnelOpened:
                        HandleTunnelOpened(envelope.Deserialize<TunnelOpenedMessage>());
                        break;
                    case ProxyMessageKind.TunnelData:
                        // Binary frames are used when present. Otherwise the data arrives
                        // base64-encoded, and invalid base64 throws FormatException, which ends
                        // the loop through the general catch.
                        if (envelope.TryGetBinaryTunnelData(out var binaryTunnelData))
                        {
                            await EnqueueInboundTunnelDataAsync(binaryTunnelData, cancellationToken);
                            break;
                        }

                        var tunnelData = envelope.Deserialize<TunnelDataMessage>();
                        await EnqueueInboundTunnelDataAsync(
                            new TunnelBinaryFrame(tunnelData.TunnelId, Convert.FromBase64String(tunnelData.Data)),
                            cancellationToken);
                        break;
                    case ProxyMessageKind.HalfCloseTunnel:
                        await EnqueueInboundTunnelHalfCloseAsync(envelope.Deserialize<HalfCloseTunnelMessage>(), cancellationToken);
                        break;
                    case ProxyMessageKind.CloseTunnel:
                        await EnqueueInboundTunnelCloseAsync(envelope.Deserialize<CloseTunnelMessage>(), cancellationToken);
                        break;
                    case ProxyMessageKind.DeleteRoute:
                        var deleteRouteMessage = envelope.Deserialize<DeleteRouteMessage>();
                        RouteDeleteRequested?.Invoke(deleteRouteMessage);
                        Log($"Route delete command received for {deleteRouteMessage.Kind} '{deleteRouteMessage.RouteKey}' on node '{deleteRouteMessage.NodeId}'.");
                        break;
                    case ProxyMessageKind.SaveRoute:
                        var saveRouteMessage = envelope.Deserialize<SaveRouteMessage>();
                        RouteSaveRequested?.Invoke(saveRouteMessage);
                        Log($"Route save command received for {saveRouteMessage.Route.Kind} '{saveRouteMessage.Route.RouteKey}' on node '{saveRouteMessage.NodeId}'.");
                        break;
                    case ProxyMessageKind.PublicEndpointAck:
                        var publicEndpointAck = envelope.Deserialize<ClientPublicEndpointAckMessage>();
                        PublicEndpointAckReceived?.Invoke(publicEndpointAck);
                        Log(publicEndpointAck.Message);
                        break;
                    case ProxyMessageKind.NodeControlCommand:
                        // These tasks get neither the loop token nor any other, so they continue
                        // after the loop stops.
                        _ = Task.Run(() => HandleNodeControlCommandAsync(envelope.Deserialize<NodeControlCommandMessage>()), CancellationToken.None);
                        break;
                    case ProxyMessageKind.NodeControlAck:
                        var controlAck = envelope.Deserialize<NodeControlAckMessage>();
                        Log($"Node control ack: {controlAck.Action} => {controlAck.Status}");
                        break;
                    case ProxyMessageKind.RelayDataPlaneOffer:
                        _ = Task.Run(() => HandleRelayDataPlaneOfferAsync(envelope.Deserialize<RelayDataPlaneOfferMessage>()), CancellationToken.None);
                        break;
                    case ProxyMessageKind.SwitchTunnelDataPlane:
                        HandleSwitchTunnelDataPlane(envelope.Deserialize<SwitchTunnelDataPlaneMessage>());
                        break;
                    case ProxyMessageKind.Error:
                        var error = envelope.Deserialize<ErrorMessage>();
                        Log($"Server error [{error.Code}]: {error.Description}");
                        break;
                    default:
                        Log($"Received message kind: {envelope.Kind}");
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Failures seen after cancellation was requested do not count as an unexpected close.
            connectionClosedUnexpectedly = !cancellationToken.IsCancellationRequested;
            Log($"Connection loop stopped: {ex.Message}");
        }
        finally
        {
            // A loop that was cancelled never schedules a reconnect.
            if (connectionClosedUnexpectedly && ShouldAutoReconnect())
            {
                StartReconnectLoop("Relay connection was interrupted. Waiting for the server to return...");
            }
        }
    }
}
