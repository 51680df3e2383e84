namespace Kompas.Mcp.Core.Drawings;

/// <summary>Проецирование вида по ГОСТ 2.305 — одна из шести сторон куба или аксонометрия.</summary>
public enum ViewProjection
{
    /// <summary>
    /// Numbering starts at 1, so default(ViewProjection) is not a defined member.
    /// </summary>
    Front = 1,
    Back = 2,
    Top = 3,
    Bottom = 4,
    Left = 5,
    Right = 6,
    Iso = 7,
}
