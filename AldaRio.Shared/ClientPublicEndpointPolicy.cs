/*
 * Immutable records grouping host wildcards, TCP hosts, TCP port ranges given as From/To pairs,
 * and one TLS SNI public port.
 */
namespace AldaRio.Shared;

public sealed record ClientPublicEndpointPolicy(
    IReadOnlyList<string> HostWildcards,
    IReadOnlyList<string> TcpHosts,
    IReadOnlyList<ClientPublicEndpointPortRange> TcpPortRanges,
    int TlsSniPublicPort);

public sealed record ClientPublicEndpointPortRange(int From, int To);
