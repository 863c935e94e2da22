namespace NorraTia.App.Services;

/// <summary>
/// The five Mesh workload categories.
/// </summary>
public enum MeshWorkloadCategory
{
    /// <summary>
    /// Callers that persist or compare these by number depend on this order, so new categories
    /// belong at the end.
    /// </summary>
    Sequencer,
    Compute,
    Ai,
    Presentation,
    HardwareIo,
}
