/*
 * Acknowledges a session by its Id, and Error defaults to null when left out.
 */
using System;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudOpsSessionReceipt(
    Guid SessionId,
    string? Error = null);
