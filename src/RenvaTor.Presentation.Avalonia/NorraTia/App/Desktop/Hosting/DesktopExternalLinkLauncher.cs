/*
 * Turns an absolute http or https URL, or a relative app path joined onto a configured base
 * address, into a full URL and asks the operating system shell to open it. The returned task is
 * already complete, since nothing is awaited.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Opens portal URLs in the platform's default browser via UseShellExecute.
/// </summary>
internal sealed class DesktopExternalLinkLauncher : IExternalLinkLauncher
{
    private readonly string _portalUrl;

    public DesktopExternalLinkLauncher(string portalUrl)
    {
        // The trailing slash is trimmed so joining adds exactly one, e.g. base "x/" with path
        // "docs" becomes "x/docs".
        _portalUrl = (portalUrl ?? "https://www.portal.example").TrimEnd('/');
    }

    public Task OpenAppPathAsync(string urlOrAppPath)
    {
        // Blank or whitespace input opens nothing.
        if (string.IsNullOrWhiteSpace(urlOrAppPath))
            return Task.CompletedTask;

        string url = urlOrAppPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || urlOrAppPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? urlOrAppPath
                : _portalUrl + (urlOrAppPath.StartsWith('/') ? urlOrAppPath : "/" + urlOrAppPath);

        try
        {
            var psi = new ProcessStartInfo(url) { UseShellExecute = true };
            // Launch failures are swallowed, so callers never see an error.
            using var process = Process.Start(psi);
        }
        catch (Exception)
        {
        }

        return Task.CompletedTask;
    }
}
