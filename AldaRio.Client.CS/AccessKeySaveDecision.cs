/*
 * Enum for the three choices when saving an access key.
 */
namespace AldaRio.Client.CS;

internal enum AccessKeySaveDecision
{
    Cancel,
    Replace,
    AddToList
}
