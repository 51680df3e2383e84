using System.Globalization;
using System.IO;

namespace Kompas.Mcp.Core.Drawings;

/// <summary>
/// Валидация входов «добавки к документам» в чистом виде: без КОМПАС и без обращения
/// к документам — детерминированно проверяемо и переиспользуемо (kompas_add_base_view,
/// kompas_add_solid_view, kompas_add_dimension).
/// </summary>
public static class DrawingValidation
{
    /// <summary>
    /// Case-insensitive, so ".M3D" and ".A3d" are accepted too.
    /// </summary>
    private static readonly HashSet<string> AllowedExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".m3d", ".a3d" };

    /// <summary>Допуск сверки «куда встал объект» после размещения, мм. Точки задаются в мм.</summary>
    public const double PlacementToleranceMm = 1e-6;

    /// <summary>Минимальное расстояние между точками звена ломаной, мм. Точки задаются в мм.</summary>
    private const double MinPointDistance = 1e-7;

    /// <summary>
    /// Нормализует и проверяет путь к модели-источнику вида: пустой путь и не m3d/a3d
    /// (деталь .m3d или сборка .a3d) — ошибка. Возвращает полный путь.
    /// </summary>
    public static string NormalizeModelPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Путь к файлу модели не задан.", nameof(path));

        // Trim first so trailing spaces do not become part of the extension: "part.m3d " would
        // otherwise give ".m3d " and be rejected.
        var trimmed = path.Trim();
        var ext = Path.GetExtension(trimmed);
        if (!AllowedExtensions.Contains(ext))
            throw new ArgumentException(
                $"Недопустимое расширение файла модели '{ext}'. Ожидается .m3d (деталь) или .a3d (сборка).",
                nameof(path));

        // A relative path resolves against the process's current directory, not against any
        // document folder.
        return Path.GetFullPath(trimmed);
    }

    /// <summary>
    /// Масштаб вида/вставки — конечный положительный.
    /// </summary>
    public static void RequireScale(double scale)
    {
        // The IsFinite test also rejects NaN, which would slip past "scale <= 0" because every
        // comparison with NaN is false.
        if (!double.IsFinite(scale) || scale <= 0)
            throw new ArgumentOutOfRangeException(nameof(scale), "Масштаб должен быть конечным и > 0.");
    }

    /// <summary>
    /// Координаты задают точки ЛИСТА, мм. Все координаты должны быть конечными:
    /// NaN/Infinity отклоняются до обращения к КОМПАС.
    /// </summary>
    public static void RequireFiniteCoords(params double[] coords)
    {
        // An empty argument list passes. The message does not say which coordinate failed.
        foreach (var c in coords)
            if (!double.IsFinite(c))
                throw new ArgumentException(
                    "Координаты должны быть конечными числами (не NaN/Infinity).");
    }

    /// <summary>
    /// Радиус/полудиаметр — конечный положительный, мм.
    /// </summary>
    public static void RequirePositiveRadius(double radius)
    {
        if (!double.IsFinite(radius) || radius <= 0)
            throw new ArgumentOutOfRangeException(nameof(radius), "Радиус должен быть конечным и > 0.");
    }

    /// <summary>Текст обязателен — пустой лист/строка основной надписи ничего не несут.</summary>
    public static void RequireNonEmptyText(string text, string paramName)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("Текст не должен быть пустым.", paramName);
    }

    /// <summary>
    /// Формат и размеры страницы — согласованная пара. Свой формат — ширина и высота;
    /// для стандартных A0–A5 размеры не задаются (передаётся 0).
    /// </summary>
    public static void ValidateFormatDimensions(PaperFormat format, double width, double height)
    {
        // A user format needs both sides positive. A standard format needs both exactly 0, so
        // 0.0001 is rejected.
        if (format == PaperFormat.User)
        {
            if (!double.IsFinite(width) || width <= 0)
                throw new ArgumentOutOfRangeException(nameof(width),
                    "Для format=user ширина должна быть конечной и > 0.");
            if (!double.IsFinite(height) || height <= 0)
                throw new ArgumentOutOfRangeException(nameof(height),
                    "Для format=user высота должна быть конечной и > 0.");
        }
        else if (width != 0 || height != 0)
        {
            // When both are nonzero, width is reported as the offending parameter.
            var paramName = width != 0 ? nameof(width) : nameof(height);
            throw new ArgumentException(
                "Ширина/высота задаются только для format=user; для стандартного формата размеры авто (передайте 0).",
                paramName);
        }
    }

    /// <summary>
    /// Пусто, если объект встал в заданную точку, иначе причина расхождения.
    /// Допуск — <see cref="PlacementToleranceMm"/>.
    /// </summary>
    public static string DescribePlacementMismatch(
        string what, double wantX, double wantY, double gotX, double gotY)
    {
        // The tolerance is inclusive: a difference of exactly 1e-6 mm still counts as placed.
        if (Math.Abs(gotX - wantX) <= PlacementToleranceMm
            && Math.Abs(gotY - wantY) <= PlacementToleranceMm)
            return string.Empty;

        // Invariant culture keeps a dot as the decimal separator. "0.###" rounds to three places
        // (12.34567 → "12.346"), so a real mismatch under 0.0005 can print identical wanted and
        // got values.
        var inv = CultureInfo.InvariantCulture;
        return $"{what} не встал(а) в заданную точку: просили " +
               $"({wantX.ToString("0.###", inv)}, {wantY.ToString("0.###", inv)}), " +
               $"КОМПАС вернул ({gotX.ToString("0.###", inv)}, {gotY.ToString("0.###", inv)}).";
    }

    /// <summary>
    /// Координаты линии разреза: ломаная <paramref name="points"/>, если задана, иначе
    /// отрезок (x1, y1)–(x2, y2). Приоритет двух форм — у ломаной.
    /// </summary>
    public static double[] BuildCutLinePoints(
        double x1, double y1, double x2, double y2, IReadOnlyList<double>? points)
    {
        // A non-empty list wins and the segment arguments are ignored. An empty or null list falls
        // back to the segment. The spread copies into a new array, so the caller's list is never
        // the returned array.
        double[] pts = points is { Count: > 0 }
            ? [.. points]
            : [x1, y1, x2, y2];

        // The parity check runs before the length check, so 3 coordinates report "odd", not "too
        // few".
        if (pts.Length % 2 != 0)
            throw new ArgumentException(
                $"Ломаная линии разреза задаётся парами x,y — координат должно быть чётное число, а их {pts.Length}.",
                nameof(points));
        if (pts.Length < 4)
            throw new ArgumentException(
                "Линии разреза нужно минимум две точки (4 координаты: x0,y0,x1,y1).",
                nameof(points));
        // Runs before the vertex comparison, so NaN cannot reach it. NaN would make both
        // differences compare false and pass as distinct.
        RequireFiniteCoords(pts);

        // Соседние вершины должны различаться — иначе звено вырождено
        for (var i = 2; i < pts.Length; i += 2)
            if (Math.Abs(pts[i] - pts[i - 2]) < MinPointDistance
                && Math.Abs(pts[i + 1] - pts[i - 1]) < MinPointDistance)
                throw new ArgumentException(
                    $"Точки {i / 2 - 1} и {i / 2} ломаной линии разреза совпадают — звено вырождено.",
                    nameof(points));
        // Only adjacent vertices are compared, each coordinate separately against 1e-7. A polyline
        // may revisit an earlier vertex.
        return pts;
    }

    /// <summary>Нормализованная буква обозначения разреза: пусто — А, длиннее 3 — ошибка.</summary>
    public static string NormalizeSectionLabel(string label)
    {
        // Null is treated as empty. The default is the Cyrillic letter А. Length counts UTF-16
        // chars after trimming.
        var result = (label ?? string.Empty).Trim();
        if (result.Length == 0) return "А";
        if (result.Length > 3)
            throw new ArgumentException(
                $"Буква обозначения разреза должна быть короткой (1–3 символа), а '{result}' длиннее.",
                nameof(label));
        return result;
    }

    /// <summary>
    /// Выносные точки размера совпадают — размер нулевой длины не ставится.
    /// </summary>
    public static void RequireDistinctPoints(double x1, double y1, double x2, double y2)
    {
        // Uses Euclidean length, unlike the per-axis test on cut lines. For example,
        // (0,0)–(5e-8,5e-8) gives about 7.07e-8 < 1e-7 and is rejected.
        var dx = x2 - x1;
        var dy = y2 - y1;
        if (Math.Sqrt(dx * dx + dy * dy) < MinPointDistance)
            throw new ArgumentException(
                "Выносные точки размера совпадают — нельзя поставить размер нулевой длины.");
    }

    /// <summary>Номер листа — положительный.</summary>
    public static void RequireSheetNumber(int sheetNumber)
    {
        // Sheets are numbered from 1, so 0 is rejected.
        if (sheetNumber <= 0)
            throw new ArgumentOutOfRangeException(nameof(sheetNumber), "Номер листа должен быть > 0.");
    }
}
