using System.Text.Json;

namespace RenvaTor.Runtime.Core.Realtime;

/// <summary>Handles one inbound hub invocation and returns its result, or null for none.</summary>
internal delegate Task<object?> OpsHubInvocationHandler(
    string hubMethod, IReadOnlyList<JsonElement> arguments, CancellationToken cancellationToken);
