/*
 * Immutable result of an eligibility check, with an optional member id and a reason string.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudCrewCallerEligibility
(
    bool HasLiveRow,
    Guid? CrewMemberId,
    bool IsEligible,
    string Reason
);
