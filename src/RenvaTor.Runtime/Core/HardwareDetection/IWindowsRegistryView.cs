namespace RenvaTor.Runtime.Core.HardwareDetection;

/// <summary>
/// Exposes the exact registry facts JMRI's WindowsHidDeviceNameMap reads: the value names directly under one key
/// (<c>getEntries()</c>), each value's string data (<c>getValueAsString()</c>, including
/// <c>REG_EXPAND_SZ</c> as-is and <c>REG_MULTI_SZ</c>/<c>REG_BINARY</c> joined per Java's
/// <c>getStringValue</c> rules), and the names of an exact-match subkey at this key's immediate children
/// (<c>getSubKeys()</c> is only ever asked an exact key name directly under the HID USB key, never enumerated
/// generally). A missing key or value simply yields nothing rather than throwing, mirroring JMRI's own
/// null-returning registry helpers. Implementations live in the startup composition; the core uses only
/// the abstraction. Reasons: CONFIG-CC-DETECT-ALL.
/// </summary>
public interface IWindowsRegistryView
{
    /// <summary>
    /// Yields an empty list for a missing key rather than throwing, so the caller can walk the
    /// registry without guarding each step.
    /// </summary>
    IReadOnlyList<string> ValueNames(string path);
    /// <summary>
    /// The string form of one value, with expandable strings left unexpanded; a missing value
    /// yields nothing instead of an exception.
    /// </summary>
    string Text(string path, string name);
    /// <summary>
    /// Asked only for an exact child key name directly under the HID USB key, never used to
    /// enumerate the registry in general.
    /// </summary>
    IReadOnlyList<string> SubKeys(string path);
}
