/*
 * Carries what a rule expression is evaluated against: a record of root values, an optional UTC
 * operating time, a table catalog with an optional signal-speed column, and accumulator sources,
 * live state and snapshots. The context is immutable: each With method copies every field into a
 * new instance, and the private constructor validates each combination. Accumulator parts must be
 * added in order, because WithAccumulators clears the live state and observation,
 * WithLiveAccumulators clears the observation, and WithAccumulatorObservation needs live state
 * already set. ReadJson builds the root record from strict UTF-8 JSON. The compilation record
 * pairs a compiled expression with a reason and an offset.
 */
namespace RenvaTor.Runtime.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Success depends only on Expression being non-null; Reason and Offset play no part in it.
/// </summary>
internal sealed record NativeRuleExpressionCompilation(
    NativeRuleExpression? Expression,
    string? Reason,
    int Offset)
{
    internal bool Success => this.Expression is not null;
}

internal sealed class NativeRuleExpressionContext
{
    internal NativeRuleExpressionValue Roots { get; }
    internal DateTimeOffset? OperatingTimeUtc { get; }
    internal NativeAutomationTableCatalog Tables { get; }
    internal Guid? SignalSpeedTableId { get; }
    internal string? SignalSpeedColumn { get; }
    internal NativeAccumulatorExpressionSource? Accumulators { get; }
    internal NativeAccumulatorState? LiveAccumulators { get; }
    internal NativeAccumulatorSnapshot? AccumulatorObservation { get; }

    private NativeRuleExpressionContext(
        NativeRuleExpressionValue roots,
        DateTimeOffset? operatingTimeUtc,
        NativeAutomationTableCatalog tables,
        Guid? signalSpeedTableId,
        string? signalSpeedColumn,
        NativeAccumulatorExpressionSource? accumulators,
        NativeAccumulatorState? liveAccumulators,
        NativeAccumulatorSnapshot? accumulatorObservation)
    {
        // Roots must be a record. A time, when given, must have a zero offset and must not be
        // DateTimeOffset.MinValue, so a +02:00 time is rejected rather than converted.
        if ((roots.Kind != NativeRuleExpressionValueKind.Record) ||
            (operatingTimeUtc is DateTimeOffset time &&
             (time.Offset != TimeSpan.Zero || time == DateTimeOffset.MinValue)) ||
            tables is null)
        {
            throw NativeRuleExpressionValue.Invalid();
        }

        // Live state is checked against the source and observation on every construction,
        // including the copies made by WithTables and WithRoots, and each check takes a fresh
        // Capture of the owner. An observation without live state is rejected.
        if (liveAccumulators is not null)
        {
            RequireLivePairing(accumulators, liveAccumulators, accumulatorObservation);
        }
        else if (accumulatorObservation is not null)
            throw NativeRuleExpressionValue.Invalid();

        this.Roots = roots;
        this.OperatingTimeUtc = operatingTimeUtc;
        this.Tables = tables;
        this.SignalSpeedTableId = signalSpeedTableId;
        this.SignalSpeedColumn = signalSpeedColumn;
        this.Accumulators = accumulators;
        this.LiveAccumulators = liveAccumulators;
        this.AccumulatorObservation = accumulatorObservation;
    }

    /// <summary>
    /// Starts with the Absent table catalog and no accumulators; a null roots value throws the same
    /// invalid-value exception as the constructor checks.
    /// </summary>
    internal static NativeRuleExpressionContext Create(
        NativeRuleExpressionValue roots,
        DateTimeOffset? operatingTimeUtc = null) =>
        new(
            roots ?? throw NativeRuleExpressionValue.Invalid(),
            operatingTimeUtc,
            NativeAutomationTableCatalog.Absent,
            null,
            null,
            null,
            null,
            null);

    /// <summary>
    /// Keeps the roots, time and tables but drops any live state and observation, so
    /// WithLiveAccumulators must follow to pair them again.
    /// </summary>
    internal NativeRuleExpressionContext WithAccumulators(NativeAccumulatorExpressionSource source)
    {
        if (source is null) throw NativeRuleExpressionValue.Invalid();
        return new NativeRuleExpressionContext(
            this.Roots,
            this.OperatingTimeUtc,
            this.Tables,
            this.SignalSpeedTableId,
            this.SignalSpeedColumn,
            source,
            null,
            null);
    }

    internal NativeRuleExpressionContext WithLiveAccumulators(NativeAccumulatorState owner)
    {
        if (owner is null) throw NativeRuleExpressionValue.Invalid();
        return new NativeRuleExpressionContext(
            this.Roots,
            this.OperatingTimeUtc,
            this.Tables,
            this.SignalSpeedTableId,
            this.SignalSpeedColumn,
            this.Accumulators,
            owner,
            null);
    }

    /// <summary>
    /// Live state must already be set; the constructor then checks the snapshot against a fresh
    /// capture of that state.
    /// </summary>
    internal NativeRuleExpressionContext WithAccumulatorObservation(
        NativeAccumulatorSnapshot snapshot)
    {
        if (snapshot is null || this.LiveAccumulators is null)
            throw NativeRuleExpressionValue.Invalid();
        return new NativeRuleExpressionContext(
            this.Roots,
            this.OperatingTimeUtc,
            this.Tables,
            this.SignalSpeedTableId,
            this.SignalSpeedColumn,
            this.Accumulators,
            this.LiveAccumulators,
            snapshot);
    }

    internal NativeRuleExpressionContext WithTables(
        NativeAutomationTableCatalog tables,
        Guid? signalSpeedTableId = null,
        string? signalSpeedColumn = null)
    {
        // The id and column must be both absent or both present, and when present the id must not
        // be Guid.Empty and the column must not be empty. For example, (null, null) and (id,
        // "speed") pass, while (id, null), (null, "speed"), (Guid.Empty, "speed") and (id, "")
        // throw.
        if (tables is null ||
            !signalSpeedTableId.HasValue != (signalSpeedColumn is null) ||
            signalSpeedTableId is Guid id && (id == Guid.Empty || string.IsNullOrEmpty(signalSpeedColumn)))
        {
            throw NativeRuleExpressionValue.Invalid();
        }
        return new NativeRuleExpressionContext(
            this.Roots,
            this.OperatingTimeUtc,
            tables,
            signalSpeedTableId,
            signalSpeedColumn,
            this.Accumulators,
            this.LiveAccumulators,
            this.AccumulatorObservation);
    }
    /// <summary>
    /// Overlays the replacements on the current roots, matching names without regard to case. A
    /// replacement for "speed" overwrites the value of an existing "Speed" and keeps the existing
    /// spelling, and all other fields stay.
    /// </summary>
    internal NativeRuleExpressionContext WithRoots(IEnumerable<KeyValuePair<string, NativeRuleExpressionValue>> replacements)
    {
        var replacement = NativeRuleExpressionValue.Record(replacements);
        var values = this.Roots.Fields.ToDictionary(StringComparer.OrdinalIgnoreCase);
        foreach (var field in replacement.Fields) values[field.Key] = field.Value;
        return new NativeRuleExpressionContext(
            NativeRuleExpressionValue.Record(values), this.OperatingTimeUtc, this.Tables, this.SignalSpeedTableId, this.SignalSpeedColumn,
            this.Accumulators, this.LiveAccumulators, this.AccumulatorObservation);
    }

    /// <summary>
    /// Compares a fresh snapshot of the owner with two optional inputs. The source must agree with
    /// it on SourcePresent and the seed hash, and the observation must come from the same
    /// OwnerEpoch and seed hash; a null source or observation skips its check.
    /// </summary>
    private static void RequireLivePairing(
        NativeAccumulatorExpressionSource? source,
        NativeAccumulatorState owner,
        NativeAccumulatorSnapshot? observation)
    {
        NativeAccumulatorSnapshot current = owner.Capture();
        if (source is not null &&
            (source.SourcePresent != current.SourcePresent ||
             !string.Equals(
                source.SourceSha256,
                current.SeedSourceSha256,
                StringComparison.Ordinal)))
        {
            throw NativeRuleExpressionValue.Invalid();
        }
        if (observation is not null &&
            (observation.OwnerEpoch != current.OwnerEpoch ||
             !string.Equals(
                observation.SeedSourceSha256,
                current.SeedSourceSha256,
                StringComparison.Ordinal)))
        {
            throw NativeRuleExpressionValue.Invalid();
        }
    }

    /// <summary>
    /// The result has no tables or accumulators; add them with the With methods.
    /// </summary>
    internal static NativeRuleExpressionContext ReadJson(
        ReadOnlySpan<byte> bytes,
        DateTimeOffset? operatingTimeUtc = null)
    {
        try
        {
            // Strict decoding of the whole input throws on invalid UTF-8 before parsing, and the
            // catch below maps that to the invalid-value exception.
            _ = new System.Text.UTF8Encoding(false, true).GetCharCount(bytes);
            // Nesting deeper than 32 levels fails as a JsonException.
            using var document = System.Text.Json.JsonDocument.Parse(
                bytes.ToArray(),
                new System.Text.Json.JsonDocumentOptions { MaxDepth = 32 });
            // The root must be a JSON object, because the constructor accepts only a record.
            return Create(Read(document.RootElement), operatingTimeUtc);
        }
        catch (System.Text.Json.JsonException)
        {
            throw NativeRuleExpressionValue.Invalid();
        }
        catch (System.Text.DecoderFallbackException)
        {
            throw NativeRuleExpressionValue.Invalid();
        }
    }

    /// <summary>
    /// Maps JSON to expression values recursively. Numbers outside the decimal range, such as
    /// 1e400, fall to the last arm and throw.
    /// </summary>
    private static NativeRuleExpressionValue Read(
        System.Text.Json.JsonElement element) =>
        element.ValueKind switch
        {
            System.Text.Json.JsonValueKind.Null =>
                NativeRuleExpressionValue.Null,
            System.Text.Json.JsonValueKind.True =>
                NativeRuleExpressionValue.Boolean(true),
            System.Text.Json.JsonValueKind.False =>
                NativeRuleExpressionValue.Boolean(false),
            System.Text.Json.JsonValueKind.Number when
                element.TryGetDecimal(out var number) =>
                NativeRuleExpressionValue.Number(number),
            System.Text.Json.JsonValueKind.String =>
                NativeRuleExpressionValue.String(element.GetString()),
            System.Text.Json.JsonValueKind.Array =>
                NativeRuleExpressionValue.List(element.EnumerateArray().Select(Read)),
            System.Text.Json.JsonValueKind.Object =>
                NativeRuleExpressionValue.Record(
                    element.EnumerateObject().Select(property =>
                        KeyValuePair.Create(property.Name, Read(property.Value)))),
            _ => throw NativeRuleExpressionValue.Invalid()
        };
}
