/*
 * Defines the wire records for native signal appearances, session scope and sensor calibration
 * transitions. A calibration transition is built from a SensorFeedbackTransition through From, or
 * read from JSON that must carry every required property and no unknown ones. Validate then checks
 * the record's own fields before delegating to the address and the optional receipt.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeSignalAppearance(string Color, bool Flashing = false, bool Dark = false, bool Held = false)
{
    /// <summary>
    /// Danger is a steady, held red.
    /// </summary>
    internal static NativeSignalAppearance Danger { get; } = new("Red", false, false, true);
    /// <summary>
    /// Held is not consulted, so Danger counts as steady danger, while a flashing or dark red does
    /// not.
    /// </summary>
    internal bool IsSteadyDanger => Color == "Red" && !Flashing && !Dark;
}
internal sealed record NativeSessionScope(Guid MountId, Guid OrganizationId, Guid LayoutId, long CatalogRevision, long DefinitionRevision, Guid RuntimeId);
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSensorCalibrationTransition([property: JsonRequired] long Sequence, [property: JsonRequired] NativeSensorCalibrationAddress Address, [property: JsonRequired] SensorReading Before, [property: JsonRequired] SensorReading After, [property: JsonRequired] long Timestamp, [property: JsonRequired] DateTimeOffset ReceivedAtUtc, NativeSensorCalibrationReceipt? TransportReceipt = null)
{
    internal static NativeSensorCalibrationTransition From(SensorFeedbackTransition transition)
    {
        ArgumentNullException.ThrowIfNull(transition);
        ArgumentNullException.ThrowIfNull(transition.Address);
        return new(transition.Sequence, NativeSensorCalibrationAddress.FromAddress(transition.Address), transition.Before, transition.After, transition.Timestamp, transition.ReceivedAtUtc, NativeSensorCalibrationReceipt.From(transition.TransportReceipt));
    }
    /// <summary>
    /// Both readings must be known, so an unknown reading on either side yields false.
    /// </summary>
    internal bool IsKnownClearToOccupied() => Before is { Known: true, Active: false } && After is { Known: true, Active: true };
    internal void Validate()
    {
        // Wire calibration proves what changed, not whether a route owns the object.
        if (Sequence <= 0 || ReceivedAtUtc.Offset != TimeSpan.Zero || ReceivedAtUtc.UtcTicks <= 0)
            throw new InvalidDataException("sensor_calibration_event_invalid");
        ArgumentNullException.ThrowIfNull(Address);
        Address.Validate();
        TransportReceipt?.Validate();
    }
}
