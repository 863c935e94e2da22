namespace NorraTia.App.Controls.Diagram;

/// <summary>
/// Values of <c>SimulationDiagramCell.Orientation</c>, which counts 45° octants (0 = 0°, 1 = 45°, …).
/// </summary>
public static class SimulationOrientation
{
    /// <summary>The unrotated orientation: the cell is drawn without a rotation transform.</summary>
    public const int Fixed = 0;
}
