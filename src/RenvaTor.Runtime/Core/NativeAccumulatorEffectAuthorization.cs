namespace RenvaTor.Runtime.Core;

/// <summary>
/// What an accumulator effect's authorizer is shown: the catalog and owner it targets, the
/// snapshot it was prepared from, the prepared mutation and the request itself.
/// </summary>
internal sealed record NativeAccumulatorEffectAuthorization(
    NativeAccumulatorCatalog Catalog,
    NativeAccumulatorState Owner,
    NativeAccumulatorSnapshot Current,
    NativeAccumulatorPreparedMutation Prepared,
    NativeAutomationEffectRequest Request);
