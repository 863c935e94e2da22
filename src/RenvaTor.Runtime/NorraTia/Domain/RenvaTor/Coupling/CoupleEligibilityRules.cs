using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.Domain.RenvaTor.Coupling;

/// <summary>
/// Pure coupling eligibility evaluation (RenvaTor-2 §6, §7.1).
/// 
/// Decides Compatible / Blocked on its own from raw facts, independent of any eligibility pre-check
/// already run elsewhere. Trains that are missing, not co-located, held by a third train, facing the
/// same way or already separated are blocked, and so is a permanent coupler-mounted EOT when the facts
/// ask for that. Unknown or mismatched couplers, brakes and EOT devices, and an ambiguous coupling face,
/// are reported as warnings.
/// </summary>
public static class CoupleEligibilityRules
{
    /// <summary>
    /// Evaluates the coupling-eligibility of two co-located trains (origin pair) or a donor set pair
    /// (destination pair), given the facts resolved by the session.
    /// </summary>
    public static CoupleEligibilityResult Evaluate(CouplingFacts facts)
    {
        // A null facts object or a null face is a caller error and throws instead of returning a
        // blocked result.
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(facts.PrimaryFace);
        ArgumentNullException.ThrowIfNull(facts.SecondaryFace);

        // The checks run in a fixed order and the first failure wins, so with several problems
        // only the earliest status is reported and no warnings are collected.
        if (!facts.PrimaryFound || !facts.SecondaryFound)
        {
            return CoupleEligibilityResult.Blocked(CoupleEligibilityStatus.TrainNotFound);
        }

        // Must be physically at the same Meet occupancy location (and so not clearly "far apart").
        // A different third-party train nominally in that occupancy is reported separately below.
        if (!facts.PrimaryAtMeet || !facts.SecondaryAtMeet)
        {
            return CoupleEligibilityResult.Blocked(CoupleEligibilityStatus.NotCoLocated);
        }

        // A third train holding the meet's occupancy is checked before a third train holding its
        // authority, so when both hold it the reservation status is the one reported.
        if (facts.MeetHeldByThirdTrain)
        {
            return CoupleEligibilityResult.Blocked(CoupleEligibilityStatus.BlockedByReservation);
        }

        if (facts.MeetAuthorityHeldByThirdTrain)
        {
            return CoupleEligibilityResult.Blocked(CoupleEligibilityStatus.BlockedByAuthority);
        }

        // Trains facing the same way are treated as having no usable coupling faces toward each
        // other.
        if (facts.SameFacing)
        {
            return CoupleEligibilityResult.Blocked(CoupleEligibilityStatus.OrientationMismatch);
        }

        if (facts.SecondaryIsSeparatedSet)
        {
            return CoupleEligibilityResult.Blocked(CoupleEligibilityStatus.AlreadySeparated);
        }

        // The coupling faces resolved by the session. A face may be ambiguous (several candidate end cars);
        // the EOT check looks at every candidate, the coupler and brake checks at the first one, and an
        // ambiguous face is reported as a warning.
        CouplingFace primaryFace = facts.PrimaryFace;
        CouplingFace secondaryFace = facts.SecondaryFace;
        // Warnings pile up across every check without removing duplicates, so one face can add
        // several entries with the same code.
        var warnings = new List<CoupleWarning>();

        // The coupler and brake checks only look at each face's first candidate, while the EOT
        // check looks at every candidate on each face separately.
        EvaluateCouplerWarnings(primaryFace, secondaryFace, warnings);
        EvaluateEotWarnings(primaryFace, warnings);
        EvaluateEotWarnings(secondaryFace, warnings);
        EvaluateBrakeWarnings(primaryFace, secondaryFace, warnings);

        // An ambiguous face also adds a CouplerUnknown warning, so a face that is ambiguous and
        // has no coupler type produces two CouplerUnknown entries.
        if (primaryFace.IsAmbiguous || secondaryFace.IsAmbiguous)
        {
            warnings.Add(
                new CoupleWarning(
                    CoupleWarningCode.CouplerUnknown,
                    "The coupling face could not be singled out, so both candidate end cars were checked. Verify the actual coupling end."));
        }

        // A permanent coupler-mounted EOT occupying either coupling face is a hard block (not just an advisory): route it all the way to this domain's own failure
        // rather than returning Compatible and relying on a caller to also flag the warning — the same posture as the orientation/separated/not-co-located checks above.
        // Decided solely by the dedicated EOT fact (CouplingFaceCar.EndOfTrainMarkerBlocksCoupling), independent of the coupler-family classification and Warnings collection
        // and therefore immune to message ordering and non-EOT warning additions.
        if (facts.PermanentEotHardBlocks && CouplingFaceHasPermanentEot(primaryFace, secondaryFace))
        {
            // The result keeps the collected warnings even though it is blocked, and it reuses the
            // OrientationMismatch status, so callers cannot tell this block from a same-facing one
            // by status alone.
            return new CoupleEligibilityResult
            {
                Status = CoupleEligibilityStatus.OrientationMismatch, // Nearest "not safe to couple at this end" status; decided by EOT above.
                Warnings = warnings
            };
        }

        return CoupleEligibilityResult.Compatible(warnings);
    }

    private static bool CouplingFaceHasPermanentEot(CouplingFace primaryFace, CouplingFace secondaryFace)
    {
        return FaceHasPermanentEot(primaryFace) || FaceHasPermanentEot(secondaryFace);
    }

    private static bool FaceHasPermanentEot(CouplingFace face)
    {
        // This reads the EOT facts directly rather than the EotBlocksPermanent warning, so it
        // gives the same answer however the warnings list changes.
        return face.Candidates.Any(c =>
            c.IsConsistEnd && c.EndOfTrainMarkerBlocksCoupling &&
            c.EndOfTrainMarkerAttachment == EndOfTrainMarkerAttachment.Permanent);
    }

    private static void EvaluateCouplerWarnings(CouplingFace primaryFace, CouplingFace secondaryFace, List<CoupleWarning> warnings)
    {
        // A face with no candidates gives a null car and a null coupler type, which counts as
        // unknown and adds one warning.
        CouplingFaceCar? primaryCandidate = primaryFace.Candidates.FirstOrDefault();
        CouplingFaceCar? secondaryCandidate = secondaryFace.Candidates.FirstOrDefault();
        string? primaryType = primaryCandidate?.CouplerType;
        string? secondaryType = secondaryCandidate?.CouplerType;

        // If either side is missing a type, a single warning is added and the family comparison is
        // skipped.
        if (string.IsNullOrWhiteSpace(primaryType) || string.IsNullOrWhiteSpace(secondaryType))
        {
            warnings.Add(new CoupleWarning(
                CoupleWarningCode.CouplerUnknown,
                "Coupler type unknown on a coupling-face car, so coupler compatibility cannot be confirmed."));
            return;
        }

        CouplerFamily primaryFamily = CouplerFamilyClassifier.Classify(primaryType);
        CouplerFamily secondaryFamily = CouplerFamilyClassifier.Classify(secondaryType);

        // A family mismatch is reported only when both families are known, so an Unknown family
        // never becomes a CouplerMismatch.
        if (primaryFamily == CouplerFamily.Unknown || secondaryFamily == CouplerFamily.Unknown)
        {
            warnings.Add(new CoupleWarning(
                CoupleWarningCode.CouplerUnknown,
                $"Coupler type not recognised ('{primaryType}' / '{secondaryType}'), so coupler compatibility cannot be confirmed."));
            return;
        }

        if (primaryFamily != secondaryFamily)
        {
            warnings.Add(new CoupleWarning(
                CoupleWarningCode.CouplerMismatch,
                $"Coupler family mismatch: {primaryFamily} vs {secondaryFamily} ('{primaryType}' / '{secondaryType}')."));
        }
    }

    private static void EvaluateEotWarnings(CouplingFace face, List<CoupleWarning> warnings)
    {
        foreach (CouplingFaceCar car in face.Candidates)
        {
            // Cars that are not at the end of their consist cannot carry an end-of-train marker
            // facing the coupling.
            if (!car.IsConsistEnd)
            {
                continue;
            }

            // When the marker type is unknown, the attachment and blocking flags on that car are
            // not checked at all.
            if (car.EndOfTrainMarkerType is null)
            {
                warnings.Add(new CoupleWarning(
                    CoupleWarningCode.EotUnknown,
                    "End-of-train marker situation unknown on a coupling-face end car, so it cannot be confirmed whether it blocks coupling."));
            }
            else if (car.EndOfTrainMarkerBlocksCoupling)
            {
                switch (car.EndOfTrainMarkerAttachment)
                {
                    case EndOfTrainMarkerAttachment.Removable:
                        warnings.Add(new CoupleWarning(
                            CoupleWarningCode.EotBlocksRemovable,
                            "A removable coupler-mounted end-of-train device occupies the coupling face. Remove the EOT to couple."));
                        break;

                    case EndOfTrainMarkerAttachment.Permanent:
                        warnings.Add(new CoupleWarning(
                            CoupleWarningCode.EotBlocksPermanent,
                            "A permanent coupler-mounted end-of-train device occupies the coupling face."));
                        break;

                    // A null attachment, or any enum value besides Removable or Permanent, is
                    // reported as EotUnknown.
                    default:
                        warnings.Add(new CoupleWarning(
                            CoupleWarningCode.EotUnknown,
                            "A coupler-mounted end-of-train device is present but its attachment (removable/permanent) is unknown."));
                        break;
                }
            }
        }
    }

    private static void EvaluateBrakeWarnings(CouplingFace primaryFace, CouplingFace secondaryFace, List<CoupleWarning> warnings)
    {
        CouplingFaceCar? primaryCandidate = primaryFace.Candidates.FirstOrDefault();
        CouplingFaceCar? secondaryCandidate = secondaryFace.Candidates.FirstOrDefault();
        // Brake values are trimmed so that padded input still matches "Air" and "Vacuum".
        string? primaryBrake = primaryCandidate?.BrakeSystemType?.Trim();
        string? secondaryBrake = secondaryCandidate?.BrakeSystemType?.Trim();

        if (string.IsNullOrWhiteSpace(primaryBrake) || string.IsNullOrWhiteSpace(secondaryBrake))
        {
            // Conservative: a cut's or a set's brake pipe character is unknown — surface a Caution
            // rather than silently treating the joining as brake-compatible.
            warnings.Add(new CoupleWarning(
                CoupleWarningCode.BrakeUnknown,
                "Brake system unknown on a coupling-face car, so brake compatibility cannot be confirmed."));
            return;
        }

        bool primaryContinuous = IsContinuousAirOrVacuum(primaryBrake);
        bool secondaryContinuous = IsContinuousAirOrVacuum(secondaryBrake);

        // Only an incompatible pair of continuous brake pipes (Air with Vacuum) is a real mismatch.
        // A matching pair (Air/Air, Vacuum/Vacuum) and a joining against any other brake value are
        // not called out here.
        if (primaryContinuous && secondaryContinuous &&
            !primaryBrake.Equals(secondaryBrake, StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add(new CoupleWarning(
                CoupleWarningCode.BrakeMismatch,
                $"Brake system mismatch: {primaryBrake} vs {secondaryBrake}: incompatible continuous brake pipes."));
        }
    }

    /// <summary>
    /// The comparison ignores case, so "air" and "AIR" count as the same continuous brake, and an
    /// Air/air pair is not a mismatch.
    /// </summary>
    private static bool IsContinuousAirOrVacuum(string brake) =>
        brake.Equals("Air", StringComparison.OrdinalIgnoreCase) ||
        brake.Equals("Vacuum", StringComparison.OrdinalIgnoreCase);
}
