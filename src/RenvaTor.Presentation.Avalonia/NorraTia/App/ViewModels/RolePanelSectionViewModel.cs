using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.App.Services;
using NorraTia.Domain.PanelDefinitions;

namespace NorraTia.App.ViewModels;

/// <summary>Один display-ready блок ролевого таблет-пульта, собранный из <see cref="RolePanelDefinition"/> + снимка <see cref="IPanelSources"/>.</summary>
public sealed partial class RolePanelSectionViewModel : ObservableObject
{
    /// <summary>
    /// Only layout fields are copied here; the data lists and blocks are filled in afterwards
    /// through the observable properties.
    /// </summary>
    public RolePanelSectionViewModel(PanelSection section, string resolvedTitle, ICommand? enterCommand = null)
    {
        Id = section.Id;
        Kind = section.Kind;
        Title = resolvedTitle;
        Binding = section.Binding;
        TileCount = section.TileCount;
        EnterCommand = enterCommand;
    }

    /// <summary>Команда входа в плитку; <c>null</c> — плитка нажимается-но-без-эффекта.</summary>
    public ICommand? EnterCommand { get; }

    public string Id { get; }
    public PanelSectionKind Kind { get; }
    public string Title { get; }

    /// <summary>Привязка к источнику данных (имя роль-специфичного источника/panel); диагностика «какие данные есть на экране».</summary>
    public string Binding { get; }

    /// <summary>Число плиток процент-обзора; <c>null</c> — сетка по ширине.</summary>
    public int? TileCount { get; }

    public bool IsBriefing => Kind == PanelSectionKind.Briefing;
    public bool IsInitiatives => Kind == PanelSectionKind.Initiatives;
    public bool IsCalendar => Kind == PanelSectionKind.Calendar;

    /// <summary>Колонки плиточной сетки: фиксированное <see cref="TileCount"/> процент-обзора либо число прогресс-тайлов.</summary>
    public int ColumnCount => TileCount ?? Math.Max(Tiles.Count, 1);

    /// <summary>
    /// ColumnCount is derived from Tiles, so assigning Tiles must also raise its change. With
    /// TileCount null, 5 tiles give 5 columns, and 0 tiles still give 1.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ColumnCount))]
    private IReadOnlyList<PanelTile> _tiles = [];

    /// <summary>
    /// Lists start empty rather than null, and the view is notified only when a whole list is
    /// reassigned.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<PanelBriefItem> _briefItems = [];
    [ObservableProperty] private IReadOnlyList<PanelInitiative> _initiatives = [];
    [ObservableProperty] private IReadOnlyList<PanelCalendarEvent> _calendar = [];

    /// <summary>
    /// Null means the block has no data of that kind.
    /// </summary>
    [ObservableProperty] private PanelDigest? _digest;
    [ObservableProperty] private PanelBenchmark? _benchmark;
    [ObservableProperty] private PanelGrid? _grid;
}
