/*
 * Accepts a sensor list only if it is initialized, holds at most 4096 rows with distinct non-empty
 * element ids, and marks no unknown sensor as active.
 */
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class FeedbackSensorValidation
{
    public static bool Valid(
        System.Collections.Immutable.ImmutableArray<FeedbackSensorObservation> sensors) =>
        !sensors.IsDefault && sensors.Length <= 4096 &&
        sensors.All(row => row is not null && row.ElementId != System.Guid.Empty &&
            (row.Known || !row.Active)) &&
        sensors.Select(row => row.ElementId).Distinct().Count() == sensors.Length;
}
