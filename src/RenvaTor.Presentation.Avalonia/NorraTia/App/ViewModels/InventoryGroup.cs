namespace NorraTia.App.ViewModels;

/// <summary>One group of the inventory breakdown: its label, how many items, and their share of all items (0 to 1).</summary>
public sealed record InventoryGroup(string Label, int Count, double Fraction);
