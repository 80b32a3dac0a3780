/*
 * Holds init-only details about one connected node. Strings default to empty, AppCount defaults to
 * one, and ConnectedAtUtc defaults to the default DateTimeOffset.
 */
namespace AldaRio.Client;

public sealed class ConnectedNodeView
{
    public string NodeId { get; init; } = string.Empty;

    public string NodeName { get; init; } = string.Empty;

    public string Version { get; init; } = string.Empty;

    public int AppCount { get; init; } = 1;

    public string AppId { get; init; } = string.Empty;

    public DateTimeOffset ConnectedAtUtc { get; init; }
}
