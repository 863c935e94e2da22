/*
 * Holds optional contact offsets in millimetres for each vehicle end and no-contact flags; Stated
 * is true once any field is set.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record RuntimeVehicleContacts(
    double? EndAMm,
    double? EndBMm,
    bool NoContactEndA,
    bool NoContactEndB) {
    internal const string NoContactType = "None";
    internal static readonly RuntimeVehicleContacts Unknown = new(null, null, false, false);
    internal bool Stated => EndAMm is not null || EndBMm is not null || NoContactEndA || NoContactEndB;
}
