/*
 * Holds one automation rule action as an immutable record: an action word, a target id, and
 * optional payload properties used by the different action kinds (train, speed, hold key, turnout,
 * switch state, aspect, counter, loco function, uncouple, turntable). Static predicates classify
 * action words and check payload values against the constants declared here. They keep no state
 * and can be called in any order. Action-word checks ignore case, while most payload-word checks
 * use exact, case-sensitive constant patterns, so "on" is not a switch state but "setswitch" is a
 * SetSwitch action.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Being a record, equality compares every property value, so two actions with the same words and
/// ids but a different HoldKey are unequal.
/// </summary>
internal sealed record NativeAutomationRuleAction(
    string ActionType,
    Guid TargetId)
{
    /// <summary>
    /// Defaults to an empty string rather than null, like the other string payloads here.
    /// </summary>
    internal string AuthoredActionJson { get; init; } = "";

    internal Guid? TrainId { get; init; }

    internal bool EveryScheduleRun { get; init; }

    internal int? SpeedStep { get; init; }

    internal NativeRuleExpression? SpeedExpression { get; init; }

    internal string SpeedExpressionText { get; init; } = "";

    internal string HoldKey { get; init; } = "";

    internal string RouteClaimKey { get; init; } = "";

    /// <summary>
    /// Counts UTF-16 code units, not runes, because IsHoldKey tests value.Length. For example, 64
    /// characters outside the Basic Multilingual Plane use 128 units and pass, but 65 of them use
    /// 130 and fail.
    /// </summary>
    internal const int MaximumHoldKeyLength = 128;

    internal const string SetSwitch = "SetSwitch";
    internal const string PressPushButton = "PressPushButton";

    internal const string SwitchOn = "On";
    internal const string SwitchOff = "Off";
    internal const string SwitchToggle = "Toggle";

    /// <summary>
    /// The predicates that compare action words call Equals on the argument, so a null action
    /// throws instead of returning false.
    /// </summary>
    internal static bool IsSignalHoldAction(string action)
    {
        return action.Equals("HoldSignal", StringComparison.OrdinalIgnoreCase)
            || action.Equals("ReleaseSignal", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsSetTurnoutPosition(string action)
    {
        return action.Equals("SetTurnoutPosition", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsRouteAction(string action)
    {
        return action.Equals("ActivateRoute", StringComparison.OrdinalIgnoreCase)
            || action.Equals("DeactivateRoute", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsSetSwitch(string action)
    {
        return action.Equals(SetSwitch, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsPressPushButton(string action)
    {
        return action.Equals(PressPushButton, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for either panel control action, SetSwitch or PressPushButton, matched without regard
    /// to case.
    /// </summary>
    internal static bool IsControlAction(string action)
    {
        return IsSetSwitch(action) || IsPressPushButton(action);
    }

    /// <summary>
    /// Uses exact constant patterns, so "On", "Off" and "Toggle" pass, while "on" or null return
    /// false.
    /// </summary>
    internal static bool IsSwitchState(string value)
    {
        return value is SwitchOn or SwitchOff or SwitchToggle;
    }

    internal static bool IsSetSignalAspect(string action)
    {
        return action.Equals(SetSignalAspect, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts 1 to MaximumAspectLength (64) UTF-16 units. Inner spaces are allowed, so "Stop And
    /// Proceed" passes.
    /// </summary>
    internal static bool IsAspectWord(string? value)
    {
        if (value is null || value.Length is < 1 or > MaximumAspectLength)
        {
            return false;
        }

        // Trim changes the length only when there is leading or trailing whitespace. Comparing
        // lengths rejects " Stop" without allocating a list of the whitespace characters.
        if (value.Trim().Length != value.Length)
        {
            return false;
        }

        // Checks each UTF-16 unit on its own, so any surrogate half is rejected. Characters
        // outside the Basic Multilingual Plane therefore fail here even though IsHoldKey accepts
        // them.
        foreach (var character in value)
        {
            var category = char.GetUnicodeCategory(character);
            if (
                category is UnicodeCategory.Control or UnicodeCategory.Surrogate
                    or UnicodeCategory.Format or UnicodeCategory.LineSeparator
                    or UnicodeCategory.ParagraphSeparator
                    or UnicodeCategory.OtherNotAssigned
            )
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Unlike the payload words, this comparison ignores case, so "calculated" also selects the
    /// computed aspect.
    /// </summary>
    internal static bool IsCalculatedAspect(string? value)
    {
        return value is not null
            && value.Equals(CalculatedAspect, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsCounterStep(string action)
    {
        return action.Equals(IncrementCounter, StringComparison.OrdinalIgnoreCase)
            || action.Equals(DecrementCounter, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsSetCounter(string action)
    {
        return action.Equals(SetCounter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts whole numbers from 1 to int.MaxValue. For example, 2.5 fails the Truncate test
    /// (Truncate gives 2), 0 fails the lower bound, and 3.0 passes.
    /// </summary>
    internal static bool IsCounterAmount(decimal value)
    {
        return value == decimal.Truncate(value)
            && value >= decimal.One
            && value <= int.MaxValue;
    }

    /// <summary>
    /// Allows zero and negatives but stays within the int range, so a value that passes can be cast
    /// to int without overflow.
    /// </summary>
    internal static bool IsCounterValue(decimal value)
    {
        return value == decimal.Truncate(value)
            && value >= int.MinValue
            && value <= int.MaxValue;
    }

    internal static bool IsSetLocoFunction(string action)
    {
        return action.Equals(SetLocoFunction, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same words as IsSwitchState plus Momentary, still case-sensitive.
    /// </summary>
    internal static bool IsLocoFunctionMode(string value)
    {
        return value is SwitchOn or SwitchOff or SwitchToggle or FunctionMomentary;
    }

    /// <summary>
    /// Accepts F0 through F68 inclusive. The decimal form lets 4.0 pass while 4.5 fails.
    /// </summary>
    internal static bool IsLocoFunctionNumber(decimal value)
    {
        return value == decimal.Truncate(value)
            && value >= 0m
            && value <= MaximumFunctionNumber;
    }

    /// <summary>
    /// Function names follow the same length and character rules as aspect words.
    /// </summary>
    internal static bool IsLocoFunctionName(string? value)
    {
        return IsAspectWord(value);
    }

    /// <summary>
    /// Accepts 1 ms up to 3,600,000 ms (one hour). Zero is rejected, unlike the delay range.
    /// </summary>
    internal static bool IsMomentaryMilliseconds(decimal value)
    {
        return value == decimal.Truncate(value)
            && value >= decimal.One
            && value <= MaximumMomentaryMilliseconds;
    }

    /// <summary>
    /// Accepts 0 up to 86,400,000 ms (24 hours). Zero is a valid delay.
    /// </summary>
    internal static bool IsDelayMilliseconds(decimal value)
    {
        return value == decimal.Truncate(value)
            && value >= decimal.Zero
            && value <= MaximumDelayMilliseconds;
    }

    /// <summary>
    /// Matches exactly one of the four member words, with case significant.
    /// </summary>
    internal static bool IsLocoFunctionMembers(string value)
    {
        return value is MembersLeadOnly or MembersRearOnly
            or MembersAllUnits or MembersForwardFunction;
    }

    /// <summary>
    /// True for StartSchedule and for both route actions, ActivateRoute and DeactivateRoute.
    /// </summary>
    internal static bool TakesStartBlockTrain(string action)
    {
        return action.Equals("StartSchedule", StringComparison.OrdinalIgnoreCase)
            || IsRouteAction(action);
    }

    /// <summary>
    /// Uses exact ordinal equality, so only "StartBlock" with this casing matches.
    /// </summary>
    internal static bool IsTrainSource(string value)
    {
        return value == TrainSourceStartBlock;
    }

    /// <summary>
    /// Covers all four lock and unlock words for block entry and exit. LocksBlockEnd narrows this
    /// to the two lock words, and IsBlockEntryLockAction narrows it to the entry pair.
    /// </summary>
    internal static bool IsBlockEndLockAction(string action)
    {
        return action.Equals(LockBlockEntry, StringComparison.OrdinalIgnoreCase)
            || action.Equals(UnlockBlockEntry, StringComparison.OrdinalIgnoreCase)
            || action.Equals(LockBlockExit, StringComparison.OrdinalIgnoreCase)
            || action.Equals(UnlockBlockExit, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool LocksBlockEnd(string action)
    {
        return action.Equals(LockBlockEntry, StringComparison.OrdinalIgnoreCase)
            || action.Equals(LockBlockExit, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsBlockEntryLockAction(string action)
    {
        return action.Equals(LockBlockEntry, StringComparison.OrdinalIgnoreCase)
            || action.Equals(UnlockBlockEntry, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsUncoupleTrain(string action)
    {
        return action.Equals(UncoupleTrain, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsSetLocoFunctionOnAll(string action)
    {
        return action.Equals(SetLocoFunctionOnAll, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsUncoupleEnd(string value)
    {
        // Accepts only the two end words, RightBottom and LeftTop, with case significant.
        return value is UncoupleEndRightBottom or UncoupleEndLeftTop;
    }

    internal static bool IsUncoupleCut(string value)
    {
        return value is UncoupleCutFirstEngine or UncoupleCutEngineGroup
            or UncoupleCutFirstVehicle;
    }

    /// <summary>
    /// Narrower than IsLocoFunctionMode: Toggle and Momentary are not accepted for the all-units
    /// action.
    /// </summary>
    internal static bool IsSetLocoFunctionOnAllMode(string value)
    {
        return value is SwitchOn or SwitchOff;
    }

    internal static bool IsReleasePushButton(string action)
    {
        return action.Equals(ReleasePushButton, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsMoveTurntable(string action)
    {
        return action.Equals(MoveTurntable, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for ReleasePushButton or MoveTurntable.
    /// </summary>
    internal static bool IsPanelAndTurntableAction(string action)
    {
        return IsReleasePushButton(action) || IsMoveTurntable(action);
    }

    /// <summary>
    /// Unlike IsAspectWord, this decodes whole runes. A valid surrogate pair counts as one
    /// character and is accepted, while whitespace anywhere in the key, including inside it, is
    /// rejected.
    /// </summary>
    internal static bool IsHoldKey(string? value)
    {
        if (value is null || value.Length is < 1 or > MaximumHoldKeyLength)
        {
            return false;
        }

        var remaining = value.AsSpan();
        while (!remaining.IsEmpty)
        {
            // A lone or reversed surrogate makes decoding report invalid data rather than Done,
            // which rejects the key. Any other status, such as needing more data at the end, is
            // also rejected.
            if (Rune.DecodeFromUtf16(remaining, out var rune, out var consumed)
                != OperationStatus.Done)
            {
                return false;
            }

            if (Rune.IsWhiteSpace(rune))
            {
                return false;
            }

            // A Rune is never a surrogate, so this category test excludes control, format,
            // separator and unassigned code points. The Surrogate case can only match through the
            // decoding step above.
            var category = Rune.GetUnicodeCategory(rune);
            if (
                category is UnicodeCategory.Control or UnicodeCategory.Surrogate
                    or UnicodeCategory.Format or UnicodeCategory.LineSeparator
                    or UnicodeCategory.ParagraphSeparator
                    or UnicodeCategory.OtherNotAssigned
            )
            {
                return false;
            }

            // consumed is 1 for a BMP character and 2 for a surrogate pair, so the loop always
            // advances and ends.
            remaining = remaining[consumed..];
        }

        return true;
    }

    internal TurnoutIdentity? TurnoutId { get; init; }

    internal TurnoutPosition? TurnoutPosition { get; init; }

    internal string SwitchState { get; init; } = "";

    internal string SignalAspect { get; init; } = "";

    internal const string SetSignalAspect = "SetSignalAspect";
    internal const string CalculatedAspect = "Calculated";
    internal const int MaximumAspectLength = 64;

    internal const string IncrementCounter = "IncrementCounter";
    internal const string DecrementCounter = "DecrementCounter";
    internal const string ResetCounter = "ResetCounter";
    internal const string SetCounter = "SetCounter";

    /// <summary>
    /// Defaults to 1, the smallest amount IsCounterAmount accepts, so an increment or decrement
    /// without an explicit amount steps by one.
    /// </summary>
    internal int CounterAmount { get; init; } = 1;

    /// <summary>
    /// Null means no value was set, which is distinct from a value of 0.
    /// </summary>
    internal int? CounterValue { get; init; }

    internal const string SetLocoFunction = "SetLocoFunction";

    /// <summary>
    /// These are aliases of the switch-state words, so loco function modes share the same text as
    /// switch states.
    /// </summary>
    internal const string FunctionOn = SwitchOn;
    internal const string FunctionOff = SwitchOff;
    internal const string FunctionToggle = SwitchToggle;
    internal const string FunctionMomentary = "Momentary";

    internal const int MaximumFunctionNumber = 68;
    internal const int MaximumMomentaryMilliseconds = 3_600_000;
    internal const int MaximumDelayMilliseconds = 86_400_000;

    internal const int LocoFunctionsSchemaVersion = 23;

    internal int? LocoFunctionNumber { get; init; }

    internal string LocoFunctionName { get; init; } = "";

    internal string LocoFunctionMode { get; init; } = "";

    /// <summary>
    /// Kept separately from LocoFunctionMode, so the mode word and this flag can be set
    /// independently.
    /// </summary>
    internal bool LocoFunctionMomentary { get; init; }

    internal string LocoFunctionMomentaryPath { get; init; } = "";

    internal string LocoFunctionMembers { get; init; } = "";

    internal string UncoupleEnd { get; init; } = "";

    internal string UncoupleCut { get; init; } = "";

    internal const int LocoFunctionMembersSchemaVersion = 26;

    internal const string MembersLeadOnly = "LeadOnly";
    internal const string MembersRearOnly = "RearOnly";
    internal const string MembersAllUnits = "AllUnits";
    internal const string MembersForwardFunction = "ForwardFunction";

    /// <summary>
    /// The number takes priority over the name. For example, LocoFunctionNumber 5 gives "F5"
    /// regardless of LocoFunctionName. Formatting uses the invariant culture, so the digits never
    /// depend on the local culture. With no number the name is returned, which may be an empty
    /// string.
    /// </summary>
    internal string LocoFunctionLabel
    {
        get
        {
            return LocoFunctionNumber is { } number
                ? "F" + number.ToString(CultureInfo.InvariantCulture)
                : LocoFunctionName;
        }
    }

    internal const int StartBlockTrainSchemaVersion = 24;

    internal const string TrainSourceStartBlock = "StartBlock";

    internal const string LockBlockEntry = "LockBlockEntry";
    internal const string UnlockBlockEntry = "UnlockBlockEntry";
    internal const string LockBlockExit = "LockBlockExit";
    internal const string UnlockBlockExit = "UnlockBlockExit";

    /// <summary>
    /// Set alongside TakesStartBlockTrain actions to say that the train comes from the start block
    /// rather than from TrainId.
    /// </summary>
    internal bool TrainFromStartBlock { get; init; }

    internal string BlockEndWord { get; init; } = "";

    internal const int TrainControlSchemaVersion = 29;

    internal const string UncoupleTrain = "UncoupleTrain";
    internal const string SetLocoFunctionOnAll = "SetLocoFunctionOnAll";

    internal const string UncoupleEndRightBottom = "RightBottom";
    internal const string UncoupleEndLeftTop = "LeftTop";
    internal const string UncoupleCutFirstEngine = "FirstEngine";
    internal const string UncoupleCutEngineGroup = "EngineGroup";
    internal const string UncoupleCutFirstVehicle = "FirstVehicle";

    internal const int PanelAndTurntableSchemaVersion = 31;
    internal const string ReleasePushButton = "ReleasePushButton";
    internal const string MoveTurntable = "MoveTurntable";

    internal int? TurntableExit { get; init; }

    internal int? TurntableTrack { get; init; }

    internal int? SeparateBoundary { get; init; }

    /// <summary>
    /// A string, unlike the integer SeparateBoundary, with an empty default.
    /// </summary>
    internal string SeparateCount { get; init; } = "";

    /// <summary>
    /// JoinPartnerId and JoinPartnerBlockId are both nullable Guids, so either one can be absent
    /// independently.
    /// </summary>
    internal Guid? JoinPartnerId { get; init; }

    internal Guid? JoinPartnerBlockId { get; init; }

    internal string Confirmation { get; init; } = "";

    /// <summary>
    /// Nullable, so an action can carry no correlation id.
    /// </summary>
    internal Guid? RunningCorrelation { get; init; }
}
