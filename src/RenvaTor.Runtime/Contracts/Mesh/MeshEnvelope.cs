/*
 * Converts mesh envelopes to and from size-capped JSON frames, and moves typed messages into and
 * out of an envelope's body. Wrap gives a message a fresh id and the current contract version, and
 * Encode serializes the result, throwing if it is too large. Decode runs the other way and reports
 * failures as reason codes instead of throwing. TryRead then turns a decoded Body into a message,
 * checking its kind and well-formedness. Envelopes and bodies share one set of JSON options, so
 * names are written and read the same way.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>
/// The mesh wire frame. Frames are JSON bounded to 256 KiB.
/// </summary>
public sealed record MeshEnvelope(
    string Kind,
    Guid MessageId,
    MeshNodeIdentity From,
    Guid? To,
    long Sequence,
    int ContractVersion,
    DateTimeOffset SentAtUtc,
    JsonElement Body)
{
    /// <summary>Bounds per-member resource use; larger frames are rejected.</summary>
    public const int MaximumFrameBytes = 262144;
}

/// <summary>The wire codec for mesh envelopes.</summary>
public static class MeshWire
{
    /// <summary>
    /// Web defaults make property matching case-insensitive on read, and the MaxDepth of 16 turns
    /// deeper nesting into a JsonException, which the readers report as malformed.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        MaxDepth = 16,
    };

    public static byte[] Encode(MeshEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        var frame = JsonSerializer.SerializeToUtf8Bytes(envelope, Json);
        // The size is known only after serializing; the cap is 256 × 1024 = 262144 bytes.
        if (frame.Length > MeshEnvelope.MaximumFrameBytes)
        {
            throw new InvalidOperationException("mesh_envelope_too_large");
        }

        return frame;
    }

    /// <summary>Puts one message into the envelope that carries it to <paramref name="to"/>.</summary>
    public static MeshEnvelope Wrap<T>(MeshNodeIdentity from, Guid? to, long sequence, DateTimeOffset sentAtUtc, T message)
        where T : IMeshMessage =>
        new(T.Kind, Guid.NewGuid(), from, to, sequence, MeshProtocol.ContractVersion, sentAtUtc,
            JsonSerializer.SerializeToElement(message, Json));

    /// <summary>Reads the body as <typeparamref name="T"/>; another kind, a malformed body or an ill-formed message is a reason.</summary>
    public static bool TryRead<T>(MeshEnvelope envelope, out T? message, out string? reason)
        where T : class, IMeshMessage
    {
        message = null;
        // Checking the kind first means a body of another kind is never deserialized as T.
        if (envelope is null || envelope.Kind != T.Kind)
        {
            reason = "mesh_message_kind_unexpected";
            return false;
        }

        try
        {
            message = envelope.Body.Deserialize<T>(Json);
        }
        catch (JsonException)
        {
            // Only JsonException is absorbed here; other exceptions still propagate.
            message = null;
        }

        if (message is null || !message.IsWellFormed)
        {
            message = null;
            reason = "mesh_message_malformed";
            return false;
        }

        reason = null;
        return true;
    }

    /// <summary>Malformed, incomplete, or oversized frames are typed, never thrown.</summary>
    public static MeshDecodeResult Decode(ReadOnlySpan<byte> frame)
    {
        // Oversized input is rejected before any parsing work.
        if (frame.Length > MeshEnvelope.MaximumFrameBytes)
        {
            return new MeshDecodeResult(null, "mesh_envelope_too_large");
        }

        MeshEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<MeshEnvelope>(frame, Json);
        }
        catch (JsonException)
        {
            return new MeshDecodeResult(null, "mesh_message_malformed");
        }

        if (envelope is null)
        {
            return new MeshDecodeResult(null, "mesh_message_malformed");
        }

        // Only a lower bound is enforced, so versions above the current one pass.
        if (envelope.ContractVersion < 1)
        {
            return new MeshDecodeResult(null, "mesh_contract_version_unsupported");
        }

        // To may be null but never Guid.Empty, sequences start at 1, and the body must be a JSON
        // object.
        if (!MeshProtocol.IsToken(envelope.Kind) ||
            envelope.MessageId == Guid.Empty ||
            envelope.From is not { IsValid: true } ||
            envelope.To == Guid.Empty ||
            envelope.Sequence < 1 ||
            envelope.Body.ValueKind != JsonValueKind.Object)
        {
            return new MeshDecodeResult(null, "mesh_message_malformed");
        }

        return new MeshDecodeResult(envelope, null);
    }
}
