/*
 * Carries a tunnel id to close, plus an optional reason.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AldaRio.Shared
{
    public sealed record RelayCoreCloseTunnelRequest(Guid TunnelId, string? Reason = null);
}
