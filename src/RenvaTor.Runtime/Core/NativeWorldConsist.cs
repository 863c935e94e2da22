namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;

/// <summary>One consist in the runtime world, with the facts decided after its address was bound.</summary>
/// <remarks>
/// <para>
/// Classification records the physical world as it was, so its own responsibility ends with the conflict
/// check: a consist two devices both believe they hold is classified, and the problem is reported there. What
/// is decided afterwards — that the consist was restored rather than observed, and whether its addressed
/// drives are matched completely against its definition — is state the runtime attaches, so it lives on this
/// type instead of being overloaded with a second meaning onto the classified world's own type.
/// </para>
/// <para>
/// Speed is deliberately absent: a consist has no speed of its own. <c>RequestedSpeedStep</c> and
/// <c>EffectiveSpeedStep</c> belong to the consist's <em>registration</em> — a claim on addresses by one
/// device, which a second device does not share — and <c>PhysicalStateConfirmed</c> belongs to whether a
/// <em>device's</em> reported speed was ever observed, not to anything reported by the metal. Predicates and
/// sort keys over consists resolve speed from the registration that claims the consist, not from here.
/// </para>
/// </remarks>
internal sealed record NativeWorldConsist(
    ConsistAddressBinding Binding,
    bool IsRestored,
    ImmutableArray<string> ControlProblems)
{
    /// <summary>The definition the consist's address is bound to.</summary>
    internal SoftwareConsistDefinition Definition => Binding.Definition;

    /// <summary>A consist holds no speed of its own; the value lives on its registration.</summary>
    internal int RequestedSpeedStep => 0;

    /// <summary>A consist holds no speed of its own; the value lives on its registration.</summary>
    internal int EffectiveSpeedStep => 0;

    /// <summary>A consist holds no speed confirmation of its own; it lives with the device's reported speed.</summary>
    internal bool PhysicalStateConfirmed => false;
}
