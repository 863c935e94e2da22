/*
 * Parses and holds the JSON spec of a trigger that fires when another rule finishes, and decides
 * whether a given completion matches it. Read requires an object with exactly three known
 * properties, validates the slug and completion kind, and converts the delay from simulated
 * minutes into ticks once. Matches compares an occurrence's slug and outcome against the spec, and
 * ReadyAtUtc adds the stored delay to a completion time. Every parse or range failure is reported
 * as an InvalidDataException with a coded message.
 */
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeAutomationCrossRuleTrigger
{
    /// <summary>
    /// Counted in UTF-16 chars, not bytes.
    /// </summary>
    internal const int MaximumSlugChars = 200;
    /// <summary>
    /// The 16 KiB limit is measured in UTF-8 bytes before any parsing.
    /// </summary>
    internal const int MaximumSpecBytes = 16 * 1024;
    internal const string CompletionSuccess = "Success";
    internal const string CompletionFailed = "Failed";
    internal const string CompletionAnyEnd = "AnyEnd";

    internal string UpstreamRuleSlug { get; }

    internal string UpstreamCompletionKind { get; }

    internal decimal DelaySimMinutes { get; }

    /// <summary>
    /// Holds 100-nanosecond ticks derived from DelaySimMinutes.
    /// </summary>
    internal long DelayTicks { get; }

    /// <summary>
    /// The original spec text, kept exactly as passed in.
    /// </summary>
    internal string AuthoredJson { get; }

    private NativeAutomationCrossRuleTrigger(
        string upstreamRuleSlug,
        string upstreamCompletionKind,
        decimal delaySimMinutes,
        long delayTicks,
        string authoredJson)
    {
        UpstreamRuleSlug = upstreamRuleSlug;
        UpstreamCompletionKind = upstreamCompletionKind;
        DelaySimMinutes = delaySimMinutes;
        DelayTicks = delayTicks;
        AuthoredJson = authoredJson;
    }

    internal static NativeAutomationCrossRuleTrigger Read(string specJson)
    {
        // Null, empty and whitespace-only text fail here, before the size is measured or any
        // parsing starts.
        if (string.IsNullOrWhiteSpace(specJson)
            || Encoding.UTF8.GetByteCount(specJson) > MaximumSpecBytes)
            throw Invalid();
        try
        {
            using JsonDocument document = JsonDocument.Parse(specJson);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw Invalid();
            int propertyCount = 0;
            string? upstreamRuleSlug = null;
            string? upstreamCompletionKind = null;
            decimal? delaySimMinutes = null;
            // JsonDocument accepts repeated property names, so duplicates are caught here with an
            // ordinal, case-sensitive comparison.
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (JsonProperty property in root.EnumerateObject())
            {
                propertyCount++;
                if (!names.Add(property.Name))
                    throw Invalid();
                if (property.Name.Equals("upstreamRuleSlug", StringComparison.Ordinal))
                {
                    if (property.Value.ValueKind != JsonValueKind.String)
                        throw Invalid();
                    upstreamRuleSlug = property.Value.GetString();
                }
                else if (property.Name.Equals(
                    "upstreamCompletionKind", StringComparison.Ordinal))
                {
                    if (property.Value.ValueKind != JsonValueKind.String)
                        throw Invalid();
                    upstreamCompletionKind = property.Value.GetString();
                }
                else if (property.Name.Equals("delaySimMinutes", StringComparison.Ordinal))
                {
                    // A JSON string such as "5" is rejected, and so is any number that does not
                    // fit a decimal; zero is allowed.
                    if (property.Value.ValueKind != JsonValueKind.Number
                        || !property.Value.TryGetDecimal(out decimal delay)
                        || delay < 0m)
                        throw Invalid();
                    delaySimMinutes = delay;
                }
                else
                    throw Invalid();
            }
            // Duplicates and unknown names already throw inside the loop, so a count of 3 means
            // each property appears exactly once.
            if (propertyCount != 3 || upstreamRuleSlug is null
                || upstreamCompletionKind is null || delaySimMinutes is null
                || !IsValidSlug(upstreamRuleSlug) || !IsCompletionKind(upstreamCompletionKind))
                throw Invalid();
            long delayTicks;
            try
            {
                // One minute is 60 s times 10,000,000 ticks, so 1.5 minutes gives 900,000,000
                // ticks; sub-tick fractions are dropped. A product beyond the decimal or long
                // range throws OverflowException.
                decimal ticks = decimal.Truncate(
                    delaySimMinutes.Value * 600_000_000m);
                delayTicks = (long)ticks;
            }
            catch (OverflowException)
            {
                throw Invalid();
            }
            return new NativeAutomationCrossRuleTrigger(
                upstreamRuleSlug,
                upstreamCompletionKind,
                delaySimMinutes.Value,
                delayTicks,
                specJson);
        }
        catch (JsonException)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Interior spaces are allowed: "daily report" is valid, but " daily" and a slug containing a
    /// tab are not.
    /// </summary>
    internal static bool IsValidSlug(string value) =>
        value is not null
            && value.Length is > 0 and <= MaximumSlugChars
            && !char.IsWhiteSpace(value[0])
            && !char.IsWhiteSpace(value[^1])
            && Array.TrueForAll(
                value.ToCharArray(),
                character => !char.IsControl(character));

    /// <summary>
    /// Ordinal and case-sensitive, so "success" is rejected.
    /// </summary>
    private static bool IsCompletionKind(string value) =>
        value.Equals(CompletionSuccess, StringComparison.Ordinal)
        || value.Equals(CompletionFailed, StringComparison.Ordinal)
        || value.Equals(CompletionAnyEnd, StringComparison.Ordinal);

    private static InvalidDataException Invalid() => new("automation_rule_trigger_invalid");

    /// <summary>
    /// Slugs are compared ordinally; AnyEnd accepts either Success or Failed, and any other kind
    /// must match exactly.
    /// </summary>
    internal bool Matches(NativeAutomationCrossRuleOccurrence occurrence)
    {
        ArgumentNullException.ThrowIfNull(occurrence);
        if (!UpstreamRuleSlug.Equals(
            occurrence.UpstreamRuleSlug, StringComparison.Ordinal))
            return false;
        return UpstreamCompletionKind.Equals(CompletionAnyEnd, StringComparison.Ordinal)
            ? occurrence.CompletionKind.Equals(
                CompletionSuccess,
                StringComparison.Ordinal)
            || occurrence.CompletionKind.Equals(
                CompletionFailed,
                StringComparison.Ordinal)
            : UpstreamCompletionKind.Equals(
                occurrence.CompletionKind, StringComparison.Ordinal);
    }

    internal DateTimeOffset ReadyAtUtc(DateTimeOffset completedAtUtc)
    {
        // Applies the same UTC rule as the occurrence, but reports a failure with the overflow
        // code.
        if (completedAtUtc.Offset != TimeSpan.Zero
            || completedAtUtc == DateTimeOffset.MinValue)
            throw new InvalidDataException("automation_rule_cross_rule_delay_overflow");
        try
        {
            // The checked addition raises OverflowException, and ticks past DateTime.MaxValue
            // raise ArgumentOutOfRangeException; both become the overflow code below. The result
            // always has a zero offset.
            return new DateTimeOffset(DateTime.SpecifyKind(
                new DateTime(
                    checked(completedAtUtc.UtcTicks + DelayTicks),
                    DateTimeKind.Utc),
                DateTimeKind.Utc));
        }
        catch (Exception exception) when (
            exception is OverflowException
                or ArgumentOutOfRangeException
                or ArgumentException)
        {
            throw new InvalidDataException(
                "automation_rule_cross_rule_delay_overflow",
                exception);
        }
    }
}
