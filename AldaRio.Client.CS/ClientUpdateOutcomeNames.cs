/*
 * String constants for client update outcomes; the values are case-sensitive camelCase, so
 * RolledBack is stored as "rolledBack".
 */
namespace AldaRio.Client.CS;

internal static class ClientUpdateOutcomeNames
{
    public const string Pending = "pending";
    public const string Succeeded = "succeeded";
    public const string RolledBack = "rolledBack";
    public const string Failed = "failed";
    public const string ManualRollback = "manualRollback";
}
