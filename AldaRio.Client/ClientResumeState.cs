/*
 * An immutable record for resuming a client session. AppId is null when it is omitted.
 */
using System.Collections.Generic;
using System.Text.Json;
using AldaRio.Shared;

namespace AldaRio.Client;

public sealed record ClientResumeState(
    string ServerUrl,
    string AccessKey,
    string NodeId,
    string NodeName,
    ProxyConnectionSettings ProxySettings,
    IReadOnlyList<LocalRouteEntryState> Routes,
    string? AppId = null);
