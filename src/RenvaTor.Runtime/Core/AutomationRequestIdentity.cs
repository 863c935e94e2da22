namespace RenvaTor.Runtime.Core;

/// <summary>A caller's idempotent automation request: the stamp it expects to act on and its nonce.</summary>
internal sealed record AutomationRequestIdentity(AutomationStamp Expected, Guid Nonce);
