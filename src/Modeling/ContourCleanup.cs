namespace Kompas.Mcp.Core.Modeling;

/// <summary>
/// Очистка эскизного контура от коротких примитивов-черт. Контур, нарезанный множеством мелких
/// отрезков, схлопывается: цепочки коротких примитивов удаляются, а соседи продлеваются до
/// пересечения, так что контур остается сшитым. Геометрия и точности — у <see cref="ContourGeometry"/>.
/// </summary>
public static class ContourCleanup
{
    /// <summary>
    /// Насколько узел может уйти от своего прежнего места, в долях порога <c>minSegment</c>.
    /// </summary>
    public const double MaxShiftFactor = 4.0;

    /// <summary>
    /// Схлопывание коротких черт: каждая цепочка идущих подряд примитивов короче
    /// <paramref name="minSegment"/> удаляется, а соседние с ней примитивы продлеваются до точки
    /// пересечения своих продолжений — если узел при этом сдвигается не дальше, чем на
    /// <see cref="MaxShiftFactor"/> порогов. Цепочки, которые сомкнуть нельзя, остаются и попадают в заметки.
    /// </summary>
    /// <param name="minSegment">
    /// Порог длины, мм: 0 — без этого шага, только пересборка.
    /// </param>
    public static ContourCleanupResult Apply(IReadOnlyList<SketchEntity> entities, double minSegment)
    {
        ArgumentNullException.ThrowIfNull(entities);
        if (!double.IsFinite(minSegment) || minSegment < 0)
            throw new ArgumentOutOfRangeException(nameof(minSegment), minSegment,
                "Порог minSegment должен быть конечным числом >= 0 (мм).");

        // Вспомогательные (построенные) примитивы не чистятся: контур чистится без них,
        // а они добавляются в конец как есть.
        if (minSegment > 0 && entities.Any(e => e.Construction))
        {
            // The inner call gets no construction entities, so it goes straight to cleanup.
            // Construction entities are appended unchanged and counted in both Before and After.
            ContourCleanupResult inner = Apply(entities.Where(e => !e.Construction).ToList(), minSegment);
            List<SketchEntity> construction = entities.Where(e => e.Construction).ToList();
            var merged = new List<SketchEntity>(inner.Entities.Count + construction.Count);
            merged.AddRange(inner.Entities);
            merged.AddRange(construction);
            // A contour entity keeps the number the inner cleanup gave it; construction entities
            // number on after the cleaned contour.
            int contour = 0, built = inner.Entities.Count;
            return inner with
            {
                Entities = merged,
                Before = inner.Before + construction.Count,
                After = inner.After + construction.Count,
                Numbers = entities.Select(e => e.Construction ? built++ : inner.Numbers[contour++]).ToList(),
            };
        }

        List<ContourPiece> pieces = ContourGeometry.Read(entities);
        ContourBox? box = ContourGeometry.Box(pieces);
        List<ContourRun> runs = ContourGeometry.Runs(pieces);
        var notes = new List<string>();
        var dropped = new bool[pieces.Count];
        double maxShift = 0;
        // With minSegment 0, nothing is dropped or moved. Pieces are only read and emitted again.
        if (minSegment > 0)
            foreach (ContourRun run in runs)
                maxShift = Math.Max(maxShift, Clean(pieces, run, minSegment, dropped, notes));

        var survivors = new List<ContourPiece>(pieces.Count);
        var result = new List<SketchEntity>(pieces.Count);
        for (int i = 0; i < pieces.Count; i++)
            if (!dropped[i])
            {
                survivors.Add(pieces[i]);
                result.Add(pieces[i].Emit());
            }

        int kept = 0;
        return new ContourCleanupResult(
            Entities: result, MinSegment: minSegment, Before: pieces.Count, After: result.Count,
            MaxNodeShift: maxShift, MinLength: MinLength(survivors), MaxGap: MaxGap(pieces, runs, dropped),
            BoxBefore: box, BoxAfter: ContourGeometry.Box(survivors), Notes: notes)
        {
            Numbers = dropped.Select(gone => gone ? -1 : kept++).ToList(),
        };
    }

    private static double Clean(List<ContourPiece> pieces, ContourRun run, double minSegment,
        bool[] dropped, List<string> notes)
    {
        int n = run.Count;
        // Порядок обхода примитивов цепи; у замкнутой цепи он начинается с первого длинного примитива,
        // чтобы цепочка коротких не разрывалась на шве.
        int[] order = new int[n];
        bool[] isShort = new bool[n];

        int first = 0;
        if (run.Closed)
        {
            first = -1;
            for (int j = 0; j < n && first < 0; j++)
                if (ContourGeometry.Length(pieces[run.Start + j]) >= minSegment)
                    first = j;
            // Every piece in the closed run is short, so nothing can be extended. The run stays
            // untouched and only a note is added.
            if (first < 0)
            {
                notes.Add(FormattableString.Invariant($"примитивы [{run.Start}..{run.End}] все короче ")
                    + FormattableString.Invariant($"{minSegment:0.###} мм — смыкать не с чем, порог для этого контура завышен"));
                return 0;
            }
        }

        for (int i = 0; i < n; i++)
        {
            // For a closed run with n = 5 and first = 2, order is Start+2, Start+3, Start+4,
            // Start+0, Start+1. Position 0 is then always a long piece.
            order[i] = run.Start + (run.Closed ? (first + i) % n : i);
            isShort[i] = ContourGeometry.Length(pieces[order[i]]) < minSegment;
        }

        double maxShift = 0;
        int cursor = 0;
        while (cursor < n)
        {
            if (!isShort[cursor]) { cursor++; continue; }
            int s = cursor;
            int e = cursor;
            while (e + 1 < n && isShort[e + 1]) e++;
            cursor = e + 1;

            // Соседи цепочки — длинные примитивы слева и справа от нее.
            int a = s - 1;
            // In a closed run, b wraps past the last position. a cannot go negative there, because
            // position 0 is long and a chain starts at 1 or later.
            int b = run.Closed ? (e + 1) % n : e + 1;
            if (a < 0 || b >= n)
            {
                notes.Add(Chain(order, s, e) + ": цепочка упирается в свободный конец разомкнутого контура");
                continue;
            }
            // This happens only in a closed run with a single long piece, which would then
            // neighbour the chain on both sides. For example, with n = 3 and the chain at 1..2, a
            // = 0 and b = (2 + 1) % 3 = 0.
            if (a == b)
            {
                notes.Add(Chain(order, s, e) + ": от контура остался бы один примитив");
                continue;
            }

            ContourPiece A = pieces[order[a]];
            ContourPiece B = pieces[order[b]];
            (double, double)? node = Intersect(A, B, pieces[order[s]].A);
            if (node is not { } p) { notes.Add(Chain(order, s, e) + ": продолжения соседей не пересекаются"); continue; }

            // The shift is measured from both old endpoints, because A's end and B's start may not
            // coincide. With minSegment 0.5, the limit is 4 × 0.5 = 2 mm.
            double shift = Math.Max(ContourGeometry.Distance(p, A.B), ContourGeometry.Distance(p, B.A));
            double limit = MaxShiftFactor * minSegment;
            if (shift > limit)
            {
                notes.Add(Chain(order, s, e) + FormattableString.Invariant($": узел уехал бы на {shift:F3} мм при пределе {limit:0.###} мм"));
                continue;
            }

            // Pieces are changed in place, so Emit and MaxGap see the new node. The arc midpoint
            // is recomputed so the three points still lie on the same circle between the new ends.
            A.B = p;
            if (A.IsArc) A.M = ContourGeometry.ArcMid(A.Center, A.Radius, A.A, p, A.M);
            A.Modified = true;
            B.A = p;
            if (B.IsArc) B.M = ContourGeometry.ArcMid(B.Center, B.Radius, p, B.B, B.M);
            B.Modified = true;
            // dropped is indexed like pieces, so the chain positions are mapped back through
            // order.
            for (int i = s; i <= e; i++) dropped[order[i]] = true;
            maxShift = Math.Max(maxShift, shift);
        }
        return maxShift;
    }

    private static string Chain(int[] order, int s, int e) =>
        "примитивы [" + string.Join(", ", order[s..(e + 1)].Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture))) + "]";

    /// <summary>Точка пересечения продолжений соседей; из двух — ближайшая к старому узлу.</summary>
    private static (double X, double Y)? Intersect(ContourPiece a, ContourPiece b, (double X, double Y) near)
    {
        if (!a.IsArc && !b.IsArc) return LineLine(a, b);
        if (!a.IsArc) return LineCircle(a, b.Center, b.Radius, near);
        if (!b.IsArc) return LineCircle(b, a.Center, a.Radius, near);
        return CircleCircle(a.Center, a.Radius, b.Center, b.Radius, near);
    }

    private static (double, double)? LineLine(ContourPiece a, ContourPiece b)
    {
        // P + t*u = Q + s*v; по правилу Крамера: D = u × v, t = (Q−P) × v / D.
        (double ux, double uy) = (a.B.X - a.A.X, a.B.Y - a.A.Y);
        (double vx, double vy) = (b.B.X - b.A.X, b.B.Y - b.A.Y);
        double d = ux * vy - uy * vx;
        // Parallel or degenerate directions have no single intersection.
        if (Math.Abs(d) < 1e-12) return null;
        (double wx, double wy) = (b.A.X - a.A.X, b.A.Y - a.A.Y);
        // t is not limited to [0, 1]: the infinite lines are intersected, so A may extend past its
        // end or be trimmed.
        double t = (wx * vy - wy * vx) / d;
        return (a.A.X + ux * t, a.A.Y + uy * t);
    }

    private static (double, double)? LineCircle(ContourPiece line, (double X, double Y) center, double radius, (double X, double Y) near)
    {
        (double dx, double dy) = (line.B.X - line.A.X, line.B.Y - line.A.Y);
        (double fx, double fy) = (line.A.X - center.X, line.A.Y - center.Y);
        double a = dx * dx + dy * dy;
        // A zero-length line has no direction and cannot be intersected.
        if (a < 1e-24) return null;
        double b = 2 * (fx * dx + fy * dy);
        double c = fx * fx + fy * fy - radius * radius;
        double disc = b * b - 4 * a * c;
        if (disc < 0) return null;
        double sq = Math.Sqrt(disc);
        // Both roots are on the infinite line, not only on the segment.
        double t1 = (-b - sq) / (2 * a);
        double t2 = (-b + sq) / (2 * a);
        var p = (line.A.X + dx * t1, line.A.Y + dy * t1);
        var q = (line.A.X + dx * t2, line.A.Y + dy * t2);
        return Closest(p, q, near);
    }

    private static (double, double)? CircleCircle((double X, double Y) c1, double r1, (double X, double Y) c2, double r2, (double X, double Y) near)
    {
        (double dx, double dy) = (c2.X - c1.X, c2.Y - c1.Y);
        double d = Math.Sqrt(dx * dx + dy * dy);
        // No intersection when the centres coincide, the circles are apart, or one lies inside the
        // other.
        if (d < 1e-12 || d > r1 + r2 || d < Math.Abs(r1 - r2)) return null;
        // For c1 = (0, 0), r1 = 5, c2 = (8, 0) and r2 = 5: a = 64 / 16 = 4 and h = 3, which gives
        // (4, −3) and (4, 3).
        double a = (r1 * r1 - r2 * r2 + d * d) / (2 * d);
        // Clamping to 0 keeps a near-tangent case from taking the square root of a slightly
        // negative number.
        double h = Math.Sqrt(Math.Max(0, r1 * r1 - a * a));
        (double mx, double my) = (c1.X + a * dx / d, c1.Y + a * dy / d);
        var p = (mx + h * dy / d, my - h * dx / d);
        var q = (mx - h * dy / d, my + h * dx / d);
        return Closest(p, q, near);
    }

    private static (double, double) Closest((double X, double Y) p, (double X, double Y) q, (double X, double Y) near) =>
        ContourGeometry.Distance(p, near) <= ContourGeometry.Distance(q, near) ? p : q;

    /// <summary>Длина самой короткой сохраненной кривой; 0, если кривых нет.</summary>
    private static double MinLength(List<ContourPiece> survivors)
    {
        double min = double.MaxValue;
        foreach (ContourPiece p in survivors)
            if (p.IsCurve) min = Math.Min(min, ContourGeometry.Length(p));
        // MaxValue is the marker for "no curves seen". Only pieces with IsCurve are measured.
        return min == double.MaxValue ? 0 : min;
    }

    /// <summary>
    /// Наибольший зазор между концом сохраненного примитива и началом следующего в той же цепи.
    /// </summary>
    private static double MaxGap(List<ContourPiece> pieces, List<ContourRun> runs, bool[] dropped)
    {
        double max = 0;
        foreach (ContourRun run in runs)
        {
            var survivors = new List<ContourPiece>();
            for (int i = run.Start; i <= run.End; i++)
                if (!dropped[i]) survivors.Add(pieces[i]);
            // With fewer than two surviving pieces there is no joint to measure.
            if (survivors.Count < 2) continue;
            // A closed run also measures the joint from its last survivor back to its first.
            int last = run.Closed ? survivors.Count : survivors.Count - 1;
            for (int i = 0; i < last; i++)
                max = Math.Max(max, ContourGeometry.Distance(survivors[i].B, survivors[(i + 1) % survivors.Count].A));
        }
        return max;
    }
}

/// <summary>
/// Габарит контура. <paramref name="Complete"/> — <c>false</c>, если охват надписи или сплайна
/// не учтен и истинный габарит больше.
/// </summary>
public readonly record struct ContourBox(double MinX, double MinY, double MaxX, double MaxY, bool Complete)
{
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;

    public string Describe() =>
        FormattableString.Invariant($"{Width:F3}×{Height:F3} мм, X[{MinX:F3}; {MaxX:F3}], Y[{MinY:F3}; {MaxY:F3}]")
        + (Complete ? "" : " (НЕПОЛОН: охват надписи и сплайна не считается — истинный габарит больше)");
}

public sealed record ContourCleanupResult(
    IReadOnlyList<SketchEntity> Entities,
    double MinSegment,
    int Before,
    int After,
    double MaxNodeShift,
    double MinLength,
    double MaxGap,
    ContourBox? BoxBefore,
    ContourBox? BoxAfter,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Only the piece counts are compared.
    /// </summary>
    public bool Changed => After != Before;

    /// <summary>
    /// Номер в <see cref="Entities"/> каждого примитива вызывающего, по его порядку; −1 — примитив убран чисткой.
    /// </summary>
    public IReadOnlyList<int> Numbers { get; init; } = [];

    /// <summary>Номер примитива вызывающего в <see cref="Entities"/>; отказ, если чистка его убрала.
    /// Номер вне списка остаётся как есть — его отвергнет разбор.</summary>
    public int Renumber(int entity, string where) =>
        entity < 0 || entity >= Numbers.Count ? entity
        : Numbers[entity] >= 0 ? Numbers[entity]
        : throw new ArgumentException(FormattableString.Invariant(
            $"{where}: примитив {entity} убран чисткой контура (minSegment={MinSegment:0.###} мм) — сошлитесь на оставшийся примитив или уменьшите minSegment."));

    /// <summary>Размеры с номерами примитивов вызывающего, переведёнными в <see cref="Entities"/>.</summary>
    public IReadOnlyList<SketchDimensionInput> Renumber(IReadOnlyList<SketchDimensionInput> dimensions)
    {
        for (int i = 0; i < dimensions.Count; i++)
        {
            // A null entry is left for the parse to refuse.
            if (dimensions[i] is not { } d) continue;
            d.Entity = Renumber(d.Entity, $"dimensions[{i}]");
            if (d.To?.Entity is { } to) d.To.Entity = Renumber(to, $"dimensions[{i}].to");
        }
        return dimensions;
    }

    /// <summary>Скругление — с номерами своих кривых в <see cref="Entities"/>; прочие примитивы как есть.</summary>
    public SketchEntity Renumber(SketchEntity entity) => entity.FilletOf is not { } f ? entity
        : entity with { FilletOf = f with
        {
            First = Renumber(f.First, $"fillet {f.First}↔{f.Second}"),
            Second = Renumber(f.Second, $"fillet {f.First}↔{f.Second}"),
        } };

    public string Describe()
    {
        string s = FormattableString.Invariant($"Чистка контура (minSegment={MinSegment:0.###} мм): примитивов {Before} → {After}");
        if (Changed)
        {
            s += FormattableString.Invariant($", узлы сдвинуты не более чем на {MaxNodeShift:F3} мм, самый короткий примитив {MinLength:F3} мм, стык контура {MaxGap:F4} мм");
            if (BoxBefore is { } b && BoxAfter is { } a)
                s += $", габарит {b.Describe()} → {a.Describe()}";
            s += ". Узкое место силуэта после чистки СУЖАЕТСЯ (острый угол вместо скругления срезает перемычки)"
                + " — меряйте его заново по ЭТОМУ контуру";
        }
        string note = Notes.Count == 0 ? ""
            : " Не сомкнуто: " + string.Join("; ", Notes)
            + ". Порог великоват для этого контура — уменьшайте его или ищите порог, дающий тот же результат"
            + " на соседних значениях: help(topic=\"contour-cleanup\").";
        return s + "." + note;
    }
}

/// <summary>Примитив контура, который чистка может изменить.</summary>
public sealed class ContourPiece
{
    public required SketchEntity Source { get; init; }
    public bool IsCurve { get; init; }
    public bool IsArc { get; init; }

    public (double X, double Y) A, M, B, Center;
    public double Radius;
    /// <summary>Изменены ли концы примитива — тогда <see cref="Emit"/> строит новый примитив.</summary>
    public bool Modified;

    public SketchEntity Emit()
    {
        if (!Modified) return Source;
        if (!IsArc)
            return Source with { Points = new[] { (A.X, A.Y), (B.X, B.Y) } };
        // A modified arc is always emitted as a three-point arc through A, M and B, whatever its
        // original kind.
        return Source with
        {
            Kind = SketchEntityKind.Arc3Points,
            Points = new[] { (A.X, A.Y), (M.X, M.Y), (B.X, B.Y) },
        };
    }
}
