/*
 * Holds checked facts about one requested turnout move and turns them into a rule-expression
 * context. The constructor rejects inconsistent lock facts by throwing while Point is initialized.
 * ToContext exposes the facts under a single "turnout" record and leaves out keys whose value is
 * unknown. SameLock compares two fact sets.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeTurnoutMovementFacts(
    TurnoutIdentity point,
    TurnoutPosition requested,
    bool? locked,
    bool lockOwnerKnown,
    Guid? lockedByRoute)
{
    /// <summary>
    /// Accepts only a valid point, a Normal or Reverse request and a route id that is not
    /// Guid.Empty (null is allowed). A known route owner requires locked to be true, and an unknown
    /// owner requires a null route id. For example, lockOwnerKnown true with a route id and locked
    /// false throws InvalidDataException, while lockOwnerKnown false, no route and locked null
    /// passes.
    /// </summary>
    internal TurnoutIdentity Point { get; } = point.IsValid && requested is TurnoutPosition.Normal or TurnoutPosition.Reverse &&
        lockedByRoute != Guid.Empty &&
        (!lockOwnerKnown || !lockedByRoute.HasValue || locked is true) &&
        (lockOwnerKnown || !lockedByRoute.HasValue)
            ? point
            : throw new InvalidDataException("turnout_movement_facts_invalid");
    internal TurnoutPosition Requested { get; } = requested;
    internal bool? Locked { get; } = locked;
    internal bool LockOwnerKnown { get; } = lockOwnerKnown;
    internal Guid? LockedByRoute { get; } = lockedByRoute;
    internal SwitchOccupancy Switch { get; init; } = SwitchOccupancy.None;
    /// <summary>
    /// Compares every lock field, but of Switch only FailSafeOccupied and OccupancyKnown, so facts
    /// differing only in HasDetector still count as the same lock.
    /// </summary>
    internal bool SameLock(NativeTurnoutMovementFacts? other) =>
        other is not null && Point == other.Point && Requested == other.Requested && Locked == other.Locked &&
        LockOwnerKnown == other.LockOwnerKnown && LockedByRoute == other.LockedByRoute &&
        Switch.FailSafeOccupied == other.Switch.FailSafeOccupied && Switch.OccupancyKnown == other.Switch.OccupancyKnown;
    internal NativeRuleExpressionContext ToContext(DateTimeOffset operatingTimeUtc)
    {
        // Keys are case-insensitive, so a rule may read "requestedposition" as well as
        // "requestedPosition".
        var turnout = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = NativeRuleExpressionValue.String(Point.ToString()),
            ["requestedPosition"] = NativeRuleExpressionValue.String(Requested.ToString()),
            ["hasDetector"] = NativeRuleExpressionValue.Boolean(Switch.HasDetector),
            ["occupied"] = NativeRuleExpressionValue.Boolean(Switch.FailSafeOccupied),
            ["occupancyKnown"] = NativeRuleExpressionValue.Boolean(Switch.OccupancyKnown)
        };
        // An unknown lock state leaves the "locked" key absent instead of storing false.
        if (Locked is not null) turnout["locked"] = NativeRuleExpressionValue.Boolean(Locked.Value);
        // With a known owner the key is always present, as the "D" hyphenated route id or as Null
        // when no route holds the lock. With an unknown owner it is absent.
        if (LockOwnerKnown)
            turnout["lockedByRoute"] = LockedByRoute is { } lockedByRoute ? NativeRuleExpressionValue.String(lockedByRoute.ToString("D"))
                : NativeRuleExpressionValue.Null;
        return NativeRuleExpressionContext.Create(NativeRuleExpressionValue.Record(
            [new KeyValuePair<string, NativeRuleExpressionValue>("turnout", NativeRuleExpressionValue.Record(turnout))]), operatingTimeUtc);
    }
}
