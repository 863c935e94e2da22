/*
 * Builds the General, Sensors, Markers, Signals, Rules and Display sections of the block form from
 * the parsed configuration in original. It also writes back the values that are not plain path
 * bindings. Most fields go through Add, which binds them to a dotted JSON path. Total length, the
 * two foul lengths and owned sensor addresses are instead held in dedicated fields; they are
 * converted between the display unit and millimetres here and written by BuildLength and
 * BuildOwnedAddress when TryBuild applies the form. Loaders throw InvalidOperationException on a
 * stored shape they cannot represent, which Load turns into a load error that blocks applying.
 * LoadGeneral sets previousUnit before creating any length field, because Shown converts with it,
 * and then wires the unit and length fields to the live usable-length preview.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.RenvaTor.ConfigJson;

namespace NorraTia.App.ViewModels;

public sealed partial class BlockPropertiesViewModel
{
    /// <summary>
    /// Choice options for a sensor's kind, shared by owned sensors and linked contacts; the last
    /// two are the logical kinds that IsComputed recognizes, the first two are hardware detectors.
    /// </summary>
    private static readonly BlockPropertiesOption[] SensorKinds =
    [
        new("current", "Current detector"),
        new("point", "Point detector"),
        new("flagman", "Flagman (logical)"),
        new("delayedaction", "Delayed action (logical)")
    ];

    /// <summary>
    /// Lists each stored marker as its own section. A marker whose distanceMm and rampMm both read
    /// as finite numbers gets editable fields bound under markers.N; any other marker is shown
    /// read-only, one note per stored property, so fields the form does not understand are never
    /// rewritten.
    /// </summary>
    private void LoadMarkers(IReadOnlyList<EditorCell> cells)
    {
        // Array returns null when markers is absent and throws when it is present but not an
        // array, which aborts the whole load.
        var markers = Array("markers");
        Note(Section("Markers", "Distances and brake ramps use millimeters. Imported direction codes and scope are preserved."),
            "Markers recorded", (markers?.Count ?? 0).ToString(CultureInfo.InvariantCulture));
        // With no markers only the count note, showing 0, has been added.
        if (markers is null) return;
        for (var i = 0; i < markers.Count; i++)
        {
            // Row throws when an entry is not a JSON object; the object is then read for the shape
            // check and the scope notes.
            var marker = Row(markers, i, "Marker");
            var path = $"markers.{i.ToString(CultureInfo.InvariantCulture)}";
            // Both keys must be present and read as finite numbers; a missing key or a NaN or
            // infinite value sends the marker to the read-only branch.
            var known = BlockPropertiesJson.Number(BlockPropertiesJson.Get(marker, "distanceMm")) is { } d &&
                double.IsFinite(d) && BlockPropertiesJson.Number(BlockPropertiesJson.Get(marker, "rampMm")) is { } r &&
                double.IsFinite(r);
            var section = Section($"Marker {i + 1}", known
                ? "Edit its recorded distance and ramp. Its type (stop, brake or speed) is the one it was saved with."
                : "This marker uses a different stored shape. Its original fields are preserved for review.");
            if (known)
            {
                Add(section, "Distance (mm)", path + ".distanceMm", BlockPropertiesFieldKind.Number, "", null, 0);
                Add(section, "Brake ramp (mm)", path + ".rampMm", BlockPropertiesFieldKind.Number, "", null, 0);
                Add(section, "Imported type", path + ".type", BlockPropertiesFieldKind.Text, "", null, null, null, null, true);
                Add(section, "Imported direction code", path + ".direction", BlockPropertiesFieldKind.Text, "", null, null, null, null, true);
                // The first option stores Guid.Empty as the no-parent value; the rest are
                // Detection band cells other than block markers, deduplicated and labelled by
                // CellChoices.
                Add(section, "Parent contact", path + ".parentIndicatorId", BlockPropertiesFieldKind.Choice,
                    "Existing contact reference. An unresolved imported identifier remains unchanged unless a contact is chosen.",
                    [new BlockPropertiesOption(Guid.Empty.ToString(), "No parent contact recorded"),
                    ..CellChoices(cells.Where(cell => cell.Band == SwitchboardBand.Detection &&
                        !string.Equals(cell.Code, "block-marker", StringComparison.OrdinalIgnoreCase)).ToArray())]);
                Add(section, "Alignment", path + ".alignment", BlockPropertiesFieldKind.Text, "", null, null, null, null, true);
                Add(section, "Scheduled stops only", path + ".scheduledStopOnly", BlockPropertiesFieldKind.Boolean, "",
                    null, null, null, null, true);
                Add(section, "Position formula", path + ".positionFormula", BlockPropertiesFieldKind.Text, "", null,
                    null, null, null, true);
                // The allowed filters are displayed only, never bound; Scope renders an empty
                // array as no filter and an absent key as not recorded.
                Note(section, "Allowed trains", Scope(BlockPropertiesJson.Get(marker, "allowedTrainIds")));
                Note(section, "Allowed classifications", Scope(BlockPropertiesJson.Get(marker, "allowedClassifications")));
                Note(section, "Allowed schedules", Scope(BlockPropertiesJson.Get(marker, "allowedScheduleIds")));
            }
            else foreach (var property in marker) Note(section, Humanize(property.Key), Display(property.Value));
        }
    }

    /// <summary>
    /// Builds one section per block end under signals.&lt;end key&gt;, then one per entry of
    /// blockSignals and internalSignals. The end sections are bound even when no signal is stored;
    /// TryBuild writes only the fields that were changed, so an untouched end creates nothing.
    /// </summary>
    private void LoadSignals(IReadOnlyList<EditorCell> cells)
    {
        var section = Section("Signals", "Only recorded signal assignments are shown. Empty fields do not create a signal.");
        // A present value that is not an object would make every signals.<end> path unusable, so
        // it stops the load; an absent signals key is allowed.
        if (BlockPropertiesJson.Get(original, "signals") is not null and not JsonObject)
            throw new InvalidOperationException("Signals must be an object. The stored value has been preserved.");
        // One row per block end, in the user's own orientation.
        foreach (var (end, name) in new[] { (BlockEnd.End1, ends.End1), (BlockEnd.End2, ends.End2) })
        {
            // BlockEndStoredKeys gives the stored key for the end, so the title follows the user's
            // end name while the stored path stays tied to End1 or End2.
            var root = $"signals.{BlockEndStoredKeys.Signal(end)}";
            var endSection = Section($"Signal {name.Place}",
                "Existing web-authored end signal configuration. No enabled state or aspect count is assumed.");
            Add(endSection, "Enabled", root + ".enabled", BlockPropertiesFieldKind.Boolean);
            Add(endSection, "Signal type", root + ".type", BlockPropertiesFieldKind.Choice, "",
                Choices("2-Aspect", "3-Aspect", "4-Aspect", "None"));
            Add(endSection, "DCC address", root + ".dccAddress", BlockPropertiesFieldKind.Integer, "", null, 0);
            Add(endSection, "Aspect code", root + ".aspectCode", BlockPropertiesFieldKind.Text,
                "The authored aspect code is preserved. Aspect definitions are managed through the existing signal configuration.", null,
                null, null, null, true);
        }
        var signals = Array("blockSignals");
        Note(section, "Referenced signals", (signals?.Count ?? 0).ToString(CultureInfo.InvariantCulture));
        if (signals is not null)
            for (var i = 0; i < signals.Count; i++)
            {
                // Called only to check that the row is an object; the fields below read and write
                // by path.
                Row(signals, i, "Referenced signal");
                var path = $"blockSignals.{i.ToString(CultureInfo.InvariantCulture)}";
                // Each referenced signal gets its own section; only the signal element and the
                // numeric fields in these rows are editable.
                var signalSection = Section($"Referenced signal {i + 1}", "Existing directional signal assignment.");
                Add(signalSection, "Signal", path + ".signalElementId", BlockPropertiesFieldKind.Choice, "",
                    CellChoices([.. cells.Where(cell => cell.Band == SwitchboardBand.Signal)]));
                Add(signalSection, "Signal type", path + ".signalType", BlockPropertiesFieldKind.Text, "",
                    null, null, null, null, true);
                Add(signalSection, "Imported direction code", path + ".direction", BlockPropertiesFieldKind.Text, "",
                    null, null, null, null, true);
            }
        // internalSignals is optional; returning here skips only these sections, since all earlier
        // ones are already added.
        var internalSignals = Array("internalSignals");
        if (internalSignals is null) return;
        for (var i = 0; i < internalSignals.Count; i++)
        {
            Row(internalSignals, i, "Internal signal");
            var path = $"internalSignals.{i.ToString(CultureInfo.InvariantCulture)}";
            var signalSection = Section($"Internal signal {i + 1}",
                "TrainController's imported internal signal assignment.");
            Add(signalSection, "Slot", path + ".slot", BlockPropertiesFieldKind.Text, "",
                null, null, null, null, true);
            Add(signalSection, "Facing", path + ".facing", BlockPropertiesFieldKind.Text, "",
                null, null, null, null, true);
            Add(signalSection, "DCC address", path + ".dccAddress", BlockPropertiesFieldKind.Integer, "", null, 0);
            Add(signalSection, "Second DCC address", path + ".dccAddress2", BlockPropertiesFieldKind.Integer, "", null, 0);
            Add(signalSection, "Signal", path + ".signalElementId", BlockPropertiesFieldKind.Choice, "",
                CellChoices([.. cells.Where(cell => cell.Band == SwitchboardBand.Signal)]));
            Add(signalSection, "Import identity", path + ".signalUid", BlockPropertiesFieldKind.Text, "",
                null, null, null, null, true);
            Add(signalSection, "Imported rotation", path + ".rotationRaw", BlockPropertiesFieldKind.Text, "",
                null, null, null, null, true);
        }
    }

    /// <summary>
    /// Adds the speed, rule and display sections. Authored overrides live under speedLimits, rules
    /// and display; the top-level imported limits are shown read-only and only when present, so no
    /// empty imported field is created.
    /// </summary>
    private void LoadRules()
    {
        var speeds = Section("Speeds", "Authored speed limits use miles per hour. Blank values remain unspecified; evaluation belongs to the rules engine.");
        Add(speeds, "Maximum speed (mph)", "speedLimits.maxSpeedMph", BlockPropertiesFieldKind.Number,
            "Blank uses the imported maximum limit when one is recorded.", null, 0);
        Add(speeds, "Restricted speed (mph)", "speedLimits.restrictedSpeedMph", BlockPropertiesFieldKind.Number,
            "Blank uses the imported restricted limit when one is recorded.", null, 0);
        Add(speeds, "Diverging speed (mph)", "speedLimits.divergingSpeedMph", BlockPropertiesFieldKind.Number, "", null, 0);
        // maxSpeedMph and restrictedSpeedMph at the top level are separate from the speedLimits
        // overrides above and cannot be edited here.
        if (BlockPropertiesJson.Get(original, "maxSpeedMph") is not null)
            Add(speeds, "Imported maximum speed (mph)", "maxSpeedMph",
                BlockPropertiesFieldKind.Number, "Original governed limit; author an override above.", null,
                null, null, null, true);
        if (BlockPropertiesJson.Get(original, "restrictedSpeedMph") is not null)
            Add(speeds, "Imported restricted speed (mph)", "restrictedSpeedMph", BlockPropertiesFieldKind.Number,
                "Original governed limit; author an override above.", null, null, null, null, true);
        var rules = Section("Rules", "These are the existing authored block rule settings. This form does not substitute defaults or execute rules.");
        Add(rules, "Release rule", "rules.releaseRule", BlockPropertiesFieldKind.Choice, "",
            [new("AtStopMarker", "At stop marker"), new("UponCompleteEntry", "Upon complete entry"),
             new("Smart", "Smart (auto)")]);
        Add(rules, "Minimum hold time (sec)", "rules.minimumHoldTimeSec", BlockPropertiesFieldKind.Integer, "", null, 0);
        Add(rules, "Departure delay (sec)", "rules.departDelaySec", BlockPropertiesFieldKind.Integer, "", null, 0);
        Add(rules, "Routing cost", "rules.routingMetric", BlockPropertiesFieldKind.Integer, "", null, 0);
        Add(rules, "Permissive working", "rules.permissiveWorking", BlockPropertiesFieldKind.Boolean);
        Add(rules, "Out of service", "rules.isOutOfService", BlockPropertiesFieldKind.Boolean);
        Add(rules, "Dark territory", "rules.isDarkTerritory", BlockPropertiesFieldKind.Boolean);
        Add(rules, "Accept ghost trains", "rules.acceptGhostTrains", BlockPropertiesFieldKind.Boolean);
        // The release contact identifier is shown read-only; it is not offered as a choice of
        // cells.
        Add(rules, "Release contact", "releaseContactId", BlockPropertiesFieldKind.Text, "",
            null, null, null, null, true);
        var display = Section("Display", "Stored block colors and labels. Blank fields retain the existing presentation defaults.");
        // Each colour is a free-text field; a blank stays blank rather than taking a default
        // value.
        foreach (var (label, path) in new[] {
            ("Occupied color", "display.occupiedColor"), ("Unoccupied color", "display.unoccupiedColor"),
            ("Reserved color", "display.reservedColor"), ("Out of service color", "display.outOfServiceColor")})
            Add(display, label, path, BlockPropertiesFieldKind.Text);
        Add(display, "Show train name", "display.showTrainName", BlockPropertiesFieldKind.Boolean);
        Add(display, "Show block name", "display.showBlockName", BlockPropertiesFieldKind.Boolean);
    }

    /// <summary>
    /// Turns cells into choice options keyed by CellId. Cells with an empty id are dropped and
    /// duplicates keep their first cell, so each id appears once; an unnamed cell is labelled by
    /// code and grid position, so code X at row 3, column 7 shows as X (3, 7).
    /// </summary>
    private static IEnumerable<BlockPropertiesOption> CellChoices(IReadOnlyList<EditorCell> cells)
        => cells.Where(cell => cell.CellId != Guid.Empty).GroupBy(cell => cell.CellId).Select(group => group.First())
            .Select(cell => new BlockPropertiesOption(cell.CellId.ToString(),
                string.IsNullOrWhiteSpace(cell.Name) ? $"{cell.Code} ({cell.Row}, {cell.Col})" : cell.Name));

    /// <summary>
    /// Prefers the value as a plain string, then its JSON text, so numbers, arrays and objects
    /// still show; a missing node shows Not recorded.
    /// </summary>
    private static string Display(JsonNode? value) =>
        BlockPropertiesJson.String(value) ?? value?.ToJsonString() ?? "Not recorded";

    /// <summary>
    /// An empty array means the marker applies to everything, which is why it reads All rather than
    /// blank; array items are joined with commas.
    /// </summary>
    private static string Scope(JsonNode? value) => value switch
    {
        null => "Not recorded",
        JsonArray array when array.Count == 0 => "All (no filter)",
        JsonArray array => string.Join(", ", array.Select(Display)),
        _ => Display(value)
    };

    /// <summary>
    /// Splits camelCase keys into lower-case words for labels: distanceMm becomes distance mm. The
    /// first character is kept unchanged, so a leading capital stays.
    /// </summary>
    private static string Humanize(string key) => string.Concat(key.Select((c, i) =>
        i > 0 && char.IsUpper(c) ? " " + char.ToLowerInvariant(c) : c.ToString()));

    /// <summary>
    /// Builds the General section. Lengths are stored in millimetres but shown in the chosen unit,
    /// so previousUnit is settled before any length field is created; the unit, length and foul
    /// fields are kept in this class's fields and written by BuildLength rather than by a path
    /// binding.
    /// </summary>
    private void LoadGeneral()
    {
        // Clears a conversion error left over from a previous load.
        lengthConversionError = null;
        var generalDescription = "Physical measurements use the selected unit. Empty fields have no authored value.";
        var section = Section("General", generalDescription + (ends.Note is { } note ? " " + note : string.Empty));
        var stored = BlockPropertiesJson.String(BlockPropertiesJson.Get(original, "lengthUnit"));
        // A present lengthUnit that is not a string is rejected; an unknown string is accepted and
        // falls back to inches below.
        if (BlockPropertiesJson.Get(original, "lengthUnit") is not null && stored is null)
            throw new InvalidOperationException("Length unit has an incompatible stored value.");
        // An absent unit or one Factor does not know displays as Inches; a stored Meters is kept
        // as Meters.
        previousUnit = Factor(stored) is null ? "Inches" : stored;
        unit = new BlockPropertiesField("Length unit",
            "The unit the lengths below are shown and typed in. RenvaTor stores them in millimetres.",
            BlockPropertiesFieldKind.Choice, JsonValue.Create(previousUnit),
            options: Choices("Inches", "Centimeters", "Millimeters", "Feet", "Meters"));
        section.Fields.Add(unit);
        // Each stored length key must be a finite number when present, otherwise the load stops
        // rather than projecting a wrong length.
        foreach (var path in new[] { "lengthMm", "totalLength", "lengthCm" }) ValidStoredLength(path);
        // Numeric storage owns authored precision. The unit received above is a preference, never a truth.
        length = new BlockPropertiesField("Total length",
            "Physical block length, independent of the diagram's grid span. Empty is not measured.",
            BlockPropertiesFieldKind.Number,
            Shown(BlockConfigurationProjection.LengthMmOf(original)), minimum: 0);
        section.Fields.Add(length);
        // foulA belongs to End1 and foulB to End2; BuildLength writes each back to the same end.
        foulA = FoulField(section, BlockEnd.End1, ends.End1.Place);
        foulB = FoulField(section, BlockEnd.End2, ends.End2.Place);
        // A note with no value shows Not recorded until UpdateUsableLength fills it.
        usableLength = Note(section, "Usable length",
            null,
            "Total less both foul lengths, bounded at zero. Missing foul lengths are treated as zero for this preview only.");
        // Shown only when Describe returns text for the stored configuration; it is given the
        // display unit, and the field is read-only.
        if (BlockPropertiesMeasurement.Describe(original, previousUnit) is { } located)
            Note(section, "Measured length", located,
                "Recorded at the layout. RenvaTor uses it instead of the total length above.");
        // These handlers keep the preview current while typing, and the unit handler converts the
        // typed values when the unit changes. They are attached after the fields are filled, so
        // building the fields does not trigger them.
        foreach (var field in new[] { length, foulA, foulB })
            field.PropertyChanged += (_, args) => { if (args.PropertyName == nameof(BlockPropertiesField.Text)) UpdateUsableLength(); };
        unit.PropertyChanged += (_, args) => { if (args.PropertyName == nameof(BlockPropertiesField.SelectedOption)) ConvertUnits(); };
        // Computes the preview once for the loaded values, since no handler has fired yet.
        UpdateUsableLength();
        Add(section, "Direction", "direction", BlockPropertiesFieldKind.Choice,
            "The web editor's authored direction. Empty means no direction was recorded.", [
            new("Bidirectional", "Bidirectional"), new("LeftOnly", "Left only"),
            new("RightOnly", "Right only") ]);
        if (BlockPropertiesJson.Get(original, "bidirectional") is { } bidirectional)
            Note(section, "Imported direction flags", bidirectional.ToJsonString(),
                "Original direction flags are preserved without guessing their orientation.");
        Add(section, "Electrified", "isElectrified", BlockPropertiesFieldKind.Boolean);
        Add(section, "Terminal station", "isTerminalStation", BlockPropertiesFieldKind.Boolean);
        Add(section, "Critical section", "isCriticalSection", BlockPropertiesFieldKind.Boolean);
        Add(section, "Enable train tracking", "enableTrainTracking", BlockPropertiesFieldKind.Boolean);
        // Grade is bounded to 0 through 25 percent.
        Add(section, "Grade (%)", "gradePercent", BlockPropertiesFieldKind.Number,
            "How steep the block is, in percent (rise over run times 100).", null, 0, 25);
        // The stored values always describe the grade from End1 to End2; only the labels use
        // End2's real-world direction.
        Add(section, "Grade direction", "gradeDirection", BlockPropertiesFieldKind.Choice,
            "Which way the grade runs along the block. Empty means no direction was recorded.",
            // The grade runs A to B; the endpoints' real-world names take their place.
            [new BlockPropertiesOption("Level", "Level"),
                new BlockPropertiesOption("AscendingAtoB", $"Rises {ends.End2.Toward}"),
                new BlockPropertiesOption("DescendingAtoB", $"Falls {ends.End2.Toward}")]);
        Add(section, "Elevation " + ends.End1.Place, BlockEndStoredKeys.Elevation(BlockEnd.End1),
            BlockPropertiesFieldKind.Number);
        Add(section, "Elevation " + ends.End2.Place, BlockEndStoredKeys.Elevation(BlockEnd.End2),
            BlockPropertiesFieldKind.Number);
        // The imported critical section and train tracking fields appear only when the imported
        // keys are present, next to the authored overrides above.
        if (BlockPropertiesJson.Get(original, "criticalSection") is not null)
            Add(section, "Imported critical section", "criticalSection", BlockPropertiesFieldKind.Boolean,
                "The imported governed field; separate from the web editor's optional override.");
        if (BlockPropertiesJson.Get(original, "trainTracking") is not null)
            Add(section, "Imported train tracking", "trainTracking", BlockPropertiesFieldKind.Boolean);
    }

    /// <summary>
    /// Throws when key is present with a value that is not a finite number; an absent key passes.
    /// </summary>
    private void ValidStoredLength(string key)
    {
        if (BlockPropertiesJson.Get(original, key) is not { } value) return;
        if (BlockPropertiesJson.Number(value) is not { } number || !double.IsFinite(number))
            throw new InvalidOperationException(key + " has an incompatible stored value.");
    }

    /// <summary>
    /// Checks both stored foul keys for the end, then shows the projected foul length in the
    /// display unit and adds the field to the section; the caller keeps the returned field for the
    /// preview and for BuildLength.
    /// </summary>
    private BlockPropertiesField FoulField(BlockPropertiesSection section, BlockEnd end, string place)
    {
        foreach (var key in new[] { BlockEndStoredKeys.FoulLengthMm(end), BlockEndStoredKeys.FoulLength(end) })
            ValidStoredLength(key);
        var field = new BlockPropertiesField("Foul length " + place,
            "Unavailable track length " + place + ", in the selected length unit.",
            BlockPropertiesFieldKind.Number,
            Shown(BlockConfigurationProjection.FoulLengthMmOf(original, end)), minimum: 0);
        section.Fields.Add(field);
        return field;
    }

    // Millimetres to the selected unit.
    private JsonNode? Shown(double? millimetres)
        => millimetres is { } mm && Factor(previousUnit) is { } factor
            ? JsonValue.Create(Math.Round(mm / 10 / factor, 6)) : null;

    /// <summary>
    /// Centimetres per unit, used both to display and to store lengths; an unsupported or null unit
    /// gives null, which callers treat as not convertible.
    /// </summary>
    private static double? Factor(string? value) => value switch
    {
        "Inches" => 2.54,
        "Centimeters" => 1,
        "Millimeters" => .1,
        "Feet" => 30.48,
        "Meters" => 100,
        _ => null
    };

    /// <summary>
    /// Converts the typed length and foul values from previousUnit into the newly selected unit,
    /// then makes that unit current.
    /// </summary>
    private void ConvertUnits()
    {
        // changingUnit blocks re-entry while the field texts are being rewritten.
        if (changingUnit) return;
        changingUnit = true;
        try
        {
            var target = unit?.SelectedOption?.Value;
            // On an unsupported unit previousUnit stays unchanged and the error is kept;
            // BuildLength then refuses to save until a later conversion or load clears it.
            if (Factor(previousUnit) is not { } oldFactor || Factor(target) is not { } newFactor)
            {
                lengthConversionError = "Choose a supported length unit before changing measurements.";
                return;
            }
            // Every field is checked before any is rewritten, so one bad value leaves all three
            // untouched instead of mixing units. Blank fields are allowed.
            foreach (var field in new[] { length, foulA, foulB })
                if (field is not null && !string.IsNullOrWhiteSpace(field.Text) && (!double.TryParse(
                    field.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var invalid) || !double.IsFinite(invalid)))
                {
                    lengthConversionError = "Correct the measurements before changing their unit.";
                    return;
                }
            // Example: 10 inches to Centimeters is 10 × 2.54 / 1 = 25.4. Blank texts fail to parse
            // and stay blank.
            foreach (var field in new[] { length, foulA, foulB })
                if (field is not null && double.TryParse(field.Text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var value))
                    field.Text = (value * oldFactor / newFactor).ToString("G15", CultureInfo.InvariantCulture);
            // Recording the new unit lets the next change convert from the right base.
            previousUnit = target;
            lengthConversionError = null;
            UpdateUsableLength();
        }
        finally { changingUnit = false; }
    }

    /// <summary>
    /// Shows the total minus both foul lengths in the selected unit, floored at zero, with a blank
    /// foul counted as zero. Example: total 100 and fouls 10 and blank, in inches, shows 90 in.
    /// </summary>
    private void UpdateUsableLength()
    {
        // Does nothing until LoadGeneral has created the note.
        if (usableLength is null) return;
        // Without a total there is nothing to subtract from, so no preview value is shown.
        if (string.IsNullOrWhiteSpace(length?.Text)) { usableLength.Text = "Not recorded"; return; }
        if (!double.TryParse(length.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var total) ||
            !double.IsFinite(total) || total < 0) { usableLength.Text = "Check the measurement values"; return; }
        // Both fouls start at zero; a blank foul skips TryParse and keeps that zero.
        double first = 0, second = 0;
        if ((!string.IsNullOrWhiteSpace(foulA?.Text) && !double.TryParse(foulA.Text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out first)) || (!string.IsNullOrWhiteSpace(foulB?.Text) &&
                !double.TryParse(foulB.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out second)) ||
            !double.IsFinite(first) || !double.IsFinite(second) || first < 0 || second < 0)
        { usableLength.Text = "Check the measurement values"; return; }
        // A unit without a short token shows its raw value as the suffix.
        var token = unit?.SelectedOption?.Value switch
        {
            "Inches" => "in",
            "Feet" => "ft",
            "Centimeters" => "cm",
            "Millimeters" => "mm",
            "Meters" => "m",
            _ => unit?.SelectedOption?.Value
        };
        // Example: total 5 with fouls 3 and 4 gives -2, which is shown as 0.
        usableLength.Text = Math.Max(0, total - first - second).ToString("G15", CultureInfo.InvariantCulture) + " " + token;
    }

    // Millimetres is the only storage unit. Missing foul lengths are allowed.
    private void BuildLength(JsonObject root)
    {
        // Nothing is written if General never finished loading or no length-related field changed;
        // changing only the unit still rewrites every length from its converted value.
        if (length is null || unit is null || foulA is null || foulB is null ||
            !length.Changed && !unit.Changed && !foulA.Changed && !foulB.Changed) return;
        // After a failed conversion the texts may not match the selected unit, so saving is
        // refused.
        if (lengthConversionError is not null) throw new InvalidOperationException(lengthConversionError);
        // The selected unit is used here, not previousUnit; after a successful ConvertUnits both
        // are the same.
        if (Factor(unit.SelectedOption?.Value) is not { } factor)
            throw new InvalidOperationException("Choose a supported length unit.");
        // A field left blank has no authored value.
        double? Millimetres(BlockPropertiesField field)
        {
            // Invalid input is reported with the field's label and its Error message, which aborts
            // the apply.
            if (!field.TryValue(out var node)) throw new InvalidOperationException(field.Label + ": " + field.Error);
            // factor is centimetres per unit, so × factor × 10 gives millimetres: 10 inches is 10
            // × 2.54 × 10 = 254. A field with no number yields null, meaning no authored value.
            return BlockPropertiesJson.Number(node) is { } value ? value * factor * 10 : null;
        }
        // Every stored length key, including totalLength, lengthCm and both foul key forms for
        // each end, must still match the loaded configuration, so a concurrent change to any of
        // them stops the apply instead of being overwritten.
        foreach (var key in new[] { "lengthMm", "totalLength", "lengthCm",
            BlockEndStoredKeys.FoulLengthMm(BlockEnd.End1), BlockEndStoredKeys.FoulLengthMm(BlockEnd.End2),
            BlockEndStoredKeys.FoulLength(BlockEnd.End1), BlockEndStoredKeys.FoulLength(BlockEnd.End2) })
            GuardCurrent(original, root, key, "Block length");
        // Blank fields pass null to the writers.
        NorraTia.Domain.RenvaTor.ConfigJson.BlockEnteredLength.WriteLengthMm(root, Millimetres(length));
        NorraTia.Domain.RenvaTor.ConfigJson.BlockEnteredLength.WriteFoulLengthMm(root, BlockEnd.End1, Millimetres(foulA));
        NorraTia.Domain.RenvaTor.ConfigJson.BlockEnteredLength.WriteFoulLengthMm(root, BlockEnd.End2, Millimetres(foulB));
    }

    /// <summary>
    /// Builds sections for owned detectors and for linked contacts, and uses the sensors list only
    /// when neither has any entry. Owned sensors are edited through their own rows; linked contacts
    /// are edited in their own configuration through linkedId bindings.
    /// </summary>
    private void LoadSensors(IReadOnlyList<EditorCell> cells)
    {
        var owned = Array("ownedSensors");
        var indicators = Array("indicators");
        var section = Section("Sensors", "Block-owned detectors and linked contacts keep their original identities. No address is inferred from another connection.");
        Note(section, "Owned sensors", (owned?.Count ?? 0).ToString(CultureInfo.InvariantCulture));
        Note(section, "Linked contacts", (indicators?.Count ?? 0).ToString(CultureInfo.InvariantCulture));
        if (owned is not null)
            for (var i = 0; i < owned.Count; i++)
            {
                // Row throws when an owned sensor entry is not an object.
                var sensor = Row(owned, i, "Owned sensor");
                var path = $"ownedSensors.{i.ToString(CultureInfo.InvariantCulture)}";
                var kind = BlockPropertiesJson.String(BlockPropertiesJson.Get(sensor, "kind"));
                // "flagman" and "delayedaction" are computed logical states, not wired external devices.
                // Compare with case-insensitive ordinal semantics because the import may preserve source or normalized case.
                var logical = IsComputed(kind);
                // The description depends on the kind: logical, absent, or a stored hardware kind
                // that still needs confirming.
                var sensorSection = Section($"Owned sensor {i + 1}", logical
                    ? "Computed occupancy. An imported kind alone does not supply an executable rule. Use Melraren Rules Authoring to configure railroad logic."
                    : kind is null
                    ? "Detector kind is unconfirmed. Choose the kind that matches the actual hardware."
                    : "The stored kind may be the import's working default. TrainController does not distinguish current from point detectors; confirm the kind against your hardware.");
                Add(sensorSection, "Name", path + ".name", BlockPropertiesFieldKind.Text);
                Add(sensorSection, "Kind", path + ".kind", BlockPropertiesFieldKind.Choice,
                    logical ? "The logical imported kind is preserved." : "An empty kind is unknown; no default will be written.",
                    SensorKinds, readOnly: logical);
                // Only hardware detectors get address fields; logical sensors have no board or
                // input.
                if (!logical)
                {
                    // Absent values read as 0, and only positive ones fill the fields, so 0
                    // displays as blank, meaning not connected.
                    var board = ReadOptionalInteger(sensor, "board") ?? 0;
                    var input = ReadOptionalInteger(sensor, "input") ?? 0;
                    var value = ReadOptionalInteger(sensor, "value") ?? 0;
                    var boardField = new BlockPropertiesField("Board", "Feedback board number. Blank means not connected.",
                        BlockPropertiesFieldKind.Integer,
                        board > 0 ? JsonValue.Create(board) : null, readOnly: logical, minimum: 0);
                    var inputField = new BlockPropertiesField("Input", "Input on the feedback board. Plain number contacts have no input.",
                        BlockPropertiesFieldKind.Integer,
                        input > 0 ? JsonValue.Create(input) : null, readOnly: logical, minimum: 0, maximum: 16);
                    // Join values of 500000 and above select PlainNumber: 500012 shows as a plain
                    // number, 1203 as a general input.
                    var mode = new BlockPropertiesField("Address mode",
                        "The namespace follows the imported join value. General input does not assume a system-specific divisor.",
                        BlockPropertiesFieldKind.Choice,
                        JsonValue.Create(value >= 500000 ? "PlainNumber" : "GeneralInput"),
                        readOnly: logical, options: [new("GeneralInput", "General input"), new("PlainNumber", "Plain number")]);
                    sensorSection.Fields.Add(boardField);
                    sensorSection.Fields.Add(inputField);
                    sensorSection.Fields.Add(mode);
                    // The imported board, input and value are kept so BuildOwnedAddress can hand
                    // them to StoredValue when the address is written.
                    ownedAddresses.Add(new OwnedAddress(path, boardField, inputField, mode,
                        board, input, value, logical));
                    if (!logical)
                    {
                        // Only values from 1 to 499999 are shown as a flat address; larger ones
                        // belong to the plain-number range.
                        Note(sensorSection, "Flat address (imported)",
                            value is > 0 and < 500000
                                ? value.ToString(CultureInfo.InvariantCulture) : "Not recorded",
                            "Shown exactly as imported. Changing board or input discards the old flat join value; it is not recalculated without the digital system.");
                        var currentBoard = board > 0 ? board : (int?)null;
                        var currentInput = input > 0 ? input : (int?)null;
                        // A validation message is only displayed here; it does not stop the load.
                        if (BlockPropertiesFeedbackAddressing.Validate(currentBoard, currentInput,
                            mode.SelectedOption?.Value) is { } addressError)
                            Note(sensorSection, "Address needs review", addressError);
                    }
                }
            }
        if (indicators is not null)
            for (var i = 0; i < indicators.Count; i++)
            {
                // Each linked entry must be a non-empty GUID string; anything else stops the load.
                if (!Guid.TryParse(BlockPropertiesJson.String(indicators[i]), out var id) || id == Guid.Empty)
                    throw new InvalidOperationException("A linked sensor has an invalid identifier. The original value has been preserved.");
                // Exactly one cell must carry the id; none or several shows only an unavailable
                // note, with no editable fields.
                var matches = cells.Where(cell => cell.CellId == id).ToArray();
                if (matches.Length != 1)
                {
                    Note(Section("Linked sensor " + (i + 1), "The referenced contact is unavailable in this document."),
                        "Contact identifier", id.ToString());
                    continue;
                }
                var cell = matches[0];
                // A contact listed twice gets a single section, so its fields are not bound twice.
                if (linked.ContainsKey(id)) continue;
                // The contact's parsed JSON must be in linked before Add is called with its
                // linkedId, because Add reads field values from it.
                linked.Add(id, new LinkedSource(cell, BlockPropertiesJson.Parse(cell.ConfigJson)));
                var source = linked[id].Json;
                // Address details are read from the top level when it has a positive
                // feedbackAddress, otherwise from sensorBehavior, and from the top level again
                // when sensorBehavior is not an object.
                var contactBehavior = BlockPropertiesJson.Int(BlockPropertiesJson.Get(source, "feedbackAddress")) > 0
                    ? source : BlockPropertiesJson.Get(source, "sensorBehavior") as JsonObject ?? source;
                var contactKind = BlockPropertiesJson.String(BlockPropertiesJson.Get(source, "sensorKind"));
                // A contact counts as condition-driven when its kind is logical, or when it has no
                // positive feedbackAddress but has a conditionTree; its kind is then read-only.
                var condition = IsComputed(contactKind) ||
                    BlockPropertiesJson.Int(BlockPropertiesJson.Get(contactBehavior, "feedbackAddress")) is not > 0 &&
                    BlockPropertiesJson.Get(source, "conditionTree") is not null;
                var sensorSection = Section("Linked sensor: " + (cell.Name ?? id.ToString()),
                    "Kind and timing are saved on the existing contact, independently from the block.");
                Add(sensorSection, "Kind", "sensorKind", BlockPropertiesFieldKind.Choice, "An absent kind remains unconfirmed.", SensorKinds, linkedId: id, readOnly: condition);
                Add(sensorSection, "Debounce (ms)", "debounceMs", BlockPropertiesFieldKind.Integer, "", null, 0, linkedId: id);
                Add(sensorSection, "Memory (ms)", "memoryMs", BlockPropertiesFieldKind.Integer, "", null, 0, linkedId: id);
                Note(sensorSection, "Contact identifier", id.ToString());
                // Falls back to the cell's DCC address when no feedbackAddress is stored; all
                // address notes here are read-only.
                Note(sensorSection, "Board", BlockPropertiesJson.Get(contactBehavior, "feedbackAddress")?.ToJsonString() ?? cell.DccAddress?.ToString(CultureInfo.InvariantCulture),
                    "Address changes belong to this contact's connection configuration.");
                Note(sensorSection, "Input", BlockPropertiesJson.Get(contactBehavior, "input")?.ToJsonString());
                Note(sensorSection, "Address mode", BlockPropertiesJson.String(BlockPropertiesJson.Get(contactBehavior, "feedbackMode")));
                // As for owned sensors, only values from 1 to 499999 are shown as a flat address.
                if (BlockPropertiesJson.Int(BlockPropertiesJson.Get(contactBehavior, "rawFeedbackValue")) is < 500000 and > 0 and var flat)
                    Note(sensorSection, "Flat address (imported)", flat.ToString(CultureInfo.InvariantCulture));
                if (condition) Note(sensorSection, "Occupancy source", "Logical conditions",
                    "Its conditions and operations are preserved.");
            }
        // The sensors list is loaded only when both owned sensors and linked contacts are absent
        // or empty.
        if ((owned?.Count ?? 0) + (indicators?.Count ?? 0) == 0) LoadLegacySensors();
    }

    /// <summary>
    /// Binds each entry of sensors; name, position, flagman use and hold delay are editable and the
    /// imported details are read-only.
    /// </summary>
    private void LoadLegacySensors()
    {
        var sensors = Array("sensors");
        if (sensors is null) return;
        for (var i = 0; i < sensors.Count; i++)
        {
            Row(sensors, i, "Authored sensor");
            var path = $"sensors.{i.ToString(CultureInfo.InvariantCulture)}";
            var section = Section("Authored sensor " + (i + 1), "Existing web-authored sensor row. Imported owned detectors are kept separately.");
            Add(section, "Name", path + ".name", BlockPropertiesFieldKind.Text);
            Add(section, "Sensor type", path + ".sensorType", BlockPropertiesFieldKind.Text, "",
                null, null, null, null, true);
            Add(section, "Address", path + ".dccAddress", BlockPropertiesFieldKind.Text, "",
                null, null, null, null, true);
            Add(section, "Feedback bus", path + ".feedbackBus", BlockPropertiesFieldKind.Text, "",
                null, null, null, null, true);
            Add(section, "Role", path + ".role", BlockPropertiesFieldKind.Text, "", null,
                null, null, null, true);
            // Position is a fraction along the block from 0 at End1 to 1 at End2.
            Add(section, "Position along block", path + ".position", BlockPropertiesFieldKind.Number, $"0 is {ends.End1.Place} and 1 is {ends.End2.Place}.", null, 0, 1);
            Add(section, "Uses flagman", path + ".useFlagman", BlockPropertiesFieldKind.Boolean);
            Add(section, "Flagman hold delay (ms)", path + ".flagmanHoldDelayMs", BlockPropertiesFieldKind.Integer, "", null, 0);
        }
    }

    /// <summary>
    /// Case-insensitive, and a null kind is not computed.
    /// </summary>
    private static bool IsComputed(string? kind)
        => string.Equals(kind, "flagman", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(kind, "delayedaction", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Distinguishes an absent key, which gives null, from a present value that is not an integer,
    /// which throws.
    /// </summary>
    private static int? ReadOptionalInteger(JsonObject obj, string key)
    {
        var raw = BlockPropertiesJson.Get(obj, key);
        if (raw is null) return null;
        return BlockPropertiesJson.Int(raw) is { } value ? value :
            throw new InvalidOperationException(key + " has an incompatible stored value.");
    }

    /// <summary>
    /// Writes board, input and value for one owned sensor when any of its address fields changed.
    /// Logical sensors are never written.
    /// </summary>
    private void BuildOwnedAddress(JsonObject root, OwnedAddress address)
    {
        if (address.Logical || !address.Board.Changed && !address.Input.Changed && !address.Mode.Changed) return;
        // A field that does not parse aborts the apply with the field name and its error.
        if (!address.Board.TryValue(out var boardNode))
            throw new InvalidOperationException("Board: " + address.Board.Error);
        if (!address.Input.TryValue(out var inputNode))
            throw new InvalidOperationException("Input: " + address.Input.Error);
        var board = BlockPropertiesJson.Int(boardNode);
        var input = BlockPropertiesJson.Int(inputNode);
        var mode = address.Mode.SelectedOption?.Value;
        // The validation message is also set as the board field's Error before the apply is
        // aborted.
        if (BlockPropertiesFeedbackAddressing.Validate(board, input, mode) is { } error)
        {
            address.Board.Error = error;
            throw new InvalidOperationException(error);
        }
        // All three keys of the row must still match the loaded configuration.
        foreach (var key in new[] { "board", "input", "value" })
            GuardCurrent(original, root, address.Path + "." + key, "Sensor address");
        // A blank board or input is written as 0, which loads back as not connected.
        BlockPropertiesJson.Put(root, address.Path + ".board", JsonValue.Create(board.GetValueOrDefault()));
        BlockPropertiesJson.Put(root, address.Path + ".input", JsonValue.Create(input.GetValueOrDefault()));
        // StoredValue receives the new address together with the imported board, input and value
        // and returns the value that is written.
        var value = BlockPropertiesFeedbackAddressing.StoredValue(mode, board.GetValueOrDefault(), input.GetValueOrDefault(),
            address.OriginalBoard, address.OriginalInput, address.OriginalValue);
        BlockPropertiesJson.Put(root, address.Path + ".value", JsonValue.Create(value));
    }

    /// <summary>
    /// Set only while ConvertUnits rewrites field texts.
    /// </summary>
    private bool changingUnit;
    /// <summary>
    /// The unit the length texts are currently written in; it changes only after a successful
    /// conversion or a load.
    /// </summary>
    private string? previousUnit;
    /// <summary>
    /// Null until LoadGeneral creates it; Load resets all four fields.
    /// </summary>
    private BlockPropertiesField? length;
    private BlockPropertiesField? unit;
    private BlockPropertiesField? foulA;
    private BlockPropertiesField? foulB;

    /// <summary>
    /// One owned sensor's address fields with the values imported for them, kept from load until
    /// apply.
    /// </summary>
    private sealed record OwnedAddress(string Path, BlockPropertiesField Board, BlockPropertiesField Input,
        BlockPropertiesField Mode, int OriginalBoard, int OriginalInput, int OriginalValue, bool Logical);
}
