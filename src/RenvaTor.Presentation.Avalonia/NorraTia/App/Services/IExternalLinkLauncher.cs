namespace NorraTia.App.Services;

/// <summary>Opens a portal path or an absolute URL outside the program.</summary>
public interface IExternalLinkLauncher
{
    Task OpenAppPathAsync(string urlOrAppPath);
}
