/*
 * Defines the native speed-calibration settings, a single speed measurement, the result of merging
 * a library into the package, and a strict reader for the roster/speed-profiles.json artifact. The
 * settings record picks forward or reverse values by a direction flag and checks their ranges in
 * Validate. Read first checks the top-level JSON shape, then hands each locomotive's row to
 * NativeLocomotiveSpeedJson.DeserializePackaged along with the expected organization.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

/// <summary>The outcome of merging one native speed library into the package.</summary>
internal sealed record NativeLocomotiveSpeedPackageMerge(
    NativeLocomotiveSpeedLibrary Library,
    bool Changed,
    bool KeptForBraking)
{
}

/// <summary>Grouped, explicit native speed-calibration options.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeLocomotiveSpeedSettings(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ForwardStartLevel = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ReverseStartLevel = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? ForwardBrakeCompensation = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? ReverseBrakeCompensation = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ForwardConstructedMinimumLevel = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ReverseConstructedMinimumLevel = null)
{
    /// <summary>
    /// Levels are bounded symmetrically, so Validate accepts values from -1000 to 1000 inclusive.
    /// </summary>
    internal const int MaximumLevel = 1000;

    internal int? StartLevel(bool forward)
    {
        return forward
            ? ForwardStartLevel
            : ReverseStartLevel;
    }

    /// <summary>
    /// Returns the start level's absolute value, so a reverse start of -40 gives 40. A start of 0
    /// falls back to the absolute constructed minimum, so a forward start of 0 with a constructed
    /// minimum of -25 gives 25. A missing start level, or a zero start with no constructed minimum,
    /// gives null.
    /// </summary>
    internal int? MinimumLevel(bool forward)
    {
        int? start = StartLevel(forward);
        if (!start.HasValue)
        {
            return null;
        }
        if (start.Value == 0)
        {
            int? configured = forward
                ? ForwardConstructedMinimumLevel
                : ReverseConstructedMinimumLevel;
            return configured.HasValue ? Math.Abs(configured.Value) : null;
        }
        return Math.Abs(start.Value);
    }

    internal double? BrakeCompensation(bool forward)
    {
        return forward
            ? ForwardBrakeCompensation
            : ReverseBrakeCompensation;
    }

    /// <summary>
    /// Null values pass, because none of these patterns match null. A constructed minimum of 0 is
    /// rejected, since MinimumLevel only consults it when the start level is already 0. NaN and
    /// infinite brake compensations fail the finiteness check.
    /// </summary>
    internal void Validate()
    {
        if (ForwardStartLevel is < -MaximumLevel or > MaximumLevel ||
            ReverseStartLevel is < -MaximumLevel or > MaximumLevel ||
            ForwardBrakeCompensation is { } forward && !double.IsFinite(forward) ||
            ReverseBrakeCompensation is { } reverse && !double.IsFinite(reverse) ||
            ForwardConstructedMinimumLevel is < -MaximumLevel or > MaximumLevel or 0 ||
            ReverseConstructedMinimumLevel is < -MaximumLevel or > MaximumLevel or 0)
        {
            throw new InvalidDataException(
                "native_speed_profile_settings_invalid");
        }
    }
}

/// <summary>
/// One native locomotive speed measurement: the distance covered at a speed step in the elapsed time.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeLocomotiveSpeedMeasurement(
    [property: JsonRequired] int Step,
    [property: JsonRequired] double DistanceMm,
    [property: JsonRequired] double ElapsedSeconds)
{
}

/// <summary>
/// Location and schema of the roster/speed-profiles.json package artifact.
/// </summary>
internal static class NativeLocomotiveSpeedPackageFile
{
    internal const string ArtifactPath = "roster/speed-profiles.json";
    internal const int SchemaVersion = 1;

    private static InvalidDataException Invalid()
    {
        return new InvalidDataException("native_speed_profile_package_invalid");
    }

    /// <summary>
    /// The names are compared after an ordinal sort, so property order in the file does not matter.
    /// A missing, extra or repeated top-level property makes the sequence differ and fails the
    /// read.
    /// </summary>
    private static readonly string[] Fields =
    {
        "schemaVersion", "libraries"
    };

    /// <summary>
    /// Reads the package artifact: exactly the schema version and the libraries, one library per
    /// locomotive, each checked against the expected organization the way a packaged library is.
    /// </summary>
    internal static ImmutableArray<NativeLocomotiveSpeedLibrary> Read(ReadOnlyMemory<byte> bytes, Guid expectedOrganizationId)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
            var root = document.RootElement;
            // The name check runs first, and || short-circuits, so GetProperty is reached only
            // when both properties are known to exist. The version must parse as an Int32 equal to
            // SchemaVersion.
            if (root.ValueKind != JsonValueKind.Object
                || root.EnumerateObject().Select(row => row.Name).Order(StringComparer.Ordinal)
                    .SequenceEqual(Fields.Order(StringComparer.Ordinal)) is false
                || !root.GetProperty("schemaVersion").TryGetInt32(out var version) || version != SchemaVersion
                || root.GetProperty("libraries") is not { ValueKind: JsonValueKind.Array } libraries)
                throw Invalid();
            var result = ImmutableArray.CreateBuilder<NativeLocomotiveSpeedLibrary>();
            // A locomotive id that appears twice rejects the whole package instead of keeping one
            // of the entries.
            var seen = new HashSet<Guid>();
            foreach (var row in libraries.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object
                    || !row.TryGetProperty("locomotiveId", out var id) || !id.TryGetGuid(out var locomotiveId)
                    || !seen.Add(locomotiveId))
                    throw Invalid();
                // The id parsed here is passed alongside the raw row, so the packaged deserializer
                // can check the row against this locomotive as well as the organization.
                result.Add(NativeLocomotiveSpeedJson.DeserializePackaged(row.GetRawText(), expectedOrganizationId, locomotiveId));
            }
            return result.ToImmutable();
        }
        catch (JsonException)
        {
            // JSON syntax and depth errors are rethrown as the same error code as shape failures,
            // so callers deal with a single error.
            throw Invalid();
        }
    }
}
