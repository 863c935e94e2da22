using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The landing's reads: once an account is signed in, its organizations and the organization files
/// it lands on are read, once for that account (ApplyCurrent drops both when the account changes);
/// the organization page's Refresh reads them again. The Loading page holds until the files are read
/// or a read fails (IsLandingPending), then the page shows the organization, or the summary of an
/// open layout.
/// </summary>
public sealed partial class UserAccountViewModel
{
    private bool landingRead;
    private IAsyncRelayCommand? refreshOrganizationsCommand;

    /// <summary>Reads the account's organizations, then its organization files, again.</summary>
    public IAsyncRelayCommand RefreshOrganizationsCommand => refreshOrganizationsCommand ??=
        new AsyncRelayCommand(ReadLandingAsync, () => CanReadLanding);

    /// <summary>The organizations could not be read: why, in words.</summary>
    public string OrganizationsMessage => organizationsError is { Length: > 0 } reason ? FriendlyOrganizationsReason(reason) : "";

    public bool HasOrganizationsMessage => OrganizationsMessage.Length > 0;

    private bool CanReadLanding => IsSignedIn && !IsPackageOperator && !organizationsBusy && CanRefreshFiles;

    /// <summary>Starts the landing's reads for a signed-in account that has not had them.</summary>
    private void BeginLandingRead()
    {
        if (IsStopping || landingRead || !CanReadLanding)
        {
            return;
        }
        landingRead = true;
        _ = ReadLandingAsync();
    }

    private async Task ReadLandingAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        landingRead = true;
        UserAccountObservation requested = observation;
        organizationsBusy = true;
        NotifyState();
        UserOrganizationsResult result;
        try
        {
            result = await client.GetOrganizationsAsync(stop.Token);
        }
        catch (OperationCanceledException)
        {
            result = new UserOrganizationsResult(false, requested.Snapshot, [], "account_stopping");
        }
        catch (Exception)
        {
            result = new UserOrganizationsResult(false, requested.Snapshot, [], "auth_organizations_unavailable");
        }
        organizationsBusy = false;
        if (IsStopping)
        {
            return;
        }
        ApplyCurrent();
        // An answer for another account is dropped; that account has its own landing.
        if (!SameSignedInFilesUser(requested, observation))
        {
            NotifyState();
            BeginLandingRead();
            return;
        }
        if (result.Success)
        {
            organizations = result.Organizations.IsDefault ? [] : result.Organizations;
            organizationsError = null;
            PreselectOrganization();
        }
        else
        {
            organizationsError = result.ErrorMessage ?? "auth_organizations_unavailable";
        }
        NotifyState();
        if (CanRefreshFiles)
        {
            await RefreshFilesCommand.ExecuteAsync(null);
        }
        refreshOrganizationsCommand?.NotifyCanExecuteChanged();
    }
}
