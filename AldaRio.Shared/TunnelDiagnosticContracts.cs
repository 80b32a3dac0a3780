/*
 * Immutable record holding one tunnel diagnostic entry, with optional payload length and
 * signature.
 */
namespace AldaRio.Shared;

public sealed record TunnelDiagnosticMessage(
    Guid TunnelId,
    string Level,
    string Stage,
    string Message,
    DateTimeOffset TimestampUtc,
    int? PayloadLength = null,
    string? PayloadSignature = null);
