/*
 * Immutable records that describe a signal policy authoring vocabulary (stages with their typed
 * facts and result kinds, plus named functions) and the id, version, hash string and canonical
 * JSON recorded when a policy is admitted.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Nullable defaults to false, so a fact is non-nullable unless a caller says otherwise.
/// </summary>
public sealed record SignalPolicyFact(
    string Path,
    string Type,
    bool Nullable = false);

public sealed record SignalPolicyFunction(
    string Name,
    int Arity,
    string ArgumentType,
    string ResultType);

public sealed record SignalPolicyStage(
    string Stage,
    ImmutableArray<SignalPolicyFact> Facts,
    ImmutableArray<string> ResultKinds);

public sealed record SignalPolicyAuthoringVocabulary(
    ImmutableArray<SignalPolicyStage> Stages,
    ImmutableArray<SignalPolicyFunction> Functions);

public sealed record SignalPolicyAdmissionResult(
    string Id,
    int Version,
    string PolicySha256,
    string CanonicalJson);
