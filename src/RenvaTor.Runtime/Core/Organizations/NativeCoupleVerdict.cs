/*
 * Turns a shared couple-eligibility result and the faces of the cars in a join into the runtime's
 * verdict, plus a reason string for each blocking status. Read drops the coupler, brake and
 * end-of-train "unknown" warnings that missing car details would explain. In their place it puts
 * one summary warning at the front. Every other warning keeps its original order.
 */
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.RenvaTor.Coupling;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>Maps the shared couple-eligibility result into the Native runtime's join presence/reason surface.</summary>
internal static class NativeCoupleVerdict
{
    /// <summary>
    /// Code of the summary warning that stands in for the absorbed unknown-detail warnings.
    /// </summary>
    internal const string DetailsNotSetCode = "CouplingDetailsNotSet";

    internal static TrainCoupleVerdict Read(
        CoupleEligibilityResult result,
        IReadOnlyList<RuntimeRollingStockCoupling> faces)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(faces);

        // Coupler and brake counters are only 0 or 1, so at most one CouplerUnknown and one
        // BrakeUnknown are absorbed, however many faces lack them. The marker counter absorbs one
        // EotUnknown per face without a marker. Any extras pass through as ordinary warnings.
        var unscoredCouplingFaces = faces.Any(face => face.CouplerType is null) ? 1 : 0;
        var unscoredBrakeFaces = faces.Any(face => face.BrakeSystemType is null) ? 1 : 0;
        var unscoredMarkerFaces = faces.Count(face => face.MarkerType is null);
        var sawUnscoredWarning = false;
        var warnings = new List<TrainCoupleWarning>();
        foreach (var warning in result.Warnings)
        {
            if (warning.Code == CoupleWarningCode.CouplerUnknown && unscoredCouplingFaces > 0)
            {
                unscoredCouplingFaces--;
                sawUnscoredWarning = true;
                continue;
            }

            if (warning.Code == CoupleWarningCode.BrakeUnknown && unscoredBrakeFaces > 0)
            {
                unscoredBrakeFaces--;
                sawUnscoredWarning = true;
                continue;
            }

            if (warning.Code == CoupleWarningCode.EotUnknown && unscoredMarkerFaces > 0)
            {
                unscoredMarkerFaces--;
                sawUnscoredWarning = true;
                continue;
            }

            // The warning code is carried as the enum member's name string.
            warnings.Add(new TrainCoupleWarning(warning.Code.ToString(), warning.Message));
        }

        // Names are added in a fixed order (coupler, brake, end-of-train) and feed the summary
        // sentence.
        var unscoredFaces = new List<string>(capacity: 3);
        if (faces.Any(face => face.CouplerType is null))
        {
            unscoredFaces.Add("coupler");
        }

        if (faces.Any(face => face.BrakeSystemType is null))
        {
            unscoredFaces.Add("brake");
        }

        if (faces.Any(face => face.MarkerType is null))
        {
            unscoredFaces.Add("end-of-train");
        }

        // A car missing several kinds of detail is still counted once.
        var unscoredInJoin = faces.Count(face =>
            face.CouplerType is null ||
            face.BrakeSystemType is null ||
            face.MarkerType is null);
        // The summary is added only if a warning was absorbed. For example, one face lacks a
        // coupler and a marker and another lacks a marker: the text becomes "Coupler and
        // end-of-train details are not set for 2 cars".
        if (sawUnscoredWarning && unscoredInJoin > 0)
        {
            // At least one name exists here, because absorbing a warning required a face with a
            // null detail; the default arm covers all three names.
            var named = unscoredFaces.Count switch
            {
                1 => unscoredFaces[0],
                2 => unscoredFaces[0] + " and " + unscoredFaces[1],
                _ => unscoredFaces[0] + ", " + unscoredFaces[1] + " and " + unscoredFaces[2],
            };

            warnings.Insert(0, new TrainCoupleWarning(
                Code: DetailsNotSetCode,
                Message: $"{char.ToUpperInvariant(named[0]) + named[1..]} details are not set for {unscoredInJoin} " +
                    $"{(unscoredInJoin == 1 ? "car" : "cars")} in this join; the join check skipped them. " +
                    "Set them in Rolling Stock to have them checked."));
        }

        // Compatible is true only for the Compatible status. The fresh array from ToArray is
        // wrapped without a further copy.
        return new TrainCoupleVerdict(
            Status: result.Status.ToString(),
            Compatible: result.Status == CoupleEligibilityStatus.Compatible,
            Warnings: ImmutableCollectionsMarshal.AsImmutableArray(warnings.ToArray()));
    }

    /// <summary>
    /// Statuses not listed, Compatible included, fall through to the generic blocked reason.
    /// </summary>
    internal static string StatusReason(CoupleEligibilityStatus status) => status switch
    {
        CoupleEligibilityStatus.TrainNotFound => "native_composition_couple_train_not_found",
        CoupleEligibilityStatus.NotCoLocated => "native_composition_couple_not_co_located",
        CoupleEligibilityStatus.BlockedByReservation => "native_composition_couple_blocked_by_reservation",
        CoupleEligibilityStatus.BlockedByAuthority => "native_composition_couple_blocked_by_authority",
        CoupleEligibilityStatus.OrientationMismatch => "native_composition_couple_orientation_mismatch",
        CoupleEligibilityStatus.AlreadySeparated => "native_composition_couple_already_separated",
        _ => "native_composition_couple_blocked",
    };
}
