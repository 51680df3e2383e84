// Подставной КОМПАС-3D: простая модель геометрии (призмы из контуров), а не САПР и не ядро геометрии.
// Призма — единственный примитив тела: профиль, вытянутый вдоль нормали своей системы координат.
using System.Runtime.InteropServices;

namespace KompasStandIn.Model;

/// <summary>
/// Профиль в плоскости XY системы <see cref="Frame"/>, вытянутый по её оси Z от <see cref="Z0"/> до <see cref="Z1"/>.
/// Параллелепипед — призма прямоугольника, цилиндр и отверстие — призмы окружности. Неизменяема.
/// </summary>
internal sealed class Prism
{
    private VolumeMoments? _moments;
    private Box3? _box;

    public Prism(Frame frame, Profile profile, double z0, double z1)
    {
        if (!(z1 - z0 > 1e-9)) throw new ArgumentException("Высота призмы должна быть больше нуля.");
        (Frame, Profile, Z0, Z1) = (frame, profile, z0, z1);
    }

    public Frame Frame { get; }
    public Profile Profile { get; }
    public double Z0 { get; }
    public double Z1 { get; }
    public double Height => Z1 - Z0;

    /// <summary>Параллелепипед по двум углам в мировых осях.</summary>
    public static Prism Block(Vec3 min, Vec3 max) =>
        new(Frame.World, Profile.Rectangle(new(min.X, min.Y), new(max.X, max.Y)), min.Z, max.Z);

    /// <summary>Цилиндр: центр основания, ось (направление высоты), радиус и высота.</summary>
    public static Prism Cylinder(Vec3 baseCentre, Vec3 axis, double radius, double height) =>
        new(Frame.FromNormal(baseCentre, axis), Profile.Circle(default, radius), 0, height);

    /// <summary>Интегралы объёма в мировых координатах (точно).</summary>
    public VolumeMoments Moments => _moments ??= VolumeMoments.Extrusion(Profile.Moments, Z0, Z1).ToWorld(Frame);

    /// <summary>Габарит (точно и для дуг).</summary>
    public Box3 Box => _box ??= Outline().Aggregate(Box3.Empty, (b, c) => b.Union(c.Box));

    /// <summary>Наименьшее и наибольшее d·p по точкам призмы.</summary>
    public (double Min, double Max) Extent(Vec3 direction)
    {
        var all = Outline().Select(c => c.Extent(direction)).ToList();
        return (all.Min(e => e.Min), all.Max(e => e.Max));
    }

    /// <summary>Кривые внешних контуров на обоих торцах — по ним считаются габарит и размах.</summary>
    private IEnumerable<Curve3> Outline() =>
        from z in new[] { Z0, Z1 }
        from loop in Profile.Loops
        where loop.IsCounterClockwise
        from s in loop.Segments
        select (Curve3)new PlanarCurve(Frame, z, s);

    public bool Contains(Vec3 p)
    {
        var l = Frame.ToLocal(p);
        return l.Z >= Z0 && l.Z <= Z1 && Profile.Contains(new(l.X, l.Y));
    }

    /// <summary>Ось призмы параллельна оси Z системы <paramref name="frame"/> (в ту же или обратную сторону).</summary>
    public bool IsParallelTo(Frame frame) => Math.Abs(Frame.Z.Dot(frame.Z)) >= 1 - 1e-9;

    /// <summary>Пределы призмы по оси Z системы <paramref name="frame"/> (оси параллельны).</summary>
    public (double Z0, double Z1) RangeIn(Frame frame)
    {
        var a = frame.ToLocal(Frame.ToWorld(new Vec3(0, 0, Z0))).Z;
        var b = frame.ToLocal(Frame.ToWorld(new Vec3(0, 0, Z1))).Z;
        return (Math.Min(a, b), Math.Max(a, b));
    }

    /// <summary>Треугольники профиля в координатах XY системы <paramref name="frame"/> (оси параллельны), против часовой стрелки.</summary>
    public List<Vec2[]> PiecesIn(Frame frame) => Profile.Triangles.Select(t =>
    {
        var mapped = t.Select(v => PointIn(frame, v)).ToArray();
        return AreaMoments.OfPolygon(mapped).Area < 0 ? [mapped[0], mapped[2], mapped[1]] : mapped;
    }).ToList();

    /// <summary>Точка профиля в координатах XY системы <paramref name="frame"/>.</summary>
    public Vec2 PointIn(Frame frame, Vec2 p)
    {
        var l = frame.ToLocal(Frame.ToWorld(p));
        return new(l.X, l.Y);
    }

    /// <summary>Интегралы профиля в координатах XY системы <paramref name="frame"/> (оси параллельны).</summary>
    public AreaMoments ProfileMomentsIn(Frame frame) => Profile.Moments.Mapped(PointIn(frame, default),
        new(frame.X.Dot(Frame.X), frame.Y.Dot(Frame.X)), new(frame.X.Dot(Frame.Y), frame.Y.Dot(Frame.Y)));

    public Prism WithRange(double z0, double z1) => new(Frame, Profile, z0, z1);

    public Prism Translated(Vec3 offset) => new(Frame.Translated(offset), Profile, Z0, Z1);

    public Prism Rotated(Vec3 point, Vec3 axis, double angle) => new(Frame.Rotated(point, axis, angle), Profile, Z0, Z1);

    /// <summary>
    /// Масштаб относительно центра по мировым осям. Одинаковый — у любой призмы; разный по осям — только если
    /// оси призмы идут вдоль мировых, а у дуг профиля масштаб в плоскости профиля одинаков.
    /// </summary>
    public Prism Scaled(Vec3 centre, Vec3 factors)
    {
        if (!(factors.X > 0 && factors.Y > 0 && factors.Z > 0))
            throw new ArgumentException("Коэффициенты масштаба должны быть больше нуля.");
        var origin = centre + (Frame.Origin - centre).Times(factors);
        if (Math.Abs(factors.X - factors.Y) <= 1e-12 * factors.X && Math.Abs(factors.X - factors.Z) <= 1e-12 * factors.X)
            return new(Frame.WithOrigin(origin), Profile.Scaled(factors.X, factors.X), Z0 * factors.X, Z1 * factors.X);
        double Along(Vec3 axis)
        {
            for (var i = 0; i < 3; i++)
                if (Math.Abs(axis[i]) >= 1 - 1e-9) return factors[i];
            throw new COMException("Подставной КОМПАС: разный масштаб по осям у призмы, повёрнутой к мировым осям, не поддерживается.");
        }
        var fz = Along(Frame.Z);
        return new(Frame.WithOrigin(origin), Profile.Scaled(Along(Frame.X), Along(Frame.Y)), Z0 * fz, Z1 * fz);
    }

    /// <summary>
    /// Часть призмы под плоскостью (где расстояние ≤ 0). Плоскость поперёк оси меняет Z0/Z1, плоскость вдоль
    /// оси режет профиль; косая плоскость оставляет призму целой с <see cref="PrismClip.NeedsPlane"/> —
    /// тогда полупространство учитывает тело.
    /// </summary>
    public PrismClip Clip(Plane3 plane)
    {
        var c = plane.Normal.Dot(plane.Point);
        var (min, max) = Extent(plane.Normal);
        if (max - c <= 1e-9) return new(this, false);
        if (min - c >= -1e-9) return new(null, false);
        var n = Frame.DirectionToLocal(plane.Normal);
        var cl = plane.SignedDistance(Frame.Origin) * -1;
        if (Math.Abs(n.Z) >= 1 - 1e-9)
        {
            var z = cl / n.Z;
            return new(n.Z > 0 ? WithRange(Z0, z) : WithRange(z, Z1), false);
        }
        if (Math.Abs(n.Z) <= 1e-9)
        {
            var clipped = Profile.ClipByHalfPlane(new(n.X, n.Y), cl);
            return new(clipped is null ? null : new Prism(Frame, clipped, Z0, Z1), false);
        }
        return new(this, true);
    }
}

/// <summary>Итог отсечения призмы плоскостью: оставшаяся призма (null — ничего) и нужна ли телу сама плоскость.</summary>
internal readonly record struct PrismClip(Prism? Kept, bool NeedsPlane);
