/*
 * Status of a credential root key: missing, available or unavailable; missing is zero.
 */
namespace RenvaTor.Runtime.Core;

internal enum CredentialRootKeyStatus
{
    Missing = 0,
    Available = 1,
    Unavailable = 2,
}
