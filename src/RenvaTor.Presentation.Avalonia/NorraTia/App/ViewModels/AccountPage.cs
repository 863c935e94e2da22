namespace NorraTia.App.ViewModels;

/// <summary>The page the account screen shows.</summary>
public enum AccountPage
{
    SignIn,
    Loading,
    Organization,
    Layout,
    Summary,
    Setup,
    Run,
    ManageLayouts,
}
