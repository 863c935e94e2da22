/*
 * Immutable result of a mesh witness call: a nullable cloud answer plus a reason string that must
 * always be supplied.
 */
using RenvaTor.Runtime.Core.Authentication.Cloud;

namespace RenvaTor.Runtime.Core;

internal sealed record MeshWitnessCallResult(
    CloudMeshWitnessAnswer? Answer,
    string Reason);
