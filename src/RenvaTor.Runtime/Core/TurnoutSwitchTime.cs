/*
 * Resolves how long a turnout command may take, then judges two deadlines from it. The time comes
 * from the turnout's own setting, else the connection's, else 2500 ms. A setting counts only when
 * it lies in 1..300000 ms. Settled is true when an unconfirmed, unreported Normal or Reverse
 * reading with no reason has waited that long since its command. AnswerOverdue is true when a
 * reading still awaiting acceptance has waited twice that long, but never less than 12 seconds.
 */
using NorraTia.Domain.Enums.RenvaTor;
using System;

namespace RenvaTor.Runtime.Core
{
    /// <summary>
    /// How long the application keeps telling a motor to move.
    /// </summary>
    internal static class TurnoutSwitchTime
    {
        internal const int LayoutDefaultMs = 2500;

        internal const int MaximumMs = 300000;

        internal const string SettledReason = "turnout_switch_time_elapsed";

        internal const string ReportMissingReason = "turnout_position_report_missing";

        internal static readonly TimeSpan AnswerFloor = TimeSpan.FromSeconds(12);

        internal static bool AnswerOverdue(
            TurnoutFeedbackReading reading,
            TurnoutControlDefinition control,
            DateTimeOffset now,
            ConnectionTurnoutSettings? connection = null)
        {
            if (!(reading.AwaitingAcceptance
                && reading.AwaitingSinceUtc is { } awaitingSinceUtc))
            {
                return false;
            }

            // Example: a 2500 ms switch time gives 5 s of patience, below the 12 s floor, so the
            // answer is overdue only after 12 s; a 10000 ms setting gives 20 s.
            var patience = For(control, connection) * 2;
            return now - awaitingSinceUtc
                >= (patience > AnswerFloor ? patience : AnswerFloor);
        }

        internal static TimeSpan For(
            TurnoutControlDefinition? control,
            ConnectionTurnoutSettings? connection = null) =>
            For(
                control?.SwitchTimeMs,
                connection?.SwitchTimeMilliseconds);

        /// <summary>
        /// Example: turnoutMs 0 with connectionMs 4000 gives 4000 ms; a turnoutMs of 400000 is out
        /// of range and also falls through to the connection value.
        /// </summary>
        internal static TimeSpan For(int? turnoutMs, int? connectionMs) =>
            TimeSpan.FromMilliseconds(
                (turnoutMs is > 0 and <= MaximumMs ? turnoutMs : null)
                ?? (connectionMs is > 0 and <= MaximumMs ? connectionMs : null)
                ?? LayoutDefaultMs);

        internal static bool Settled(
            TurnoutFeedbackReading reading,
            TurnoutControlDefinition? control,
            DateTimeOffset now,
            ConnectionTurnoutSettings? connection = null) =>
            !reading.Confirmed
            && !reading.ReportsPosition
            && reading.Reason is null
            && reading.Position is TurnoutPosition.Normal or TurnoutPosition.Reverse
            && reading.CommandedAtUtc is { } commandedAtUtc
            && now - commandedAtUtc >= For(control, connection);
    }
}
