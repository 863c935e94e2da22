namespace NorraTia.App.ViewModels;

/// <summary>
/// A screen whose work must be settled (or refused) before the shell navigates away from it.
/// </summary>
public interface IAsyncNavigationGuard
{
    /// <summary>Settles the screen's pending work; false keeps the shell where it is.</summary>
    Task<bool> PrepareForNavigationAsync();
}
