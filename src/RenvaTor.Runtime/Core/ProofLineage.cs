/*
 * Immutable records hold a parsed crew mutation with its JSON snapshots, plus value-type records
 * for block facing evidence and applied imports that compare field by field.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

public sealed record ParsedCrewMutation(
    CrewMutationSigningInput SigningInput,
    DateTimeOffset MutatedAtUtc,
    JsonElement Authorizer,
    JsonElement Before,
    JsonElement After,
    JsonElement Session);

internal readonly record struct PhysicalFacingEvidence(
    Guid BlockId,
    TrainFacingOrientation? Facing,
    DateTimeOffset AtUtc,
    bool ThisRun);

/// <summary>
/// Superseded defaults to false, so a caller that passes only the two timestamps gets an import
/// that is not superseded.
/// </summary>
internal readonly record struct PhysicalAppliedImport(
    DateTimeOffset ImportedAtUtc,
    DateTimeOffset AppliedAtUtc,
    bool Superseded = false);
