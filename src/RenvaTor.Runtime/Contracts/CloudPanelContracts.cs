namespace RenvaTor.Runtime.Contracts;

using System.Collections.Immutable;

/// <summary>
/// One officially APPROVED calendar event as of the calendar snapshot <em>date</em> (the context window the calendar is reproducing). When/What are sourced from Cloud-side workflow / authority rows (case deposit-due, hearing scheduled, protected-status review due, etc.) plus the built-in federal-fiscal-year boundary calendar — Spectre must not invent dates, names, or deadlines. <see cref="IsApprox"/> is true when the row is an estimate (e.g. derived from another input rather than an explicit app record) and the panel must mark the row visibly as "(approx)" / "estimate".
/// </summary>
public sealed record CloudPanelCalendarEvent(
    string When,
    string What,
    string Tag,
    bool IsApprox);

/// <summary>
/// One label / value pair in a decision modal's facts list. Both are CLOUD-rendered, deterministic strings. The Spectre panel renders `Label` and `Value` exactly; it never composes either text.
/// </summary>
public sealed record CloudPanelFact(
    string Label,
    string Value);

/// <summary>
/// One posture action the operator can take on a *decision row*. `Decision` is the closed canonical token (<c>open</c>, <c>defer_88_hour</c>, <c>defer_quarter</c>, <c>refer_board</c>, <c>resolve</c>, <c>dismiss</c>, <c>view_history</c>) sent to <see cref="RenvaTorRuntimeApiRoutes.DecisionAct"/>; the Cloud refuses anything outside the canonical vocabulary, so a stale Spectre TUI cannot post an unknown token. `Label` is the human-readable button text the modal renders next to a number key (e.g. "1"); the modal composes the keystroke itself — it does not let Cloud change WHICH key maps to an action.
/// <para>
/// `IsPrimary` is true for the action a normal (non-affected user, non-emergency) operator would take first on the related row. The panel may render a suggestion cue from this; it must NEVER auto-post the primary action without an explicit operator confirm — that is what `UnifiedChainOrchestrator.DecisionPolicyNote` is documented to enforce on the Cloud side, and the panel must not bypass it.
/// </para>
/// </summary>
public sealed record CloudPanelDecisionAction(
    string Decision,
    string Label,
    bool IsPrimary);

/// <summary>
/// Detail of one decision row for the decision modal (the operator pressed Enter on a backlog row). The Cloud has rehydrated the underlying `DecisionRequestHistory` row by <see cref="Id"/>; the panel renders it as title + body + facts + actions. Per the v11 frontend invariants, every label, body line, and fact value in this record is Cloud-rendered; the panel never composes "decision-needed at", "rule: …", or any other decision-domain string.
/// <para>
/// `Actions` carries the canonical posture buttons. Emergency stays absent until reconciled officer/admin/supervisory authority exists. When an action is genuinely unavailable (e.g. `view_history` without a payload in this snapshot) the action is omitted and the reason is captured in `ActionsUnavailableReason`. Per the v11 runtime invariants ("advertise only archived capabilities; advance no candidate capabilities"), the panel must not invent actions outside this set.
/// </para>
/// <para>
/// `SeverityLabel` is the display label for the rail-status chip the caller derived from `DecisionRow.Severity` via the closed canonical severity vocabulary. `AuthorityNote` carries any decision-advisory line the Cloud wants to surface inside the modal verbatim — the panel makes no further judgement on top of it.
/// </para>
/// </summary>
public sealed record CloudPanelDecisionDetail(
    Guid Id,
    string Tag,
    string Title,
    string Body,
    string SeverityLabel,
    ImmutableArray<CloudPanelFact> Facts,
    ImmutableArray<CloudPanelDecisionAction> Actions,
    bool IsApprox,
    string? ActionsUnavailableReason,
    string? AuthorityNote);

/// <summary>
/// Display DTO for one Board-escalation referral inside the rail Spectre decision modal. Mirrors the <c>RenvaTor.Runtime.BoardReferrals.BoardReferral</c> wire shape exactly so the panel can render a section/referral pair without re-decoding the Cloud JSON. <see cref="ReferredInFiscalQuarter"/> is the canonical "first-date / (national boundary)" string the Cloud rendered (see <c>FiscalCalendar.RenderBoundary</c>); the panel passes the string through verbatim. <see cref="ReferralNote"/> / <see cref="Outcome"/> are the Cloud-rendered note / outcome text or null.
/// </summary>
public sealed record CloudPanelBoardReferral(
    Guid Id,
    string SubjectTag,
    Guid SubjectId,
    string? Title,
    string ReferredAt,
    string ReferredInFiscalQuarter,
    string? ReferralNote,
    string Status,
    string? Outcome);
