using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.TrackEditor.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorraTia.App.ViewModels;

/// <summary>One value in a choice control.</summary>
public sealed record BlockPropertiesOption(string Value, string Label);

/// <summary>The object currently linked to a block and its complete runtime configuration.</summary>
public sealed record BlockLinkedSensorEdit(EditorCell Cell, string ConfigJson);

/// <summary>A labelled group of one item's properties.</summary>
public sealed class BlockPropertiesSection
{
    /// <summary>The group heading.</summary>
    public string Title { get; }
    /// <summary>Plain explanation of the group.</summary>
    public string Description { get; }
    /// <summary>True when the group can be removed.</summary>
    public bool CanRemove { get; }

    /// <summary>Removing a condition.</summary>
    public IRelayCommand RemoveConditionCommand { get; }

    /// <summary>Fields, in order.</summary>
    public ObservableCollection<BlockPropertiesField> Fields { get; } = new();

    public BlockPropertiesSection(string title, string description, Action? remove = null)
    {
        Title = title;
        Description = description;
        // A section with no remove action reports CanRemove false, and its command can never
        // execute, so a fixed group offers no way to remove it.
        CanRemove = remove is not null;
        RemoveConditionCommand = new RelayCommand(() => remove?.Invoke(), () => CanRemove);
    }
}

/// <summary>One editable property. Text, choice, or true-false.</summary>
public sealed partial class BlockPropertiesField : ObservableObject
{
    /// <summary>How a number is displayed and read back into the configuration.</summary>
    internal const string DisplayFormat = "0.###";

    internal BlockPropertiesFieldKind Kind { get; }
    internal double? Minimum { get; }
    internal double? Maximum { get; }
    /// <summary>The label shown beside the control.</summary>
    public string Label { get; }
    /// <summary>Plain explanation of the property.</summary>
    public string Help { get; }
    /// <summary>Read-only fields explain a stored nested shape that must not be flattened.</summary>
    public bool IsReadOnly { get; }
    /// <summary>
    /// Every kind other than Choice and Boolean is edited as text, including numbers and
    /// identifiers.
    /// </summary>
    public bool IsText => Kind is not (BlockPropertiesFieldKind.Choice or BlockPropertiesFieldKind.Boolean);
    /// <summary>Combo box.</summary>
    public bool IsChoice => Kind == BlockPropertiesFieldKind.Choice;
    /// <summary>Yes, no or not specified control.</summary>
    public bool IsBoolean => Kind == BlockPropertiesFieldKind.Boolean;
    /// <summary>Choice values.</summary>
    public IReadOnlyList<BlockPropertiesOption> Options { get; }

    [ObservableProperty]
    private string? text;

    /// <summary>The selected choice.</summary>
    [ObservableProperty]
    private BlockPropertiesOption? selectedOption;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FlagText))]
    private bool? flag;

    /// <summary>Yes/No/Not specified text for the persisted boolean property.</summary>
    public string FlagText => Flag == true ? "Yes" : Flag == false ? "No" : "Not specified";

    private string? error;

    /// <summary>Why the entered text was not accepted.</summary>
    public string? Error
    {
        get => error;
        internal set
        {
            // HasError is derived from Error, so it is announced only when Error actually changes.
            if (SetProperty(ref error, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }
    /// <summary>Whether there is an error.</summary>
    public bool HasError => !string.IsNullOrEmpty(Error);
    private string? initialText;
    /// <summary>The accepted choice.</summary>
    private string? initialChoice;
    private bool? initialFlag;

    /// <summary>True when the control holds a different value than the one last accepted.</summary>
    internal bool Changed => !IsReadOnly && (IsChoice
        ? SelectedOption?.Value != initialChoice
        : IsBoolean ? Flag != initialFlag : Text != initialText);

    internal BlockPropertiesField(
        string label,
        string help,
        BlockPropertiesFieldKind kind,
        JsonNode? value,
        bool readOnly = false,
        IEnumerable<BlockPropertiesOption>? options = null,
        double? minimum = null,
        double? maximum = null)
    {
        Label = label;
        Help = help;
        Kind = kind;
        IsReadOnly = readOnly;
        Minimum = minimum;
        Maximum = maximum;
        // The options are copied into a new list, so adding a stored value below never alters the
        // caller's collection.
        var choices = (options ?? Array.Empty<BlockPropertiesOption>()).ToList();
        if (kind == BlockPropertiesFieldKind.Choice)
        {
            var stored = BlockPropertiesJson.String(value);
            // A stored value the list does not offer is still shown, so it is not lost silently.
            if (stored is not null && choices.All(option => option.Value != stored))
            {
                choices.Add(new BlockPropertiesOption(stored, stored + " (stored value)"));
            }
            // With nothing stored, no option is selected and the field reads back as null.
            selectedOption = choices.FirstOrDefault(option => option.Value == stored);
        }
        else if (kind == BlockPropertiesFieldKind.Boolean)
        {
            // Only a JSON true or false sets the flag. Any other stored value, such as the string
            // "true", shows as not specified.
            flag = value is JsonValue flagValue && flagValue.TryGetValue(out bool on) ? on : null;
        }
        else
        {
            // A stored JSON string is shown as it is, even for a number field. A stored number is
            // shown with at most three decimals, so 2.54321 reads 2.543. Objects, arrays and other
            // values show as raw JSON.
            text = value is JsonValue textValue && textValue.TryGetValue(out string? raw)
                ? raw
                : kind == BlockPropertiesFieldKind.Number && BlockPropertiesJson.Number(value) is { } number && double.IsFinite(number)
                    ? number.ToString(DisplayFormat, CultureInfo.InvariantCulture)
                    : value?.ToJsonString();
        }
        Options = choices;
        // The shown value becomes the accepted one, so a rounded number is not reported as changed
        // until the user edits it.
        AcceptInitial();
    }

    /// <summary>Copies the current answers into initialText, initialChoice and initialFlag.</summary>
    internal void AcceptInitial()
    {
        initialText = Text;
        initialChoice = SelectedOption?.Value;
        initialFlag = Flag;
    }

    /// <summary>Reads the current value without reporting why it could not be accepted.</summary>
    internal bool TryPeek(out JsonNode? value)
    {
        value = null;
        if (IsBoolean)
        {
            value = Flag is { } on ? JsonValue.Create(on) : null;
            return true;
        }
        if (IsChoice)
        {
            value = SelectedOption is { } option ? JsonValue.Create(option.Value) : null;
            return true;
        }
        // Blank or whitespace text means no value and skips the range checks.
        if (string.IsNullOrWhiteSpace(Text))
        {
            return true;
        }

        switch (Kind)
        {
            case BlockPropertiesFieldKind.Number or BlockPropertiesFieldKind.Integer:
                // An integer field is parsed as a double and only checked for a fraction and the int
                // range, so "3.0" or "1e2" passes here and is stored as 3 or 100.
                if (!double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                    || !double.IsFinite(number)
                    || Minimum is { } low && number < low
                    || Maximum is { } high && number > high
                    || Kind == BlockPropertiesFieldKind.Integer && number != Math.Floor(number)
                    || Kind == BlockPropertiesFieldKind.Integer && (number < int.MinValue || number > int.MaxValue))
                {
                    return false;
                }
                value = Kind == BlockPropertiesFieldKind.Integer
                    ? JsonValue.Create((int)number)
                    : JsonValue.Create(number);
                return true;
            case BlockPropertiesFieldKind.Guid:
                if (!Guid.TryParse(Text, out _))
                {
                    return false;
                }
                // The identifier is stored as typed, not normalised.
                value = JsonValue.Create(Text);
                return true;
            default:
                value = JsonValue.Create(Text);
                return true;
        }
    }

    /// <summary>Reads the keyboard, naming every field it could not accept rather than
    /// throwing, so all of them can be shown at once.</summary>
    internal bool TryValue(out JsonNode? value)
    {
        // Clearing the error first is required, because InRange reports success only while Error
        // is still null.
        Error = null;
        value = null;
        if (IsBoolean)
        {
            value = Flag is { } on ? JsonValue.Create(on) : null;
            return true;
        }
        if (IsChoice)
        {
            value = SelectedOption is { } option ? JsonValue.Create(option.Value) : null;
            return true;
        }
        // Blank text clears the value without any error, whatever the minimum.
        if (string.IsNullOrWhiteSpace(Text))
        {
            return true;
        }

        switch (Kind)
        {
            case BlockPropertiesFieldKind.Integer:
                // Only an optional sign and digits are accepted, with surrounding white space, so
                // "3.0" or a value beyond the int range is refused.
                if (!int.TryParse(Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole))
                {
                    Error = "Enter a whole number.";
                    return false;
                }
                if (!InRange(whole))
                {
                    return false;
                }
                value = JsonValue.Create(whole);
                return true;

            case BlockPropertiesFieldKind.Number:
                if (!double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                    || !double.IsFinite(number))
                {
                    Error = "Enter a finite number.";
                    return false;
                }
                if (!InRange(number))
                {
                    return false;
                }
                value = JsonValue.Create(number);
                return true;

            // A valid identifier falls through to the default case and is likewise stored as
            // typed.
            case BlockPropertiesFieldKind.Guid when !Guid.TryParse(Text, out _):
                Error = "Choose an existing object or enter its valid identifier.";
                return false;

            default:
                value = JsonValue.Create(Text);
                return true;
        }
    }

    /// <summary>
    /// Sets Error for the first bound broken, minimum before maximum, and succeeds only while no
    /// earlier error is set.
    /// </summary>
    private bool InRange(double value)
    {
        if (Minimum is { } minimum && value < minimum)
        {
            Error = $"Enter a value of at least {minimum.ToString(CultureInfo.InvariantCulture)}.";
        }
        else if (Maximum is { } maximum && value > maximum)
        {
            Error = $"Enter a value no greater than {maximum.ToString(CultureInfo.InvariantCulture)}.";
        }
        return Error is null;
    }
}

/// <summary>Preserving JSON objects.</summary>
internal static class BlockPropertiesJson
{
    /// <summary>Reads configuration JSON as a JSON object.</summary>
    internal static JsonObject Parse(string json)
    {
        // A blank configuration is an empty object rather than a parse failure.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new JsonObject();
        }

        // "C" and "c" would name two fields, so silently keeping the first hides an
        // ambiguity rather than resolving it.
        using var document = JsonDocument.Parse(json);
        // The check runs on the whole document before the node tree is built, so a rejected
        // configuration never yields a partial tree.
        ValidateUnique(document.RootElement);
        // A valid JSON array or plain value at the root is refused rather than replaced.
        return JsonNode.Parse(json) as JsonObject
            ?? throw new InvalidOperationException("The block configuration must be a JSON object.");
    }

    /// <summary>Rejects objects, at any depth, whose field names differ only in case.</summary>
    private static void ValidateUnique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            // Names are compared per object, so the same name in two sibling objects is allowed.
            // An exact repeat is refused as well as a case variant.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new InvalidOperationException(
                        "The configuration contains ambiguous duplicate field names.");
                }
                ValidateUnique(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                ValidateUnique(item);
            }
        }
    }

    /// <summary>Finds the existing property key matching the name regardless of case, or the name itself.</summary>
    internal static string Key(JsonObject obj, string name)
        => obj.Select(pair => pair.Key).FirstOrDefault(key =>
            string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) ?? name;

    /// <summary>Finds a value by name, ignoring case.</summary>
    internal static JsonNode? Get(JsonObject obj, string name) => obj[Key(obj, name)];

    /// <summary>Stores a copy of a value, under the existing key when one matches regardless of case.</summary>
    internal static void Set(JsonObject obj, string name, JsonNode? value) => obj[Key(obj, name)] = value?.DeepClone();

    /// <summary>Reads a string when one is present.</summary>
    internal static string? String(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) ? text : null;
    /// <summary>Reads a whole number when one is present.</summary>
    internal static int? Int(JsonNode? node) => node is JsonValue value && value.TryGetValue(out int number) ? number : null;
    /// <summary>Reads a number when one is present.</summary>
    internal static double? Number(JsonNode? node) => node is JsonValue value && value.TryGetValue(out double number) ? number : null;

    /// <summary>Navigates a dotted path, allowing numeric array indices.</summary>
    internal static JsonNode? At(JsonObject root, string path)
    {
        JsonNode? node = root;
        // Segments split on every dot, so a field whose name contains a dot cannot be reached. A
        // missing field or a JSON null ends the walk with null. An index out of range, a
        // non-numeric index or a step into a plain value throws.
        foreach (var part in path.Split('.'))
        {
            node = node switch
            {
                null => null,
                JsonObject obj => Get(obj, part),
                JsonArray array when int.TryParse(part, out var index) && index >= 0 && index < array.Count => array[index],
                _ => throw new InvalidOperationException(
                    $"The stored shape of {path} cannot be edited safely."),
            };
        }
        return node;
    }

    /// <summary>Writes a value at a dotted path, creating missing intermediate objects.</summary>
    internal static void Put(JsonObject root, string path, JsonNode? value)
    {
        var parts = path.Split('.');
        JsonNode? node = root;
        for (var i = 0; i < parts.Length - 1; i++)
        {
            switch (node)
            {
                case JsonObject obj:
                    var key = Key(obj, parts[i]);
                    // A missing key or a JSON null is replaced by a new object. An existing plain
                    // value is kept and makes the next step throw.
                    obj[key] ??= new JsonObject();
                    node = obj[key];
                    continue;
                // Array elements are only followed, never created, and a null element stops the
                // write.
                case JsonArray array when int.TryParse(parts[i], out var index) && index >= 0 && index < array.Count
                    && array[index] is { } element:
                    node = element;
                    continue;
                default:
                    throw new InvalidOperationException(
                        $"The stored shape of {path} changed. Reload the block.");
            }
        }
        // A path whose last container is an array, such as "a.0", is refused rather than written
        // into the array.
        if (node is not JsonObject owner)
        {
            throw new InvalidOperationException($"The stored shape of {path} cannot be edited safely.");
        }
        // Set stores a deep copy under the existing key's casing, so a stored "Speed" is updated
        // by "speed". The copy is needed because a node can belong to only one parent.
        Set(owner, parts[^1], value);
    }
}
