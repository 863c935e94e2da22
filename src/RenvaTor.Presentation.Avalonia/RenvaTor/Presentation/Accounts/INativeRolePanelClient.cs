/*
 * Reads role panels keyed by a role key string. There are five plain reads, a decision read that
 * also takes a tag and an item Guid, and a board packet read with an includeClosed flag. One write
 * records a panel decision.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface INativeRolePanelClient
{
    Task<CloudRolePanelResult> GetRolePanelDefinitionAsync(
        string roleKey,
        CancellationToken cancellationToken = default);

    Task<CloudRolePanelResult> GetRolePanelKpisAsync(
        string roleKey,
        CancellationToken cancellationToken = default);

    Task<CloudRolePanelResult> GetRolePanelBriefingAsync(
        string roleKey,
        CancellationToken cancellationToken = default);

    Task<CloudRolePanelResult> GetRolePanelInitiativesAsync(
        string roleKey,
        CancellationToken cancellationToken = default);

    Task<CloudRolePanelResult> GetRolePanelCalendarAsync(
        string roleKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// All seven reads share CloudRolePanelResult, and only RecordPanelDecisionAsync returns a
    /// different type.
    /// </summary>
    Task<CloudRolePanelResult> GetRolePanelDecisionAsync(
        string roleKey,
        string tag,
        Guid itemId,
        CancellationToken cancellationToken = default);

    Task<CloudRolePanelResult> GetRolePanelBoardPacketAsync(
        string roleKey,
        bool includeClosed,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This is the only write here, and it takes a request object instead of a role key.
    /// </summary>
    Task<CloudPanelDecisionResult> RecordPanelDecisionAsync(
        CloudPanelDecisionRequest request,
        CancellationToken cancellationToken = default);
}
