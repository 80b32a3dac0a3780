/*
 * Declares the records passed between the client's update and agreement flows, and an exception
 * that carries access key validation failure details.
 */
namespace AldaRio.Client.CS;

public sealed record ClientLatestReleaseInfo(
    string ServedVersionId,
    string ServedVersion,
    string DownloadPath,
    string ServerVersion);

public sealed record ClientAgreementPromptContext(
    string RevisionId,
    string RevisionLabel,
    DateTimeOffset? PublishedAtUtc,
    DateTimeOffset? GraceDeadlineUtc,
    bool CanDefer,
    int AutoCloseSeconds,
    string Markdown,
    string Html,
    string Message);

public sealed record ClientAgreementPromptDecision(
    bool Accepted,
    bool Deferred);

/// <summary>
/// Keeps the failure code, optional action URL and email alongside the message, and is caught by
/// InvalidOperationException handlers.
/// </summary>
public sealed class AccessKeyValidationException : InvalidOperationException
{
    public AccessKeyValidationException(string code, string message, string? actionUrl, string? email)
        : base(message)
    {
        Code = code;
        ActionUrl = actionUrl;
        Email = email;
    }

    public string Code { get; }

    public string? ActionUrl { get; }

    public string? Email { get; }
}
