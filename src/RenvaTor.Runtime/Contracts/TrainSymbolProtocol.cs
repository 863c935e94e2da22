namespace RenvaTor.Runtime.Contracts;

/// <summary>The native train-symbol command and display-state contract.</summary>
public static class TrainSymbolProtocol
{
    public const string SetAction = "train-symbol";

    public const int MaximumLength = 12;

    /// <summary>The operational-state key carrying the committed map.</summary>
    public const string OperationalKey = "nativeTrainSymbols";

    /// <summary>The current schema version for this field.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>The committed transfer/display ceiling.</summary>
    public const int MaximumSymbols = 4096;

    /// <summary>Twelve Unicode scalars can occupy 48 UTF-8 bytes. Add kind,
    /// lifecycle flags and the generous train-id bound for the authored worst case.</summary>
    public const int MaximumRowBytes = 172;

    /// <summary>
    /// A fixed 64 bytes plus one worst-case row per train, with the train count clamped to
    /// 0..MaximumSymbols. For example, 10 trains give 64 + 1720 = 1784; a negative count gives 64;
    /// anything above 4096 caps at 704576.
    /// </summary>
    public static int StateBytes(int trains) =>
        64
        + Math.Clamp(trains, 0, MaximumSymbols) * MaximumRowBytes;

    public const string Invalid = "train_symbol_invalid";
    public const string TrainUnknown = "train_symbol_train_unknown";
    public const string NotPermitted = "train_symbol_not_permitted";
    public const string Unavailable = "train_symbol_unavailable";

    public static string? Normalize(string? value) =>
        value?.Trim() is { Length: > 0 } normalized ? normalized : null;

    /// <summary>One conservative operator symbol grammar:
    /// letters/digits plus single internal spaces and compact railroad punctuation.
    /// It rejects surrogates, control characters and other punctuation.</summary>
    public static bool IsValid(string? symbol)
    {
        // Null passes, which is also what Normalize returns for blank input.
        if (symbol is null) return true;
        // Length counts UTF-16 chars, not scalars. Leading or trailing whitespace fails, so the
        // input must already be trimmed.
        if (symbol.Length is > MaximumLength or 0 || symbol != symbol.Trim()) return false;
        foreach (var character in symbol)
        {
            if (!char.IsLetterOrDigit(character) || char.IsSurrogate(character))
            {
                bool ascii = character is ' ' or '#' or '&' or '(' or ')'
                    or '+' or '-' or '.' or '/';
                if (!ascii) return false;
            }
        }
        // Single internal spaces are allowed; any run of two or more fails.
        return !symbol.Contains("  ", StringComparison.Ordinal);
    }
}
