/*
 * Immutable record pairing a prompt parameter name with its value.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudMelrarenPromptParameter
(
    string Name,
    string Value
);
