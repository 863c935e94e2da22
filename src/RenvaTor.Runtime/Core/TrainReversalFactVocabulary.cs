using System;
using System.Collections.Frozen;
using System.Collections.Generic;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The names the session-fact seam may carry about a reversal, the values each may carry,
/// and what each value's own type is.
/// </summary>
public static class TrainReversalFactVocabulary
{
    /// <summary>How the scheduler may legally evaluate this train. One of <see cref="ReversalKinds"/>.</summary>
    public const string ReversalKind = "reversal.kind";

    /// <summary>The train's identity. Text.</summary>
    public const string TrainId = "train.id";

    /// <summary>The train's type. Text.</summary>
    public const string TrainType = "train.type";

    /// <summary>Where the cars on the chosen outbound track came from. One of <see cref="MakeUpSources"/>. Text.</summary>
    public const string TrainMakeUpSource = "train.makeUpSource";

    /// <summary>The author's statement that these cars may be set on either way. Boolean.</summary>
    public const string TrainStatedMayReverse = "train.statedMayReverse";

    /// <summary>Every coupled loco is powered. Boolean.</summary>
    public const string TrainAllPowered = "train.allPowered";

    /// <summary>Powered at both ends. Boolean.</summary>
    public const string TrainPoweredAtBothEnds = "train.poweredAtBothEnds";

    /// <summary>Car count. Number.</summary>
    public const string TrainCarCount = "train.carCount";

    /// <summary>Loco count. Number.</summary>
    public const string TrainLocomotiveCount = "train.locomotiveCount";

    /// <summary>Whether the engines are known. Boolean.</summary>
    public const string TrainEnginesKnown = "train.enginesKnown";

    /// <summary>A light engine. Boolean.</summary>
    public const string TrainLightEngine = "train.lightEngine";

    /// <summary>
    /// The values ReversalKind may carry, listed in ReversalKinds.
    /// </summary>
    public const string PathFound = "pathFound";
    public const string Deliberate = "deliberate";

    /// <summary>
    /// The values TrainMakeUpSource may carry, listed in MakeUpSources.
    /// </summary>
    public const string SourcePackage = "package";
    public const string SourceFormation = "formation";
    public const string SourceNone = "none";

    /// <summary>Which reversal a request settles.</summary>
    public static IReadOnlyList<string> ReversalKinds { get; } = [PathFound, Deliberate];

    /// <summary>Where the cars standing on the chosen outbound track came from.</summary>
    public static IReadOnlyList<string> MakeUpSources { get; } = [SourcePackage, SourceFormation, SourceNone];

    /// <summary>What each matchable reversal fact may carry.</summary>
    public static FrozenDictionary<string, (Kind Type, bool Tri)> Facts { get; } =
        new Dictionary<string, (Kind, bool)>(StringComparer.Ordinal)
        {
            // The flag beside each type is kept as given here; only the four entries marked true
            // carry it, among them car count but not locomotive count.
            [ReversalKind] = (Kind.Text, false),
            [TrainId] = (Kind.Text, false),
            [TrainType] = (Kind.Text, false),
            [TrainMakeUpSource] = (Kind.Text, false),
            [TrainStatedMayReverse] = (Kind.Boolean, true),
            [TrainAllPowered] = (Kind.Boolean, true),
            [TrainPoweredAtBothEnds] = (Kind.Boolean, true),
            [TrainCarCount] = (Kind.Number, true),
            [TrainLocomotiveCount] = (Kind.Number, false),
            [TrainEnginesKnown] = (Kind.Boolean, false),
            [TrainLightEngine] = (Kind.Boolean, false),
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>A fact's own type.</summary>
    public enum Kind
    {
        /// <summary>
        /// The three types a fact in Facts may have; every entry uses one of them.
        /// </summary>
        Text,
        Number,
        Boolean,
    }
}
