/*
 * Reads a signal mast's aspect logic and its attachment from a JSON definition row, and refuses
 * any malformed field with an InvalidDataException instead of guessing. Read needs the set of
 * declared node ids and the mast's head count, which it uses to check node references and head-leg
 * ordinals. Its helpers OptionalId, OptionalNode and OptionalWord treat an absent or null field as
 * missing and refuse one that is present but unusable. SignalAttachmentObservations turns a
 * binding's attachment into the contract observation. SignalCalculationContext holds the inputs
 * that signal behaviour is calculated from, with defaults for each.
 */
using System.Text.Json;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Where a mast sits against its cell, as reconciled from the import and the signal form. A
/// signal whose cell abuts no node carries no attachment, and every reading of it is unchanged.
/// </summary>
internal sealed record SignalAttachmentDefinition(
    SignalAttachmentRole Role,
    Guid? BlockMarkerCellId,
    Guid? BlockNodeId,
    string? BlockEnd,
    Guid? SwitchCellId,
    Guid? SwitchNodeId,
    string? SwitchLeg,
    IReadOnlyList<SignalHeadLegDefinition> HeadLegs,
    string Source,
    string? Protects = null)
{
    /// <summary>
    /// These are the canonical spellings stored on the record. Input is matched ignoring case, but
    /// the constant is what gets kept, so "end1" is stored as "End1" and later code can compare
    /// exactly.
    /// </summary>
    internal const string End1 = "End1";
    internal const string End2 = "End2";
    internal const string Derived = "Derived";
    internal const string Owner = "Owner";

    /// <summary>
    /// ReadLogic matches these words ignoring case, so "imported" reads as Imported.
    /// </summary>
    internal const string ImportedLogic = "Imported";
    internal const string RenvaTorLogic = "RenvaTor";

    /// <summary>
    /// A protected side is stored as the token taken from this array, not as the input text, so
    /// "ne" becomes "NE". Any text outside these eight is refused.
    /// </summary>
    private static readonly string[] CompassTokens = ["E", "NE", "N", "NW", "W", "SW", "S", "SE"];

    /// <summary>
    /// The aspect logic a signal uses. Imported logic is read as such; RenvaTor, or no kind
    /// at all, names RenvaTor's own logic. An unknown kind is a refusal, because a package
    /// cannot be silently read as the other logic.
    /// </summary>
    internal static SignalLogicKind ReadLogic(JsonElement row)
    {
        var logic = RuntimeDefinitionJson.Field(row, "signalLogic");
        if (logic.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return SignalLogicKind.RenvaTor;
        }
        // A present value that is not a string, such as a number or true, gets no kind and is
        // refused below. Only an absent or null field defaults to RenvaTor.
        string? kind = logic.ValueKind == JsonValueKind.String ? logic.GetString() : null;
        // When the value was not a string, kind is null and matches neither word, so it reaches
        // the throw.
        if (string.Equals(kind, ImportedLogic, StringComparison.OrdinalIgnoreCase))
        {
            return SignalLogicKind.Imported;
        }
        if (string.Equals(kind, RenvaTorLogic, StringComparison.OrdinalIgnoreCase))
        {
            return SignalLogicKind.RenvaTor;
        }
        throw new InvalidDataException("Signal mast logic is unknown.");
    }

    /// <summary>
    /// The mast's declared attachment, or null when the row declares none.
    /// </summary>
    internal static SignalAttachmentDefinition? Read(
        JsonElement row,
        IReadOnlySet<Guid> nodeIds,
        int headCount)
    {
        var attachment = RuntimeDefinitionJson.Field(row, "attachment");
        // An absent or null attachment means the mast abuts no node. Any other non-object value,
        // such as an array or a string, is refused.
        if (attachment.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }
        if (attachment.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Signal mast attachment must be an object.");
        }
        var roleText = RuntimeDefinitionJson.Text(attachment, "role", "");
        SignalAttachmentRole role;
        // The role text is compared with the enum member names ignoring case. Text that matches
        // none of Exit, Entry or Approach is refused.
        if (roleText.Equals(nameof(SignalAttachmentRole.Exit), StringComparison.OrdinalIgnoreCase))
        {
            role = SignalAttachmentRole.Exit;
        }
        else if (roleText.Equals(nameof(SignalAttachmentRole.Entry), StringComparison.OrdinalIgnoreCase))
        {
            role = SignalAttachmentRole.Entry;
        }
        else if (roleText.Equals(nameof(SignalAttachmentRole.Approach), StringComparison.OrdinalIgnoreCase))
        {
            role = SignalAttachmentRole.Approach;
        }
        else
        {
            throw new InvalidDataException("Signal mast attachment role is unknown.");
        }

        // The source, like the role, is refused unless it is exactly one of Derived or Owner,
        // ignoring case.
        var sourceText = RuntimeDefinitionJson.Text(attachment, "source", "");
        string source;
        if (sourceText.Equals(Derived, StringComparison.OrdinalIgnoreCase))
        {
            source = Derived;
        }
        else if (sourceText.Equals(Owner, StringComparison.OrdinalIgnoreCase))
        {
            source = Owner;
        }
        else
        {
            throw new InvalidDataException("Signal mast attachment source is unknown.");
        }

        var blockMarkerCellId = OptionalId(attachment, "blockMarkerCellId");
        var blockNodeId = OptionalNode(attachment, "blockNodeId", nodeIds);
        var blockEndText = RuntimeDefinitionJson.Text(attachment, "blockEnd", "");
        string? blockEnd;
        // An empty block end means none was given. Only End1 or End2 is accepted besides that.
        if (blockEndText == "")
        {
            blockEnd = null;
        }
        else if (blockEndText.Equals(End1, StringComparison.OrdinalIgnoreCase))
        {
            blockEnd = End1;
        }
        else if (blockEndText.Equals(End2, StringComparison.OrdinalIgnoreCase))
        {
            blockEnd = End2;
        }
        else
        {
            throw new InvalidDataException("Signal mast attachment block end is unknown.");
        }

        var switchCellId = OptionalId(attachment, "switchCellId");
        var switchNodeId = OptionalNode(attachment, "switchNodeId", nodeIds);
        // The switch leg is any word that passes OptionalWord's limits. Its value is not checked
        // against a fixed list.
        var switchLeg = OptionalWord(attachment, "switchLeg", "Signal mast attachment switch leg is invalid.");

        // A block or a switch counts as named when either its marker cell or its node is given.
        // For example, an Exit that carries only blockMarkerCellId passes the check below.
        var blocked = blockMarkerCellId is not null || blockNodeId is not null;
        var switched = switchCellId is not null || switchNodeId is not null;
        // This reads as (role is Exit or Entry) && !blocked. An Entry that names neither a block
        // cell nor a block node is refused. An Approach that names a block but no switch fails the
        // next check.
        if (role is SignalAttachmentRole.Exit or SignalAttachmentRole.Entry && !blocked)
        {
            throw new InvalidDataException(
                "Signal mast attachment at a block end names no block.");
        }
        if (role == SignalAttachmentRole.Approach && !switched)
        {
            throw new InvalidDataException(
                "Signal mast attachment approaching a switch names no switch.");
        }
        // A qualifier without the thing it qualifies is refused. A blockEnd needs a block, and a
        // switchLeg needs a switch.
        if (blockEnd is not null && !blocked)
        {
            throw new InvalidDataException(
                "Signal mast attachment names a block end without its block.");
        }
        if (switchLeg is not null && !switched)
        {
            throw new InvalidDataException(
                "Signal mast attachment names a switch leg without its switch.");
        }

        var headLegs = ReadHeadLegs(attachment, headCount);
        // Head legs describe a switch's legs, so a non-empty list is only allowed when a switch is
        // named.
        if (headLegs.Count > 0 && !switched)
        {
            throw new InvalidDataException("Signal mast attachment head leg is invalid.");
        }
        // The protected side passes OptionalWord's shape check first and must then be a compass
        // token. "north" passes the shape check but is refused.
        var side = OptionalWord(attachment, "protects", "Signal mast attachment protected side is invalid.");
        var protects = side is null
            ? null
            : CompassTokens.FirstOrDefault(token => token.Equals(side, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("Signal mast attachment protected side is invalid.");
        return new SignalAttachmentDefinition(
            role,
            blockMarkerCellId,
            blockNodeId,
            blockEnd,
            switchCellId,
            switchNodeId,
            switchLeg,
            headLegs,
            source,
            protects);
    }

    /// <summary>
    /// Each entry must be an object with a whole-number ordinal from 1 to headCount, and no ordinal
    /// may repeat. With headCount 2, ordinals [2, 1] are accepted and come back as [1, 2]. [1, 1]
    /// fails on HashSet.Add, and [3] is out of range. With headCount 0, any entry is refused.
    /// </summary>
    private static IReadOnlyList<SignalHeadLegDefinition> ReadHeadLegs(
        JsonElement attachment,
        int headCount)
    {
        var heads = RuntimeDefinitionJson.Field(attachment, "headLegs");
        if (heads.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return Array.Empty<SignalHeadLegDefinition>();
        }
        if (heads.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Signal mast attachment head leg is invalid.");
        }
        var rows = new List<SignalHeadLegDefinition>();
        var ordinals = new HashSet<int>();
        foreach (var item in heads.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("Signal mast attachment head leg is invalid.");
            }
            var ordinalElement = RuntimeDefinitionJson.Field(item, "ordinal");
            // TryGetInt32 fails for a number such as 1.5 or one beyond the int range, so those are
            // refused along with wrong kinds.
            if (ordinalElement.ValueKind != JsonValueKind.Number
                || !ordinalElement.TryGetInt32(out var ordinal)
                || ordinal < 1
                || ordinal > headCount
                || !ordinals.Add(ordinal))
            {
                throw new InvalidDataException("Signal mast attachment head leg is invalid.");
            }
            // Unlike the attachment's own switchLeg, each head entry must carry a leg. A missing
            // leg yields null and is refused.
            var leg = OptionalWord(item, "leg", "Signal mast attachment head leg is invalid.")
                ?? throw new InvalidDataException("Signal mast attachment head leg is invalid.");
            var side = OptionalWord(item, "side", "Signal mast attachment head leg is invalid.");
            string correspondence;
            // A side must be Right or Left, ignoring case. A missing side is null, matches
            // neither, and is refused.
            if (string.Equals(side, "Right", StringComparison.OrdinalIgnoreCase))
            {
                correspondence = "Right";
            }
            else if (string.Equals(side, "Left", StringComparison.OrdinalIgnoreCase))
            {
                correspondence = "Left";
            }
            else
            {
                throw new InvalidDataException("Signal mast attachment head leg is invalid.");
            }
            rows.Add(new SignalHeadLegDefinition(ordinal, leg, correspondence));
        }
        // The list is sorted by ordinal so that its order does not depend on the input.
        return Array.AsReadOnly(rows.OrderBy(row => row.Ordinal).ToArray());
    }

    private static Guid? OptionalId(JsonElement obj, string name)
    {
        var element = RuntimeDefinitionJson.Field(obj, name);
        // Only a present, non-null field is handed to RuntimeDefinitionJson.Id. A missing field
        // yields null rather than a refusal.
        return element.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null
            ? RuntimeDefinitionJson.Id(obj, name)
            : null;
    }

    private static Guid? OptionalNode(JsonElement obj, string name, IReadOnlySet<Guid> nodeIds)
    {
        var node = OptionalId(obj, name);
        // Node ids must be among the declared nodes. Cell ids from OptionalId are not checked
        // against any set.
        if (node is not null && !nodeIds.Contains(node.Value))
        {
            throw new InvalidDataException("Signal mast attachment names an undeclared node.");
        }
        return node;
    }

    private static string? OptionalWord(JsonElement obj, string name, string refusal)
    {
        var element = RuntimeDefinitionJson.Field(obj, name);
        if (element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }
        // A non-string value becomes empty and is refused. A string must be 1 to 64 characters
        // long with no leading or trailing whitespace, so " Left" is refused rather than trimmed.
        var value = element.ValueKind == JsonValueKind.String ? element.GetString() ?? "" : "";
        if (value.Length <= 0 || value.Length > 64 || value.Trim() != value)
        {
            throw new InvalidDataException(refusal);
        }
        return value;
    }
}

/// <summary>
/// A missing binding reads as RenvaTor in Logic, which matches the default in ReadLogic.
/// </summary>
internal static class SignalAttachmentObservations
{
    /// <summary>The mast's logic as a word: "Imported" or "RenvaTor".</summary>
    internal static string Logic(SignalTopologyBinding? binding) =>
        binding?.SignalLogic == SignalLogicKind.Imported ? "Imported" : "RenvaTor";

    /// <summary>
    /// The mast's cell as a typed fact: role plus node, end or switch leg and who named them.
    /// Null when the mast carries no attachment.
    /// </summary>
    internal static RenvaTor.Runtime.Contracts.SignalAttachmentObservation? Attachment(
        SignalTopologyBinding? binding)
    {
        // The role is written as its enum name. The two cell ids are set through the initializer,
        // not the constructor, while the nodes, end, leg and source pass straight through.
        var attachment = binding?.Attachment;
        return attachment is null ? null : new RenvaTor.Runtime.Contracts.SignalAttachmentObservation(
            attachment.Role.ToString(),
            attachment.BlockNodeId,
            attachment.BlockEnd,
            attachment.SwitchNodeId,
            attachment.SwitchLeg,
            attachment.Source)
        {
            BlockMarkerCellId = attachment.BlockMarkerCellId,
            SwitchCellId = attachment.SwitchCellId,
        };
    }
}

/// <summary>
/// The validated context from which operational signal behaviour is calculated.
/// </summary>
internal sealed record SignalCalculationContext(
    bool IsSignalHeld = false,
    bool IsBlockOccupied = false,
    bool IsRouteLocked = false,
    bool IsDistantSignal = false,
    string? NextSignalAspectCode = null,
    bool IsDivergingRoute = false,
    int NumberOfHeads = 1,
    string? DivergingSpeedClass = null);
