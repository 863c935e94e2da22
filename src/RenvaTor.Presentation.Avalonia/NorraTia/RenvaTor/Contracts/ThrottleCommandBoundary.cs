namespace NorraTia.RenvaTor.Contracts
{
    /// <summary>
    /// Pure speed-step boundary checks for throttle actuation.
    /// Ordinary speed writes call <see cref="TryValidateOrdinarySpeed(int, out string)"/> before issuing a write;
    /// observed speed probes call <see cref="IsValidObservedSpeedEvidence(int, int, bool, bool)"/>.
    /// Step 1 is only accepted as observed evidence when an emergency stop is known to be active.
    /// </summary>
    public static class ThrottleCommandBoundary
    {
        /// <summary>
        /// Inclusive lower bound of a loco's valid speed-step range. Step 0 is full stop.
        /// </summary>
        public const int MinimumSpeedStep = 0;

        /// <summary>
        /// Inclusive upper bound of a loco's valid speed-step range.
        /// </summary>
        public const int MaximumSpeedStep = 128;

        /// <summary>
        /// Speed step 1 is the decoder emergency-stop command, not an ordinary 1/128 throttle position.
        /// </summary>
        public const int EmergencyStopSpeedStep = 1;

        /// <summary>
        /// Validates an ordinary (non-emergency) target speed step before it is written to a loco's throttle.
        /// Returns false with a non-empty <paramref name="failureReason"/> for any step outside
        /// <see cref="MinimumSpeedStep"/>..<see cref="MaximumSpeedStep"/>, or for an exact
        /// <see cref="EmergencyStopSpeedStep"/> (must route through the dedicated emergency-stop action instead).
        /// </summary>
        public static bool TryValidateOrdinarySpeed(int speedStep, out string failureReason)
        {
            // The range check runs first, so out-of-range values get the range message rather than
            // the emergency-stop one.
            if (speedStep < MinimumSpeedStep || speedStep > MaximumSpeedStep)
            {
                failureReason = $"Speed step {speedStep} is outside the physical throttle range {MinimumSpeedStep}..{MaximumSpeedStep}.";
                return false;
            }

            // Step 0 is accepted as an ordinary stop. Only step 1 inside the range is refused
            // here.
            if (speedStep == EmergencyStopSpeedStep)
            {
                failureReason = $"Speed step {EmergencyStopSpeedStep} is the decoder emergency-stop command; use the dedicated emergency-stop action.";
                return false;
            }

            // On success the reason is empty, never null.
            failureReason = string.Empty;
            return true;
        }

        /// <summary>
        /// Checks an observed speed step against the loco's reported maximum step; step 1 is only valid
        /// when an emergency stop is known and active.
        /// </summary>
        public static bool IsValidObservedSpeedEvidence(
            int speedStep,
            int maxSpeedStep,
            bool emergencyStopKnown,
            bool emergencyStopActive)
        {
            // The reported maximum must be 1..128. Zero or a negative maximum rejects every step,
            // even 0.
            if (maxSpeedStep <= MinimumSpeedStep || maxSpeedStep > MaximumSpeedStep)
            {
                return false;
            }

            // The loco's own maximum caps the step, not MaximumSpeedStep: with a maximum of 28,
            // step 29 fails.
            if (speedStep < MinimumSpeedStep || speedStep > maxSpeedStep)
            {
                return false;
            }

            // Step 1 passes only when both flags are true. A stop that is known but not active
            // still rejects it.
            return speedStep != EmergencyStopSpeedStep || (emergencyStopKnown && emergencyStopActive);
        }
    }
}
