/*
 * Keeps an immutable, append-only record of one accumulator's values: an initial observation
 * followed by up to 4096 samples. Each sample's before value must equal the previous after value,
 * and timestamps and reset generations never decrease. Every instance is built by the private
 * constructor, which reruns ValidateChain, so Start, Append and parsed JSON all meet the same
 * rules. TryRead sorts stored text into Missing, Invalid or Present, and Commit chains TryRead,
 * AgreesWith, Append and Write to add one sample to a stored history. The queries walk samples in
 * time order, and each recorded value holds from its timestamp until the next sample.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativeAccumulatorHistory
{
    /// <summary>
    /// Written as the root "format" property and compared ordinally when read back; text whose
    /// format differs is classed as Missing, not Invalid.
    /// </summary>
    internal const string FormatMarker = "rcd-native-accumulator-history";
    internal const int CurrentVersion = 1;
    /// <summary>
    /// Enforced in three places: the constructor, Append and ReadEnvelope.
    /// </summary>
    internal const int MaximumCommittedSamples = 4096;
    /// <summary>
    /// 8 MiB, counted in UTF-8 bytes rather than characters, both before parsing in TryRead and
    /// after serializing in Write.
    /// </summary>
    private const int MaximumHistoryBytes = 8388608;

    private NativeAccumulatorHistory(
        string? sourceHistoryJson,
        NativeAccumulatorHistoryObservation initial,
        ImmutableArray<NativeAccumulatorHistorySample> samples)
    {
        // A default ImmutableArray would throw on Length, so it is rejected before any other
        // check.
        if (samples.IsDefault)
            throw Invalid("accumulator_history_invalid");
        if (samples.Length > MaximumCommittedSamples)
            throw Invalid("accumulator_history_capacity_exceeded");
        ValidateChain(initial, samples);
        SourceHistoryJson = sourceHistoryJson;
        Initial = initial;
        Samples = samples;
    }

    internal string? SourceHistoryJson { get; }
    internal NativeAccumulatorHistoryObservation Initial { get; }
    internal ImmutableArray<NativeAccumulatorHistorySample> Samples { get; }

    internal int SampleCount => Samples.Length;
    internal DateTimeOffset FirstObservedUtc => Initial.ObservedUtc;
    /// <summary>
    /// The constructor rejects default arrays, so these fallbacks only apply when there are no
    /// samples yet.
    /// </summary>
    internal DateTimeOffset LastRecordedUtc => Samples.IsDefaultOrEmpty
        ? Initial.ObservedUtc
        : Samples[^1].SimulatedUtc;
    internal decimal LastRecordedValue => Samples.IsDefaultOrEmpty
        ? Initial.Value
        : Samples[^1].After;
    internal long LastResetGeneration => Samples.IsDefaultOrEmpty
        ? Initial.ResetGeneration
        : Samples[^1].ResetGeneration;

    internal static NativeAccumulatorHistory Start(
        DateTimeOffset observedUtc,
        decimal value,
        long resetGeneration,
        string? sourceHistoryJson)
    {
        return new NativeAccumulatorHistory(
            sourceHistoryJson,
            new NativeAccumulatorHistoryObservation(observedUtc, value, resetGeneration),
            ImmutableArray<NativeAccumulatorHistorySample>.Empty);
    }

    /// <summary>
    /// Returns a new history and leaves this one unchanged. A timestamp equal to the last one is
    /// accepted, but an earlier one is not.
    /// </summary>
    internal NativeAccumulatorHistory Append(
        DateTimeOffset simulatedUtc,
        decimal before,
        decimal after,
        long resetGeneration)
    {
        if (Samples.Length >= MaximumCommittedSamples)
            throw Invalid("accumulator_history_capacity_exceeded");
        if (simulatedUtc.Offset != TimeSpan.Zero)
            throw Invalid("accumulator_timestamp_invalid");
        if (simulatedUtc < LastRecordedUtc)
            throw Invalid("accumulator_timestamp_invalid");
        // The new sample must continue the chain: its before value equals the last after value,
        // and its generation is not lower than the last one.
        if (before != LastRecordedValue || resetGeneration < LastResetGeneration)
            throw Invalid("accumulator_history_invalid");

        var sample = new NativeAccumulatorHistorySample(
            simulatedUtc,
            before,
            after,
            resetGeneration,
            Samples.Length + 1);
        return new NativeAccumulatorHistory(SourceHistoryJson, Initial, Samples.Add(sample));
    }

    /// <summary>
    /// Commit uses this to make sure the caller's idea of the current state matches the stored
    /// history before anything is appended.
    /// </summary>
    internal bool AgreesWith(decimal value, long resetGeneration)
        => LastRecordedValue == value && LastResetGeneration == resetGeneration;

    internal bool AgreesWithValue(decimal value)
        => LastRecordedValue == value;

    /// <summary>
    /// Equals the number of entries a linear pass visits, counting the initial observation.
    /// </summary>
    internal int ScanWork => 1 + Samples.Length;

    /// <summary>
    /// Returns n times floor(log2 n), where n counts the initial entry plus the samples. With 4
    /// samples, n is 5, the loop halves 5 to 2 to 1 and counts 2, and the result is 10. With no
    /// samples, the result is 1.
    /// </summary>
    internal int SortWork
    {
        get
        {
            var n = 1 + Samples.Length;
            if (n <= 1)
                return 1;
            var log = 0;
            for (var value = n; value > 1; value >>= 1)
                log++;
            return n * log;
        }
    }

    /// <summary>
    /// Reads the text only as far as the root object's "format" property, so damaged text that
    /// still names this format is told apart from foreign data.
    /// </summary>
    private static bool RootDeclaresNativeFormat(string historyJson)
    {
        var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(historyJson),
            new JsonReaderOptions { CommentHandling = JsonCommentHandling.Disallow });
        try
        {
            // A root that is not an object cannot carry a format property.
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                return false;
            while (reader.Read())
            {
                // The root object closed without any format property.
                if (reader.TokenType == JsonTokenType.EndObject)
                    return false;
                if (reader.TokenType != JsonTokenType.PropertyName)
                    return false;
                // The name is compared before Read moves the reader onto the value.
                var isFormat = reader.ValueTextEquals("format");
                if (!reader.Read())
                    return false;
                // The first root-level "format" decides the result, and only a string equal to the
                // marker counts.
                if (isFormat)
                    return reader.TokenType == JsonTokenType.String
                        && reader.ValueTextEquals(FormatMarker);
                // Skips the whole value of any other property, nested containers included, so only
                // root-level names are compared.
                if (!reader.TrySkip())
                    return false;
            }
        }
        catch (JsonException)
        {
            // The damage lies before any format property, so nothing was declared.
        }
        return false;
    }

    /// <summary>
    /// Gives Missing for empty text, for unparseable text that does not declare the format, for a
    /// non-object root, and for a format that is absent, null, not a string or different. Gives
    /// Invalid for oversized text, for unparseable text that declares the format, and for any
    /// envelope failure. Gives Present with the history otherwise.
    /// </summary>
    internal static NativeAccumulatorHistoryKind TryRead(
        string? historyJson,
        out NativeAccumulatorHistory? history)
    {
        history = null;
        if (string.IsNullOrEmpty(historyJson))
            return NativeAccumulatorHistoryKind.Missing;
        // Oversized text counts as Invalid even before its format is known.
        if (Encoding.UTF8.GetByteCount(historyJson) > MaximumHistoryBytes)
            return NativeAccumulatorHistoryKind.Invalid;

        // Computed before the full parse because a failed JsonNode.Parse leaves no tree from which
        // to read the format.
        var declaresNativeFormat = RootDeclaresNativeFormat(historyJson);
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(historyJson);
        }
        catch (JsonException)
        {
            return declaresNativeFormat
                ? NativeAccumulatorHistoryKind.Invalid
                : NativeAccumulatorHistoryKind.Missing;
        }
        if (root is not JsonObject rootObject)
            return NativeAccumulatorHistoryKind.Missing;

        if (!rootObject.TryGetPropertyValue("format", out var markerNode)
            || markerNode is null)
        {
            return NativeAccumulatorHistoryKind.Missing;
        }
        string? marker;
        try
        {
            // A format value that is a number, object or array throws here and is treated as
            // foreign data.
            marker = markerNode.GetValue<string>();
        }
        catch (Exception exception) when (exception is InvalidOperationException or FormatException)
        {
            return NativeAccumulatorHistoryKind.Missing;
        }
        if (!string.Equals(marker, FormatMarker, StringComparison.Ordinal))
            return NativeAccumulatorHistoryKind.Missing;

        // Once the marker matches, any failure to read the envelope means damaged history rather
        // than missing history.
        try
        {
            history = ReadEnvelope(rootObject);
            return NativeAccumulatorHistoryKind.Present;
        }
        catch (InvalidDataException)
        {
            history = null;
            return NativeAccumulatorHistoryKind.Invalid;
        }
        catch (Exception exception) when (exception is JsonException
                                              or InvalidOperationException
                                              or FormatException
                                              or ArgumentException
                                              or OverflowException)
        {
            history = null;
            return NativeAccumulatorHistoryKind.Invalid;
        }
    }

    /// <summary>
    /// Missing counts as a failure here too, so callers get a history or an exception.
    /// </summary>
    internal static NativeAccumulatorHistory Require(string? historyJson)
    {
        var kind = TryRead(historyJson, out var history);
        if (kind != NativeAccumulatorHistoryKind.Present || history is null)
            throw Invalid("accumulator_history_invalid");
        return history;
    }

    /// <summary>
    /// Returns the new serialized history. It fails unless the stored text is Present and its last
    /// value and generation equal before and beforeGeneration, which stops a stale caller from
    /// appending.
    /// </summary>
    internal static string Commit(
        string? historyJson,
        decimal before,
        long beforeGeneration,
        DateTimeOffset simulatedUtc,
        decimal after,
        long afterGeneration)
    {
        var kind = TryRead(historyJson, out var existing);
        if (kind != NativeAccumulatorHistoryKind.Present || existing is null)
            throw Invalid("accumulator_history_invalid");
        if (!existing.AgreesWith(before, beforeGeneration))
            throw Invalid("accumulator_history_invalid");
        return existing.Append(simulatedUtc, before, after, afterGeneration).Write();
    }

    /// <summary>
    /// Subtracts the value in force at since from the value in force at now. If since is before the
    /// initial observation, the result is 0, not the full current value. For example, with initial
    /// 10 at t0 and a sample ending at 15 at t1, a since between t0 and t1 and a now after t1 give
    /// 5.
    /// </summary>
    internal decimal AccumulatorDelta(DateTimeOffset now, DateTimeOffset since)
    {
        RequireUtc(now);
        RequireUtc(since);
        if (since > now)
            throw Invalid("accumulator_history_since_invalid");
        var current = RecordedValueAtOrBefore(now) ??
                      throw Invalid("accumulator_history_unavailable");
        var previous = RecordedValueAtOrBefore(since);
        return previous is null ? 0m : current - previous.Value;
    }

    /// <summary>
    /// Sums the Delta of each sample whose timestamp falls in the half-open range (now minus days,
    /// now]. With days 7, a sample exactly 7 days back is excluded and one at now is included. With
    /// days 0, the result is 0.
    /// </summary>
    internal decimal RollingWindow(DateTimeOffset now, decimal days)
    {
        RequireUtc(now);
        // Only non-negative whole days are accepted, so 1.5 is rejected.
        if (days < 0m || days != decimal.Truncate(days))
            throw Invalid("accumulator_history_invalid");
        // The value itself is unused; this only fails when now is before the initial observation.
        _ = RecordedValueAtOrBefore(now) ??
            throw Invalid("accumulator_history_unavailable");
        DateTimeOffset cutoff;
        try
        {
            // AddDays throws when the result would fall outside the DateTimeOffset range, and that
            // is reported as an overflow.
            cutoff = now.AddDays((double)-days);
        }
        catch (ArgumentOutOfRangeException exception)
        {
            throw Invalid("accumulator_overflow", exception);
        }
        var sum = 0m;
        foreach (var sample in Samples)
        {
            if (sample.SimulatedUtc <= cutoff || sample.SimulatedUtc > now)
                continue;
            try
            {
                // Decimal overflow in the running sum is mapped to the same overflow reason.
                sum = checked(sum + sample.Delta);
            }
            catch (OverflowException exception)
            {
                throw Invalid("accumulator_overflow", exception);
            }
        }
        return sum;
    }

    /// <summary>
    /// Interpolates linearly between the nearest ranks of the sorted values in force up to now, the
    /// initial value included. For example, sorted [10, 20, 40] at 75 gives position 1.5, and 20 +
    /// (40 − 20) × 0.5 = 30. At 50 the position is exactly 1, so the result is 20.
    /// </summary>
    internal decimal Percentile(DateTimeOffset now, decimal percentile)
    {
        RequireUtc(now);
        if (percentile < 0m || percentile > 100m)
            throw Invalid("accumulator_history_invalid");
        var values = ValuesAtOrBefore(now);
        if (values.Count == 0)
            throw Invalid("accumulator_history_unavailable");
        values.Sort();
        if (values.Count == 1)
            return values[0];

        var position = (decimal)(values.Count - 1) * (percentile / 100m);
        var lower = (int)decimal.Floor(position);
        var upper = (int)decimal.Ceiling(position);
        if (lower == upper)
            return values[lower];
        var fraction = position - lower;
        return values[lower] + ((values[upper] - values[lower]) * fraction);
    }

    /// <summary>
    /// Returns null only when cutoff is before the initial observation. Samples are in time order,
    /// so the loop stops at the first later one. A sample exactly at cutoff counts, and among equal
    /// timestamps the last one wins.
    /// </summary>
    internal decimal? RecordedValueAtOrBefore(DateTimeOffset cutoff)
    {
        RequireUtc(cutoff);
        if (cutoff < Initial.ObservedUtc)
            return null;
        var value = Initial.Value;
        foreach (var sample in Samples)
        {
            if (sample.SimulatedUtc > cutoff)
                break;
            value = sample.After;
        }
        return value;
    }

    /// <summary>
    /// Decimals and timestamps are written as strings through NativeAccumulatorDecimal, the same
    /// forms that ReadObservation and ReadSample parse back.
    /// </summary>
    internal string Write()
    {
        var samples = new JsonArray();
        foreach (var sample in Samples)
        {
            samples.Add(new JsonObject
            {
                ["simulatedUtc"]
                    = NativeAccumulatorDecimal.FormatTimestamp(sample.SimulatedUtc),
                ["before"]
                    = NativeAccumulatorDecimal.Format(sample.Before),
                ["after"]
                    = NativeAccumulatorDecimal.Format(sample.After),
                ["resetGeneration"] = sample.ResetGeneration,
                ["ordinal"] = sample.Ordinal
            });
        }
        var initial = new JsonObject
        {
            ["observedUtc"]
                = NativeAccumulatorDecimal.FormatTimestamp(Initial.ObservedUtc),
            ["value"]
                = NativeAccumulatorDecimal.Format(Initial.Value),
            ["resetGeneration"] = Initial.ResetGeneration
        };
        var envelope = new JsonObject
        {
            ["format"] = FormatMarker,
            ["version"] = CurrentVersion,
            ["initial"] = initial,
            ["samples"] = samples
        };
        // The property is left out when it is null, and the reader treats an absent or null value
        // as null.
        if (SourceHistoryJson is not null)
            envelope["sourceHistoryJson"] = SourceHistoryJson;
        var json = envelope.ToJsonString(AccountProtocol.Json);
        // Refuses to produce text that TryRead would reject as oversized.
        if (Encoding.UTF8.GetByteCount(json) > MaximumHistoryBytes)
            throw Invalid("accumulator_history_limit_exceeded");
        return json;
    }

    /// <summary>
    /// Accepts only the five known root properties, each at most once. Format is not required here
    /// because TryRead has already matched it.
    /// </summary>
    private static NativeAccumulatorHistory ReadEnvelope(JsonObject root)
    {
        var fields = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pair in root)
        {
            if (!fields.Add(pair.Key))
                throw Invalid("accumulator_history_invalid");
            if (pair.Key is not ("format"
                or "version"
                or "sourceHistoryJson"
                or "initial"
                or "samples"))
            {
                throw Invalid("accumulator_history_invalid");
            }
        }
        if (!fields.Contains("version")
            || !fields.Contains("initial")
            || !fields.Contains("samples"))
        {
            throw Invalid("accumulator_history_invalid");
        }

        var version = RequiredValue<int>(root, "version");
        if (version != CurrentVersion)
            throw Invalid("accumulator_history_invalid");
        string? sourceHistoryJson = null;
        if (root.TryGetPropertyValue("sourceHistoryJson", out var sourceNode)
            && sourceNode is not null)
        {
            sourceHistoryJson = RequiredValue<string>(root, "sourceHistoryJson");
        }
        var initial = ReadObservation(RequiredObject(root, "initial"));
        var samplesArray = RequiredArray(root, "samples");
        // Checked before any sample is parsed, so an oversized array fails early.
        if (samplesArray.Count > MaximumCommittedSamples)
            throw Invalid("accumulator_history_capacity_exceeded");
        var samples = ImmutableArray.CreateBuilder<NativeAccumulatorHistorySample>(samplesArray.Count);
        foreach (var node in samplesArray)
        {
            if (node is not JsonObject sampleObject)
                throw Invalid("accumulator_history_invalid");
            samples.Add(ReadSample(sampleObject));
        }
        // The constructor then checks ordinals, timestamps, the before/after links and generations
        // across the whole chain.
        return new NativeAccumulatorHistory(sourceHistoryJson, initial, samples.ToImmutable());
    }

    private static NativeAccumulatorHistoryObservation ReadObservation(JsonObject node)
    {
        RequireExactFields(
            node,
            "observedUtc",
            "value",
            "resetGeneration");
        return new NativeAccumulatorHistoryObservation(
            NativeAccumulatorDecimal.ParseTimestamp(
                RequiredValue<string>(node, "observedUtc")),
            NativeAccumulatorDecimal.Parse(
                RequiredValue<string>(node, "value")),
            RequiredValue<long>(node, "resetGeneration"));
    }

    private static NativeAccumulatorHistorySample ReadSample(JsonObject node)
    {
        RequireExactFields(
            node,
            "simulatedUtc",
            "before",
            "after",
            "resetGeneration",
            "ordinal");
        return new NativeAccumulatorHistorySample(
            NativeAccumulatorDecimal.ParseTimestamp(
                RequiredValue<string>(node, "simulatedUtc")),
            NativeAccumulatorDecimal.Parse(
                RequiredValue<string>(node, "before")),
            NativeAccumulatorDecimal.Parse(
                RequiredValue<string>(node, "after")),
            RequiredValue<long>(node, "resetGeneration"),
            RequiredValue<long>(node, "ordinal"));
    }

    private static JsonObject RequiredObject(JsonObject node, string name)
        => node.TryGetPropertyValue(name, out var value) && value is JsonObject result
            ? result
            : throw Invalid("accumulator_history_invalid");

    private static JsonArray RequiredArray(JsonObject node, string name)
        => node.TryGetPropertyValue(name, out var value) && value is JsonArray result
            ? result
            : throw Invalid("accumulator_history_invalid");

    /// <summary>
    /// A property that is missing or JSON null is rejected, and a value of the wrong kind, such as
    /// a number where a string is expected, is mapped to the same invalid reason.
    /// </summary>
    private static T RequiredValue<T>(JsonObject node, string name)
    {
        if (!node.TryGetPropertyValue(name, out var value) || value is null)
            throw Invalid("accumulator_history_invalid");
        try
        {
            return value.GetValue<T>();
        }
        catch (Exception exception) when (exception is InvalidOperationException
                                              or FormatException
                                              or InvalidCastException
                                              or NotSupportedException)
        {
            throw Invalid("accumulator_history_invalid");
        }
    }

    /// <summary>
    /// Rejects duplicate names. The count comparison plus the membership loop then ensure exactly
    /// the required set: an extra field makes the count too large, and a misspelled one fails the
    /// membership check.
    /// </summary>
    private static void RequireExactFields(JsonObject node, params string[] required)
    {
        var fields = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pair in node)
        {
            if (!fields.Add(pair.Key))
                throw Invalid("accumulator_history_invalid");
        }
        if (fields.Count != required.Length)
            throw Invalid("accumulator_history_invalid");
        foreach (var name in required)
        {
            if (!fields.Contains(name))
                throw Invalid("accumulator_history_invalid");
        }
    }

    /// <summary>
    /// With initial value 10 and a first sample of ordinal 1 going from before 10 to after 12, the
    /// second sample must have ordinal 2 and before 12. Equal timestamps are allowed, but going
    /// backwards in time is not.
    /// </summary>
    private static void ValidateChain(
        NativeAccumulatorHistoryObservation initial,
        ImmutableArray<NativeAccumulatorHistorySample> samples)
    {
        var previousTime = initial.ObservedUtc;
        var previousValue = initial.Value;
        var previousGeneration = initial.ResetGeneration;
        for (var index = 0; index < samples.Length; index++)
        {
            var sample = samples[index];
            if (sample.Ordinal != index + 1)
                throw Invalid("accumulator_history_invalid");
            if (sample.SimulatedUtc < previousTime)
                throw Invalid("accumulator_history_invalid");
            if (sample.Before != previousValue)
                throw Invalid("accumulator_history_invalid");
            if (sample.ResetGeneration < previousGeneration)
                throw Invalid("accumulator_history_invalid");
            previousTime = sample.SimulatedUtc;
            previousValue = sample.After;
            previousGeneration = sample.ResetGeneration;
        }
    }

    /// <summary>
    /// Sized for the worst case of every entry. The list is empty only when cutoff is before the
    /// initial observation, which Percentile reports as unavailable.
    /// </summary>
    private List<decimal> ValuesAtOrBefore(DateTimeOffset cutoff)
    {
        var values = new List<decimal>(Samples.Length + 1);
        if (cutoff < Initial.ObservedUtc)
            return values;
        values.Add(Initial.Value);
        foreach (var sample in Samples)
        {
            if (sample.SimulatedUtc > cutoff)
                break;
            values.Add(sample.After);
        }
        return values;
    }

    /// <summary>
    /// Only a zero offset passes, so the same instant expressed with any other offset is rejected.
    /// </summary>
    private static void RequireUtc(DateTimeOffset value)
    {
        if (value.Offset != TimeSpan.Zero)
            throw Invalid("accumulator_timestamp_invalid");
    }

    /// <summary>
    /// The reason code becomes the exception message, and the optional inner exception is kept for
    /// overflow cases.
    /// </summary>
    private static InvalidDataException Invalid(
        string reason,
        Exception? inner = null)
        => new(reason, inner);
}
