/*
 * Turns a train's applied throttle step into km/h by getting the lead locomotive's scale mph from
 * the speed controller and converting miles to kilometres.
 */
using System;

using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal static class TrainDescriptionSpeed
{
    internal const double KilometresPerMile = 1.609344;

    internal static double? CurrentKmh(
        SpeedController? speeds,
        Guid? leadLocomotiveId,
        double appliedStep,
        bool forward)
    {
        if (!double.IsFinite(appliedStep))
        {
            return null;
        }
        // A step of 1 or less, or no usable lead, reads as stopped (0). A non-finite step or a
        // null controller gives null.
        if (appliedStep <= 1 || leadLocomotiveId is not { } lead
            || lead == Guid.Empty)
        {
            return 0;
        }
        return speeds?.ProfileScaleMph(lead, appliedStep, forward)
            * KilometresPerMile;
    }
}
