/*
 * Collects an e-mail and password and sends one login through the client with this device's name
 * and the stop token. The sign-in command is enabled only when the view is neither stopping nor
 * busy, the trimmed e-mail is not empty and a password is entered. Any exception becomes a failed
 * result that carries the current snapshot and a reason code, and FriendlyReason turns that code
 * into the shown message. A success clears the password before ApplyCurrent and NotifySignIn
 * refresh the page.
 */
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The sign-in page: the account's e-mail and password, sent once through the account client
/// under this device's name; the page then follows the client's new observation.
/// </summary>
public sealed partial class UserAccountViewModel
{
    private string signInEmail = "";
    private string signInPassword = "";
    private string signInMessage = "";

    public string SignInEmail
    {
        get => signInEmail;
        // A null value is stored as empty, so the command gate's Trim and Length never meet null.
        // The command is re-checked only when the value really changes.
        set { if (SetProperty(ref signInEmail, value ?? "")) SignInCommand.NotifyCanExecuteChanged(); }
    }

    public string SignInPassword
    {
        get => signInPassword;
        set { if (SetProperty(ref signInPassword, value ?? "")) SignInCommand.NotifyCanExecuteChanged(); }
    }

    public string SignInMessage => signInMessage;

    public bool HasSignInMessage => signInMessage.Length > 0;

    public IAsyncRelayCommand SignInCommand => field ??= new AsyncRelayCommand(SignInAsync,
        () => !IsStopping && !IsBusy && SignInEmail.Trim().Length > 0 && SignInPassword.Length > 0);

    private async Task SignInAsync()
    {
        requestBusy = true;
        signInMessage = "";
        NotifySignIn();
        UserAccountResult result;
        try
        {
            result = await client.LoginAsync(SignInEmail.Trim(), SignInPassword, deviceName, stop.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, such as the stop token firing, is reported as an interrupted request.
            // Any other exception is reported as an uncertain login rather than a plain failure.
            result = new UserAccountResult(false, observation.Snapshot, "account_request_interrupted");
        }
        catch (Exception)
        {
            result = new UserAccountResult(false, observation.Snapshot, "auth_login_uncertain");
        }
        requestBusy = false;
        // Once the view is stopping, the answer is dropped with no message and no notification.
        if (IsStopping)
        {
            return;
        }
        if (result.Success)
        {
            // This goes through the setter, so the change is announced and the command gate is
            // re-checked.
            SignInPassword = "";
        }
        signInMessage = result.Success ? "" : FriendlyReason(result.ErrorMessage);
        ApplyCurrent();
        NotifySignIn();
    }

    private void NotifySignIn()
    {
        OnPropertyChanged(nameof(SignInMessage));
        OnPropertyChanged(nameof(HasSignInMessage));
        OnPropertyChanged(nameof(IsBusy));
        SignInCommand.NotifyCanExecuteChanged();
    }
}
