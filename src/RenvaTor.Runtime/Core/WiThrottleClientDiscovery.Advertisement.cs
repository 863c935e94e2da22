/*
 * Builds the multicast DNS records that advertise one service instance, and tracks announcement
 * progress for each address family. Create checks the labels and port and fills in names from a
 * service profile. The record methods emit PTR, SRV, TXT and address records with a TTL the caller
 * chooses, and WithdrawalRecords reissues the instance records with a zero TTL.
 * WiThrottleDiscoveryFamilyProgress keeps its probe and announcement counters tied to a socket
 * generation, so a new socket starts the count again.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Net;
using Makaretu.Dns;

namespace RenvaTor.Runtime.Core;

internal sealed record WiThrottleDiscoveryAdvertisement(
	DomainName ServiceType,
	DomainName Enumeration,
	DomainName Instance,
	DomainName Host,
	int Port,
	ImmutableArray<IPAddress> Addresses)
{
	internal const string ServiceTypeText = "_withrottle._tcp.local";
	internal const string EnumerationText = "_services._dns-sd._udp.local";
	internal const string VersionTxt = "version=2.0";
	internal const string TypeTxt = "type=RenvaTor";
	/// <summary>
	/// This is the top bit of the record class field. OR-ing it with IN marks a unique record whose
	/// cached copies peers should replace.
	/// </summary>
	internal const ushort CacheFlushBit = 0x8000;
	internal static readonly TimeSpan SharedTtl = TimeSpan.FromSeconds(4500);
	internal static readonly TimeSpan UniqueTtl = TimeSpan.FromSeconds(120);
	internal static readonly TimeSpan LegacyTtl = TimeSpan.FromSeconds(10);
	internal static readonly DnsClass Internet = DnsClass.IN;
	internal static readonly DnsClass CacheFlushInternet = (DnsClass)(CacheFlushBit | (int)DnsClass.IN);
	/// <summary>
	/// This default applies only when the record is built directly, because Create always replaces
	/// it with the profile's TXT strings.
	/// </summary>
	internal ImmutableArray<string> Txt { get; init; } = [VersionTxt, TypeTxt];

	internal static WiThrottleDiscoveryAdvertisement Create(
		string instanceLabel,
		string hostLabel,
		int port,
		ImmutableArray<IPAddress> addresses,
		DnsSdServiceProfile? profile = null)
	{
		profile ??= DnsSdServiceProfile.WiThrottle;
		// Each label must be a single DNS label, so an empty string or any dot is rejected; for
		// example, "Cab.1" fails here.
		if (string.IsNullOrEmpty(instanceLabel) || instanceLabel.Contains('.', StringComparison.Ordinal))
		{
			throw new InvalidDataException("withrottle_discovery_instance_invalid");
		}
		if (string.IsNullOrEmpty(hostLabel) || hostLabel.Contains('.', StringComparison.Ordinal))
		{
			throw new InvalidDataException("withrottle_discovery_host_invalid");
		}
		if (port is < 1 or > 65535)
		{
			throw new InvalidDataException("withrottle_discovery_port_invalid");
		}
		// With instance "Cab1", host "pi" and the default profile, Instance becomes
		// "Cab1._withrottle._tcp.local" and Host becomes "pi.local". A default (uninitialized)
		// address array becomes empty so later loops over Addresses don't throw.
		return new(
			new(profile.ServiceTypeText),
			new(EnumerationText),
			new($"{instanceLabel}.{profile.ServiceTypeText}"),
			new($"{hostLabel}.local"),
			port,
			addresses.IsDefault ? ImmutableArray<IPAddress>.Empty : addresses)
		{
			Txt = profile.Txt,
		};
	}

	internal WiThrottleDiscoveryAdvertisement WithAddresses(ImmutableArray<IPAddress> addresses)
	{
		return this with
		{
			Addresses = addresses.IsDefault ? ImmutableArray<IPAddress>.Empty : addresses,
		};
	}

	internal IReadOnlyList<ResourceRecord> EnumerationRecords(TimeSpan ttl)
	{
		return
		[
			new PTRRecord
			{
				Name = Enumeration,
				DomainName = ServiceType,
				Class = Internet,
				TTL = ttl,
			},
		];
	}

	internal IReadOnlyList<ResourceRecord> InstancePtrRecords(TimeSpan ttl)
	{
		return
		[
			new PTRRecord
			{
				Name = ServiceType,
				DomainName = Instance,
				Class = Internet,
				TTL = ttl,
			},
		];
	}

	internal IReadOnlyList<ResourceRecord> SharedRecords(TimeSpan ttl)
	{
		// The enumeration PTR comes first, then the instance PTR, both with the same TTL and the
		// plain IN class.
		return [.. EnumerationRecords(ttl), .. InstancePtrRecords(ttl)];
	}

	internal IReadOnlyList<ResourceRecord> UniqueRecords(bool cacheFlush, TimeSpan ttl)
	{
		var cls = cacheFlush ? CacheFlushInternet : Internet;
		var result = new List<ResourceRecord>
		{
			new WiThrottleUncompressedSrvRecord
			{
				Name = Instance,
				Class = cls,
				TTL = ttl,
				Priority = 0,
				Weight = 0,
				Port = (ushort)Port,
				Target = Host,
			},
			new TXTRecord
			{
				Name = Instance,
				Class = cls,
				TTL = ttl,
				Strings = [.. Txt],
			},
		};
		// Each address gives one record: IPv4 gives A, IPv6 gives AAAA, and other families are
		// skipped. One address of each family gives four records in all, counting SRV and TXT.
		foreach (var address in Addresses)
		{
			switch (address.AddressFamily)
			{
				case System.Net.Sockets.AddressFamily.InterNetwork:
					result.Add(new ARecord
					{
						Name = Host,
						Class = cls,
						TTL = ttl,
						Address = address,
					});
					break;
				case System.Net.Sockets.AddressFamily.InterNetworkV6:
					result.Add(new AAAARecord
					{
						Name = Host,
						Class = cls,
						TTL = ttl,
						Address = address,
					});
					break;
			}
		}
		return result;
	}

	internal IReadOnlyList<ResourceRecord> WithdrawalRecords()
	{
		// A zero TTL tells caches to drop the records. The service-type enumeration PTR is left
		// out, so only this instance's PTR and unique records are withdrawn.
		return [.. InstancePtrRecords(TimeSpan.Zero), .. UniqueRecords(cacheFlush: true, TimeSpan.Zero)];
	}
}

internal sealed record WiThrottleDiscoveryAnswerPlan(Message Multicast, Message Unicast);

internal sealed class WiThrottleDiscoveryFamilyProgress
{
	internal int SocketGeneration { get; private set; }
	internal int ProbeSuccesses { get; set; }
	internal int InitialAnnouncements { get; set; }
	internal long NextAt { get; set; }
	internal bool WindowComplete { get; set; }
	/// <summary>
	/// Progress counts as established only after at least three probe successes, a completed window
	/// and at least one initial announcement.
	/// </summary>
	internal bool Established => ProbeSuccesses >= 3 && WindowComplete && InitialAnnouncements > 0;

	/// <summary>
	/// Does nothing when the generation matches, so repeated calls on the same socket keep their
	/// progress. A new generation clears the counters and sets NextAt to now. Reset clears them in
	/// every case.
	/// </summary>
	internal void Bind(int socketGeneration, long now)
	{
		if (SocketGeneration == socketGeneration)
		{
			return;
		}
		SocketGeneration = socketGeneration;
		ProbeSuccesses = 0;
		InitialAnnouncements = 0;
		WindowComplete = false;
		NextAt = now;
	}

	internal void Reset(int socketGeneration, long now)
	{
		SocketGeneration = socketGeneration;
		ProbeSuccesses = 0;
		InitialAnnouncements = 0;
		WindowComplete = false;
		NextAt = now;
	}

	internal void CopyFrom(WiThrottleDiscoveryFamilyProgress other)
	{
		SocketGeneration = other.SocketGeneration;
		ProbeSuccesses = other.ProbeSuccesses;
		InitialAnnouncements = other.InitialAnnouncements;
		NextAt = other.NextAt;
		WindowComplete = other.WindowComplete;
	}
}
