namespace RenvaTor.Runtime.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// One candidate cab the mobile user can "take" from the visible-cab
/// picker, together with its DCC address and the time it was last observed.
/// </summary>
public sealed record NativePhoneThrottleCabCandidate(
    [property: JsonPropertyName("virtual_address")]  int            VirtualAddress,
    [property: JsonPropertyName("cab_device_id")]    Guid           CabDeviceId,
    [property: JsonPropertyName("cab_display_name")] string         CabDisplayName,
    [property: JsonPropertyName("last_observed_at")] DateTimeOffset LastObservedAt);
