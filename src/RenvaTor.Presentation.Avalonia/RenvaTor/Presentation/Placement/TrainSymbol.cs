/*
 * Decides whether an actor may change train symbols and supplies the text shown while editing a
 * symbol. TrainSymbolActor yields no refusal, or the token "train_symbol_not_permitted".
 * TrainTagText.Refusal turns that token and the other refusal tokens into sentences, and quotes
 * any token it does not recognize.
 */
namespace RenvaTor.Presentation.Placement;

/// <summary>Who is typing the symbol, and whether that person may change it.</summary>
public sealed record TrainSymbolActor(bool IsSessionOwner, string? SessionRole = null, string? OrganizationRole = null)
{
    /// <summary>
    /// Role checks trim the role and ignore case: " dispatcher " passes, "Dispatchers" does not,
    /// and a null role never passes.
    /// </summary>
    public bool MayChangeSymbols =>
        IsSessionOwner
        || string.Equals(SessionRole?.Trim(), "Dispatcher", StringComparison.OrdinalIgnoreCase)
        || string.Equals(OrganizationRole?.Trim(), "Owner", StringComparison.OrdinalIgnoreCase);

    /// <summary>Null when the actor may change symbols.</summary>
    public string? Refusal => MayChangeSymbols ? null : "train_symbol_not_permitted";
}

/// <summary>
/// What a train's on-layout tag says. One place so it reads the same everywhere: a symbol when the train
/// has one, its name when it does not.
/// </summary>
public static class TrainTagText
{
    public const string Watermark = "Symbol, like BOHA";

    public const string Hint =
        "Enter saves. Escape cancels. Leave it empty to show the train's name.";

    /// <summary>
    /// A null symbol means the train has none yet. For example, "BOHA" gives "Change symbol
    /// (BOHA)...".
    /// </summary>
    public static string MenuHeader(string? symbol) =>
        symbol is null ? "Add symbol..." : "Change symbol (" + symbol + ")...";

    public static string Title(string name) => "Symbol for " + name;

    /// <summary>
    /// A null symbol means the symbol was cleared, so the message says the tag falls back to the
    /// name.
    /// </summary>
    public static string Saved(string name, string? symbol) =>
        symbol is null
            ? name + " no longer has a symbol. Its tag shows its name."
            : name + " now runs as " + symbol + ".";

    /// <summary>
    /// Several tokens share one sentence. An unrecognized token is quoted as it stands: "x" ends
    /// the message with "The railroad said x.", and null gives "said nothing."
    /// </summary>
    public static string Refusal(string? token) => token switch
    {
        "train_symbol_not_permitted" =>
            "Only the dispatcher, the session owner or the railroad's owner can change a train's symbol. Ask one of them to change it.",
        "train_symbol_invalid" =>
            "A symbol is up to 12 letters, digits and spaces, with - . / # & + ( ) allowed. Change it and press Enter.",
        "train_symbol_train_unknown" =>
            "This train is not on the railroad now, so its symbol was not changed. Press Escape and look at the board again.",
        "native_ctc_no_live_runtime" or "train_symbol_unavailable" =>
            "The layout is not running, so the symbol was not changed. Start running the layout, then set the symbol.",
        "native_physical_control_inactive" or "physical_dispatch_begin_required" or "native_physical_dispatch_not_begun" =>
            "The physical railroad is not being dispatched from this computer, so the symbol was not changed. Start driving, then set it.",
        "native_physical_dispatch_owner_changed" =>
            "Another operator is running this session, so the symbol was not changed. Ask them to set it.",
        "simulation_session_changed" or "physical_dispatch_revision_changed" or "physical_dispatch_changed" =>
            "The railroad changed while you were typing, so the symbol was not saved. Press Enter to save it now.",
        "account_busy" or "simulation_busy" =>
            "RenvaTor was finishing another action, so the symbol was not saved. Press Enter to save it now.",
        "simulation_session_ended" or "simulation_session_paused" =>
            "The session has ended, so the symbol was not changed.",
        _ => "The symbol was not changed. The railroad said " + (token ?? "nothing") + ".",
    };
}
