// Подставной КОМПАС-3D: простая модель геометрии (призмы из контуров), а не САПР и не ядро геометрии.
// Грани, рёбра и их кривые — то, что тело отдаёт на чтение (тип, площадь, нормаль, центр, смежность).
namespace KompasStandIn.Model;

internal enum FaceKind { Planar, Cylindrical }

internal enum EdgeKind { Line, Arc, Circle }

internal enum EdgeConvexity { Convex, Concave, Smooth }

/// <summary>Чем грань приходится призме: нижний торец (Z0), верхний торец (Z1) или боковая грань звена профиля.</summary>
internal enum FaceRole { Bottom, Top, Side }

/// <summary>Ось цилиндрической грани: точка на оси (центр дуги на нижнем краю грани) и единичное направление.</summary>
internal readonly record struct FaceAxis(Vec3 Origin, Vec3 Direction);

/// <summary>Грань тела. Индекс — место в списке граней тела, постоянное для одного и того же тела.</summary>
internal sealed record ModelFace
{
    public required int Index { get; init; }
    public required FaceKind Kind { get; init; }
    public required double Area { get; init; }

    /// <summary>Внешняя нормаль (у грани выреза — внутрь выреза, то есть тоже из материала); у цилиндра — в <see cref="Point"/>.</summary>
    public required Vec3 Normal { get; init; }

    /// <summary>Центр тяжести площади грани.</summary>
    public required Vec3 Centre { get; init; }

    /// <summary>Точка, лежащая на грани.</summary>
    public required Vec3 Point { get; init; }

    public required Box3 Box { get; init; }

    /// <summary>Ось и радиус цилиндрической грани; у плоской — null и 0.</summary>
    public FaceAxis? Axis { get; init; }
    public double Radius { get; init; }

    /// <summary>Грань выреза (отрицательной призмы), а не положительной призмы.</summary>
    public required bool Inner { get; init; }

    /// <summary>Призма, давшая грань, и место грани в ней (для боковой — контур и звено профиля).</summary>
    public required Prism Prism { get; init; }
    public required FaceRole Role { get; init; }
    public int Loop { get; init; } = -1;
    public int Segment { get; init; } = -1;

    /// <summary>Треугольники грани, обход наружу (как у <see cref="Normal"/>).</summary>
    public required IReadOnlyList<Triangle3> Triangles { get; init; }

    /// <summary>Индексы рёбер, ограничивающих грань.</summary>
    public IReadOnlyList<int> Edges { get; init; } = [];
}

/// <summary>Ребро тела между двумя гранями. Индекс — место в списке рёбер тела.</summary>
internal sealed record ModelEdge
{
    public required int Index { get; init; }
    public required EdgeKind Kind { get; init; }
    public required Curve3 Curve { get; init; }
    public Vec3 Start => Curve.PointAt(0);
    public Vec3 End => Curve.PointAt(1);
    public Vec3 Mid => Curve.PointAt(0.5);
    public double Length => Curve.Length;
    public Box3 Box => Curve.Box;

    /// <summary>Центр, радиус и ось дуги или окружности; у отрезка — null, 0, null.</summary>
    public Vec3? Centre { get; init; }
    public double Radius { get; init; }
    public Vec3? Axis { get; init; }

    /// <summary>Индексы двух смежных граней.</summary>
    public required int FaceA { get; init; }
    public required int FaceB { get; init; }

    /// <summary>Выпуклость со стороны материала.</summary>
    public required EdgeConvexity Convexity { get; init; }

    /// <summary>Угол между нормалями смежных граней у ребра, рад (0 — гладкий стык).</summary>
    public required double FacesAngle { get; init; }
}

/// <summary>Кривая ребра, параметр t от 0 до 1.</summary>
internal abstract record Curve3
{
    public abstract Vec3 PointAt(double t);
    public abstract double Length { get; }

    /// <summary>Наименьшее и наибольшее значение d·p по точкам кривой (точно и для дуг).</summary>
    public abstract (double Min, double Max) Extent(Vec3 direction);

    /// <summary>Ломаная по кривой (дуги — хордами, как в сетке).</summary>
    public abstract IReadOnlyList<Vec3> Polyline();

    public Box3 Box
    {
        get
        {
            var (x, y, z) = (Extent(Vec3.UnitX), Extent(Vec3.UnitY), Extent(Vec3.UnitZ));
            return new(new(x.Min, y.Min, z.Min), new(x.Max, y.Max, z.Max));
        }
    }
}

/// <summary>Прямолинейное ребро от <see cref="A"/> до <see cref="B"/>.</summary>
internal sealed record LineCurve(Vec3 A, Vec3 B) : Curve3
{
    public override Vec3 PointAt(double t) => A + (B - A) * t;
    public override double Length => A.DistanceTo(B);
    public override IReadOnlyList<Vec3> Polyline() => [A, B];

    public override (double Min, double Max) Extent(Vec3 direction) =>
        (Math.Min(direction.Dot(A), direction.Dot(B)), Math.Max(direction.Dot(A), direction.Dot(B)));
}

/// <summary>Звено профиля, поднятое на высоту <see cref="Z"/> в системе координат <see cref="Frame"/>.</summary>
internal sealed record PlanarCurve(Frame Frame, double Z, Segment2 Segment) : Curve3
{
    public override Vec3 PointAt(double t) => Frame.ToWorld(Segment.PointAt(t), Z);
    public override double Length => Segment.Length;

    public override IReadOnlyList<Vec3> Polyline()
    {
        var n = Segment.Chords(Loop.CircleChords);
        return Enumerable.Range(0, n + 1).Select(k => PointAt((double)k / n)).ToArray();
    }

    public override (double Min, double Max) Extent(Vec3 direction)
    {
        var values = new List<double> { direction.Dot(PointAt(0)), direction.Dot(PointAt(1)) };
        if (Segment is Arc2 arc)
        {
            // d·p = const + r·|dₗ|·cos(θ − φ): крайние значения при θ = φ и θ = φ + π, если они на дуге.
            var local = Frame.DirectionToLocal(direction);
            var phi = Math.Atan2(local.Y, local.X);
            foreach (var angle in new[] { phi, phi + Math.PI })
            {
                var t = arc.ParameterOf(angle);
                if (t <= 1 || arc.IsFullCircle) values.Add(direction.Dot(Frame.ToWorld(arc.Centre + Vec2.FromAngle(angle) * arc.Radius, Z)));
            }
        }
        return (values.Min(), values.Max());
    }
}
