/*
 * Validates an accumulator address, made of a key token plus one of four scopes, where each scope
 * requires exactly its own identifiers and forbids all the others. The four factories pass the
 * right combination, and because the type is a record, two keys built from equal values compare
 * equal.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record NativeAccumulatorKey
{
    internal const int MaximumKeyLength = 200;
    internal const int MaximumEntityTypeLength = 100;

    internal NativeAccumulatorKey(
        string scope,
        string key,
        string? entityType,
        Guid? entityId,
        Guid? layoutId,
        Guid? carrierId)
    {
        if (!IsToken(key, MaximumKeyLength))
            throw new ArgumentException("Accumulator address is invalid.", nameof(key));
        // Each guarded case passes only when its scope's identifiers are present and non-empty and
        // every other identifier is null. A known scope that fails its guard falls to the
        // unguarded labels, for example Layout with Guid.Empty, while an unknown scope name
        // reaches default.
        switch (scope)
        {
            case "Entity"
            when IsToken(entityType, MaximumEntityTypeLength)
              && entityId is { } id && id != Guid.Empty
              && layoutId is null && carrierId is null:
            case "Layout"
            when entityType is null && entityId is null
              && layoutId is { } layout && layout != Guid.Empty
              && carrierId is null:
            case "Carrier"
            when entityType is null && entityId is null && layoutId is null
              && carrierId is { } carrier && carrier != Guid.Empty:
            case "Network"
            when entityType is null && entityId is null
              && layoutId is null && carrierId is null:
                break;
            case "Entity":
            case "Layout":
            case "Carrier":
            case "Network":
                throw new ArgumentException("Accumulator address is invalid.");
            default:
                throw new ArgumentException("Accumulator address is invalid.", nameof(scope));
        }
        Scope = scope;
        Key = key;
        EntityType = entityType;
        EntityId = entityId;
        LayoutId = layoutId;
        CarrierId = carrierId;
    }

    internal string Scope { get; }
    internal string Key { get; }
    internal string? EntityType { get; }
    internal Guid? EntityId { get; }
    internal Guid? LayoutId { get; }
    internal Guid? CarrierId { get; }

    internal static NativeAccumulatorKey Entity(string key, string entityType, Guid entityId)
        => new("Entity", key, entityType, entityId, null, null);

    internal static NativeAccumulatorKey Layout(string key, Guid layoutId)
        => new("Layout", key, null, null, layoutId, null);

    internal static NativeAccumulatorKey Carrier(string key, Guid carrierId)
        => new("Carrier", key, null, null, null, carrierId);

    internal static NativeAccumulatorKey Network(string key)
        => new("Network", key, null, null, null, null);

    /// <summary>
    /// Requires a non-null, non-empty string within the maximum length, with no leading or trailing
    /// whitespace and no control characters, so " abc" and "a\tb" both fail.
    /// </summary>
    internal static bool IsToken(string? text, int maximum)
        => text is { Length: > 0 } value && value.Length <= maximum
           && value == value.Trim() && !value.Any(char.IsControl);
}
