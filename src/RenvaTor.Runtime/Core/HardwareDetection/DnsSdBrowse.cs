using System.Net;
using System.Net.Sockets;
using Makaretu.Dns;

namespace RenvaTor.Runtime.Core.HardwareDetection
{
    /// <summary>
    /// The multicast DNS-SD reader: RFC 6762 (multicast DNS) is the protocol,
    /// a PTR query to 224.0.0.251:5353 over UDP, and RFC 6763 (DNS service
    /// discovery) is the record shape of the answers.
    /// 
    /// Every query and answer crosses this class as a byte array, so a captured
    /// packet is a complete test vector and this file owns no socket.
    /// </summary>
    public static class DnsSdBrowse
    {
        /// <summary>The WiThrottle service type that is browsed for.</summary>
        public const string WiThrottleServiceType = "_withrottle._tcp.local";

        /// <summary>The IPv4 multicast DNS group.</summary>
        public static IPAddress MulticastAddress { get; } = IPAddress.Parse("224.0.0.251");

        /// <summary>The multicast DNS port.</summary>
        public const int MulticastPort = 5353;

        /// <summary>The TXT string this program's own advertisement carries; answers that hold it are skipped.</summary>
        public const string OwnAdvertisementText = "type=RenvaTor";

        /// <summary>
        /// A PTR question for the service type, in class IN, encoded as a
        /// datagram.
        /// </summary>
        public static byte[] Query(string serviceType, ushort id)
        {
            // QR false encodes a query; the single question asks for PTR records of the service
            // type in class IN.
            return new Message
            {
                QR = false, Id = id,
                Questions = { new Question { Name = new DomainName(serviceType), Type = DnsType.PTR, Class = DnsClass.IN } }
            }.ToByteArray();
        }

        /// <summary>
        /// Parse each datagram, keep the responses, and resolve PTR→SRV→A over
        /// the records of the answer and additional sections. Unreadable
        /// datagrams are logged and skipped. Services without an IPv4 address
        /// or a port, and this program's own advertisement, are dropped; a
        /// service found more than once at the same address and port is kept
        /// once. A missing TXT record is allowed (RFC 6763 section 6.1).
        /// </summary>
        public static IReadOnlyList<DnsSdService> Read(string serviceType, IEnumerable<byte[]> answers)
        {
            // Records from all datagrams share one pool, so a PTR in one response can resolve
            // against SRV or A records that arrived in another.
            List<ResourceRecord> records = new List<ResourceRecord>();
            foreach (byte[] answer in answers)
            {
                try
                {
                    Message message = new Message();
                    message.Read(answer, 0, answer.Length);
                    // Queries heard on the multicast group carry no answers to use; only responses
                    // feed the pool.
                    if (!message.IsResponse)
                    {
                        continue;
                    }
                    records.AddRange(message.Answers);
                    // SRV, TXT and A records may travel in the additional section.
                    records.AddRange(message.AdditionalRecords);
                }
                catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException or ArgumentException
                    or EndOfStreamException or OverflowException or FormatException or InvalidOperationException)
                {
                    // Only the exception type is logged. One bad datagram never stops the rest
                    // from being read.
                    RuntimeTrace.Write("hardware detection skipped an unreadable DNS-SD answer: " + ex.GetType().Name);
                }
            }
            DomainName type = new DomainName(serviceType);
            List<DnsSdService> services = new List<DnsSdService>();
            // A TTL of zero is an mDNS goodbye, so a service withdrawing itself is not reported.
            foreach (PTRRecord row in records.OfType<PTRRecord>().Where(row => row.Name == type && row.TTL > TimeSpan.Zero))
            {
                DomainName instance = row.DomainName;
                if (instance is null)
                {
                    continue;
                }
                // First match wins: when several datagrams carry an SRV for the same instance, the
                // earliest one read is used.
                SRVRecord service = records.OfType<SRVRecord>().FirstOrDefault(a => a.Name == instance);
                if (service is null)
                {
                    continue;
                }
                // Only A records are consulted, so a service reachable over IPv6 alone is dropped.
                // A port of 0 counts as no port.
                IPAddress address = records.OfType<ARecord>().FirstOrDefault(k => k.Name == service.Target)?.Address;
                if (address is null || address.AddressFamily != AddressFamily.InterNetwork || service.Port == 0)
                {
                    continue;
                }
                // A missing TXT record gives an empty list rather than dropping the service.
                List<string> text = records.OfType<TXTRecord>().FirstOrDefault(m => m.Name == instance)?.Strings ?? new List<string>();
                if (text.Contains(OwnAdvertisementText, StringComparer.Ordinal))
                {
                    continue;
                }
                // The first label is the instance name: "Cab 1._withrottle._tcp.local" yields "Cab
                // 1".
                string name = instance.Labels.Count > 0 ? instance.Labels[0] : instance.ToString();
                DnsSdService discovered = new DnsSdService(name, address.ToString(), service.Port, text.ToArray());
                // Duplicates are judged by address and port only, so the first name seen at an
                // endpoint is the one kept.
                if (!services.Any(known => known.Address == discovered.Address && known.Port == discovered.Port))
                {
                    services.Add(discovered);
                }
            }
            return services;
        }
    }
}
