using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

// Native, side-effect-free resolution of a loco-function command: the function
// number and the targeted locomotive(s) for push, slide and toggle on their
// None | CarCons | DccEx policies. No envelope parsing, no effects, no manager.

// The one fact a request can carry — a consist vehicle's id, name, whether it is
// a locomotive, and its decoder address/number — reduced outside the resolve so
// that resolving is pure over facts. It is narrowed to the only six attributes
// the resolve reads.
internal readonly record struct NativeLocoFunctionVehicle(
    Guid VehicleId, string Name, bool IsLocomotive, int DccAddress, int Number)
{
    // The decoder function macro this locomotive's function-Number label names,
    // or null when the macro is not registered.
    internal RuntimeDecoderFunctionMacro? Macro { get; init; }
}

// The number reduced once from the request token plus its macro label (null
// when the consist is unresolved or the macro is not registered), or the
// refusal the token-grammar failure owns.
internal readonly record struct NativeLocoFunctionResolved(
    int Number, RuntimeDecoderFunctionMacro? Macro, string? Refusal);

// The result of resolving a loco-function command: the targeted locomotives,
// the toggled one, the skipped steps, and the refusal when it was refused.
internal sealed record NativeLocoFunctionTargets(
    ImmutableArray<NativeLocoFunctionTarget> Targets,
    NativeLocoFunctionTarget Toggled,
    ImmutableArray<NativeLocoFunctionSkip> Skipped,
    string? Refusal)
{
    /// <summary>
    /// A refused result has no targets and no skips, and Toggled is the default value: an empty
    /// Guid at position 0 with number 0. Toggled therefore names no real locomotive here. Refusal
    /// is set and NoChange stays null, which is the reverse of Nothing, so callers tell the two
    /// outcomes apart by which string is non-null.
    /// </summary>
    internal static NativeLocoFunctionTargets Refuse(string reason) => new(
        ImmutableArray<NativeLocoFunctionTarget>.Empty,
        default,
        ImmutableArray<NativeLocoFunctionSkip>.Empty,
        reason);

    // A done command at no targets; the reason is carried as NoChange rather
    // than as a refusal.
    internal static NativeLocoFunctionTargets Nothing(string reason) => new(
        ImmutableArray<NativeLocoFunctionTarget>.Empty,
        default,
        ImmutableArray<NativeLocoFunctionSkip>.Empty,
        null)
    { NoChange = reason };

    // The request had no outbound targets: a clean no-change, not a refusal.
    internal string? NoChange { get; init; }
}

// One outbound function packet per targeted loco; Macro carries the macro label.
internal readonly record struct NativeLocoFunctionTarget(
    int Position, Guid Locomotive, int Number)
{
    /// <summary>
    /// This is declared outside the positional parameters, so it is not part of deconstruction. It
    /// is null unless set with an initializer. It still takes part in the record's generated
    /// equality, so two targets with the same position, locomotive and number differ when their
    /// macros differ.
    /// </summary>
    internal RuntimeDecoderFunctionMacro? Macro { get; init; }
}

// A positioned step that was skipped, with its reason — never an outbound packet.
internal readonly record struct NativeLocoFunctionSkip(Guid Locomotive, string Reason);
