namespace RenvaTor.Runtime.Core;

/// <summary>The receipt of an applied automation reset: the request and the stamp it was applied at.</summary>
internal sealed record AutomationResetReceipt(AutomationRequestIdentity Request, AutomationStamp AppliedAt);
