using System;
using System.Collections.Immutable;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Makaretu.Dns;

namespace RenvaTor.Runtime.Core.Authentication.Cloud
{
    // --- the witness wire shapes (contracts/v1/cloud-mesh.md §7) ---------------------

    /// <summary>One place a witness can be reached at (§7.3, §9.3).</summary>
    internal sealed record CloudMeshWitnessEndpoint(
        string Scheme,           // "http"|"https"
        string Address,          // host or IP literal
        int Port,
        string? SubnetPrefix,    // e.g. "10.0.20.0/24"; null when the kind has none
        string Kind,             // "abyss" | "lan" | "mdns"
        string? TlsFingerprint);

    /// <summary>
    /// A holder node's public witness listener: where another member should send witness
    /// requests addressed to this holder, and the subnet membership that lets that member
    /// decide which of this holder's endpoints it may try.
    /// </summary>
    internal sealed record CloudMeshWitnessDescriptor(
        string MachineName,
        int ProtocolVersion,
        ImmutableArray<CloudMeshWitnessEndpoint> Endpoints,
        ImmutableArray<string> Subnets);

    /// <summary>
    /// The witness's answer (cloud-mesh.md §7.2). A grant carries proof of the newly written
    /// generation; a refusal carries the reason, and the discovery fields that name the
    /// holder/new holder and the current roster.
    /// </summary>
    internal sealed record CloudMeshWitnessAnswer(
        bool Granted,
        Guid? HolderNodeId, long Generation, string? Proof, int ExpiresInSeconds,
        string? ErrorCode, string? HolderMachineName, int RetryAfterSeconds,
        bool Reachable,
        ImmutableArray<CloudMeshWitnessEndpoint> Endpoints, ImmutableArray<string> Subnets,
        Guid? NewHolderNodeId, string? NewHolderMachineName,
        string? ErrorDetail,
    string? Warning)
    {
        /// <summary>
        /// Builds a bare refusal that carries only the error code. Every other field takes its
        /// empty form: no holder, generation 0, no proof, no retry delay, not reachable, and empty
        /// endpoint and subnet arrays instead of default ones, so callers can enumerate them
        /// without a default check.
        /// </summary>
        internal static CloudMeshWitnessAnswer Refusal(string code) => new(
            Granted: false, HolderNodeId: null, Generation: 0, Proof: null, ExpiresInSeconds: 0,
            ErrorCode: code, HolderMachineName: null, RetryAfterSeconds: 0,
            Reachable: false, Endpoints: ImmutableArray<CloudMeshWitnessEndpoint>.Empty,
            Subnets: ImmutableArray<string>.Empty, NewHolderNodeId: null, NewHolderMachineName: null,
            ErrorDetail: null, Warning: null);
    }

    /// <summary>
    /// Success and Recorded are separate flags, so a call can succeed without being recorded.
    /// Reason and OperatorMessage default to null.
    /// </summary>
    internal sealed record CloudNodeCapabilityReceipt(
        bool Success,
        bool Recorded,
        string? Reason = null,
        string? OperatorMessage = null);

    // Per-node GitHub-auth device flow bookkeeping. SECRET-CARRIER:
    // DeviceCode and UserCode — and, via them, the verification URIs — are
    // redacted by hand below.
    internal sealed class CloudDeviceFlow
    {
        /// <summary>
        /// No argument is checked here. Null URIs or codes, or a zero or negative expiry or
        /// interval, are stored exactly as given.
        /// </summary>
        public CloudDeviceFlow(
            Uri origin,
            Guid nodeId,
            string deviceCode,
            string userCode,
            Uri verificationUri,
            Uri verificationUriComplete,
            int expiresIn,
            int intervalSeconds,
            DateTimeOffset receivedAtUtc)
        {
            Origin = origin;
            NodeId = nodeId;
            DeviceCode = deviceCode;
            UserCode = userCode;
            VerificationUri = verificationUri;
            VerificationUriComplete = verificationUriComplete;
            ExpiresIn = expiresIn;
            IntervalSeconds = intervalSeconds;
            ReceivedAtUtc = receivedAtUtc;
        }

        internal Uri Origin { get; }

        internal Guid NodeId { get; }

        /// <summary>
        /// Secret. It must never reach a log line or message other than through the redacted
        /// ToString below.
        /// </summary>
        internal string DeviceCode { get; }

        internal string UserCode { get; }

        internal Uri VerificationUri { get; }

        /// <summary>
        /// Holds the user code in its query, so it is as secret as UserCode itself.
        /// </summary>
        internal Uri VerificationUriComplete { get; }

        /// <summary>
        /// Kept as given relative to ReceivedAtUtc. A flow received at 12:00:00 with ExpiresIn 900
        /// stops being usable at 12:15:00.
        /// </summary>
        internal int ExpiresIn { get; }

        /// <summary>
        /// The least number of seconds to wait between polls, counted in whole seconds.
        /// </summary>
        internal int IntervalSeconds { get; }

        internal DateTimeOffset ReceivedAtUtc { get; }

        // Hand-redacted so that no exception or log line stringifying this
        // leaks the device code or user code.
        public override string ToString() => "CloudDeviceFlow [redacted]";
    }
}
