// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Замкнутые контуры эскиза — то, что
// читают операции (выдавливание, вращение): основные (не вспомогательные и не осевые) отрезки, дуги и
// открытые сплайны сшиваются концами в петли; окружность, эллипс, многоугольник и замкнутый сплайн — петля
// сами по себе. Петля — кривые в осях эскиза от конца к концу: отрезки и дуги.
namespace KompasStandIn;

/// <summary>Кусок петли в осях эскиза: отрезок A→B или дуга с центром, радиусом, углом начала и углом поворота
/// (градусы; > 0 — против часовой стрелки) от A к B.</summary>
internal sealed record SketchCurve((double X, double Y) A, (double X, double Y) B, (double X, double Y) Center = default,
    double Radius = 0, double StartDeg = 0, double SweepDeg = 0)
{
    public bool IsArc => Radius > 0;

    public static SketchCurve Line((double X, double Y) a, (double X, double Y) b) => new(a, b);

    /// <summary>Дуга: центр, радиус, угол начала и угол поворота со знаком (360 — полная окружность).</summary>
    public static SketchCurve ArcOf((double X, double Y) center, double radius, double startDeg, double sweepDeg)
    {
        (double, double) At(double deg) =>
            (center.X + radius * Math.Cos(deg * Math.PI / 180), center.Y + radius * Math.Sin(deg * Math.PI / 180));
        return new SketchCurve(At(startDeg), At(startDeg + sweepDeg), center, radius, startDeg, sweepDeg);
    }

    public SketchCurve Reversed() => IsArc ? ArcOf(Center, Radius, StartDeg + SweepDeg, -SweepDeg) : Line(B, A);

    /// <summary>Точки куска от A к B (у дуги — через каждые ≤ <paramref name="stepDeg"/>°), без последней.</summary>
    public IEnumerable<(double X, double Y)> Sample(double stepDeg = 5)
    {
        if (!IsArc)
        {
            yield return A;
            yield break;
        }
        var steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(SweepDeg) / stepDeg));
        for (var i = 0; i < steps; i++)
        {
            var a = (StartDeg + SweepDeg * i / steps) * Math.PI / 180;
            yield return (Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a));
        }
    }
}

/// <summary>Замкнутая петля эскиза.</summary>
internal sealed record SketchLoop(IReadOnlyList<SketchCurve> Curves)
{
    /// <summary>Петля — одна полная окружность: её центр и радиус.</summary>
    public (double X, double Y, double Radius)? Circle =>
        Curves is [{ IsArc: true } c] && Math.Abs(Math.Abs(c.SweepDeg) - 360) < 1e-9 ? (c.Center.X, c.Center.Y, c.Radius) : null;

    /// <summary>Петля ломаной по точкам кусков.</summary>
    public IReadOnlyList<(double X, double Y)> Polygon => [.. Curves.SelectMany(c => c.Sample())];

    /// <summary>Площадь со знаком: > 0 — обход против часовой стрелки.</summary>
    public double Area
    {
        get
        {
            if (Circle is { } circle) return Math.Sign(Curves[0].SweepDeg) * Math.PI * circle.Radius * circle.Radius;
            var p = Polygon;
            var sum = 0.0;
            for (var i = 0; i < p.Count; i++)
            {
                var (a, b) = (p[i], p[(i + 1) % p.Count]);
                sum += a.X * b.Y - b.X * a.Y;
            }
            return sum / 2;
        }
    }

    public (double MinX, double MinY, double MaxX, double MaxY) Box
    {
        get
        {
            var p = Polygon;
            return (p.Min(q => q.X), p.Min(q => q.Y), p.Max(q => q.X), p.Max(q => q.Y));
        }
    }
}

internal sealed partial class StandInSketch
{
    /// <summary>Допуск сшивки концов, мм.</summary>
    internal const double JoinTolerance = 1e-4;

    /// <summary>Основная геометрия: то, что идёт в контуры.</summary>
    private IEnumerable<SketchItem> MainItems => Drawing.Items.Where(i => i.LineStyle == SketchItem.MainStyle);

    /// <summary>Замкнутые контуры основной геометрии эскиза.</summary>
    internal IReadOnlyList<SketchLoop> Contours()
    {
        Refresh();
        var loops = new List<SketchLoop>();
        var open = new List<SketchCurve>();
        foreach (var item in MainItems)
        {
            switch (item)
            {
                case SketchLine line:
                    open.Add(SketchCurve.Line((line.X1, line.Y1), (line.X2, line.Y2)));
                    break;
                case SketchArc arc:
                    open.Add(SketchCurve.ArcOf((arc.Xc, arc.Yc), arc.Radius, arc.Start, arc.Ccw ? arc.Sweep : -arc.Sweep));
                    break;
                case SketchCircle circle:
                    loops.Add(new SketchLoop([SketchCurve.ArcOf((circle.Xc, circle.Yc), circle.Radius, 0, 360)]));
                    break;
                case SketchPolyCurve { Closed: true } poly:
                    loops.Add(new SketchLoop([.. poly.Points.Select((p, i) => SketchCurve.Line(p, poly.Points[(i + 1) % poly.Points.Count]))]));
                    break;
                case SketchPolyCurve poly:
                    open.AddRange(poly.Points.Zip(poly.Points.Skip(1), SketchCurve.Line));
                    break;
            }
        }
        loops.AddRange(Chain(open));
        return loops;
    }

    /// <summary>Свободные концы основных отрезков, дуг и открытых сплайнов (0 — все контуры замкнуты).</summary>
    internal int OpenEnds
    {
        get
        {
            var ends = MainItems.SelectMany(i => i switch
            {
                SketchLine l => new[] { (l.X1, l.Y1), (l.X2, l.Y2) },
                SketchArc a => [(a.X1, a.Y1), (a.X2, a.Y2)],
                SketchPolyCurve { Closed: false, Kind: "spline" } s => [s.Points[0], s.Points[^1]],
                _ => [],
            }).ToList();
            return ends.Count(e => ends.Count(o => Near(o, e)) % 2 == 1);
        }
    }

    /// <summary>Осевые линии эскиза (стиль 3): ось вращения.</summary>
    internal IReadOnlyList<SketchLine> Axes => [.. Drawing.Items.OfType<SketchLine>().Where(l => l.LineStyle == SketchItem.AxisStyle)];

    private static bool Near((double X, double Y) a, (double X, double Y) b) =>
        Math.Abs(a.X - b.X) <= JoinTolerance && Math.Abs(a.Y - b.Y) <= JoinTolerance;

    /// <summary>Сшить куски концами в замкнутые петли; куски, не вошедшие в петлю, отбрасываются.</summary>
    private static IEnumerable<SketchLoop> Chain(List<SketchCurve> pieces)
    {
        var left = new List<SketchCurve>(pieces);
        while (left.Count > 0)
        {
            var first = left[0];
            left.RemoveAt(0);
            var loop = new List<SketchCurve> { first };
            var closed = Near(first.A, first.B);
            while (!closed)
            {
                var end = loop[^1].B;
                var next = left.FindIndex(c => Near(c.A, end) || Near(c.B, end));
                if (next < 0) break;
                var piece = Near(left[next].A, end) ? left[next] : left[next].Reversed();
                left.RemoveAt(next);
                loop.Add(piece);
                closed = Near(piece.B, first.A);
            }
            if (closed) yield return new SketchLoop(loop);
        }
    }
}
