/*
 * Defines immutable message records for saving or deleting a client public endpoint by Id, plus an
 * acknowledgement that reports Success with a Message and can carry an endpoint view.
 */
using System;
using System.Collections.Generic;

namespace AldaRio.Shared;

/// <summary>
/// Record equality compares IpAllowlist by reference, so two saves with the same addresses in
/// different list instances are not equal.
/// </summary>
public sealed record ClientPublicEndpointSaveMessage(
    Guid RequestId,
    string Id,
    bool Enabled,
    string Mode,
    string? PublicHost,
    int? PublicPort,
    string? PublicHostWildcard,
    string? PublicHostLabel,
    string? SourceNodeId,
    string? SourceAppId,
    string? TargetRouteKey,
    string? TargetScheme,
    string? TargetHost,
    int? TargetPort,
    string? TargetPathPrefix,
    string? TargetProxyMode,
    string? AccessMode,
    string? BasicUsername,
    string? BasicPassword,
    IReadOnlyList<string> IpAllowlist);

public sealed record ClientPublicEndpointDeleteMessage(
    Guid RequestId,
    string Id);

/// <summary>
/// Endpoint defaults to null, so an ack can be built from RequestId, Success and Message alone.
/// </summary>
public sealed record ClientPublicEndpointAckMessage(
    Guid RequestId,
    bool Success,
    string Message,
    ClientPublicEndpointView? Endpoint = null);
