using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// ViewModel for the dispatcher radio dialog.
///
/// <para>Push-to-talk: press, speak, release — the captured utterance is
/// routed through <see cref="IDispatcherRadioClient"/> and the dispatcher's
/// reply is appended to the transcript. Typed text goes through the same
/// client, bypassing the voice step.</para>
///
/// <para>Wrong-train guard: the dialog carries the train symbol it was
/// opened for. <see cref="SetTrainSymbol(string?)"/> ignores a null or blank
/// symbol, so an open dialog is never silently re-pointed at nothing.</para>
///
/// <para>While a turn is in flight, push-to-talk and typed sends are
/// ignored.</para>
/// </summary>
public sealed partial class DispatcherRadioViewModel : ObservableObject
{
    private readonly IDispatcherRadioClient _client;

    /// <summary>True between pressing and releasing Talk.</summary>
    [ObservableProperty]
    private bool _isTransmitting;

    /// <summary>True while a turn is in flight (voice or typed).</summary>
    [ObservableProperty]
    private bool _isProcessing;

    /// <summary>
    /// True when the most recent turn reported voice as unavailable. The
    /// typed-input seam then carries the exchange.
    /// </summary>
    [ObservableProperty]
    private bool _voiceUnavailable;

    /// <summary>
    /// Channel heading — "Dispatcher · Ch 1". When voice is unavailable it
    /// appends "(voice unavailable — type your call)".
    /// </summary>
    [ObservableProperty]
    private string _channelLabel = "Dispatcher · Ch 1";

    /// <summary>The train the dialog is bound to.</summary>
    public string? TrainSymbol { get; private set; }

    /// <summary>Transmission log, oldest first ("YOU: …" / "DISP: …").</summary>
    public ObservableCollection<string> Transcript { get; } = [];

    /// <summary>Typed-input buffer.</summary>
    [ObservableProperty]
    private string _pendingTypedMessage = string.Empty;

    public DispatcherRadioViewModel(IDispatcherRadioClient client, string trainSymbol)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        // An empty string passes this check. Turns then do nothing until SetTrainSymbol supplies a
        // non-blank symbol.
        TrainSymbol = trainSymbol ?? throw new ArgumentNullException(nameof(trainSymbol));
    }

    /// <summary>
    /// Updates the bound train. A null or blank symbol leaves the current
    /// binding intact.
    /// </summary>
    public void SetTrainSymbol(string? trainSymbol)
    {
        if (!string.IsNullOrWhiteSpace(trainSymbol))
        {
            TrainSymbol = trainSymbol;
        }
    }

    /// <summary>Clears the binding.</summary>
    public void ClearTrainSymbol() => TrainSymbol = string.Empty;

    /// <summary>
    /// Push-to-talk pressed — open the channel. No-op while a turn is in
    /// flight.
    /// </summary>
    public void PushToTalkDown()
    {
        if (IsProcessing) return;
        IsTransmitting = true;
    }

    /// <summary>
    /// Push-to-talk released — close the channel and run the turn.
    /// Processing always resets, even if the turn throws.
    /// </summary>
    public async Task PushToTalkUpAsync(CancellationToken cancellationToken = default)
    {
        // A release with no matching press is ignored. Because PushToTalkDown refuses while
        // processing, a release during an in-flight turn cannot start a second one.
        if (!IsTransmitting) return;
        IsTransmitting = false;

        // A blank binding, such as the empty string ClearTrainSymbol sets, ends here after the
        // channel is closed, so releasing Talk with no train bound sends nothing and leaves
        // IsProcessing false.
        if (string.IsNullOrWhiteSpace(TrainSymbol)) return;
        // This is set before the await so that PushToTalkDown and typed sends are turned away
        // until the finally block clears it. The flag resets even on cancellation or a client
        // exception.
        IsProcessing = true;
        try
        {
            var turn = await _client.RunRadioTurnAsync(TrainSymbol, cancellationToken);
            AppendTurn(turn);
        }
        finally
        {
            IsProcessing = false;
        }
    }

    /// <summary>
    /// Sends the buffered text transmission.
    /// Empty or whitespace text is a no-op.
    /// </summary>
    [RelayCommand]
    private async Task SendTypedMessageAsync(CancellationToken cancellationToken = default)
    {
        if (IsProcessing) return;
        // The trimmed text is what gets sent. Whitespace-only input becomes empty and is dropped,
        // and the buffer is left as typed.
        var text = PendingTypedMessage?.Trim();
        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(TrainSymbol)) return;

        // The buffer is cleared before the call, so the typed text is gone even if the send throws
        // or is cancelled.
        PendingTypedMessage = string.Empty;
        IsProcessing = true;
        try
        {
            var turn = await _client.SendTypedTransmissionAsync(TrainSymbol, text, cancellationToken);
            AppendTurn(turn);
        }
        finally
        {
            IsProcessing = false;
        }
    }

    private void AppendTurn(DispatcherRadioTurn turn)
    {
        // Either half of a turn may be blank. Blank halves are skipped rather than logged as a
        // bare "YOU: " or "DISP: " line.
        if (!string.IsNullOrWhiteSpace(turn.PlayerText))
        {
            Transcript.Add($"YOU: {turn.PlayerText}");
        }

        if (!string.IsNullOrWhiteSpace(turn.DispatcherReply))
        {
            Transcript.Add($"DISP: {turn.DispatcherReply}");
        }

        // This is overwritten on every turn, so a later turn that reports voice available restores
        // the plain label.
        VoiceUnavailable = turn.VoiceUnavailable;
        ChannelLabel = turn.VoiceUnavailable
            ? "Dispatcher · Ch 1 (voice unavailable — type your call)"
            : "Dispatcher · Ch 1";
    }
}
