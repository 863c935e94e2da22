/*
 * Checks a phone throttle host and port when it is built, throwing ArgumentException with a code
 * message, and exposes them as an https address.
 */
using System;
using System.Linq;
using System.Net;
namespace RenvaTor.Runtime.Contracts;

public sealed class PhoneThrottleOffer
{
	public const int DefaultPort = 5443;
	public const int MaximumHostCharacters = 253;

	public PhoneThrottleOffer(string host, int port = DefaultPort)
	{
		// A colon is allowed only when the host parses as an IP address, so "name:80" is rejected.
		if (string.IsNullOrWhiteSpace(host)
			|| host.Length > MaximumHostCharacters
			|| host.Any(value => char.IsWhiteSpace(value) || char.IsControl(value))
			|| host.AsSpan().ContainsAny("/@?#\\")
			|| host.Contains(':') && !IPAddress.TryParse(host, out _))
			throw new ArgumentException("runtime_phone_host_invalid", nameof(host));
		if (port is < 1 or > 65535)
			throw new ArgumentException("runtime_phone_port_invalid", nameof(port));
		Host = host;
		Port = port;
	}

	public string Host { get; }
	public int Port { get; }
	public string Address => Host.Contains(':') && !Host.StartsWith('[')
		? $"https://[{Host}]:{Port}"
		: $"https://{Host}:{Port}";
}
