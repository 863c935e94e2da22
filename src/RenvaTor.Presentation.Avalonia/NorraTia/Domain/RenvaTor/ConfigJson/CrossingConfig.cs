/*
 * Holds crossing settings; a new instance defaults to type "RailRail", no sensors, and unset gate,
 * indicator and warning time.
 */
namespace NorraTia.Domain.RenvaTor.ConfigJson;

public class CrossingConfig
{
    public string CrossingType { get; set; } = "RailRail";
    public List<int> SensorAddresses { get; set; } = [];
    public int? GateAddress { get; set; }
    public int? IndicatorAddress { get; set; }
    public int? WarningTimeMs { get; set; }
    public bool AutoTrigger { get; set; }
}
