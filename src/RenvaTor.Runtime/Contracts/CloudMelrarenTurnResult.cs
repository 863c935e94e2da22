/*
 * Holds the outcome of a cloud turn: a success flag, an optional account snapshot and turn, and
 * two optional messages, as an immutable record.
 */
namespace RenvaTor.Runtime.Contracts;
public sealed record CloudMelrarenTurnResult
{
    /// <summary>
    /// Values are stored as given, and Success is not tied to Turn or the messages, so readers
    /// should check each nullable field.
    /// </summary>
    public CloudMelrarenTurnResult(bool Success, UserAccountSnapshot? Account, CloudMelrarenTurn? Turn, string? ErrorMessage = null, string? OperatorMessage = null)
    {
        this.Success = Success;
        this.Account = Account;
        this.Turn = Turn;
        this.ErrorMessage = ErrorMessage;
        this.OperatorMessage = OperatorMessage;
    }

    public bool Success { get; init; }
    public UserAccountSnapshot? Account { get; init; }
    public CloudMelrarenTurn? Turn { get; init; }
    public string? ErrorMessage { get; init; }
    public string? OperatorMessage { get; init; }

    /// <summary>
    /// Outputs follow the constructor's parameter order, so positional patterns bind in that order.
    /// </summary>
    public void Deconstruct(out bool Success, out UserAccountSnapshot? Account, out CloudMelrarenTurn? Turn, out string? ErrorMessage, out string? OperatorMessage)
    {
        Success = this.Success;
        Account = this.Account;
        Turn = this.Turn;
        ErrorMessage = this.ErrorMessage;
        OperatorMessage = this.OperatorMessage;
    }
}
