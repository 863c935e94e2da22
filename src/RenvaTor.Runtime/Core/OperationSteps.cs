namespace RenvaTor.Runtime.Core;

/// <summary>
/// The spellings and guard numbers the operation tree's combinator steps
/// share, kept off the interpreter loop so focused checks read the same
/// truth the loop dispatches on.
/// </summary>
public static class OperationSteps
{
    /// <summary>
    /// The configuration schema that holds these action names.
    /// </summary>
    public const int SchemaVersion = 35;

    /// <summary>The node kind that runs steps in order.</summary>
    public const string StepsKind = "Steps";

    /// <summary>The node kind that marks a position.</summary>
    public const string LabelKind = "Label";

    /// <summary>The node kind that jumps to a label.</summary>
    public const string GotoKind = "Goto";

    /// <summary>The node kind that runs its steps only when its condition holds.</summary>
    public const string SkipUnlessKind = "SkipUnless";

    /// <summary>The label field's spelling.</summary>
    public const string LabelField = "label";

    /// <summary>The jump target field's spelling.</summary>
    public const string ToField = "to";

    /// <summary>Backward jumps one run may take before the guard refuses.</summary>
    public const int GuardJumps = 250;

    /// <summary>The guard's window, milliseconds.</summary>
    public const int GuardWindowMs = 60000;

    /// <summary>The guard's own reason code.</summary>
    public const string GuardDiagnostic = "0x304A";

    /// <summary>The longest authorable label.</summary>
    public const int MaximumLabelLength = 256;

    /// <summary>The typed diagnostic for every malformed-tree refusal.</summary>
    public const string Invalid = "automation_tree_steps_invalid";

    /// <summary>
    /// Whether two visible labels name the same position: trimmed and
    /// ordinal equal past the exact ASCII fold. Nothing else folds: a
    /// fullwidth or combining spelling names a different label and fails.
    /// </summary>
    public static bool SameLabel(string jump, string label)
    {
        // Only ASCII A-Z fold, so the result depends on no culture and non-ASCII letters stay
        // distinct.
        static char Fold(char digit)
        {
            return digit is >= 'A' and <= 'Z' ? (char)(digit + ('a' - 'A')) : digit;
        }

        ArgumentNullException.ThrowIfNull(jump);
        ArgumentNullException.ThrowIfNull(label);
        // Surrounding whitespace is ignored: " Loop " and "loop" name the same label.
        string a = jump.Trim();
        string b = label.Trim();
        // Folding maps one char to one char, so differing lengths can never compare equal.
        if (a.Length != b.Length)
        {
            return false;
        }

        for (int index = 0; index < a.Length; index++)
        {
            if (Fold(a[index]) != Fold(b[index]))
            {
                return false;
            }
        }

        return true;
    }
}
