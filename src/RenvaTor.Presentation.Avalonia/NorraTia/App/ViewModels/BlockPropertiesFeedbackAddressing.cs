namespace NorraTia.App.ViewModels;

/// <summary>The two rules of addressing a feedback's board number and input, spelled once so
/// editing a contact and creating one cannot reject or accept different numbers.</summary>
internal static class BlockPropertiesFeedbackAddressing
{
    /// <summary>At and above 500,000 a request is the Plain-Number join encoding rather than a
    /// board.</summary>
    internal const int PlainNumberOffset = 500_000;

    private static bool Plain(string? mode)
        => string.Equals(mode, "PlainNumber", StringComparison.OrdinalIgnoreCase);

    /// <summary>Explains a feedback address that is half there or meaningless, or returns
    /// null. An empty board is not one of those: a contact can be wired in a session after
    /// the object was added, and evaluating that must still work.</summary>
    internal static string? Validate(int? board, int? input, string? mode)
    {
        // A null or blank mode is accepted. Any other name must match one of the two, ignoring
        // case.
        if (!string.IsNullOrWhiteSpace(mode)
            && !Plain(mode)
            && !string.Equals(mode, "GeneralInput", StringComparison.OrdinalIgnoreCase))
        {
            return "Choose the feedback namespace this contact is addressed in: "
                + "General input or Plain number.";
        }
        // Board 0 passes and counts as no board below. A null board or input skips every numeric
        // comparison.
        if (board is < 0)
        {
            return "A feedback board is a positive number. Leave it empty for a contact that is not wired yet.";
        }
        if (board >= PlainNumberOffset)
        {
            return $"{PlainNumberOffset} and above is the Plain-Number join encoding, not a board. " +
                   "Enter the board number this contact reports on.";
        }
        // Range checks come before the pairing checks, so input 20 without a board gets the range
        // message.
        if (input < 0)
        {
            return "An input is 1 to 16 on its board. Leave it empty for a contact that has no input.";
        }
        if (input > 16)
        {
            return "A feedback board carries inputs 1 to 16, so " + input + " is not one of them.";
        }
        // An input alone names nothing: it needs the board it sits on.
        if (input > 0 && (board is null || board == 0))
        {
            return "An input is a position on a feedback board, so it needs the board it sits on. " +
                   "Set the board, or clear the input.";
        }
        if (input > 0 && Plain(mode))
        {
            return "A Plain-Number contact has no input: its board is the whole address. " +
                   "Clear the input, or choose General input.";
        }
        return null;
    }

    /// <summary>The number stored for a feedback address. Keeping the same board and input
    /// keeps the old stored value, unless that value was a Plain-Number encoding.</summary>
    internal static int StoredValue(
        string mode,
        int board,
        int input,
        int oldBoard,
        int oldInput,
        int oldValue)
    {
        if (board <= 0)
        {
            return 0;
        }
        if (Plain(mode))
        {
            // Board 42 is stored as 500042.
            return board + PlainNumberOffset;
        }
        // The old value survives only an unchanged address. Switching board 42 from Plain number
        // to General input with the same numbers gives 0, since 500042 is at or above the offset.
        return oldBoard == board && oldInput == input && oldValue < PlainNumberOffset ? oldValue : 0;
    }
}
