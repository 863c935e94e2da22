/*
 * Outcome records for phone pairing mint and invalidate calls, each carrying success and an
 * optional error message.
 */
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;
public sealed record PhonePairingMintOutcome(
    bool Success, NativePhonePairingMintResponse? Mint, string? ErrorMessage);
public sealed record PhonePairingInvalidateOutcome(bool Success, string? ErrorMessage);
