namespace RenvaTor.Runtime.Contracts;

public static partial class WorkspaceProtocol
{
    /// <summary>
    /// A signed-in state names its user and no other state does; a scope that is not observed
    /// names nothing; every id that is given is non-empty.
    /// </summary>
    private static void Validate(WorkspaceCommittedState state)
    {
        if (state is null) throw Invalid("workspace_state_required");
        if (!Enum.IsDefined(state.Authentication)) throw Invalid("workspace_authentication_invalid");
        if ((state.Authentication == WorkspaceAuthenticationState.SignedIn) != state.UserId.HasValue ||
            state.UserId == Guid.Empty)
        {
            throw Invalid("workspace_user_invalid");
        }
        if (!state.ScopeObserved && (state.OrganizationId ?? state.LayoutId ?? state.MountId) is not null)
        {
            throw Invalid("workspace_scope_invalid");
        }
        if (state.OrganizationId == Guid.Empty || state.LayoutId == Guid.Empty || state.MountId == Guid.Empty ||
            state.OperatorGeneration == Guid.Empty || state.EvidenceOrganizationId == Guid.Empty)
        {
            throw Invalid("workspace_scope_invalid");
        }
    }
}
