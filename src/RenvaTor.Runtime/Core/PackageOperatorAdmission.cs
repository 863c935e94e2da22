/*
 * Admission result holding a nullable operator identity and a nullable refusal text; nothing here
 * requires exactly one of them to be set.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record PackageOperatorAdmission(
    PackageOperatorIdentity? Identity,
    string? Refusal);
