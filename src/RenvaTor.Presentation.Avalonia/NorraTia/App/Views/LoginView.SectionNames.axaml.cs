/*
 * Adds to the login view class a fixed, ordered list of six setup section names, each ending in
 * "Disclosure".
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace NorraTia.App.Views;

public partial class LoginView : UserControl
{
    /// <summary>
    /// One static array shared by every LoginView instance, with the entries in the order written.
    /// </summary>
    private static readonly string[] SetupSections =
    [
        "SpeedProfilesDisclosure",
        "TrackMeasurementsDisclosure",
        "StopGeometryDisclosure",
        "IndustrySpotsDisclosure",
        "HardwareConnectionsDisclosure",
        "DiscoveredHardwareDisclosure"
    ];
}
