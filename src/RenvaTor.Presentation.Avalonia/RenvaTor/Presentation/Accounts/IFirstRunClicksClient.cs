/*
 * Hands a first-run click ledger over synchronously and returns nothing to the caller.
 */
using RenvaTor.Presentation.FirstRun;
using System.Collections.Concurrent;

namespace RenvaTor.Presentation.Accounts;

public interface IFirstRunClicksClient
{
    void ReportFirstRunClicks(FirstRunClickLedger ledger);
}
