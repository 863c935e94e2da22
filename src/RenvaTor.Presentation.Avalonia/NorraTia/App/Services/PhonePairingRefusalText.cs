namespace NorraTia.App.Services;

/// <summary>
/// The words the desktop shows for a phone-pairing request that did not get a
/// code, kept as plain text apart from the UI.
/// </summary>
/// <remarks>
/// These answer "what do I do now?", so they say what to do, not merely what
/// failed. Some cases look identical before and after
/// (account_cleanup_failed, account_outcome_uncertain)
/// and the difference tells the dispatcher whether to retry or go and look.
/// </remarks>
public static class PhonePairingRefusalText
{
    /// <summary>
    /// MessageBox is one-way: if we have promised the user the code will expire
    /// on its own, we have to make that true.
    /// </summary>
    public static string Rejected(string what, bool takenBack) =>
        takenBack
            ? what
            : what + " This desktop could not take the unused code back; it was not shown to anyone and will expire on its own.";

    /// <summary>
    /// Why a 201 body is not a code to show.
    /// </summary>
    public static class Malformed
    {
        /// <summary>
        /// Each constant names one reason a successful response still gives nothing fit to show.
        /// </summary>
        public const string NoCode =
            "The backend issued no pairing code.";

        public const string NoHost =
            "The backend issued a code without an address for a phone to reach.";

        public const string NoAuthority =
            "The backend issued a code without the exact train, session and role a phone has to be held to.";

        public const string WrongRole =
            "The backend issued a code for a different crew role.";

        public const string WrongTrain =
            "The backend issued a code for a different train.";

        /// <summary>
        /// Two fingerprints for one address leave no single certificate to pin to, so the code is
        /// refused.
        /// </summary>
        public const string ConflictingCertificates =
            "The backend issued two different certificate fingerprints for the same address.";

        /// <summary>
        /// An https code is shown only once it can be pinned to a complete certificate.
        /// </summary>
        public const string IncompleteTls =
            "The backend issued an https code without a complete certificate to pin it to.";

        public const string InvalidFingerprint =
            "The backend issued an unreadable certificate fingerprint.";

        /// <summary>
        /// An http code should carry no certificate data; if both appear, neither can be relied on.
        /// </summary>
        public const string ContradictoryTls =
            "The backend issued a plain-http code carrying certificate data, which cannot both be true.";

        /// <summary>
        /// The protocol text is shown as received, inside parentheses, so the dispatcher can see
        /// what was offered.
        /// </summary>
        public static string UnsupportedProtocol(string protocol) =>
            $"The backend issued a code for a connection this head does not speak ({protocol}).";
    }

    /// <summary>
    /// Reasons not listed still reach the dispatcher, quoted in parentheses. An empty or null
    /// reason gets the same generic text, so an empty reason code is never printed.
    /// </summary>
    public static string Describe(string? reason) => reason switch
    {
        "phone_listener_unconfigured" =>
            "This desktop is not serving phone throttles, so there is nowhere for a phone to connect. "
            + "Turn them on in Settings and restart RenvaTor.",
        "pairing_capacity" =>
            "This desktop is already holding as many unused codes as it will. Wait for one to expire, "
            + "or use a code already shown.",
        "pairing_closed" =>
            "Pairing is closed on this desktop right now.",
        "pairing_signer_unavailable" =>
            "This desktop cannot sign a pairing code at the moment, so it will not issue one.",
        "native_physical_control_claim_required" =>
            "Take control of the layout before handing a throttle to a phone.",
        "train_no_engine" =>
            "This train has no engine. Add a locomotive to it to drive it.",
        "auth_required" or "invalid_bearer" =>
            "Sign in before creating a code for a phone.",
        "auth_account_changed" =>
            "The signed-in account or the selected layout changed while the code was being created, "
            + "so no code was issued.",
        "organization_layout_selection_changed" =>
            "The selected organization or layout changed, so no code was issued.",
        "account_unpaired" =>
            "This desktop lost its own connection to the backend, so no code was issued.",
        "account_disconnected" =>
            "The backend disconnected, so no code was issued.",
        "account_busy" =>
            "This desktop is finishing another operation. Try again in a moment.",
        "account_cloud_not_configured" =>
            "This copy of RenvaTor has no cloud service configured, so it cannot issue a crew code.",
        "account_stopping" =>
            "RenvaTor is shutting down, so no code was issued.",
        "account_storage_unavailable" =>
            "This computer's RenvaTor folder could not be written, so no code was issued.",
        "account_cleanup_failed" =>
            "The code request did not finish cleanly. Check Crew Management before handing a phone out.",
        "account_outcome_uncertain" =>
            "This desktop did not hear back in time. A code may have been created; check Crew Management "
            + "before trying again.",
        "phone_pairing_request_invalid" =>
            "This desktop asked for a code in a way the backend would not accept.",
        "account_payload_invalid" =>
            "The backend's answer could not be read, so no code is being shown.",
        // The head's own diagnostic has no code behind it, so do not print one.
        "pairing_unavailable" =>
            "The backend would not issue a code, and gave no reason.",
        "" or null =>
            "The code could not be created, and this desktop was not told why.",
        _ => $"The code could not be created ({reason})."
    };
}
