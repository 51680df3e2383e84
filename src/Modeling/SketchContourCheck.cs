namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Что написать, когда КОМПАС отверг выдавливание или вращение по эскизу: вероятная причина по замеру
/// контура (эскиз прочитан после отказа, ничего в нём не менялось). Чистая логика, без COM; аналог
/// <see cref="LoftSectionCheck"/> для операции по сечениям.
/// </summary>
public static class SketchContourCheck
{
    /// <summary>
    /// Замер контура эскиза. <see cref="Total"/> — все объекты рисунка (−1 — эскиз не прочитан),
    /// <see cref="Segments"/> — отрезки и дуги (без осевых и вспомогательных), <see cref="OpenEnds"/> — их концы, ни с чем
    /// не сомкнутые, <see cref="Axes"/> — осевые линии, <see cref="Points"/> и <see cref="Texts"/> —
    /// точки и надписи. Остальные объекты (окружности, эллипсы, многоугольники, сплайны) —
    /// <see cref="Others"/>.
    /// </summary>
    public sealed record Scan(int Total, int Segments, int OpenEnds, int Axes, int Points, int Texts)
    {
        /// <summary>Эскиз прочитать не удалось.</summary>
        public static Scan Unread { get; } = new(-1, 0, 0, 0, 0, 0);

        /// <summary>Эскиз прочитан.</summary>
        public bool Read => Total >= 0;

        /// <summary>Кривые, у которых концы не проверяются: окружности, эллипсы, многоугольники, сплайны.</summary>
        public int Others => Math.Max(0, Total - Segments - Axes - Points - Texts);

        /// <summary>В эскизе есть из чего строить контур.</summary>
        public bool HasContour => Segments + Others > 0;
    }

    /// <summary>
    /// Сколько концов кривых не сомкнуто ни с каким концом другой кривой: концы ближе
    /// <paramref name="tolerance"/> по каждой оси считаются сомкнутыми. Замкнутый контур — ноль.
    /// </summary>
    public static int OpenEnds(IReadOnlyList<((double X, double Y) A, (double X, double Y) B)> curves, double tolerance)
    {
        ArgumentNullException.ThrowIfNull(curves);

        var open = 0;
        for (var i = 0; i < curves.Count; i++)
        {
            foreach (var end in new[] { curves[i].A, curves[i].B })
            {
                // The curve's own other end does not close it: a single segment stays open.
                var joined = false;
                for (var j = 0; j < curves.Count && !joined; j++)
                    joined = j != i && (ContourGeometry.Near(end, curves[j].A, tolerance) || ContourGeometry.Near(end, curves[j].B, tolerance));
                if (!joined) open++;
            }
        }
        return open;
    }

    /// <summary>Добавка к сообщению об отказе выдавливания (вырезания) по эскизу <paramref name="sketchId"/>.</summary>
    /// <param name="thin">Операция с тонкой стенкой: ей хватает и разомкнутого контура.</param>
    public static string Diagnose(string sketchId, Scan scan, bool cut, bool thin)
    {
        ArgumentNullException.ThrowIfNull(scan);
        if (Common(sketchId, scan, "выдавливать") is { } common) return common;
        if (scan.OpenEnds > 0 && !thin)
            return $" Контур эскиза {sketchId} не замкнут: свободных концов у отрезков и дуг — {scan.OpenEnds}. " +
                   "Сомкните их (sketch_update) либо задайте тонкую стенку (thinThickness) — ей хватает и разомкнутого контура.";

        var causes = new List<string>
        {
            "контур самопересекается или его контуры накладываются друг на друга (сверьте через sketch_describe)",
        };
        if (thin) causes.Add("толщина стенки больше, чем позволяет контур");
        if (cut) causes.Add("вырез не пересекает материал детали (проверьте forward и глубину)");
        return $" Замер эскиза {sketchId} ({Composition(scan)}) явной причины не нашёл; вероятнее всего: "
               + string.Join("; ", causes) + ".";
    }

    /// <summary>Добавка к сообщению об отказе вращения (выреза вращением) по эскизу <paramref name="sketchId"/>.</summary>
    public static string DiagnoseRevolve(string sketchId, Scan scan, bool cut)
    {
        ArgumentNullException.ThrowIfNull(scan);
        if (!scan.Read || scan.Total == 0) return Common(sketchId, scan, "вращать")!;
        if (scan.Axes == 0)
            return $" В эскизе {sketchId} нет осевой линии (type=axis) — вращать не вокруг чего: добавьте её (sketch_update).";
        if (scan.Axes > 1)
            return $" В эскизе {sketchId} осевых линий {scan.Axes} — ось вращения должна быть одна: лишние уберите (sketch_update).";
        if (Common(sketchId, scan, "вращать") is { } common) return common;
        if (scan.OpenEnds > 0)
            return $" Контур эскиза {sketchId} не замкнут: свободных концов у отрезков и дуг — {scan.OpenEnds}. Сомкните их (sketch_update).";

        var causes = new List<string>
        {
            "контур пересекает ось вращения — он должен лежать по одну её сторону",
            "контур самопересекается (сверьте через sketch_describe)",
        };
        if (cut) causes.Add("вырез не пересекает материал детали");
        return $" Замер эскиза {sketchId} ({Composition(scan)}) явной причины не нашёл; вероятнее всего: "
               + string.Join("; ", causes) + ".";
    }

    /// <summary>Причины, общие для выдавливания и вращения: эскиз не прочитан, пуст или без контура.</summary>
    private static string? Common(string sketchId, Scan scan, string verb)
    {
        if (!scan.Read)
            return $" Содержимое эскиза {sketchId} прочитать не удалось — сверьте его через sketch_describe.";
        if (scan.Total == 0)
            return $" Эскиз {sketchId} ПУСТ — {verb} нечего: наполните его (sketch_update) и повторите.";
        if (!scan.HasContour)
            return $" В эскизе {sketchId} нет контура ({Composition(scan)}): операция строится по отрезкам, дугам и "
                   + "замкнутым кривым — добавьте их (sketch_update).";
        return null;
    }

    /// <summary>Состав эскиза одной строкой: «объектов 5: отрезков и дуг 4, осевых 1».</summary>
    private static string Composition(Scan scan)
    {
        var parts = new List<string>();
        if (scan.Segments > 0) parts.Add($"отрезков и дуг {scan.Segments}");
        if (scan.Others > 0) parts.Add($"других кривых {scan.Others}");
        if (scan.Axes > 0) parts.Add($"осевых {scan.Axes}");
        if (scan.Points > 0) parts.Add($"точек {scan.Points}");
        if (scan.Texts > 0) parts.Add($"надписей {scan.Texts}");
        return $"объектов {scan.Total}" + (parts.Count == 0 ? "" : ": " + string.Join(", ", parts));
    }
}
