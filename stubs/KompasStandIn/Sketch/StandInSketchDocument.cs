// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Рисунок эскиза — документ API5
// ksDocument2D, который отдаёт BeginEdit: примитивы (отрезки, окружности, дуги, эллипсы, многоугольники,
// сплайны, точки, надписи и их перевод в кривые), выборка по типу, удаление, габарит, сдвиг; размеры и
// ограничения (см. StandInSketchConstraints.cs). Документов и групп фрагмента у эскиза нет — COMException.
using System.Globalization;
using System.Runtime.InteropServices;
using Kompas6API5;
using Kompas6Constants;
using Kompas6Constants3D;
using static KompasStandIn.Figures2D;

namespace KompasStandIn;

/// <summary>Рисунок эскиза.</summary>
internal sealed partial class StandInSketchDocument : ksDocument2D
{
    private static int _lastReference = 1_000_000;
    private static readonly Dictionary<int, WeakReference<StandInSketchDocument>> Live = [];

    private int _lastObject;
    private List<(double X, double Y)>? _nurbs;
    private (bool Closed, int Style) _nurbsShape;

    public StandInSketchDocument(StandInSketch sketch)
    {
        Sketch = sketch;
        reference = Interlocked.Increment(ref _lastReference);
        View = new SketchView(this);
        lock (Live) Live[reference] = new WeakReference<StandInSketchDocument>(this);
    }

    internal StandInSketch Sketch { get; }

    internal SketchView View { get; }

    /// <summary>Объекты рисунка по порядку создания.</summary>
    internal List<SketchItem> Items { get; } = [];

    /// <summary>Созданные ограничения.</summary>
    internal List<SketchConstraint> Constraints { get; } = [];

    public int reference { get; }

    /// <summary>Рисунок эскиза по ссылке API5 документа; null — такого нет.</summary>
    internal static StandInSketchDocument? Find(int docReference)
    {
        lock (Live) return Live.TryGetValue(docReference, out var weak) && weak.TryGetTarget(out var doc) ? doc : null;
    }

    internal int NextReference() => ++_lastObject;

    internal static string Format(double value) =>
        Math.Round(value, 4) is var r && r == 0 ? "0" : r.ToString("0.####", CultureInfo.InvariantCulture);

    internal T Add<T>(T item) where T : SketchItem
    {
        Items.Add(item);
        Sketch.Part.Touch();
        return item;
    }

    private int Put(SketchItem item) => Add(item).Reference;

    private SketchItem? ByReference(int reference) => Items.FirstOrDefault(i => i.Reference == reference);

    /// <summary>Удалить объект с его ограничениями и размерами, привязанными к нему.</summary>
    internal bool Remove(SketchItem item)
    {
        if (!Items.Remove(item)) return false;
        Constraints.RemoveAll(c => c.Owner == item || c.Other == item || c.Axis == item);
        foreach (var dimension in Items.OfType<SketchDimension>().Where(d => d.Bases().Contains(item)).ToList()) Remove(dimension);
        Sketch.Part.Touch();
        return true;
    }

    /// <summary>Точка геометрии в (<paramref name="x"/>, <paramref name="y"/>): объект и номер точки; null — нет.</summary>
    internal (SketchItem Item, int Index)? PointNear(double x, double y, (SketchItem Item, int Index)? other)
    {
        foreach (var item in Items)
        {
            if (item is SketchDimension || (other is var (o, _) && o == item && item is not SketchLine and not SketchArc)) continue;
            for (var index = 0; index < 3; index++)
                if (item.PointAt(index) is var (px, py) && Math.Abs(px - x) < 1e-6 && Math.Abs(py - y) < 1e-6
                    && (other is not var (oi, on) || oi != item || on != index))
                    return (item, index);
        }
        return null;
    }

    /// <summary>Создать ограничение: проверить его; управляющий размер, который следует из прочих, — отвергнуть.</summary>
    internal bool AddConstraint(SketchConstraint constraint)
    {
        if (Constraints.Contains(constraint) || !constraint.Prepare()) return false;
        switch (constraint.ConstraintType)
        {
            case ksConstraintTypeEnum.ksCFixedDim:
                var dimension = (SketchDimension)constraint.Owner;
                if (dimension.Target is not null) return false;
                dimension.Target = dimension.Measure();
                var before = new SketchSystem(this).EquationRank;
                if (new SketchSystem(this, constraint).EquationRank <= before)
                {
                    // Лишний: величина уже следует из других размеров и ограничений.
                    dimension.Target = null;
                    return false;
                }
                break;
            case ksConstraintTypeEnum.ksCDimWithVariable:
                var driven = (SketchDimension)constraint.Owner;
                if (driven.Variable is not null) return false;
                driven.Variable = Sketch.NewVariable(driven);
                break;
        }
        Constraints.Add(constraint);
        Sketch.Part.Touch();
        return true;
    }

    /// <summary>Пересчитать геометрию по ограничениям и величинам управляющих размеров.</summary>
    internal bool Solve() => new SketchSystem(this).Solve();

    /// <summary>Определённость рисунка: свободных степеней нет — полностью, есть — недоопределён.</summary>
    internal ksSketchConstraintStateEnum ConstraintState => new SketchSystem(this).Freedom > 0
        ? ksSketchConstraintStateEnum.ksSketchUnderDefined
        : ksSketchConstraintStateEnum.ksSketchFullyDefined;

    // ——— примитивы ———

    public int ksPoint(double x, double y, int style) => Finite(x, y) ? Put(new SketchPoint(this, x, y)) : 0;

    public int ksLineSeg(double x1, double y1, double x2, double y2, int style) =>
        Finite(x1, y1, x2, y2) && (x1 != x2 || y1 != y2) ? Put(new SketchLine(this, x1, y1, x2, y2) { LineStyle = style }) : 0;

    public int ksCircle(double xc, double yc, double radius, int style) =>
        Finite(xc, yc, radius) && radius > 0 ? Put(new SketchCircle(this, xc, yc, radius) { LineStyle = style }) : 0;

    public int ksArcByAngle(double xc, double yc, double radius, double angle1, double angle2, short direction, int style) =>
        Finite(xc, yc, radius, angle1, angle2) && radius > 0 && direction is 1 or -1
            ? Put(new SketchArc(this, xc, yc, radius, angle1, angle2, direction > 0) { LineStyle = style })
            : 0;

    public int ksArcBy3Points(double x1, double y1, double x2, double y2, double x3, double y3, int style) =>
        Finite(x1, y1, x2, y2, x3, y3) && SketchArc.Through((x1, y1), (x2, y2), (x3, y3)) is { } arc
            ? Put(new SketchArc(this, arc.Xc, arc.Yc, arc.Radius, arc.Start, arc.End, arc.Ccw) { LineStyle = style })
            : 0;

    public int ksEllipse(ksEllipseParam param)
    {
        if (param is not StandInEllipseParam p || !Finite(p.xc, p.yc, p.A, p.B, p.angle) || p.A <= 0 || p.B <= 0) return 0;
        var points = EllipsePoints(p.xc, p.yc, p.A, p.B, p.angle);
        return Put(new SketchPolyCurve(this, SketchItem.EllipseType, "ellipse", points, true, 5,
            $"центр ({Format(p.xc)}, {Format(p.yc)}), полуоси {Format(p.A)} × {Format(p.B)}, поворот {Format(p.angle)}°")
            { LineStyle = p.style });
    }

    public int ksRegularPolygon(ksRegularPolygonParam param)
    {
        if (param is not StandInRegularPolygonParam p || !Finite(p.xc, p.yc, p.radius, p.ang) || p.count < 3 || p.radius <= 0) return 0;
        var points = PolygonPoints(p.xc, p.yc, p.radius, p.count, p.ang, p.describe);
        return Put(new SketchPolyCurve(this, SketchItem.PolylineType, "polygon", points, true, 4,
            $"{p.count} вершин, центр ({Format(p.xc)}, {Format(p.yc)}), R{Format(p.radius)} {(p.describe ? "описан" : "вписан")}")
            { LineStyle = p.style });
    }

    /// <summary>
    /// The order is only checked to be at least 2 and is not used afterwards. The collected points
    /// are kept as a polyline, unlike КОМПАС, which builds a NURBS curve of that order.
    /// </summary>
    public int ksNurbs(short order, bool closed, int style)
    {
        if (order < 2) return 0;
        _nurbs = [];
        _nurbsShape = (closed, style);
        return 1;
    }

    /// <summary>
    /// The weight is only checked to be positive and is then dropped. Here a spline point is a
    /// plain point, unlike КОМПАС, where weights shape the NURBS curve.
    /// </summary>
    public int ksNurbsPoint(double x, double y, double weight)
    {
        if (_nurbs is null || !Finite(x, y, weight) || weight <= 0) return 0;
        _nurbs.Add((x, y));
        return 1;
    }

    public int ksEndObj()
    {
        var points = _nurbs;
        _nurbs = null;
        if (points is not { Count: >= 2 }) return 0;
        return Put(new SketchPolyCurve(this, SketchItem.NurbsType, "spline", points, _nurbsShape.Closed, 2 * points.Count,
            $"{points.Count} точек{(_nurbsShape.Closed ? ", замкнут" : "")}: " +
            string.Join(" ", points.Select(p => $"({Format(p.X)}, {Format(p.Y)})"))) { LineStyle = _nurbsShape.Style });
    }

    /// <summary>
    /// The align argument is ignored in this stub, unlike КОМПАС, which uses it to align the text.
    /// </summary>
    public int ksTextEx(ksTextParam param, int align)
    {
        if (param is not StandInTextParam text || text.Paragraph is not { } paragraph) return 0;
        var item = text.Lines.SelectMany(l => l.Items).FirstOrDefault();
        if (item is null || string.IsNullOrEmpty(item.s) || item.Font is not { } font || !(font.height > 0) || !(font.ksu > 0)) return 0;
        if (!Finite(paragraph.x, paragraph.y, paragraph.ang)) return 0;
        return Put(new SketchText(this, paragraph.x, paragraph.y, paragraph.ang,
            string.Concat(text.Lines.SelectMany(l => l.Items).Select(i => i.s)), font.height, font.ksu, (font.bitVector & 256) != 0));
    }

    /// <summary>
    /// The length is estimated from fixed width factors per character, not from the font's own
    /// glyph metrics as in КОМПАС.
    /// </summary>
    public double ksGetTextLengthFromReference(int reference) =>
        ByReference(reference) is SketchText text ? text.Advance : 0;

    /// <summary>
    /// Converting gives one object that holds only the text rectangle, unlike КОМПАС, which
    /// replaces the text with curves that follow the letters.
    /// </summary>
    public int ksConvertTextToCurve(int reference)
    {
        if (ByReference(reference) is not SketchText text) return 0;
        Remove(text);
        return Put(new SketchTextCurves(this, text));
    }

    public int ksMoveObj(int reference, double dx, double dy)
    {
        if (ByReference(reference) is not { } item || !Finite(dx, dy)) return 0;
        item.Move(dx, dy);
        Sketch.Part.Touch();
        return 1;
    }

    public object? ksObjectsOfType(int objType) =>
        Items.Where(i => objType == 0 || i.Type == objType).Select(i => i.Reference).ToArray();

    public int ksDeleteObj(int reference) => ByReference(reference) is { } item && Remove(item) ? 1 : 0;

    public bool ksGetObjGabarit(int reference, out double x1, out double y1, out double x2, out double y2)
    {
        (x1, y1, x2, y2) = (0, 0, 0, 0);
        if (ByReference(reference)?.Box() is not { } box) return false;
        (x1, y1, x2, y2) = box;
        return true;
    }

    // ——— чего у рисунка эскиза нет ———

    public bool ksCreateDocument(ksDocumentParam param) => throw NotInSketch(nameof(ksCreateDocument));
    public bool ksSaveDocument(string fileName) => throw NotInSketch(nameof(ksSaveDocument));
    public bool ksCloseDocument() => throw NotInSketch(nameof(ksCloseDocument));
    public int ksNewGroup(short type) => throw NotInSketch(nameof(ksNewGroup));
    public int ksEndGroup() => throw NotInSketch(nameof(ksEndGroup));
    public object? GetFragment() => throw NotInSketch(nameof(GetFragment));
    public object? RasterFormatParam() => throw NotInSketch(nameof(RasterFormatParam));
    public bool SaveAsToRasterFormat(string fileName, ksRasterFormatParam parameters) => throw NotInSketch(nameof(SaveAsToRasterFormat));

    private static COMException NotInSketch(string member) => new($"Подставной КОМПАС: {member} — не для рисунка эскиза.");
}
