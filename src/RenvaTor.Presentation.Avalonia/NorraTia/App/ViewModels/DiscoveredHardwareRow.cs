using System;
using System.Collections.Immutable;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>One known concept a discovered candidate can be bound to.</summary>
public sealed record DiscoveredHardwareTarget(Guid TargetId, string Label, string Detail)
{
    /// <summary>"Label · Detail", or just the label when there is no detail.</summary>
    public override string ToString()
        => Detail.Length == 0 ? Label : $"{Label} · {Detail}";
}

/// <summary>One discovered candidate as a row the operator decides.</summary>
public sealed partial class DiscoveredHardwareRow : ObservableObject
{
    public DiscoveredHardwareRow(
        HardwareLearnStoreCandidate candidate,
        string source,
        string question,
        ImmutableArray<DiscoveredHardwareTarget> targets,
        bool canCreate)
    {
        CandidateId = candidate.CandidateId;
        Kind = candidate.Kind;
        HeardAddress = candidate.CanonicalAddress is { Length: > 0 }
            ? $"{candidate.ProtocolAddress} · {candidate.CanonicalAddress}"
            : candidate.ProtocolAddress;
        Source = source;
        // For example, 3 observations at 0.85 confidence give "3 × 85%"; the exact percent format
        // depends on the current culture.
        Observations = $"{candidate.ObservationCount} × {candidate.Confidence:P0}";
        // A default or empty array yields an empty string.
        Evidence = candidate.EvidenceSources.IsDefaultOrEmpty
            ? ""
            : string.Join(", ", candidate.EvidenceSources);
        OpenQuestion = question;
        Targets = targets;
        CanCreate = canCreate;
        Bound = candidate.Bound;
        var suggested = candidate.Suggested;
        // The suggested target is preselected only when it appears in targets; otherwise nothing
        // is selected. The backing field is set directly, so no change notifications fire during
        // construction.
        _selectedTarget = suggested is null
            ? null
            : targets.FirstOrDefault(row => row.TargetId == suggested.TargetId);
        // Rows start included, so each one counts as unresolved until the operator answers or
        // excludes it.
        _include = true;
    }

    public Guid CandidateId { get; }

    /// <summary>The candidate's kind as reported by the learn store.</summary>
    public string Kind { get; }

    /// <summary>What the operator sees on the wire; the canonical form rides along when the transport has one.</summary>
    public string HeardAddress { get; }

    /// <summary>Where the words came from, as supplied by the caller.</summary>
    public string Source { get; }

    /// <summary>"{count} × {confidence}" — the same figures the store reports, carried through so a repeat has visible weight.</summary>
    public string Observations { get; }

    public string Evidence { get; }

    /// <summary>The question for the unknown variant — empty for a concept already named.</summary>
    public string OpenQuestion { get; }
    public bool HasOpenQuestion => OpenQuestion.Length > 0;

    public ImmutableArray<DiscoveredHardwareTarget> Targets { get; }
    public bool HasTargets => !Targets.IsDefaultOrEmpty;

    public bool CanCreate { get; }

    /// <summary>The concept this candidate already resolves to.</summary>
    public HardwareLearnBoundTarget? Bound { get; }
    public bool IsBound => Bound is not null;
    /// <summary>
    /// Falls back to "Bound" when the bound label is empty.
    /// </summary>
    public string BoundLabel => Bound is null ? "" : Bound.Label.Length > 0 ? Bound.Label : "Bound";
    public bool NeedsPosition => Bound is { Placed: false };

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsResolved))]
    private bool _include;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsResolved))]
    private DiscoveredHardwareTarget? _selectedTarget;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsResolved))]
    private bool _rejected;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsResolved)), NotifyPropertyChangedFor(nameof(IsCreating))]
    private string _createName = "";

    [ObservableProperty]
    private string _refusal = "";
    public bool HasRefusal => Refusal.Length > 0;

    /// <summary>
    /// HasRefusal is computed, so it needs its own notification whenever Refusal changes.
    /// </summary>
    partial void OnRefusalChanged(string value) => OnPropertyChanged(nameof(HasRefusal));

    /// <summary>
    /// A name of only whitespace does not count, and without CanCreate a typed name is ignored.
    /// </summary>
    public bool IsCreating => CanCreate && CreateName.Trim().Length > 0;

    /// <summary>A row the operator has marked include has answered its question — anything else is deferred, not decided.</summary>
    public bool IsResolved => !Include || Rejected || SelectedTarget is not null || IsCreating;

    /// <summary>The runtime decision request, or <see langword="null"/> for a row left deferred.</summary>
    public HardwareLearnDecisionInput? Decision()
    {
        if (!Include)
        {
            return null;
        }
        // Order sets precedence: rejection wins over a create name, and a create name wins over a
        // selected target.
        if (Rejected)
        {
            return new HardwareLearnDecisionInput(CandidateId, "Rejected", null, null);
        }
        if (IsCreating)
        {
            return new HardwareLearnDecisionInput(CandidateId, "Create", null, null)
            {
                CreateName = CreateName.Trim(),
            };
        }
        // An included, unrejected row with no create name and no selected target also returns
        // null, so it is sent on exactly like an excluded row.
        return SelectedTarget is { } target
            ? new HardwareLearnDecisionInput(CandidateId, "Accepted", null, target.TargetId)
            : null;
    }
}
