using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One transcript message. Using a record (not a plain string) gives the
/// automation peer something to read per item.
/// </summary>
public sealed class MelrarenMessage(bool fromOperator, string text)
{
	public bool FromOperator { get; } = fromOperator;

	public string Text { get; } = text;

	/// <summary>Who spoke, for the automation name.</summary>
	public string Author => FromOperator ? "You" : "Melraren";
}

/// <summary>
/// The Melraren AUTHORING panel: describe block rules in English, review Melraren's
/// proposal, then CONFIRM it — the app saves nothing without confirmation.
/// </summary>
public sealed partial class MelrarenAuthoringViewModel : ViewModelBase, IDisposable
{
	private readonly IMelrarenClient? _client;
	private readonly IBriefcaseContext? _briefcase;
	private readonly Action<Action> _dispatch;
	private readonly ILogger? _logger;

	private Guid _sessionId;
	private string? _proposalHash;
	private Guid _proposalTurnId;

	/// <summary>
	/// Parameterless form for design time: no client, so Submit and Confirm return at once.
	/// </summary>
	public MelrarenAuthoringViewModel() : this(null, null, Guid.Empty, logger: null) { }

	public Guid LayoutId { get; set; }

	public string? LayoutName { get; set; }

	public Guid? BlockCellId { get; set; }

	public int? OwnedSensorIndex { get; set; }

	public Func<Guid, bool>? IsLayoutCurrent { get; set; }

	public event EventHandler<string>? ProposalConfirmed;

	/// <summary>The transcript, newest last.</summary>
	public ObservableCollection<MelrarenMessage> Messages { get; } = new();

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(SubmitTurnCommand))]
	private string _promptText = string.Empty;

	[ObservableProperty]
	private string _status = string.Empty;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(SubmitTurnCommand))]
	[NotifyCanExecuteChangedFor(nameof(ConfirmProposalCommand))]
	[NotifyCanExecuteChangedFor(nameof(DiscardProposalCommand))]
	[NotifyPropertyChangedFor(nameof(CanInteract))]
	private bool _isBusy;

	/// <summary>The displayed proposal document.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasProposal))]
	private string? _proposedJson;

	/// <summary>
	/// The service's own review of the proposal. Null until a proposal
	/// arrives.
	/// </summary>
	[ObservableProperty]
	private string? _proposalReview;

	/// <summary>A validation reason when the service REJECTED the document.</summary>
	[ObservableProperty]
	private string? _proposalError;

	/// <summary>The panel title.</summary>
	public string Title => "Melraren Rules Authoring";

	/// <summary>The selected layout, or a prompt to select one.</summary>
	public string? ContextLabel => string.IsNullOrWhiteSpace(LayoutName)
		? "Select a layout to create or explain its rules."
		: "Layout: " + LayoutName;

	public bool HasProposal => !string.IsNullOrWhiteSpace(ProposedJson);

	/// <summary>Whether Melraren is shown and usable, as the briefcase allows.</summary>
	public bool IsMelrarenVisible => MelrarenGate.IsVisible(_briefcase);

	public bool IsMelrarenEnabled => MelrarenGate.IsEnabled(_briefcase);

	public string? DisabledReason => MelrarenGate.DisabledReason(_briefcase);

	/// <summary>
	/// Disabled while a turn is in flight. A rapid double-submit would mint
	/// two sessions and orphan the first transcript.
	/// </summary>
	public bool CanInteract => IsMelrarenEnabled && !IsBusy;

	public MelrarenAuthoringViewModel(
		IMelrarenClient? client,
		IBriefcaseContext? briefcase,
		Guid rulebookId,
		Action<Action>? dispatch = null,
		ILogger? logger = null)
	{
		_client = client;
		_briefcase = briefcase;
		RulebookId = rulebookId;
		_dispatch = dispatch ?? DefaultDispatch;
		_logger = logger;
		// Unsubscribed in Dispose; otherwise the briefcase keeps this view model alive.
		if (_briefcase is not null) _briefcase.Changed += OnBriefcaseChanged;
	}

	public Guid RulebookId { get; set; }

	/// <summary>
	/// The pending rulebook lookup. When no layout identity has arrived yet
	/// the first Send awaits this before creating the session.
	/// </summary>
	public Task? RulebookResolution { get; set; }

	private static void DefaultDispatch(Action action) => UiDispatch.Post(action);

	partial void OnProposedJsonChanged(string? value)
	{
		ConfirmProposalCommand.NotifyCanExecuteChanged();
		DiscardProposalCommand.NotifyCanExecuteChanged();
	}

	private void OnBriefcaseChanged(object? sender, EventArgs e)
	{
		// Dispatch the notifies so bindings re-evaluate on the UI thread.
		_dispatch(() =>
		{
			OnPropertyChanged(nameof(IsMelrarenVisible));
			OnPropertyChanged(nameof(IsMelrarenEnabled));
			OnPropertyChanged(nameof(DisabledReason));
			OnPropertyChanged(nameof(CanInteract));
			SubmitTurnCommand.NotifyCanExecuteChanged();
			ConfirmProposalCommand.NotifyCanExecuteChanged();
		});
	}

	private bool CanSubmit() => IsMelrarenEnabled && !IsBusy && !string.IsNullOrWhiteSpace(PromptText);

	[RelayCommand(CanExecute = nameof(CanSubmit))]
	private async Task SubmitTurnAsync(CancellationToken cancellationToken)
	{
		if (_client is null || !IsMelrarenEnabled) return;
		var prompt = PromptText.Trim();
		// The selection is captured before any await so every later check compares against what
		// the operator asked about.
		var requestedLayoutId = LayoutId;
		var requestedBlockCellId = BlockCellId;
		var requestedSensorIndex = OwnedSensorIndex;
		IsBusy = true;
		try
		{
			if (!IsAuthoringContextCurrent(requestedLayoutId, requestedBlockCellId, requestedSensorIndex))
			{
				Status = "The selected layout changed. Reopen Melraren for that layout.";
				return;
			}

			// When a layout is selected, start the session with the layout
			// id and let the service resolve its effective rulebook;
			// otherwise fall back to the rulebook id resolved here.
			if (_sessionId == Guid.Empty)
			{
				// Identity still in flight: wait for it before starting the
				// session. The rest of this body sets UI properties, so the
				// context is captured.
				if (LayoutId == Guid.Empty &&
					RulebookResolution is { } resolution)
				{
					Status = "Resolving the layout's rulebook…";
					// The await resumes on the captured context because the statements after it
					// set bound properties.
					await resolution.ConfigureAwait(true);
					// The layout identity that arrived during the wait becomes the requested one.
					requestedLayoutId = LayoutId;
				}

				// Neither a layout nor a rulebook: nothing to author against.
				if (LayoutId == Guid.Empty && RulebookId == Guid.Empty)
				{
					Status = "Select a layout before asking Melraren to author a rule.";
					return;
				}

				Status = "Starting Melraren session…";
				// LayoutId is read again after the rulebook wait, but the captured ids go to the
				// service; the context checks after the call keep the two consistent.
				var started = LayoutId != Guid.Empty
					? await _client.StartLayoutSessionAsync(
						requestedLayoutId, requestedBlockCellId,
						requestedSensorIndex, cancellationToken)
						.ConfigureAwait(true)
					: await _client.StartSessionAsync(RulebookId, cancellationToken)
						.ConfigureAwait(true);
				// Checked again after the await: the selection may have moved while the session
				// was starting, and the new session id is then dropped rather than kept for the
				// wrong layout.
				if (!IsAuthoringContextCurrent(
					requestedLayoutId, requestedBlockCellId, requestedSensorIndex))
				{
					Status = "The selected layout changed. Reopen Melraren for that "
						+ "layout; no model turn was sent.";
					return;
				}
				if (!started.IsSuccess)
				{
					// The service's words go to the operator UNALTERED.
					Status = started.Error ?? "Couldn't start the Melraren session.";
					return;
				}
				_sessionId = started.Value;
			}

			// The prompt is shown and cleared only once a session exists, so a failed start leaves
			// the operator's text in the box.
			Messages.Add(new MelrarenMessage(true, prompt));
			PromptText = string.Empty;
			Status = "Melraren is thinking…";
			var request = new MelrarenTurnRequest(_sessionId, prompt);
			var result = await _client.SubmitTurnAsync(request, cancellationToken).ConfigureAwait(true);
			// A reply for a layout no longer selected is thrown away before it can become a
			// confirmable proposal.
			if (!IsAuthoringContextCurrent(
				requestedLayoutId, requestedBlockCellId, requestedSensorIndex))
			{
				Status = "The selected layout changed while Melraren was answering. "
					+ "Reopen Melraren for the selected layout; no proposal was applied.";
				return;
			}
			if (!result.IsSuccess || result.Value is null)
			{
				Status = result.Error ?? "Melraren couldn't complete the turn.";
				return;
			}
			var turn = result.Value;
			Messages.Add(new MelrarenMessage(false, turn.AssistantMessage));
			_proposalTurnId = turn.TurnId;
			_proposalHash = turn.ProposalHash;
			ProposalReview = turn.Review;
			ProposalError = turn.ProposalError;
			// A proposal without a turn id or a 64-character hash cannot pass CanConfirmProposal;
			// the error set here disables Confirm and explains why, while the document is still
			// shown.
			if (turn.ProposedJson is not null &&
				(_proposalTurnId == Guid.Empty ||
					_proposalHash is not { Length: 64 }))
			{
				// ??= keeps the service's own rejection reason when it gave one.
				ProposalError ??= "The service did not provide a confirmable "
					+ "proposal. Ask Melraren to review it again.";
			}
			ProposedJson = turn.ProposedJson;
			// The hash and turn id are plain fields, so the Confirm button is told to re-check
			// here.
			ConfirmProposalCommand.NotifyCanExecuteChanged();
			// The error wins over the proposal message so a rejected document is never shown as
			// ready to confirm.
			Status = !string.IsNullOrWhiteSpace(ProposalError) ? ProposalError :
				turn.ProposedJson is null ? "Melraren replied (no change proposed)."
				: "Melraren proposed a change. Review it, then Confirm or Discard.";
		}
		catch (Exception exception)
		{
			_logger?.LogWarning(exception, "MelrarenAuthoringViewModel: the authoring turn threw.");
			Status = OperatorFailureText.Describe("Melraren couldn't complete the turn", exception);
		}
		finally
		{
			// IsBusy clears on every path, including the early returns, or submit would stay
			// disabled.
			IsBusy = false;
		}
	}

	private bool IsAuthoringContextCurrent(
		Guid layoutId,
		Guid? blockCellId,
		int? sensorIndex)
	{
		// Each argument must equal the current selection; an empty layout id skips the
		// IsLayoutCurrent check, and a missing callback counts as current.
		return LayoutId == layoutId
			&& BlockCellId == blockCellId
			&& OwnedSensorIndex == sensorIndex
			&& (layoutId == Guid.Empty || (IsLayoutCurrent?.Invoke(layoutId) ?? true));
	}

	private bool CanConfirmProposal()
	{
		return HasProposal && IsMelrarenEnabled && !IsBusy &&
			_proposalTurnId != Guid.Empty && _proposalHash is { Length: 64 } &&
			string.IsNullOrEmpty(ProposalError);
	}

	[RelayCommand(CanExecute = nameof(CanConfirmProposal))]
	private async Task ConfirmProposalAsync(CancellationToken cancellationToken)
	{
		if (_client is null || !CanConfirmProposal()) return;
		var requestedLayoutId = LayoutId;
		var requestedBlockCellId = BlockCellId;
		var requestedSensorIndex = OwnedSensorIndex;
		// The label is taken now so the final status can name the layout saved to even if the
		// selection changes meanwhile.
		var requestedLayoutLabel = string.IsNullOrWhiteSpace(LayoutName)
			? requestedLayoutId.ToString()
			: LayoutName;
		if (!IsAuthoringContextCurrent(
			requestedLayoutId, requestedBlockCellId, requestedSensorIndex))
		{
			Status = "The selected layout changed. Reopen Melraren for that layout.";
			return;
		}

		// These are captured before the await so the receipt is compared against the proposal
		// actually sent.
		var json = ProposedJson;
		var turnId = _proposalTurnId;
		var hash = _proposalHash;
		IsBusy = true;
		Status = "Validating and saving the reviewed proposal…";
		try
		{
			var confirmation = await _client.ConfirmProposalAsync(
				_sessionId, turnId, hash, cancellationToken).ConfigureAwait(true);
			if (!confirmation.IsSuccess || confirmation.Value is not { } receipt)
			{
				Status = confirmation.Error
					?? "The save was not confirmed. Your proposal is still here.";
				return;
			}
			// Every field is checked against the values captured before the await, not the current
			// ones, because the proposal may have changed while the request was in flight.
			var receiptMismatch = receipt.TurnId != turnId ||
				receipt.ProposalHash != hash ||
				(requestedLayoutId != Guid.Empty && receipt.LayoutId != requestedLayoutId) ||
				receipt.SchemaVersion is not (1 or 2) ||
				// A schema 2 receipt carries the service's own save results;
				// each must name what it saved.
				(receipt.SchemaVersion == 2 && (receipt.Results.IsDefaultOrEmpty ||
					receipt.Results.Any(row => row is null
						|| row.EntityId == Guid.Empty
						|| string.IsNullOrWhiteSpace(row.Command)
						|| string.IsNullOrWhiteSpace(row.EntityType))));
			// On a mismatch the proposal and its turn id and hash stay, so Confirm can be retried
			// against the same proposal.
			if (receiptMismatch)
			{
				// Do not clear the model proposal, and do not report
				// success for an unexpected response.
				Status = "The save receipt did not match this proposal. Its save status is unresolved.";
				return;
			}
			// The proposal is cleared only after a matching receipt.
			ProposedJson = null;
			ProposalReview = null;
			ProposalError = null;
			_proposalHash = null;
			_proposalTurnId = Guid.Empty;
			var result = receipt.SchemaVersion == 2
				? $"{receipt.Results.Length} reviewed change"
					+ (receipt.Results.Length == 1 ? "" : "s") + " saved"
				: "Rule saved";
			// The save has already happened; this only changes the message, and ProposalConfirmed
			// is not raised for a layout no longer selected.
			if (!IsAuthoringContextCurrent(
				requestedLayoutId, requestedBlockCellId, requestedSensorIndex))
			{
				Status = result + " to " + requestedLayoutLabel + ". The "
					+ "selected layout changed. Download that layout's update "
					+ "before using its configuration; reopen Melraren for the "
					+ "selected layout.";
				return;
			}
			Status = result + " to the layout. Download the updated layout "
				+ "before using it in a new session.";
			// json is non-null here because CanConfirmProposal required HasProposal.
			ProposalConfirmed?.Invoke(this, json!);
		}
		catch (Exception exception)
		{
			// A thrown transport after the confirmation request is not the
			// same as an HTTP status. The service may have finished, so do
			// not clear the proposal or tell the operator it is unsaved.
			_logger?.LogWarning(
				exception,
				"Melraren proposal confirmation did not return a receipt.");
			Status = "The save status is unresolved. Confirm again to check the "
				+ "same proposal without creating another rule.";
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Discard stays available when Melraren is disabled, so a proposal can always be dropped.
	/// </summary>
	private bool CanDiscardProposal() => HasProposal && !IsBusy;

	[RelayCommand(CanExecute = nameof(CanDiscardProposal))]
	private void DiscardProposal()
	{
		ProposedJson = null;
		ProposalReview = null;
		ProposalError = null;
		_proposalHash = null;
		_proposalTurnId = Guid.Empty;
		Status = "Proposal discarded.";
	}

	public void Dispose()
	{
		if (_briefcase is not null) _briefcase.Changed -= OnBriefcaseChanged;
	}
}
