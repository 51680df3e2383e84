// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Размеры и ограничения эскиза.
// Каждое ограничение — уравнения над числами объектов (концы отрезков, центры и радиусы, углы дуг).
// Определённость эскиза — число свободных степеней: неизвестные минус ранг уравнений. Управляющий размер,
// который уже следует из остальных (ранг не растёт), отвергается как лишний. Значение размера с переменной
// меняет геометрию: уравнения решаются методом Гаусса — Ньютона с наименьшим сдвигом.
using System.Runtime.InteropServices;
using Kompas6Constants;
using KompasAPI7;

namespace KompasStandIn;

/// <summary>Размер эскиза: меряет геометрию, к которой привязан; управляющий держит её на своей величине.</summary>
internal abstract class SketchDimension(StandInSketchDocument document) : SketchItem(document, DimensionKind)
{
    /// <summary>Текущая величина по геометрии (мм или градусы).</summary>
    internal abstract double Measure();

    /// <summary>Объекты геометрии, к которым привязан размер.</summary>
    internal abstract IEnumerable<SketchItem> Bases();

    /// <summary>Величина, которую держит управляющий размер; null — размер не управляющий.</summary>
    internal double? Target { get; set; }

    /// <summary>Переменная размера (ksCDimWithVariable); null — её нет.</summary>
    internal StandInSketchVariable? Variable { get; set; }

    public override bool Update() => Alive && double.IsFinite(Measure());

    internal override (double, double, double, double)? Box() => null;

    internal override void Move(double dx, double dy) { }

    internal override (string, string) Describe() => ("dimension", F(Measure()));

    protected static SketchItem? Item(object? o) => o as SketchItem;
}

/// <summary>Линейный размер между двумя точками: горизонтальный, вертикальный или по прямой.</summary>
internal sealed class SketchLineDimension(StandInSketchDocument document) : SketchDimension(document), LineDimension
{
    private (SketchItem Item, int Index)? _first, _second;

    public double X1 { get => Ends().P.X; set => _p1 = (value, _p1.Y); }
    public double Y1 { get => Ends().P.Y; set => _p1 = (_p1.X, value); }
    public double X2 { get => Ends().Q.X; set => _p2 = (value, _p2.Y); }
    public double Y2 { get => Ends().Q.Y; set => _p2 = (_p2.X, value); }
    public double X3 { get; set; }
    public double Y3 { get; set; }
    public ksLineDimensionOrientationEnum Orientation { get; set; }

    private (double X, double Y) _p1, _p2;

    /// <summary>Концы размера: у привязанного — точки геометрии, иначе записанные.</summary>
    private ((double X, double Y) P, (double X, double Y) Q) Ends() =>
        (_first is var (a, i) && a.PointAt(i) is { } p ? p : _p1, _second is var (b, j) && b.PointAt(j) is { } q ? q : _p2);

    internal override double Measure()
    {
        var (p, q) = Ends();
        return Orientation switch
        {
            ksLineDimensionOrientationEnum.ksLinDHorizontal => Math.Abs(q.X - p.X),
            ksLineDimensionOrientationEnum.ksLinDVertical => Math.Abs(q.Y - p.Y),
            _ => Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y)),
        };
    }

    internal override IEnumerable<SketchItem> Bases() => new[] { _first?.Item, _second?.Item }.OfType<SketchItem>().Distinct();

    /// <summary>Привязка концов к точкам геометрии, на которые они указывают: два «совпадения точек».</summary>
    public override bool Associate()
    {
        _first = Document.PointNear(_p1.X, _p1.Y, null);
        _second = Document.PointNear(_p2.X, _p2.Y, _first);
        foreach (var (end, target) in new[] { (0, _first), (1, _second) })
            if (target is var (item, index))
                Document.Constraints.Add(new SketchConstraint(this)
                {
                    ConstraintType = ksConstraintTypeEnum.ksCMergePoints, Index = end, Partner = item, PartnerIndex = index,
                });
        return _first is not null && _second is not null;
    }
}

/// <summary>Диаметральный или радиальный размер окружности или дуги.</summary>
internal sealed class SketchCircularDimension(StandInSketchDocument document, bool diameter)
    : SketchDimension(document), DiametralDimension, RadialDimension
{
    private object? _base;

    public object? BaseObject
    {
        get => _base;
        set => _base = value is null or SketchCircle or SketchArc
            ? value
            : throw new COMException("Базой размера может быть только окружность или дуга.");
    }

    public double Xc { get => (_base as ICircle)?.Xc ?? (_base as IArc)?.Xc ?? 0; set { } }
    public double Yc { get => (_base as ICircle)?.Yc ?? (_base as IArc)?.Yc ?? 0; set { } }
    public double Radius { get => (_base as ICircle)?.Radius ?? (_base as IArc)?.Radius ?? 0; set { } }
    public bool DimensionType { get; set; }

    public override bool Update() => _base is SketchItem { Alive: true } && Alive;

    internal override double Measure() => diameter ? 2 * Radius : Radius;

    internal override IEnumerable<SketchItem> Bases() => Item(_base) is { } b ? [b] : [];
}

/// <summary>Угловой размер между двумя отрезками или отрезком и проекцией оси.</summary>
internal sealed class SketchAngleDimension(StandInSketchDocument document) : SketchDimension(document), IAngleDimension
{
    public double Xc { get; set; }
    public double Yc { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
    public double X3 { get; set; }
    public double Y3 { get; set; }
    public ksAngleDimTypeEnum DimensionType { get; set; }
    public object? BaseObject1 { get; set; }
    public object? BaseObject2 { get; set; }

    internal static (double X, double Y)? Direction(object? o) => o switch
    {
        SketchLine l when l.Length > 1e-12 => ((l.X2 - l.X1) / l.Length, (l.Y2 - l.Y1) / l.Length),
        SketchProjectedLine p => p.Direction,
        _ => null,
    };

    public override bool Update() => Alive && Direction(BaseObject1) is not null && Direction(BaseObject2) is not null;

    /// <summary>Угол между прямыми: меньший (до 90°) или дополнительный к нему.</summary>
    internal override double Measure()
    {
        if (Direction(BaseObject1) is not { } a || Direction(BaseObject2) is not { } b) return double.NaN;
        var acute = Math.Acos(Math.Clamp(Math.Abs(a.X * b.X + a.Y * b.Y), 0, 1)) * 180 / Math.PI;
        return DimensionType == ksAngleDimTypeEnum.ksADMaxAngle ? 180 - acute : acute;
    }

    internal override IEnumerable<SketchItem> Bases() => new[] { Item(BaseObject1), Item(BaseObject2) }.OfType<SketchItem>();
}

/// <summary>Ограничение объекта эскиза (API7 IParametriticConstraint).</summary>
internal sealed class SketchConstraint(SketchItem owner) : IParametriticConstraint
{
    private (double X, double Y)? _fixedAt;
    private (double X, double Y)? _fixedDirection;
    private double _fixedRadius;
    private double _tangentSign = 1;

    internal SketchItem Owner { get; } = owner;

    public ksConstraintTypeEnum ConstraintType { get; set; }
    public int Index { get; set; }
    public IDrawingObject? Partner { get; set; }
    public int PartnerIndex { get; set; }
    public IDrawingObject? Axis { get; set; }

    /// <summary>Имя переменной размера с переменной; пусто — переменной нет.</summary>
    public string Variable => (Owner as SketchDimension)?.Variable?.name ?? "";

    public bool Create() => Owner.Document.AddConstraint(this);

    internal SketchItem? Other => Partner as SketchItem;

    /// <summary>Тип с номером без имени (так их передаёт построение детали).</summary>
    internal const int RadiusFixed = 14, TangentCurves = 15, SymmetricPoints = 16, DirectionFixed = 18;

    /// <summary>Проверить ограничение и запомнить то, что оно держит (точку, направление, радиус).</summary>
    internal bool Prepare()
    {
        var partnered = (int)ConstraintType is (int)ksConstraintTypeEnum.ksCPointOnCurve or (int)ksConstraintTypeEnum.ksCHorizontalPoints
            or (int)ksConstraintTypeEnum.ksCVerticalPoints or (int)ksConstraintTypeEnum.ksCMergePoints
            or (int)ksConstraintTypeEnum.ksCPerpendicular or (int)ksConstraintTypeEnum.ksCTangentToCurve
            or TangentCurves or SymmetricPoints;
        if (!Owner.Alive || (partnered && Other is not { Alive: true })) return false;
        switch ((int)ConstraintType)
        {
            case (int)ksConstraintTypeEnum.ksCFixedPoint:
                _fixedAt = Owner.PointAt(Index);
                return _fixedAt is not null || Owner.ParamCount == 0;
            case (int)ksConstraintTypeEnum.ksCHorizontal or (int)ksConstraintTypeEnum.ksCVertical or DirectionFixed:
                if (Owner is not SketchLine line || line.Length < 1e-12) return false;
                _fixedDirection = ((line.X2 - line.X1) / line.Length, (line.Y2 - line.Y1) / line.Length);
                return true;
            case (int)ksConstraintTypeEnum.ksCMergePoints or (int)ksConstraintTypeEnum.ksCHorizontalPoints
                or (int)ksConstraintTypeEnum.ksCVerticalPoints:
                return Owner.PointAt(Index) is not null && Other!.PointAt(PartnerIndex) is not null;
            case (int)ksConstraintTypeEnum.ksCPointOnCurve:
                return Owner.PointAt(Index) is not null && Other is SketchLine or SketchCircle or SketchArc or SketchProjectedLine;
            case (int)ksConstraintTypeEnum.ksCPerpendicular:
                return Owner is SketchLine && Other is SketchLine or SketchProjectedLine;
            case (int)ksConstraintTypeEnum.ksCTangentToCurve or TangentCurves:
                if (TangentGap(out var sign) is null) return false;
                _tangentSign = sign;
                return true;
            case SymmetricPoints:
                return Axis is SketchLine or SketchProjectedLine && Owner.PointAt(Index) is not null && Other!.PointAt(PartnerIndex) is not null;
            case RadiusFixed:
                if (Owner is not SketchCircularDimension circular) return false;
                _fixedRadius = circular.Radius;
                return true;
            case (int)ksConstraintTypeEnum.ksCFixedDim:
                return Owner is SketchDimension dimension && dimension.Bases().Any() && double.IsFinite(dimension.Measure());
            case (int)ksConstraintTypeEnum.ksCDimWithVariable:
                return Owner is SketchDimension { Target: not null };
            default:
                return false;
        }
    }

    /// <summary>Уравнения ограничения: невязки, которые равны нулю, когда оно выполнено.</summary>
    internal IEnumerable<Func<double>> Equations()
    {
        var type = (int)ConstraintType;
        (double X, double Y) P(SketchItem item, int index) => item.PointAt(index) ?? (0, 0);
        switch (type)
        {
            case (int)ksConstraintTypeEnum.ksCFixedPoint when _fixedAt is { } at:
                yield return () => P(Owner, Index).X - at.X;
                yield return () => P(Owner, Index).Y - at.Y;
                break;
            case (int)ksConstraintTypeEnum.ksCMergePoints when Owner is not SketchDimension:
                yield return () => P(Owner, Index).X - P(Other!, PartnerIndex).X;
                yield return () => P(Owner, Index).Y - P(Other!, PartnerIndex).Y;
                break;
            case (int)ksConstraintTypeEnum.ksCHorizontalPoints:
                yield return () => P(Owner, Index).Y - P(Other!, PartnerIndex).Y;
                break;
            case (int)ksConstraintTypeEnum.ksCVerticalPoints:
                yield return () => P(Owner, Index).X - P(Other!, PartnerIndex).X;
                break;
            case (int)ksConstraintTypeEnum.ksCHorizontal:
                yield return () => ((SketchLine)Owner).Y2 - ((SketchLine)Owner).Y1;
                break;
            case (int)ksConstraintTypeEnum.ksCVertical:
                yield return () => ((SketchLine)Owner).X2 - ((SketchLine)Owner).X1;
                break;
            case DirectionFixed when _fixedDirection is { } d:
                yield return () => ((SketchLine)Owner).X2 - ((SketchLine)Owner).X1 is var dx && ((SketchLine)Owner).Y2 - ((SketchLine)Owner).Y1 is var dy
                    ? dx * d.Y - dy * d.X : 0;
                break;
            case (int)ksConstraintTypeEnum.ksCPointOnCurve:
                yield return () => DistanceTo(Other!, P(Owner, Index));
                break;
            case (int)ksConstraintTypeEnum.ksCPerpendicular:
                yield return () => Dir(Owner) is var a && Dir(Other!) is var b ? a.X * b.X + a.Y * b.Y : 0;
                break;
            case (int)ksConstraintTypeEnum.ksCTangentToCurve or TangentCurves:
                yield return () => TangentGap(out _) is { } gap ? gap(_tangentSign) : 0;
                break;
            case SymmetricPoints:
                yield return () => Mid() is var m ? DistanceTo((SketchItem)Axis!, m) : 0;
                yield return () => Dir((SketchItem)Axis!) is var a
                    ? (P(Owner, Index).X - P(Other!, PartnerIndex).X) * a.X + (P(Owner, Index).Y - P(Other!, PartnerIndex).Y) * a.Y : 0;
                break;
            case RadiusFixed:
                yield return () => ((SketchCircularDimension)Owner).Radius - _fixedRadius;
                break;
            case (int)ksConstraintTypeEnum.ksCFixedDim when Owner is SketchDimension dimension:
                yield return () => dimension.Target is { } target ? dimension.Measure() - target : 0;
                break;
        }

        (double X, double Y) Mid() => ((P(Owner, Index).X + P(Other!, PartnerIndex).X) / 2, (P(Owner, Index).Y + P(Other!, PartnerIndex).Y) / 2);
    }

    private static (double X, double Y) Dir(SketchItem item) => item switch
    {
        SketchLine l => (l.X2 - l.X1, l.Y2 - l.Y1),
        SketchProjectedLine p => p.Direction,
        _ => (0, 0),
    };

    /// <summary>Расстояние со знаком от точки до прямой, окружности или дуги.</summary>
    private static double DistanceTo(SketchItem curve, (double X, double Y) p)
    {
        switch (curve)
        {
            case SketchLine l:
                var length = Math.Max(l.Length, 1e-12);
                return ((l.X2 - l.X1) * (p.Y - l.Y1) - (l.Y2 - l.Y1) * (p.X - l.X1)) / length;
            case SketchProjectedLine line:
                return line.Direction.X * (p.Y - line.Point.Y) - line.Direction.Y * (p.X - line.Point.X);
            case SketchCircle c:
                return Math.Sqrt((p.X - c.Xc) * (p.X - c.Xc) + (p.Y - c.Yc) * (p.Y - c.Yc)) - c.Radius;
            case SketchArc a:
                return Math.Sqrt((p.X - a.Xc) * (p.X - a.Xc) + (p.Y - a.Yc) * (p.Y - a.Yc)) - a.Radius;
            default:
                return 0;
        }
    }

    /// <summary>Невязка касания (отрезок — дуга или окружность, две дуги); null — пара не касается по типу.</summary>
    private Func<double, double>? TangentGap(out double sign)
    {
        sign = 1;
        (double X, double Y, double R)? Round(SketchItem? item) => item switch
        {
            SketchArc a => (a.Xc, a.Yc, a.Radius),
            SketchCircle c => (c.Xc, c.Yc, c.Radius),
            _ => null,
        };
        var (a, b) = (Owner, Other);
        if (b is null) return null;
        if (a is SketchLine && Round(b) is not null) (a, b) = (b, a);
        if (b is SketchLine line && Round(a) is not null)
            return _ => Round(a) is var (x, y, r) ? Math.Abs(DistanceTo(line, (x, y))) - r : 0;
        if (Round(a) is var (x1, y1, r1) && Round(b) is var (x2, y2, r2))
        {
            // Внешнее касание — расстояние центров равно сумме радиусов, внутреннее — разности.
            var d = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            sign = Math.Abs(d - (r1 + r2)) <= Math.Abs(d - Math.Abs(r1 - r2)) ? 1 : -1;
            return s => Round(a) is var (ax, ay, ar) && Round(b) is var (bx, by, br)
                ? Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay)) - (s > 0 ? ar + br : Math.Abs(ar - br))
                : 0;
        }
        return null;
    }
}

/// <summary>Система уравнений рисунка эскиза: неизвестные — числа подвижных объектов, уравнения — ограничения.</summary>
internal sealed class SketchSystem
{
    private readonly List<(SketchItem Item, int Index)> _unknowns = [];
    private readonly List<Func<double>> _equations = [];

    public SketchSystem(StandInSketchDocument document, SketchConstraint? extra = null)
    {
        foreach (var item in document.Items)
            for (var i = 0; i < item.ParamCount; i++) _unknowns.Add((item, i));
        foreach (var c in document.Constraints.Append(extra).OfType<SketchConstraint>()) _equations.AddRange(c.Equations());
        OpaqueFreedom = document.Items.Where(i => i.ParamCount == 0 && i.Freedom > 0
            && !document.Constraints.Any(c => c.Owner == i && c.ConstraintType == ksConstraintTypeEnum.ksCFixedPoint)).Sum(i => i.Freedom);
    }

    /// <summary>Степени свободы кривых, у которых нет неизвестных (эллипсы, многоугольники, сплайны).</summary>
    private int OpaqueFreedom { get; }

    /// <summary>Свободные степени: неизвестные минус ранг уравнений.</summary>
    public int Freedom => _unknowns.Count - Rank(Jacobian()) + OpaqueFreedom;

    public int EquationRank => Rank(Jacobian());

    private double[,] Jacobian()
    {
        var jacobian = new double[_equations.Count, _unknowns.Count];
        for (var k = 0; k < _unknowns.Count; k++)
        {
            var (item, index) = _unknowns[k];
            var value = item.GetParam(index);
            var h = 1e-6 * (1 + Math.Abs(value));
            item.SetParam(index, value + h);
            var plus = _equations.Select(e => e()).ToArray();
            item.SetParam(index, value - h);
            var minus = _equations.Select(e => e()).ToArray();
            item.SetParam(index, value);
            for (var e = 0; e < _equations.Count; e++) jacobian[e, k] = (plus[e] - minus[e]) / (2 * h);
        }
        return jacobian;
    }

    private static int Rank(double[,] source)
    {
        var (rows, cols) = (source.GetLength(0), source.GetLength(1));
        var m = (double[,])source.Clone();
        var scale = 0.0;
        foreach (var v in m) scale = Math.Max(scale, Math.Abs(v));
        var tolerance = 1e-7 * Math.Max(scale, 1);
        var rank = 0;
        for (var col = 0; col < cols && rank < rows; col++)
        {
            var pivot = rank;
            for (var r = rank + 1; r < rows; r++)
                if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col])) pivot = r;
            if (Math.Abs(m[pivot, col]) <= tolerance) continue;
            for (var c = 0; c < cols; c++) (m[rank, c], m[pivot, c]) = (m[pivot, c], m[rank, c]);
            for (var r = 0; r < rows; r++)
            {
                if (r == rank) continue;
                var f = m[r, col] / m[rank, col];
                if (f == 0) continue;
                for (var c = col; c < cols; c++) m[r, c] -= f * m[rank, c];
            }
            rank++;
        }
        return rank;
    }

    /// <summary>Довести геометрию до выполнения уравнений наименьшими сдвигами; false — не сошлось.
    /// Числа после решения округляются до 1e-9 — без хвостов счёта.</summary>
    public bool Solve()
    {
        var solved = Iterate();
        foreach (var (item, index) in _unknowns) item.SetParam(index, Math.Round(item.GetParam(index), 9));
        return solved;
    }

    private bool Iterate()
    {
        for (var iteration = 0; iteration < 60; iteration++)
        {
            var residual = _equations.Select(e => e()).ToArray();
            if (residual.All(r => Math.Abs(r) < 1e-9)) return true;
            var j = Jacobian();
            var (rows, cols) = (residual.Length, _unknowns.Count);
            // Шаг наименьшей длины: (J·Jᵀ + λI)·y = r, сдвиг = −Jᵀ·y.
            var a = new double[rows, rows + 1];
            for (var r1 = 0; r1 < rows; r1++)
            {
                for (var r2 = 0; r2 < rows; r2++)
                {
                    var sum = 0.0;
                    for (var c = 0; c < cols; c++) sum += j[r1, c] * j[r2, c];
                    a[r1, r2] = sum + (r1 == r2 ? 1e-10 : 0);
                }
                a[r1, rows] = residual[r1];
            }
            var y = SolveLinear(a, rows);
            for (var c = 0; c < cols; c++)
            {
                var step = 0.0;
                for (var r = 0; r < rows; r++) step += j[r, c] * y[r];
                var (item, index) = _unknowns[c];
                item.SetParam(index, item.GetParam(index) - step);
            }
        }
        return _equations.All(e => Math.Abs(e()) < 1e-6);
    }

    private static double[] SolveLinear(double[,] a, int n)
    {
        for (var col = 0; col < n; col++)
        {
            var pivot = col;
            for (var r = col + 1; r < n; r++)
                if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
            for (var c = 0; c <= n; c++) (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);
            if (Math.Abs(a[col, col]) < 1e-14) continue;
            for (var r = 0; r < n; r++)
            {
                if (r == col) continue;
                var f = a[r, col] / a[col, col];
                for (var c = col; c <= n; c++) a[r, c] -= f * a[col, c];
            }
        }
        var x = new double[n];
        for (var r = 0; r < n; r++) x[r] = Math.Abs(a[r, r]) < 1e-14 ? 0 : a[r, n] / a[r, r];
        return x;
    }
}
