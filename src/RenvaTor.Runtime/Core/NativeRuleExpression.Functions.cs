/*
 * Implements the built-in functions of the rule-expression evaluator: date and time windows
 * checked against the operating clock, and queries over collections such as trains, blocks,
 * signals, turnouts, counters, schedules, turntables and virtual contacts taken from the context
 * roots. Collection queries go through Lookup or SignalLookup, which first try an identity index
 * obtained from budget and built by BuildLookupIndex, and fall back to a row-by-row scan when the
 * id is not a string or the collection cannot be indexed. Field and collection reads are reported
 * through Record with the name read and the identity of the record, and problems go through
 * TypeError, Missing or Fail. Charge is called with a cost at each step, so scans, string
 * comparisons and index builds are paid for by size.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativeRuleExpression
{
    private sealed partial class Evaluation
    {
        /// <summary>
        /// Answers whether today's UTC date lies in an inclusive range of two "yyyy-MM-dd" strings,
        /// where both ends may be the same day. A missing clock gives Missing before any argument
        /// check runs.
        /// </summary>
        private NativeRuleExpressionValue BetweenDates(NativeRuleExpressionValue[] args)
        {
            if (Clock() is not { } now) return Missing();
            // Any non-string argument, a text that fails the exact format, or an end before its
            // start is one error; an equal start and end is allowed.
            if (args.Any(a => a.Kind != NativeRuleExpressionValueKind.String)
                || !DateOnly.TryParseExact(args[0].StringValue, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
                || !DateOnly.TryParseExact(args[1].StringValue, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end)
                || end < start)
            {
                Fail(NativeRuleExpressionStatus.Error, "rule_expression_date_invalid");
                return NativeRuleExpressionValue.Null;
            }
            // The cost is the two argument lengths plus one, so it is charged only after both
            // texts have parsed.
            Charge(args[0].StringValue.Length + args[1].StringValue.Length + 1);
            var today = DateOnly.FromDateTime(now.UtcDateTime);
            return NativeRuleExpressionValue.Boolean(today >= start && today <= end);
        }

        /// <summary>
        /// Answers whether the current UTC time of day lies in an inclusive window given as two
        /// time strings. The window may cross midnight.
        /// </summary>
        private NativeRuleExpressionValue BetweenTimes(NativeRuleExpressionValue[] args)
        {
            if (Clock() is not { } now) return Missing();
            // Only these three 24-hour layouts parse; "9:00" with a single-digit hour or a
            // trailing "Z" fails.
            string[] formats = ["HH:mm", "HH:mm:ss", "HH:mm:ss.fff"];
            if (args.Any(a => a.Kind != NativeRuleExpressionValueKind.String)
                || !TimeOnly.TryParseExact(args[0].StringValue, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
                || !TimeOnly.TryParseExact(args[1].StringValue, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var end))
            {
                Fail(NativeRuleExpressionStatus.Error, "rule_expression_time_invalid");
                return NativeRuleExpressionValue.Null;
            }
            Charge(args[0].StringValue.Length + args[1].StringValue.Length + 1);
            var current = TimeOnly.FromDateTime(now.UtcDateTime);
            // When start is after end the window wraps past midnight: for "22:00" to "06:00",
            // 23:30 and 05:59 are inside and 12:00 is outside. When start equals end, only a
            // current time exactly equal to it matches.
            var result = start <= end ? current >= start && current <= end : current >= start || current <= end;
            return NativeRuleExpressionValue.Boolean(result);
        }

        /// <summary>
        /// Reads a top-level collection from the context roots by name, recording the read with an
        /// empty identity. It returns C# null both when the name is absent (after Missing) and when
        /// the value is not a list (after TypeError), so callers cannot tell the two apart.
        /// </summary>
        private NativeRuleExpressionValue? CollectionInput(string name)
        {
            Charge(1);
            if (!context.Roots.Fields.TryGetValue(name, out var value))
            {
                Record(name, "", false, null, null); Missing(); return null;
            }
            // The read is recorded as found before the kind check, so a non-list value still
            // appears as read.
            Record(name, "", true, value, null);
            if (value.Kind != NativeRuleExpressionValueKind.List) { TypeError(); return null; }
            return value;
        }

        /// <summary>
        /// Reads one field of a record value, trying alternate only when first is absent. The name
        /// recorded is the one actually found, or first when neither exists.
        /// </summary>
        private NativeRuleExpressionValue Field(
            NativeRuleExpressionValue record,
            string first,
            string? alternate = null)
        {
            Charge(1);
            // The identity is worked out before the kind check so that a failed read on a
            // non-record still records an empty identity.
            var recordIdentity = RecordIdentity(record);
            if (record.Kind != NativeRuleExpressionValueKind.Record)
            {
                Record(first, recordIdentity, false, null, null);
                TypeError();
                return NativeRuleExpressionValue.Null;
            }
            if (record.Fields.TryGetValue(first, out var value))
            {
                Record(first, recordIdentity, true, value, null);
                return value;
            }
            if (alternate != null && record.Fields.TryGetValue(alternate, out value))
            {
                Record(alternate, recordIdentity, true, value, null);
                return value;
            }
            Record(first, recordIdentity, false, null, null);
            return Missing();
        }

        /// <summary>
        /// Names a record for Record: a string "id" wins, then a string "elementId", else an empty
        /// string. A record whose id is the number 5 and whose elementId is "B1" is named "B1".
        /// </summary>
        private static string RecordIdentity(NativeRuleExpressionValue record) =>
            record.Kind != NativeRuleExpressionValueKind.Record ? ""
                : record.Fields.TryGetValue("id", out var id) && id.Kind == NativeRuleExpressionValueKind.String ? id.StringValue
                : record.Fields.TryGetValue("elementId", out var elementId) && elementId.Kind == NativeRuleExpressionValueKind.String ? elementId.StringValue
                : "";

        /// <summary>
        /// Turns an id argument into the text recorded as the lookup target. Numbers use the
        /// invariant culture, so 2.5 becomes "2.5" under any locale, and other kinds become an
        /// empty string.
        /// </summary>
        private static string IdentityTarget(NativeRuleExpressionValue id) =>
            id.Kind == NativeRuleExpressionValueKind.String ? id.StringValue
                : id.Kind == NativeRuleExpressionValueKind.Number
                    ? id.NumberValue.ToString(CultureInfo.InvariantCulture)
                    : "";

        private bool SameText(NativeRuleExpressionValue left, NativeRuleExpressionValue right)
        {
            // A non-string operand records a type error when strict is set, but the comparison still
            // runs on the scalar text.
            if (strict
                && (left.Kind != NativeRuleExpressionValueKind.String
                    || right.Kind != NativeRuleExpressionValueKind.String))
                TypeError();
            // Both sides go through ScalarText, and a null text on either side makes the result
            // false. Text that is present compares ordinal and case-insensitive, so "b1" equals
            // "B1".
            var a = ScalarText(left);
            var b = ScalarText(right);
            Charge((a?.Length ?? 0) + (b?.Length ?? 0) + 1);
            return a != null && b != null &&
                   string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Counts the trains whose current block matches the given block text. An absent or
        /// non-list trains collection gives 0, not Missing.
        /// </summary>
        private NativeRuleExpressionValue CountInBlock(NativeRuleExpressionValue block)
        {
            var trains = CollectionInput("trains");
            if (trains == null) return NativeRuleExpressionValue.Number(0);
            var count = 0;
            foreach (var train in trains.Items)
            {
                Charge(1);
                // The block is read from current_block_id, or from currentBlock when
                // current_block_id is absent.
                var current = Field(train, "current_block_id", "currentBlock");
                var matches = SameText(current, block);
                var scalar = train.Fields.TryGetValue("current_block_id", out var parsed);
                var legacy = train.Fields.TryGetValue("currentBlock", out var runtime);
                // When a train carries both fields, a match on currentBlock also counts. A train
                // with current_block_id "B2" and currentBlock "b1" is counted for block "B1".
                if (scalar && legacy) matches |= SameText(runtime, block);
                if (matches) count++;
            }
            return NativeRuleExpressionValue.Number(count);
        }

        /// <summary>
        /// Finds the one row of a named collection whose identity matches id, returning the row or
        /// Null. The indexed path is tried first, and a linear scan of "id" and "elementId" runs
        /// only when TryIndexedLookup declines.
        /// </summary>
        private NativeRuleExpressionValue Lookup(string collection, NativeRuleExpressionValue id)
        {
            // Turnout ids that TurnoutIdentity parses are rewritten to its string form before both
            // the index key and the recorded target are worked out, so the same turnout can be
            // written in more than one way.
            if (collection == "turnouts" && id.Kind == NativeRuleExpressionValueKind.String
                && TurnoutIdentity.TryParse(id.StringValue, out var turnout))
                id = NativeRuleExpressionValue.String(turnout.ToString());
            var target = IdentityTarget(id);
            var values = CollectionInput(collection);
            if (values == null)
            {
                // CollectionInput has already recorded the collection itself, and this second
                // record ties the failed read to the target id.
                Record(collection, target, false, null, null);
                return NativeRuleExpressionValue.Null;
            }
            IndexedLookupMatch indexed;
            if (TryIndexedLookup(values, id, false, out indexed))
            {
                // For general collections, ambiguity is an error only when strict is set.
                // SignalLookup always fails on ambiguity.
                if (indexed.Ambiguous && strict)
                    Fail(NativeRuleExpressionStatus.Error, "rule_expression_identity_ambiguous");
                // A Null row here means the index was built but holds no row for this key, which
                // is a found flag of false, not a scan.
                Record(collection, target, indexed.Row.Kind != NativeRuleExpressionValueKind.Null, indexed.Row, null);
                return indexed.Row;
            }
            var result = NativeRuleExpressionValue.Null;
            foreach (var row in values.Items)
            {
                Charge(1);
                // Rows that are not records are skipped after a type error rather than stopping
                // the scan.
                if (row.Kind != NativeRuleExpressionValueKind.Record) { TypeError(); continue; }
                var hasId = row.Fields.TryGetValue("id", out var rowId);
                var hasElementId = row.Fields.TryGetValue("elementId", out var elementId);
                if (!hasId && !hasElementId) { Missing(); continue; }
                // The single `|` runs both comparisons, so both are charged and, under strict,
                // both can record type errors, even when the first already matched.
                var matches = (hasId && rowId.Kind != NativeRuleExpressionValueKind.Null && SameText(rowId, id))
                    | (hasElementId && elementId.Kind != NativeRuleExpressionValueKind.Null && SameText(elementId, id));
                if (matches)
                {
                    // With strict set, the scan keeps going after the first hit so that a second hit
                    // can be reported as ambiguous. The first matching row is kept either way.
                    if (result.Kind != NativeRuleExpressionValueKind.Null && strict)
                        Fail(NativeRuleExpressionStatus.Error, "rule_expression_identity_ambiguous");
                    else result = row;
                    // Without strict, the first match ends the scan, and later duplicates are never
                    // seen.
                    if (!strict) break;
                }
            }
            Record(collection, target, result.Kind != NativeRuleExpressionValueKind.Null, result, null);
            return result;
        }

        /// <summary>
        /// Looks up a control row and returns its named field only when that field is Boolean or
        /// Null. A missing row, a missing field and a field of any other kind all end in Missing.
        /// </summary>
        private NativeRuleExpressionValue ControlState(string collection, NativeRuleExpressionValue id, string field)
        {
            var record = Lookup(collection, id);
            if (record.Kind == NativeRuleExpressionValueKind.Null) return Missing();
            var value = Field(record, field);
            return value.Kind == NativeRuleExpressionValueKind.Boolean ? value
                : value.Kind == NativeRuleExpressionValueKind.Null ? value : Missing();
        }

        /// <summary>
        /// Same pattern as ControlState for the "counters" collection, except the caller chooses
        /// which value kind is passed through.
        /// </summary>
        private NativeRuleExpressionValue CounterField(NativeRuleExpressionValue id, string field, NativeRuleExpressionValueKind kind)
        {
            var record = Lookup("counters", id);
            if (record.Kind == NativeRuleExpressionValueKind.Null) return Missing();
            var value = Field(record, field);
            return value.Kind == kind ? value : value.Kind == NativeRuleExpressionValueKind.Null ? value : Missing();
        }

        private NativeRuleExpressionValue VirtualContactOn(NativeRuleExpressionValue id)
        {
            // Any GUID text Guid.TryParse accepts, such as braced or unhyphenated forms, is
            // rewritten to the lowercase hyphenated "D" form before the lookup.
            if (id.Kind == NativeRuleExpressionValueKind.String && Guid.TryParse(id.StringValue, out var contactId))
                id = NativeRuleExpressionValue.String(contactId.ToString("D"));
            var record = Lookup("virtualContacts", id);
            if (record.Kind == NativeRuleExpressionValueKind.Null) return Missing();
            var on = Field(record, "on");
            return on.Kind == NativeRuleExpressionValueKind.Boolean ? on : on.Kind == NativeRuleExpressionValueKind.Null ? on : Missing();
        }

        /// <summary>
        /// Returns the signal's aspectName when it is a string or Null, and Missing otherwise. The
        /// lookup goes through SignalLookup, so the signal alias fields are matched.
        /// </summary>
        private NativeRuleExpressionValue SignalAspectName(NativeRuleExpressionValue id)
        {
            var record = SignalLookup(id);
            if (record.Kind == NativeRuleExpressionValueKind.Null) return Missing();
            var aspectName = Field(record, "aspectName");
            return aspectName.Kind == NativeRuleExpressionValueKind.String ? aspectName
                : aspectName.Kind == NativeRuleExpressionValueKind.Null ? aspectName : Missing();
        }

        /// <summary>
        /// Tests a signal against an aspect name in up to three steps: aspectName, then the
        /// "aspect" field, then, for colour words, the "colour" field. All text comparisons ignore
        /// case.
        /// </summary>
        private NativeRuleExpressionValue SignalIs(NativeRuleExpressionValue id, NativeRuleExpressionValue aspect)
        {
            if (aspect.Kind != NativeRuleExpressionValueKind.String)
            {
                TypeError(); return NativeRuleExpressionValue.Null;
            }
            var record = SignalLookup(id);
            if (record.Kind == NativeRuleExpressionValueKind.Null) return Missing();
            var aspectName = Field(record, "aspectName");
            // A Null aspectName is returned as Null, and any other non-string kind gives Missing,
            // before any comparison is charged.
            if (aspectName.Kind != NativeRuleExpressionValueKind.String)
                return aspectName.Kind == NativeRuleExpressionValueKind.Null ? aspectName : Missing();
            Charge(aspect.StringValue.Length + 1);
            var match = string.Equals(aspectName.StringValue, aspect.StringValue, StringComparison.OrdinalIgnoreCase);
            if (!match && record.Fields.TryGetValue("aspect", out var legacyAspect)
                && legacyAspect.Kind == NativeRuleExpressionValueKind.String)
                match = string.Equals(
                    legacyAspect.StringValue,
                    aspect.StringValue,
                    StringComparison.OrdinalIgnoreCase);
            // Colour fallback: when the aspect is one of SignalRuleIdentities.Colours and the
            // signal has a literalColours list that does not contain it, the answer comes from the
            // "colour" field instead.
            if (!match && SignalRuleIdentities.Colours.Contains(
                    aspect.StringValue,
                    StringComparer.OrdinalIgnoreCase))
            {
                // Optional records the read but leaves out Missing, so a signal with no
                // literalColours skips the fallback and answers with the earlier match.
                var literals = Optional(record, "literalColours");
                if (literals != null && literals.Kind == NativeRuleExpressionValueKind.List
                    && !literals.Items.Any(item => item.Kind == NativeRuleExpressionValueKind.String
                        && string.Equals(
                            item.StringValue,
                            aspect.StringValue,
                            StringComparison.OrdinalIgnoreCase)))
                {
                    var colour = Optional(record, "colour");
                    // Once the colour path is chosen, an absent or non-string colour gives Missing
                    // instead of false.
                    if (colour == null || colour.Kind != NativeRuleExpressionValueKind.String)
                        return Missing();
                    return NativeRuleExpressionValue.Boolean(string.Equals(
                        colour.StringValue,
                        aspect.StringValue,
                        StringComparison.OrdinalIgnoreCase));
                }
            }
            return NativeRuleExpressionValue.Boolean(match);
        }

        /// <summary>
        /// Signal form of Lookup that matches every field in SignalIdentityFields. Two matching
        /// rows are always an error, with or without strict.
        /// </summary>
        private NativeRuleExpressionValue SignalLookup(NativeRuleExpressionValue id)
        {
            var target = IdentityTarget(id);
            var values = CollectionInput("signals");
            if (values == null) { Record("signals", target, false, null, null); return NativeRuleExpressionValue.Null; }
            IndexedLookupMatch indexed;
            if (TryIndexedLookup(values, id, true, out indexed))
            {
                // An ambiguous index hit fails and returns Null without calling Record.
                if (indexed.Ambiguous) { Fail(NativeRuleExpressionStatus.Error, SignalAmbiguous); return NativeRuleExpressionValue.Null; }
                Record("signals", target, indexed.Row.Kind != NativeRuleExpressionValueKind.Null, indexed.Row, null);
                return indexed.Row;
            }
            var result = NativeRuleExpressionValue.Null;
            var count = 0;
            foreach (var row in values.Items)
            {
                Charge(1);
                if (row.Kind != NativeRuleExpressionValueKind.Record) { TypeError(); continue; }
                var matched = false;
                // The first matching identity field ends the inner loop, so a row whose fields all
                // name the same signal counts once.
                foreach (var field in SignalIdentityFields)
                {
                    if (row.Fields.TryGetValue(field, out var value)
                        && value.Kind != NativeRuleExpressionValueKind.Null
                        && SameText(value, id))
                    {
                        matched = true;
                        break;
                    }
                }
                if (!matched) continue;
                // Counting goes on to the end of the list so that any second match is caught; the
                // first matching row is the one kept.
                if (++count == 1) result = row;
            }
            if (count > 1)
            {
                Fail(NativeRuleExpressionStatus.Error, SignalAmbiguous);
                return NativeRuleExpressionValue.Null;
            }
            Record("signals", target, result.Kind != NativeRuleExpressionValueKind.Null, result, null);
            return result;
        }

        /// <summary>
        /// Turns identity text into an index key. Text in exact 8-4-4-4-12 hyphenated hex layout
        /// becomes a Guid key, and anything else stays a text key.
        /// </summary>
        private LookupIdentity LookupKey(string text)
        {
            Charge(1);
            // Only 36-character text can take the Guid form, so other lengths cost one unit and
            // become text keys straight away.
            if (text.Length == 36)
            {
                Charge(text.Length + 1);
                var canonical = true;
                for (var i = 0; i < text.Length && canonical; i++)
                {
                    // Hyphens must sit at positions 8, 13, 18 and 23 and every other character
                    // must be an ASCII hex digit; braced or unhyphenated GUIDs stay text keys
                    // here.
                    var hyphen = i is 8 or 13 or 18 or 23;
                    canonical = hyphen ? text[i] == '-' : char.IsAsciiHexDigit(text[i]);
                }
                if (canonical)
                {
                    // A canonical text costs 1 + 37 + 37 in all, since the shape scan and the
                    // parse are charged apart.
                    Charge(text.Length + 1);
                    if (Guid.TryParseExact(text, "D", out var guid))
                        return new LookupIdentity(guid, null);
                }
            }
            return new LookupIdentity(null, text);
        }

        /// <summary>
        /// Tries to answer a lookup from an identity index. It returns false when the id is not a
        /// string or the collection cannot be indexed, which sends the caller to a scan. A true
        /// result with a Null row means no row holds the key.
        /// </summary>
        private bool TryIndexedLookup(
            NativeRuleExpressionValue values,
            NativeRuleExpressionValue id,
            bool signalAliases,
            out IndexedLookupMatch match)
        {
            match = default;
            if (id.Kind != NativeRuleExpressionValueKind.String)
                return false;
            Charge(1);
            // budget.LookupIndex gets a builder delegate keyed by the collection and the alias
            // mode, so BuildLookupIndex runs only when budget calls it.
            var index = budget.LookupIndex(values, signalAliases,
                () => BuildLookupIndex(values, signalAliases));
            if (index.Rows == null)
                return false;
            // The id goes through the same LookupKey as the stored identities, so a canonical GUID
            // id meets the Guid keys made from row fields.
            var key = LookupKey(id.StringValue);
            Charge((2 * key.HashWidth) + 1);
            match = index.Rows.TryGetValue(key, out var hit)
                ? hit
                : new IndexedLookupMatch(NativeRuleExpressionValue.Null, false);
            return true;
        }

        /// <summary>
        /// Builds a map from identity key to the row that holds it, flagging keys held by more than
        /// one row as ambiguous. It gives up by returning a null map when it meets a row it cannot
        /// index, so callers fall back to a scan.
        /// </summary>
        private ImmutableLookupIndex BuildLookupIndex(
            NativeRuleExpressionValue values,
            bool signalAliases)
        {
            Charge(1);
            var counts = new Dictionary<LookupIdentity, IndexedLookupMatch>(
                LookupIdentityComparer.Instance);
            foreach (var row in values.Items)
            {
                Charge(1);
                // One non-record row makes the whole collection unindexable, not just that row.
                if (row.Kind != NativeRuleExpressionValueKind.Record)
                    return new ImmutableLookupIndex(null);
                // seen is per row, so a row whose id and elementId give the same key is counted
                // once and never marks itself ambiguous.
                var seen = new HashSet<LookupIdentity>(LookupIdentityComparer.Instance);
                var eligible = false;
                foreach (var field in signalAliases ? SignalIdentityFields : LookupIdentityFields)
                {
                    Charge(field.Length + 1);
                    if (!row.Fields.TryGetValue(field, out var value)) continue;
                    // A field that is present counts as eligible even when it is Null, so a row
                    // with only a Null id still keeps the index alive.
                    eligible = true;
                    if (value.Kind == NativeRuleExpressionValueKind.Null) continue;
                    // A present identity field of any kind other than String or Null makes the
                    // collection unindexable.
                    if (value.Kind != NativeRuleExpressionValueKind.String)
                        return new ImmutableLookupIndex(null);
                    var key = LookupKey(value.StringValue);
                    Charge((3 * key.HashWidth) + 3);
                    if (!seen.Add(key)) continue;
                    // A key met again in a later row keeps the first row and sets Ambiguous; if
                    // rows A and B both have id "S1", the entry holds A with Ambiguous true.
                    counts[key] = counts.TryGetValue(key, out var existing)
                        ? existing with { Ambiguous = true }
                        : new IndexedLookupMatch(row, false);
                }
                // In the general mode every row needs at least one identity field; in signal mode
                // rows with none are kept out of the map but do not stop the build.
                if (!signalAliases && !eligible)
                    return new ImmutableLookupIndex(null);
            }
            // A final charge grows with the number of distinct keys and their hash widths before
            // the map is frozen.
            Charge(1 + counts.Keys.Sum(key => key.HashWidth + 1));
            return new ImmutableLookupIndex(counts.ToFrozenDictionary(
                LookupIdentityComparer.Instance));
        }

        /// <summary>
        /// Answers whether a named block end appears in the given field's word list. The end must
        /// pass IsBlockEndWord and must be listed in the block's endWords, otherwise the result is
        /// Missing.
        /// </summary>
        private NativeRuleExpressionValue BlockEndLocked(
            NativeRuleExpressionValue id,
            NativeRuleExpressionValue end,
            string field)
        {
            if (id.Kind != NativeRuleExpressionValueKind.String || end.Kind != NativeRuleExpressionValueKind.String)
            {
                TypeError();
                return NativeRuleExpressionValue.Null;
            }
            if (!IsBlockEndWord(end.StringValue))
            {
                Fail(NativeRuleExpressionStatus.Error, BlockEndInvalid);
                return NativeRuleExpressionValue.Null;
            }
            var block = Lookup("blocks", id);
            if (block.Kind == NativeRuleExpressionValueKind.Null) return Missing();
            // HasWord compares with ordinal, case-sensitive equality, so the end word must match
            // its stored form exactly.
            if (!HasWord(Field(block, "endWords"), end.StringValue)) return Missing();
            return NativeRuleExpressionValue.Boolean(HasWord(Field(block, field), end.StringValue));
        }

        /// <summary>
        /// Returns a Boolean field of a block. A missing block, a missing field, or a Null or other
        /// non-Boolean value all give Missing.
        /// </summary>
        private NativeRuleExpressionValue BlockBoolean(NativeRuleExpressionValue id, string field)
        {
            if (id.Kind != NativeRuleExpressionValueKind.String)
            {
                TypeError();
                return NativeRuleExpressionValue.Null;
            }
            var block = Lookup("blocks", id);
            if (block.Kind == NativeRuleExpressionValueKind.Null) return Missing();
            var value = Field(block, field);
            return value.Kind == NativeRuleExpressionValueKind.Boolean
                ? value
                : Missing();
        }

        /// <summary>
        /// Answers whether a block's train list holds any train, or a given train when a second
        /// argument is passed. When no train is found, false is returned only if no known field is
        /// named or the named field is true, and Missing otherwise.
        /// </summary>
        private NativeRuleExpressionValue BlockTrain(
            NativeRuleExpressionValue[] args,
            string listField,
            string? knownField)
        {
            if (args.Any(a => a.Kind != NativeRuleExpressionValueKind.String)) { TypeError(); return NativeRuleExpressionValue.Null; }
            var block = Lookup("blocks", args[0]);
            if (block.Kind == NativeRuleExpressionValueKind.Null) return Missing();
            var list = Field(block, listField);
            if (list.Kind != NativeRuleExpressionValueKind.List) return Missing();
            // Both the wanted train and each listed entry go through TrainIdentity, so GUID forms
            // of the same train compare equal.
            var wanted = args.Length > 1 ? TrainIdentity(args[1].StringValue) : null;
            foreach (var train in list.Items)
            {
                Charge(1);
                // Non-string entries are skipped; with no wanted train, the first string entry is
                // enough for true.
                if (train.Kind == NativeRuleExpressionValueKind.String
                    && (wanted == null || string.Equals(
                        TrainIdentity(train.StringValue),
                        wanted,
                        StringComparison.Ordinal)))
                    return NativeRuleExpressionValue.Boolean(true);
            }
            if (knownField == null) return NativeRuleExpressionValue.Boolean(false);
            var known = Field(block, knownField);
            return known.Kind == NativeRuleExpressionValueKind.Boolean && known.BooleanValue
                ? NativeRuleExpressionValue.Boolean(false) : Missing();
        }

        /// <summary>
        /// GUID text of any form Guid.TryParse accepts becomes lowercase hyphenated, and other text
        /// is left as it is, so plain train names still compare case-sensitively.
        /// </summary>
        private static string TrainIdentity(string text) =>
            Guid.TryParse(text, out var id) ? id.ToString("D") : text;

        /// <summary>
        /// Three-way answer for a train description: listed in descriptionsMatched gives true,
        /// absent from descriptionsUnknown gives false, and listed as unknown gives Missing.
        /// </summary>
        private NativeRuleExpressionValue BlockTrainMatches(
            NativeRuleExpressionValue block,
            NativeRuleExpressionValue description)
        {
            if (block.Kind != NativeRuleExpressionValueKind.String
                || description.Kind != NativeRuleExpressionValueKind.String)
            {
                TypeError();
                return NativeRuleExpressionValue.Null;
            }
            var record = Lookup("blocks", block);
            if (record.Kind == NativeRuleExpressionValueKind.Null) return Missing();
            var identity = TrainIdentity(description.StringValue);
            // A missing or non-list field counts as an empty list through Listed, so a block
            // lacking both lists answers false.
            if (Listed(Field(record, "descriptionsMatched"), identity))
                return NativeRuleExpressionValue.Boolean(true);
            if (!Listed(Field(record, "descriptionsUnknown"), identity))
                return NativeRuleExpressionValue.Boolean(false);
            return Missing();
        }

        /// <summary>
        /// Unlike the other block and control queries, a missing schedule or a non-Boolean
        /// activeOutward gives false instead of Missing.
        /// </summary>
        private NativeRuleExpressionValue ScheduleActiveOutward(NativeRuleExpressionValue schedule)
        {
            if (schedule.Kind != NativeRuleExpressionValueKind.String)
            {
                TypeError();
                return NativeRuleExpressionValue.Null;
            }
            var rows = Lookup("schedules", schedule);
            var active = rows.Kind != NativeRuleExpressionValueKind.Null
                && Field(rows, "activeOutward") is { Kind: NativeRuleExpressionValueKind.Boolean } value
                && value.BooleanValue;
            return NativeRuleExpressionValue.Boolean(active);
        }

        /// <summary>
        /// Answers whether a turntable stands at a given track number. It is Missing unless the
        /// turntable's known field is true, false while moving is true, and otherwise compares the
        /// stored track with exact numeric equality.
        /// </summary>
        private NativeRuleExpressionValue TurntableAt(
            NativeRuleExpressionValue turntable,
            NativeRuleExpressionValue track)
        {
            if (turntable.Kind != NativeRuleExpressionValueKind.String
                || track.Kind != NativeRuleExpressionValueKind.Number)
            {
                TypeError();
                return NativeRuleExpressionValue.Null;
            }
            var record = Lookup("turntables", turntable);
            if (record.Kind == NativeRuleExpressionValueKind.Null
                || Field(record, "known") is not { Kind: NativeRuleExpressionValueKind.Boolean } known
                || !known.BooleanValue)
                return Missing();
            if (Field(record, "moving") is { Kind: NativeRuleExpressionValueKind.Boolean } moving
                && moving.BooleanValue)
                return NativeRuleExpressionValue.Boolean(false);
            var rawTrack = Field(record, "track");
            if (rawTrack.Kind != NativeRuleExpressionValueKind.Number) return Missing();
            return NativeRuleExpressionValue.Boolean(rawTrack.NumberValue == track.NumberValue);
        }

        /// <summary>
        /// Like HasWord, but both sides go through TrainIdentity and non-list input counts as
        /// empty.
        /// </summary>
        private bool Listed(NativeRuleExpressionValue list, string wanted)
        {
            if (list.Kind != NativeRuleExpressionValueKind.List) return false;
            foreach (var item in list.Items)
            {
                Charge(1);
                if (item.Kind == NativeRuleExpressionValueKind.String
                    && string.Equals(TrainIdentity(item.StringValue), wanted, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tells whether a reserved block is reserved toward the given end. An unreserved block
        /// gives false, and Missing is returned when reserved is absent or not Boolean, or when the
        /// end appears in both or neither of the toward and away lists.
        /// </summary>
        private NativeRuleExpressionValue BlockReservedEnd(
            NativeRuleExpressionValue id,
            NativeRuleExpressionValue end,
            string towardField,
            string awayField)
        {
            if (id.Kind != NativeRuleExpressionValueKind.String
                || end.Kind != NativeRuleExpressionValueKind.String)
            { TypeError(); return NativeRuleExpressionValue.Null; }
            if (!IsBlockEndWord(end.StringValue))
            { Fail(NativeRuleExpressionStatus.Error, BlockEndInvalid); return NativeRuleExpressionValue.Null; }
            var block = Lookup("blocks", id);
            if (block.Kind == NativeRuleExpressionValueKind.Null) return Missing();
            if (Field(block, "reserved") is not { Kind: NativeRuleExpressionValueKind.Boolean } reserved) return Missing();
            if (!reserved.BooleanValue) return NativeRuleExpressionValue.Boolean(false);
            var toward = HasWord(Field(block, towardField), end.StringValue);
            var away = HasWord(Field(block, awayField), end.StringValue);
            // With the end in only the toward list the result is true, and with it in only the
            // away list the result is false.
            return toward == away ? Missing() : NativeRuleExpressionValue.Boolean(toward);
        }

        private bool HasWord(NativeRuleExpressionValue list, string word)
        {
            if (list.Kind != NativeRuleExpressionValueKind.List) return false;
            foreach (var item in list.Items)
            {
                Charge(1);
                if (item.Kind == NativeRuleExpressionValueKind.String && item.StringValue == word) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a block's train-related word field when it is a string. When it is not, the
        /// result is Null only if hasTrain is exactly false, since an empty block has no word, and
        /// Missing otherwise.
        /// </summary>
        private NativeRuleExpressionValue BlockTrainWord(NativeRuleExpressionValue id, string field)
        {
            if (id.Kind != NativeRuleExpressionValueKind.String) { TypeError(); return NativeRuleExpressionValue.Null; }
            var block = Lookup("blocks", id);
            if (block.Kind == NativeRuleExpressionValueKind.Null) return Missing();
            var trainDirection = Optional(block, field);
            if (trainDirection != null && trainDirection.Kind == NativeRuleExpressionValueKind.String) return trainDirection;
            var hasTrain = Optional(block, "hasTrain");
            return hasTrain == null || hasTrain.Kind != NativeRuleExpressionValueKind.Boolean || hasTrain.BooleanValue ? Missing() : NativeRuleExpressionValue.Null;
        }

        /// <summary>
        /// Reads a field without calling Missing or TypeError, and returns C# null when the field
        /// is absent, so callers can tell an absent field from one stored as Null.
        /// </summary>
        private NativeRuleExpressionValue? Optional(NativeRuleExpressionValue record, string field)
        {
            Charge(1);
            var found = record.Fields.TryGetValue(field, out var value);
            Record(field, RecordIdentity(record), found, value, null);
            return found ? value : null;
        }

        /// <summary>
        /// Gives the operating time, recording the "now" read either way. When no time is set, it
        /// calls Missing and returns null, and the callers then return Missing() again.
        /// </summary>
        private DateTimeOffset? Clock()
        {
            if (context.OperatingTimeUtc is not { } time)
            {
                Record("now", "", false, null, null);
                Missing();
                return null;
            }
            Record("now", "", true, NativeRuleExpressionValue.DateTime(time), null);
            return time;
        }

        /// <summary>
        /// Checks the three table_lookup arguments before handing over to LookupCell. The first
        /// must be a string that parses as a non-empty GUID, and all three must be strings, or the
        /// result is a type error and Null.
        /// </summary>
        private NativeRuleExpressionValue TableLookup(NativeRuleExpressionValue[] args)
        {
            if (args[0].Kind != NativeRuleExpressionValueKind.String
                || args[1].Kind != NativeRuleExpressionValueKind.String
                || args[2].Kind != NativeRuleExpressionValueKind.String
                || !Guid.TryParse(args[0].StringValue, out var id)
                || id == Guid.Empty)
            {
                TypeError();
                return NativeRuleExpressionValue.Null;
            }
            var first = args[1].StringValue;
            var second = args[2].StringValue;
            // Only the two key texts are charged here; the table id text is not part of this cost.
            Charge(first.Length + second.Length + 1);
            return LookupCell("table_lookup", id, first, second, false);
        }
    }
}
