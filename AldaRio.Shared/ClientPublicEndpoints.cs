/*
 * Holds one public endpoint's settings, forwarding target, access mode, runtime status and
 * timestamps as an immutable record compared by value.
 */
using System;

namespace AldaRio.Shared;

/// <summary>
/// PublicPort is nullable, so a view may lack a public port; TargetPort may not.
/// </summary>
public sealed record ClientPublicEndpointView(
    string Id,
    bool Enabled,
    string Mode,
    string PublicHost,
    int? PublicPort,
    string Address,
    string UserEmail,
    string NodeId,
    string AppId,
    string TargetRouteKey,
    string TargetScheme,
    string TargetHost,
    int TargetPort,
    string TargetPathPrefix,
    string TargetProxyMode,
    string AccessMode,
    string RuntimeStatus,
    string RuntimeMessage,
    string DnsHint,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);
