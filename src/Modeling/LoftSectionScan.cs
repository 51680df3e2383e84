namespace Kompas.Mcp.Core.Modeling;

/// <summary>Замер сечения операции по сечениям: число примитивов эскиза и габарит контура — ширина и высота, мм.</summary>
public sealed record LoftSectionScan(string SketchId, int Position, int Total, double? Width, double? Height, bool GabaritComplete)
{
    /// <summary>
    /// A negative Total marks a sketch that could not be read, and Read tests exactly this.
    /// </summary>
    public const int NotRead = -1;

    public static LoftSectionScan Unread(string sketchId, int position) =>
        new(sketchId, position, NotRead, null, null, false);

    public bool Read => Total >= 0;
}
