namespace Kompas.Mcp.Core.Appearance;

/// <summary>
/// Заданные параметры текстуры — снимок для отчётов.
/// </summary>
/// <param name="File">Один файл — его видит диалог текстуры; <c>""</c> — рисунка нет.</param>
public sealed record TextureState(string File, double Width, double Height, string? ReliefFile)
{
    /// <summary>
    /// Relief placement is kept apart from the picture's own size, offset and angle; JSON writes it
    /// only when ReliefFile is set.
    /// </summary>
    public double ReliefWidth { get; init; }

    public double ReliefHeight { get; init; }

    public double ReliefOffsetX { get; init; }

    public double ReliefOffsetY { get; init; }

    public double ReliefAngle { get; init; }

    public double OffsetX { get; init; }

    public double OffsetY { get; init; }

    public double Angle { get; init; }

    /// <summary>
    /// Null means no cutout; JSON then writes null and skips the cutout placement values that
    /// follow.
    /// </summary>
    public string? CutoutFile { get; init; }

    public double CutoutWidth { get; init; }

    public double CutoutHeight { get; init; }

    public double CutoutOffsetX { get; init; }

    public double CutoutOffsetY { get; init; }

    public double CutoutAngle { get; init; }
}
