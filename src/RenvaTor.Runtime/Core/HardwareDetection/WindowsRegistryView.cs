/*
 * Reads HKEY_LOCAL_MACHINE for the Windows serial reader. Each call opens the key read-only, reads
 * it, and closes it. A missing key gives an empty list or null, and Text also gives null for a
 * non-string value.
 */
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace RenvaTor.Runtime.Core.HardwareDetection;

[SupportedOSPlatform("windows")]
public sealed class WindowsRegistryView : IWindowsRegistryView
{
    public IReadOnlyList<string> ValueNames(string path) { using var key = Registry.LocalMachine.OpenSubKey(path); return key?.GetValueNames() ?? Array.Empty<string>(); }
    public string? Text(string path, string name) { using var key = Registry.LocalMachine.OpenSubKey(path); return key?.GetValue(name) as string; }
    public IReadOnlyList<string> SubKeys(string path) { using var key = Registry.LocalMachine.OpenSubKey(path); return key?.GetSubKeyNames() ?? Array.Empty<string>(); }
}
