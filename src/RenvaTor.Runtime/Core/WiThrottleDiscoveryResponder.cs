/*
 * Builds multicast DNS traffic for one service advertisement using Makaretu.Dns: it parses
 * received datagrams, plans replies to queries, and creates probe, announcement and goodbye
 * messages. It also checks incoming messages for conflicting claims on the advertised unique
 * records. A typical receive path is TryParseQuery, then TryAnswer, then ToBytes on each non-null
 * message in the returned plan. All methods are static and keep no state, so every result depends
 * only on the request and on the record sets the advertisement produces. Records are cloned before
 * they go into a reply, so the advertisement's own lists are never changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Makaretu.Dns;

namespace RenvaTor.Runtime.Core;

internal static class WiThrottleDiscoveryResponder
{
    internal const int MaximumDatagramBytes = 9000;
    /// <summary>
    /// Twelve bytes is the fixed DNS header size, so anything shorter cannot hold a message.
    /// </summary>
    internal const int MinimumDatagramBytes = 12;

    internal static Message? TryParseMessage(byte[] buffer, int length)
    {
        if (buffer is null || length < MinimumDatagramBytes || length > MaximumDatagramBytes)
            return null;
        try
        {
            // Copying exactly length bytes keeps the reader from parsing stale data that sits past
            // the received datagram in a reused buffer.
            var exact = new byte[length];
            Buffer.BlockCopy(buffer, 0, exact, 0, length);
            var message = new Message();
            using var stream = new MemoryStream(exact, writable: false);
            message.Read(new WireReader(stream));
            return message;
        }
        catch (Exception error) when (error is IOException or ArgumentException or InvalidDataException or FormatException or IndexOutOfRangeException)
        {
            // Only the listed parse failures turn into null; any other exception propagates to the
            // caller.
            return null;
        }
    }

    internal static Message? TryParseQuery(byte[] buffer, int length)
    {
        var message = TryParseMessage(buffer, length);
        // Responses and queries with no questions are both rejected, so callers only get something
        // to answer.
        return message is { IsQuery: true, Questions.Count: > 0 } ? message : null;
    }

    internal static WiThrottleDiscoveryAnswerPlan TryAnswer(
        WiThrottleDiscoveryAnswerRequest request,
        WiThrottleDiscoveryAdvertisement advertisement)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(advertisement);
        // An invalid query or a caller that forbids a normal response gets an empty plan instead
        // of an exception.
        if (request.Query is null || !request.Query.IsQuery || request.Query.Questions.Count == 0)
            return new WiThrottleDiscoveryAnswerPlan(null, null);
        if (!request.AllowNormalResponse)
            return new WiThrottleDiscoveryAnswerPlan(null, null);

        // Legacy unicast replies use LegacyTtl for every record and never set cache-flush;
        // otherwise unique and shared records get their own TTLs.
        var uniqueTtl = request.LegacyUnicast
            ? WiThrottleDiscoveryAdvertisement.LegacyTtl
            : WiThrottleDiscoveryAdvertisement.UniqueTtl;
        var sharedTtl = request.LegacyUnicast
            ? WiThrottleDiscoveryAdvertisement.LegacyTtl
            : WiThrottleDiscoveryAdvertisement.SharedTtl;
        var cacheFlush = !request.LegacyUnicast;
        var sharedRecords = advertisement.EnumerationRecords(sharedTtl);
        var ptrRecords = advertisement.InstancePtrRecords(sharedTtl);
        var uniqueRecords = advertisement.UniqueRecords(cacheFlush, uniqueTtl);

        var multicast = CreateResponseShell(request);
        var unicast = CreateResponseShell(request);
        foreach (var question in request.Query.Questions)
        {
            if (question.Name is null) continue;
            // The top bit of a question's class is the unicast-response flag, so it is masked off
            // before the class is compared with IN or ANY.
            var queryClass = (ushort)question.Class & 0x7FFF;
            if (queryClass != (ushort)DnsClass.IN && queryClass != (ushort)DnsClass.ANY)
                continue;
            // A legacy query, or a question with the unicast-response bit set, sends its answers
            // to the unicast reply; all others go to the multicast reply.
            var response = request.LegacyUnicast ||
                           ((ushort)question.Class & 0x8000) != 0
                ? unicast
                : multicast;
            AppendMatches(question, sharedRecords, response.Answers);
            var appendedPointer = AppendMatches(question, ptrRecords, response.Answers);
            var appendedUnique = AppendMatches(question, uniqueRecords, response.Answers);
            // If a pointer was answered, every unique record goes in as additional data. If not,
            // only an SRV or ANY question for the instance name brings in the host's A and AAAA
            // records.
            if (appendedPointer)
                AppendUniqueAdditional(uniqueRecords, response);
            else if (appendedUnique && QuestionAsks(question, advertisement.Instance, DnsType.SRV))
                AppendHostAddressAdditional(uniqueRecords, response);
        }
        // Each reply is filtered on its own against the known answers the querier listed.
        SuppressKnownAnswers(request.Query, multicast.Answers);
        SuppressKnownAnswers(request.Query, unicast.Answers);
        // A reply with no answers left becomes null, so the caller sends nothing on that path.
        return new WiThrottleDiscoveryAnswerPlan(
            multicast.Answers.Count == 0 ? null : multicast,
            unicast.Answers.Count == 0 ? null : unicast);
    }

    internal static Message CreateProbe(WiThrottleDiscoveryAdvertisement advertisement)
    {
        ArgumentNullException.ThrowIfNull(advertisement);
        // A probe is a query with Id 0 that asks type ANY for both the instance name and the host
        // name.
        var probe = new Message { QR = false, Id = 0 };
        probe.Questions.Add(new Question
        {
            Name = advertisement.Instance,
            Type = DnsType.ANY,
            Class = WiThrottleDiscoveryAdvertisement.CacheFlushInternet,
        });
        probe.Questions.Add(new Question
        {
            Name = advertisement.Host,
            Type = DnsType.ANY,
            Class = WiThrottleDiscoveryAdvertisement.CacheFlushInternet,
        });
        // The records we intend to claim go in the authority section without cache-flush, so other
        // responders can compare them with their own data.
        foreach (var record in advertisement.UniqueRecords(
                     cacheFlush: false,
                     ttl: WiThrottleDiscoveryAdvertisement.UniqueTtl))
        {
            probe.AuthorityRecords.Add(record);
        }
        return probe;
    }

    internal static Message CreateAnnouncement(
        WiThrottleDiscoveryAdvertisement advertisement,
        bool cacheFlush,
        TimeSpan? ttl = null)
    {
        ArgumentNullException.ThrowIfNull(advertisement);
        // A single ttl override, if given, replaces both the unique and the shared TTL.
        var uniqueTtl = ttl ?? WiThrottleDiscoveryAdvertisement.UniqueTtl;
        var sharedTtl = ttl ?? WiThrottleDiscoveryAdvertisement.SharedTtl;
        var response = new Message { QR = true, AA = true, Id = 0 };
        response.Answers.AddRange(advertisement.SharedRecords(sharedTtl));
        response.Answers.AddRange(advertisement.UniqueRecords(cacheFlush, uniqueTtl));
        return response;
    }

    internal static Message CreateGoodbye(WiThrottleDiscoveryAdvertisement advertisement)
    {
        ArgumentNullException.ThrowIfNull(advertisement);
        var goodbye = new Message { QR = true, AA = true, Id = 0 };
        goodbye.Answers.AddRange(advertisement.WithdrawalRecords());
        return goodbye;
    }

    internal static bool ConflictsUnique(Message incoming, WiThrottleDiscoveryAdvertisement advertisement)
    {
        ArgumentNullException.ThrowIfNull(incoming);
        ArgumentNullException.ThrowIfNull(advertisement);
        // Our unique records and the incoming claims are grouped by name and type, so they can be
        // compared one record set at a time.
        var ours = GroupRRset(advertisement.UniqueRecords(
            cacheFlush: false,
            ttl: WiThrottleDiscoveryAdvertisement.UniqueTtl));
        // Claims must be IN class, have a TTL above zero and use a name and type we own. A
        // zero-TTL goodbye therefore never counts as a conflict.
        var claims = GroupRRset(OwnershipClaims(incoming).Where(
            row => IsInternetClass(row.Class) && row.TTL > TimeSpan.Zero && ours.ContainsKey(NameTypeKey(row))));
        foreach (var claim in claims)
        {
            if (!ours.TryGetValue(claim.Key, out var owned))
                continue;
            // A probe conflicts unless its record set matches ours exactly. A response conflicts
            // only if it carries some rdata we do not have, so a subset of our data is allowed.
            if (incoming.IsQuery)
            {
                if (!RRsetEquals(owned, claim.Value)) return true;
            }
            else if (HasDifferentRdata(owned, claim.Value))
            {
                return true;
            }
        }
        return false;
    }

    internal static byte[] ToBytes(Message message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return message.ToByteArray();
    }

    private static Message CreateResponseShell(WiThrottleDiscoveryAnswerRequest request)
    {
        // Legacy unicast replies echo the query Id and its questions; multicast replies use Id 0
        // and have no question section.
        var response = new Message
        {
            QR = true,
            AA = true,
            Id = request.LegacyUnicast ? request.Query.Id : (ushort)0,
        };
        if (request.LegacyUnicast)
            response.Questions.AddRange(request.Query.Questions);
        return response;
    }

    private static bool AppendMatches(
        Question question,
        IReadOnlyList<ResourceRecord> records,
        List<ResourceRecord> answers)
    {
        var matched = false;
        foreach (var record in records)
        {
            if (!NameEquals(question.Name, record.Name)) continue;
            var typeMatches = (ushort)question.Type == (ushort)DnsType.ANY || question.Type == record.Type;
            if (!typeMatches) continue;
            // A record whose name, type, class and rdata already appear in the answers is skipped,
            // so overlapping questions never produce duplicate answers.
            if (answers.Any(row => SameNameTypeClass(row, record) && SameRdata(row, record)))
                continue;
            answers.Add(CloneRecord(record));
            matched = true;
        }
        return matched;
    }

    private static void AppendUniqueAdditional(
        IReadOnlyList<ResourceRecord> unique,
        Message response)
    {
        foreach (var record in unique)
        {
            // Both answers and additional records are checked, so a record is never repeated
            // across the two sections.
            if (ContainsRecord(response, record)) continue;
            response.AdditionalRecords.Add(CloneRecord(record));
        }
    }

    private static void AppendHostAddressAdditional(
        IReadOnlyList<ResourceRecord> unique,
        Message response)
    {
        foreach (var record in unique)
        {
            if (record.Type is not (DnsType.A or DnsType.AAAA)) continue;
            if (ContainsRecord(response, record)) continue;
            response.AdditionalRecords.Add(CloneRecord(record));
        }
    }

    private static bool ContainsRecord(Message message, ResourceRecord record)
    {
        return message.Answers.Concat(message.AdditionalRecords)
            .Any(row => SameNameTypeClass(row, record) && SameRdata(row, record));
    }

    private static bool QuestionAsks(Question question, DomainName name, DnsType type)
    {
        return NameEquals(question.Name, name) &&
               (question.Type == type || (ushort)question.Type == (ushort)DnsType.ANY);
    }

    private static void SuppressKnownAnswers(Message query, List<ResourceRecord> answers)
    {
        // Removal walks backwards so that RemoveAt does not shift indexes that are still to be
        // visited.
        if (query.Answers.Count == 0) return;
        for (var index = answers.Count - 1; index >= 0; index--)
        {
            var answer = answers[index];
            foreach (var known in query.Answers)
            {
                if (!SameNameTypeClass(known, answer) || !SameRdata(known, answer))
                    continue;
                // An answer is suppressed only if the known copy still has at least half our TTL.
                // With a 120 s answer, a known TTL of 60 s suppresses it, while 59 s keeps it.
                if (known.TTL < TimeSpan.FromTicks(answer.TTL.Ticks / 2)) continue;
                answers.RemoveAt(index);
                break;
            }
        }
    }

    private static IEnumerable<ResourceRecord> OwnershipClaims(Message incoming)
    {
        // Probes state their claims in the authority section; responses may assert records in any
        // section.
        return incoming.IsQuery
            ? incoming.AuthorityRecords
            : incoming.Answers.Concat(incoming.AuthorityRecords).Concat(incoming.AdditionalRecords);
    }

    private static bool IsInternetClass(DnsClass cls)
    {
        // The cache-flush bit is masked off, so IN with or without that bit counts as Internet
        // class.
        return ((ushort)cls & 0x7FFF) == (ushort)DnsClass.IN;
    }

    private static bool HasDifferentRdata(
        List<ResourceRecord> owned,
        List<ResourceRecord> claimed)
    {
        // Rdata is compared as ordinal hex strings of the wire bytes, so any byte difference
        // counts as different data.
        var ownedRdata = new HashSet<string>(
            owned.Select(SameRdataKey),
            StringComparer.Ordinal);
        return claimed.Any(row => !ownedRdata.Contains(SameRdataKey(row)));
    }

    private static Dictionary<string, List<ResourceRecord>> GroupRRset(
        IEnumerable<ResourceRecord> records)
    {
        var groups = new Dictionary<string, List<ResourceRecord>>(StringComparer.Ordinal);
        foreach (var record in records)
        {
            var key = NameTypeKey(record);
            if (!groups.TryGetValue(key, out var list))
            {
                list = [];
                groups[key] = list;
            }
            list.Add(record);
        }
        return groups;
    }

    private static bool RRsetEquals(List<ResourceRecord> left, List<ResourceRecord> right)
    {
        if (left.Count != right.Count) return false;
        // Keys are removed one at a time, which makes this a multiset comparison. For example,
        // left [a, a] against right [a, b] removes a once, then fails on the second a.
        var remaining = right.Select(SameRdataKey).ToList();
        foreach (var record in left)
        {
            var key = SameRdataKey(record);
            if (!remaining.Remove(key)) return false;
        }
        return remaining.Count == 0;
    }

    /// <summary>
    /// A null name produces an empty name part, so two nameless records of one type share a key.
    /// </summary>
    private static string NameTypeKey(ResourceRecord record) =>
        $"{record.Name?.ToCanonical()}|{(ushort)record.Type}";

    private static string SameRdataKey(ResourceRecord record) =>
        Convert.ToHexString(record.GetData());

    private static bool SameNameTypeClass(ResourceRecord left, ResourceRecord right)
    {
        return NameEquals(left.Name, right.Name) &&
               left.Type == right.Type &&
               ((ushort)left.Class & 0x7FFF) == ((ushort)right.Class & 0x7FFF);
    }

    private static bool SameRdata(ResourceRecord left, ResourceRecord right)
    {
        return left.GetData().AsSpan().SequenceEqual(right.GetData());
    }

    private static bool NameEquals(DomainName? left, DomainName? right)
    {
        // A null name never equals anything, including another null.
        return left is not null && right is not null && left.Equals(right);
    }

    private static ResourceRecord CloneRecord(ResourceRecord record)
    {
        // SRV records are copied field by field into WiThrottleUncompressedSrvRecord rather than
        // reparsed from their rdata.
        if (record is SRVRecord srv)
        {
            return new WiThrottleUncompressedSrvRecord
            {
                Name = srv.Name,
                Type = DnsType.SRV,
                Class = srv.Class,
                TTL = srv.TTL,
                Priority = srv.Priority,
                Weight = srv.Weight,
                Port = srv.Port,
                Target = srv.Target,
            };
        }
        // Other types get a typed instance from the registry and reparse the source rdata bytes,
        // so the clone does not share a record object with the advertisement.
        var clone = ResourceRegistry.Create(record.Type);
        clone.Name = record.Name;
        clone.Type = record.Type;
        clone.Class = record.Class;
        clone.TTL = record.TTL;
        var data = record.GetData();
        using var stream = new MemoryStream(data);
        clone.ReadData(new WireReader(stream), data.Length);
        return clone;
    }
}
