/*
 * Names the trigger and lease actions, and matches either the exact terms hook or any action under
 * the lease prefix.
 */
namespace RenvaTor.Runtime.Core;

public static class ControlLeaseActions
{
    public const string Trigger = "BeforeControlLeaseIssued";
    public const string Prefix = "safety.lease.";
    public const string Terms = "safety.lease.terms";
    public const string OnLapseStop = "stop";
    public const string OnLapseNotice = "notice";

    public static bool Hook(string trigger, string action) => trigger == Trigger && action == Terms;
    /// <summary>
    /// Null actions fall outside the family, and the prefix match is ordinal, so case matters.
    /// </summary>
    public static bool Family(string action) => action is not null && action.StartsWith(Prefix, StringComparison.Ordinal);
}
