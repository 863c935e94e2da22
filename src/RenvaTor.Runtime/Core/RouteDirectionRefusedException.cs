namespace RenvaTor.Runtime.Core;

/// <summary>
/// A route direction (a dispatcher or manual switch direction tied to a route) refused; the
/// message is the refusal reason.
/// </summary>
internal sealed class RouteDirectionRefusedException : InvalidOperationException
{
    internal RouteDirectionRefusedException(string reason)
        : base(reason)
    {
    }
}
