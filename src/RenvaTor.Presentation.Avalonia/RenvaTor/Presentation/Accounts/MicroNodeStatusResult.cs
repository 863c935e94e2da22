/*
 * Pairs a success flag with an optional micro-node host snapshot and error message.
 */
using RenvaTor.Runtime.Contracts.MicroNodes;

namespace RenvaTor.Presentation.Accounts;



public sealed record MicroNodeStatusResult(
    bool Success,
    MicroNodeHostSnapshot? Status,
    string? ErrorMessage);
