/*
 * Holds one config setting's spec and its editable value, and tells the form which editor to show:
 * a check box, a choice list or a text box. On apply, the properties form reads back Text,
 * IsChecked or SelectedOption according to the setting's kind.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.ViewModels;

/// <summary>One setting of a cell's config, as the properties form edits it (text, check box or choice).</summary>
public sealed partial class CellPropertyField : ViewModelBase
{
    public CellPropertyField(ConfigFieldSpec spec, string? text, bool isChecked)
    {
        Spec = spec;
        _text = text ?? string.Empty;
        _isChecked = isChecked;
        // The choice is matched on its exact value text. No match, or a spec without options,
        // leaves nothing selected, which Apply then writes as null.
        _selectedOption = spec.Options?.FirstOrDefault(o => o.Value == text);
    }

    public ConfigFieldSpec Spec { get; }
    public string Label => Spec.Required ? Spec.Label + " *" : Spec.Label;
    public bool IsBool => Spec.Kind == ConfigFieldKind.Bool;
    public bool IsEnum => Spec.Kind == ConfigFieldKind.Enum;
    public bool IsText => !IsBool && !IsEnum;
    public IReadOnlyList<ConfigEnumOption> Options => Spec.Options ?? [];
    public string Hint => Spec.Description ?? string.Empty;
    public bool HasHint => !string.IsNullOrWhiteSpace(Spec.Description);

    [ObservableProperty] private string _text;
    [ObservableProperty] private bool _isChecked;
    [ObservableProperty] private ConfigEnumOption? _selectedOption;
}
