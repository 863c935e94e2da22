/*
 * Turns a block cell's JSON configuration into editable sections and writes the edits back. Load
 * parses the cell's ConfigJson into original and runs the section loaders in a fixed order;
 * editable fields are bound to dotted paths through Add, either in the block's own JSON or, with a
 * linked id, in a linked contact's JSON. TryBuild later applies only the changed fields to the
 * caller's current JSON, using GuardCurrent to check that each touched value still equals what was
 * loaded, and returns the updated block JSON plus edits for linked contacts. A load failure is
 * kept in loadError, which disables adding conditions and makes every TryBuild fail. Condition
 * rows can be added and removed; the rows themselves are appended and deleted only when TryBuild
 * runs.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.RenvaTor.ConfigJson;

namespace NorraTia.App.ViewModels;

/// <summary>Schema-backed form plus schema-free editors for unsupported authored sections.</summary>
public sealed partial class BlockPropertiesViewModel : ObservableObject
{
    public ObservableCollection<BlockPropertiesSection> Sections { get; } = [];
    /// <summary>
    /// Block drawing facts for the preview, recomputed from the edited values by RefreshGlyph.
    /// </summary>
    public NorraTia.RenvaTor.Rendering.BlockGlyphConfig.Facts Glyph { get; private set; }
        = NorraTia.RenvaTor.Rendering.BlockGlyphConfig.Facts.None;

    private string? error;
    public string? Error
    {
        get => error;
        private set
        {
            // HasError derives from Error, so its change is raised along with it.
            if (SetProperty(ref error, value))
                OnPropertyChanged(nameof(HasError));
        }
    }
    public bool HasError => !string.IsNullOrWhiteSpace(Error);
    /// <summary>
    /// Indexes of rows added in this session, each one past the original rows and the earlier
    /// additions.
    /// </summary>
    private readonly List<int> addedConditions = [];
    /// <summary>
    /// Indexes whose sections were removed; FinishConditions deletes those rows.
    /// </summary>
    private readonly HashSet<int> removedConditions = [];
    private int originalConditionCount;
    private IRelayCommand? addConditionCommand;
    /// <summary>
    /// Enabled only when the block loaded without error; Load re-queries it after each load.
    /// </summary>
    public IRelayCommand AddConditionCommand => addConditionCommand
        ??= new RelayCommand(AddCondition, () => loadError is null);
    /// <summary>
    /// Cells offered as condition elements, kept so conditions added later use the same list.
    /// </summary>
    private IReadOnlyList<EditorCell> conditionCells = [];
    /// <summary>
    /// Every editable path binding; TryBuild writes the changed ones back in this order.
    /// </summary>
    private readonly List<Binding> bindings = [];
    /// <summary>
    /// Linked contacts by id, with the JSON parsed at load, used both as the field source and as
    /// the guard baseline.
    /// </summary>
    private readonly Dictionary<Guid, LinkedSource> linked = [];
    private readonly List<OwnedAddress> ownedAddresses = [];
    private string? lengthConversionError;
    private BlockPropertiesField? usableLength;
    /// <summary>
    /// The configuration as loaded; guards compare the current JSON against it.
    /// </summary>
    private JsonObject original = [];
    /// <summary>
    /// Set when loading failed; it blocks adding conditions and applying.
    /// </summary>
    private string? loadError;
    private BlockPropertiesEndNames ends = BlockPropertiesEndNames.Unordered;

    /// <summary>
    /// Binds the existing condition rows and resets the rows added and removed in this session. The
    /// Conditions section carries only the description; each row gets its own section.
    /// </summary>
    private void LoadConditions(IReadOnlyList<EditorCell> cells)
    {
        conditionCells = cells;
        addedConditions.Clear();
        removedConditions.Clear();
        var conditions = Array("conditions");
        originalConditionCount = conditions?.Count ?? 0;
        Section("Conditions", "Existing conditions use the web editor's condition schema. Add a condition " +
            "to author a new row; changes take effect only after Apply.");
        if (conditions is not null)
            for (var i = 0; i < conditions.Count; i++)
            {
                Row(conditions, i, "Condition");
                CreateConditionSection(i, false);
            }
        AddConditionCommand.NotifyCanExecuteChanged();
    }

    private void AddCondition()
    {
        if (loadError is not null) return;
        // Example: with 3 stored rows the first added row gets index 3 and the next 4; removing a
        // row never frees its index.
        var index = originalConditionCount + addedConditions.Count;
        addedConditions.Add(index);
        CreateConditionSection(index, true);
    }

    /// <summary>
    /// True for a path inside a row added this session, such as conditions.3.type when 3 was added;
    /// such rows have no loaded value to guard.
    /// </summary>
    private bool IsNewConditionPath(string path)
    {
        var parts = path.Split('.');
        return parts.Length >= 3 && parts[0] == "conditions" &&
            int.TryParse(parts[1], out var index) && addedConditions.Contains(index);
    }

    private void CreateConditionSection(int index, bool added)
    {
        var path = $"conditions.{index.ToString(CultureInfo.InvariantCulture)}";
        // Declared first so the remove callback can refer to the section it belongs to.
        BlockPropertiesSection? section = null;
        section = new BlockPropertiesSection(
            $"Condition {index + 1}",
            "Authored condition data. The existing rules engine decides its meaning during operation.",
            () =>
            {
                // Dropping the row's bindings keeps its edits from being written; the row itself
                // is deleted at apply. The trailing dot keeps conditions.1 from matching
                // conditions.10.
                removedConditions.Add(index);
                bindings.RemoveAll(binding => binding.Path.StartsWith(path + ".", StringComparison.Ordinal));
                Sections.Remove(section!);
            });
        Sections.Add(section);
        var type = Add(section, "Condition type", path + ".type", BlockPropertiesFieldKind.Choice, "",
            [new("BlockOccupied", "Block occupied"), new("BlockEmpty", "Block empty"),
            new("BlockReserved", "Block reserved"), new("TurnoutNormal", "Turnout normal"),
            new("TurnoutDiverging", "Turnout diverging"), new("SignalAspect", "Signal aspect"),
            new("TrainInBlock", "Train in block"), new("VariableEquals", "Variable equals"),
            new("VariableGreaterThan", "Variable greater than"), new("VariableLessThan", "Variable less than"),
            new("TimeAfter", "Time after"), new("TimeBefore", "Time before"),
            new("True", "Always true"), new("False", "Always false")]);
        Add(section, "Element", path + ".elementCellId", BlockPropertiesFieldKind.Choice,
            "Select the existing element the condition refers to.", CellChoices(conditionCells));
        Add(section, "Comparison", path + ".operator", BlockPropertiesFieldKind.Choice, "",
            [new("Equal", "Equal"), new("NotEqual", "Not equal"), new("GreaterThan", "Greater than"),
            new("LessThan", "Less than")]);
        Add(section, "Value", path + ".value", BlockPropertiesFieldKind.Text);
        Add(section, "Variable name", path + ".variableName", BlockPropertiesFieldKind.Text);
        Add(section, "Time", path + ".timeValue", BlockPropertiesFieldKind.Text,
            "Stored time expression, such as 14:30:00.");
        Add(section, "Join with other conditions", path + ".logic", BlockPropertiesFieldKind.Choice, "",
            [new("And", "AND"), new("Or", "OR")]);
        // New rows start as Block occupied.
        if (added)
            type.SelectedOption = type.Options!.First(option => option.Value == "BlockOccupied");
    }

    /// <summary>
    /// Makes room for added rows before the bindings are written, so their paths resolve to real
    /// objects. It returns early when no condition was added, removed or edited.
    /// </summary>
    private void PrepareConditions(JsonObject root)
    {
        if (addedConditions.Count == 0 && removedConditions.Count == 0 &&
            !bindings.Any(binding => binding.Path.StartsWith("conditions.", StringComparison.Ordinal) &&
                binding.Field.Changed)) return;
        // The whole array must match the loaded one, which also makes its length equal to the
        // original count for the appends below.
        GuardCurrent(original, root, "conditions", "Conditions");
        if (BlockPropertiesJson.Get(root, "conditions") is not JsonArray conditions)
        {
            conditions = [];
            root[BlockPropertiesJson.Key(root, "conditions")] = conditions;
        }
        foreach (var index in addedConditions)
        {
            // Each added index must be the next free slot; an added row that was later removed is
            // still appended here and then deleted in FinishConditions.
            if (conditions.Count != index)
                throw new InvalidOperationException("The condition rows changed. Reload the block before applying.");
            conditions.Add(new JsonObject());
        }
    }

    /// <summary>
    /// Runs after the bindings are written: stores the chosen element's label as elementName beside
    /// each changed elementCellId, then deletes removed rows.
    /// </summary>
    private void FinishConditions(JsonObject root)
    {
        foreach (var binding in bindings.Where(binding =>
            binding.Path.StartsWith("conditions.", StringComparison.Ordinal) &&
            binding.Path.EndsWith(".elementCellId", StringComparison.Ordinal) && binding.Field.Changed))
        {
            // conditions.2.elementCellId becomes conditions.2.elementName.
            var path = binding.Path[..^"elementCellId".Length] + "elementName";
            if (!IsNewConditionPath(path))
                GuardCurrent(original, root, path, "Condition element name");
            var label = binding.Field.SelectedOption?.Label;
            BlockPropertiesJson.Put(root, path, label is null ? null : JsonValue.Create(label));
        }
        if (removedConditions.Count == 0) return;
        if (BlockPropertiesJson.Get(root, "conditions") is not JsonArray conditions)
            throw new InvalidOperationException("The condition rows changed. Reload the block before applying.");
        // Highest index first, so earlier deletions do not shift rows still to be deleted:
        // removing 1 and 3 from 5 rows deletes 3, then 1.
        foreach (var index in removedConditions.OrderByDescending(index => index))
        {
            if (index < 0 || index >= conditions.Count)
                throw new InvalidOperationException("The condition row is no longer available.");
            conditions.RemoveAt(index);
        }
    }

    /// <summary>
    /// Resets all state and rebuilds the sections for cell. A JSON or validation error stops the
    /// remaining loaders, keeps the sections already built and stores the message as loadError.
    /// </summary>
    public void Load(EditorCell cell, IReadOnlyList<EditorCell> cells,
        BlockPropertiesEndNames? endNames = null)
    {
        Sections.Clear();
        bindings.Clear();
        linked.Clear();
        ownedAddresses.Clear();
        ends = endNames ?? BlockPropertiesEndNames.Unordered;
        Error = null;
        loadError = null;
        // Cleared so BuildLength does nothing when General did not load.
        length = unit = foulA = foulB = null;
        original = [];
        try
        {
            original = BlockPropertiesJson.Parse(cell.ConfigJson);
            LoadGeneral();
            LoadSensors(cells);
            LoadMarkers(cells);
            LoadSignals(cells);
            LoadRules();
            LoadConditions(cells);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            loadError = "This block needs a configuration review before editing: " + exception.Message;
            Error = loadError;
        }
        AddConditionCommand.NotifyCanExecuteChanged();
        // Only the block's own fields affect the glyph; linked contact fields are left out.
        foreach (var binding in bindings.Where(binding => binding.LinkedId is null))
            binding.Field.PropertyChanged += (_, _) => RefreshGlyph();
        RefreshGlyph();
    }

    private void RefreshGlyph()
    {
        try
        {
            // Previews on a copy so original stays the guard baseline; values that fail TryPeek
            // keep their loaded value.
            var preview = (JsonObject)original.DeepClone();
            foreach (var binding in bindings.Where(binding => binding.LinkedId is null && binding.Field.Changed))
                if (binding.Field.TryPeek(out var value)) BlockPropertiesJson.Put(preview, binding.Path, value);
            Glyph = NorraTia.RenvaTor.Rendering.BlockGlyphConfig.Read(
                preview.ToJsonString());
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            // If the edited copy cannot be read, the glyph falls back to the loaded configuration.
            Glyph = NorraTia.RenvaTor.Rendering.BlockGlyphConfig.Read(original.ToJsonString());
        }
        OnPropertyChanged(nameof(Glyph));
    }

    /// <summary>
    /// On success updatedJson is the new JSON, or currentJson itself when nothing differs, and
    /// linkedEdits holds each linked contact whose JSON changed. On failure the outputs stay
    /// unchanged and the message goes to both error and Error.
    /// </summary>
    public bool TryBuild(string currentJson, out string updatedJson, out IReadOnlyList<BlockLinkedSensorEdit> linkedEdits, out string? error)
    {
        updatedJson = currentJson;
        linkedEdits = [];
        error = Error = loadError;
        if (error is not null) return false;
        try
        {
            var root = BlockPropertiesJson.Parse(currentJson);
            // For indexed paths the whole array is guarded: editing markers.2.rampMm requires all
            // of markers to equal the loaded array, since rows could have moved. This runs before
            // PrepareConditions changes root.
            foreach (var edited in bindings
                .Where(binding => binding.LinkedId is null && binding.Field.Changed)
                .Select(binding => binding.Path.Split('.'))
                .Where(parts => parts.Length > 1 && int.TryParse(parts[1], out _))
                .Select(parts => parts[0])
                .Distinct())
                GuardCurrent(original, root, edited, edited);
            if (ownedAddresses.Any(address => address.Board.Changed || address.Input.Changed ||
                    address.Mode.Changed))
                GuardCurrent(original, root, "ownedSensors", "Owned sensors");
            // Edits go to copies so the loaded contact JSON stays the baseline for the guards and
            // the final comparison.
            var editedLinked = linked.ToDictionary(
                pair => pair.Key, pair => (JsonObject)pair.Value.Json.DeepClone());
            PrepareConditions(root);
            foreach (var binding in bindings)
            {
                // Clears errors left from an earlier attempt.
                binding.Field.Error = null;
                if (!binding.Field.Changed) continue;
                if (!binding.Field.TryValue(out var value))
                    throw new InvalidOperationException(binding.Field.Label + ": " + binding.Field.Error);
                var source = binding.LinkedId is { } id ? linked[id].Json : original;
                var destination = binding.LinkedId is { } id2 ? editedLinked[id2] : root;
                // Paths in new condition rows are not guarded because they did not exist in
                // original.
                if (binding.LinkedId is not null || !IsNewConditionPath(binding.Path))
                    GuardCurrent(source, destination, binding.Path, binding.Field.Label);
                BlockPropertiesJson.Put(destination, binding.Path, value);
            }
            // Lengths and owned addresses have no bindings and are written after them.
            BuildLength(root);
            foreach (var address in ownedAddresses)
                BuildOwnedAddress(root, address);
            FinishConditions(root);
            // Comparing with a fresh parse returns the caller's exact text when the edits change
            // nothing, avoiding a reformatted rewrite.
            updatedJson = JsonNode.DeepEquals(root, BlockPropertiesJson.Parse(currentJson)) ? currentJson :
                root.ToJsonString();
            linkedEdits = editedLinked
                .Where(pair => !JsonNode.DeepEquals(pair.Value, linked[pair.Key].Json))
                .Select(pair => new BlockLinkedSensorEdit(linked[pair.Key].Cell, pair.Value.ToJsonString()))
                .ToArray();
            return true;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException or OverflowException)
        {
            error = Error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Sections appear in the order they are created.
    /// </summary>
    private BlockPropertiesSection Section(string title, string description)
    {
        var section = new BlockPropertiesSection(title, description);
        Sections.Add(section);
        return section;
    }

    /// <summary>
    /// Read-only and unbound, so it is never written back; a null value shows Not recorded.
    /// </summary>
    private static BlockPropertiesField Note(BlockPropertiesSection section, string label, string? value,
        string help = "")
    {
        var field = new BlockPropertiesField(label, help, BlockPropertiesFieldKind.Text,
            JsonValue.Create(value ?? "Not recorded"), readOnly: true);
        section.Fields.Add(field);
        return field;
    }

    /// <summary>
    /// Adds one editable field showing the value stored at <paramref name="path"/> and binds it
    /// to that path, in the block's configuration or, with <paramref name="linkedId"/>, in that
    /// linked contact's.
    /// </summary>
    private BlockPropertiesField Add(BlockPropertiesSection section, string label, string path,
        BlockPropertiesFieldKind kind, string help = "", IEnumerable<BlockPropertiesOption>? options = null,
        double? minimum = null, double? maximum = null, Guid? linkedId = null, bool readOnly = false)
    {
        // linked must already hold the id; LoadSensors adds each contact before binding its
        // fields.
        var source = linkedId is { } id ? linked[id].Json : original;
        var field = new BlockPropertiesField(label, help, kind, BlockPropertiesJson.At(source, path),
            readOnly, options, minimum, maximum);
        section.Fields.Add(field);
        bindings.Add(new Binding(field, path, linkedId));
        return field;
    }

    /// <summary>
    /// Options whose stored value and label are the same text.
    /// </summary>
    private static BlockPropertiesOption[] Choices(params string[] values)
        => values.Select(value => new BlockPropertiesOption(value, value)).ToArray();

    /// <summary>
    /// Absent gives null; a present value that is not an array stops the load.
    /// </summary>
    private JsonArray? Array(string path)
        => BlockPropertiesJson.At(original, path) is JsonArray array ? array
        : BlockPropertiesJson.At(original, path) is null ? null
        : throw new InvalidOperationException(path + " must be an array; the stored value has been preserved.");

    private static JsonObject Row(JsonArray array, int index, string name)
        => array[index] as JsonObject ??
            throw new InvalidOperationException($"{name} {(index + 1).ToString(CultureInfo.InvariantCulture)} is not an object.");

    /// <summary>
    /// Throws when the value at path differs between the loaded and current JSON; absent in both
    /// counts as equal.
    /// </summary>
    private static void GuardCurrent(JsonObject source, JsonObject current, string path, string label)
    {
        if (!JsonNode.DeepEquals(BlockPropertiesJson.At(source, path), BlockPropertiesJson.At(current, path)))
            throw new InvalidOperationException(label + " changed in the configuration while this form was open. Reload before applying.");
    }

    /// <summary>
    /// A null LinkedId means the path is in the block's own configuration.
    /// </summary>
    private sealed record Binding(BlockPropertiesField Field, string Path, Guid? LinkedId);

    /// <summary>
    /// The contact cell and its configuration as parsed at load.
    /// </summary>
    private sealed record LinkedSource(EditorCell Cell, JsonObject Json);
}
