/*
 * Four outcomes of an agreement dialog; None is first, so it is the default value.
 */
namespace AldaRio.Client;

public enum AgreementDialogDecision
{
    None,
    Accepted,
    Deferred,
    Declined,
}
