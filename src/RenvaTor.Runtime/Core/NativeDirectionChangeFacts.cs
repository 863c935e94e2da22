/*
 * Holds the facts of a train direction-change request and converts them into a rule-expression
 * context. ToContext nests them in a top-level record with three sub-records: request holds
 * directionOnly, motion holds moving and speedStep, and train holds the id as a string. It then
 * pairs that record with the caller's operating time.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record NativeDirectionChangeFacts(
    Guid TrainId,
    bool DirectionOnly,
    bool Moving,
    int SpeedStep
)
{
    /// <summary>
    /// Each sub-record's dictionary uses StringComparer.OrdinalIgnoreCase, so looking up
    /// "SpeedStep" finds the same entry as "speedStep"; the top-level record gets its pairs from a
    /// collection expression, and no comparer is chosen for it here. Format "D" writes the Guid as
    /// 32 hex digits in hyphen-separated groups without braces. The time is passed through as given
    /// rather than read from a clock.
    /// </summary>
    internal NativeRuleExpressionContext ToContext(DateTimeOffset operatingTimeUtc) =>
        NativeRuleExpressionContext.Create(
            NativeRuleExpressionValue.Record(
                [
                    new KeyValuePair<string, NativeRuleExpressionValue>(
                        "request",
                        NativeRuleExpressionValue.Record(
                            new Dictionary<string, NativeRuleExpressionValue>(
                                StringComparer.OrdinalIgnoreCase
                            )
                            {
                                ["directionOnly"] = NativeRuleExpressionValue.Boolean(
                                    DirectionOnly
                                ),
                            }
                        )
                    ),
                    new KeyValuePair<string, NativeRuleExpressionValue>(
                        "motion",
                        NativeRuleExpressionValue.Record(
                            new Dictionary<string, NativeRuleExpressionValue>(
                                StringComparer.OrdinalIgnoreCase
                            )
                            {
                                ["moving"] = NativeRuleExpressionValue.Boolean(Moving),
                                ["speedStep"] = NativeRuleExpressionValue.Number(SpeedStep),
                            }
                        )
                    ),
                    new KeyValuePair<string, NativeRuleExpressionValue>(
                        "train",
                        NativeRuleExpressionValue.Record(
                            new Dictionary<string, NativeRuleExpressionValue>(
                                StringComparer.OrdinalIgnoreCase
                            )
                            {
                                ["id"] = NativeRuleExpressionValue.String(
                                    TrainId.ToString("D")
                                ),
                            }
                        )
                    ),
                ]
            ),
            operatingTimeUtc
        );
}
