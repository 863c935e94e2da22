namespace RenvaTor.Runtime.Contracts;

// Result for one owner catalog redelivery acknowledgement.
public sealed record CloudCatalogAcknowledgementResult(
    bool Success,
    UserAccountSnapshot? Account,
    CloudCatalogAcknowledgement? Receipt,
    string? ErrorMessage = null);

// Secret-free result for one owner editor document broadcast event.
public sealed record CloudEditorDocumentResult(
    bool Success,
    UserAccountSnapshot? Account,
    CloudEditorDocument? Document,
    string? ErrorMessage = null);

// Secret-free result for one owner layout session lock event.
public sealed record CloudLayoutSessionLockResult(
    bool Success,
    UserAccountSnapshot? Account,
    CloudLayoutSessionLock? SessionLock,
    string? ErrorMessage = null);

// Result of submitting one editor write receipt. OperatorMessage is a
// plain sentence for the operator, decoded from the response.
public sealed record CloudEditorWriteResult(
    bool Success,
    UserAccountSnapshot? Account,
    CloudEditorWriteReceipt? Receipt,
    string? ErrorMessage = null,
    string? OperatorMessage = null);

// Secret-free result for one owner backshop snapshot post or fetch.
public sealed record CloudBackshopResult(
    bool Success,
    UserAccountSnapshot? Account,
    CloudBackshopSnapshot? Backshop,
    string? ErrorMessage = null);

// Review posture for the local package presentation rows.
public static class CloudCatalogReview
{
    public const string RowUnreadable = "local_package_presentation_row_unparseable";
    public const string MemberUnreadable = "local_package_presentation_member_unparseable";

    // The root field for those postures.
    public const string RowField = "row";

    // fieldOf(member) == the snake_case form of Member.
    public static string FieldOf(string member)
    {
        // Null or empty member names map to the root field "row", so every posture still names a
        // field.
        if (string.IsNullOrEmpty(member))
        {
            return RowField;
        }

        // The extra 4 is only a starting capacity; the builder grows for longer names.
        var builder = new System.Text.StringBuilder(member.Length + 4);
        foreach (var character in member)
        {
            if (char.IsUpper(character))
            {
                // Only a capital after the first output character gets an underscore: "MemberName"
                // gives "member_name". Each capital is split on its own, so "URLPath" gives
                // "u_r_l_path", and an underscore already before a capital yields "__".
                if (builder.Length > 0)
                {
                    builder.Append('_');
                }

                builder.Append(char.ToLowerInvariant(character));
            }
            else
            {
                // Lowercase letters, digits and other characters pass through unchanged.
                builder.Append(character);
            }
        }

        return builder.ToString();
    }
}

// Listing truncation fact: how many rows were kept of those the server
// had available.
public sealed record CloudCatalogTruncation(int Kept, int Available);
