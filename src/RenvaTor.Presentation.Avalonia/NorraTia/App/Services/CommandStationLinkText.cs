using System;
using System.Collections.Generic;

namespace NorraTia.App.Services;

/// <summary>
/// The sentence a dead command-station link shows, and nothing else it produces.
/// </summary>
public static class CommandStationLinkText
{
    public const string Headline = "COMMAND STATION OFFLINE";

    /// <summary>
    /// What a cab running on may not assume, stated once so every caller ships the same sentence.
    /// </summary>
    public const string Consequence =
        "Throttle commands are refused here until the link is back, because nothing sent from this cab would reach the locomotive.";

    /// <summary>
    /// The sentence for the given link state.
    /// </summary>
    /// <param name="commandStationName">The name the layout's command station announced when it was provisioned; blank is fine.</param>
    /// <param name="commandStationState">
    /// The host's own state token: awaiting_provisioning | connecting | connected | disconnected | error.
    /// Blank, or anything this table does not recognise, yields a sentence that still names the station.
    /// </param>
    /// <remarks>
    /// <paramref name="commandStationState"/> is compared case-insensitively.
    /// </remarks>
    public static string Describe(string? commandStationName, string? commandStationState)
    {
        var stateToken = string.IsNullOrWhiteSpace(commandStationState) ? "unreported" : commandStationState.Trim();
        var name = string.IsNullOrWhiteSpace(commandStationName) ? "The command station" : "Command station '" + commandStationName!.Trim() + "'";

        Sentences.TryGetValue(stateToken, out var sentence);

        return $"{Headline}: {name} {sentence ?? UnknownStateSentence} ({stateToken}). {Consequence}";
    }

    private static readonly IReadOnlyDictionary<string, string> Sentences =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["awaiting_provisioning"] = "has not been set up yet. Finish hardware setup for this layout, then come back to the cab",
            ["connecting"] = "is still coming up. Give it a moment; the cab goes live on its own once the link is made",
            ["error"] = "reported a fault. Check its power and its cable to this computer, then reconnect it",
            ["disconnected"] = "is disconnected. Check its power and its cable to this computer, then reconnect it",
        };

    private const string UnknownStateSentence =
        "is not usable, and the layout host did not name a state this app recognises. Check its power and its cable to this computer, then reconnect it";
}
