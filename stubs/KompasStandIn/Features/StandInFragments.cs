// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. 2D-фрагменты: примитивы в системном
// виде графического документа (отрезки, окружности, дуги, эллипсы, многоугольники, сплайны, точки), группы и их
// габарит, сохранение фрагмента в файл; вставка фрагмента из файла — копией, ссылкой или локальным фрагментом
// (объект вставки с точкой привязки, углом, масштабом и габаритом содержимого) либо россыпью (объекты файла
// переносятся в документ), зеркальное отражение вставки относительно оси.
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Kompas6API5;
using Kompas6Constants;
using KompasAPI7;
using static KompasStandIn.Figures2D;

namespace KompasStandIn;

internal partial class StandInDocument2D
{
    private readonly Dictionary<int, List<int>> _groups = [];
    private (int Reference, List<int> Members)? _openGroup;
    private (List<(double X, double Y)> Points, bool Closed)? _spline;

    internal StandInView SystemView => Views.Items.First(v => v.Number == 0);

    /// <summary>Положить объект в системный вид (и в открытую группу); ссылка на него.</summary>
    private int Place(string kind, StandInObject item)
    {
        SystemView.Of(kind).Put(item);
        _openGroup?.Members.Add(item.Reference);
        return item.Reference;
    }

    public bool ksSaveDocument(string fileName) => !string.IsNullOrWhiteSpace(fileName) && SaveAs(fileName);

    /// <summary>Начать группу: объекты до <see cref="ksEndGroup"/> входят в неё; ссылка на группу.</summary>
    public int ksNewGroup(short type)
    {
        if (_openGroup is not null) return 0;
        _openGroup = (NextReference(), []);
        return _openGroup.Value.Reference;
    }

    public int ksEndGroup()
    {
        if (_openGroup is not { } group) return 0;
        _groups[group.Reference] = group.Members;
        _openGroup = null;
        return group.Reference;
    }

    /// <summary>Габарит группы — объединение габаритов её живых объектов; null — такой группы нет или она пуста.</summary>
    internal (double, double, double, double)? GroupBox(int reference)
    {
        if (!_groups.TryGetValue(reference, out var members)) return null;
        var boxes = AllObjects.Where(o => members.Contains(o.Reference)).Select(o => o.Box()).OfType<(double, double, double, double)>().ToList();
        return boxes.Count == 0 ? null
            : (boxes.Min(b => b.Item1), boxes.Min(b => b.Item2), boxes.Max(b => b.Item3), boxes.Max(b => b.Item4));
    }

    /// <summary>
    /// The style argument is ignored here, as in the other drawing calls of this stub. KOMPAS draws
    /// each primitive with the line style it is given, while this stub records only coordinates.
    /// </summary>
    public int ksPoint(double x, double y, int style) =>
        Finite(x, y) ? Place("point", new StandInShape(SystemView, [x, y])) : 0;

    public int ksLineSeg(double x1, double y1, double x2, double y2, int style) =>
        Finite(x1, y1, x2, y2) && (x1 != x2 || y1 != y2) ? Place("line", new StandInSegment(SystemView, x1, y1, x2, y2)) : 0;

    public int ksCircle(double xc, double yc, double radius, int style) =>
        Finite(xc, yc, radius) && radius > 0 ? Place("circle", StandInArcObject.Arc(SystemView, xc, yc, radius, 0, 360)) : 0;

    /// <summary>Дуга по центру, радиусу и углам (градусы); <paramref name="direction"/> 1 — против часовой стрелки.</summary>
    public int ksArcByAngle(double xc, double yc, double radius, double angle1, double angle2, short direction, int style)
    {
        if (!Finite(xc, yc, radius, angle1, angle2) || !(radius > 0)) return 0;
        var sweep = direction >= 0 ? angle2 - angle1 : angle1 - angle2;
        sweep -= 360 * Math.Floor(sweep / 360);
        if (sweep < 1e-9) sweep = 360;
        return Place("arc", StandInArcObject.Arc(SystemView, xc, yc, radius, angle1, direction >= 0 ? sweep : -sweep));
    }

    public int ksArcBy3Points(double x1, double y1, double x2, double y2, double x3, double y3, int style)
    {
        if (!Finite(x1, y1, x2, y2, x3, y3) || SketchArc.Through((x1, y1), (x2, y2), (x3, y3)) is not var (xc, yc, radius, a1, a2, ccw))
            return 0;
        double Ccw(double from, double to) => (to - from) - 360 * Math.Floor((to - from) / 360);
        return Place("arc", StandInArcObject.Arc(SystemView, xc, yc, radius, a1, ccw ? Ccw(a1, a2) : -Ccw(a2, a1)));
    }

    public int ksEllipse(ksEllipseParam param)
    {
        if (param is null || !Finite(param.xc, param.yc, param.A, param.B, param.angle) || !(param.A > 0 && param.B > 0)) return 0;
        // KOMPAS creates a true ellipse. Here the ellipse is kept only as contour points from
        // EllipsePoints, so its box and any mirroring work on those points.
        var points = EllipsePoints(param.xc, param.yc, param.A, param.B, param.angle);
        return Place("ellipse", new StandInShape(SystemView, [.. points.SelectMany(p => new[] { p.X, p.Y })]));
    }

    public int ksRegularPolygon(ksRegularPolygonParam param)
    {
        if (param is null || param.count < 3 || !Finite(param.xc, param.yc, param.radius, param.ang) || !(param.radius > 0)) return 0;
        var points = PolygonPoints(param.xc, param.yc, param.radius, param.count, param.ang, param.describe);
        return Place("polygon", new StandInShape(SystemView, [.. points.SelectMany(p => new[] { p.X, p.Y })]));
    }

    public int ksNurbs(short order, bool closed, int style)
    {
        if (_spline is not null || order < 2) return 0;
        _spline = ([], closed);
        return 1;
    }

    /// <summary>
    /// The weight argument is dropped and only the coordinates are kept. In a NURBS curve the
    /// weights change its shape, while here ksEndObj stores the bare points as the spline object.
    /// </summary>
    public int ksNurbsPoint(double x, double y, double weight)
    {
        if (_spline is not { } spline || !Finite(x, y)) return 0;
        spline.Points.Add((x, y));
        return 1;
    }

    public int ksEndObj()
    {
        if (_spline is not { } spline) return 0;
        _spline = null;
        return spline.Points.Count < 2 ? 0
            : Place("nurbs", new StandInShape(SystemView, [.. spline.Points.SelectMany(p => new[] { p.X, p.Y })]));
    }

    /// <summary>Ссылки объектов системного вида (0 — все; 1 — отрезки, 2 — окружности, 3 — дуги, 5 — точки): массив int.</summary>
    public object? ksObjectsOfType(int objType)
    {
        string? kind = objType switch { 1 => "line", 2 => "circle", 3 => "arc", 4 => "text", 5 => "point", 32 => "ellipse", 33 => "nurbs", _ => null };
        var objects = objType == 0 ? SystemView.AllObjects : kind is null ? [] : SystemView.Of(kind).Items;
        return objects.Select(o => o.Reference).ToArray();
    }

    public int ksDeleteObj(int reference) => AllObjects.FirstOrDefault(o => o.Reference == reference)?.Delete() == true ? 1 : 0;

    /// <summary>Вставка фрагментов в этот документ.</summary>
    public object? GetFragment() => new StandInFragmentPlacer(this);

    /// <summary>
    /// Отразить объекты относительно оси (x1, y1)–(x2, y2): у вставки отражается точка привязки, угол и
    /// признак зеркальности; с <paramref name="copy"/> — отражённая копия. Результат — массив отражённых.
    /// </summary>
    public object? SymmetryObjects(object objects, double x1, double y1, double x2, double y2, bool copy, bool mirrorTexts,
        bool keepAssociation)
    {
        var axis = (X: x2 - x1, Y: y2 - y1);
        var length = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y);
        if (!(length > 0)) throw new COMException("Подставной КОМПАС: ось симметрии вырождена.");
        (double X, double Y) Reflect(double x, double y)
        {
            var (ux, uy) = (axis.X / length, axis.Y / length);
            var t = (x - x1) * ux + (y - y1) * uy;
            var (px, py) = (x1 + ux * t, y1 + uy * t);
            return (2 * px - x, 2 * py - y);
        }
        var axisAngle = Math.Atan2(axis.Y, axis.X) * 180 / Math.PI;
        var result = new List<object>();
        foreach (var item in objects as object[] ?? [objects])
        {
            if (item is not StandInObject own || !own.Alive) continue;
            var target = own;
            if (copy)
            {
                target = own.Owner!.New().Load(own.Store());
                own.Owner.Put(target);
            }
            if (target is StandInInsertion insertion) insertion.Reflect(Reflect(insertion.P[0], insertion.P[1]), axisAngle);
            else for (var i = 0; i + 1 < target.P.Length; i += 2) (target.P[i], target.P[i + 1]) = Reflect(target.P[i], target.P[i + 1]);
            result.Add(target);
        }
        Changed = true;
        return result.ToArray();
    }
}

/// <summary>Объект вида по точкам: точка, эллипс (точки контура), многоугольник (вершины), сплайн (узлы).</summary>
internal sealed class StandInShape : StandInObject
{
    public StandInShape(StandInView view, double[] points) : base(view, points.Length / 2) => P = points;
}

/// <summary>Окружность или дуга: центр, радиус, углы начала и поворота (градусы); точки — по дуге.</summary>
internal sealed class StandInArcObject : StandInObject, ICircle, IArc
{
    private StandInArcObject(StandInView view) : base(view, 0) { }

    /// <summary>
    /// Unlike the exact circles and arcs of KOMPAS, this stub keeps only the centre and sampled
    /// points. A sweep of 90 degrees gives 18 steps of 5 degrees, but never fewer than 4 steps.
    /// Radius and the bounding box are read back from these samples.
    /// </summary>
    public static StandInArcObject Arc(StandInView view, double xc, double yc, double radius, double start, double sweep)
    {
        var steps = Math.Max(4, (int)Math.Ceiling(Math.Abs(sweep) / 5));
        var points = Enumerable.Range(0, steps + 1).SelectMany(k =>
        {
            var a = (start + sweep * k / steps) * Math.PI / 180;
            return new[] { xc + radius * Math.Cos(a), yc + radius * Math.Sin(a) };
        });
        return new StandInArcObject(view) { P = [xc, yc, .. points] };
    }

    public double Xc => P[0];
    public double Yc => P[1];
    public double Radius => Math.Sqrt((P[2] - P[0]) * (P[2] - P[0]) + (P[3] - P[1]) * (P[3] - P[1]));
    public double X1 => P[2];
    public double Y1 => P[3];
    public double X2 => P[^2];
    public double Y2 => P[^1];

    /// <summary>Стиль линии: в подставном виде всегда основная (1).</summary>
    public int Style => 1;

    /// <summary>Габарит — по точкам дуги (без центра).</summary>
    internal override (double, double, double, double)? Box()
    {
        var xs = Enumerable.Range(1, P.Length / 2 - 1).Select(i => P[2 * i]).ToList();
        var ys = Enumerable.Range(1, P.Length / 2 - 1).Select(i => P[2 * i + 1]).ToList();
        return (xs.Min(), ys.Min(), xs.Max(), ys.Max());
    }
}

/// <summary>Вставка фрагмента: точка привязки, угол, масштаб, зеркальность, файл и габарит его содержимого.</summary>
internal sealed class StandInInsertion : StandInObject, IInsertionFragment
{
    public StandInInsertion(StandInView view) : base(view, 1) { }

    public string? Name { get; set; }
    public string? FileName { get; set; }
    public ksInsertionTypeEnum InsertionType { get; set; }
    public double Scale { get; set; } = 1;
    internal double Angle { get; set; }
    internal bool Mirrored { get; set; }

    /// <summary>Габарит содержимого фрагмента в его собственных осях; null — содержимого нет.</summary>
    internal (double X1, double Y1, double X2, double Y2)? Content { get; set; }

    public bool GetPlacement(out double x, out double y, out double angle, out bool mirror)
    {
        (x, y, angle, mirror) = (P[0], P[1], Angle, Mirrored);
        return Alive;
    }

    /// <summary>Отражение: новая точка привязки, угол — зеркальный относительно оси, признак зеркальности — обратный.</summary>
    internal void Reflect((double X, double Y) anchor, double axisAngle)
    {
        (P[0], P[1]) = anchor;
        Angle = 2 * axisAngle - Angle;
        Angle -= 360 * Math.Floor(Angle / 360);
        Mirrored = !Mirrored;
    }

    /// <summary>Габарит — углы содержимого, перенесённые положением вставки; зеркальная — отражённая по своей оси X.</summary>
    internal override (double, double, double, double)? Box()
    {
        if (Content is not var (x1, y1, x2, y2)) return (P[0], P[1], P[0], P[1]);
        var a = Angle * Math.PI / 180;
        var corners = new[] { (x1, y1), (x2, y1), (x2, y2), (x1, y2) }.Select(c =>
        {
            var (u, v) = (c.Item1 * Scale, c.Item2 * Scale * (Mirrored ? -1 : 1));
            return (X: P[0] + u * Math.Cos(a) - v * Math.Sin(a), Y: P[1] + u * Math.Sin(a) + v * Math.Cos(a));
        }).ToList();
        return (corners.Min(c => c.X), corners.Min(c => c.Y), corners.Max(c => c.X), corners.Max(c => c.Y));
    }

    protected override void StoreOwn(JsonObject data)
    {
        data["name"] = Name;
        data["file"] = FileName;
        data["type"] = (int)InsertionType;
        data["scale"] = Scale;
        data["angle"] = Angle;
        data["mirror"] = Mirrored;
        if (Content is var (x1, y1, x2, y2)) data["content"] = new JsonArray(x1, y1, x2, y2);
    }

    protected override void LoadOwn(JsonObject data)
    {
        Name = ReadText(data, "name");
        FileName = ReadText(data, "file");
        InsertionType = (ksInsertionTypeEnum)((int?)data["type"] ?? 0);
        Scale = (double?)data["scale"] ?? 1;
        Angle = (double?)data["angle"] ?? 0;
        Mirrored = (bool?)data["mirror"] ?? false;
        if (data["content"] is JsonArray { Count: 4 } c)
            Content = ((double?)c[0] ?? 0, (double?)c[1] ?? 0, (double?)c[2] ?? 0, (double?)c[3] ?? 0);
    }
}

/// <summary>Вставка фрагментов из файла (ksFragment) в графический документ.</summary>
internal sealed class StandInFragmentPlacer(StandInDocument2D document) : ksFragment
{
    private readonly List<(string Path, string Name, short Type)> _definitions = [];

    public int ksFragmentDefinition(string fileName, string name, short insertionType)
    {
        if (Read(fileName) is null || insertionType is not (0 or 1 or 3)) return 0;
        _definitions.Add((Path.GetFullPath(fileName), name ?? "", insertionType));
        return _definitions.Count;
    }

    public int ksInsertFragment(int definition, bool insertAsGroup, ksPlacementParam placement)
    {
        if (definition < 1 || definition > _definitions.Count || placement is null || !(placement.scale_ > 0)) return 0;
        var (path, name, type) = _definitions[definition - 1];
        if (Read(path) is not { } objects) return 0;
        var view = document.SystemView;
        var insertion = view.Of("insertion").Put(new StandInInsertion(view)
        {
            P = [placement.xBase, placement.yBase], Angle = placement.angle, Scale = placement.scale_,
            Name = name, FileName = path, InsertionType = (ksInsertionTypeEnum)type, Content = Box(objects),
        });
        return insertion.Reference;
    }

    /// <summary>Россыпь: объекты файла переносятся в системный вид документа с поворотом, масштабом и сдвигом.</summary>
    public int ksReadFragment(string fileName, bool insertAsGroup, ksPlacementParam placement)
    {
        if (placement is null || !(placement.scale_ > 0) || Read(fileName) is not { } objects || objects.Count == 0) return 0;
        var view = document.SystemView;
        var a = placement.angle * Math.PI / 180;
        foreach (var (kind, data) in objects)
        {
            var collection = view.Of(kind);
            var item = collection.New().Load(data);
            for (var i = 0; i + 1 < item.P.Length; i += 2)
            {
                var (u, v) = (item.P[i] * placement.scale_, item.P[i + 1] * placement.scale_);
                (item.P[i], item.P[i + 1]) = (placement.xBase + u * Math.Cos(a) - v * Math.Sin(a), placement.yBase + u * Math.Sin(a) + v * Math.Cos(a));
            }
            collection.Put(item);
        }
        return 1;
    }

    /// <summary>Объекты всех видов файла фрагмента (тип и запись); null — файла нет или он не фрагмент.</summary>
    private static List<(string Kind, JsonObject Data)>? Read(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        var full = Path.GetFullPath(fileName);
        if (!File.Exists(full) || !string.Equals(Path.GetExtension(full), ".frw", StringComparison.OrdinalIgnoreCase)) return null;
        JsonObject? data;
        try { data = JsonNode.Parse(File.ReadAllText(full)) as JsonObject; }
        catch (JsonException) { return null; }
        return data?["views"] is JsonArray views
            ? [.. views.OfType<JsonObject>().SelectMany(v => (v["objects"] as JsonObject ?? []).SelectMany(pair =>
                (pair.Value as JsonArray ?? []).OfType<JsonObject>().Select(o => (pair.Key, o))))]
            : null;
    }

    /// <summary>Габарит содержимого по точкам объектов; null — точек нет.</summary>
    private static (double, double, double, double)? Box(List<(string Kind, JsonObject Data)> objects)
    {
        var points = objects.SelectMany(o => (o.Data["p"] as JsonArray ?? []).Select(n => (double?)n ?? 0).ToArray()
            // У окружности и дуги первая пара — центр, не точка контура.
            .Skip(o.Kind is "circle" or "arc" ? 2 : 0).Chunk(2).Where(c => c.Length == 2)).ToList();
        return points.Count == 0 ? null
            : (points.Min(p => p[0]), points.Min(p => p[1]), points.Max(p => p[0]), points.Max(p => p[1]));
    }
}
