using System;

namespace NorraTia.App.Services;

/// <summary>One configured conventional-DCC track-power connection the operator may choose as a Track-Power and Emergency Stop target —
/// read-only, sourced from the Host's existing connection inventory rather than from <c>RailCohortRegistry</c> or the
/// Broker, and deliberately not the full masked nine-field <see cref="ActiveConnectionView"/> record. Only the
/// connection's own id, the operator-visible display name, and whether it is the cohort's primary binding cross the
/// App boundary here; protocol, host, baud, and the rest of the raw device inventory stay on the Host.</summary>
public sealed record TrackPowerTarget(Guid ConnectionId, string DisplayName, bool IsPrimary);
