/*
 * Defines immutable records for a snapshot reply: required node, route and session lists plus
 * optional version, capability, agreement and endpoint data, with service URLs grouped in a second
 * record.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace AldaRio.Shared;

/// <summary>
/// Only the three lists are required; omitted trailing parameters become null or false, so readers
/// must handle their absence.
/// </summary>
public sealed record SnapshotResponseMessage(
    IReadOnlyList<NodeDescriptor> Nodes,
    IReadOnlyList<RouteRegistration> Routes,
    IReadOnlyList<SessionDescriptor> Sessions,
    string? ServedClientVersionId = null,
    string? ServedClientVersion = null,
    string? ClientDownloadPath = null,
    string? ServerVersion = null,
    bool SupportsBinaryTunnelData = false,
    bool SupportsTunnelDiagnostics = false,
    AgreementSnapshotSummary? Agreement = null,
    IReadOnlyList<ClientPublicEndpointView>? PublicEndpoints = null,
    ClientPublicEndpointPolicy? PublicEndpointPolicy = null,
    ClientServiceEndpoints? ServiceEndpoints = null);

/// <summary>
/// All five URLs are required strings, and this record checks none of their formats.
/// </summary>
public sealed record ClientServiceEndpoints(
    string PublicBaseUrl,
    string ApiBaseUrl,
    string ClientDownloadBaseUrl,
    string DashboardBaseUrl,
    string RelayConnectionUrl);
