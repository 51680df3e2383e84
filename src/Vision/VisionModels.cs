namespace Kompas.Mcp.Core.Vision;

/// <summary>
/// Up direction for a 3D snapshot.
/// </summary>
public enum SnapshotUp
{
    /// <summary>Placeholder; no explicit up direction.</summary>
    Default = 0,
    /// <summary>
    /// Negated directions start at 4, so X and NegX are not sign-opposite values.
    /// </summary>
    X = 1,
    Y = 2,
    Z = 3,
    NegX = 4,
    NegY = 5,
    NegZ = 6
}

/// <summary>
/// Standard view for a snapshot.
/// </summary>
public enum SnapshotView
{
    /// <summary>Keep the current view.</summary>
    Current = -1,
    Front = 1,
    Rear = 2,
    Top = 3,
    Bottom = 4,
    Left = 5,
    Right = 6,
    Isometric = 7
}

/// <summary>
/// Raster format for a snapshot export.
/// </summary>
public enum RasterImageFormat : short
{
    Bmp = 0,
    Gif = 1,
    Jpg = 2,
    Png = 3,
    Tif = 4,
    Tga = 5
}
