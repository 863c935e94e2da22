using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.App.Services;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The editor's tray of hardware objects that answer to an address but have no cell on the plan.
/// Picking a row arms it: the next placed cell is bound to that object. A placed object leaves the
/// tray, and comes back when the placement is undone.
/// </summary>
public sealed partial class UnplacedHardwareTrayViewModel : ObservableObject
{
    private readonly IUnplacedHardwareCatalog _catalog;
    private readonly HashSet<Guid> _placed = new();
    private int _readGeneration;

    public UnplacedHardwareTrayViewModel(IUnplacedHardwareCatalog catalog)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        Rows.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsActive));
        StatusText = string.Empty;
    }

    public ObservableCollection<UnplacedHardwareRow> Rows { get; } = new();

    /// <summary>True while the tray has objects to place.</summary>
    public bool IsActive => Rows.Count > 0;

    /// <summary>The row picked for placement; null when none is armed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Armed), nameof(IsPlacing), nameof(PlacementHint), nameof(ArmedSentence), nameof(PayloadIdentity))]
    public partial UnplacedHardwareRow? SelectedRow { get; set; }

    /// <summary>What the tray has to say: a failed read, an empty tray, or a refused placement.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    public partial string StatusText { get; set; }

    public bool HasStatus => StatusText.Length > 0;

    /// <summary>The object the next placed cell is bound to.</summary>
    public UnplacedHardwareObject? Armed => SelectedRow?.Source;

    public bool IsPlacing => SelectedRow is not null;

    public string PlacementHint => SelectedRow is { } row
        ? $"Click a {row.KindLabel.ToLowerInvariant()} cell on the plan to give {row.Label} its place, or pick another row."
        : string.Empty;

    /// <summary>The status line's sentence while a row is armed.</summary>
    public string ArmedSentence => SelectedRow is { } row
        ? $"Placing {row.Label}: draw one {row.KindLabel.ToLowerInvariant()} element where it stands on the layout."
        : string.Empty;

    /// <summary>The identity the placed cell will carry, shown while a row is armed.</summary>
    public string? PayloadIdentity => SelectedRow is { } row
        ? $"Binds to {row.HardwareCode} {row.Source.CanonicalAddress} ({row.TargetId:D})"
        : null;

    /// <summary>Reads the layout's unplaced objects. A later read wins over an earlier one still under way.</summary>
    public async Task RefreshAsync(Guid layoutId)
    {
        var generation = ++_readGeneration;
        if (layoutId == Guid.Empty)
        {
            Replace(Array.Empty<UnplacedHardwareObject>());
            StatusText = string.Empty;
            return;
        }

        IReadOnlyList<UnplacedHardwareObject> objects;
        try
        {
            objects = await _catalog.GetUnplacedAsync(layoutId);
        }
        catch (Exception ex)
        {
            if (generation != _readGeneration) return;
            Replace(Array.Empty<UnplacedHardwareObject>());
            StatusText = "The unplaced hardware could not be read: " + ex.Message;
            return;
        }

        if (generation != _readGeneration) return;
        _placed.Clear();
        Replace(objects);
        StatusText = _catalog.LastFailure is { Length: > 0 } failure
            ? $"The unplaced hardware could not be read ({failure})."
            : string.Empty;
    }

    public bool AlreadyPlaced(UnplacedHardwareObject waiting) => _placed.Contains(waiting.TargetId);

    /// <summary>The placement was refused; the row stays armed so it can be placed elsewhere.</summary>
    public void PlacementRefused(string reason) => StatusText = reason;

    /// <summary>The object now has its cell: it leaves the tray.</summary>
    public void Placed(UnplacedHardwareObject placed)
    {
        _placed.Add(placed.TargetId);
        StatusText = string.Empty;
        if (Rows.FirstOrDefault(row => row.TargetId == placed.TargetId) is { } row)
        {
            if (ReferenceEquals(SelectedRow, row)) SelectedRow = null;
            Rows.Remove(row);
        }
    }

    /// <summary>The placement was undone: the object is back in the tray.</summary>
    public void Returned(UnplacedHardwareObject returned)
    {
        _placed.Remove(returned.TargetId);
        if (Rows.All(row => row.TargetId != returned.TargetId))
            Rows.Add(new UnplacedHardwareRow(returned));
    }

    public static string AlreadyPlacedSentence(UnplacedHardwareObject waiting) =>
        $"{Describe(waiting)} already has its place on the plan.";

    public static string OneCellSentence(UnplacedHardwareObject waiting) =>
        $"{Describe(waiting)} takes exactly one cell. Draw a single {KindLabelOf(waiting).ToLowerInvariant()} element.";

    public static string WrongCellSentence(UnplacedHardwareObject waiting) =>
        $"{Describe(waiting)} is a {KindLabelOf(waiting).ToLowerInvariant()}, so it needs a {KindLabelOf(waiting).ToLowerInvariant()} element.";

    /// <summary>Whether a cell of this band can stand for the object.</summary>
    public static bool Accepts(UnplacedHardwareObject waiting, SwitchboardBand band) => BandOf(waiting) == band;

    /// <summary>
    /// The band of the plan an object's cell belongs in: sensors are detection, turnouts and signals
    /// their own bands, and any other addressed output a control.
    /// </summary>
    public static SwitchboardBand BandOf(UnplacedHardwareObject waiting) =>
        waiting.Kind.Trim().ToLowerInvariant() switch
        {
            "sensor" or "contact" or "feedback" => SwitchboardBand.Detection,
            "turnout" or "switch" => SwitchboardBand.Turnout,
            "signal" => SwitchboardBand.Signal,
            _ => SwitchboardBand.Control,
        };

    public static string KindLabelOf(UnplacedHardwareObject waiting)
    {
        var kind = waiting.Kind.Trim();
        return kind.Length == 0 ? "Object" : char.ToUpperInvariant(kind[0]) + kind[1..].ToLowerInvariant();
    }

    private static string Describe(UnplacedHardwareObject waiting) =>
        string.IsNullOrWhiteSpace(waiting.Name) ? $"{KindLabelOf(waiting)} {waiting.Address}" : waiting.Name;

    private void Replace(IReadOnlyList<UnplacedHardwareObject> objects)
    {
        var selected = SelectedRow?.TargetId;
        SelectedRow = null;
        Rows.Clear();
        foreach (var waiting in objects.Where(waiting => !_placed.Contains(waiting.TargetId)))
            Rows.Add(new UnplacedHardwareRow(waiting));
        if (selected is { } id)
            SelectedRow = Rows.FirstOrDefault(row => row.TargetId == id);
    }
}
