/*
 * States a credential store can be in, from absent through pending refresh, logout or organization
 * switch.
 */
namespace RenvaTor.Runtime.Core;

internal enum CredentialStoreDisposition
{
    Absent = 0,
    Active = 1,
    RefreshPending = 2,
    LogoutPending = 3,
    SignedOut = 4,
    Unavailable = 5,
    OrganizationSwitchPending = 6,
}
