// Подставной КОМПАС-3D: простая модель в процессе сервера, а не САПР. Измеритель — один объект на оба API
// (ksMeasurer и IMeasurer): считает по сетке ядра (Model/Measure) расстояние между гранями, рёбрами, вершинами,
// телами и вспомогательными объектами детали (базовые плоскости и оси — бесконечные, начало координат — точка),
// а также максимальное расстояние (между вершинами сеток конечных объектов), расстояние по нормали (у
// параллельных плоскостей), угол (плоскости, прямые рёбра и оси, оси цилиндров) и код взаимного положения.
// Объекты компонентов сборки переводятся в оси сборки. Ребро к ребру меряется по точкам их ломаных — точно
// лишь там, где ближе всего их концы или вершины хорд. Что не измерено, отвечает COMException.
using System.Runtime.InteropServices;
using Kompas6API5;
using Kompas6Constants3D;
using KompasAPI7;
using KompasStandIn.Model;

namespace KompasStandIn;

/// <summary>Измеритель API5 (ksPart.GetMeasurer) и API7 (IMeasurementContainer.Measurer).</summary>
internal sealed class StandInMeasurer(StandInPart part) : ksMeasurer, IMeasurer
{
    private StandInMeasure? _result;

    internal StandInPart Part { get; } = part;

    public object? object1 { get; set; }
    public object? object2 { get; set; }

    public object? Object1 { get => object1; set => object1 = value; }
    public object? Object2 { get => object2; set => object2 = value; }

    public bool Calc()
    {
        _result = null;
        if (StandInMeasured.Of(object1) is not { } a || StandInMeasured.Of(object2) is not { } b) return false;
        _result = StandInMeasure.Between(a, b);
        return true;
    }

    private StandInMeasure Result => _result ?? throw new COMException("Подставной КОМПАС: измерение не выполнено (Calc).");

    public double distance => Result.Min.Distance;
    public int relation => Result.Relation;
    public double MinDistance => Result.Min.Distance;
    public double MaxDistance => Result.Max?.Distance ?? 0;
    public double NormalDistance => Result.Normal?.Distance ?? 0;
    public double Angle => Result.Angle ?? 0;
    public bool AngleValid => Result.Angle is not null;
    public int Relation => Result.Relation;
    public bool Infinite1 => Result.Infinite1;
    public bool Infinite2 => Result.Infinite2;

    public bool GetMinPoints(out double x1, out double y1, out double z1, out double x2, out double y2, out double z2) =>
        Points(Result.Min, out x1, out y1, out z1, out x2, out y2, out z2);

    public bool GetMaxPoints(out double x1, out double y1, out double z1, out double x2, out double y2, out double z2) =>
        Points(Result.Max, out x1, out y1, out z1, out x2, out y2, out z2);

    public bool GetNormalPoints(out double x1, out double y1, out double z1, out double x2, out double y2, out double z2) =>
        Points(Result.Normal, out x1, out y1, out z1, out x2, out y2, out z2);

    private static bool Points(Closest? c, out double x1, out double y1, out double z1, out double x2, out double y2, out double z2)
    {
        var (a, b) = c is { } v ? (v.A, v.B) : (Vec3.Zero, Vec3.Zero);
        (x1, y1, z1, x2, y2, z2) = (a.X, a.Y, a.Z, b.X, b.Y, b.Z);
        return c is not null;
    }
}

/// <summary>
/// Измеряемый объект в осях сборки (у детали — в её осях): грани ядра, опорные точки (вершины сеток, точки
/// ломаной ребра, сама вершина), расстояние от точки до ребра, плоскость, прямая, признак точки и бесконечности.
/// </summary>
internal sealed record StandInMeasured(
    IReadOnlyList<ModelFace> Faces,
    IReadOnlyList<Vec3> Points,
    Func<Vec3, Closest>? ToEdge,
    Plane3? Plane,
    (Vec3 Point, Vec3 Direction)? Line,
    bool IsPoint,
    bool Infinite)
{
    /// <summary>Центр объекта для расстояния по нормали: центр грани или точка плоскости.</summary>
    public Vec3 Centre => Faces.Count == 1 ? Faces[0].Centre : Plane?.Point ?? Points.FirstOrDefault();

    public static StandInMeasured? Of(object? target) => target switch
    {
        StandInFace f => Face(f),
        StandInBody b => Body(b),
        StandInEdge e => Edge(e),
        StandInVertex v => new([], [v.Part.ToAssembly(v.Point)], null, null, null, IsPoint: true, Infinite: false),
        StandInDefaultEntity d => Datum(d),
        _ => null,
    };

    private static StandInMeasured Face(StandInFace f)
    {
        var face = InAssembly(f.Part, f.Geometry);
        Plane3? plane = face.Kind == FaceKind.Planar ? new Plane3(face.Centre, face.Normal) : null;
        (Vec3, Vec3)? axis = face.Axis is { } a ? (f.Part.ToAssembly(a.Origin), f.Part.DirectionToAssembly(a.Direction)) : null;
        return new([face], Vertices([face]), null, plane, axis, IsPoint: false, Infinite: false);
    }

    private static StandInMeasured Body(StandInBody b)
    {
        var faces = b.Faces.Select(f => InAssembly(b.Part, f.Geometry)).ToList();
        return new(faces, Vertices(faces), null, null, null, IsPoint: false, Infinite: false);
    }

    private static StandInMeasured Edge(StandInEdge e)
    {
        var part = e.Part;
        var points = e.Geometry.Curve.Polyline().Select(part.ToAssembly).ToList();
        Closest ToEdge(Vec3 p)
        {
            var local = part.Assembly is null ? p : part.Place.Frame.ToLocal(p);
            var c = Measure.Distance(local, e.Geometry);
            return new(c.Distance, p, part.ToAssembly(c.B));
        }
        (Vec3, Vec3)? line = e.Geometry.Kind == EdgeKind.Line
            ? (part.ToAssembly(e.Geometry.Start), part.DirectionToAssembly((e.Geometry.End - e.Geometry.Start).Normalized()))
            : null;
        return new([], points, ToEdge, null, line, IsPoint: false, Infinite: false);
    }

    private static StandInMeasured Datum(StandInDefaultEntity d)
    {
        var part = d.Part;
        if (d.PlaneFrame is { } frame)
            return new([], [], null, new Plane3(part.ToAssembly(frame.Origin), part.DirectionToAssembly(frame.Z)), null,
                IsPoint: false, Infinite: true);
        if (d.Line is { } line)
            return new([], [], null, null, (part.ToAssembly(line.Point), part.DirectionToAssembly(line.Direction)),
                IsPoint: false, Infinite: true);
        return new([], [part.ToAssembly(d.Point)], null, null, null, IsPoint: true, Infinite: false);
    }

    /// <summary>Грань компонента — в осях сборки (у детали — как есть).</summary>
    private static ModelFace InAssembly(StandInPart part, ModelFace face) => part.Assembly is null ? face : face with
    {
        Normal = part.DirectionToAssembly(face.Normal),
        Centre = part.ToAssembly(face.Centre),
        Point = part.ToAssembly(face.Point),
        Triangles = [.. face.Triangles.Select(t => new Triangle3(part.ToAssembly(t.A), part.ToAssembly(t.B), part.ToAssembly(t.C)))],
        Axis = face.Axis is { } a ? new FaceAxis(part.ToAssembly(a.Origin), part.DirectionToAssembly(a.Direction)) : null,
    };

    /// <summary>Вершины сеток граней без повторов.</summary>
    private static List<Vec3> Vertices(IEnumerable<ModelFace> faces)
    {
        var seen = new HashSet<(long, long, long)>();
        var result = new List<Vec3>();
        foreach (var t in faces.SelectMany(f => f.Triangles))
            foreach (var p in new[] { t.A, t.B, t.C })
                if (seen.Add((Key(p.X), Key(p.Y), Key(p.Z)))) result.Add(p);
        return result;

        static long Key(double v) => (long)Math.Round(v * 1e6);
    }
}

/// <summary>Итог измерения: ближайшие, дальние точки и основания нормали, угол (градусы), код положения.</summary>
internal sealed record StandInMeasure(Closest Min, Closest? Max, Closest? Normal, double? Angle, int Relation, bool Infinite1, bool Infinite2)
{
    private const double Tolerance = 1e-6;

    public static StandInMeasure Between(StandInMeasured a, StandInMeasured b) => new(
        MinBetween(a, b),
        a.Infinite || b.Infinite ? null : MaxBetween(a, b),
        NormalBetween(a, b),
        AngleBetween(a, b),
        RelationOf(a, b),
        a.Infinite,
        b.Infinite);

    private static Closest Swap(Closest c) => new(c.Distance, c.B, c.A);

    private static Closest MinBetween(StandInMeasured a, StandInMeasured b)
    {
        if (b.Infinite && !a.Infinite) return Swap(MinBetween(b, a));
        if (a.Infinite) return ToInfinite(a, b);

        var best = new Closest(double.PositiveInfinity, Vec3.Zero, Vec3.Zero);
        void Take(Closest c) { if (c.Distance < best.Distance) best = c; }
        foreach (var fa in a.Faces)
            foreach (var fb in b.Faces)
                Take(Measure.Distance(fa, fb));
        if (a.Faces.Count == 0)
            foreach (var p in a.Points)
                foreach (var fb in b.Faces)
                    Take(Measure.Distance(p, fb));
        if (b.Faces.Count == 0)
            foreach (var p in b.Points)
                foreach (var fa in a.Faces)
                    Take(Swap(Measure.Distance(p, fa)));
        if (b.ToEdge is { } toB)
            foreach (var p in a.Points) Take(toB(p));
        if (a.ToEdge is { } toA)
            foreach (var p in b.Points) Take(Swap(toA(p)));
        if (a.Faces.Count == 0 && b.Faces.Count == 0 && a.ToEdge is null && b.ToEdge is null)
            foreach (var p in a.Points)
                foreach (var q in b.Points)
                    Take(new(p.DistanceTo(q), p, q));
        return best;
    }

    /// <summary>Расстояние от бесконечного объекта <paramref name="a"/> (плоскость или ось) до объекта <paramref name="b"/>.</summary>
    private static Closest ToInfinite(StandInMeasured a, StandInMeasured b)
    {
        if (a.Plane is { } plane)
        {
            if (b.Plane is { } other && b.Infinite)
            {
                if (Parallel(plane.Normal, other.Normal)) return new(Math.Abs(plane.SignedDistance(other.Point)), plane.Project(other.Point), other.Point);
                var on = plane.Project(other.Point);
                return new(0, on, on);
            }
            if (b.Line is { } line && b.Infinite)
            {
                if (Math.Abs(line.Direction.Dot(plane.Normal)) < Tolerance)
                    return new(Math.Abs(plane.SignedDistance(line.Point)), plane.Project(line.Point), line.Point);
                var t = -plane.SignedDistance(line.Point) / line.Direction.Dot(plane.Normal);
                var hit = line.Point + line.Direction * t;
                return new(0, hit, hit);
            }
            var sides = b.Points.Select(plane.SignedDistance).ToList();
            var nearest = b.Points.MinBy(p => Math.Abs(plane.SignedDistance(p)));
            var crosses = sides.Min() < -Tolerance && sides.Max() > Tolerance;
            return new(crosses ? 0 : Math.Abs(plane.SignedDistance(nearest)), plane.Project(nearest), crosses ? plane.Project(nearest) : nearest);
        }
        var (p0, d) = a.Line!.Value;
        if (b.Line is { } other2 && b.Infinite)
        {
            var n = d.Cross(other2.Direction);
            if (n.Length < Tolerance)
            {
                var foot = p0 + d * (other2.Point - p0).Dot(d);
                return new(foot.DistanceTo(other2.Point), foot, other2.Point);
            }
            var w = other2.Point - p0;
            var (a1, b1, c1, d1, e1) = (d.Dot(d), d.Dot(other2.Direction), other2.Direction.Dot(other2.Direction), d.Dot(w), other2.Direction.Dot(w));
            var den = a1 * c1 - b1 * b1;
            var s = (d1 * c1 - b1 * e1) / den;
            var t = (b1 * d1 - a1 * e1) / den;
            var pa = p0 + d * s;
            var pb = other2.Point + other2.Direction * t;
            return new(pa.DistanceTo(pb), pa, pb);
        }
        if (b.Plane is { } && b.Infinite) return Swap(ToInfinite(b, a));
        var best = new Closest(double.PositiveInfinity, Vec3.Zero, Vec3.Zero);
        foreach (var q in b.Points)
        {
            var foot = p0 + d * (q - p0).Dot(d);
            if (foot.DistanceTo(q) < best.Distance) best = new(foot.DistanceTo(q), foot, q);
        }
        return best;
    }

    private static Closest? MaxBetween(StandInMeasured a, StandInMeasured b)
    {
        Closest? best = null;
        foreach (var p in a.Points)
            foreach (var q in b.Points)
                if (best is null || p.DistanceTo(q) > best.Value.Distance) best = new(p.DistanceTo(q), p, q);
        return best is { Distance: > 0 } ? best : null;
    }

    /// <summary>Расстояние по нормали — между параллельными плоскостями: от центра первой до второй.</summary>
    private static Closest? NormalBetween(StandInMeasured a, StandInMeasured b)
    {
        if (a.Plane is not { } pa || b.Plane is not { } pb || !Parallel(pa.Normal, pb.Normal)) return null;
        var from = a.Centre;
        var distance = Math.Abs(pb.SignedDistance(from));
        return distance > Tolerance ? new(distance, from, pb.Project(from)) : null;
    }

    /// <summary>Угол: между нормалями плоскостей, между прямыми, между прямой и плоскостью; градусы.</summary>
    private static double? AngleBetween(StandInMeasured a, StandInMeasured b)
    {
        static double Deg(double cos) => Math.Acos(Math.Clamp(cos, -1, 1)) * 180 / Math.PI;
        if (a.Plane is { } pa && b.Plane is { } pb) return Deg(pa.Normal.Dot(pb.Normal));
        if (a.Line is { } la && b.Line is { } lb) return Deg(la.Direction.Normalized().Dot(lb.Direction.Normalized()));
        if (a.Line is { } l && b.Plane is { } p) return 90 - Deg(Math.Abs(l.Direction.Normalized().Dot(p.Normal)));
        if (a.Plane is { } p2 && b.Line is { } l2) return 90 - Deg(Math.Abs(l2.Direction.Normalized().Dot(p2.Normal)));
        return null;
    }

    /// <summary>
    /// Код положения: 1 соосны, 2 оси параллельны, 3 пересекаются, 4 скрещиваются; 5 ось в плоскости, 6 параллельна
    /// ей, 7 пересекает; 9 плоскости совпадают, 10 параллельны, 11 пересекаются; 12 две точки, 13 точка и объект;
    /// 0 — прочее.
    /// </summary>
    private static int RelationOf(StandInMeasured a, StandInMeasured b)
    {
        if (a.IsPoint && b.IsPoint) return 12;
        if (a.IsPoint || b.IsPoint) return 13;
        if (a.Line is { } la && b.Line is { } lb)
        {
            var gap = ToInfinite(a with { Infinite = true, Plane = null }, b with { Infinite = true, Plane = null }).Distance;
            if (Parallel(la.Direction, lb.Direction)) return gap < Tolerance ? 1 : 2;
            return gap < Tolerance ? 3 : 4;
        }
        if (a.Plane is { } pa && b.Plane is { } pb)
        {
            if (!Parallel(pa.Normal, pb.Normal)) return 11;
            return Math.Abs(pb.SignedDistance(pa.Point)) < Tolerance ? 9 : 10;
        }
        if ((a.Line ?? b.Line) is { } line && (a.Plane ?? b.Plane) is { } plane)
        {
            if (Math.Abs(line.Direction.Normalized().Dot(plane.Normal)) > Tolerance) return 7;
            return Math.Abs(plane.SignedDistance(line.Point)) < Tolerance ? 5 : 6;
        }
        return 0;
    }

    private static bool Parallel(Vec3 u, Vec3 v) => u.Normalized().Cross(v.Normalized()).Length < Tolerance;
}
