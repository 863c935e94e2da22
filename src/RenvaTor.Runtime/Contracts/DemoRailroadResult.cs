namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// The answer to seeding or resetting the demo railroad: the account and organization acquisition
/// as they stand afterwards, the seeding outcome and the demo layout on success, else the refusal
/// reason and any operator message. The account and acquisition are replaced by the client with
/// the state it actually published.
/// </summary>
public sealed record DemoRailroadResult(
    bool Success,
    UserAccountSnapshot Account,
    OrganizationAcquisitionSnapshot Acquisition,
    string? Outcome = null,
    Guid? LayoutId = null,
    string? ErrorMessage = null,
    string? OperatorMessage = null)
{
    public UserAccountSnapshot Account { get; set; } = Account;
    public OrganizationAcquisitionSnapshot Acquisition { get; set; } = Acquisition;
}
