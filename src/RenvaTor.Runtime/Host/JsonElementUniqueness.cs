using System.Text.Json;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

/// <summary>
/// The route bodies check each nested object the way the token reader checks its root: an object
/// whose property names do not repeat (ordinal comparison).
/// </summary>
internal static class JsonElementUniqueness
{
    internal static bool IsUniqueObject(this JsonElement value) => SidecarJwtSigner.IsUniqueObject(value);
}
