/*
 * Builds a dotted address string from an accumulator key according to its scope.
 */
namespace RenvaTor.Runtime.Core;

internal static class NativeAccumulatorAddress
{
    internal static string AddressOf(NativeAccumulatorKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The scope match is ordinal. Unknown scopes throw ArgumentException. The chosen scope's
        // id is read through Value, so it must be present.
        return key.Scope switch
        {
            "Entity" => $"accumulator.entity.{key.EntityType}.{key.EntityId!.Value:D}.{key.Key}",
            "Layout" => $"accumulator.layout.{key.LayoutId!.Value:D}.{key.Key}",
            "Carrier" => $"accumulator.carrier.{key.CarrierId!.Value:D}.{key.Key}",
            "Network" => $"accumulator.network.{key.Key}",
            _ => throw new ArgumentException("Accumulator address is invalid.", nameof(key)),
        };
    }
}
