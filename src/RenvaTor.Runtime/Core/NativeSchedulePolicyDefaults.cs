/*
 * Loads a default schedule-policy template from an embedded JSON resource, validates it strictly
 * once, and turns it on request into an in-memory set of serialized rule files for a given
 * organization and layout. Compile writes those files as UTF-8 JSON keyed by path and passes them
 * to NativeRulebookCatalog.ReadEmbedded. NativeSchedulePolicyParameterCompiler checks each rule's
 * action parameters field by field and throws InvalidDataException on anything unexpected.
 * SchedulePolicyActions supplies the trigger and action names that both the template check and the
 * parameter compiler test against.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

/// <summary>The product-default schedule-policy rulebook bootstrapped for every product catalogue.</summary>
internal static class NativeSchedulePolicyDefaults
{
    internal const string SourceId = "product-schedule-policy";
    /// <summary>
    /// Owner recorded on the generated rulebook; it is kept separate from the organization passed
    /// to Compile.
    /// </summary>
    internal static readonly Guid ProductOrganization = new("00000000-0000-0000-0000-000000000001");
    internal static Guid BookId => Definition.BookId;

    /// <summary>
    /// Unknown JSON members make template deserialization throw a JsonException instead of being
    /// ignored; camelCase maps the record properties to template keys.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// Static initializers run in textual order, so this must stay below Json or Load would run
    /// before its options are assigned; a Load failure surfaces as a TypeInitializationException on
    /// first use of the class.
    /// </summary>
    private static readonly Template Definition = Load();

    /// <summary>
    /// Each call builds a fresh path-to-bytes map that mirrors the rule file layout, so the same
    /// template yields a separate catalogue per organization and layout.
    /// </summary>
    internal static NativeRulebookCatalog Compile(Guid organization, Guid layout)
    {
        // The version is rendered culture-invariant, so template version 1 becomes "1" on every
        // machine.
        var book = new NativeRulebook(
            BookId,
            ProductOrganization,
            Definition.Name,
            Definition.Version.ToString(CultureInfo.InvariantCulture),
            Definition.Citation,
            "Modern",
            "Global",
            "RouteBased",
            DateOnly.MinValue,
            null,
            "Published");
        var files = new Dictionary<string, ReadOnlyMemory<byte>>();
        // The rule count in the manifest follows the template, so it matches the number of rule
        // files written below.
        Put("rules/manifest.json", new NativeRuleManifest(
            1,
            new DateTime(2026, 10, 6, 0, 0, 0, DateTimeKind.Utc),
            1,
            1,
            Definition.Rules.Length,
            1,
            0,
            false,
            null));
        // The "D" format gives the hyphenated GUID, so each file name equals its record's id.
        Put($"rules/system_rulebooks/{book.Id:D}.json", book);
        foreach (var row in Definition.Rules)
        {
            // Every template row becomes an enabled rule whose parameters are the raw JSON text
            // already accepted by the parameter compiler in Load.
            var rule = new NativeRule(
                row.Id,
                book.Id,
                row.RuleNumber,
                row.Name,
                null,
                row.TriggerType,
                row.ActionType,
                null,
                null,
                row.Priority,
                true,
                row.ConditionExpressionText,
                row.ActionParams.GetRawText(),
                null,
                null,
                null);
            // Load rejects duplicate rule ids, which keeps these paths unique; otherwise
            // Dictionary.Add would throw here.
            Put($"rules/system_rules/{rule.Id:D}.json", rule);
        }
        // One binding ties the caller's layout to this book.
        Put("rules/layout_bindings.json", new[]
        {
            new NativeRuleBinding(Definition.BindingId, layout, book.Id, 0, null, null, null),
        });
        // Sessions and overrides are written as empty JSON arrays rather than left out.
        Put("rules/operating_sessions.json", Array.Empty<NativeRuleSession>());
        Put("rules/overrides.json", Array.Empty<NativeRuleOverride>());
        return NativeRulebookCatalog.ReadEmbedded(organization, layout, files);

        void Put<T>(string path, T value)
            => files.Add(path, JsonSerializer.SerializeToUtf8Bytes(value, Json));
    }

    /// <summary>
    /// Resources are matched by name suffix; Single throws if none or more than one match.
    /// </summary>
    private static Template Load()
    {
        var assembly = typeof(NativeSchedulePolicyDefaults).Assembly;
        var name = assembly.GetManifestResourceNames()
            .Single(item => item.EndsWith(".Rules.NativeSchedulePolicyDefaults.json", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(name) ?? throw Invalid();
        // Resources that are empty or larger than 65,536 bytes are rejected before parsing.
        if (stream.Length is <= 0 or > 65_536)
        {
            throw Invalid();
        }
        var value = JsonSerializer.Deserialize<Template>(stream, Json);
        // Sorted action types must equal the sorted contents of SchedulePolicyActions.All, so the
        // template has exactly four rules, one per action; two rules with the same action fail
        // even if the count is right.
        if (value?.Version != 1
            || value.BookId == Guid.Empty
            || value.BindingId == Guid.Empty
            || string.IsNullOrWhiteSpace(value.Name)
            || string.IsNullOrWhiteSpace(value.Citation)
            || value.Citation.Length > 256
            || value.Rules is not { Length: > 0 and <= 64 }
            || value.Rules.Select(static row => row.Id).Distinct().Count() != value.Rules.Length
            || !value.Rules.Select(static row => row.ActionType).Order(StringComparer.Ordinal)
                .SequenceEqual(SchedulePolicyActions.All.Order(StringComparer.Ordinal))
            || value.Rules.Any(static row => row.Id == Guid.Empty
                || string.IsNullOrWhiteSpace(row.RuleNumber)
                || string.IsNullOrWhiteSpace(row.Name)
                || row.ConditionExpressionText != "true"
                || row.Priority < 0))
        {
            throw Invalid();
        }
        // The parsed result is discarded; this only checks that each row's trigger, action and
        // parameters would compile.
        foreach (var row in value.Rules)
        {
            NativeSchedulePolicyParameterCompiler.Read(
                row.TriggerType, row.ActionType, row.ActionParams.GetRawText());
        }
        return value;
    }

    private static InvalidDataException Invalid() => new("schedule_policy_default_invalid");

    /// <summary>
    /// Keys map camelCase, and any extra key in the resource is a deserialization error.
    /// </summary>
    private sealed record Template(
        int Version,
        Guid BookId,
        Guid BindingId,
        string Name,
        string Citation,
        Row[] Rules);

    private sealed record Row(
        Guid Id,
        string RuleNumber,
        string Name,
        string TriggerType,
        string ActionType,
        int Priority,
        string ConditionExpressionText,
        JsonElement ActionParams);
}

/// <summary>Strict parameters for the four product-default schedule hooks.</summary>
internal static class NativeSchedulePolicyParameterCompiler
{
    internal const string Unsupported = "schedule_policy_parameters_unsupported";
    /// <summary>
    /// Compared with string length, so the limit counts UTF-16 characters, not bytes.
    /// </summary>
    private const int MaximumJson = 16_384;

    /// <summary>
    /// Checks the hook name and size, parses the JSON to an object, gathers its fields, and lets
    /// the action's reader remove each field it consumes; any field still left afterwards is
    /// rejected.
    /// </summary>
    internal static NativeSchedulePolicyParameters Read(string trigger, string action, string json)
    {
        if (!SchedulePolicyActions.Hook(trigger, action)
            || string.IsNullOrWhiteSpace(json)
            || json.Length > MaximumJson)
        {
            throw Invalid();
        }
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw Invalid();
            }
            // JsonDocument keeps repeated property names, so collecting them here is what rejects
            // input like {"mode":"smart","mode":"fixed"}.
            var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var field in root.EnumerateObject())
            {
                if (!fields.TryAdd(field.Name, field.Value))
                {
                    throw Invalid();
                }
            }
            // Every action may carry an optional reason of up to 512 characters.
            var reason = fields.Remove("reason", out var reasonValue) ? Text(reasonValue, 512) : null;
            // The default arm is only reached for routeClassOrder, because Hook has already
            // limited action to the four known names.
            NativeSchedulePolicyParameters parameters = action switch
            {
                "schedule.lookAhead" => LookAhead(fields, reason),
                "schedule.startReservation" => new NativeScheduleStartReservationParameters(
                    Choice(Take(fields, "reserve"), NativeScheduleStartReservationParameters.Values),
                    reason),
                "schedule.release" => Release(fields, reason),
                _ => RouteClassOrder(fields, reason),
            };
            // For example, lookAhead with {"mode":"smart","legs":4} fails here: smart never takes
            // legs, so it stays in the map.
            if (fields.Count != 0)
            {
                throw Invalid();
            }
            return parameters;
        }
        catch (JsonException)
        {
            throw Invalid();
        }
    }

    private static NativeScheduleLookAheadParameters LookAhead(
        Dictionary<string, JsonElement> fields,
        string? reason)
    {
        // Smart mode carries no leg count; fixed mode needs an integer from 1 to 4096, so 4.5
        // fails TryGetInt32 and "4" fails the kind check.
        if (Choice(Take(fields, "mode"), ["smart", "fixed"]) == "smart")
        {
            return new NativeScheduleLookAheadParameters(null, reason);
        }
        var value = Take(fields, "legs");
        if (value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out var legs)
            || legs is < 1 or > 4_096)
        {
            throw Invalid();
        }
        return new NativeScheduleLookAheadParameters(legs, reason);
    }

    private static NativeScheduleReleaseParameters Release(
        Dictionary<string, JsonElement> fields,
        string? reason)
    {
        // A missing flag reads as false, while a present one must be a JSON boolean; a value such
        // as 1 or "true" is rejected.
        bool Flag(string name)
        {
            if (!fields.Remove(name, out var value))
            {
                return false;
            }
            return value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => throw Invalid(),
            };
        }
        return new NativeScheduleReleaseParameters(
            Choice(Take(fields, "variant"), NativeScheduleReleaseParameters.Variants),
            Flag("keepPreviouslyActiveRoutes"),
            Flag("noEnforcedReleaseOnTermination"),
            Flag("releaseDestinationBlock"),
            Flag("releaseLastBlock"),
            reason);
    }

    private static NativeScheduleRouteClassOrderParameters RouteClassOrder(
        Dictionary<string, JsonElement> fields,
        string? reason)
    {
        // Tiers is a list of 1 to 64 non-empty arrays, and each class name may appear once across
        // all tiers, with at most 64 in total.
        var tiers = Take(fields, "tiers");
        if (tiers.ValueKind != JsonValueKind.Array || tiers.GetArrayLength() is 0 or > 64)
        {
            throw Invalid();
        }
        var classes = new HashSet<string>(StringComparer.Ordinal);
        var builder = ImmutableArray.CreateBuilder<ImmutableArray<string>>();
        foreach (var tier in tiers.EnumerateArray())
        {
            if (tier.ValueKind != JsonValueKind.Array || tier.GetArrayLength() == 0)
            {
                throw Invalid();
            }
            var values = ImmutableArray.CreateBuilder<string>();
            foreach (var value in tier.EnumerateArray())
            {
                var route = Text(value, 64);
                if (!classes.Add(route) || classes.Count > 64)
                {
                    throw Invalid();
                }
                values.Add(route);
            }
            builder.Add(values.ToImmutable());
        }
        // The fallback must be one of the listed classes: tiers [["a","b"],["c"]] accept "c" but
        // reject "d".
        var unclassified = Text(Take(fields, "unclassified"), 64);
        if (!classes.Contains(unclassified))
        {
            throw Invalid();
        }
        return new NativeScheduleRouteClassOrderParameters(
            builder.ToImmutable(),
            unclassified,
            reason);
    }

    /// <summary>
    /// Removing the field is what lets Read detect leftover fields afterwards; a missing required
    /// field throws.
    /// </summary>
    private static JsonElement Take(Dictionary<string, JsonElement> fields, string name)
        => fields.Remove(name, out var value) ? value : throw Invalid();

    /// <summary>
    /// Matching is exact and ordinal, so "Smart" is not accepted for "smart".
    /// </summary>
    private static string Choice(JsonElement value, IReadOnlyCollection<string> allowed)
    {
        var item = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        return item is not null && allowed.Contains(item, StringComparer.Ordinal) ? item : throw Invalid();
    }

    /// <summary>
    /// Accepts only strings of 1 to the maximum number of characters, with no leading or trailing
    /// whitespace and no control characters; " x" fails the trim check.
    /// </summary>
    private static string Text(JsonElement value, int maximum)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            throw Invalid();
        }
        var text = value.GetString();
        return text is { Length: >= 1 and var length } && length <= maximum && text == text.Trim()
            && !text.Any(char.IsControl)
            ? text
            : throw Invalid();
    }

    private static InvalidDataException Invalid() => new(Unsupported);
}

/// <summary>Public stable vocabulary for schedule-policy BeforeScheduleRun hooks.</summary>
public static class SchedulePolicyActions
{
    public const string Trigger = "BeforeScheduleRun";
    public const string Prefix = "schedule.";
    public const string LookAhead = "schedule.lookAhead";
    public const string StartReservation = "schedule.startReservation";
    public const string Release = "schedule.release";
    public const string RouteClassOrder = "schedule.routeClassOrder";

    public static ImmutableArray<string> All { get; } =
    [
        LookAhead,
        StartReservation,
        Release,
        RouteClassOrder,
    ];

    /// <summary>
    /// Both comparisons are ordinal and case-sensitive; a null action returns false.
    /// </summary>
    public static bool Hook(string trigger, string action)
        => trigger == Trigger && action is not null && All.Contains(action);

    /// <summary>
    /// Checks only the prefix, so names outside All, such as "schedule.other", still count as part
    /// of the family; null returns false.
    /// </summary>
    public static bool Family(string action)
        => action?.StartsWith(Prefix, StringComparison.Ordinal) == true;
}
