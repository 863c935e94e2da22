/*
 * A session participant, identified by Id, whose type and authority level are plain strings.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudOpsParticipant(
    Guid Id,
    string DisplayName,
    string ParticipantType,
    string AuthorityLevel);
