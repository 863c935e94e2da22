using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.RenvaTor.Contracts
{
    /// <summary>
    /// Wire constants for <c>POST /api/v1/turnout/<![CDATA[<nodeGuid>]]></c> and the JSON options used for its payloads.
    /// </summary>
    public static class TurnoutCommandContract
    {
        public const string Method = "POST";
        public const string PathTemplate = "/api/v1/turnout/{nodeGuid}";
        public const string PathPrefix = "/api/v1/turnout/";
        public const string NormalPosition = "Normal";
        public const string ReversePosition = "Reverse";
        public const string InternalOrigin = "Internal";
        public const int ContractVersion = 3;

        /// <summary>
        /// Format "D" writes 36 hyphenated characters without braces, appended directly to
        /// PathPrefix.
        /// </summary>
        public static string BuildPath(Guid nodeGuid)
            => $"{PathPrefix}{nodeGuid.ToString("D", CultureInfo.InvariantCulture)}";

        private static JsonSerializerOptions BuildJsonSerializerOptions()
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = false,
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                Converters = { new JsonStringEnumConverter() }
            };
            // Freezing the shared options stops callers mutating them. Populating the resolver
            // supplies the default one, so freezing does not throw.
            options.MakeReadOnly(populateMissingResolver: true);
            return options;
        }

        public static readonly JsonSerializerOptions JsonSerializerOptions = BuildJsonSerializerOptions();
    }

    /// <summary>
    /// Turnout command body. <paramref name="SessionId"/> and <paramref name="LeaseGeneration"/> identify the
    /// lease the command is issued under.
    /// </summary>
    public sealed record TurnoutCommandRequest(
        [property: JsonPropertyName("position")] string Position,
        [property: JsonPropertyName("origin")] string Origin,
        [property: JsonPropertyName("session_id")] Guid SessionId,
        [property: JsonPropertyName("lease_generation")] long LeaseGeneration);

    /// <summary>
    /// Endpoint ack only; a rejection carries its <c>reason</c>.
    /// </summary>
    public sealed record TurnoutCommandAck(
        [property: JsonPropertyName("accepted")] bool Accepted,
        [property: JsonPropertyName("reason")] string? Reason = null);
}
