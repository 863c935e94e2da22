/*
 * Immutable outcome of a manual turnout action: acceptance, reason, actor and position, with
 * matched and satisfied request fields defaulting to null.
 */
using System;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal sealed record ManualTurnoutResult(
    bool Accepted,
    string Reason,
    ManualSwitchActor Actor,
    TurnoutIdentity TurnoutId,
    TurnoutPosition Position,
    Guid? MatchedRequestId = null,
    ManualSwitchRequestState? MatchedState = null,
    Guid? SatisfiedRequestId = null);
