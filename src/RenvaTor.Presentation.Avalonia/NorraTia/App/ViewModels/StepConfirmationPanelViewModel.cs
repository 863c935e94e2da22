using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using System.Collections.Immutable;
using System.Linq;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One step parked on a human answer: what it asked, and the two buttons that answer it.
/// Constructed through <see cref="StepConfirmationPanelViewModel.Update"/>, which takes the
/// title, instruction and confirm label from <see cref="StepConfirmationText"/>.
/// </summary>
public sealed record StepConfirmationChoice(
    StepConfirmationObservation Row,
    string Title,
    string Instruction,
    string ConfirmLabel,
    string? Note)
{
    /// <summary>True when the step gave a reason worth showing with the two buttons.</summary>
    public bool HasNote => Note is { Length: > 0 };

    /// <summary>
    /// True when the runner is not proving the step itself. A step still proving has
    /// nothing for the buttons to answer.
    /// </summary>
    public bool Answerable => !Row.Proving;
}

/// <summary>
/// The pane's job view: every step parked on a human answer for the build in front of the
/// operator, each with its two buttons. Buttons disable while an answer is being sent or
/// the session is no longer fresh.
/// </summary>
public sealed class StepConfirmationPanelViewModel : ObservableObject
{
    private ImmutableArray<StepConfirmationObservation> observed =
        ImmutableArray<StepConfirmationObservation>.Empty;

    // How an answer is sent, and how a refusal is re-worded for the reader.
    private Func<StepConfirmationObservation, bool, Task<string?>>? send;
    private Func<string, string> explain = reason => reason ?? "";
    private Guid? sessionId;
    private bool fresh;
    private bool enabled;
    private bool busy;
    private string message = "";

    public StepConfirmationPanelViewModel()
    {
        ConfirmCommand = new AsyncRelayCommand<StepConfirmationChoice>(
            choice => AnswerAsync(choice, true), CanAnswerChoice);
        DeclineCommand = new AsyncRelayCommand<StepConfirmationChoice>(
            choice => AnswerAsync(choice, false), CanAnswerChoice);
    }

    /// <summary>The steps waiting on a person, oldest first.</summary>
    public ObservableCollection<StepConfirmationChoice> Rows { get; } = [];

    /// <summary>Whether any step is waiting on a person at all.</summary>
    public bool HasRows => Rows.Count > 0;

    /// <summary>
    /// The panel's title. A step the runner is proving is not waiting — naming it so keeps
    /// the operator from answering a question nothing has asked, and lets a working bench
    /// read as working rather than idle.
    /// </summary>
    public string Heading
    {
        get
        {
            // Waiting steps take precedence: three rows with one proving give awaiting 2 and read
            // "2 steps are waiting for you".
            var awaiting = Rows.Count(row => row.Answerable);
            var proving = Rows.Count - awaiting;
            return awaiting switch
            {
                0 when proving == 1 => "A step is running a stretch test",
                0 => $"{proving} steps are running stretch tests",
                1 => "A step is waiting for you",
                _ => $"{awaiting} steps are waiting for you",
            };
        }
    }

    /// <summary>
    /// Plain guidance for the operator: how to answer the waiting steps, or that the
    /// runner is still proving them by itself.
    /// </summary>
    public string Guidance =>
        Rows.Any(row => row.Answerable)
            ? "The automation holds each of these steps until you answer. "
                + "Confirm once the work is done. Decline makes no change and stops the steps after it."
            : "RenvaTor is proving this work on the layout by itself. "
                + "If the test cannot tell, the step waits here for your answer.";

    /// <summary>A refusal the build gave on the last press.</summary>
    public string Message => message;

    /// <summary>Whether <see cref="Message"/> has something to show.</summary>
    public bool HasMessage => message.Length > 0;

    /// <summary>Whether the buttons may answer now.</summary>
    public bool CanAnswer => fresh && enabled && !busy && send is not null;

    /// <summary>Confirms a step's prompt.</summary>
    public AsyncRelayCommand<StepConfirmationChoice> ConfirmCommand { get; }

    /// <summary>Declines a step's prompt.</summary>
    public AsyncRelayCommand<StepConfirmationChoice> DeclineCommand { get; }

    /// <summary>
    /// Publishes the build's confirmation questions and the session's answer state.
    /// <paramref name="sender"/> answers one row from this panel; the refusal it returns
    /// stands in the message line. <paramref name="explainer"/> re-words a refusal for the
    /// reader. A changed row set re-renders the rows; everything else just refreshes buttons.
    /// </summary>
    public void Update(
        ImmutableArray<StepConfirmationObservation> rows,
        Guid? session,
        bool isFresh,
        bool canAnswer,
        Func<StepConfirmationObservation, bool, Task<string?>> sender,
        Func<string, string> explainer)
    {
        // Rows is bound to the view, so every change must come from the UI thread.
        Dispatcher.UIThread.VerifyAccess();
        ArgumentNullException.ThrowIfNull(explainer);
        // A default ImmutableArray throws when enumerated, so it is treated as empty.
        var incoming = rows.IsDefault ? ImmutableArray<StepConfirmationObservation>.Empty : rows;
        // Also clears when the session goes to or from null.
        if (session != sessionId) message = ""; // a fresh build wipes the last one's word
        sessionId = session;
        fresh = isFresh;
        enabled = canAnswer;
        send = sender;
        explain = explainer;
        // Rows are rebuilt only when the incoming set differs, so an unchanged update keeps the
        // same choice instances that bound buttons hold and that CanAnswerChoice looks up.
        if (!incoming.SequenceEqual(observed))
        {
            observed = incoming;
            Rows.Clear();
            foreach (var row in incoming) Rows.Add(new StepConfirmationChoice(
                row,
                StepConfirmationText.Title(row),
                StepConfirmationText.Instruction(row),
                StepConfirmationText.ConfirmLabel(row),
                row.Note is { } raw ? StepConfirmationText.Reason(raw, explain) : null));
            // With nothing left waiting, a refusal has no row to refer to.
            if (incoming.IsEmpty) message = "";
        }

        NotifyState();
    }

    /// <summary>
    /// Rows.Contains rejects a choice from an earlier render, so a button left over from a replaced
    /// row set cannot answer.
    /// </summary>
    private bool CanAnswerChoice(StepConfirmationChoice? choice) =>
        CanAnswer && choice is not null && choice.Answerable && Rows.Contains(choice);

    private async Task AnswerAsync(StepConfirmationChoice? choice, bool confirm)
    {
        Dispatcher.UIThread.VerifyAccess();
        Func<StepConfirmationObservation, bool, Task<string?>>? send;
        // Copies the sender into a local so an Update during the await cannot swap it mid-answer,
        // and re-checks the choice because the command can run after the rows or session have
        // changed.
        if (!CanAnswerChoice(choice) || (send = this.send) is null) return;
        // Set and published before the await, so both buttons go disabled and a second press
        // cannot send another answer for any row.
        busy = true;
        message = "";
        NotifyState();
        string? refused;
        var askedSession = sessionId;
        try
        {
            refused = await send(choice!.Row, confirm);
        }
        finally
        {
            // Cleared in finally so a sender that throws does not leave the buttons disabled for
            // good.
            busy = false;
            NotifyState();
        }

        // An answer from a build that has since been replaced has no word for the current one.
        if (sessionId != askedSession) return;
        // A refusal the row already carries as its own note is not repeated in the message line.
        var resubscribed = Rows.Any(row => row.Row.Id == choice!.Row.Id &&
            row.Row.Note == refused);
        // Compares the raw refusal with the raw note, before either is re-worded.
        message = refused is null || resubscribed ? "" : StepConfirmationText.Reason(refused, explain);
        NotifyState();
    }

    private void NotifyState()
    {
        // These properties are computed from Rows and fields, so none raises its own change; every
        // path that alters state must come through here.
        foreach (var property in new[]
        {
            nameof(HasRows), nameof(Heading), nameof(Guidance),
            nameof(Message), nameof(HasMessage), nameof(CanAnswer),
        }) OnPropertyChanged(property);
        // The commands do not watch CanAnswer, so they must be told to re-query CanAnswerChoice.
        ConfirmCommand.NotifyCanExecuteChanged();
        DeclineCommand.NotifyCanExecuteChanged();
    }
}
