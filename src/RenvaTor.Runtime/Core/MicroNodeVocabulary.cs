using RenvaTor.Runtime.Core.MicroNodes;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The micro-node words a layout or binding may use: a node or address segment (1 to 32 ASCII
/// letters, digits, '-' or '_'), and an address kind, read in any of its accepted spellings and
/// returned in its canonical one. Anything else is refused with InvalidDataException.
/// </summary>
internal static class MicroNodeVocabulary
{
    internal static void RequireSegment(string? value)
    {
        if (value is null || !MicroNodeIdentity.IsValidSegment(value))
        {
            throw new InvalidDataException("micro_node_segment_invalid");
        }
    }

    internal static string AddressKind(string? value)
    {
        var kind = MicroNodeIdentity.ParseAddressKind(value ?? "");
        return kind == MicroNodeAddressKind.Unknown
            ? throw new InvalidDataException("micro_node_address_kind_invalid")
            : MicroNodeIdentity.AddressKindToString(kind);
    }
}
