namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// ADR-0210 native HTTP for cloud participant-overlay triage. Responses carry no
/// query audit, evidence, locator or machine identity.
/// </summary>
public interface IRuleNotificationClient
{
    /// <summary>
    /// Responses carry no query audit, evidence, locator or machine identity.
    /// </summary>
    Task<RuleNotificationTriageResult> TriagePhysicalRuleNotificationAsync(
        RuleNotificationTriageRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Same triage contract as the physical variant, over a simulation.
    /// </summary>
    Task<RuleNotificationTriageResult> TriageSimulationRuleNotificationAsync(
        RuleNotificationTriageRequest request,
        CancellationToken cancellationToken = default);
}
