// Подставной КОМПАС-3D: объекты видов — геометрия (отрезки, штриховки), размеры, обозначения, надписи,
// выноски, осевые, центровые, линии разреза — и коллекции по типам, которые код считает и индексирует.
// Объект хранит свои точки (пары x, y в СК вида) и то, что в него записали; размер измеряет себя по точкам.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Kompas6Constants;
using KompasAPI7;

namespace KompasStandIn;

/// <summary>Объекты вида одного типа.</summary>
internal class StandInObjects(StandInView view, string kind) : IDrawingObjects, ICircles, IArcs
{
    /// <summary>Все типы объектов вида.</summary>
    internal static readonly string[] Kinds =
    [
        "line", "circle", "arc", "ellipse", "ellipseArc", "bezier", "nurbs", "polyline", "rectangle", "polygon",
        "contour", "equidistant", "multiline", "infiniteLine", "point", "text", "hatch", "colouring", "raster", "ole",
        "macro", "insertion", "conic", "straightSlot", "arcSlot",
        "linearDimension", "diametralDimension", "radialDimension", "angularDimension", "leader", "rough", "axis",
        "centreMarker", "tolerance", "base", "cutLine",
    ];

    internal static StandInObjects Create(StandInView view, string kind) => kind switch
    {
        "text" => new StandInTexts(view, kind),
        "linearDimension" => new StandInLineDimensions(view, kind),
        "diametralDimension" => new StandInDiametralDimensions(view, kind),
        "radialDimension" => new StandInRadialDimensions(view, kind),
        "angularDimension" => new StandInAngleDimensions(view, kind),
        "leader" => new StandInLeaders(view, kind),
        "rough" => new StandInRoughs(view, kind),
        "axis" => new StandInAxisLines(view, kind),
        "centreMarker" => new StandInCentreMarkers(view, kind),
        "cutLine" => new StandInCutLines(view, kind),
        _ => new StandInObjects(view, kind),
    };

    protected StandInView View { get; } = view;
    internal string Kind { get; } = kind;
    internal List<StandInObject> Items { get; } = [];

    public int Count => Items.Count;

    public IDrawingObject? this[int index] => index >= 0 && index < Items.Count
        ? Items[index]
        : throw new COMException($"Нет объекта [{index}] типа {Kind}: их {Items.Count}.");

    internal T Put<T>(T item) where T : StandInObject
    {
        item.Owner = this;
        Items.Add(item);
        View.Document.Changed = true;
        return item;
    }

    /// <summary>Пустой объект этого типа — для чтения из файла.</summary>
    internal StandInObject New() => Kind switch
    {
        "line" => new StandInSegment(View, 0, 0, 0, 0),
        "hatch" => new StandInHatch(View, 0, 0, 0, 0),
        "text" => new StandInDrawingText(View),
        "linearDimension" => new StandInLineDimension(View),
        "diametralDimension" => new StandInDiametralDimension(View),
        "radialDimension" => new StandInRadialDimension(View),
        "angularDimension" => new StandInAngleDimension(View),
        "leader" => new StandInLeader(View),
        "rough" => new StandInRough(View),
        "axis" => new StandInAxisLine(View),
        "centreMarker" => new StandInCentreMarker(View),
        "cutLine" => new StandInCutLine(View),
        "circle" or "arc" => StandInArcObject.Arc(View, 0, 0, 1, 0, 360),
        "insertion" => new StandInInsertion(View),
        "point" or "ellipse" or "polygon" or "nurbs" => new StandInShape(View, []),
        _ => new StandInPlainObject(View),
    };
}

internal sealed class StandInTexts(StandInView v, string k) : StandInObjects(v, k), DrawingTexts
{
    public DrawingText? Add() => Put(new StandInDrawingText(View));
}

internal sealed class StandInLineDimensions(StandInView v, string k) : StandInObjects(v, k), ILineDimensions
{
    public LineDimension? Add() => Put(new StandInLineDimension(View));
}

internal sealed class StandInDiametralDimensions(StandInView v, string k) : StandInObjects(v, k), IDiametralDimensions
{
    public DiametralDimension? Add() => Put(new StandInDiametralDimension(View));
}

internal sealed class StandInRadialDimensions(StandInView v, string k) : StandInObjects(v, k), IRadialDimensions
{
    public RadialDimension? Add() => Put(new StandInRadialDimension(View));
}

internal sealed class StandInAngleDimensions(StandInView v, string k) : StandInObjects(v, k), IAngleDimensions
{
    public IAngleDimension? Add(DrawingObjectTypeEnum type) =>
        type == DrawingObjectTypeEnum.ksDrADimension ? Put(new StandInAngleDimension(View)) : null;
}

internal sealed class StandInLeaders(StandInView v, string k) : StandInObjects(v, k), Leaders
{
    /// <summary>
    /// Only ksDrLeader builds an object here, and every other type gives null. KOMPAS-3D also
    /// builds other leader kinds through this call, such as position leaders (ksDrPosLeader).
    /// </summary>
    public BaseLeader? Add(DrawingObjectTypeEnum type) =>
        type == DrawingObjectTypeEnum.ksDrLeader ? Put(new StandInLeader(View)) : null;
}

internal sealed class StandInRoughs(StandInView v, string k) : StandInObjects(v, k), Roughs
{
    public Rough? Add() => Put(new StandInRough(View));
}

internal sealed class StandInAxisLines(StandInView v, string k) : StandInObjects(v, k), AxisLines
{
    public AxisLine? Add() => Put(new StandInAxisLine(View));
}

internal sealed class StandInCentreMarkers(StandInView v, string k) : StandInObjects(v, k), CentreMarkers
{
    public CentreMarker? Add() => Put(new StandInCentreMarker(View));
}

internal sealed class StandInCutLines(StandInView v, string k) : StandInObjects(v, k), ICutLines
{
    public object? Add() => Put(new StandInCutLine(View));
}

/// <summary>Объект вида: ссылка API5, точки (x, y в СК вида), удаление из своей коллекции.</summary>
internal abstract class StandInObject : IDrawingObject
{
    protected StandInObject(StandInView view, int points)
    {
        View = view;
        Reference = view.Document.NextReference();
        P = new double[points * 2];
    }

    internal StandInView View { get; }
    internal StandInObjects? Owner { get; set; }

    /// <summary>Точки объекта: x0, y0, x1, y1, … в СК вида.</summary>
    internal double[] P { get; set; }

    internal bool Alive => Owner != null && Owner.Items.Contains(this) && View.Alive;

    public int Reference { get; }

    public bool Valid => Alive && P.All(double.IsFinite) && IsValid();

    /// <summary>Собственная проверка объекта после Update.</summary>
    protected virtual bool IsValid() => true;

    public virtual bool Update()
    {
        if (!Alive) return false;
        View.Document.Changed = true;
        return true;
    }

    public bool Delete()
    {
        if (!Alive) return false;
        Owner!.Items.Remove(this);
        View.Document.Changed = true;
        return true;
    }

    /// <summary>Габарит в СК вида.</summary>
    internal virtual (double, double, double, double)? Box()
    {
        if (P.Length < 2) return null;
        double x1 = double.MaxValue, y1 = double.MaxValue, x2 = double.MinValue, y2 = double.MinValue;
        for (var i = 0; i + 1 < P.Length; i += 2)
            (x1, y1, x2, y2) = (Math.Min(x1, P[i]), Math.Min(y1, P[i + 1]), Math.Max(x2, P[i]), Math.Max(y2, P[i + 1]));
        return (x1, y1, x2, y2);
    }

    /// <summary>Габарит в координатах листа.</summary>
    internal (double, double, double, double)? SheetBox()
    {
        if (Box() is not { } box) return null;
        var (x1, y1, x2, y2) = box;
        var a = View.ToSheet(x1, y1);
        var b = View.ToSheet(x2, y2);
        return (Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
    }

    internal void Move(double dx, double dy)
    {
        for (var i = 0; i + 1 < P.Length; i += 2) (P[i], P[i + 1]) = (P[i] + dx, P[i + 1] + dy);
    }

    internal JsonObject Store()
    {
        var data = new JsonObject { ["p"] = new JsonArray([.. P.Select(v => (JsonNode)v)]) };
        StoreOwn(data);
        return data;
    }

    internal StandInObject Load(JsonObject data)
    {
        if (data["p"] is JsonArray p) P = [.. p.Select(n => (double?)n ?? 0)];
        LoadOwn(data);
        return this;
    }

    protected virtual void StoreOwn(JsonObject data) { }
    protected virtual void LoadOwn(JsonObject data) { }

    protected static string? ReadText(JsonObject data, string name) => (string?)data[name];
}

/// <summary>Объект типа, которого подставной КОМПАС не строит (только читается из файла).</summary>
internal sealed class StandInPlainObject(StandInView view) : StandInObject(view, 0);

/// <summary>Отрезок геометрии вида.</summary>
internal sealed class StandInSegment : StandInObject
{
    public StandInSegment(StandInView view, double x1, double y1, double x2, double y2) : base(view, 2) => P = [x1, y1, x2, y2];
}

/// <summary>Штриховка: прямоугольная область.</summary>
internal sealed class StandInHatch : StandInObject
{
    public StandInHatch(StandInView view, double x1, double y1, double x2, double y2) : base(view, 2) => P = [x1, y1, x2, y2];
}

/// <summary>Размер: текст номинала, приставка, суффикс, допуск и отклонения; номинал — измеренный.</summary>
internal abstract class StandInDimension(StandInView view, int points) : StandInObject(view, points), IDimensionText
{
    private readonly StandInText _nominal = new(), _prefix = new(), _suffix = new();

    public bool AutoNominalValue { get; set; } = true;
    public double NominalValue => Measure();
    public TextLine NominalText => _nominal;
    public TextLine Prefix => _prefix;
    public TextLine Suffix => _suffix;
    public string? Tolerance { get; set; } = "";
    public bool ToleranceOn { get; set; }
    public ksDimensionDeviationEnum DeviationType { get; set; }
    public bool DeviationOn { get; set; }
    public bool HasTolerance => ToleranceOn && !string.IsNullOrWhiteSpace(Tolerance);
    public double HighDeviationValue { get; private set; }
    public double LowDeviationValue { get; private set; }

    public bool InitDeviations(double upper, double lower)
    {
        if (!double.IsFinite(upper) || !double.IsFinite(lower) || upper < lower) return false;
        (HighDeviationValue, LowDeviationValue) = (upper, lower);
        return true;
    }

    /// <summary>Измеренное значение по точкам размера.</summary>
    protected abstract double Measure();

    protected override bool IsValid() => double.IsFinite(Measure());

    protected override void StoreOwn(JsonObject data)
    {
        data["auto"] = AutoNominalValue;
        data["nominal"] = _nominal.Str;
        data["prefix"] = _prefix.Str;
        data["suffix"] = _suffix.Str;
        data["tolerance"] = Tolerance;
        data["toleranceOn"] = ToleranceOn;
        data["deviationOn"] = DeviationOn;
        data["upper"] = HighDeviationValue;
        data["lower"] = LowDeviationValue;
    }

    protected override void LoadOwn(JsonObject data)
    {
        AutoNominalValue = (bool?)data["auto"] ?? true;
        _nominal.Str = ReadText(data, "nominal");
        _prefix.Str = ReadText(data, "prefix");
        _suffix.Str = ReadText(data, "suffix");
        Tolerance = ReadText(data, "tolerance") ?? "";
        ToleranceOn = (bool?)data["toleranceOn"] ?? false;
        DeviationOn = (bool?)data["deviationOn"] ?? false;
        HighDeviationValue = (double?)data["upper"] ?? 0;
        LowDeviationValue = (double?)data["lower"] ?? 0;
    }
}

/// <summary>Линейный размер: две выносные точки и точка на размерной линии.</summary>
internal sealed class StandInLineDimension(StandInView view) : StandInDimension(view, 3), LineDimension
{
    public double X1 { get => P[0]; set => P[0] = value; }
    public double Y1 { get => P[1]; set => P[1] = value; }
    public double X2 { get => P[2]; set => P[2] = value; }
    public double Y2 { get => P[3]; set => P[3] = value; }
    public double X3 { get => P[4]; set => P[4] = value; }
    public double Y3 { get => P[5]; set => P[5] = value; }
    public ksLineDimensionOrientationEnum Orientation { get; set; }

    protected override double Measure() => Orientation switch
    {
        ksLineDimensionOrientationEnum.ksDimPositionHorisontal => Math.Abs(X2 - X1),
        ksLineDimensionOrientationEnum.ksDimPositionVertical => Math.Abs(Y2 - Y1),
        _ => Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1)),
    };

    protected override void StoreOwn(JsonObject data)
    {
        base.StoreOwn(data);
        data["orientation"] = Orientation.ToString();
    }

    protected override void LoadOwn(JsonObject data)
    {
        base.LoadOwn(data);
        if (Enum.TryParse<ksLineDimensionOrientationEnum>(ReadText(data, "orientation"), out var o)) Orientation = o;
    }
}

/// <summary>Диаметральный или радиальный размер: центр и радиус свои либо базовой окружности/дуги.</summary>
internal abstract class StandInCircularDimension(StandInView view, bool diameter) : StandInDimension(view, 1)
{
    private double _radius;
    private object? _base;

    public object? BaseObject
    {
        get => _base;
        set => _base = value is null or ICircle or IArc ? value : throw new COMException("Базой размера может быть только окружность или дуга.");
    }

    public double Xc { get => Base?.Xc ?? P[0]; set => P[0] = value; }
    public double Yc { get => Base?.Yc ?? P[1]; set => P[1] = value; }
    public double Radius { get => Base?.R ?? _radius; set => _radius = value; }

    private (double Xc, double Yc, double R)? Base => _base switch
    {
        ICircle c => (c.Xc, c.Yc, c.Radius),
        IArc a => (a.Xc, a.Yc, a.Radius),
        _ => null,
    };

    protected override double Measure() => diameter ? 2 * Radius : Radius;

    protected override bool IsValid() => Radius > 0 && double.IsFinite(Radius);

    internal override (double, double, double, double)? Box() => (Xc - Radius, Yc - Radius, Xc + Radius, Yc + Radius);

    protected override void StoreOwn(JsonObject data)
    {
        base.StoreOwn(data);
        data["radius"] = Radius;
    }

    protected override void LoadOwn(JsonObject data)
    {
        base.LoadOwn(data);
        _radius = (double?)data["radius"] ?? 0;
    }
}

/// <summary>Диаметральный размер.</summary>
internal sealed class StandInDiametralDimension(StandInView view) : StandInCircularDimension(view, diameter: true), DiametralDimension;

/// <summary>Радиальный размер.</summary>
internal sealed class StandInRadialDimension(StandInView view) : StandInCircularDimension(view, diameter: false), RadialDimension
{
    public bool DimensionType { get; set; }

    protected override void StoreOwn(JsonObject data)
    {
        base.StoreOwn(data);
        data["type"] = DimensionType;
    }

    protected override void LoadOwn(JsonObject data)
    {
        base.LoadOwn(data);
        DimensionType = (bool?)data["type"] ?? false;
    }
}

/// <summary>Угловой размер: вершина, точки на сторонах, положение дуги.</summary>
internal sealed partial class StandInAngleDimension(StandInView view) : StandInDimension(view, 4), IAngleDimension
{
    public double Xc { get => P[0]; set => P[0] = value; }
    public double Yc { get => P[1]; set => P[1] = value; }
    public double X1 { get => P[2]; set => P[2] = value; }
    public double Y1 { get => P[3]; set => P[3] = value; }
    public double X2 { get => P[4]; set => P[4] = value; }
    public double Y2 { get => P[5]; set => P[5] = value; }
    public double X3 { get => P[6]; set => P[6] = value; }
    public double Y3 { get => P[7]; set => P[7] = value; }
    public ksAngleDimTypeEnum DimensionType { get; set; }

    /// <summary>Угол между лучами, градусы: меньший из двух углов прямых, дополнительный к нему или больше 180°.</summary>
    protected override double Measure()
    {
        var a = Math.Atan2(Y1 - Yc, X1 - Xc);
        var b = Math.Atan2(Y2 - Yc, X2 - Xc);
        var between = Math.Abs(a - b) * 180 / Math.PI;
        if (between > 180) between = 360 - between;
        if (between < 1e-9) return 0;
        var acute = Math.Min(between, 180 - between);
        return DimensionType switch
        {
            ksAngleDimTypeEnum.ksAngleMin => acute,
            ksAngleDimTypeEnum.ksAngleMax => 180 - acute,
            _ => 360 - between,
        };
    }

    protected override void StoreOwn(JsonObject data)
    {
        base.StoreOwn(data);
        data["type"] = DimensionType.ToString();
    }

    protected override void LoadOwn(JsonObject data)
    {
        base.LoadOwn(data);
        if (Enum.TryParse<ksAngleDimTypeEnum>(ReadText(data, "type"), out var t)) DimensionType = t;
    }
}

/// <summary>Знак шероховатости: точка полки, угол, тип знака и значение.</summary>
internal sealed class StandInRough(StandInView view) : StandInObject(view, 1), Rough, IRoughParams
{
    private readonly StandInText _value = new();

    public double ShelfX { get => P[0]; set => P[0] = value; }
    public double ShelfY { get => P[1]; set => P[1] = value; }
    public double Angle { get; set; }
    public ksRoughSignEnum SignType { get; set; }
    public object? RoughParamText => _value;

    protected override void StoreOwn(JsonObject data)
    {
        data["angle"] = Angle;
        data["sign"] = SignType.ToString();
        data["value"] = _value.Str;
    }

    protected override void LoadOwn(JsonObject data)
    {
        Angle = (double?)data["angle"] ?? 0;
        if (Enum.TryParse<ksRoughSignEnum>(ReadText(data, "sign"), out var s)) SignType = s;
        _value.Str = ReadText(data, "value");
    }
}

/// <summary>Надпись: точка привязки, угол и текст.</summary>
internal sealed class StandInDrawingText(StandInView view) : StandInObject(view, 1), DrawingText, IText
{
    public double X { get => P[0]; set => P[0] = value; }
    public double Y { get => P[1]; set => P[1] = value; }
    public double Angle { get; set; }
    public string? Str { get; set; } = "";

    protected override void StoreOwn(JsonObject data)
    {
        data["angle"] = Angle;
        data["text"] = Str;
    }

    protected override void LoadOwn(JsonObject data)
    {
        Angle = (double?)data["angle"] ?? 0;
        Str = ReadText(data, "text") ?? "";
    }
}

/// <summary>Выноска: полка (X0, Y0), ответвления (точки острия), текст полки и её направление.</summary>
internal sealed class StandInLeader(StandInView view) : StandInObject(view, 1), BaseLeader, IBranchs, ILeader
{
    private readonly StandInText _shelf = new();

    public double X0 { get => P[0]; set => P[0] = value; }
    public double Y0 { get => P[1]; set => P[1] = value; }
    public object? TextOnShelf => _shelf;
    public ksShelfDirectionEnum ShelfDirection { get; set; }

    public bool AddBranchByPoint(int index, double x, double y)
    {
        var count = P.Length / 2 - 1;
        if (index < 0 || index > count || !double.IsFinite(x) || !double.IsFinite(y)) return false;
        var points = P.ToList();
        points.InsertRange(2 + index * 2, [x, y]);
        P = [.. points];
        return true;
    }

    public double get_BranchX(int index) => Branch(index, 0);
    public double get_BranchY(int index) => Branch(index, 1);

    private double Branch(int index, int axis) => index >= 0 && 2 + index * 2 + axis < P.Length
        ? P[2 + index * 2 + axis]
        : throw new COMException($"У выноски нет ответвления [{index}].");

    protected override bool IsValid() => P.Length >= 4;

    protected override void StoreOwn(JsonObject data)
    {
        data["text"] = _shelf.Str;
        data["direction"] = ShelfDirection.ToString();
    }

    protected override void LoadOwn(JsonObject data)
    {
        _shelf.Str = ReadText(data, "text");
        if (Enum.TryParse<ksShelfDirectionEnum>(ReadText(data, "direction"), out var d)) ShelfDirection = d;
    }
}

/// <summary>Осевая линия по двум точкам.</summary>
internal sealed class StandInAxisLine(StandInView view) : StandInObject(view, 2), AxisLine
{
    public double X1 { get => P[0]; set => P[0] = value; }
    public double Y1 { get => P[1]; set => P[1] = value; }
    public double X2 { get => P[2]; set => P[2] = value; }
    public double Y2 { get => P[3]; set => P[3] = value; }
    public double Length => Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));

    protected override bool IsValid() => Length > 0;
}

/// <summary>Центровая крестовина: центр, угол, тип и длины полуосей (0 — автоматическая).</summary>
internal sealed class StandInCentreMarker(StandInView view) : StandInObject(view, 1), CentreMarker
{
    /// <summary>Длина полуоси при автоматической длине, мм.</summary>
    private const double AutoLength = 5;

    private readonly double[] _semiAxes = new double[4];

    public double X { get => P[0]; set => P[0] = value; }
    public double Y { get => P[1]; set => P[1] = value; }
    public double Angle { get; set; }
    public ksCentreMarkerEnum SignType { get; set; }

    public void set_SemiAxisAutoLength(ksSemiAxisTypeEnum axis, bool auto)
    {
        if (auto) _semiAxes[(int)axis] = 0;
    }

    public void set_SemiAxisLength(ksSemiAxisTypeEnum axis, double length) =>
        _semiAxes[(int)axis] = double.IsFinite(length) && length > 0 ? length : throw new COMException("Длина полуоси должна быть > 0.");

    internal override (double, double, double, double)? Box()
    {
        double L(ksSemiAxisTypeEnum axis) => _semiAxes[(int)axis] > 0 ? _semiAxes[(int)axis] : AutoLength;
        return (X - L(ksSemiAxisTypeEnum.ksSemiAxisXMinus), Y - L(ksSemiAxisTypeEnum.ksSemiAxisYMinus),
            X + L(ksSemiAxisTypeEnum.ksSemiAxisXPlus), Y + L(ksSemiAxisTypeEnum.ksSemiAxisYPlus));
    }

    protected override void StoreOwn(JsonObject data)
    {
        data["angle"] = Angle;
        data["semiAxes"] = new JsonArray([.. _semiAxes.Select(v => (JsonNode)v)]);
    }

    protected override void LoadOwn(JsonObject data)
    {
        Angle = (double?)data["angle"] ?? 0;
        if (data["semiAxes"] is JsonArray { Count: 4 } s)
            for (var i = 0; i < 4; i++) _semiAxes[i] = (double?)s[i] ?? 0;
    }
}

/// <summary>Линия разреза: ломаная, обозначение и сторона стрелок.</summary>
internal sealed class StandInCutLine(StandInView view) : StandInObject(view, 0), ICutLine
{
    internal StandInText Text { get; } = new();

    public object? Points
    {
        get => P.ToArray();
        set => P = value is double[] { Length: >= 4 } points && points.Length % 2 == 0
            ? [.. points]
            : throw new COMException("Точки линии разреза — массив double x0,y0,x1,y1,… (не меньше двух точек).");
    }

    object? ICutLine.Text => Text;
    public bool ArrowPos { get; set; }
    public double X1 => P.Length > 0 ? P[0] : 0;
    public double Y1 => P.Length > 1 ? P[1] : 0;

    protected override bool IsValid() => P.Length >= 4;

    protected override void StoreOwn(JsonObject data)
    {
        data["label"] = Text.Str;
        data["arrowLeft"] = ArrowPos;
    }

    protected override void LoadOwn(JsonObject data)
    {
        Text.Str = ReadText(data, "label");
        ArrowPos = (bool?)data["arrowLeft"] ?? false;
    }
}
