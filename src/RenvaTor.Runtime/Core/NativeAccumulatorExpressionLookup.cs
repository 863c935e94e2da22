namespace RenvaTor.Runtime.Core;

internal readonly partial struct NativeAccumulatorExpressionLookup
{
    /// <summary>
    /// A found row contributes its value; the snapshot, when given, names the owner epoch and
    /// revision the answer was read at.
    /// </summary>
    private NativeAccumulatorExpressionLookup(
        NativeAccumulatorExpressionLookupKind kind,
        NativeAccumulatorRow? row,
        string? digest,
        NativeAccumulatorSnapshot? current)
    {
        Kind = kind;
        Row = kind == NativeAccumulatorExpressionLookupKind.Found ? row : null;
        Value = kind == NativeAccumulatorExpressionLookupKind.Found ? row?.Value : null;
        SourceSha256 = digest;
        OwnerEpoch = current?.OwnerEpoch;
        Revision = current?.Revision;
    }
}
