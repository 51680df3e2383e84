using Kompas.Mcp.Core.Modeling;

namespace Kompas.Mcp.Core.Query;

/// <summary>Декартова базовая плоскость сечения: одна координата равна смещению, две других — оси профиля.</summary>
public sealed record SectionPlane(BasePlane Plane, double Offset)
{
    /// <summary>Нормаль плоскости: индекс координаты, равной смещению (X=0, Y=1, Z=2).</summary>
    public int NormalIndex => Plane switch
    {
        BasePlane.XOY => 2,
        BasePlane.XOZ => 1,
        _ => 0
    };

    /// <summary>Первая плоскостная ось сечения (Y для YOZ, иначе X).</summary>
    public int AIndex => Plane == BasePlane.YOZ ? 1 : 0;

    /// <summary>Вторая плоскостная ось сечения (Y для XOY, иначе Z).</summary>
    public int BIndex => Plane == BasePlane.XOY ? 1 : 2;

    public static string AxisName(int index) => index switch { 0 => "X", 1 => "Y", _ => "Z" };

    /// <summary>Ось нормали: X, Y или Z.</summary>
    public string NormalName => AxisName(NormalIndex);

    /// <summary>Имя первой оси сечения.</summary>
    public string AName => AxisName(AIndex);

    /// <summary>Имя второй оси сечения.</summary>
    public string BName => AxisName(BIndex);

    /// <summary>Знаковое расстояние точки до плоскости, мм.</summary>
    public double Side(Point3d p) => Get(p, NormalIndex) - Offset;

    /// <summary>Первая плоскостная координата точки, мм.</summary>
    public double A(Point3d p) => Get(p, AIndex);

    /// <summary>Вторая плоскостная координата точки, мм.</summary>
    public double B(Point3d p) => Get(p, BIndex);

    /// <summary>Точка на плоскости: координата по нормали заменена смещением.</summary>
    public Point3d OnPlane(Point3d p) => NormalIndex switch
    {
        0 => p with { X = Offset },
        1 => p with { Y = Offset },
        _ => p with { Z = Offset }
    };

    /// <summary>3D-точка по координатам плоскости a и b на смещении offset.</summary>
    public Point3d ToWorld(double a, double b)
    {
        // The three indices are always different for every plane, so every element is set before
        // it is read.
        Span<double> c = stackalloc double[3];
        c[NormalIndex] = Offset;
        c[AIndex] = a;
        c[BIndex] = b;
        return new(c[0], c[1], c[2]);
    }

    internal static double Get(Point3d p, int index) => index switch { 0 => p.X, 1 => p.Y, _ => p.Z };
}

/// <summary>Площадь, центроид и моменты инерции сечения относительно центроидальных осей.</summary>
public sealed record SectionProperties
{
    public double Area { get; init; }
    public double CentroidA { get; init; }
    public double CentroidB { get; init; }
    public double MinA { get; init; }
    public double MaxA { get; init; }
    public double MinB { get; init; }
    public double MaxB { get; init; }
    /// <summary>Момент инерции относительно оси A, мм⁴.</summary>
    public double Iaa { get; init; }
    /// <summary>Момент инерции относительно оси B, мм⁴.</summary>
    public double Ibb { get; init; }
    /// <summary>Центробежный момент инерции, мм⁴ (при симметрии сечения 0).</summary>
    public double Iab { get; init; }
    /// <summary>Число учтённых отрезков контура.</summary>
    public int Segments { get; init; }

    /// <summary>Полярный момент инерции Ip = Iaa + Ibb.</summary>
    public double Polar => Iaa + Ibb;

    /// <summary>Главные моменты инерции: большее и меньшее.</summary>
    public (double Max, double Min) Principal
    {
        get
        {
            var mean = (Iaa + Ibb) / 2;
            // These are the centre and radius of Mohr's circle. For example, Iaa = 3, Ibb = 1, Iab
            // = 1 give 2 ± √2, which is about 3.414 and 0.586.
            var radius = Math.Sqrt(Math.Pow((Iaa - Ibb) / 2, 2) + Iab * Iab);
            return (mean + radius, mean - radius);
        }
    }

    /// <summary>Угол главных осей от оси A, град.; при равных главных моментах — null.</summary>
    public double? PrincipalAngleDeg
    {
        get
        {
            var (max, min) = Principal;
            // This is a relative test with a floor, so very small sections do not divide by zero.
            if (max - min <= 1e-6 * Math.Max(Math.Abs(max), 1e-12))
                return null; // главные моменты равны — оси любые
            // This gives the major axis angle in (-90, 90]. For example, Iaa = 2, Ibb = 1, Iab = 0
            // give 0°.
            var angle = 0.5 * Math.Atan2(-2 * Iab, Iaa - Ibb) * 180 / Math.PI;
            // A result of exactly -90 is mapped to +90, so the same axis always reports one value.
            return angle > -90 ? angle : angle + 180;
        }
    }

    /// <summary>Момент сопротивления при изгибе вокруг оси A (волокно по B), мм³; null при вырожденном габарите.</summary>
    public double? Waa => Modulus(Iaa, Math.Max(MaxB - CentroidB, CentroidB - MinB));

    /// <summary>Момент сопротивления при изгибе вокруг оси B (волокно по A), мм³; null при вырожденном габарите.</summary>
    public double? Wbb => Modulus(Ibb, Math.Max(MaxA - CentroidA, CentroidA - MinA));

    /// <summary>
    /// A flat extent gives null instead of a huge or infinite modulus.
    /// </summary>
    private static double? Modulus(double inertia, double fiber) => fiber > 1e-12 ? inertia / fiber : null;
}

/// <summary>Геометрия сечения: уточнение кривых рекурсивным делением хорды и пересечение отрезков с плоскостью.</summary>
public static class SectionGeometry
{
    /// <summary>Рекурсивно дополняет interior точками кривой между p0 и p1, пока прогиб хорды больше tolerance.</summary>
    /// <returns>Число участков, на которых кривая не вернула точку или вернула точку, далёкую от хорды.</returns>
    public static int Refine(Point3d p0, Point3d p1, Func<Point3d, Point3d?> onCurve, int depth, double tolerance, List<Point3d> interior)
    {
        if (depth <= 0)
            return 0;

        var mid = new Point3d((p0.X + p1.X) / 2, (p0.Y + p1.Y) / 2, (p0.Z + p1.Z) / 2);
        // Probing at the chord midpoint makes the sag the distance from the chord to the curve
        // near its middle.
        if (onCurve(mid) is not { } curve)
            return 1; // кривая не ответила
        double sag = Length(Sub(curve, mid));
        // A curve point farther than half the chord from the midpoint cannot be on the arc between
        // p0 and p1, so that span is counted as missed and left unrefined.
        if (sag > Length(Sub(p1, p0)) / 2)
            return 1; // отклик дальше половины хорды — точка чужая
        if (sag <= tolerance)
            return 0;

        // Recursing on the left half, then adding the split point, then the right half keeps
        // interior ordered from p0 to p1.
        var missed = Refine(p0, curve, onCurve, depth - 1, tolerance, interior);
        interior.Add(curve);
        return missed + Refine(curve, p1, onCurve, depth - 1, tolerance, interior);
    }

    /// <summary>Отрезок, по которому плоскость режет треугольник p0-p1-p2; false — треугольник плоскость не пересекает.</summary>
    /// <remarks>Отрезок a→b направлен по обходу треугольника (вдоль нормаль треугольника × нормаль плоскости), поэтому
    /// контур одного замкнутого тела собирается с одним знаком площади, а контур полости — с обратным.</remarks>
    public static bool TrySlice(SectionPlane plane, Point3d p0, Point3d p1, Point3d p2, double eps, out Point3d a, out Point3d b)
    {
        a = default;
        b = default;
        // Distances closer than eps are snapped to zero, so a mesh vertex lying on the plane counts
        // as on the non-positive side and is crossed by exactly one of its edges.
        double s0 = Snap(plane.Side(p0), eps), s1 = Snap(plane.Side(p1), eps), s2 = Snap(plane.Side(p2), eps);
        Span<Point3d> hits = stackalloc Point3d[2];
        int n = 0;
        Cross(p0, p1, s0, s1, plane, hits, ref n);
        Cross(p1, p2, s1, s2, plane, hits, ref n);
        Cross(p2, p0, s2, s0, plane, hits, ref n);
        if (n < 2)
            return false;

        // A triangle that only touches the plane at one vertex gives two equal hits, which is no
        // segment at all.
        var d = Sub(hits[1], hits[0]);
        if (Length(d) <= 0)
            return false;

        // The segment is oriented along (triangle normal) × (plane normal): for a closed surface
        // with consistent winding this makes every outline of one body run the same way round.
        var normal = SketchAuxPlane.Cross(Sub(p1, p0), Sub(p2, p0));
        // Cross with the unit axis e_k of the plane normal: (N × e_k) keeps the two other components.
        var along = plane.NormalIndex switch
        {
            0 => new Point3d(0, normal.Z, -normal.Y),
            1 => new Point3d(-normal.Z, 0, normal.X),
            _ => new Point3d(normal.Y, -normal.X, 0)
        };
        var forward = d.X * along.X + d.Y * along.Y + d.Z * along.Z >= 0;
        (a, b) = forward ? (hits[0], hits[1]) : (hits[1], hits[0]);
        return true;
    }

    private static double Snap(double s, double eps) => Math.Abs(s) < eps ? 0 : s;

    /// <summary>Точка пересечения отрезка p→q с плоскостью через знаковые расстояния; в hits попадает не больше двух точек.</summary>
    private static void Cross(Point3d p, Point3d q, double sp, double sq, SectionPlane plane, Span<Point3d> hits, ref int n)
    {
        // Equal signs mean both ends are on one side. A zero distance counts as non-positive, so a
        // vertex lying on the plane is hit by only one of its two edges. Once two hits are stored,
        // later crossings are dropped.
        if (sp > 0 == sq > 0 || n >= 2)
            return;
        // Because the signs differ, t lies in [0, 1]. For example, sp = 2 and sq = -6 give t =
        // 0.25.
        double t = sp / (sp - sq);
        // OnPlane puts rounding error back exactly on the offset.
        hits[n++] = plane.OnPlane(new(
            p.X + t * (q.X - p.X),
            p.Y + t * (q.Y - p.Y),
            p.Z + t * (q.Z - p.Z)));
    }

    internal static Point3d Sub(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    internal static double Length(Point3d a) => Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);
}

/// <summary>Накопитель моментов замкнутого контура (формула шнурка): площадь, центроид и моменты инерции.</summary>
public sealed class SectionAccumulator
{
    private double _area, _sa, _sb, _iaa, _ibb, _iab;
    private double? _refA, _refB;
    private double _minA = double.PositiveInfinity, _maxA = double.NegativeInfinity;
    private double _minB = double.PositiveInfinity, _maxB = double.NegativeInfinity;
    private readonly List<(double A0, double B0, double A1, double B1)> _segments = [];

    /// <summary>Число учтённых отрезков контура.</summary>
    public int Segments { get; private set; }

    /// <summary>Знаковая площадь контура: положительна против часовой, отрицательна по часовой — на ней виден разворот.</summary>
    public double SignedArea => _area;

    /// <summary>Добавляет направленный отрезок (a0, b0)→(a1, b1) на плоскости; моменты считаются относительно первой точки контура.</summary>
    public void Add(double a0, double b0, double a1, double b1)
    {
        // The first point becomes the origin for every moment. This keeps the coordinates small,
        // so far-off sections lose less precision to cancellation.
        _refA ??= a0;
        _refB ??= b0;
        Track(a0, b0);
        Track(a1, b1);

        double da0 = a0 - _refA.Value, db0 = b0 - _refB.Value;
        double da1 = a1 - _refA.Value, db1 = b1 - _refB.Value;
        // This is twice the signed area of the triangle made by the origin and the segment. For a
        // counter-clockwise unit square the triangles sum to an area of +1.
        double cross = da0 * db1 - da1 * db0;

        _area += cross / 2;
        _sa += cross * (da0 + da1) / 6;
        _sb += cross * (db0 + db1) / 6;
        _iaa += cross * (db0 * db0 + db0 * db1 + db1 * db1) / 12;
        _ibb += cross * (da0 * da0 + da0 * da1 + da1 * da1) / 12;
        // This is the standard shoelace product moment. Its terms are not symmetric, so the order
        // of a0/b0 and a1/b1 matters.
        _iab += cross * (da0 * db1 + 2 * da0 * db0 + 2 * da1 * db1 + da1 * db0) / 24;
        _segments.Add((a0, b0, a1, b1));
        Segments++;
    }

    /// <summary>Число несомкнутых концов контура и наибольшее расстояние между концами, сомкнутыми в пределах tolerance.</summary>
    /// <remarks>Концы раскладываются по сетке с ячейкой tolerance, и каждый сравнивается только с концами из девяти соседних ячеек, а не со всеми.</remarks>
    public (int Unclosed, double Gap) CheckClosure(double tolerance)
    {
        var ends = new List<(double A, double B)>();
        foreach (var (a0, b0, a1, b1) in _segments)
        {
            ends.Add((a0, b0));
            ends.Add((a1, b1));
        }

        if (ends.Count == 0)
            return (0, 0);

        // Совпавшие концы объединяются в компоненты (объединение-поиск).
        int[] parent = Enumerable.Range(0, ends.Count).ToArray();

        int Find(int x)
        {
            // Path halving keeps the trees shallow without recursion.
            while (parent[x] != x)
                x = parent[x] = parent[parent[x]];
            return x;
        }

        (long A, long B) Cell(double a, double b) => ((long)Math.Floor(a / tolerance), (long)Math.Floor(b / tolerance));

        double gap = 0;
        var grid = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < ends.Count; i++)
        {
            var (a, b) = ends[i];
            var (ca, cb) = Cell(a, b);

            // Only ends with smaller indices are in the grid yet, so each pair is compared once.
            for (long da = -1; da <= 1; da++)
                for (long db = -1; db <= 1; db++)
                    if (grid.TryGetValue((ca + da, cb + db), out var near))
                        foreach (int j in near)
                        {
                            double d = Math.Sqrt((ends[j].A - a) * (ends[j].A - a) + (ends[j].B - b) * (ends[j].B - b));
                            if (d > tolerance)
                                continue;

                            gap = Math.Max(gap, d);
                            // Duplicate ends that are all within tolerance merge into one
                            // component.
                            parent[Find(i)] = Find(j);
                        }

            if (!grid.TryGetValue((ca, cb), out var bucket))
                grid[(ca, cb)] = bucket = [];
            bucket.Add(i);
        }

        // В каждой компоненте начала считаются с +1, концы с -1; ненулевой остаток — несомкнутые концы.
        var parity = new Dictionary<int, int>();
        for (int i = 0; i < ends.Count; i++)
        {
            int root = Find(i);
            // Ends are stored in start/end pairs, so even indices are starts. A closed joint has
            // one start and one end, which gives a sum of 0.
            parity[root] = parity.GetValueOrDefault(root) + (i % 2 == 0 ? 1 : -1);
        }

        // This counts the loose ends over all components. A single open polyline gives 2.
        return (parity.Values.Sum(Math.Abs), gap);
    }

    /// <summary>Приклеивает другой контур; при sign &lt; 0 его площадь и моменты вычитаются (полость).</summary>
    public void Merge(SectionAccumulator other, double sign = 1)
    {
        if (other.Segments == 0)
            return;

        _refA ??= other._refA;
        _refB ??= other._refB;
        // The two contours can have different origins. The offset between them moves the other
        // contour's moments onto this origin.
        double da = other._refA!.Value - _refA!.Value;
        double db = other._refB!.Value - _refB!.Value;
        double area = other._area * sign;
        double sa = other._sa * sign;
        double sb = other._sb * sign;

        _area += area;
        _sa += sa + area * da;
        _sb += sb + area * db;
        // This is the parallel-axis shift about a point that is not the centroid. It needs the
        // first moment (sb) as well as area·db².
        _iaa += other._iaa * sign + 2 * db * sb + area * db * db;
        _ibb += other._ibb * sign + 2 * da * sa + area * da * da;
        _iab += other._iab * sign + da * sb + db * sa + area * da * db;
        _minA = Math.Min(_minA, other._minA);
        _maxA = Math.Max(_maxA, other._maxA);
        _minB = Math.Min(_minB, other._minB);
        _maxB = Math.Max(_maxB, other._maxB);
        foreach (var (a0, b0, a1, b1) in other._segments)
            _segments.Add(sign < 0 ? (a1, b1, a0, b0) : (a0, b0, a1, b1));
        Segments += other.Segments;
    }

    /// <summary>Итоговые свойства; null, если контуров не было или нулевая площадь (вырожденный контур).</summary>
    public SectionProperties? Result()
    {
        if (Segments == 0 || Math.Abs(_area) < 1e-12)
            return null;

        // These are centroid offsets from the reference point, not world coordinates.
        double ca = _sa / _area, cb = _sb / _area;
        return new()
        {
            Area = _area,
            CentroidA = ca + _refA!.Value,
            CentroidB = cb + _refB!.Value,
            MinA = _minA,
            MaxA = _maxA,
            MinB = _minB,
            MaxB = _maxB,
            Iaa = _iaa - _area * cb * cb,
            Ibb = _ibb - _area * ca * ca,
            Iab = _iab - _area * ca * cb,
            Segments = Segments
        };
    }

    private void Track(double a, double b)
    {
        _minA = Math.Min(_minA, a);
        _maxA = Math.Max(_maxA, a);
        _minB = Math.Min(_minB, b);
        _maxB = Math.Max(_maxB, b);
    }
}

/// <summary>Один вызов section_properties: плоскость среза и необязательный индекс тела.</summary>
/// <param name="Plane">Базовая плоскость и смещение от глобального начала, мм.</param>
/// <param name="BodyIndex">Индекс тела в документе; null — тело не задано.</param>
public sealed record SectionRequest(SectionPlane Plane, int? BodyIndex)
{
    /// <summary>Разбирает имя плоскости (XOY/XOZ/YOZ) и смещение, проверяя индекс.</summary>
    public static SectionRequest Parse(string plane, double offset, int? bodyIndex)
    {
        if (string.IsNullOrWhiteSpace(plane))
            throw new ArgumentException("plane обязателен: XOY (z = offset), XOZ (y = offset) или YOZ (x = offset).", nameof(plane));
        if (!double.IsFinite(offset))
            throw new ArgumentException("offset должен быть конечным числом, мм.", nameof(offset));
        // A null index passes this check, so the body is left unspecified.
        if (bodyIndex is < 0)
            throw new ArgumentException($"bodyIndex={bodyIndex}: индекс тела не бывает отрицательным (индексы — из describe_model(sections=bodies)).", nameof(bodyIndex));

        // The "plane_" prefix is optional, so "plane_XOY" and "XOY" parse the same way.
        var name = plane.Trim();
        if (name.StartsWith("plane_", StringComparison.OrdinalIgnoreCase))
            name = name["plane_".Length..];

        BasePlane basePlane;
        try
        {
            basePlane = BasePlanes.Parse(name);
        }
        catch (ArgumentException)
        {
            // The parser's exception is replaced so the message lists the allowed names and what
            // each offset means.
            throw new ArgumentException($"Неизвестная плоскость '{plane}'. Допустимо: XOY (z = offset), XOZ (y = offset), YOZ (x = offset).", nameof(plane));
        }

        return new(new(basePlane, offset), bodyIndex);
    }
}
