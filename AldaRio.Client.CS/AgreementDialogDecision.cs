/*
 * Result of the agreement dialog; None is the zero value, so it is the default.
 */
namespace AldaRio.Client.CS;

public enum AgreementDialogDecision
{
    None,
    Accepted,
    Deferred,
    Declined
}
