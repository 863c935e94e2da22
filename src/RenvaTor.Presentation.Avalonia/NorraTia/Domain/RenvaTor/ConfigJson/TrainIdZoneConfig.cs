using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// The Train ID Zone's design-time authored data: the detection address the zone
/// reports as, plus the ordered list of detection sensors that define the zone.
/// </summary>
public class TrainIdZoneConfig
{
    /// <summary>
    /// The detection address this zone reports as. Null = not yet programmed.
    /// </summary>
    public int? DetectionAddress { get; set; }

    /// <summary>
    /// The ordered list of detection sensor ids belonging to the zone. Order is preserved
    /// round-trip.
    /// </summary>
    public List<Guid> SensorIds { get; set; } = new();
}
