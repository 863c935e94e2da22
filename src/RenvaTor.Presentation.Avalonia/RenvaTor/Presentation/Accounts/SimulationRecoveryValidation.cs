/*
 * Decides whether a saved simulation recovery snapshot can be used for a native simulation
 * context: Matches compares the snapshot's identity fields with the context, then hands the chosen
 * restore point to ValidChoice.
 */
using System;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class SimulationRecoveryValidation
{
    /// <summary>
    /// Only a revision older than currentDefinition passes (3 against 5 passes, 5 against 5 fails).
    /// Native choices need a positive state revision and no hash. Imported ones need state revision
    /// 0 and exactly 64 lowercase hex digits.
    /// </summary>
    public static bool ValidChoice(
        SimulationRecoveryChoice? choice,
        long currentDefinition) =>
        choice is { DefinitionRevision: > 0, SavedStateId: var savedState } &&
        choice.DefinitionRevision < currentDefinition &&
        savedState != Guid.Empty &&
        ((choice.Source == "native" &&
            choice.StateRevision > 0 &&
            choice.TransportSha256 is null) ||
        (choice.Source == "imported" &&
            choice.StateRevision == 0 &&
            choice.TransportSha256?.Length == 64 &&
            choice.TransportSha256.All(static character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f')));

    /// <summary>
    /// A null snapshot yields false.
    /// </summary>
    public static bool Matches(
        SimulationRecoverySnapshot? recovery,
        NativeSimulationContext context) =>
        recovery is not null &&
        recovery.OrganizationId == context.OrganizationId &&
        recovery.MountId == context.MountId &&
        recovery.LayoutId == context.LayoutId &&
        recovery.DefinitionRevision == context.DefinitionRevision &&
        recovery.LayoutName == context.LayoutName &&
        ValidChoice(recovery.Choice, context.DefinitionRevision);
}
