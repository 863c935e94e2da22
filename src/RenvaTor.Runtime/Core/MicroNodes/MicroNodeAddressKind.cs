namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>What a micro-node address refers to on the layout.</summary>
internal enum MicroNodeAddressKind : byte
{
    /// <summary>
    /// The byte values are stored on the wire; 0 means unset, and Custom sits at 255 away from the
    /// standard kinds.
    /// </summary>
    Unknown = 0,
    Block = 1,
    Turnout = 2,
    Signal = 3,
    PowerDistrict = 4,
    Custom = 255,
}
