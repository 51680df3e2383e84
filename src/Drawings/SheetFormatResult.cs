namespace Kompas.Mcp.Core.Drawings;

/// <summary>Формат листа чертежа.</summary>
public sealed record SheetFormatResult
{
    /// <summary>Обозначение формата.</summary>
    public required string Format { get; init; }

    /// <summary>Ширина листа, мм.</summary>
    public required double Width { get; init; }

    /// <summary>Высота листа, мм.</summary>
    public required double Height { get; init; }

    /// <summary>Ориентация страницы — альбомная.</summary>
    public required bool Landscape { get; init; }

    /// <summary>Номер текущего листа.</summary>
    public int SheetNumber { get; init; }

    /// <summary>Количество листов.</summary>
    public int SheetCount { get; init; }
}
