using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Request for the physical-native sensor-mount calibration seam. The writer resolves the typed
/// physical expectation, rear-anchored stop observation, calibration, distance, runner and resident
/// block from current durable truth; requests do not carry classifications, gates or coordinates.
/// </summary>
public sealed record SaveSensorCalibrationRequest(
    [property: JsonPropertyName("mountId")] Guid MountId,
    [property: JsonPropertyName("runId")] Guid RunId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("expectedCatalogRevision")] long ExpectedCatalogRevision,
    [property: JsonPropertyName("expectedLibraryRevision")] long ExpectedLibraryRevision);
