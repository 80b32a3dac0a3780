/*
 * Three choices when saving an access key: Cancel, Replace, AddToList.
 */
namespace AldaRio.Client;

internal enum AccessKeySaveDecision
{
    Cancel,
    Replace,
    AddToList,
}
