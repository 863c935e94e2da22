/*
 * Defines the result records and input validation for cloud desktop ops calls, plus the wire
 * protocol and snapshot shape for dispatch-plane reports. Each Valid overload takes a possibly
 * null request and returns false rather than throwing. Role keys, decisions and session actions
 * are checked through CloudDesktopOpsProtocol predicates. The dispatch-plane protocol fixes the
 * report path, schema version, source codes, size limits and refusal reason strings.
 * CloudDispatchPlaneReport carries one snapshot whose maps are keyed by element id.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudRolePanelResult(
	bool Success,
	UserAccountSnapshot? Account,
	CloudRolePanelSnapshot? Panel,
	string? ErrorMessage = null);

public sealed record CloudPanelDecisionResult(
	bool Success,
	UserAccountSnapshot? Account,
	CloudPanelDecisionReceipt? Receipt,
	string? ErrorMessage = null,
	string? OperatorMessage = null);

public static class CloudDesktopOpsValidation
{
	/// <summary>
	/// Needs a non-null request, non-empty session and turn ids, and a proposal hash in the form
	/// IsProposalHash accepts.
	/// </summary>
	public static bool Valid(CloudMelrarenConfirmRequest? request)
	{
		return request is not null &&
			request.SessionId != Guid.Empty &&
			request.TurnId != Guid.Empty &&
			IsProposalHash(request.ProposalHash);
	}

	public static bool IsProposalHash(string? value)
	{
		// Accepts exactly 64 lowercase hex characters, so a value with any uppercase A to F fails.
		// For null, the lifted comparison of a null length with 64 is false.
		return value?.Length == 64 &&
			value.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
	}

	/// <summary>
	/// The branch is chosen by whether LayoutId has a value. In the layout branch a null
	/// BlockCellId still passes, because only Guid.Empty is rejected, and an owned sensor index may
	/// be given without a block.
	/// </summary>
	public static bool Valid(CloudMelrarenStartRequest? request)
	{
		// A layout start names the layout (and optionally one block and owned sensor); a rulebook
		// start names only the rulebook.
		return request is not null && (request.LayoutId is { } layoutId
			? layoutId != Guid.Empty && request.BlockCellId != Guid.Empty && request.OwnedSensorIndex is null or >= 0
			: request.RulebookId != Guid.Empty && request.BlockCellId is null && request.OwnedSensorIndex is null);
	}

	public static bool Valid(CloudMelrarenTurnRequest? request)
	{
		// Text lets null through, so the template id and the open text are each optional at this
		// point. PromptVersion may be null or any non-negative number.
		var valid = request is not null &&
			request.SessionId != Guid.Empty &&
			Text(request.PromptTemplateId, 512) &&
			Text(request.OpenPromptText, 65536) &&
			request.PromptVersion is null or >= 0 &&
			PromptParametersValid(request);
		// The null-forgiving operator holds because valid can only be true when request is
		// non-null. This line then demands at least one of the two prompt sources.
		return valid && (request!.PromptTemplateId is not null || request.OpenPromptText is not null);
	}

	public static bool Valid(CloudOpsSessionCreateRequest? request)
	{
		// SessionName must be non-blank and at most 512 characters. Era may be null but not empty,
		// and Richness must be zero or more.
		return request is not null &&
			request.LayoutId != Guid.Empty &&
			!string.IsNullOrWhiteSpace(request.SessionName) &&
			request.SessionName.Length <= 512 &&
			request.Richness >= 0 &&
			Text(request.Era, 512);
	}

	public static bool Valid(CloudOpsSessionLifecycleRequest? request)
	{
		return request is not null &&
			request.SessionId != Guid.Empty &&
			CloudDesktopOpsProtocol.IsOpsSessionAction(request.Action);
	}

	public static bool Valid(CloudPanelDecisionRequest? request)
	{
		// A null Note makes the lifted comparison false, so it passes. Only notes longer than 4000
		// characters fail.
		return request is not null &&
			CloudDesktopOpsProtocol.IsRoleKey(request.RoleKey) &&
			CloudDesktopOpsProtocol.IsDecision(request.Decision) &&
			request.ItemId != Guid.Empty &&
			TagValid(request.Tag) &&
			request.Note?.Length > 4000 != true;
	}

	public static bool PromptParametersValid(CloudMelrarenTurnRequest request)
	{
		// A default ImmutableArray holds no array at all and is treated as no parameters. Reading
		// Length on it would throw, so this check must come first.
		if (request.PromptParameters.IsDefault)
			return true;
		if (request.PromptParameters.Length > 64)
			return false;
		// Ordinal comparison makes names case-sensitive: "a" and "A" may both appear, but a second
		// "a" fails. An empty Value is allowed, while a null one is not.
		var names = new HashSet<string>(StringComparer.Ordinal);
		foreach (var parameter in request.PromptParameters)
		{
			if (parameter is null ||
				string.IsNullOrWhiteSpace(parameter.Name) ||
				parameter.Name.Length > 512 ||
				parameter.Value is null ||
				parameter.Value.Length > 65536 ||
				!names.Add(parameter.Name))
			{
				return false;
			}
		}

		return true;
	}

	public static bool TagValid(string? tag)
	{
		// Allows 1 to 64 ASCII letters, digits or hyphens. For example "night-shift-2" passes,
		// while "night shift" fails on the space.
		return tag is { Length: > 0 and <= 64 } &&
			tag.All(static character => char.IsAsciiLetterOrDigit(character) || character == '-');
	}

	static bool Text(string? value, int maximum)
	{
		// Null means the field is absent and is accepted, while an empty string is rejected. For
		// example, Text("", 512) is false but Text(null, 512) is true.
		return value is null || value.Length > 0 && value.Length <= maximum;
	}
}

public static class CloudDispatchPlaneProtocol
{
	public const string ReportPath = "/api/v1/catalog/ops-sessions/dispatch-plane";
	public const int SchemaVersion = 4;
	public const int SourceLocalSim = 0;
	public const int SourcePhysicalLive = 1;
	public const int SourcePhysicalUnavailable = 2;
	public const string TowardEnd1 = "TowardEnd1";
	public const string TowardEnd2 = "TowardEnd2";
	public const int MaximumRows = 4096;
	public const int MaximumSwitchRequests = 1024;
	public const int MaximumWordLength = 64;
	public const int MaximumNameLength = 200;
	/// <summary>
	/// 2 * 1024 * 1024 is 2,097,152 bytes.
	/// </summary>
	public const int MaximumRequestBytes = 2 * 1024 * 1024;

	// A stale rendezvous session can leave an idle LAN edge interacting with a
	// fresh cloud session for the same layout. Web rejects it before persistence
	// without changing authority; final reasons let the edge stop that foreign
	// session for a lifetime, while transport-only failures remain retryable.
	public const string BoardInvalid = "dispatch_plane_board_invalid";
	public const string SessionMismatch = "dispatch_plane_session_mismatch";
	public const string LayoutMismatch = "dispatch_plane_layout_mismatch";
	public const string SessionNotFound = "dispatch_plane_session_not_found";
	public const string NotSessionHost = "dispatch_plane_not_session_host";
	public const string HostedByLayoutHost = "dispatch_plane_hosted_by_layout_host";
	public const string StoreUnavailable = "dispatch_plane_store_unavailable";
	public const string NoOrganization = "dispatch_plane_no_organization";
	public const string NoAccount = "dispatch_plane_no_account";

	/// <summary>
	/// Matches all nine reason constants above, so any other string, including null, is not a
	/// website refusal.
	/// </summary>
	public static bool IsWebsiteRefusal(string? reason) => reason is
		BoardInvalid or SessionMismatch or NotSessionHost or LayoutMismatch or
		NoOrganization or SessionNotFound or StoreUnavailable or
		HostedByLayoutHost or NoAccount;

	/// <summary>
	/// Only three refusals are final for a session. StoreUnavailable, for example, is a refusal but
	/// is not final.
	/// </summary>
	public static bool IsFinalForSession(string? reason) => reason is
		SessionNotFound or NotSessionHost or HostedByLayoutHost;

	public static bool IsEnd(string? word) => word is TowardEnd1 or TowardEnd2;
	public static bool IsSource(int source) => source is SourceLocalSim or SourcePhysicalLive or SourcePhysicalUnavailable;
	public static readonly TimeSpan Freshness = TimeSpan.FromSeconds(5);
}

public sealed record CloudDispatchPlaneReport
{
	public required Guid SessionId { get; init; }
	public required Guid LayoutId { get; init; }
	/// <summary>Monotonic per-session snapshot version; 0 is the authenticated, ready
	/// neutral empty state. Blocks omitted by a replacement snapshot are cleared.</summary>
	public required long StateSequence { get; init; }
	public required DateTimeOffset CreatedAtUtc { get; init; }
	public required DateTimeOffset FreshnessDeadlineUtc { get; init; }
	/// <summary>
	/// Defaults to the protocol's current schema version when the sender does not set it.
	/// </summary>
	public int SchemaVersion { get; init; } = CloudDispatchPlaneProtocol.SchemaVersion;
	/// <summary>
	/// Serialized under the name "clock" and left out of the JSON entirely when null.
	/// </summary>
	[JsonPropertyName("clock")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public CloudDispatchRailroadClock? Clock { get; init; }
	/// <summary>
	/// Expected to be one of the three source codes, which CloudDispatchPlaneProtocol.IsSource
	/// checks. The record itself does not enforce this.
	/// </summary>
	public required int Source { get; init; }
	/// <summary>
	/// Each map and list starts empty, so an unset collection reads as empty rather than null.
	/// </summary>
	public IReadOnlyDictionary<Guid, string> SignalAspects { get; init; } =
		new Dictionary<Guid, string>();
	public IReadOnlyDictionary<Guid, string> TurnoutPositions { get; init; } =
		new Dictionary<Guid, string>();
	public IReadOnlyDictionary<Guid, string> TurnoutControlTypes { get; init; } =
		new Dictionary<Guid, string>();
	public IReadOnlyDictionary<Guid, Guid> TurnoutPendingRequests { get; init; } =
		new Dictionary<Guid, Guid>();
	public IReadOnlyDictionary<Guid, CloudDispatchBlockState> BlockStates { get; init; } =
		new Dictionary<Guid, CloudDispatchBlockState>();
	public IReadOnlyList<CloudDispatchSwitchRequest> SwitchRequests { get; init; } =
		Array.Empty<CloudDispatchSwitchRequest>();

	/// <summary>Continuous authored OCC/track-circuit line truth, separate from logical blocks.</summary>
	public IReadOnlyDictionary<Guid, CloudDispatchSensorState> SensorStates { get; init; } =
		new Dictionary<Guid, CloudDispatchSensorState>();
}
