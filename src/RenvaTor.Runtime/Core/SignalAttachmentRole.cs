/*
 * Three attachment roles; Approach is zero and the default for an unset role.
 */
namespace RenvaTor.Runtime.Core;

public enum SignalAttachmentRole
{
    Approach,
    Entry,
    Exit,
}
