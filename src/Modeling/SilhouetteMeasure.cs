namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Измеряет силуэт плоского эскиза растром: площадь, число связных областей,
/// самую тонкую перемычку и площади силуэта при внутренних смещениях.
/// Примитивы с площадью, которую посчитать нечем (сплайн, надпись), незамкнутый
/// контур и пересекающиеся контуры отклоняются до растеризации.
/// </summary>
public static class SilhouetteMeasure
{
    /// <summary>
    /// Lower bound of the raster step in mm/px; an explicit resolution outside [MinResolution;
    /// MaxResolution] is rejected, and an auto-picked step is clamped into the same range.
    /// </summary>
    public const double MinResolution = 0.002;

    public const double MaxResolution = 1.0;

    /// <summary>
    /// Auto step aims at about this many pixels: step = sqrt(W·H / TargetPixels), so a 200×100 mm
    /// box gives sqrt(20000/4e6) ≈ 0.0707 mm/px.
    /// </summary>
    private const long TargetPixels = 4_000_000;

    /// <summary>
    /// Hard pixel budget including the padding; a step that would exceed it is coarsened in Step
    /// and a note records the change.
    /// </summary>
    public const long MaxPixels = 8_000_000;

    /// <summary>Поля вокруг растра в пикселях: наружный фон всегда связен.</summary>
    private const int Pad = 2;

    /// <summary>Порог устойчивости при поиске перемычки.</summary>
    private const double Persistence = 1.0;

    /// <summary>
    /// Сколько пикселей растр должен укладывать поперёк самой тонкой детали силуэта;
    /// меньше — в ответ добавляется предупреждение о грубом шаге.
    /// </summary>
    private const double MinPixelsAcross = 8.0;

    /// <summary>Наименьшая область в пикселях, которая считается частью силуэта,
    /// а не шумом растра.</summary>
    private const int MinRegion = 9;

    /// <summary>
    /// Меряет силуэт по примитивам эскиза. <paramref name="resolution"/> — шаг растра в мм/px
    /// (0 — подобрать самому), <paramref name="offsets"/> — внутренние смещения в мм
    /// (не заданы — подбираются от ширины перемычки).
    /// </summary>
    public static SilhouetteMeasurement Measure(IReadOnlyList<SketchEntity> entities, double resolution = 0, IReadOnlyList<double>? offsets = null)
    {
        ArgumentNullException.ThrowIfNull(entities);

        if (entities.Count == 0)
        {
            throw new ArgumentException("Примитивы не переданы: мерить нечего.", nameof(entities));
        }

        // Zero means "choose automatically", so it bypasses the range check; NaN fails IsFinite,
        // since NaN comparisons alone would let it through.
        if (resolution != 0 && (!double.IsFinite(resolution) || resolution < MinResolution || resolution > MaxResolution))
        {
            throw new ArgumentOutOfRangeException(nameof(resolution), resolution,
                FormattableString.Invariant($"Шаг растра должен быть в [{MinResolution}; {MaxResolution}] мм/px либо 0 (подобрать самому)."));
        }

        // Проверка раньше шага: заданный размер должен быть конечен, а не только попасть
        // в границы — NaN проходит обе.
        for (var i = 0; i < entities.Count; i++)
        {
            Require(entities[i], i);
        }

        var pieces = ContourGeometry.Read(entities);

        // Площадь этих примитивов посчитать нечем, а в силуэт построенной детали они войдут:
        // замер без них относился бы к другой фигуре.
        var unmeasurable = new List<string>();

        for (var i = 0; i < pieces.Count; i++)
        {
            // Only pieces that enclose area yet yield no outline (spline, text) are refused; axes
            // and points form no area and are simply ignored.
            if (!ContourGeometry.FormsOutline(pieces[i]) && ContourGeometry.FormsArea(pieces[i]))
            {
                unmeasurable.Add(FormattableString.Invariant($"{Name(pieces[i].Source.Kind)} [{i}]"));
            }
        }

        if (unmeasurable.Count > 0)
        {
            throw new ArgumentException(
                "Площадь этих примитивов посчитать нечем: " + string.Join(", ", unmeasurable) +
                ". В силуэт построенной детали они войдут, поэтому замер без них относился бы к другой фигуре. " +
                "Сплайн переведите в дуги и отрезки; надпись становится кривыми только внутри КОМПАС — её габарит даёт measure_text, " +
                "а силуэт мерится уже по построенному телу.", nameof(entities));
        }

        // The bounding box is built from outline-forming pieces only, so axes and points do not
        // stretch the raster.
        var reading = ContourGeometry.Box(pieces.Where(ContourGeometry.FormsOutline).ToList());

        if (reading is not { } box)
        {
            throw new ArgumentException("Среди примитивов нет ни одного, дающего контур силуэта: ось, точка, надпись и сплайн площади не образуют.", nameof(entities));
        }

        // Negated comparisons also reject a NaN width or height, not just zero.
        if (!(box.Width > 0) || !(box.Height > 0))
        {
            throw new ArgumentException(FormattableString.Invariant($"Силуэт вырожден: габарит {box.Width:F4}×{box.Height:F4} мм."), nameof(entities));
        }

        var notes = new List<string>();
        var step = Step(box, resolution, notes);
        // The curve flattening tolerance is a third of a pixel, so arc chords stay well below the
        // raster step.
        var outlines = ContourGeometry.Outlines(pieces, step / 3.0);

        notes.AddRange(outlines.Notes);

        if (outlines.Open.Count > 0)
        {
            throw new ArgumentException(
                "Контур не замкнут, а силуэт есть только у замкнутого: " + string.Join("; ", outlines.Open) +
                ". Сомкните контур (по этой же причине откажет и extrude) и повторите замер.", nameof(entities));
        }

        if (outlines.Loops.Count == 0)
        {
            throw new ArgumentException("Замкнутого контура среди примитивов нет — силуэта они не образуют.", nameof(entities));
        }

        // Пересечения проверяются до растра, чтобы не заполнять его зря.
        if (ContourGeometry.FindCrossing(outlines.Loops, 200000) is { } crossing)
        {
            throw new ArgumentException(
                FormattableString.Invariant($"Контуры пересекаются в точке ({crossing.X:0.###}, {crossing.Y:0.###}) — такой эскиз лица не образует, ") +
                "по нему откажет и extrude. Вложенный контур (вырез внутри контура) пересечением не считается и мерится как обычно.", nameof(entities));
        }

        // Pad empty pixels on each side keep the outer background connected around the whole
        // silhouette.
        var width = (int)Math.Ceiling(box.Width / step) + 2 * Pad;
        var height = (int)Math.Ceiling(box.Height / step) + 2 * Pad;
        var field = DistanceTransform.Compute(Rasterize(outlines.Loops, box.MinX, box.MinY, step, width, height), width, height);
        var cell = step * step;

        float deepest = 0;
        var deepestAt = 0;
        var area = 0;

        for (var i = 0; i < field.Length; i++)
        {
            // Inside pixels are the ones with a positive distance; the deepest one marks the
            // centre of the inscribed circle.
            if (field[i] <= 0)
            {
                continue;
            }

            area++;

            if (field[i] > deepest)
            {
                deepest = field[i];
                deepestAt = i;
            }
        }

        if (area == 0)
        {
            throw new ArgumentException("Силуэт не заполнил ни одного пикселя растра — контур слишком тонкий для замера.", nameof(entities));
        }

        var areaMm = area * cell;
        var region = MinRegion;
        var regions = DistanceTransform.Regions(field, width, height, region);

        // If no region reaches MinRegion pixels, the size filter is dropped to 1 so that a small
        // silhouette still gets a width and a neck.
        if (regions.Count == 0)
        {
            // Ни одна область не набрала порога — считаются все, даже самые мелкие.
            region = 1;
            regions = DistanceTransform.Regions(field, width, height, region);
        }

        // Distance values are in pixels; the smallest per-region peak is the half-width of the
        // thinnest region.
        var thinnestHalfPx = regions.Count == 0 ? deepest : regions.Min(r => r.Peak);

        var neck = DistanceTransform.FindNeck(field, width, height, Persistence, region);
        // HalfWidth is in pixels, so the neck in mm is 2·HalfWidth·step; for example, 5 px at 0.1
        // mm/px gives 1 mm.
        double? neckMm = neck is { } found ? 2 * found.HalfWidth * step : null;
        var neckAt = neck is { } wired ? World(wired.Index, width, box.MinX, box.MinY, step) : ((double, double)?)null;

        // The thinnest feature is whichever is smaller, the neck or the thinnest region's full
        // width; with no neck, MaxValue leaves only the region width.
        var feature = Math.Min(neckMm ?? double.MaxValue, 2 * thinnestHalfPx * step);

        if (feature / step < MinPixelsAcross)
        {
            notes.Add(FormattableString.Invariant(
                $"самая тонкая деталь силуэта — {feature / step:F1} px на этом растре; задайте resolution мельче, иначе числа грубы, а перемычка может и не найтись"));
        }

        var steps = Offsets(offsets, neckMm, deepest * step);
        var insets = new List<SilhouetteOffset>(steps.Count);

        foreach (var delta in steps)
        {
            // The inset is converted from mm to pixels because the distance field is in pixels;
            // the share is taken of the unshrunk area.
            var eroded = DistanceTransform.Erode(field, width, height, delta / step, region);
            insets.Add(new SilhouetteOffset(delta, eroded.Components, eroded.Area * cell, (double)eroded.Area / area));
        }

        return new SilhouetteMeasurement(entities.Count, outlines.Loops.Count, box, step, width, height,
            areaMm, regions.Count, 2 * thinnestHalfPx * step, deepest * step, World(deepestAt, width, box.MinX, box.MinY, step), neckMm, neckAt, insets, notes);
    }

    /// <summary>
    /// Отклоняет примитивы, которые не построились бы и в эскизе: неположительные размеры,
    /// вырожденные отрезки, дуги, прямоугольники и звенья ломаной, бесконечные координаты.
    /// </summary>
    private static void Require(SketchEntity e, int index)
    {
        switch (e.Kind)
        {
            case SketchEntityKind.Circle:
            case SketchEntityKind.Arc:
                Positive(e.Radius, "radius", e.Kind, index);
                break;
            case SketchEntityKind.Ellipse:
                Positive(e.SemiMajor, "semiMajor", e.Kind, index);
                Positive(e.SemiMinor, "semiMinor", e.Kind, index);
                break;
            case SketchEntityKind.Polygon:
                Positive(e.Radius, "radius", e.Kind, index);
                if (e.VertexCount < 3)
                {
                    throw new ArgumentException($"entities[{index}] (polygon): vertexCount должен быть >= 3, а задано {e.VertexCount}.");
                }
                break;
            case SketchEntityKind.Line:
                if (e.Points.Count >= 2 && ContourGeometry.Near(e.Points[0], e.Points[1], 1e-4))
                {
                    throw new ArgumentException($"entities[{index}] (line): концы совпадают — отрезок нулевой длины контура не образует.");
                }
                break;
            case SketchEntityKind.Arc3Points:
                if (e.Points.Count >= 3 && ContourGeometry.CircleThrough(e.Points[0], e.Points[1], e.Points[2]) is null)
                {
                    throw new ArgumentException($"entities[{index}] (arc3points): три точки лежат на одной прямой — дуга по ним не строится.");
                }
                break;
            case SketchEntityKind.Rectangle:
                if (e.Points.Count >= 2 &&
                    (Math.Abs(e.Points[0].X - e.Points[1].X) <= 1e-4 || Math.Abs(e.Points[0].Y - e.Points[1].Y) <= 1e-4))
                {
                    throw new ArgumentException($"entities[{index}] (rectangle): углы совпадают по одной из осей — стороны нулевой длины не строятся.");
                }
                break;
            case SketchEntityKind.Polyline when Coincident(e) is { } at:
                throw new ArgumentException($"entities[{index}] (polyline): точки [{at}] и [{at + 1}] совпадают — звено нулевой длины не строится.");
        }

        foreach (var (x, y) in e.Points)
        {
            if (!double.IsFinite(x) || !double.IsFinite(y))
            {
                throw new ArgumentException($"entities[{index}] ({Name(e.Kind)}): координата не является конечным числом.");
            }
        }
    }

    /// <summary>
    /// Индекс первого звена нулевой длины (у замкнутой ломаной — включая звено
    /// от последней точки к первой) либо null.
    /// </summary>
    private static int? Coincident(SketchEntity e)
    {
        // An open polyline of n points has n-1 links, while a closed one adds the link from the
        // last point back to the first, reached via the modulo.
        var count = e.Closed ? e.Points.Count : e.Points.Count - 1;

        for (var i = 0; i < count; i++)
        {
            if (ContourGeometry.Near(e.Points[i], e.Points[(i + 1) % e.Points.Count], 1e-4))
            {
                return i;
            }
        }

        return null;
    }

    private static void Positive(double value, string parameter, SketchEntityKind kind, int index)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentException(FormattableString.Invariant(
                $"entities[{index}] ({Name(kind)}): {parameter} должен быть > 0, а задано {value:G6}. Такой примитив не построится и в эскизе."));
        }
    }

    /// <summary>Вид примитива для текста ошибки.</summary>
    private static string Name(SketchEntityKind kind) => kind switch
    {
        SketchEntityKind.Spline => "сплайн",
        SketchEntityKind.Text => "надпись",
        SketchEntityKind.Arc3Points => "arc3points",
        _ => kind.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Шаг растра: заданный либо подобранный примерно под <see cref="TargetPixels"/> пикселей.
    /// Если растр с таким шагом не помещается в <see cref="MaxPixels"/>, шаг огрубляется,
    /// а в заметки пишется, с какого на какой.
    /// </summary>
    private static double Step(ContourBox box, double resolution, List<string> notes)
    {
        // An explicit resolution is used as given; the automatic one is clamped into
        // [MinResolution; MaxResolution].
        var raw = resolution > 0 ? resolution : Math.Clamp(Math.Sqrt(box.Width * box.Height / TargetPixels), MinResolution, MaxResolution);
        var fit = Fit(box);

        // Larger steps mean fewer pixels, so only a step finer than fit can overflow the budget.
        if (raw >= fit)
        {
            return raw;
        }

        notes.Add(FormattableString.Invariant(
            $"шаг растра огрублён с {raw:0.#####} до {fit:0.#####} мм/px — иначе растр не помещается в {MaxPixels / 1_000_000} млн пикселей"));

        return fit;
    }

    /// <summary>
    /// Наименьший шаг, при котором растр (габарит + поля) укладывается в бюджет: корень
    /// квадратного уравнения с запасом в пиксель на округление каждой стороны; если
    /// округление всё же выводит за бюджет, шаг растёт на 1% за попытку.
    /// </summary>
    private static double Fit(ContourBox box)
    {
        // This solves (W/s + 2Pad + 1)(H/s + 2Pad + 1) = MaxPixels for 1/s; the +1 covers the
        // ceiling on each side, and the root is the inverse of the step.
        var coefficient2 = box.Width * box.Height;
        var coefficient1 = (2.0 * Pad + 1) * (box.Width + box.Height);
        var constant = (2.0 * Pad + 1) * (2.0 * Pad + 1) - MaxPixels;
        var inverseStep = (-coefficient1 + Math.Sqrt(coefficient1 * coefficient1 - 4 * coefficient2 * constant)) / (2 * coefficient2);
        var step = 1.0 / inverseStep;

        // Floating rounding in the ceiling can still go over the budget, so the step grows 1% at a
        // time, at most 64 times.
        for (var attempt = 0; attempt < 64 && Pixels(box, step) > MaxPixels; attempt++)
        {
            step *= 1.01;
        }

        return step;
    }

    private static long Pixels(ContourBox box, double step) =>
        ((long)Math.Ceiling(box.Width / step) + 2 * Pad) * ((long)Math.Ceiling(box.Height / step) + 2 * Pad);

    private static readonly double[] DefaultSteps = [0.3, 0.5, 0.7, 0.8, 0.9, 1.0, 1.1, 1.2];

    /// <summary>Смещения для замера: заданные — проверенные и по возрастанию; иначе доли
    /// полуширины перемычки, а без неё — радиуса вписанной окружности.</summary>
    private static IReadOnlyList<double> Offsets(IReadOnlyList<double>? offsets, double? narrowWidth, double inscribed)
    {
        if (offsets is { Count: > 0 })
        {
            foreach (var value in offsets)
            {
                if (!double.IsFinite(value) || value < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(offsets), value, "Офсет должен быть конечным числом >= 0 (мм).");
                }
            }

            var given = new List<double>();
            // User offsets are sorted ascending, and duplicates are kept.
            given.AddRange(offsets.OrderBy(static (double offset) => offset));

            return given;
        }

        // Основание шагов — полуширина самой тонкой перемычки; если перемычки нет,
        // берётся радиус вписанной окружности.
        var basis = narrowWidth is { } wire ? wire / 2 : inscribed;
        var sized = new List<double>();
        // Offsets are rounded to 0.001 mm; for a basis of 2 mm this gives 0.6, 1.0, 1.4, …, 2.4.
        sized.AddRange(DefaultSteps.Select(step => Math.Round(step * basis, 3)));

        return sized;
    }

    private static (double X, double Y) World(int index, int width, double minX, double minY, double step) =>
        (minX + (index % width - Pad + 0.5) * step, minY + (index / width - Pad + 0.5) * step);

    /// <summary>
    /// Заливка контуров по правилу чёт-нечет построчно через центры пикселей.
    /// Горизонтальные рёбра пропускаются; полуоткрытый интервал по Y не даёт
    /// посчитать общую вершину двух рёбер дважды.
    /// </summary>
    private static byte[] Rasterize(IReadOnlyList<IReadOnlyList<(double X, double Y)>> loops, double minX, double minY, double step, int width, int height)
    {
        var edges = new List<(double X1, double Y1, double X2, double Y2)>();

        foreach (var loop in loops)
        {
            for (var i = 0; i < loop.Count; i++)
            {
                var current = loop[i];
                var next = loop[(i + 1) % loop.Count];
                var x1 = (current.X - minX) / step + Pad;
                var y1 = (current.Y - minY) / step + Pad;
                var x2 = (next.X - minX) / step + Pad;
                var y2 = (next.Y - minY) / step + Pad;

                // Horizontal edges never cross a scanline through pixel centres, and skipping them
                // also avoids division by zero below.
                if (y1 != y2)
                {
                    edges.Add((x1, y1, x2, y2));
                }
            }
        }

        var mask = new byte[width * height];
        var crossings = new List<double>();

        for (var row = 0; row < height; row++)
        {
            var scan = row + 0.5;

            crossings.Clear();

            foreach (var (x1, y1, x2, y2) in edges)
            {
                // The half-open [min, max) range counts a shared vertex of two adjacent edges only
                // once, which keeps the crossing count even.
                if (scan < Math.Min(y1, y2) || scan >= Math.Max(y1, y2))
                {
                    continue;
                }

                crossings.Add(x1 + (scan - y1) * (x2 - x1) / (y2 - y1));
            }

            if (crossings.Count < 2)
            {
                continue;
            }

            crossings.Sort();

            var start = row * width;

            for (var pair = 0; pair + 1 < crossings.Count; pair += 2)
            {
                // A pixel is filled when its centre x+0.5 lies within [left, right), so a span
                // that falls between two centres fills nothing.
                var from = (int)Math.Ceiling(crossings[pair] - 0.5);
                var to = (int)Math.Ceiling(crossings[pair + 1] - 0.5) - 1;

                // Spans entirely outside the raster are skipped, and partial ones are clipped to
                // [0, width-1].
                if (to < 0 || from >= width)
                {
                    continue;
                }

                for (var px = Math.Max(0, from); px <= Math.Min(width - 1, to); px++)
                {
                    mask[start + px] = 1;
                }
            }
        }

        return mask;
    }
}
