namespace Kompas.Mcp.Core.Conversion;

/// <summary>
/// Обменные форматы 2D-чертежа для <c>import_drawing</c>: библиотека импорта
/// и код команды формата (3 — DXF, 7 — DWG).
/// </summary>
public static class DrawingExchangeFormats
{
    /// <summary>
    /// Библиотека импорта DXF/DWG относительно каталога КОМПАС.
    /// </summary>
    public const string ImportLibrary = @"Libs\ImpExp\dwgdxfImp.rtw";

    /// <summary>Код команды формата: 3 — DXF, 7 — DWG.</summary>
    public static int ImportCommand(DrawingExchangeFormat format) => format switch
    {
        DrawingExchangeFormat.Dxf => 3,
        DrawingExchangeFormat.Dwg => 7,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Неизвестный формат чертежа."),
    };

    /// <summary>
    /// Формат из параметра. <c>auto</c> и пустой параметр — по расширению файла <paramref name="path"/>.
    /// </summary>
    public static DrawingExchangeFormat Parse(string? format, string path)
    {
        // The value is normalised by EnumInput.Key before matching, so only the normalised keys
        // below are accepted.
        var key = EnumInput.Key(format, "format");
        return key switch
        {
            "" or "auto" => FromPath(path),
            "dxf" => DrawingExchangeFormat.Dxf,
            "dwg" => DrawingExchangeFormat.Dwg,
            _ => throw new ArgumentException(
                $"Неизвестный формат чертежа '{format}'. Допустимо: auto, dxf, dwg.", nameof(format)),
        };
    }

    /// <summary>Формат по расширению файла.</summary>
    public static DrawingExchangeFormat FromPath(string path)
    {
        // A null path is treated as empty and ends in the unknown-extension error rather than a
        // NullReferenceException.
        var extension = Path.GetExtension(path ?? "");
        // Case-insensitive matching lets "PLAN.DWG" pass as DWG.
        return extension.ToLowerInvariant() switch
        {
            ".dxf" => DrawingExchangeFormat.Dxf,
            ".dwg" => DrawingExchangeFormat.Dwg,
            _ => throw new ArgumentException(
                $"Расширение «{extension}» не читается как чертёж: import_drawing принимает .dxf и .dwg. " +
                "Для 3D-моделей (.step, .iges, …) — import_model.",
                nameof(path)),
        };
    }

    /// <summary>Человеческое имя формата для диагностик.</summary>
    public static string Describe(DrawingExchangeFormat format) => format switch
    {
        DrawingExchangeFormat.Dxf => "DXF",
        _ => "DWG",
    };
}
