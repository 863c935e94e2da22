/*
 * Positional record pairing a JSON payload with channel, kind, invocation, sequence and event
 * identifiers.
 */
using System.Text.Json;

namespace NorraTia.App.Desktop.Hosting;

internal sealed record OpsMirrorFrame(
    string Channel,
    string Kind,
    string InvocationId,
    JsonElement Payload,
    long Seq,
    string EventId);
