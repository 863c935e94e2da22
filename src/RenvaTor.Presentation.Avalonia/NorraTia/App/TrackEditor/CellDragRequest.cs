/*
 * Pairs a cell's id and band with the pointer press that triggered it, as one value record.
 */
using System;
using Avalonia.Input;
using NorraTia.Domain.Enums.RenvaTor;
namespace NorraTia.App.TrackEditor;
public sealed record CellDragRequest(
    Guid CellId,
    SwitchboardBand Band,
    PointerPressedEventArgs Press);
