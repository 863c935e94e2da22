using RenvaTor.Presentation.FirstRun;

namespace NorraTia.App.Services;

/// <summary>
/// One pass over the phone-pairing diagnostic: what there is to show, and what
/// could not be decided.
/// </summary>
public sealed record FirstRunDiagnosticsRead(
    FirstRunReport Report, string Refusal, string LedgerNote);
