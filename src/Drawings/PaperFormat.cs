namespace Kompas.Mcp.Core.Drawings;

/// <summary>Формат листа ЕСКД — от A0 (1189×841) до A5 (210×148), или свой размер (<c>User</c>) вместе с шириной и высотой.</summary>
public enum PaperFormat
{
    A0,
    A1,
    A2,
    A3,
    A4,
    A5,
    /// <summary>
    /// User requires an explicit width and height.
    /// </summary>
    User,
}
