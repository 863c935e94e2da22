using System;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Presentation.FirstRun;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>
/// First-run timing read from the native product's OWN two sources, no second pairing and
/// no second session of this engine: the crew's milestones come back off the engine they are saved
/// in, and each choice they made comes off the desktop's local click ledger.
/// </summary>
/// <remarks>
/// A milestone the engine reports is passed to the projection AS REPORTED: never smoothed into
/// something kinder.
/// </remarks>
public sealed class NativeFirstRunDiagnostics(
    IUserAccountClient account,
    FirstRunClickLedger ledger,
    TimeZoneInfo? zone = null) : IFirstRunDiagnostics
{
    public async Task<FirstRunDiagnosticsRead> ReadAsync(CancellationToken cancellationToken = default)
    {
        // A client built before install milestones existed has no such read, and says
        // so rather than presenting an empty or dishonest report.
        if (account is not IInstallMilestonesClient installMilestones)
        {
            return new FirstRunDiagnosticsRead(
                null,
                "This version of the backend does not keep first-run milestones.",
                ledger.SaveFailure);
        }

        var outcome = await installMilestones
            .ReadInstallMilestonesAsync(cancellationToken)
            .ConfigureAwait(true);

        if (!outcome.Success)
        {
            // Known engine states get crew wording; any other code is shown as-is inside a retry
            // message.
            var message = outcome.ErrorMessage switch
            {
                "auth_required" or "account_unpaired" =>
                    "Sign in to see how long your first train took on this computer.",
                "account_disconnected" or "account_stopping" =>
                    "RenvaTor's engine is not running, so the milestones cannot be read. " +
                    "Open this page again once it is.",
                _ => "The first-run milestones could not be read just now (" +
                    outcome.ErrorMessage + "). Open this page again to retry.",
            };
            // A ledger save failure is reported alongside every outcome, including failed reads.
            return new FirstRunDiagnosticsRead(null, message, ledger.SaveFailure);
        }

        var report = FirstRunTiming.Compute(
            outcome.Milestones,
            ledger.Clicks,
            zone ?? TimeZoneInfo.Local);

        return new FirstRunDiagnosticsRead(report, null, ledger.SaveFailure);
    }
}
