using NorraTia.Application.RenvaTor.CellRendering;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>A cell skin: resolves the style each geometry role and variant is drawn with.</summary>
public interface ICellSkin
{
    string Name { get; }

    bool AllowsUserColorOverrides { get; }

    CellStyle Resolve(GeometryRole role, RoleVariant variant);

    bool Covers(GeometryRole role, RoleVariant variant);
}
