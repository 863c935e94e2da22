using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>The active layout a roster read is scoped to. Both members identify the same layout (non-null together, or both null when no layout is open — the doctrine-honest "no layout open" answer, never a default-layout guess). The binding decodes it from the inert `RosterListPayload` `<data layoutId="…" layoutName="…">` attributes. This is a decoded value object — it carries no authority and no RosterListPayload reference (seams stay byte-identity-compatible; the binding decodes the server-owned wire contract, ADR-067 / Client-OS-Doctrine.md §3).</summary>
public sealed partial record RosterLayoutScope(Guid? LayoutId, string? LayoutName)
{
    /// <summary>A scope naming no open layout (both members null) — the honest "no layout open" answer shape an empty roster read carries rather than a guessed layout.</summary>
    public static RosterLayoutScope NoLayoutOpen { get; } = new RosterLayoutScope(null, null);
}

/// <summary>One vehicle of a consist: the rolling stock it refers to, its DCC address, its position in the consist and whether it faces forward.</summary>
public sealed record RosterConsistMember(Guid RollingStockId, int DccAddress, int Position, bool FacingForward);

/// <summary>
/// Read-side seam for the assignment-surface's NPC/Crew Roster and the Rolling Stock track panel.
/// A presentation binding decodes the server-owned, inert <c>RosterListPayload</c>/<c>RollingStockListPayload</c>
/// reads (ADR-067 / Client-OS-Doctrine.md §3) into the display shape this seam names; the view-model composes
/// it onto the View. Keeping this interface free of any <c>RosterListPayload</c>/<c>RollingStockListPayload</c>
/// reference keeps the seam surface byte-identity-compatible (the same compatibility property
/// NorraTia.Runtime.Contracts holds).
/// </summary>
public interface IRosterCatalog
{
    /// <summary>
    /// Neither list read has a default body, so every implementation must supply both. The two
    /// properties below do have default bodies that return null, so an implementation that never
    /// overrides them always reports no truncation and no layout scope.
    /// </summary>
    Task<IReadOnlyList<RosterItem>> ListRollingStockAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The token defaults to none, so a caller that omits it cannot cancel the consist read.
    /// </summary>
    Task<IReadOnlyList<RosterConsist>> ListConsistsAsync(CancellationToken cancellationToken = default);

    /// <summary>The truncation the most recent rolling-stock read observed, or null when that read carried no truncation (or no rolling-stock read ran yet). The real seam writes it from the decoded read's inert <c>RollingStockTruncation</c> component (ADR-067).</summary>
    RosterTruncation LastRollingStockTruncation => null;

    /// <summary>The active layout the most recent read (rolling stock and/or NPC personas) was scoped to, or null when that read carried no scope (or no read ran yet). The real seam writes it from the decoded reads' inert <c>RosterListPayload</c>/<c>RollingStockListPayload</c> <c>&lt;data layoutId="…" layoutName="…"&gt;</c> component (ADR-067).</summary>
    RosterLayoutScope LastLayoutScope => null;
}
