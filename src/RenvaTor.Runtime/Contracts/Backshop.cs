/*
 * Defines two immutable positional records that hold work item and session data and compare by
 * value; their time fields stay plain strings, not parsed dates.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudBackshopWorkItem(Guid Id, string PublicId, string Title, string Description, string Status, string ProjectName, string AssetName, string LocationName, string DueAtUtc, int? EffortEstimateMinutes, string MaterialReadiness);
public sealed record CloudBackshopSession(Guid Id, string PublicId, string Title, string Kind, string Status, string StartsAtUtc, string EndsAtUtc, string LocationName, int SignupCount);
