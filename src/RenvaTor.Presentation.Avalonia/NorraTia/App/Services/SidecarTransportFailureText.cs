namespace NorraTia.App.Services;

/// <summary>
/// One sentence for every <c>x-renvator-failure-kind</c> this computer can name. Both transports
/// — the HTTP client and the named pipe — fail in their own vocabulary; everything that reads a
/// failure back to the operator goes through here, and a token added to
/// <c>SidecarTransportFailure</c> and left out of this map is a build failure, not a sentence that
/// falls back to the raw code.
/// </summary>
/// <remarks>
/// The surface — what this computer holds, and what it wants from the engine — is a parameter and
/// nothing else, so this class imports neither transport.
/// </remarks>
public static class SidecarTransportFailureText
{
    /// <summary>
    /// What one failure means for what it costs this step. A requirement for cost is not an inverse
    /// requirement for certainty: a macro which only reads must state that a failed read spent
    /// nothing, or the operator who retries it is performing a step they believe they skipped.
    /// </summary>
    enum Outcome
    {
        /// <summary>The engine was not reached: the command was not sent.</summary>
        NothingSent,

        /// <summary>The engine may have run the command.</summary>
        Uncertain,

        /// <summary>The engine completed the step and answered, but the answer could not be read here.</summary>
        AnswerUnusable,

        /// <summary>The engine answered and refused, with a status and no reason a computer can read.</summary>
        EngineRefused,
    }

    /// <remarks>A <c>record</c> for the value equality and the construction syntax — not for the deconstruction.</remarks>
    sealed record Fact(string Cause, Outcome Outcome, string? Remedy, bool SendLog);

    static readonly IReadOnlyDictionary<string, Fact> Facts = new Dictionary<string, Fact>(StringComparer.OrdinalIgnoreCase)
    {
        ["ue5_offline_or_unpaired"] = new("The engine is not reachable from this computer", Outcome.NothingSent, "Check that the engine is running and paired", SendLog: false),
        ["engine_offline_or_unpaired"] = new("The engine is not reachable from this computer", Outcome.NothingSent, "Check that the engine is running and paired", SendLog: false),
        ["bearer_target_mismatch"] = new("The credentials this computer holds were minted by a different engine", Outcome.NothingSent, "Pair with the engine you are operating", SendLog: false),
        ["unauthorized"] = new("The engine would not accept this computer's credentials, even after it paired again", Outcome.NothingSent, "Restart the engine and the app", SendLog: true),
        ["malformed_ack"] = new("The engine's answer could not be read", Outcome.AnswerUnusable, null, SendLog: false),
        ["transport_failure"] = new("The engine could not be reached, or its answer was lost on the way back", Outcome.Uncertain, "Check that the engine is running", SendLog: false),
        ["refused"] = new("The engine refused this step and gave no reason this computer could read", Outcome.EngineRefused, null, SendLog: false),
        ["pair_response_invalid"] = new("The engine's answer to this computer's request for credentials could not be read, and no credentials came back", Outcome.NothingSent, "Restart the engine and the app", SendLog: true),
        ["automation_pair_failed"] = new("This computer could not get credentials from the engine", Outcome.NothingSent, "Check that the engine is running and paired", SendLog: true),
        ["version_mismatch"] = new("This computer and the engine are built for different versions of the RenvaTor protocol", Outcome.NothingSent, "Update RenvaTor on this computer and on the machine running the engine", SendLog: false),
    };

    static readonly Fact UnexpectedOrigin = new(
        "The engine issued credentials of a kind this computer will not operate under",
        Outcome.NothingSent,
        "Restart the engine and the app",
        SendLog: true);

    internal const string HttpPrefix = "http_";
    internal const string PairStatusPrefix = "pair_status:";
    internal const string UnexpectedOriginPrefix = "unexpected_origin:";
    internal const string TransportPrefix = "transport_";
    internal const string VersionMismatchPrefix = "version_mismatch:";

    /// <summary>contract: <c>TransportFailureText_ContractTests.Every_pipe_failure_token_has_a_wording_the_fallback_cannot_supply</c></summary>
    internal static IEnumerable<string> Tokens => Facts.Keys;

    /// <summary>contract: <c>TransportFailureText_ContractTests.Every_composed_token_the_pipe_client_emits_has_its_form_recognised</c></summary>
    internal static IEnumerable<string> ComposedPrefixes => [HttpPrefix, PairStatusPrefix, TransportPrefix, UnexpectedOriginPrefix, VersionMismatchPrefix];
    const string VersionMismatchCode = "version_mismatch";

    /// <summary>
    /// The code and its detail, apart. The pipe client hands the executed plan one composed string;
    /// the protocol-written code is not a sentence and must not be shown as one.
    /// </summary>
    /// <remarks>
    /// The pipe client renders the code as <c>version_mismatch:&lt;local&gt;:&lt;remote&gt;</c> —
    /// two strongly-typed values, nothing free-form after the label. The separator defends that
    /// contract: a future <c>ToString()</c> that grows an English sentence must not be able to
    /// split itself at the first space and leave the executed plan and the event log describing
    /// different failures of the same connection.
    /// </remarks>
    public static void Split(string? reason, out string code, out string detail)
    {
        // A null, empty or blank reason yields an empty code and detail, and every caller reads a
        // zero-length code as "no failure this class names".
        if (string.IsNullOrWhiteSpace(reason))
        {
            code = string.Empty;
            detail = string.Empty;
            return;
        }
        var text = reason.Trim();

        // The version label is checked before the space split so its detail survives whole:
        // "version_mismatch:3:4" gives code "version_mismatch" and detail "3:4", even if the
        // detail later contains spaces.
        if (text.StartsWith(VersionMismatchPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // The code is rewritten to the bare key so it matches the entry in Facts. This is why
            // Owns needs no separate test for the version prefix.
            code = VersionMismatchCode;
            detail = text[VersionMismatchPrefix.Length..].Trim();
            return;
        }

        // Every other reason splits at its first space: "transport_failure timed out" gives code
        // "transport_failure" and detail "timed out". With no space, the whole trimmed text is the
        // code.
        var gap = text.IndexOf(' ');
        code = gap < 0 ? text : text[..gap];
        detail = gap < 0 ? string.Empty : text[(gap + 1)..].Trim();
    }

    public static bool Owns(string? reason)
    {
        Split(reason, out var code, out _);
        // A code counts as owned when it is an exact key in Facts or carries one of the composed
        // prefixes. Sentence must then return a sentence for it, not null.
        return code.Length > 0
            && (Facts.ContainsKey(code)
                || code.StartsWith(HttpPrefix, StringComparison.OrdinalIgnoreCase)
                || code.StartsWith(PairStatusPrefix, StringComparison.OrdinalIgnoreCase)
                || code.StartsWith(UnexpectedOriginPrefix, StringComparison.OrdinalIgnoreCase)
                || code.StartsWith(TransportPrefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether the sentence for this reason would say the engine may have been touched. Holding no
    /// credential at all is not listed: a computer that is not paired has sent nothing, on either
    /// transport, whatever the pipe client's name for that state is.
    /// </summary>
    public static bool OutcomeIsUnknown(string? reason, SidecarCallKind call)
    {
        Split(reason, out var code, out _);
        if (code.Length == 0)
        {
            return false;
        }
        if (code.StartsWith(HttpPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // HTTP codes are not in Facts. Their outcome comes from the status alone, so
            // "http_503" is unknown for a committing call and "http_409" never is.
            var outcome = Resolve(HttpOutcome(code), call);
            return outcome == Outcome.Uncertain || outcome == Outcome.AnswerUnusable;
        }
        Fact? fact = null;
        if (!Facts.TryGetValue(code, out fact))
        {
            // These fallbacks mirror the order in Sentence, so OutcomeIsUnknown and the sentence
            // shown never disagree about the same code.
            fact = code.StartsWith(PairStatusPrefix, StringComparison.OrdinalIgnoreCase) ? PairStatusFact(code[PairStatusPrefix.Length..])
                : code.StartsWith(UnexpectedOriginPrefix, StringComparison.OrdinalIgnoreCase) ? UnexpectedOrigin
                : code.StartsWith(TransportPrefix, StringComparison.OrdinalIgnoreCase) ? Facts["transport_failure"]
                : null;
        }
        if (fact is null)
        {
            return false;
        }
        var outcomeOfFact = Resolve(fact.Outcome, call);
        return outcomeOfFact == Outcome.Uncertain || outcomeOfFact == Outcome.AnswerUnusable;
    }

    public static string? Sentence(string? code, SidecarTransportSurface surface, SidecarCallKind call, Func<string, string?>? reasonSentence = null)
    {
        ArgumentNullException.ThrowIfNull(surface);
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }
        if (code.StartsWith(HttpPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return HttpSentence(code, surface, call, reasonSentence);
        }
        // The lookup matches the whole code and ignores case, so a code that still carries its
        // detail falls through to the prefix checks below.
        if (Facts.TryGetValue(code, out var fact))
        {
            return Compose(fact, surface, call);
        }
        if (code.StartsWith(PairStatusPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return Compose(PairStatusFact(code[PairStatusPrefix.Length..]), surface, call);
        }
        if (code.StartsWith(UnexpectedOriginPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return Compose(UnexpectedOrigin, surface, call);
        }
        if (code.StartsWith(TransportPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return Compose(Facts["transport_failure"], surface, call);
        }
        return null;
    }

    static Outcome Resolve(Outcome outcome, SidecarCallKind call)
    {
        // Only a committing call can leave the engine in an unknown state. For any other call an
        // uncertain failure is reported as nothing sent, so the operator may simply retry. Refused
        // and unreadable answers pass through unchanged.
        return call != SidecarCallKind.Committing && outcome == Outcome.Uncertain ? Outcome.NothingSent : outcome;
    }

    static string Compose(Fact fact, SidecarTransportSurface surface, SidecarCallKind call)
    {
        var resolved = Resolve(fact.Outcome, call);
        var consequence = resolved switch
        {
            Outcome.AnswerUnusable => surface.AnswerNotUsed,
            Outcome.Uncertain => surface.OutcomeUnknown,
            Outcome.EngineRefused => surface.EngineRefused,
            _ => surface.NothingWasSent,
        };
        // Shape: "<cause>, so <consequence>. <step>". The surface supplies the consequence text,
        // so the same fact reads correctly for each transport.
        return $"{fact.Cause}, so {consequence}. {Step(fact, surface, call, resolved)}";
    }

    static string Step(Fact fact, SidecarTransportSurface surface, SidecarCallKind call, Outcome resolved)
    {
        // A committing step whose result is unknown must not be told to retry blindly, since a
        // retry could run it twice. The surface's unknown-outcome step replaces the retry wording.
        if (call == SidecarCallKind.Committing && resolved is Outcome.Uncertain or Outcome.AnswerUnusable)
        {
            var committingRemedy = fact.Remedy == null ? surface.UnknownNextStep : fact.Remedy + ". " + surface.UnknownNextStep;
            return fact.SendLog ? committingRemedy + ", and send us the log if it repeats" : committingRemedy;
        }
        // With no remedy, the retry sentence stands alone and always asks for the log, because
        // nothing here explains the failure.
        return fact.Remedy == null
            ? surface.RetrySentence + ", and send us the log if it repeats"
            : fact.SendLog ? fact.Remedy + ", then " + surface.RetryLower + ", and send us the log if it repeats"
            : fact.Remedy + ", then " + surface.RetryLower;
    }

    static string? HttpSentence(string code, SidecarTransportSurface surface, SidecarCallKind call, Func<string, string?>? reasonSentence)
    {
        // Example: "http_409:stale_plan" gives status "409" and reason "stale_plan". Bare
        // "http_409" gives an empty reason.
        var body = code[HttpPrefix.Length..];
        var split = body.IndexOf(':');
        var status = ParseStatus(split < 0 ? body : body[..split]);
        var reason = split < 0 ? string.Empty : body[(split + 1)..].Trim();
        // A reason that is itself another "http_" code is not offered to the caller's wording, and
        // falls to the generic HTTP sentence.
        if (reason.Length > 0 && !reason.StartsWith(HttpPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var given = reasonSentence?.Invoke(reason);
            if (!string.IsNullOrEmpty(given))
            {
                // When the callback gives no usable sentence, the generic HTTP sentence below is
                // used instead.
                return status is null ? given : given + ". The engine sent that answer with HTTP " + status;
            }
        }
        var outcome = HttpOutcome(code);
        return Compose(new Fact(
            status is null ? "The engine answered with an error instead of taking this step" : "The engine answered with HTTP " + status + " instead of taking this step",
            outcome,
            null,
            SendLog: true), surface, call);
    }

    static Outcome HttpOutcome(string code)
    {
        var body = code[HttpPrefix.Length..];
        var split = body.IndexOf(':');
        var status = ParseStatus(split < 0 ? body : body[..split]);
        // Only a parsed 4xx status counts as a refusal that spent nothing. A 5xx, a missing status
        // or an unreadable status ("http_abc") may have followed work the engine already did, so
        // it is uncertain.
        return status is not null && int.TryParse(status, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var number) && number is >= 400 and < 500
            ? Outcome.EngineRefused
            : Outcome.Uncertain;
    }

    static Fact PairStatusFact(string statusText)
    {
        // Pairing never runs a step, so every pairing status is nothing sent, whatever the number.
        // An unreadable status only changes the cause wording.
        var status = ParseStatus(statusText);
        return new Fact(
            status is null ? "The engine would not give this computer credentials" : "The engine answered this computer's request for credentials with HTTP " + status + " and gave it none",
            Outcome.NothingSent,
            "Restart the engine and the app",
            SendLog: true);
    }

    static string? ParseStatus(string statusText)
    {
        // NumberStyles.None rejects signs, spaces and separators, and the range keeps 100–599. The
        // result is re-rendered, so "0409" is shown as "409" and "42" gives null.
        return int.TryParse(statusText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var status)
            && status is >= 100 and <= 599
                ? status.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null;
    }
}
