/*
 * Immutable turnout position with a confirmation flag; the reporter and timestamp default to null.
 */
using NorraTia.Domain.Enums.RenvaTor;
namespace RenvaTor.Runtime.Core;

internal sealed record ManualTurnoutPosition(
    TurnoutIdentity TurnoutId,
    TurnoutPosition Position,
    bool Confirmed,
    string ReportedBy = null,
    long? ReportedTimestamp = null);
