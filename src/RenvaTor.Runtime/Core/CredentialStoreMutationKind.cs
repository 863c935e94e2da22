/*
 * Lists the twelve changes a credential store can take; begin and complete pairs cover refresh,
 * logout and organization switch, alongside replace, clear, reauthenticate, reject, abandon and
 * acknowledge.
 */
namespace RenvaTor.Runtime.Core;

internal enum CredentialStoreMutationKind
{
    Replace = 0,
    BeginRefresh = 1,
    CompleteRefresh = 2,
    BeginLogout = 3,
    CompleteLogout = 4,
    ClearRejected = 5,
    Reauthenticate = 6,
    BeginOrganizationSwitch = 7,
    CompleteOrganizationSwitch = 8,
    RejectOrganizationSwitch = 9,
    AbandonRefresh = 10,
    AcknowledgePriorSessionRevocation = 11,
}
