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
}

/// <summary>Замкнутая петля эскиза.</summary>
internal sealed record SketchLoop(IReadOnlyList<SketchCurve> Curves);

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
