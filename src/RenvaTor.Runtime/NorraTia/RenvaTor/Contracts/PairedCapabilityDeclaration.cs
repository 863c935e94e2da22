namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// Declared capability intersection stored for one paired sidecar.
/// </summary>
public sealed record PairedCapabilityDeclaration
{
    /// <summary>Declaration that a pairing has not been discovered yet.</summary>
    public static PairedCapabilityDeclaration Undeclared { get; } =
        new(PairedCapabilityDeclarationState.Undeclared, CapabilitySet.Empty);

    /// <summary>Stored declaration could not be read safely.</summary>
    public static PairedCapabilityDeclaration Unreadable { get; } =
        new(PairedCapabilityDeclarationState.Unreadable, CapabilitySet.Empty);

    /// <summary>
    /// The constructor is private, so every instance comes from Undeclared, Unreadable or Declared.
    /// State and Tokens therefore always match: only Declared carries tokens, and Supports returns
    /// false for both other states whatever they hold.
    /// </summary>
    private PairedCapabilityDeclaration(
        PairedCapabilityDeclarationState state,
        CapabilitySet tokens)
    {
        State = state;
        Tokens = tokens;
    }

    /// <summary>Declaration state.</summary>
    public PairedCapabilityDeclarationState State { get; }

    /// <summary>Declared tokens; empty unless <see cref="State"/> is Declared.</summary>
    public CapabilitySet Tokens { get; }

    /// <summary>Creates a successful declaration.</summary>
    public static PairedCapabilityDeclaration Declared(
        IEnumerable<string> tokens) =>
        new(PairedCapabilityDeclarationState.Declared, CapabilitySet.From(tokens));

    /// <summary>True only for a successful declaration containing the token.</summary>
    public bool Supports(string token) =>
        State is PairedCapabilityDeclarationState.Declared
        && Tokens.Contains(token);
}
