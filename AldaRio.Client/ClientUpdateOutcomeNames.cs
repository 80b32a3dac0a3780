/*
 * Fixed string values for client update outcomes, written in lower camel case, such as
 * "rolledBack" and "manualRollback".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AldaRio.Client;

internal static class ClientUpdateOutcomeNames
{
    public const string Pending = "pending";
    public const string Succeeded = "succeeded";
    public const string RolledBack = "rolledBack";
    public const string Failed = "failed";
    public const string ManualRollback = "manualRollback";
}
