using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>Bounded Melraren auditor boundary; carries only sanitized snapshot/proposal fields, never raw signature or review bytes.</summary>
public interface IMelrarenClient
{
    /// <summary>Starts an ephemeral Melraren layout-command session through the Engine sidecar; the client resolves the bound rulebook id first, so an absent rulebook is an honest refusal with no started session.</summary>
    Task<MelrarenClientResult<System.Guid>> StartLayoutSessionAsync(System.Guid layoutId, System.Nullable<System.Guid> blockCellId = null, System.Nullable<int> ownedSensorIndex = null, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Confirms a pending Melraren signal proposal and applies its exact proposal hash.</summary>
    Task<MelrarenClientResult<MelrarenApplyReceipt>> ConfirmProposalAsync(System.Guid sessionId, System.Guid turnId, string proposalHash, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Starts an ephemeral Melraren turn session for the selected rulebook; confirmation and apply remain separate.</summary>
    Task<MelrarenClientResult<System.Guid>> StartSessionAsync(System.Guid rulebookId, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Submits one sanitized Melraren frame and reviewer event and returns a proposal-only review result.</summary>
    Task<MelrarenClientResult<MelrarenTurnResponse>> SubmitTurnAsync(MelrarenTurnRequest request, CancellationToken cancellationToken = default);

    /// <summary>Resolves the active Melraren rulebook for a layout; callers must use the result instead of a hard-coded rulebook id.</summary>
    Task<MelrarenClientResult<System.Guid>> ResolveRulebookForLayoutAsync(System.Guid layoutId, System.Threading.CancellationToken cancellationToken = default);

}
