namespace NorraTia.App.ViewModels;

/// <summary>A view model that does live work (polling, clocks) only while its screen is shown.</summary>
public interface IActivatableViewModel
{
    /// <summary>The screen is shown: start the live work.</summary>
    void Activate();

    /// <summary>The screen is left: stop the live work.</summary>
    void Deactivate();
}
