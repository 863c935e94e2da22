/*
 * Defines a consist member entry and the DNS-SD service profile that supplies service names and
 * TXT strings to advertisements.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO.Ports;
using System.Net.Sockets;

namespace RenvaTor.Runtime.Core;

internal sealed record WiThrottleConsistMemberEntry(int Address, bool LongAddress = false, bool FacingForward = true);

internal sealed record DnsSdServiceProfile(
	string ServiceTypeText,
	ImmutableArray<string> Txt,
	string InstanceStem)
{
	/// <summary>
	/// Matches the advertisement's ServiceTypeText and its default TXT constants, so Create without
	/// a profile uses these same values.
	/// </summary>
	internal static DnsSdServiceProfile WiThrottle { get; } = new(
		"_withrottle._tcp.local",
		["version=2.0", "type=RenvaTor"],
		"RenvaTor");
}
