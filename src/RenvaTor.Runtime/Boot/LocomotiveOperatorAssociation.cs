
namespace RenvaTor.Runtime.Boot;

/// <summary>
/// Conformance associations among already-governed roster rows, reverser rows, and one target caller. This is an
/// atomic translation input only; it is not a DCC roster, planning model, or direct hardware authority.
/// </summary>
public sealed record LocomotiveOperatorAssociation(VehicleId LocomotiveId, FeatureAreaId ReverserId, RollingStockTarget Target)
{
    /// <summary>Small, explicit conformance representation; UX may substitute richer persistence later.</summary>
    public string ToPortableText() => LocomotiveId.Value + '/' + ReverserId.Value + '/' + Target.PortableText;
}
