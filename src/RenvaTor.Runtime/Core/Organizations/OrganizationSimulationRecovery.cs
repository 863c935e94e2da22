/*
 * Decides whether an organization runtime layout needs simulation recovery, and from which saved
 * state. Inspect validates the capture and returns null when nothing needs recovering or the saved
 * state fits the current definition revision. Otherwise it returns a native or imported choice.
 * RequireFresh checks a choice's shape, reruns Inspect on the same input and accepts the choice
 * only if it still matches.
 */
using System.IO;
using System.Linq;

namespace RenvaTor.Runtime.Core.Organizations;

internal static class OrganizationSimulationRecovery
{
    internal static OrganizationSimulationRecoveryChoice? Inspect(OrganizationRuntimeLayoutCapture input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (input.OrganizationId == Guid.Empty || input.MountId == Guid.Empty || input.DefinitionRevision <= 0 ||
            input.Definition is null || input.Definition.LayoutId == Guid.Empty)
        {
            throw Invalid("simulation_recovery_predecessor_invalid");
        }

        var layoutId = input.Definition.LayoutId;
        // Imported provenance is validated whenever present, even if a native state later wins.
        // Its revision must lie in 1..current: with current 7, revision 5 passes and 8 fails.
        if (input.ImportedState is { } provenance)
        {
            if (provenance.DefinitionRevision <= 0 || provenance.DefinitionRevision > input.DefinitionRevision ||
                provenance.Snapshot is null || !Digest(provenance.TransportSha256))
            {
                throw Invalid("simulation_recovery_predecessor_invalid");
            }
            OrganizationFileStore.ImportedStateInputBytes(provenance.Snapshot, layoutId);
        }
        if (input.State is { } state)
        {
            OrganizationFileStore.StateInputBytes(state, null, null);
            OrganizationFileStore.ValidateCheckpoint(state, input.OrganizationId);
            if (state.LayoutId != layoutId || state.DefinitionRevision > input.DefinitionRevision)
            {
                throw Invalid("simulation_recovery_predecessor_invalid");
            }
            // Native state takes precedence over imported state. A compatible revision means no
            // recovery, so null is returned.
            return OrganizationIndustrySpots.CompatibleState(input.Definition, input.DefinitionRevision, state.DefinitionRevision)
                    ? null
                    : new OrganizationSimulationRecoveryChoice(OrganizationSimulationRecoverySource.Native,
                        state.DefinitionRevision, state.Revision, state.RuntimeState.Id);
        }
        // Reached only without native state. An imported snapshot lacking a canonical record also
        // yields null.
        if (input.ImportedState is { } imported && imported.Snapshot?.CanonicalRecord is { } record)
        {
            if (record.Id == Guid.Empty)
            {
                throw Invalid("simulation_recovery_predecessor_invalid");
            }
            if (OrganizationIndustrySpots.CompatibleState(input.Definition, input.DefinitionRevision, imported.DefinitionRevision))
            {
                return null;
            }
            /// <summary>
            /// Imported choices use state revision 0 and carry the transport digest, matching
            /// RequireFresh's shape rules.
            /// </summary>
            return new OrganizationSimulationRecoveryChoice(OrganizationSimulationRecoverySource.Imported,
                imported.DefinitionRevision, 0, record.Id, imported.TransportSha256);
        }
        return null;
    }

    internal static void RequireFresh(OrganizationRuntimeLayoutCapture input, OrganizationSimulationRecoveryChoice? choice)
    {
        // Native needs a positive state revision and no digest, imported needs revision 0 and a
        // valid digest, and any other source is rejected.
        if (choice is not { DefinitionRevision: > 0 } ||
            choice.SavedStateId == Guid.Empty ||
            choice.Source switch
            {
                OrganizationSimulationRecoverySource.Native => choice.StateRevision <= 0 || choice.TransportSha256 is not null,
                OrganizationSimulationRecoverySource.Imported => choice.StateRevision != 0 || !Digest(choice.TransportSha256),
                _ => true,
            })
        {
            throw Invalid("simulation_recovery_choice_invalid");
        }
        var current = Inspect(input) ?? throw Invalid("simulation_recovery_not_required");
        // Record equality compares all five members, so any change in revision, id or digest
        // fails.
        if (current != choice)
        {
            throw Invalid("simulation_recovery_predecessor_changed");
        }
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; uppercase hex fails.
    /// </summary>
    private static bool Digest(string? value) =>
        value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static InvalidDataException Invalid(string reason) => new(reason);
}

internal sealed record OrganizationSimulationRecoveryChoice(
    OrganizationSimulationRecoverySource Source,
    long DefinitionRevision,
    long StateRevision,
    Guid SavedStateId,
    string? TransportSha256 = null);
