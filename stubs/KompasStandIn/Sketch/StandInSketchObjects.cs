// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Объекты рисунка эскиза: отрезки, дуги,
// окружности, точки, эллипсы, многоугольники, сплайны, надписи и их кривые, проекции осей и начала координат,
// размеры. Один объект отвечает и за API5 (ссылка, тип для ksObjectsOfType), и за API7 (IDrawingObject,
// IDrawingObject1 с ограничениями). Координаты — в осях эскиза; номера точек — как у ограничений КОМПАС:
// у отрезка начало 0, конец 1; у дуги центр 0, начало 1, конец 2; у окружности и точки — 0.
using System.Runtime.InteropServices;
using Kompas6Constants;
using KompasAPI7;

namespace KompasStandIn;

/// <summary>Объект рисунка эскиза.</summary>
internal abstract class SketchItem : IDrawingObject, IDrawingObject1
{
    /// <summary>Типы объектов для ksObjectsOfType (как их называет построение детали).</summary>
    internal const int LineType = 1, CircleType = 2, ArcType = 3, TextType = 4, PointType = 5, ContourType = 26,
        PolylineType = 31, EllipseType = 32, NurbsType = 33, ProjectionType = 1001, DimensionKind = 1002;

    /// <summary>Стили линий: основная, осевая, вспомогательная.</summary>
    internal const int MainStyle = 1, AxisStyle = 3, ConstructionStyle = 6;

    protected SketchItem(StandInSketchDocument document, int type)
    {
        Document = document;
        Type = type;
        Reference = document.NextReference();
    }

    internal StandInSketchDocument Document { get; }

    /// <summary>Тип объекта для ksObjectsOfType.</summary>
    internal int Type { get; }

    /// <summary>Стиль линии: 1 — основная (в контур), 3 — осевая, 6 — вспомогательная.</summary>
    internal int LineStyle { get; init; } = MainStyle;

    public int Style => LineStyle;

    internal bool Alive => Document.Items.Contains(this);

    public int Reference { get; }

    public bool Valid => Alive;

    public virtual bool Update() => Alive;

    public bool Delete() => Document.Remove(this);

    /// <summary>Степени свободы объекта без параметров (<see cref="ParamCount"/> = 0): сколько чисел задают его
    /// положение и форму; у объекта с параметрами их считает система уравнений.</summary>
    internal virtual int Freedom => 0;

    /// <summary>Габарит в осях эскиза; null — габарита нет.</summary>
    internal abstract (double MinX, double MinY, double MaxX, double MaxY)? Box();

    /// <summary>Сдвиг объекта.</summary>
    internal abstract void Move(double dx, double dy);

    /// <summary>Точка объекта с номером ограничения; null — такой нет.</summary>
    internal virtual (double X, double Y)? PointAt(int index) => null;

    /// <summary>Числа, задающие объект, — неизвестные пересчёта по связям (у неподвижных объектов их нет).</summary>
    internal virtual int ParamCount => 0;

    internal virtual double GetParam(int index) => 0;

    internal virtual void SetParam(int index, double value) { }

    /// <summary>Кратко для описания эскиза: тип и геометрия.</summary>
    internal abstract (string Type, string Geometry) Describe();

    public IParametriticConstraint NewConstraint() => new SketchConstraint(this);

    public object? Constraints =>
        Document.Constraints.Where(c => c.Owner == this || c.Partner == this).Cast<object>().ToArray();

    public IView GetView() => Document.View;

    /// <summary>Привязать точки размера к геометрии; у прочих объектов привязывать нечего.</summary>
    public virtual bool Associate() => false;

    protected static string F(double value) => StandInSketchDocument.Format(value);

    protected static (double, double, double, double) BoxOf(IEnumerable<(double X, double Y)> points)
    {
        double x1 = double.MaxValue, y1 = double.MaxValue, x2 = double.MinValue, y2 = double.MinValue;
        foreach (var (x, y) in points) (x1, y1, x2, y2) = (Math.Min(x1, x), Math.Min(y1, y), Math.Max(x2, x), Math.Max(y2, y));
        return (x1, y1, x2, y2);
    }
}

/// <summary>Отрезок.</summary>
internal sealed class SketchLine(StandInSketchDocument document, double x1, double y1, double x2, double y2)
    : SketchItem(document, LineType), ILineSegment
{
    public double X1 { get; set; } = x1;
    public double Y1 { get; set; } = y1;
    public double X2 { get; set; } = x2;
    public double Y2 { get; set; } = y2;

    internal double Length => Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));

    internal override (double, double, double, double)? Box() => BoxOf([(X1, Y1), (X2, Y2)]);

    internal override void Move(double dx, double dy) => (X1, Y1, X2, Y2) = (X1 + dx, Y1 + dy, X2 + dx, Y2 + dy);

    internal override (double X, double Y)? PointAt(int index) => index switch { 0 => (X1, Y1), 1 => (X2, Y2), _ => null };

    internal override int ParamCount => 4;

    internal override double GetParam(int index) => index switch { 0 => X1, 1 => Y1, 2 => X2, _ => Y2 };

    internal override void SetParam(int index, double value)
    {
        switch (index)
        {
            case 0: X1 = value; break;
            case 1: Y1 = value; break;
            case 2: X2 = value; break;
            default: Y2 = value; break;
        }
    }

    internal override (string, string) Describe() =>
        (LineStyle == AxisStyle ? "axis" : "line", $"({F(X1)}, {F(Y1)}) – ({F(X2)}, {F(Y2)})");
}

/// <summary>Окружность.</summary>
internal sealed class SketchCircle(StandInSketchDocument document, double xc, double yc, double radius)
    : SketchItem(document, CircleType), ICircle
{
    public double Xc { get; set; } = xc;
    public double Yc { get; set; } = yc;
    public double Radius { get; set; } = radius;

    internal override (double, double, double, double)? Box() => (Xc - Radius, Yc - Radius, Xc + Radius, Yc + Radius);

    internal override void Move(double dx, double dy) => (Xc, Yc) = (Xc + dx, Yc + dy);

    internal override (double X, double Y)? PointAt(int index) => index == 0 ? (Xc, Yc) : null;

    internal override int ParamCount => 3;

    internal override double GetParam(int index) => index switch { 0 => Xc, 1 => Yc, _ => Radius };

    internal override void SetParam(int index, double value)
    {
        switch (index)
        {
            case 0: Xc = value; break;
            case 1: Yc = value; break;
            default: Radius = value; break;
        }
    }

    internal override (string, string) Describe() => ("circle", $"центр ({F(Xc)}, {F(Yc)}), R{F(Radius)}");
}

/// <summary>Дуга окружности: центр, радиус, углы начала и конца (градусы) и направление от начала к концу.</summary>
internal sealed class SketchArc(StandInSketchDocument document, double xc, double yc, double radius, double start, double end, bool ccw)
    : SketchItem(document, ArcType), IArc
{
    public double Xc { get; set; } = xc;
    public double Yc { get; set; } = yc;
    public double Radius { get; set; } = radius;

    /// <summary>Угол начала, градусы.</summary>
    internal double Start { get; set; } = start;

    /// <summary>Угол конца, градусы.</summary>
    internal double End { get; set; } = end;

    /// <summary>От начала к концу — против часовой стрелки.</summary>
    internal bool Ccw { get; } = ccw;

    public double X1 => Xc + Radius * Math.Cos(Start * Math.PI / 180);
    public double Y1 => Yc + Radius * Math.Sin(Start * Math.PI / 180);
    public double X2 => Xc + Radius * Math.Cos(End * Math.PI / 180);
    public double Y2 => Yc + Radius * Math.Sin(End * Math.PI / 180);

    /// <summary>Угол дуги от начала к концу в её направлении, (0; 360] градусов.</summary>
    internal double Sweep
    {
        get
        {
            var sweep = (Ccw ? End - Start : Start - End) % 360;
            return sweep <= 1e-12 ? sweep + 360 : sweep;
        }
    }

    /// <summary>Дуга по трём точкам: начало, промежуточная, конец; null — точки на одной прямой.</summary>
    internal static (double Xc, double Yc, double Radius, double Start, double End, bool Ccw)? Through(
        (double X, double Y) a, (double X, double Y) m, (double X, double Y) b)
    {
        var d = 2 * (a.X * (m.Y - b.Y) + m.X * (b.Y - a.Y) + b.X * (a.Y - m.Y));
        if (Math.Abs(d) < 1e-12) return null;
        double Sq((double X, double Y) p) => p.X * p.X + p.Y * p.Y;
        var xc = (Sq(a) * (m.Y - b.Y) + Sq(m) * (b.Y - a.Y) + Sq(b) * (a.Y - m.Y)) / d;
        var yc = (Sq(a) * (b.X - m.X) + Sq(m) * (a.X - b.X) + Sq(b) * (m.X - a.X)) / d;
        double Angle((double X, double Y) p) => Math.Atan2(p.Y - yc, p.X - xc) * 180 / Math.PI;
        // Против часовой, если промежуточная точка лежит слева от хорды «начало → конец».
        var ccw = (b.X - a.X) * (m.Y - a.Y) - (b.Y - a.Y) * (m.X - a.X) < 0;
        return (xc, yc, Math.Sqrt((a.X - xc) * (a.X - xc) + (a.Y - yc) * (a.Y - yc)), Angle(a), Angle(b), ccw);
    }

    /// <summary>Точки дуги через каждые ≤ 5°, от начала к концу.</summary>
    internal IEnumerable<(double X, double Y)> Sample()
    {
        var steps = Math.Max(2, (int)Math.Ceiling(Sweep / 5));
        for (var i = 0; i <= steps; i++)
        {
            var a = (Start + (Ccw ? 1 : -1) * Sweep * i / steps) * Math.PI / 180;
            yield return (Xc + Radius * Math.Cos(a), Yc + Radius * Math.Sin(a));
        }
    }

    internal override (double, double, double, double)? Box() => BoxOf(Sample());

    internal override void Move(double dx, double dy) => (Xc, Yc) = (Xc + dx, Yc + dy);

    internal override (double X, double Y)? PointAt(int index) => index switch { 0 => (Xc, Yc), 1 => (X1, Y1), 2 => (X2, Y2), _ => null };

    internal override int ParamCount => 5;

    internal override double GetParam(int index) => index switch
    {
        0 => Xc, 1 => Yc, 2 => Radius, 3 => Start * Math.PI / 180, _ => End * Math.PI / 180,
    };

    internal override void SetParam(int index, double value)
    {
        switch (index)
        {
            case 0: Xc = value; break;
            case 1: Yc = value; break;
            case 2: Radius = value; break;
            case 3: Start = value * 180 / Math.PI; break;
            default: End = value * 180 / Math.PI; break;
        }
    }

    internal override (string, string) Describe() =>
        ("arc", $"центр ({F(Xc)}, {F(Yc)}), R{F(Radius)}, ({F(X1)}, {F(Y1)}) → ({F(X2)}, {F(Y2)}) {(Ccw ? "против" : "по")} часовой");
}

/// <summary>Точка.</summary>
internal sealed class SketchPoint(StandInSketchDocument document, double x, double y) : SketchItem(document, PointType), IPoint
{
    public double X { get; set; } = x;
    public double Y { get; set; } = y;

    internal override (double, double, double, double)? Box() => (X, Y, X, Y);

    internal override void Move(double dx, double dy) => (X, Y) = (X + dx, Y + dy);

    internal override (double X, double Y)? PointAt(int index) => index == 0 ? (X, Y) : null;

    internal override int ParamCount => 2;

    internal override double GetParam(int index) => index == 0 ? X : Y;

    internal override void SetParam(int index, double value)
    {
        if (index == 0) X = value;
        else Y = value;
    }

    internal override (string, string) Describe() => ("point", $"({F(X)}, {F(Y)})");
}

/// <summary>Кривая, заданная точками по порядку: эллипс, многоугольник, сплайн (ломаной через точки).</summary>
internal sealed class SketchPolyCurve(StandInSketchDocument document, int type, string kind, IReadOnlyList<(double X, double Y)> points,
    bool closed, int freedom, string geometry) : SketchItem(document, type)
{
    internal IReadOnlyList<(double X, double Y)> Points { get; private set; } = points;

    internal bool Closed { get; } = closed;

    internal string Kind { get; } = kind;

    internal override int Freedom => freedom;

    internal override (double, double, double, double)? Box() => BoxOf(Points);

    internal override void Move(double dx, double dy) => Points = [.. Points.Select(p => (p.X + dx, p.Y + dy))];

    internal override (double X, double Y)? PointAt(int index) => Kind == "spline" && index >= 1 && index <= 2
        ? Points[index == 1 ? 0 : ^1]
        : null;

    internal override (string, string) Describe() => (Kind, geometry);
}

/// <summary>Надпись до перевода в кривые: точка вставки, текст и его шрифт.</summary>
internal sealed class SketchText(StandInSketchDocument document, double x, double y, double angle, string text, double height,
    double widthFactor, bool bold) : SketchItem(document, TextType)
{
    internal double X { get; private set; } = x;
    internal double Y { get; private set; } = y;
    internal double Angle { get; } = angle;
    internal string Text { get; } = text;
    internal double Height { get; } = height;
    internal double WidthFactor { get; } = widthFactor;
    internal bool Bold { get; } = bold;

    /// <summary>Длина строки по простым ширинам символов.</summary>
    internal double Advance => TextAdvance(Text, Height, widthFactor, bold);

    /// <summary>Длина строки: узкие символы — 0.3 высоты, широкие — 0.9, прописные и цифры — 0.7, прочие — 0.6,
    /// пробел — 0.35; умножается на коэффициент ширины, полужирный — на десятую шире.</summary>
    internal static double TextAdvance(string text, double height, double widthFactor, bool bold) =>
        text.Sum(Width) * height * widthFactor * (bold ? 1.1 : 1);

    private static double Width(char c) => c switch
    {
        ' ' => 0.35,
        'i' or 'l' or 'j' or 't' or 'f' or 'r' or 'I' or '1' or '.' or ',' or ':' or ';' or '!' or '|' or '\'' => 0.3,
        'M' or 'W' or 'm' or 'w' or 'Ш' or 'Щ' or 'Ж' or 'Ю' or 'Ф' or 'ш' or 'щ' or 'ж' or 'ю' or 'ф' or 'Ы' or 'ы' => 0.9,
        _ when char.IsUpper(c) || char.IsDigit(c) => 0.7,
        _ => 0.6,
    };

    /// <summary>Углы прямоугольника надписи в осях эскиза (с поворотом вокруг точки вставки).</summary>
    internal IEnumerable<(double X, double Y)> Corners() => TextCorners(X, Y, Angle, Text, Height, Advance);

    /// <summary>Углы прямоугольника надписи: от базовой линии до высоты прописных (с выносными вниз — на четверть
    /// высоты ниже), по длине строки; повёрнут вокруг точки вставки (<paramref name="x"/>, <paramref name="y"/>).</summary>
    internal static IEnumerable<(double X, double Y)> TextCorners(double x, double y, double angle, string text, double height, double advance)
    {
        var bottom = text.Any(ch => "gjpqyрудфцщз,".Contains(ch)) ? -0.25 * height : 0;
        var a = angle * Math.PI / 180;
        var (c, s) = (Math.Cos(a), Math.Sin(a));
        foreach (var (u, v) in new[] { (0.0, bottom), (advance, bottom), (advance, height), (0.0, height) })
            yield return (x + u * c - v * s, y + u * s + v * c);
    }

    internal override (double, double, double, double)? Box() => BoxOf(Corners());

    internal override void Move(double dx, double dy) => (X, Y) = (X + dx, Y + dy);

    internal override (string, string) Describe() => ("text", $"«{Text}» в ({F(X)}, {F(Y)}), высота {F(Height)}");
}

/// <summary>Надпись, переведённая в кривые: жёсткая группа, габарит — прямоугольник надписи.</summary>
internal sealed class SketchTextCurves(StandInSketchDocument document, SketchText text) : SketchItem(document, ContourType)
{
    private (double X, double Y) _shift;

    /// <summary>Сдвиг кривых от места надписи (ksMoveObj).</summary>
    internal (double X, double Y) Shift { get => _shift; init => _shift = value; }

    internal SketchText Source { get; } = text;

    internal IEnumerable<(double X, double Y)> Corners() => Source.Corners().Select(p => (p.X + _shift.X, p.Y + _shift.Y));

    internal override (double, double, double, double)? Box() => BoxOf(Corners());

    internal override void Move(double dx, double dy) => _shift = (_shift.X + dx, _shift.Y + dy);

    internal override (string, string) Describe()
    {
        var (x1, y1, x2, y2) = Box()!.Value;
        return ("text", $"«{Source.Text}» кривыми, габарит ({F(x1)}, {F(y1)}) – ({F(x2)}, {F(y2)})");
    }
}

/// <summary>Проекция начала координат детали в эскиз: неподвижная точка.</summary>
internal sealed class SketchProjectedPoint(StandInSketchDocument document, double x, double y) : SketchItem(document, ProjectionType), IPoint
{
    public double X { get; } = x;
    public double Y { get; } = y;

    internal override (double, double, double, double)? Box() => (X, Y, X, Y);

    internal override void Move(double dx, double dy) { }

    internal override (double X, double Y)? PointAt(int index) => index == 0 ? (X, Y) : null;

    internal override (string, string) Describe() => ("projection", $"точка ({F(X)}, {F(Y)})");
}

/// <summary>Проекция оси детали в эскиз: неподвижная прямая через точку (X, Y) по направлению (Dx, Dy).</summary>
internal sealed class SketchProjectedLine(StandInSketchDocument document, double x, double y, double dx, double dy)
    : SketchItem(document, ProjectionType), ILine
{
    internal (double X, double Y) Point { get; } = (x, y);
    internal (double X, double Y) Direction { get; } = (dx, dy);

    internal override (double, double, double, double)? Box() => null;

    internal override void Move(double dx, double dy) { }

    internal override (string, string) Describe() =>
        ("projection", $"прямая через ({F(Point.X)}, {F(Point.Y)}) по ({F(Direction.X)}, {F(Direction.Y)})");
}

/// <summary>Вид рисунка эскиза: его размеры.</summary>
internal sealed class SketchView(StandInSketchDocument document) : IView, ISymbols2DContainer
{
    private readonly SketchDimensions _line = new(document, d => new SketchLineDimension(d)),
        _diametral = new(document, d => new SketchCircularDimension(d, true)),
        _radial = new(document, d => new SketchCircularDimension(d, false)),
        _angle = new(document, d => new SketchAngleDimension(d));

    public int Number => 0;
    public string Name { get; set; } = "Эскиз";
    public double X { get; set; }
    public double Y { get; set; }
    public double Scale { get; set; } = 1;
    public double Angle { get; set; }
    public int ObjectCount => document.Items.Count;

    public bool Update() => true;

    public bool Delete() => false;

    public ILineDimensions? LineDimensions => _line;
    public IDiametralDimensions? DiametralDimensions => _diametral;
    public IRadialDimensions? RadialDimensions => _radial;
    public IAngleDimensions? AngleDimensions => _angle;
    public Roughs? Roughs => throw NoSymbols(nameof(Roughs));
    public Leaders? Leaders => throw NoSymbols(nameof(Leaders));
    public AxisLines? AxisLines => throw NoSymbols(nameof(AxisLines));
    public CentreMarkers? CentreMarkers => throw NoSymbols(nameof(CentreMarkers));
    public ICutLines? CutLines => throw NoSymbols(nameof(CutLines));
    public IDrawingObjects? Tolerances => throw NoSymbols(nameof(Tolerances));
    public IDrawingObjects? Bases => throw NoSymbols(nameof(Bases));

    private static COMException NoSymbols(string what) => new($"Подставной КОМПАС: в эскизе нет обозначений {what}.");
}

/// <summary>Размеры эскиза одного вида.</summary>
internal sealed class SketchDimensions(StandInSketchDocument document, Func<StandInSketchDocument, SketchDimension> make)
    : ILineDimensions, IDiametralDimensions, IRadialDimensions, IAngleDimensions
{
    private SketchDimension New() => document.Add(make(document));

    private IEnumerable<SketchDimension> Mine()
    {
        var sample = make(document).GetType();
        return document.Items.OfType<SketchDimension>().Where(d => d.GetType() == sample);
    }

    public int Count => Mine().Count();

    public IDrawingObject? this[int index] => Mine().ElementAtOrDefault(index);

    LineDimension? ILineDimensions.Add() => New() as LineDimension;

    DiametralDimension? IDiametralDimensions.Add() => New() as DiametralDimension;

    RadialDimension? IRadialDimensions.Add() => New() as RadialDimension;

    public IAngleDimension? Add(DrawingObjectTypeEnum type) =>
        type == DrawingObjectTypeEnum.ksDrADimension ? New() as IAngleDimension : null;
}

