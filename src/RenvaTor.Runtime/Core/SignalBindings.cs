/*
 * Picks a signaling system and a method of operation for each requested signal by layering sources
 * that take precedence in turn. The layout default or a single-entry catalog comes first, then
 * operating territory resolution when territories exist, then per-signal JSON authored on
 * signal-band panel cells. Authored cells are gathered into per-node maps first, and the answer
 * for every signal id is then built from the maps. Failures never throw past the layout check;
 * they come back as refusal reason strings on the selection. A topology binding record carries the
 * resulting selection alongside a signal's links.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal static class SignalSystemSelector
{
    internal static IReadOnlyDictionary<Guid, SignalSystemSelection> Select(
        LayoutRuntimeDefinition layout,
        IEnumerable<Guid> signalIds)
    {
        // Territory and panel data from a different layout would yield wrong node mappings, so
        // mixing layouts is rejected outright rather than reported as a refusal.
        if (layout.PanelDocument.LayoutId != layout.LayoutId ||
            layout.OperatingTerritories is { } territories && territories.LayoutId != layout.LayoutId)
            throw new InvalidDataException("Signal configuration belongs to another layout.");
        // Computed once and shared by every signal that has neither a territory result nor an
        // authored override.
        SignalSystemSelection fallback = Default(
            layout.DefaultSignalingSystemCode, layout.SignalingSystems);
        Dictionary<Guid, SignalSystemSelection> authored = [];
        Dictionary<Guid, MethodSelection> methods = [];
        // Several cells can map to one node, so everything is keyed by node, and disagreements are
        // folded into conflict entries below.
        foreach (RuntimePanelCell signal in layout.PanelDocument.TopologyPanels
            .SelectMany(p => p.Cells)
            .Where(c => c.Band == (int)NorraTia.Domain.Enums.RenvaTor.SwitchboardBand.Signal))
        {
            if (string.IsNullOrWhiteSpace(signal.ConfigJson)) continue;
            // Cells without a graph node fall back to their own cell id as the key.
            Guid nodeId = signal.GraphNodeId ?? signal.CellId;
            JsonElement document = RuntimeDefinitionJson.Parse(
                Encoding.UTF8.GetBytes(signal.ConfigJson), 33554432);
            // A literal JSON null means no configuration and records nothing for the node.
            if (document.ValueKind is JsonValueKind.Null) continue;
            SignalSystemSelection selected;
            // Non-object JSON poisons both the system and the method entry for the node.
            if (document.ValueKind is not JsonValueKind.Object)
            {
                selected = new(null, null, SignalSystemSelectionSource.AuthoredSignal,
                    "signal_system_configuration_invalid");
                AddMethod(methods, nodeId, new(null, "operating_method_configuration_invalid"));
            }
            else
            {
                JsonElement method = RuntimeDefinitionJson.Field(document, "methodOfOperationCode");
                if (method.ValueKind is not
                        (JsonValueKind.Null or JsonValueKind.Undefined))
                {
                    // The method code must be a string of at most 512 characters with no control
                    // characters. A whitespace-only string records nothing, and a valid code is
                    // stored trimmed.
                    if (method.ValueKind is not JsonValueKind.String ||
                        method.GetString()!.Length > 512 ||
                        method.GetString()!.Any(char.IsControl))
                        AddMethod(methods, nodeId, new(null, "operating_method_configuration_invalid"));
                    else if (!string.IsNullOrWhiteSpace(method.GetString()))
                        AddMethod(methods, nodeId, new(method.GetString()!.Trim(), null));
                }
                JsonElement value = RuntimeDefinitionJson.Field(
                    document, "signalingSystemCode");
                // A missing, null or empty code leaves the node unrecorded, and so does a
                // whitespace-only code when territories exist. This continue comes after the
                // method was stored, so a method-only cell still counts.
                if (value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ||
                    value.ValueKind is JsonValueKind.String &&
                    (value.GetString()!.Length == 0 ||
                     layout.OperatingTerritories is not null &&
                     string.IsNullOrWhiteSpace(value.GetString())))
                    continue;
                // A string code such as "ABC" is looked up in the catalog, while a number or other
                // kind is refused as invalid.
                selected = value.ValueKind is JsonValueKind.String
                    ? Resolve(
                        value.GetString()!, layout.SignalingSystems,
                        SignalSystemSelectionSource.AuthoredSignal)
                    : new(null, null, SignalSystemSelectionSource.AuthoredSignal,
                        "signal_system_configuration_invalid");
            }
            // Codes compare case-insensitively, so "ABC" and "abc" agree while "ABC" and "XYZ"
            // conflict. The conflict entry has a null code and a reason no new entry can carry, so
            // it stays sticky for later cells.
            if (authored.TryGetValue(nodeId, out SignalSystemSelection prior) &&
                (!string.Equals(
                     prior.RequestedCode, selected.RequestedCode,
                     StringComparison.OrdinalIgnoreCase) ||
                 prior.RefusalReason != selected.RefusalReason))
                selected = new(null, null, SignalSystemSelectionSource.AuthoredSignal,
                    "signal_system_configuration_conflict");
            authored[nodeId] = selected;
        }
        return new ReadOnlyDictionary<Guid, SignalSystemSelection>(signalIds
            .Distinct()
            .ToDictionary(
                id => id,
                signal =>
                {
                    // Authored maps are keyed by node, so each signal id is first translated to
                    // its node.
                    Guid node = SignalIdentities.For(layout).NodeOf(signal);
                    SignalSystemSelection chosen = fallback;
                    string? method = null, methodReason = null;
                    SignalSystemSelectionSource methodSource =
                        SignalSystemSelectionSource.Unspecified;
                    // With territories, the fallback is replaced wholesale. A territory refusal
                    // becomes both the system refusal and the method refusal.
                    if (layout.OperatingTerritories is { } scope)
                    {
                        OperatingTerritorySelection selection =
                            scope.Resolve(node, layout.DefaultSignalingSystemCode);
                        chosen = selection.RefusalReason is null
                            ? selection.SignalingSystemCode is null
                                ? SignalSystemSelection.Unspecified
                                : Resolve(
                                    selection.SignalingSystemCode, layout.SignalingSystems,
                                    selection.RulebookSource)
                            : new(
                                null, null, SignalSystemSelectionSource.Unspecified,
                                selection.RefusalReason);
                        method = selection.MethodOfOperationCode;
                        methodSource = selection.MethodSource;
                        methodReason = selection.RefusalReason;
                    }
                    // An authored per-signal entry, including an invalid or conflict one,
                    // overrides the territory or fallback result.
                    chosen = authored.GetValueOrDefault(node, chosen);
                    // An authored method likewise overrides the territory method, source and
                    // reason.
                    if (methods.TryGetValue(node, out MethodSelection authoredMethod))
                    {
                        method = authoredMethod.Code;
                        methodReason = authoredMethod.Reason;
                        methodSource = SignalSystemSelectionSource.AuthoredSignal;
                    }
                    // A signal left with neither a method nor a reason is marked unbound. This is
                    // the case, for example, with no territories and no authored method.
                    return chosen with
                    {
                        MethodOfOperationCode = method,
                        MethodSource = methodSource,
                        MethodRefusalReason = methodReason ??
                            (method is null
                                ? "operating_method_unbound"
                                : null),
                    };
                }));
        // Same sticky conflict rule as for systems: differing reasons or case-insensitively
        // differing codes collapse to a conflict entry.
        void AddMethod(
            Dictionary<Guid, MethodSelection> map,
            Guid id, MethodSelection method)
        {
            if (map.TryGetValue(id, out MethodSelection prior) &&
                (prior.Reason != method.Reason ||
                 !string.Equals(prior.Code, method.Code,
                     StringComparison.OrdinalIgnoreCase)))
                method = new(null, "operating_method_configuration_conflict");
            map[id] = method;
        }
    }
    /// <summary>
    /// A trimmed non-empty layout code is resolved against the catalog. Otherwise an empty catalog
    /// gives Unspecified, one system is taken implicitly, and two or more are refused as ambiguous.
    /// </summary>
    internal static SignalSystemSelection Default(
        string authored, SignalingCatalog catalog)
    {
        string code = authored.Trim();
        return code.Length > 0
            ? Resolve(code, catalog, SignalSystemSelectionSource.AuthoredLayout)
            : catalog.Systems.Count switch
            {
                0 => SignalSystemSelection.Unspecified,
                1 => new(
                    null, catalog.Systems.Values.Single().Code,
                    SignalSystemSelectionSource.SingleCatalog, null),
                _ => new(
                    null, null, SignalSystemSelectionSource.Unspecified,
                    "signal_system_default_ambiguous"),
            };
    }
    /// <summary>
    /// The requested code is kept even when lookup fails, so a refusal still shows what was asked
    /// for. On success the resolved code is the catalog entry's own Code.
    /// </summary>
    private static SignalSystemSelection Resolve(
        string code, SignalingCatalog catalog,
        SignalSystemSelectionSource source)
    {
        SignalingSystemDefinition? loaded = catalog.Find(code);
        return loaded is null
            ? new(code, null, source, "signal_system_not_loaded")
            : new(code, loaded.Code, source, null);
    }
    /// <summary>
    /// Holds either a trimmed code or a refusal reason; the constructions above never set both.
    /// </summary>
    private sealed record MethodSelection(string? Code, string? Reason);
}
/// <summary>
/// Links a signal node to its mast, next signal, protecting block and protected turnouts.
/// SystemSelection defaults to Unspecified until a selection is assigned.
/// </summary>
internal sealed record SignalTopologyBinding(Guid SignalNodeId, Guid? MastId,
    Guid? NextSignalNodeId, Guid? ProtectingBlockId,
    IReadOnlyList<string> ProtectedTurnoutIds, int HeadCount, bool IsDistant,
    IReadOnlyList<SignalRelation> Relations,
    IReadOnlyList<SignalTopologyIssue> Issues)
{
    internal SignalSystemSelection SystemSelection { get; init; } =
        SignalSystemSelection.Unspecified;

    internal bool IsAbsolute { get; init; }
    internal SignalLogicKind SignalLogic { get; init; }
    internal SignalAttachmentDefinition Attachment { get; init; }
    internal bool IsVirtual { get; init; }
    internal bool IsInternal { get; init; }
    internal Guid? GraphNodeId { get; init; }
}
