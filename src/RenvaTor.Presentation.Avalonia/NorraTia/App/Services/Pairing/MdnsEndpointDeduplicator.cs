/*
 * Collapses the several mDNS announcements (aliases) that one service instance can make into one
 * logical endpoint, so one discovery entry is published per service rather than per alias. TryAdd
 * and TryRemove each run under one lock and keep three maps in step: live alias to its latest
 * observation, every alias ever seen to its logical endpoint, and host-port key to the logical
 * endpoint that owns it. When an alias reports a host and port owned by another logical endpoint,
 * the two merge, and the absorbed one's published endpoint is returned for retirement. A published
 * endpoint keeps the instance name and discovery identity of the alias that created it, while its
 * other fields follow whichever alias published last. MdnsAliasObservationFence separately stamps
 * alias observations with rising tokens so that only the latest one begun counts as current.
 */
namespace NorraTia.App.Services.Pairing;

/// <summary>
/// Tracks the redundant service aliases multicast mDNS may announce for one service
/// instance. Legacy and current aliases keep a stable discovery identity across
/// route changes.
/// </summary>
public sealed class MdnsEndpointDeduplicator
{
    /// <summary>
    /// Guards the three maps and the sequence counter; every public method takes it, so each map
    /// update below is seen as a whole.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds only aliases that are announced now; TryRemove deletes from it, and the other two maps
    /// are checked against it.
    /// </summary>
    private readonly Dictionary<string, AliasState> _aliases = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Nothing removes an alias from this map except Clear, so an alias that disappears and later
    /// returns rejoins its earlier logical endpoint and keeps the same discovery identity.
    /// </summary>
    private readonly Dictionary<string, LogicalEndpoint> _identityByHistoricalAlias = new(
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets a new alias be recognised as the same service because it reports a host and port that
    /// another alias already uses.
    /// </summary>
    private readonly Dictionary<string, LogicalEndpoint> _identityByEndpoint = new(
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Raised once per TryAdd; the value stored on each alias state lets TryRemove pick the most
    /// recently observed alias as the next publisher.
    /// </summary>
    private long _observationSequence;

    /// <summary>
    /// Returns true when endpointToPublish is new or changed and should be published, and false
    /// when nothing visible changed. endpointToRetire is set only when a merge absorbed another
    /// logical endpoint whose entry should be withdrawn. Known aliases, returning aliases, aliases
    /// at an owned host-port and new services are handled in that order.
    /// </summary>
    public bool TryAdd(
        string serviceType,
        SidecarEndpoint endpoint,
        out SidecarEndpoint endpointToPublish,
        out SidecarEndpoint? endpointToRetire)
    {
        string aliasKey = AliasKey(serviceType, endpoint.InstanceName);
        string endpointKey = EndpointKey(endpoint);
        lock (_gate)
        {
            endpointToRetire = null;
            long observationSequence = ++_observationSequence;
            if (_aliases.TryGetValue(aliasKey, out AliasState? existing))
            {
                string previousEndpointKey = existing.EndpointKey;
                // True when this alias now reports a different host-port key than it did last
                // time.
                bool endpointMovedWithinFamily =
                    !string.Equals(previousEndpointKey, endpointKey, StringComparison.OrdinalIgnoreCase);
                // The new host-port belongs to a different logical endpoint, so this alias's
                // logical endpoint is folded into that one; the merge repoints this alias state
                // too, so existing.Identity below is the survivor.
                if (_identityByEndpoint.TryGetValue(endpointKey, out LogicalEndpoint? otherIdentity) &&
                    !ReferenceEquals(otherIdentity, existing.Identity))
                {
                    endpointToRetire = existing.Identity.PublishedEndpoint;
                    MergeIdentityInto(otherIdentity, existing.Identity);
                }

                existing.Endpoint = endpoint;
                existing.EndpointKey = endpointKey;
                existing.ObservationSequence = observationSequence;
                // Release the old key only if no other alias of this identity still sits there,
                // then claim the new key; AddEndpointIdentity will not take a key owned by someone
                // else.
                if (endpointMovedWithinFamily)
                {
                    RemoveEndpointIdentityIfUnused(previousEndpointKey, existing.Identity);
                    AddEndpointIdentity(endpointKey, existing.Identity);
                }
                // Republish after a move, or when this alias is the current publisher, since a
                // refresh may carry changed fields; a re-announce from a secondary alias leaves
                // the published endpoint as it is and returns false.
                if (endpointMovedWithinFamily ||
                    string.Equals(existing.Identity.CurrentAlias, aliasKey, StringComparison.OrdinalIgnoreCase))
                {
                    existing.Identity.PublishFrom(aliasKey, endpoint);
                    endpointToPublish = existing.Identity.PublishedEndpoint;
                    return true;
                }

                endpointToPublish = existing.Identity.PublishedEndpoint;
                return false;
            }

            // Not live but seen before: the alias rejoins the logical endpoint it last belonged
            // to.
            if (_identityByHistoricalAlias.TryGetValue(aliasKey, out LogicalEndpoint? historicalIdentity))
            {
                LogicalEndpoint identity = historicalIdentity;
                if (_identityByEndpoint.TryGetValue(endpointKey, out LogicalEndpoint? endpointIdentity) &&
                    !ReferenceEquals(endpointIdentity, historicalIdentity))
                {
                    // Retirement is reported only while the old identity still has live aliases;
                    // when it has none, TryRemove already returned Lost for its last alias.
                    endpointToRetire = historicalIdentity.Aliases.Count > 0
                        ? historicalIdentity.PublishedEndpoint
                        : null;
                    MergeIdentityInto(endpointIdentity, historicalIdentity);
                    identity = endpointIdentity;
                }

                identity.Aliases.Add(aliasKey);
                _aliases[aliasKey] = new AliasState(
                    aliasKey,
                    identity,
                    endpoint,
                    endpointKey,
                    observationSequence);
                _identityByHistoricalAlias[aliasKey] = identity;
                AddEndpointIdentity(endpointKey, identity);
                // A returning alias always becomes the publisher, so this case always returns
                // true.
                identity.PublishFrom(aliasKey, endpoint);
                endpointToPublish = identity.PublishedEndpoint;
                return true;
            }

            // A new alias at a host-port that is already owned joins that logical endpoint as a
            // secondary; the publisher stays the same and the call returns false.
            if (_identityByEndpoint.TryGetValue(endpointKey, out LogicalEndpoint? peerIdentity))
            {
                peerIdentity.Aliases.Add(aliasKey);
                _aliases[aliasKey] = new AliasState(
                    aliasKey,
                    peerIdentity,
                    endpoint,
                    endpointKey,
                    observationSequence);
                _identityByHistoricalAlias[aliasKey] = peerIdentity;
                endpointToPublish = peerIdentity.PublishedEndpoint;
                return false;
            }

            // A wholly new service: its alias key becomes the permanent discovery identity, e.g.
            // type "_rsp-web._tcp.local." with instance "Desk" gives "_rsp-web._tcp.local|Desk".
            LogicalEndpoint logicalEndpoint = new(aliasKey, endpoint);
            logicalEndpoint.Aliases.Add(aliasKey);
            _aliases[aliasKey] = new AliasState(
                aliasKey,
                logicalEndpoint,
                endpoint,
                endpointKey,
                observationSequence);
            _identityByHistoricalAlias[aliasKey] = logicalEndpoint;
            _identityByEndpoint[endpointKey] = logicalEndpoint;
            endpointToPublish = logicalEndpoint.PublishedEndpoint;
            return true;
        }
    }

    /// <summary>
    /// Moves every alias of retired to survivor and repoints both identity maps, iterating key
    /// snapshots while reassigning values. Callers read retired.PublishedEndpoint before calling,
    /// because retired ends with an empty alias set.
    /// </summary>
    private void MergeIdentityInto(
        LogicalEndpoint survivor,
        LogicalEndpoint retired)
    {
        foreach (string alias in retired.Aliases)
        {
            survivor.Aliases.Add(alias);
            if (_aliases.TryGetValue(alias, out AliasState? state))
                state.Identity = survivor;
        }

        foreach (string alias in new List<string>(_identityByHistoricalAlias.Keys))
        {
            if (ReferenceEquals(_identityByHistoricalAlias[alias], retired))
                _identityByHistoricalAlias[alias] = survivor;
        }
        foreach (string endpoint in new List<string>(_identityByEndpoint.Keys))
        {
            if (ReferenceEquals(_identityByEndpoint[endpoint], retired))
                _identityByEndpoint[endpoint] = survivor;
        }
        retired.Aliases.Clear();
    }

    /// <summary>
    /// Returns None for an unknown alias or when a non-publishing alias leaves, Lost when the last
    /// alias leaves, and Updated when a successor takes over and the published record differs. An
    /// unknown alias yields an endpoint with only the instance name, an empty host and port 0.
    /// </summary>
    public MdnsEndpointRemovalChange TryRemove(
        string serviceType,
        string instanceName,
        out SidecarEndpoint? endpointToPublish)
    {
        string aliasKey = AliasKey(serviceType, instanceName);
        lock (_gate)
        {
            if (!_aliases.Remove(aliasKey, out AliasState? removed))
            {
                endpointToPublish = new SidecarEndpoint(
                    instanceName,
                    Host: string.Empty,
                    Port: 0);
                return MdnsEndpointRemovalChange.None;
            }

            LogicalEndpoint logical = removed.Identity;
            // The alias stays in the historical map so a later TryAdd can rejoin this identity.
            logical.Aliases.Remove(aliasKey);
            // Runs after the alias has left both _aliases and the alias set, so its own old state
            // no longer counts as using the key.
            RemoveEndpointIdentityIfUnused(removed.EndpointKey, logical);
            if (logical.Aliases.Count == 0)
            {
                endpointToPublish = logical.PublishedEndpoint;
                return MdnsEndpointRemovalChange.Lost;
            }

            if (!string.Equals(logical.CurrentAlias, aliasKey, StringComparison.OrdinalIgnoreCase))
            {
                endpointToPublish = logical.PublishedEndpoint;
                return MdnsEndpointRemovalChange.None;
            }

            // The successor is the remaining alias with the highest observation sequence, e.g.
            // remaining aliases stamped 3 and 7 give the one stamped 7.
            AliasState? successor = null;
            foreach (string candidateAlias in logical.Aliases)
            {
                if (!_aliases.TryGetValue(candidateAlias, out AliasState? candidate))
                    continue;
                if (successor == null ||
                    candidate.ObservationSequence > successor.ObservationSequence)
                    successor = candidate;
            }
            // Aliases that are in the set but have no live state cannot publish, so the identity
            // is treated as lost.
            if (successor == null)
            {
                endpointToPublish = logical.PublishedEndpoint;
                return MdnsEndpointRemovalChange.Lost;
            }

            SidecarEndpoint previous = logical.PublishedEndpoint;
            logical.PublishFrom(successor.Alias, successor.Endpoint);
            endpointToPublish = logical.PublishedEndpoint;
            // Record equality compares every field, so the result is a change only when some
            // published value actually differs; then the endpoint counts as Updated.
            return endpointToPublish == previous
                ? MdnsEndpointRemovalChange.None
                : MdnsEndpointRemovalChange.Updated;
        }
    }

    /// <summary>
    /// Forgets every identity, including historical aliases, so aliases that return afterwards get
    /// fresh discovery identities, and observation numbering starts again from 1.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _aliases.Clear();
            _identityByHistoricalAlias.Clear();
            _identityByEndpoint.Clear();
            _observationSequence = 0;
        }
    }

    /// <summary>
    /// Claims the key only if it is free or already owned by this identity; conflicting owners are
    /// resolved by merging in TryAdd, never by overwriting here.
    /// </summary>
    private void AddEndpointIdentity(
        string endpointKey,
        LogicalEndpoint identity)
    {
        if (!_identityByEndpoint.TryGetValue(endpointKey, out LogicalEndpoint? owner) ||
            ReferenceEquals(owner, identity))
            _identityByEndpoint[endpointKey] = identity;
    }

    /// <summary>
    /// Keeps the key while any live alias of this identity still reports it, and removes it only if
    /// this identity is the owner.
    /// </summary>
    private void RemoveEndpointIdentityIfUnused(
        string endpointKey,
        LogicalEndpoint identity)
    {
        foreach (string alias in identity.Aliases)
        {
            if (_aliases.TryGetValue(alias, out AliasState? state) &&
                string.Equals(state.EndpointKey, endpointKey, StringComparison.OrdinalIgnoreCase))
                return;
        }
        if (_identityByEndpoint.TryGetValue(endpointKey, out LogicalEndpoint? owner) &&
            ReferenceEquals(owner, identity))
        {
            _identityByEndpoint.Remove(endpointKey);
        }
    }

    /// <summary>
    /// Trims whitespace and the trailing dot so "_rsp-web._tcp.local." and "_rsp-web._tcp.local"
    /// give the same key; case is ignored through the maps' comparers.
    /// </summary>
    private static string AliasKey(string serviceType, string instanceName) =>
        serviceType.Trim().TrimEnd('.') + "|" + instanceName.Trim();

    /// <summary>
    /// A trailing dot on the host is dropped, so "desk.local." on port 8080 gives
    /// "desk.local|8080"; with no host, the instance name stands in so hostless announcements still
    /// group by name.
    /// </summary>
    private static string EndpointKey(SidecarEndpoint endpoint)
    {
        string host = endpoint.Host.Trim().TrimEnd('.');
        if (string.IsNullOrWhiteSpace(host))
            return endpoint.InstanceName.Trim() + "|" + endpoint.Port;
        return host + "|" + endpoint.Port;
    }

    /// <summary>
    /// Per-alias record of the latest observation; Identity is reassigned when its logical endpoint
    /// is merged away.
    /// </summary>
    private sealed class AliasState
    {
        public AliasState(
            string alias,
            LogicalEndpoint identity,
            SidecarEndpoint endpoint,
            string endpointKey,
            long observationSequence)
        {
            Alias = alias;
            Identity = identity;
            Endpoint = endpoint;
            EndpointKey = endpointKey;
            ObservationSequence = observationSequence;
        }

        public string Alias { get; }
        public LogicalEndpoint Identity { get; set; }
        public SidecarEndpoint Endpoint { get; set; }
        public string EndpointKey { get; set; }
        public long ObservationSequence { get; set; }
    }

    /// <summary>
    /// One deduplicated service: its alias set, the alias currently publishing, and the endpoint
    /// that callers see.
    /// </summary>
    private sealed class LogicalEndpoint
    {
        public HashSet<string> Aliases { get; } = new(StringComparer.OrdinalIgnoreCase);

        public LogicalEndpoint(string firstAlias, SidecarEndpoint endpoint)
        {
            CurrentAlias = firstAlias;
            PublishedInstanceName = endpoint.InstanceName;
            PublishedDiscoveryIdentity = firstAlias;
            PublishedEndpoint = endpoint with
            {
                DiscoveryIdentity = PublishedDiscoveryIdentity
            };
        }

        public string CurrentAlias { get; private set; }
        public string PublishedInstanceName { get; }
        public string PublishedDiscoveryIdentity { get; }
        public SidecarEndpoint PublishedEndpoint { get; private set; }

        /// <summary>
        /// Takes every field from the publishing alias's endpoint but keeps the instance name and
        /// discovery identity fixed at creation, so consumers see one stable entry when the
        /// publisher changes.
        /// </summary>
        public void PublishFrom(string alias, SidecarEndpoint endpoint)
        {
            CurrentAlias = alias;
            PublishedEndpoint = endpoint with
            {
                InstanceName = PublishedInstanceName,
                DiscoveryIdentity = PublishedDiscoveryIdentity
            };
        }
    }
}

/// <summary>
/// Linearizes mDNS observations for individual service aliases. Only the token
/// most recently begun for an alias is current.
/// </summary>
public sealed class MdnsAliasObservationFence
{
    /// <summary>
    /// Tokens come from one counter shared by all aliases, so no two Begin calls return the same
    /// value.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, long> _currentByAlias = new(
        StringComparer.OrdinalIgnoreCase);
    private long _sequence;

    /// <summary>
    /// Each call supersedes every earlier token for the same alias, e.g. Begin returning 4 and then
    /// 9 leaves only 9 current.
    /// </summary>
    public long Begin(string serviceType, string instanceName)
    {
        lock (_gate)
        {
            long token = ++_sequence;
            _currentByAlias[AliasKey(serviceType, instanceName)] = token;
            return token;
        }
    }

    /// <summary>
    /// Afterwards no token for the alias is current until the next Begin.
    /// </summary>
    public void Invalidate(string serviceType, string instanceName)
    {
        lock (_gate)
        {
            _currentByAlias.Remove(AliasKey(serviceType, instanceName));
        }
    }

    public bool IsCurrent(string serviceType, string instanceName, long token)
    {
        lock (_gate)
        {
            return _currentByAlias.TryGetValue(
                AliasKey(serviceType, instanceName),
                out long current) && current == token;
        }
    }

    /// <summary>
    /// The sequence is kept, so tokens issued after Clear can never match ones issued before it.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _currentByAlias.Clear();
        }
    }

    private static string AliasKey(string serviceType, string instanceName) =>
        serviceType.Trim().TrimEnd('.') + "|" + instanceName.Trim();
}
