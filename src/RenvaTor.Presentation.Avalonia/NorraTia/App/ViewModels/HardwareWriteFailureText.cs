using System;
using System.Collections.Generic;

namespace NorraTia.App.ViewModels;

/// <summary>
/// User-facing words for the LAN write failures the engine reports under the
/// <c>local_hardware_</c> family, shared by every page that saves its layout
/// hardware: list, choose and transports.
///
/// Each failure arrives as <c>local_hardware_&lt;code&gt; &lt;engine sentence&gt;</c> and
/// stops the write before disk, so a save that surfaces it changed nothing on the
/// layout. Every registered code is still named here, because the engine's own
/// sentence only ever came with it: absent an entry the same save simply reported
/// failure and named no cause.
///
/// Codes arrive from another process, so the lookup is case-insensitive.
/// </summary>
public static class HardwareWriteFailureText
{
    /// <summary>Family prefix every one of the consumer's reason tokens carries.</summary>
    private const string FamilyPrefix = "local_hardware_";

    /// <summary>
    /// Keys carry the full family prefix. The case-insensitive comparer matches a code whatever
    /// case the engine sends.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Sentences =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["local_hardware_operating_session_active"] =
                "The engine won't change hardware while an operating session is running. End the session first, then save this connection",
            ["local_hardware_track_power_on"] =
                "The engine won't change hardware while track power is on. Turn track power off first, then save this connection",
            ["local_hardware_track_power_unknown"] =
                "The engine can't confirm track power is off, so it won't change hardware. Connect the command station or turn track power off, then try again",
            ["local_hardware_manifest_invalid"] =
                "The layout's stored hardware list has an entry the engine can't accept, so no hardware change was saved. Send us the log if this repeats",
            ["local_hardware_connection_not_found"] =
                "That connection no longer exists on the mounted layout. Refresh this page and try again",
        };

    /// <summary>
    /// A presentable message for a LAN write failure, or <c>null</c> when the reason is
    /// not one of the consumer's so the caller keeps its own generic notification. The
    /// engine sentence is appended because it says what to do next.
    /// </summary>
    public static string? Describe(string? reason)
    {
        // The reason may carry stray whitespace, so this method trims too: a correct
        // token must not fall through to the verbatim branch because of it.
        var candidate = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        // Null, empty or whitespace-only input returns null, and the caller keeps its generic
        // notification.
        if (candidate is null)
        {
            return null;
        }

        // The first space splits code from engine sentence. "local_hardware_track_power_on Power
        // is on" gives code "local_hardware_track_power_on" and sentence "Power is on".
        var separator = candidate.IndexOf(' ');
        var code = separator < 0 ? candidate : candidate[..separator];
        var engineSentence = separator < 0 ? string.Empty : candidate[(separator + 1)..].Trim();

        // Only codes in this family are described. Any other reason returns null.
        if (!code.StartsWith(FamilyPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A family code with no entry still gets a message that names the code, so an unregistered
        // code is never silent.
        var message = Sentences.TryGetValue(code, out var sentence)
            ? sentence + " (" + code + ")"
            : "The engine refused this hardware change (" + code + "). Try again, and send us the log if it repeats";

        // For the example above: "…then save this connection (local_hardware_track_power_on).
        // Power is on".
        return engineSentence.Length == 0 ? message : message + ". " + engineSentence;
    }
}
