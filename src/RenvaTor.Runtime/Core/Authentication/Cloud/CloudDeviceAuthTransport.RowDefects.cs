using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

internal sealed partial class CloudDeviceAuthTransport
{
    /// <summary>
    /// Reads one catalog row field by field: a field that does not read takes its fallback and is
    /// flagged instead of failing the whole catalog. Flags surface as review entries on the row; a
    /// flag that withholds the row blocks operation with it.
    /// </summary>
    private sealed class CatalogRowDefects
    {
        private readonly List<(string Field, bool Withhold)> flags = [];

        internal T Read<T>(Func<T> read, T fallback, string field, bool withholdRow = false, bool required = false)
        {
            try
            {
                return read();
            }
            catch (CloudAuthException)
            {
                Flag(field, withholdRow || required);
                return fallback;
            }
        }

        internal void Flag(string field, bool withholdRow = false) => flags.Add((field, withholdRow));

        /// <summary>The row's own review entries followed by one entry per flagged field.</summary>
        internal ImmutableArray<CloudReviewEntry> Review(JsonElement row)
        {
            var own = Read(() => CatalogReview(row), ImmutableArray<CloudReviewEntry>.Empty, "needsReview");
            var builder = ImmutableArray.CreateBuilder<CloudReviewEntry>(own.Length + flags.Count);
            builder.AddRange(own);
            foreach (var (field, withhold) in flags)
            {
                builder.Add(new CloudReviewEntry("field_unreadable", field, [], withhold));
            }
            return builder.ToImmutable();
        }

        /// <summary>A consist's members; an unreadable member list reads as none and is flagged.</summary>
        internal ImmutableArray<CloudRosterConsistMember> Members(JsonElement row) => Read(
            () => CatalogChildren(row, "members", 256, member => new CloudRosterConsistMember(
                CatalogGuid(member, "rollingStockId"),
                CatalogInt(member, "dccAddress"),
                CatalogInt(member, "position"),
                CatalogBool(member, "facingForward", true))),
            ImmutableArray<CloudRosterConsistMember>.Empty,
            "members");
    }

    private static CloudMelrarenSession ParseMelrarenSession(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes, 4);
        var root = CatalogObject(document.RootElement);
        return new CloudMelrarenSession(
            CatalogGuid(root, "sessionId"),
            CatalogOptionalText(root, "error", 512),
            CatalogOptionalGuid(root, "layoutId"),
            CatalogOptionalText(root, "layoutName", 512));
    }

    /// <summary>
    /// A confirmation must name the turn and proposal hash the request confirmed; the applied
    /// receipt is read whole.
    /// </summary>
    private static CloudMelrarenConfirmation ParseMelrarenConfirmation(ReadOnlyMemory<byte> bytes, CloudMelrarenConfirmRequest request)
    {
        using var document = CatalogDocument(bytes);
        var root = CatalogObject(document.RootElement);
        var receiptRow = root.TryGetProperty("receipt", out var nested) && nested.ValueKind == JsonValueKind.Object ? nested : root;
        var receipt = new CloudMelrarenApplyReceipt(
            CatalogGuid(receiptRow, "turnId"),
            CatalogGuid(receiptRow, "layoutId"),
            CatalogGuid(receiptRow, "blockCellId"),
            CatalogInt(receiptRow, "ownedSensorIndex"),
            CatalogGuid(receiptRow, "flagmanId"),
            CatalogGuid(receiptRow, "ruleId"),
            CatalogText(receiptRow, "proposalHash", 64),
            CatalogText(receiptRow, "configurationHash", 128),
            DateTime.Parse(CatalogTimestamp(receiptRow, "appliedAtUtc"), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal),
            CatalogOptionalInt(receiptRow, "schemaVersion") ?? 1);
        if (receipt.TurnId != request.TurnId || receipt.ProposalHash != request.ProposalHash)
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("confirmation_mismatch", "receipt"));
        return new CloudMelrarenConfirmation(
            receipt,
            CatalogBool(root, "alreadyApplied"),
            CatalogOptionalText(root, "error", 512));
    }
}
