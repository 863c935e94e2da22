/*
 * Immutable records carrying throttle assignment data, each pairing a virtual address with a
 * consist, train and cab, plus a board record grouping assignments with a suggested address,
 * unassigned activity and consist options.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorraTia.App.Services;

public sealed record ThrottleAssignmentView(int VirtualAddress, string ConsistId, string TrainName, string CabDisplayName, Guid? TrainId = null, int? LeadDccAddress = null, Guid? CabDeviceId = null, Guid? SourceConnectionId = null, Guid? LeadOutputConnectionId = null, bool? LeadFacingForward = null, ThrottleSafetyNoticeView? SafetyNotice = null)
{
	/// <summary>
	/// Defaults to an empty array rather than null, so callers can enumerate it when no init value
	/// is given.
	/// </summary>
	public IReadOnlyList<ThrottleRuleNoticeView> RuleNotices { get; init; } = Array.Empty<ThrottleRuleNoticeView>();
}

public sealed record ThrottleContestedDecoderView(string ConsistId, int RealDccAddress, string ConnectionName);

/// <summary>
/// Trailing optional members default to null when omitted.
/// </summary>
public sealed record ThrottleAssignmentBoardView(IReadOnlyList<ThrottleAssignmentView> Assignments, int SuggestedVirtualAddress, IReadOnlyList<int> UnassignedActivity, IReadOnlyList<ConsistOptionView> Consists, IReadOnlyList<ThrottleCabCandidateView>? CabCandidates = null, Guid? OpsSessionId = null, long? LeaseGeneration = null, IReadOnlyList<ThrottleContestedDecoderView>? ContestedDecoders = null);
