/*
 * Checks step confirmation observations, the pending couple and uncouple steps reported for
 * trains, before they are accepted. The list check applies the per-row check to every row and also
 * rejects duplicate ids. The per-row check requires fields that suit the row's kind and treats any
 * other kind as invalid.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

static class StepConfirmationValidation
{
    internal static readonly string[] OptionalFields =
    [
        "partnerTrainId", "partnerTrainName", "aheadVehicleName", "behindVehicleName",
        "keptVehicles", "leavingVehicles", "note", "proving"
    ];

    internal const int MaximumPending = 256;
    const int MaximumName = 512;

    /// <summary>
    /// A default array fails, as does one with more than 256 rows. Ids must be unique: two rows
    /// sharing an Id leave Distinct with one entry against a length of 2, so the list fails.
    /// </summary>
    internal static bool Valid(ImmutableArray<StepConfirmationObservation> rows) =>
        !rows.IsDefault && rows.Length <= MaximumPending &&
        rows.All(Valid) && rows.Select(row => row.Id).Distinct().Count() == rows.Length;

    /// <summary>
    /// A note must be 1 to 128 characters of lowercase ASCII letters, digits or underscores. A
    /// proving row must carry exactly the running-proof note. An uncouple row has no partner, and
    /// both its kept and leaving counts must be at least 1. A couple row names a partner other than
    /// the train itself and carries no vehicle names or counts.
    /// </summary>
    static bool Valid(StepConfirmationObservation row) =>
        row is not null && row.Id != Guid.Empty && row.TrainId != Guid.Empty &&
        Name(row.TrainName) && row.SinceUtc != default && row.Note is null or { Length: > 0 and <= 128 } &&
        (row.Note is null || row.Note.All(static character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')) &&
        (row.Proving ? row.Note == "automation_step_proof_running" : true) &&
        row.Kind switch
        {
            "uncouple" => row.PartnerTrainId is null && row.PartnerTrainName is null &&
                OptionalName(row.AheadVehicleName) && OptionalName(row.BehindVehicleName) &&
                row.KeptVehicles is >= 1 && row.LeavingVehicles is >= 1,
            "couple" => row.PartnerTrainId is { } partner && partner != Guid.Empty && partner != row.TrainId &&
                Name(row.PartnerTrainName) && row.AheadVehicleName is null && row.BehindVehicleName is null &&
                row.KeptVehicles is null && row.LeavingVehicles is null,
            _ => false
        };

    /// <summary>
    /// A null, empty or whitespace name fails, as does one longer than 512 characters or one
    /// holding any control character.
    /// </summary>
    static bool Name(string value) => !string.IsNullOrWhiteSpace(value) &&
        value.Length <= MaximumName && !value.Any(char.IsControl);
    static bool OptionalName(string value) => value is null || Name(value);
}
