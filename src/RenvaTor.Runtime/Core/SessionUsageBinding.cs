/*
 * Immutable value pairing a session ID, a binding ID and a flag.
 */
using System.Collections.Immutable;
using System.Threading.Channels;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Record equality compares all three values.
/// </summary>
internal sealed record SessionUsageBinding(Guid SessionId, Guid BindingId, bool NewlyBound);
