namespace RenvaTor.Runtime.Contracts;
public sealed record CloudMelrarenSessionResult
{
    /// <summary>
    /// Values are stored as given, and Success is not tied to Melraren or the messages. Readers should
    /// check each nullable field rather than infer it from Success.
    /// </summary>
    public CloudMelrarenSessionResult(bool Success, UserAccountSnapshot? Account, CloudMelrarenSession? Melraren, string? ErrorMessage = null, string? OperatorMessage = null)
    {
        this.Success = Success;
        this.Account = Account;
        this.Melraren = Melraren;
        this.ErrorMessage = ErrorMessage;
        this.OperatorMessage = OperatorMessage;
    }

    public bool Success { get; init; }
    public UserAccountSnapshot? Account { get; init; }
    public CloudMelrarenSession? Melraren { get; init; }
    public string? ErrorMessage { get; init; }
    public string? OperatorMessage { get; init; }

    /// <summary>
    /// Out order matches the constructor's parameters.
    /// </summary>
    public void Deconstruct(out bool Success, out UserAccountSnapshot? Account, out CloudMelrarenSession? Melraren, out string? ErrorMessage, out string? OperatorMessage)
    {
        Success = this.Success;
        Account = this.Account;
        Melraren = this.Melraren;
        ErrorMessage = this.ErrorMessage;
        OperatorMessage = this.OperatorMessage;
    }
}
