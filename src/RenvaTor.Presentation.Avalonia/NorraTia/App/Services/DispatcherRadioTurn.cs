/*
 * Holds one dispatcher radio exchange: player text, reply, and a voice-unavailable flag.
 */
namespace NorraTia.App.Services;

public sealed record DispatcherRadioTurn(string PlayerText, string DispatcherReply, bool VoiceUnavailable)
{
    /// <summary>
    /// Both texts are empty, with the flag set.
    /// </summary>
    public static DispatcherRadioTurn Unavailable() => new(string.Empty, string.Empty, true);
}
