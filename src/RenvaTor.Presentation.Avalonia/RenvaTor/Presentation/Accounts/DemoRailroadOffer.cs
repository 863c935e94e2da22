using System;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>What the add-demo-railroad control offers for an organization: nothing, the offer to
/// try one, or the choice between opening it and resetting it.</summary>
public enum DemoRailroadChoice
{
    None,
    Try,
    OpenOrReset,
}

/// <summary>The demo railroad seed in account terms: when the offer to add one appears, and what
/// a refusal of the request means, in words that do not blame the wrong person. A refusal names
/// what the person can do, whether it is something they were told or something they can redo; a
/// refusal the engine was not told about is never a claim that the website refused, because a
/// request whose answer was lost may have landed and may be retried.</summary>
public static class DemoRailroadOffer
{
    /// <summary>The action that asks the website to add the demo railroad.</summary>
    public const string TryLabel = "Try a demo railroad";

    /// <summary>The action that opens a demo railroad the organization already has.</summary>
    public const string OpenLabel = "Open the demo railroad";

    /// <summary>The action that restores the demo railroad to how it started.</summary>
    public const string ResetLabel = "Reset the demo railroad";

    /// <summary>
    /// Shown with the Try choice, which For offers only when the organization has no layouts at
    /// all.
    /// </summary>
    public const string TryText =
        "No layout yet? Try the demo railroad: a small HO loop with a passing siding, a spur, "
        + "signals and two locomotives, ready to run as a simulation with no hardware. "
        + "RenvaTor adds it to your organization on the website and opens it here.";

    public const string ChoicesText =
        "Your organization has the demo railroad. Open it as it is, or reset it to how it "
        + "started, with both trains back at their starting positions.";

    public const string ResetConfirmText =
        "Reset the demo railroad? The website replaces it with a fresh copy, so any changes made "
        + "to it are lost. Your other layouts are not touched.";

    public const string NotListed =
        "The demo railroad was added to your organization, but the list of layouts did not show "
        + "it yet. Choose Refresh cloud layouts to see it.";

    /// <summary>The offer for an organization's layouts, or nothing when they are not known.</summary>
    public static DemoRailroadChoice For(ImmutableArray<CloudLayoutSummary> layouts, bool listed) =>
        listed && !layouts.IsDefault
            ? layouts.IsEmpty ? DemoRailroadChoice.Try
            : layouts.Any(IsDemoName) ? DemoRailroadChoice.OpenOrReset
            : DemoRailroadChoice.None
            : DemoRailroadChoice.None;

    /// <summary>Whether a layout in the list is the demo railroad, which the website names "Demo
    /// Railroad" (trimmed and rendered without regard for case) and identifies from that name.</summary>
    public static bool IsDemoName(CloudLayoutSummary row) =>
        string.Equals(row.Name.Trim(), "Demo Railroad", StringComparison.OrdinalIgnoreCase);

    /// <summary>The status text for a completed request, naming what the website did.</summary>
    public static string Opening(string outcome) =>
        outcome switch
        {
            "created" => "The demo railroad was added to your organization. Opening it now.",
            "reset" => "The demo railroad was reset to how it started. Opening it now.",
            _ => "Opening the demo railroad.",
        };

    /// <summary>The words for a demo railroad request the website did not complete, naming what
    /// can be done about it and never blaming someone for a condition they did not cause.</summary>
    public static string Refusal(string? reason, string? websiteMessage, string askAgain) =>
        reason switch
        {
            "plan_layout_limit" => websiteMessage
                ?? "Your plan has no room for another layout, so the demo railroad was not added. "
                    + "Remove a layout on the website, or choose a plan with more layouts, then "
                    + "add the demo railroad.",
            "demo_session_active" =>
                "A session is running on the demo railroad, so it was not reset. End that session, "
                    + "then reset the demo railroad.",
            "demo_graph_not_derived" =>
                "The demo railroad is on your organization, but its track plan is not ready yet. "
                    + "Choose " + askAgain + " again to finish preparing it.",
            "organization_required" =>
                "Choose an organization first, then add the demo railroad.",
            "demo_seed_failed" => websiteMessage
                ?? "The website could not add the demo railroad. Nothing was changed.",
            "demo_railroad_unsupported" =>
                "This website does not offer the demo railroad yet. Create a layout on the website instead.",
            "cloud_unavailable" or
            "account_outcome_uncertain" or
            "demo_railroad_uncertain" or
            "account_request_interrupted" =>
                "The website did not answer, so it is not known whether the demo railroad was "
                    + "added. Choose Refresh cloud layouts to see your organization's layouts.",
            "auth_organization_not_permitted" =>
                "Your account cannot add layouts to this organization, so the demo railroad was "
                    + "not added. An owner or administrator of the organization can add it on the "
                    + "website.",
            "auth_rate_limited" =>
                "The website is limiting requests. Wait a minute, then choose " + askAgain + " again.",
            "auth_account_changed" =>
                "Your account changed while the demo railroad was being added. Choose your "
                    + "organization again to see its layouts.",
            "account_unpaired" or "auth_access_rejected"
                or "auth_required" =>
                "Sign in again to add the demo railroad.",
            "account_busy" or "organization_acquisition_busy" =>
                "RenvaTor is finishing another request. When it is done, choose " + askAgain + ".",
            "account_stopping" or "account_disconnected" =>
                "RenvaTor's engine is not running, so the demo railroad was not added.",
            "account_cloud_not_configured" =>
                "No website is configured for this installation, so the demo railroad cannot be added.",
            "cloud_invalid_response" or "account_payload_invalid" =>
                "The website's answer could not be read, so the demo railroad may or may not have "
                    + "been added. Choose Refresh cloud layouts to see your organization's layouts.",
            _ => "The demo railroad was not added (" + (reason ?? "no reason given") + ").",
        };
}
