/*
 * Builds the About dialog: the constructor shows Avalonia and .NET versions, then reads a release
 * stamp for release and build details or falls back to a development label. The button handlers
 * open the product website through the window's launcher or close the window.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using NorraTia.App.Services;

namespace NorraTia.App.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();

            // Runtime version info
            var avaloniaVersion = typeof(Avalonia.Application).Assembly.GetName().Version;
            // ToString(3) keeps major.minor.build (e.g. 11.0.10) and the runtime keeps
            // major.minor; a missing Avalonia version leaves that part blank.
            VersionText.Text = $"Avalonia {avaloniaVersion?.ToString(3)} · .NET {Environment.Version.ToString(2)}";

            // Release stamp
            var stamp = ReleaseStamp.TryRead();
            if (stamp is not null)
            {
                ReleaseText.Text = $"Release {stamp.Label}";
                CohortText.Text =
                    $"desktop {stamp.ShortHostCohortSha} · backend {stamp.ShortEngineCohortSha} · " +
                    $"built {stamp.BuiltUtc.UtcDateTime:yyyy-MM-dd HH:mm} UTC";
                // Only this branch sets the cohort line visible.
                CohortText.IsVisible = true;
            }
            else
            {
                ReleaseText.Text = "Development build";
            }
        }

        private async void OnWebsiteClick(object sender, RoutedEventArgs e)
        {
            var topLevel = GetTopLevel(this);
            // Without a top level or launcher the click does nothing.
            if (topLevel?.Launcher is { } launcher)
            {
                await launcher.LaunchUriAsync(new Uri("https://www.product-site.example"));
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
