/*
 * Builds, once, the fixed vocabulary that signal policy authoring works against: three named fact
 * sets and a list of functions. Each fact has a name, a type name and whether it may be null. Each
 * set also carries a list of type names, and each function carries a name, an argument count and
 * two type names. The base and progression sets share one list of facts, and progression adds its
 * candidate facts after them.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal static class NativeSignalPolicyVocabulary
{
    internal const string Base = "baseChecks";
    internal const string Progression = "progression";
    internal const string Speed = "divergingSpeedClasses";

    /// <summary>
    /// Built once with the type, so every read returns the same instance.
    /// </summary>
    internal static SignalPolicyAuthoringVocabulary Definition { get; } = Build();

    private static SignalPolicyAuthoringVocabulary Build()
    {
        // These eleven facts form the whole base set and the front of the progression set, so
        // changing one here changes both.
        var common = new[]
        {
            (Name: "isSignalHeld", Type: "boolean", Nullable: false),
            (Name: "isBlockOccupied", Type: "boolean", Nullable: false),
            (Name: "isRouteLocked", Type: "boolean", Nullable: false),
            (Name: "isDistantSignal", Type: "boolean", Nullable: false),
            (Name: "nextSignalAspectCode", Type: "string", Nullable: true),
            (Name: "isDivergingRoute", Type: "boolean", Nullable: false),
            (Name: "numberOfHeads", Type: "number", Nullable: false),
            (Name: "divergingSpeedClass", Type: "string", Nullable: true),
            (Name: "hasSignalingSystem", Type: "boolean", Nullable: false),
            (Name: "missingSystemCode", Type: "string", Nullable: false),
            (Name: "systemCode", Type: "string", Nullable: true)
        };
        // Appends seven facts to the shared eleven, giving eighteen; the dotted names sit under
        // the record-typed candidate fact by prefix.
        var progression = common.Concat(new[]
        {
            (Name: "candidate", Type: "record", Nullable: false),
            (Name: "candidate.nextAspectCode", Type: "string", Nullable: false),
            (Name: "candidate.isDivergingRoute", Type: "boolean", Nullable: false),
            (Name: "candidate.isDistantSignal", Type: "boolean", Nullable: false),
            (Name: "candidate.divergingSpeedClass", Type: "string", Nullable: true),
            (Name: "candidate.minimumHeads", Type: "number", Nullable: true),
            (Name: "candidate.resultingAspectCode", Type: "string", Nullable: false)
        }).ToArray();
        // Copies each tuple's name, type and nullability straight into a fact, in that order.
        static SignalPolicyFact Fact((string Name, string Type, bool Nullable) value)
            => new(value.Name, value.Type, value.Nullable);
        // The first list holds the three sets, and the speed set has its own three facts instead
        // of the shared ones. The second list holds the functions, two of which give -1 in place
        // of a fixed argument count.
        return new SignalPolicyAuthoringVocabulary(
            [
                new(Base, common.Select(Fact).ToImmutableArray(), ["boolean"]),
                new(Progression, progression.Select(Fact).ToImmutableArray(), ["boolean", "number"]),
                new(Speed,
                    new[]
                    {
                        new SignalPolicyFact("isDiverging", "boolean", false),
                        new SignalPolicyFact("routeSpeedLimitMph", "number", true),
                        new SignalPolicyFact("systemCode", "string", true)
                    }.ToImmutableArray(),
                    ["boolean"]) ],
            [
            new SignalPolicyFunction("ABS", 1, "number", "number"),
            new SignalPolicyFunction("CEIL", 1, "number", "number"),
            new SignalPolicyFunction("FLOOR", 1, "number", "number"),
            new SignalPolicyFunction("MIN", 2, "number", "number"),
            new SignalPolicyFunction("MAX", 2, "number", "number"),
            new SignalPolicyFunction("CLAMP", 3, "number", "number"),
            new SignalPolicyFunction("MOST_RESTRICTIVE_SPEED", -1, "number", "number"),
            new SignalPolicyFunction("ANY_TRUE", -1, "boolean", "boolean") ]);
    }
}
