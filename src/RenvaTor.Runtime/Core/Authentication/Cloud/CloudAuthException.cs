namespace RenvaTor.Runtime.Core.Authentication.Cloud;

// Code + detail for typed failures; Reason is a stable snake_case string.
internal sealed class CloudAuthException : Exception
{
    /// <summary>
    /// Reason also becomes Message, so it is what surfaces in logs; Detail stays off the message.
    /// </summary>
    public CloudAuthException(string reason, string? detail = null) : base(reason)
    {
        this.Reason = reason;
        this.Detail = detail;
    }

    internal string Reason { get; }

    internal string? Detail { get; }
}
