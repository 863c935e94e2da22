using System.Text.Json.Serialization;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// The editor's turnout block of a behavioral config blob. The frog number and operating class are
/// kept as markers beside the block (TurnoutFrogNumber, TurnoutOperatingClass), not inside it; each
/// counts as stated once it has been set, even to null.
/// </summary>
public sealed class TurnoutConfig
{
    private decimal? _frogNumber;
    private string? _operatingClass;

    [JsonIgnore]
    public decimal? FrogNumber
    {
        get => _frogNumber;
        set { _frogNumber = value; HasFrogNumber = true; }
    }

    [JsonIgnore]
    public bool HasFrogNumber { get; private set; }

    [JsonIgnore]
    public string? OperatingClass
    {
        get => _operatingClass;
        set { _operatingClass = value; HasOperatingClass = true; }
    }

    [JsonIgnore]
    public bool HasOperatingClass { get; private set; }
}
