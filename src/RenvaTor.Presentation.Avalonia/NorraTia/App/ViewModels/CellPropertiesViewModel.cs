/*
 * Loads one editor cell into editable text and per-setting fields. On apply, it checks the address
 * and settings, rebuilds the config JSON, and raises an event with the prior cell, the updated
 * cell and an update request. The held cell is the state both commands check. Load or Clear sets
 * it, and Apply replaces it with the updated copy, so repeated applies start from the last commit.
 * When the schema resolver returns a form, the config is edited as typed fields; otherwise the raw
 * JSON text is edited directly.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The layout editor's properties form for one cell: its name, DCC address and config settings.
/// Apply raises <see cref="Committed"/> with the cell before and after and the update that writes
/// it; the editor applies, persists and records it.
/// </summary>
public sealed partial class CellPropertiesViewModel : ViewModelBase
{
    /// <summary>
    /// Null while the form is empty. Both commands' can-execute checks read it, so it must be set
    /// before they are notified.
    /// </summary>
    private EditorCell? _cell;

    /// <summary>Raised when the operator applies the form.</summary>
    public event EventHandler<CellPropertyCommit>? Committed;

    /// <summary>Raised when the operator asks a signal for another aspect family.</summary>
    public event EventHandler<SignalAspectFamilyRequest>? AspectFamilyChangeRequested;

    /// <summary>The config form of a cell's element type; null when it has none.</summary>
    public Func<EditorCell, ConfigSchemaSpec?>? SchemaResolver { get; set; }

    /// <summary>The config settings of the loaded cell, when its type has a form.</summary>
    public ObservableCollection<CellPropertyField> Fields { get; } = [];

    /// <summary>
    /// When false, Apply and SetAspectFamily are both disabled whatever cell is loaded.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetAspectFamilyCommand))]
    private bool _canAuthor = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasValidationSummary))]
    private string? _validationSummary;

    [ObservableProperty] private string _caption = "Select a cell to see its properties.";
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _dccAddressText = string.Empty;
    [ObservableProperty] private string _configJson = string.Empty;
    [ObservableProperty] private bool _hasCell;
    [ObservableProperty] private bool _isSignal;

    public bool HasValidationSummary => !string.IsNullOrWhiteSpace(ValidationSummary);

    /// <summary>Shows the given cell in the form, replacing whatever was shown.</summary>
    public void Load(EditorCell cell)
    {
        _cell = cell;
        HasCell = true;
        IsSignal = cell.Band == SwitchboardBand.Signal;
        Caption = $"{cell.Code} at column {cell.Col}, row {cell.Row}";
        Name = cell.Name ?? string.Empty;
        DccAddressText = cell.DccAddress?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        ConfigJson = cell.ConfigJson ?? string.Empty;
        ValidationSummary = null;
        Fields.Clear();
        // Fields are built only when the resolver returns a form. Each field reads the config key
        // of the same name, which gives null when the config is blank, not valid JSON or not an
        // object. A string value shows as its text, and any other value shows as its JSON text; a
        // true value also ticks the check box.
        if (SchemaResolver?.Invoke(cell) is { } schema)
        {
            var config = ParseObject(cell.ConfigJson);
            foreach (var spec in schema.Fields)
            {
                var value = config?[spec.Key];
                var text = value is JsonValue v && v.TryGetValue<string>(out var s) ? s : value?.ToJsonString();
                Fields.Add(new CellPropertyField(spec, text, value is JsonValue b && b.TryGetValue<bool>(out var flag) && flag));
            }
        }
        // Both can-execute checks depend on _cell, a plain field with no change notification, so
        // the commands are notified by hand.
        ApplyCommand.NotifyCanExecuteChanged();
        SetAspectFamilyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Empties the form.</summary>
    public void Clear()
    {
        _cell = null;
        HasCell = false;
        IsSignal = false;
        Caption = "Select a cell to see its properties.";
        Name = DccAddressText = ConfigJson = string.Empty;
        ValidationSummary = null;
        Fields.Clear();
        ApplyCommand.NotifyCanExecuteChanged();
        SetAspectFamilyCommand.NotifyCanExecuteChanged();
    }

    private bool CanApply() => CanAuthor && _cell is not null;

    [RelayCommand(CanExecute = nameof(CanApply))]
    private void Apply()
    {
        if (_cell is not { } prior) return;

        int? address = null;
        // A blank address means none (null); otherwise it must parse as a positive integer. For
        // example, " 12 " gives 12, while "0", "-3" or "1.5" stop the apply with a message and
        // leave the cell unchanged.
        if (!string.IsNullOrWhiteSpace(DccAddressText))
        {
            if (!int.TryParse(DccAddressText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
            {
                ValidationSummary = "The DCC address must be a whole number above zero.";
                return;
            }
            address = parsed;
        }

        string? config = string.IsNullOrWhiteSpace(ConfigJson) ? null : ConfigJson;
        // With fields, each field overwrites its own key in the existing config object, so keys
        // the form does not know are kept. A blank or unparseable config starts from an empty
        // object.
        if (Fields.Count > 0)
        {
            var root = ParseObject(config) ?? new JsonObject();
            foreach (var field in Fields)
            {
                if (field.IsBool) root[field.Spec.Key] = field.IsChecked;
                else if (field.IsEnum) root[field.Spec.Key] = field.SelectedOption?.Value;
                else if (string.IsNullOrWhiteSpace(field.Text)) root.Remove(field.Spec.Key);
                else if (field.Spec.Kind is ConfigFieldKind.Integer or ConfigFieldKind.Number)
                {
                    // Missing bounds default to the full double range. Example: an Integer field
                    // with Minimum 1 and Maximum 8 stores "4" as 4, while "4.5" or "9" fail with
                    // "needs a whole number from 1 to 8.". The first failing field stops the whole
                    // apply.
                    if (!double.TryParse(field.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                        || number < (field.Spec.Minimum ?? double.MinValue) || number > (field.Spec.Maximum ?? double.MaxValue)
                        || (field.Spec.Kind == ConfigFieldKind.Integer && number != Math.Floor(number)))
                    {
                        ValidationSummary = $"{field.Spec.Label} needs a {(field.Spec.Kind == ConfigFieldKind.Integer ? "whole number" : "number")}"
                            + (field.Spec.Minimum is null && field.Spec.Maximum is null ? "." : $" from {field.Spec.Minimum} to {field.Spec.Maximum}.");
                        return;
                    }
                    // Integers are stored as long so they serialize without a fractional part.
                    root[field.Spec.Key] = field.Spec.Kind == ConfigFieldKind.Integer ? JsonValue.Create((long)number) : JsonValue.Create(number);
                }
                else root[field.Spec.Key] = field.Text;
            }
            config = root.ToJsonString();
        }
        else if (config is not null && ParseObject(config) is null)
        {
            // Without fields, the raw text is passed on unchanged, but only if it parses to a JSON
            // object; an array or malformed text is refused.
            ValidationSummary = "The settings are not a JSON object.";
            return;
        }

        var name = string.IsNullOrWhiteSpace(Name) ? null : Name.Trim();
        // The updated cell and the request carry the same trimmed name, address and config; a
        // blank name becomes null in both.
        var updated = prior with { Name = name, DccAddress = address, ConfigJson = config };
        var request = new UpdateCellRequest(prior.CellId) { Name = name, DccAddress = address, ConfigJson = config };
        ValidationSummary = null;
        // Keeping the updated copy means the next apply reports it as the prior cell.
        _cell = updated;
        Committed?.Invoke(this, new CellPropertyCommit(prior, updated, request));
    }

    /// <summary>
    /// The parameter is not used here; only a loaded signal-band cell enables the command.
    /// </summary>
    private bool CanSetAspectFamily(string? aspectCount) => CanAuthor && _cell is { Band: SwitchboardBand.Signal };

    /// <summary>Asks for the loaded signal's aspect family with the given number of aspects.</summary>
    [RelayCommand(CanExecute = nameof(CanSetAspectFamily))]
    private void SetAspectFamily(string? aspectCount)
    {
        // A count that does not parse as an integer makes the command do nothing.
        if (_cell is not { } cell || !int.TryParse(aspectCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count)) return;
        AspectFamilyChangeRequested?.Invoke(this, new SignalAspectFamilyRequest(cell, count));
    }

    /// <summary>
    /// Returns null for blank text, malformed JSON, or JSON whose root is not an object, so callers
    /// treat all three the same way.
    /// </summary>
    private static JsonObject? ParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonNode.Parse(json) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
