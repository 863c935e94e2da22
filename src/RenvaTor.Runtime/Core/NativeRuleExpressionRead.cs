/*
 * Describes one property read during rule evaluation, including its value text and whether that
 * text was truncated.
 */
namespace RenvaTor.Runtime.Core;


internal sealed record NativeRuleExpressionRead(
    string Property,
    string TargetId,
    bool Known,
    string Value,
    string SourceSha256)
{
    internal const int MaximumValueChars = 256;
    internal const int MaximumExcerpt = 16;

    internal bool ValueTruncated { get; init; }
}
