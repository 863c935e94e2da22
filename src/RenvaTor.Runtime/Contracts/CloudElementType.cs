namespace RenvaTor.Runtime.Contracts
{
    /// <summary>
    /// Server-evaluable description of an element type: <c>Id</c> is the dense Id,
    /// Code is the wire string, Band is the layer band, IsTrackElement tells whether
    /// the element participates in track-topology geometry, DefaultZIndex is the
    /// default z-index and ConfigSchema is the element's schema tag.
    /// </summary>
    public sealed record CloudElementType(
        int Id,
        string Code,
        int Band,
        string DisplayName,
        bool IsTrackElement,
        int DefaultZIndex,
        string ConfigSchema);
}
