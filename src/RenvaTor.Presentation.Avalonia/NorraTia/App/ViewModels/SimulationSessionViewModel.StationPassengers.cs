/*
 * Drives the station passenger panel: the user picks a boarding stop, an optional station role and
 * a boarding group, then types an attendance count and accommodation notes. Those edits go into an
 * in-memory draft keyed by group id. Each server action goes through StationPassengerAsync with an
 * action string, and each command is enabled by a property that reads PassengerWork, the selected
 * conductor job, the selected work's AllowedActions and the current account. Choosing a stop
 * clears the group, and choosing a group reloads the editor from the draft. Commands stay null
 * until InitializeStationPassenger runs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
	/// <summary>
	/// Maps server reason codes to operator guidance. Uncertain outcome, disconnected account and
	/// unavailable simulation share one message because the reply may or may not have been stored.
	/// Unlisted codes fall through to ExplainOperations.
	/// </summary>
	private static string ExplainDispatcherDesk(string reason)
	{
		switch (reason)
		{
			case "simulation_dispatcher_human_takeover_required": return "Use Take over Dispatcher in Dispatcher staffing before sending a human reply.";
			case "simulation_dispatcher_request_exists": return "This request is already recorded. Refresh and review its saved transcript.";
			case "simulation_dispatcher_request_unknown": return "This request is not in the current work observation. Refresh the request desk.";
			case "simulation_dispatcher_request_closed": return "This request is already closed. Its saved transcript remains available.";
			case "simulation_operations_capacity": return "This request desk has reached its saved history limit. Review the transcript; an open request can still be closed explicitly.";
			case "simulation_payload_invalid": return "The saved human message could not be verified. Refresh the transcript before choosing again.";
			case "simulation_outcome_uncertain":
			case "account_disconnected":
			case "simulation_unavailable": return "The message outcome is unknown. Refresh the saved transcript before choosing again.";
			default: return ExplainOperations(reason);
		}
	}
	public ObservableCollection<SimulationConductorStop> StationPassengerStops { get; } = new();
	public ObservableCollection<SimulationInspectionChoice> StationPassengerGroups { get; } = new();
	/// <summary>
	/// Display labels. StationPassengerRoleValue turns them into the plan's role values, and any
	/// other text becomes an empty string.
	/// </summary>
	public string[] StationPassengerRoles { get; } = ["Station Agent", "Ticket Agent"];
	public SimulationConductorStop StationPassengerStop
	{
		get => stationPassengerStop;
		set
		{
			// Writes are dropped while notifyingStationPassenger is set, so a change that arrives
			// during a notification pass does not re-enter this setter.
			if (!notifyingStationPassenger && SetProperty(ref stationPassengerStop, value))
			{
				// Groups belong to one stop, so the selection is cleared through the backing
				// field; NotifyStationPassenger then raises the changes.
				stationPassengerGroup = null;
				NotifyStationPassenger();
			}
		}
	}
	public SimulationInspectionChoice StationPassengerGroup
	{
		get => stationPassengerGroup;
		set
		{
			if (!notifyingStationPassenger && SetProperty(ref stationPassengerGroup, value))
			{
				// Loads the editor before notifying so count and notes show this group's draft
				// entry.
				LoadStationPassengerInput();
				NotifyStationPassenger();
			}
		}
	}
	public string StationPassengerRole
	{
		get => stationPassengerRole;
		set
		{
			// Null is stored as an empty string, which StationPassengerRoleValue maps to an empty
			// role.
			if (SetProperty(ref stationPassengerRole, value ?? string.Empty))
			{
				NotifyStationPassenger();
			}
		}
	}
	public decimal? StationPassengerCount
	{
		get => stationPassengerCount;
		set
		{
			if (SetProperty(ref stationPassengerCount, value))
			{
				// Each count or notes edit rewrites the draft entry for the selected group.
				EditStationPassengerInput();
			}
		}
	}
	public string StationPassengerNotes
	{
		get => stationPassengerNotes;
		set
		{
			if (SetProperty(ref stationPassengerNotes, value ?? string.Empty))
			{
				EditStationPassengerInput();
			}
		}
	}
	private string StationPassengerRoleValue => StationPassengerRole switch
	{
		"Station Agent" => "StationAgent",
		"Ticket Agent" => "TicketAgent",
		_ => string.Empty
	};
	/// <summary>
	/// Work is matched by leg index. The result is null when no stop is selected, PassengerWork is
	/// null or the stop has no work yet.
	/// </summary>
	public SimulationStationPassengerWork SelectedStationPassengerWork =>
		PassengerWork?.Stations.FirstOrDefault(work => work.LegIndex == StationPassengerStop?.LegIndex);
	/// <summary>
	/// Groups that board at the selected stop, in PassengerWork order. The result is empty when
	/// PassengerWork is null.
	/// </summary>
	private SimulationPassengerProgress[] StationBoardingGroups =>
		PassengerWork?.Groups.Where(row => row.Group.BoardLegIndex == StationPassengerStop?.LegIndex).ToArray()
		?? [];
	public bool HasStationPassengerWork => SelectedStationPassengerWork is not null;
	/// <summary>
	/// Creation is allowed only while the stop has no work, has at least one boarding group, every
	/// such group is still "waiting" and the stop is not cleared. PassengerWork cannot be null at
	/// the ClearedStops check because a non-empty StationBoardingGroups requires it.
	/// </summary>
	public bool CanCreateStationPassenger =>
		CanControlOperations
		&& SelectedConductorJob?.AllowedActions.Contains("create-station-passenger-work") == true
		&& StationPassengerStop is not null
		&& StationPassengerStops.Contains(StationPassengerStop)
		&& SelectedStationPassengerWork is null
		&& StationBoardingGroups.Length > 0
		&& StationBoardingGroups.All(row => row.Status == "waiting")
		&& !PassengerWork.ClearedStops.Contains(StationPassengerStop.LegIndex)
		&& SimulationStationPassengerProtocol.ValidPlan(new SimulationStationPassengerPlan(StationPassengerStop.LegIndex, StationPassengerRoleValue));
	private bool StationPassengerAction(string action)
	{
		// Every action must first appear in the work's AllowedActions; the switch below adds the
		// local conditions.
		if (!CanControlOperations || SelectedStationPassengerWork is not { } work
			|| !work.AllowedActions.Contains(action))
		{
			return false;
		}
		// Claim needs a pending assignment, and accept needs conductor ownership with every
		// boarding group at the stop. Any other action, such as report or release, needs the
		// current user to be the assigned operator with no assignment pending.
		return action switch
		{
			"claim-station-passenger-work" => work.AssignmentRequired,
				// the selected boarding stop is the exact stopped station;
				// acceptance as a whole is deliberately conductor-owned
			"accept-station-passengers" => OwnsConductorWork
				&& StationBoardingGroups.Length > 0
				&& StationBoardingGroups.All(group => PassengerGroupAtStop(group, work.LegIndex)),
			_ => work.AssignedOperatorId is not null && work.AssignedOperatorId == Context.Account.UserId && !work.AssignmentRequired
		};
	}
	public bool CanClaimStationPassenger => StationPassengerAction("claim-station-passenger-work");
	public bool CanEditStationPassengerReport => StationPassengerAction("report-station-passengers");
	/// <summary>
	/// Sending needs unsent edits and a valid draft entry for every boarding group. For example,
	/// three groups with only two entries keep the command disabled.
	/// </summary>
	public bool CanSendStationPassengerReport => CanEditStationPassengerReport
		&& stationPassengerDirty
		&& StationBoardingGroups.Length > 0
		&& StationBoardingGroups.All(row => stationPassengerDraft.ContainsKey(row.Group.GroupId))
		&& SimulationStationPassengerProtocol.ValidReport(StationPassengerDraftReport());
	public bool CanReleaseStationPassenger => StationPassengerAction("release-station-passenger-work");
	public bool CanAcceptStationPassenger => StationPassengerAction("accept-station-passengers");
	public bool CanReloadStationPassengerReport => CanControlOperations && SelectedStationPassengerWork is not null;
	public string StationPassengerMessage => stationPassengerMessage;
	/// <summary>
	/// Stage is checked first, so accepted work shows the acceptance text whoever holds the
	/// assignment.
	/// </summary>
	public string StationPassengerAssignment =>
		SelectedStationPassengerWork is not { } work
			? "Choose an actual boarding stop and an optional station role."
			: work.Stage == "accepted"
				? "Station work accepted by the Conductor. Its report and history are retained."
				: work.AssignedOperatorId == Context.Account.UserId && work.AssignedOperatorId is not null
					? StationRoleName(work.Role) + ": assigned to you."
					: work.AssignedOperatorId is null
						? StationRoleName(work.Role) + ": assignment available. Any saved report is retained."
						: StationRoleName(work.Role) + ": assigned to another operator.";
	/// <summary>
	/// Stages "preparing" and "ready" have their own text. Any other stage on existing work is
	/// treated as accepted.
	/// </summary>
	public string StationPassengerStatus =>
		SelectedStationPassengerWork?.Stage == "preparing"
			? "Prepare attendance and accommodation notes for every boarding group at "
				+ PassengerStopName(SelectedStationPassengerWork.LegIndex) + "."
			: SelectedStationPassengerWork?.Stage == "ready"
				? "Saved report " + SelectedStationPassengerWork.ReportSequence
					+ " is ready for the Conductor. Acceptance requires the actual stopped boarding stop and both crew assignments."
				: SelectedStationPassengerWork is not null
					? "The Conductor accepted the passenger counts. Accepted zero means not traveling."
					: "Station work is optional. Once created, its report must be accepted before boarding or clearing that stop.";
	public string StationPassengerReason => ExplainStationPassenger(SelectedStationPassengerWork?.Reason);
	public string StationPassengerDraftStatus =>
		stationPassengerDirty
			? "Unsent report edits. The Conductor accepts the latest saved report shown below."
			: "The editor matches the latest saved report. Enter actual attendance explicitly, including zero for a group not traveling.";
	/// <summary>
	/// Shows the selected group's planned count and its accepted count, or a prompt if the selected
	/// id is not among the stop's boarding groups.
	/// </summary>
	public string StationPassengerSelectedPlan =>
		StationBoardingGroups.FirstOrDefault(row => row.Group.GroupId == StationPassengerGroup?.Id) is not { } group
		? "Choose a boarding group."
		: group.Group.Name + ": " + group.Group.Count + " originally planned; "
			+ (group.AcceptedCount is { } accepted ? accepted + " accepted" : "no attendance accepted yet") + ".";
	public string[] StationPassengerReportLines =>
		SelectedStationPassengerWork?.Report?.Groups.Select(StationReportLine).ToArray()
		?? Array.Empty<string>();
	/// <summary>
	/// If the reported group is no longer in PassengerWork, the line uses a fallback name and the
	/// planned count prints as blank.
	/// </summary>
	private string StationReportLine(SimulationStationPassengerGroup report)
	{
		SimulationPassengerProgress group = PassengerWork?.Groups.FirstOrDefault(row => row.Group.GroupId == report.GroupId);
		return (group?.Group.Name ?? "Retained passenger group") + " · planned " + group?.Group.Count
			+ " · reported present " + report.PresentCount + " · accepted " + (group?.AcceptedCount?.ToString() ?? "not yet")
			+ (group?.Status == "not-traveling" ? " · not traveling" : string.Empty)
			+ (report.Accommodations.Length == 0 ? " · no accommodation notes reported" : " · " + report.Accommodations);
	}
	/// <summary>
	/// Each event adds two entries: a header with actor, sequence and accepted report, then its
	/// report groups joined by semicolons. The array length is therefore twice the event count.
	/// </summary>
	public string[] StationPassengerHistory =>
		SelectedStationPassengerWork?.Events
			.SelectMany(value => new[]
			{
				value.Kind + " · " + (value.OperatorId == Context.Account.UserId ? "You" : "Another operator")
					+ " · result " + value.Sequence + (value.AcceptedReportSequence is { } accepted ? " · accepted report " + accepted : ""),
				string.Join("; ", value.Report.Groups.Select(StationReportLine))
			})
			.ToArray()
			?? Array.Empty<string>();

	/// <summary>
	/// Any role other than "TicketAgent", including empty, is shown as Station Agent.
	/// </summary>
	private static string StationRoleName(string role) =>
		role == "TicketAgent" ? "Ticket Agent" : "Station Agent";
	/// <summary>
	/// Builds the report in boarding-group order from draft entries only. Entries for groups that
	/// do not board at this stop are left out.
	/// </summary>
	private SimulationStationPassengerReport StationPassengerDraftReport() => new(
		[
			.. StationBoardingGroups
				.Where(row => stationPassengerDraft.ContainsKey(row.Group.GroupId))
				.Select(row => stationPassengerDraft[row.Group.GroupId])
		]);
	private void EditStationPassengerInput()
	{
		// With no group selected, the edit is not stored and only the notification runs.
		if (StationPassengerGroup is not null)
		{
			// The draft is marked dirty even when the value is rejected, so the draft status
			// reports unsent edits.
			stationPassengerDirty = true;
			// Only whole counts from 0 to 10000 are stored, with notes trimmed. For example, 2.5,
			// -1 or 10001 remove the group's entry, which keeps sending disabled until the count
			// is valid.
			if (StationPassengerCount is >= 0 and <= 10000
				&& decimal.Truncate(StationPassengerCount.Value) == StationPassengerCount)
			{
				stationPassengerDraft[StationPassengerGroup.Id] = new(
					StationPassengerGroup.Id,
					(int)StationPassengerCount.Value,
					StationPassengerNotes.Trim());
			}
			else
			{
				stationPassengerDraft.Remove(StationPassengerGroup.Id);
			}
		}
		NotifyStationPassenger();
	}
	private void LoadStationPassengerInput()
	{
		// A group with no draft entry shows an empty count and empty notes.
		SimulationStationPassengerGroup row = null;
		if (StationPassengerGroup is not null)
		{
			stationPassengerDraft.TryGetValue(StationPassengerGroup.Id, out row);
		}
		// Backing fields are set directly so loading does not run EditStationPassengerInput or
		// mark the draft dirty.
		stationPassengerCount = row?.PresentCount;
		stationPassengerNotes = row?.Accommodations ?? string.Empty;
	}
	private void LoadStationPassengerDraft()
	{
		// Replaces every unsent edit with the saved report's groups, or leaves the draft empty
		// when nothing is saved.
		stationPassengerDraft.Clear();
		if (SelectedStationPassengerWork?.Report is { } report)
		{
			foreach (var row in report.Groups)
			{
				stationPassengerDraft.Add(row.GroupId, row);
			}
		}
		// Records which saved report sequence the draft was loaded from.
		stationPassengerDraftSequence = SelectedStationPassengerWork?.ReportSequence;
		stationPassengerDirty = false;
		LoadStationPassengerInput();
	}
	public AsyncRelayCommand CreateStationPassengerCommand { get; private set; }
	public AsyncRelayCommand ClaimStationPassengerCommand { get; private set; }
	public AsyncRelayCommand SendStationPassengerReportCommand { get; private set; }
	public AsyncRelayCommand ReleaseStationPassengerCommand { get; private set; }
	public AsyncRelayCommand AcceptStationPassengerCommand { get; private set; }
	public RelayCommand ReloadStationPassengerReportCommand { get; private set; }
	private void InitializeStationPassenger()
	{
		// Each command sends its action string to StationPassengerAsync, and its can-execute check
		// reads the matching Can property.
		CreateStationPassengerCommand = new(() => StationPassengerAsync("create-station-passenger-work"), () => CanCreateStationPassenger);
		ClaimStationPassengerCommand = new(() => StationPassengerAsync("claim-station-passenger-work"), () => CanClaimStationPassenger);
		SendStationPassengerReportCommand = new(() => StationPassengerAsync("report-station-passengers"), () => CanSendStationPassengerReport);
		ReleaseStationPassengerCommand = new(() => StationPassengerAsync("release-station-passenger-work"), () => CanReleaseStationPassenger);
		AcceptStationPassengerCommand = new(() => StationPassengerAsync("accept-station-passengers"), () => CanAcceptStationPassenger);
		// Reload is synchronous and local: it discards unsent edits and refreshes the editor from
		// the saved report.
		ReloadStationPassengerReportCommand = new(() => { LoadStationPassengerDraft(); NotifyStationPassenger(); }, () => CanReloadStationPassengerReport);
		// Ticket commands are set up in the same initialization pass.
		InitializePassengerTickets();
	}
}
