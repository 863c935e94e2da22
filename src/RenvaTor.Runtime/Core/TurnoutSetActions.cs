/*
 * Names the two turnout-set actions, matched without regard to case, and checks whether a target
 * is a literal Guid.
 */
namespace RenvaTor.Runtime.Core;

public static class TurnoutSetActions
{
    public const int SchemaVersion = 33;
    public const string SetTurnoutSet = "SetTurnoutSet";
    public const string ClearTurnoutSet = "ClearTurnoutSet";

    public static bool IsTurnoutSetAction(string? action)
    {
        return action is not null && (
            action.Equals(SetTurnoutSet, StringComparison.OrdinalIgnoreCase) ||
            action.Equals(ClearTurnoutSet, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsLiteralTarget(string target)
    {
        // Unparseable text or Guid.Empty gives false.
        return Guid.TryParse(target, out var id) && id != Guid.Empty;
    }
}
