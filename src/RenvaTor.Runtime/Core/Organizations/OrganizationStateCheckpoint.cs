/*
 * Immutable snapshot of an organization's layout state and operational JSON, tagged with
 * definition and state revisions.
 */
namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationStateCheckpoint(
    Guid OrganizationId,
    Guid LayoutId,
    long DefinitionRevision,
    long Revision,
    SavedLayoutStateRecord RuntimeState,
    string OperationalDataJson,
    OrganizationFinalSession? FinalSession = null,
    AutomationCheckpointLineage? AutomationLineage = null)
{
    /// <summary>
    /// Replaces the record's generated ToString so only the layout and revision appear, not the
    /// state or JSON payload.
    /// </summary>
    public override string ToString() =>
        $"OrganizationStateCheckpoint {{ LayoutId = {LayoutId}, Revision = {Revision}, Payload = [redacted] }}";
}
