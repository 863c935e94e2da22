namespace NorraTia.App.Services;

/// <summary>
/// Operator-facing failure text: a plain lead, then the exception name in brackets.
///
/// <para>
/// A dispatcher needs the reason in words, and the support line into the build needs the
/// specific failure rather than a generic "Something went wrong".
/// </para>
/// </summary>
public static class OperatorFailureText
{
    private const string GenericLead = "Something went wrong";
    private const string UnknownCode = "unknown";

    /// <summary>
    /// <c>Lead ([ExceptionType]).</c> The lead is trimmed and any trailing sentence
    /// punctuation is dropped, so a caller's wording too becomes one correctly punctuated
    /// sentence rather than "message..".
    /// </summary>
    public static string Describe(string? lead, Exception? exception) =>
        NormalizeLead(lead) + " (" + CodeFor(exception) + ").";

    /// <summary>
    /// <paramref name="remedy"/> says what the dispatcher does about it, and follows the
    /// line when it is not blank.
    /// </summary>
    public static string Describe(string? lead, Exception? exception, string? remedy)
    {
        // The remedy is trimmed, and a blank one adds no trailing space.
        var line = Describe(lead, exception);
        var advice = remedy?.Trim();
        return string.IsNullOrEmpty(advice) ? line : $"{line} {advice}";
    }

    public static string CodeFor(Exception? exception)
    {
        var name = exception?.GetType().Name;
        // A null exception gives "unknown", so the brackets are never empty.
        return name is { Length: > 0 } ? name : UnknownCode;
    }

    private static string NormalizeLead(string? lead)
    {
        var trimmed = lead?.Trim();
        // Trailing ".", ":", ";", "," and spaces are stripped, so "Save failed.." becomes "Save
        // failed (IOException)."; a blank lead falls back to the generic wording.
        return string.IsNullOrEmpty(trimmed) ? GenericLead : trimmed.TrimEnd('.', ':', ';', ',', ' ');
    }
}
