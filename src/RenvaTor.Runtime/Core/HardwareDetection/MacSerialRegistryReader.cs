using System.Xml.Linq;

#pragma warning disable CA1416

namespace RenvaTor.Runtime.Core.HardwareDetection;

/// <summary>
/// Serial ports and USB serial devices on macOS, read from IORegistry plists
/// (ioreg XML output) handed in as text. Ports are the IOCalloutDevice
/// values; a USB device's VID/PID, names and serial number come from the
/// ancestor node that carries both idVendor and idProduct.
/// </summary>
public static class MacSerialRegistryReader
{
    /// <summary>IORegistry key naming a serial port's callout device.</summary>
    private const string CalloutDevice = "IOCalloutDevice";
    /// <summary>IORegistry key holding a node's children.</summary>
    private const string Children = "IORegistryEntryChildren";

    public static IReadOnlyList<string> ReadPorts(string serialPlist)
    {
        List<string> ports = new List<string>();
        foreach (XElement root in Roots(serialPlist))
        {
            Collect(root, ports);
        }
        return ports;
    }

    public static IReadOnlyList<UsbSerialDevice> ReadUsbDevices(string usbPlist)
    {
        List<UsbSerialDevice> devices = new List<UsbSerialDevice>();
        foreach (XElement root in Roots(usbPlist))
        {
            Walk(root, devices);
        }
        return devices;
    }

    /// <summary>
    /// VID/PID and strings from a USB node's own plist entries; its ports are
    /// gathered over the whole child subtree, because a composite device's
    /// ports hang below intermediate entries. Children that carry their own
    /// IDs are left out of the parent's ports and are read on their own
    /// visit. Nodes without both IDs are descended into.
    /// </summary>
    private static void Walk(XElement node, List<UsbSerialDevice> devices)
    {
        // Both IDs must be integer entries on this node itself. A string-typed ID does not count.
        if (Number(node, "idVendor") is int vendor && Number(node, "idProduct") is int product)
        {
            List<string> ports = new List<string>();
            // Children with their own IDs are skipped here, so a nested device's ports are not
            // also credited to its parent.
            CollectChildren(node, ports);
            foreach (string port in ports)
            {
                // One entry per port. A USB node with no ports below it adds nothing.
                devices.Add(new UsbSerialDevice(port, vendor, product,
                    Text(node, "USB Vendor Name") ?? "", Text(node, "USB Product Name") ?? "", Text(node, "USB Serial Number") ?? ""));
            }
        }
        // All children are walked, including those skipped for ports, so nested devices are read
        // on their own visit.
        foreach (XElement child in ChildEntries(node))
        {
            Walk(child, devices);
        }
    }

    private static void Collect(XElement node, List<string> ports)
    {
        // Empty callout names and ports already listed are skipped.
        if (Text(node, CalloutDevice) is { Length: > 0 } port && !ports.Contains(port))
        {
            ports.Add(port);
        }
        CollectChildren(node, ports);
    }

    private static void CollectChildren(XElement node, List<string> ports)
    {
        foreach (XElement child in ChildEntries(node))
        {
            if (Number(child, "idVendor") is not null && Number(child, "idProduct") is not null)
            {
                continue;
            }
            Collect(child, ports);
        }
    }

    /// <summary>
    /// The root dictionaries of the plist: the first element under the
    /// document root when it is a dictionary, otherwise the dictionaries
    /// inside that first element. Empty or malformed text yields none.
    /// </summary>
    private static IEnumerable<XElement> Roots(string plist)
    {
        // This is an iterator: parsing happens on first enumeration, and only XmlException is
        // absorbed there.
        if (string.IsNullOrWhiteSpace(plist))
        {
            yield break;
        }
        XDocument? document;
        try
        {
            document = XDocument.Parse(plist, LoadOptions.None);
        }
        catch (System.Xml.XmlException)
        {
            yield break;
        }
        XElement? array = document.Root;
        if (array is null)
        {
            yield break;
        }
        XElement? first = array.Elements().FirstOrDefault();
        if (first is null)
        {
            yield break;
        }
        // A dictionary in first place is the only root. Otherwise each dictionary inside that
        // first element is one.
        if (first.Name.LocalName == "dict")
        {
            yield return first;
            yield break;
        }
        foreach (XElement dictionary in first.Elements().Where(element => element.Name.LocalName == "dict"))
        {
            yield return dictionary;
        }
    }

    /// <summary>Members of an IORegistryEntryChildren array.</summary>
    private static IEnumerable<XElement> ChildEntries(XElement dictionary)
    {
        if (Value(dictionary, Children) is XElement list)
        {
            // A children value that is not an array yields no children.
            if (list.Name.LocalName != "array")
            {
                yield break;
            }
            foreach (XElement child in list.Elements().Where(element => element.Name.LocalName == "dict"))
            {
                yield return child;
            }
        }
    }

    /// <summary>Value element after the key naming it — a plist dictionary is key, value siblings.</summary>
    private static XElement? Value(XElement dictionary, string key)
    {
        XElement? pending = null;
        foreach (XElement element in dictionary.Elements())
        {
            if (element.Name.LocalName == "key")
            {
                // A non-matching key clears pending, so a value is taken only directly after the
                // requested key.
                pending = element.Value == key ? element : null;
                continue;
            }
            if (pending is not null)
            {
                return element;
            }
        }
        return null;
    }

    private static string? Text(XElement dictionary, string key)
        => Value(dictionary, key) is { Name.LocalName: "string" } value ? value.Value : null;

    /// <summary>
    /// A value that is not an integer element, or does not fit an int, yields null, and the node
    /// counts as having no ID.
    /// </summary>
    private static int? Number(XElement dictionary, string key)
        => Value(dictionary, key) is { Name.LocalName: "integer" } value && int.TryParse(value.Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int number) ? number : null;
}
