/*
 * Builds a table of marker contacts from a stop-geometry catalog, then moves each contact through
 * activation, reset requests and a once-per-cycle observation. For builds the table once and
 * returns notes about resets and about tested markers that were left out. Activate and
 * RequestReset change the state of one contact. Observe then advances every contact that is on,
 * writes readings for tested contacts and clears their Rose flag. Level reads one contact between
 * cycles.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The runtime-level view of marker contacts, one per declared stop or brake marker.
/// </summary>
internal sealed class NativeMarkerContacts {
    private readonly Dictionary<Guid, Contact> contacts;
    /// <summary>
    /// Only Activate uses this, to tell the reset logic whether the contact's indicator is present.
    /// </summary>
    private readonly Func<Guid, bool> indicatorExists;

    private NativeMarkerContacts(Dictionary<Guid, Contact> contacts, Func<Guid, bool> indicatorExists) {
        this.contacts = contacts;
        this.indicatorExists = indicatorExists;
    }

    internal static (NativeMarkerContacts Map, ImmutableArray<string> Notes) For(
        OrganizationBlockStopGeometryCatalog catalog,
        Func<Guid, bool> indicatorExists,
        IReadOnlySet<Guid>? tested = null,
        IReadOnlySet<Guid>? runnable = null) {
        ArgumentNullException.ThrowIfNull(indicatorExists);
        var contacts = new Dictionary<Guid, Contact>();
        var notes = ImmutableArray.CreateBuilder<string>();
        var defaulted = 0;
        // A marker is kept only if it has an id, and either it has no Reason or the runnable set
        // lists its id.
        foreach (var (block, marker) in Markers(catalog).Where(row => Holds(row.Marker, runnable))) {
            // The first marker with a given id wins, and later duplicates add no contact and no
            // note.
            if (contacts.ContainsKey(marker.Id!.Value)) continue;
            var reset = NativeMarkerResetRules.Effective(marker.Reset);
            var name = Name(block, marker);
            contacts[marker.Id!.Value] = new Contact(name, reset.Reset, tested?.Contains(marker.Id.Value) ?? false);
            // Defaulted resets get no note of their own. They are counted and summed up once after
            // the loop: 1 gives "1 marker that states no reset", 3 gives "3 markers that state no
            // reset".
            if (reset.Defaulted) {
                defaulted++;
                continue;
            }
            var note = NativeMarkerContactReset.Note(name, reset.Reset);
            if (note is not null) notes.Add(note);
        }
        if (defaulted > 0) {
            var note = NativeMarkerContactReset.Note(
                $"{defaulted}{(defaulted == 1 ? " marker that states" : " markers that state")} no reset",
                NativeMarkerResetRules.Effective(null).Reset);
            if (note is not null) notes.Add(note);
        }
        var unrun = new HashSet<Guid>();
        // This finds markers that are tested but were not kept, such as one with a Reason whose id
        // is not in runnable. The unrun set keeps it to one note per id when the id appears
        // several times.
        foreach (var (block, marker) in Markers(catalog).Where(row => row.Marker.Id is { } id
            && (tested?.Contains(id) ?? false)
            && !contacts.ContainsKey(id))) {
            if (unrun.Add(marker.Id!.Value))
                notes.Add($"A rule, Module or schedule tests the contact of {Name(block, marker)}, which RenvaTor does not run; that test reads unknown.");
        }
        return (new NativeMarkerContacts(contacts, indicatorExists), notes.ToImmutable());
    }

    /// <summary>
    /// Unlike For, this counts every marker that has an id, whatever its Reason or the runnable
    /// set.
    /// </summary>
    internal static IReadOnlySet<Guid> Identities(OrganizationBlockStopGeometryCatalog catalog)
        => Markers(catalog).Where(row => row.Marker.Id is not null).Select(row => row.Marker.Id!.Value).ToHashSet();

    private static bool Holds(OrganizationBlockStopGeometrySourceMarker marker, IReadOnlySet<Guid>? runnable)
        => marker.Id is { } id && (marker.Reason is null || runnable?.Contains(id) == true);

    private static IEnumerable<(OrganizationBlockStopGeometryBlock Block, OrganizationBlockStopGeometrySourceMarker Marker)> Markers(
        OrganizationBlockStopGeometryCatalog catalog)
        => (catalog?.Blocks ?? ImmutableArray<OrganizationBlockStopGeometryBlock>.Empty)
            .SelectMany(block => block.Sources.SelectMany(row => row.Markers).Select(marker => (block, marker)));

    /// <summary>
    /// Index counts from zero, so a brake marker at Index 0 reads "Brake marker 1 in" the block
    /// name. Any type other than "brake" is named a stop marker.
    /// </summary>
    private static string Name(OrganizationBlockStopGeometryBlock block, OrganizationBlockStopGeometrySourceMarker marker)
        => $"{(marker.Type == "brake" ? "Brake marker " : "Stop marker ")}{marker.Index + 1} in {block.Name}";

    /// <summary>A Module has acted on the marker.</summary>
    internal void Activate(Guid? markerId, DateTimeOffset now) {
        // A null id or one with no contact is ignored and changes nothing.
        if (markerId is not { } id || !contacts.TryGetValue(id, out var contact)) return;
        contact.State = NativeMarkerContactReset.Activated(contact.Reset, contact.State, now, IndicatorPresent(contact));
    }

    /// <summary>Asks for the contact to be reset; the request stands only while the contact is on.</summary>
    internal bool RequestReset(Guid markerId) {
        if (!contacts.TryGetValue(markerId, out var contact)) return false;
        // This returns true for any known marker even when the request is dropped. Asking while
        // the contact is not on also clears an earlier request.
        contact.State = contact.State with { Requested = contact.State.Level == NativeMarkerContactLevel.On };
        return true;
    }

    /// <summary>Once per application cycle, after the worksite has resolved its requests.</summary>
    internal void Observe(DateTimeOffset now, Func<Guid, NativeMarkerIndicatorLevel> indicatorLevel,
        IDictionary<Guid, bool?>? reading = null) {
        ArgumentNullException.ThrowIfNull(indicatorLevel);
        foreach (var (markerId, contact) in contacts) {
            if (contact.State.Level == NativeMarkerContactLevel.On) {
                // A contact with no indicator id is passed an Unknown level.
                var level = contact.Reset.IndicatorId is { } indicatorId ? indicatorLevel(indicatorId) : NativeMarkerIndicatorLevel.Unknown;
                contact.State = NativeMarkerContactReset.Passed(contact.Reset, contact.State, now, level);
            }
            // Where the reset does not apply, the reading is null. A contact that rose since the
            // last observation reads true even if Passed has just turned it off.
            if (contact.Tested && reading is not null) reading[markerId] = NativeMarkerContactReset.Applies(contact.Reset)
                ? (contact.State.Rose ? true : Read(contact.State.Level)) : null;
            if (contact.State.Rose) contact.State = contact.State with { Rose = false };
        }
    }

    /// <summary>
    /// This returns null both for an unknown marker and for a contact whose reset does not apply.
    /// Unlike Observe, it ignores Rose.
    /// </summary>
    internal bool? Level(Guid markerId)
        => contacts.TryGetValue(markerId, out var contact) && NativeMarkerContactReset.Applies(contact.Reset)
            ? Read(contact.State.Level) : null;

    /// <summary>
    /// Any level other than On or Off reads as null, meaning unknown.
    /// </summary>
    private static bool? Read(NativeMarkerContactLevel level) => level switch {
        NativeMarkerContactLevel.On => true,
        NativeMarkerContactLevel.Off => false,
        _ => null
    };

    private bool IndicatorPresent(Contact contact)
        => contact.Reset.IndicatorId is { } id && indicatorExists(id);

    private sealed class Contact(string name, OrganizationBlockMarkerReset reset, bool tested) {
        internal string Name { get; } = name;
        internal OrganizationBlockMarkerReset Reset { get; } = reset;
        internal bool Tested { get; } = tested;
        internal NativeMarkerContactState State { get; set; }
    }
}

internal readonly record struct NativeMarkerContactState(
   NativeMarkerContactLevel Level,
   DateTimeOffset OnAt,
   DateTimeOffset OffAt,
   bool Requested,
   NativeMarkerIndicatorWatch Watch)
{
    // Whether the contact has risen since the last observation. A tested contact reads on
    // while it is set, so a rise between two checks is not missed; each observation clears it.
    internal bool Rose { get; init; }
}

/// <summary>
/// The supervision state of one watched indicator.
/// </summary>
internal readonly record struct NativeMarkerIndicatorWatch(
   bool Sampled,
   NativeMarkerIndicatorLevel LastKnown,
   bool Gap,
   bool Listening,
   DateTimeOffset NextPollAt);
