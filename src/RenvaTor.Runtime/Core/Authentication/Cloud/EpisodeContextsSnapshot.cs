using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

/// <summary>The episode authority contexts the cloud answered for the signed-in organization.</summary>
internal sealed record EpisodeContextsSnapshot(ImmutableArray<EpisodeAuthorityContext> Contexts);
